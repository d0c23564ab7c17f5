// Stand-in for the web services that Youtuber calls (YouTube's Data API v2 and v3, keyword tool, watch and
// result pages, Google's result page, Majestic's site explorer): an HTTP proxy on 127.0.0.1 that demands a
// Basic login and answers for those hosts itself (Services.cs), terminating HTTPS with certificates signed
// by a CA that it makes at start.
// Usage: StandIn PORT USER:PASS CA_PEM_PATH
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace StandIn
{
    public static class Program
    {
        private static string login;
        private static X509Certificate2 ca;
        private static Services services;
        private static readonly Dictionary<string, X509Certificate2> certificates = new Dictionary<string, X509Certificate2>();

        public static void Main(string[] args)
        {
            login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1]));
            services = new Services(Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
            var request = new CertificateRequest("CN=Stand-in CA", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(args[2], ca.ExportCertificatePem());

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// One request a connection: "GET http://host/path HTTP/1.1", or CONNECT host:443 and then one
        /// request inside the tunnel.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    // Only the head is read, up to the blank line. A request body is never read or
                    // passed on, unlike a standard HTTP proxy, which forwards it.
                    string[] head = ReadHead(stream);
                    if (head == null)
                        return;
                    string[] line = head[0].Split(' ');
                    if (!head.Any(h => h.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase) && h.Substring(20).Trim() == login))
                    {
                        Write(stream, "407 Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"stand-in\"\r\n", "");
                        return;
                    }
                    // A plain request is answered here from the catalogue rather than forwarded to
                    // its host, as a standard HTTP proxy would do. A host that Services does not
                    // know gets 404.
                    if (line[0] != "CONNECT")
                    {
                        Answer(stream, new Uri(line[1]));
                        return;
                    }
                    // The port of the CONNECT target is dropped and the tunnel is always served
                    // here with TLS, whereas a standard proxy relays the raw bytes to the named
                    // host and port.
                    string host = line[1].Split(':')[0];
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(CertificateFor(host));
                    head = ReadHead(tls);
                    if (head != null)
                        Answer(tls, new Uri("https://" + host + head[0].Split(' ')[1]));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("stand-in: " + e.Message);
                }
            }
        }

        private static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return null;
                head.Append((char)b);
            }
            return head.ToString().TrimEnd().Split("\r\n");
        }

        private static void Answer(Stream stream, Uri uri)
        {
            (string type, string body) = services.Answer(uri);
            if (body == null)
                Write(stream, "404 Not Found", "", "not found");
            else
                Write(stream, "200 OK", "Content-Type: " + type + "; charset=utf-8\r\n", body);
        }

        private static void Write(Stream stream, string status, string headers, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n"));
            stream.Write(content);
            stream.Flush();
        }

        private static X509Certificate2 CertificateFor(string host)
        {
            lock (certificates)
            {
                if (!certificates.TryGetValue(host, out X509Certificate2 certificate))
                {
                    ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName(host);
                    request.CertificateExtensions.Add(names.Build());
                    certificate = request.Create(ca, ca.NotBefore, ca.NotAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
                    certificates[host] = certificate;
                }
                return certificate;
            }
        }
    }
}
