// Stand-in for Google's GData YouTube client (Google.YouTube, Google.GData.Client), which NuGet does not
// serve: a request reads a YouTube Data API v2 Atom feed, or a single entry, over HTTP.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Google.GData.Client;

namespace Google.YouTube
{
    public class YouTubeRequestSettings
    {
        /// <summary>
        /// Sent as max-results when above 0.
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// Entries follows the feed's rel="next" link when set, and keeps to the first page when not.
        /// </summary>
        public bool AutoPaging { get; set; }

        public YouTubeRequestSettings(string applicationName, string developerKey)
        {
        }
    }

    public class YouTubeRequest
    {
        private readonly YouTubeRequestSettings settings;

        public YouTubeRequest(YouTubeRequestSettings settings)
        {
            this.settings = settings;
        }

        public Feed<T> Get<T>(FeedQuery query) where T : Video, new()
        {
            string uri = query.Uri;
            if (settings.PageSize > 0)
                uri += (uri.Contains("?") ? "&" : "?") + "max-results=" + settings.PageSize;
            return new Feed<T>(Load(uri), settings.AutoPaging);
        }

        /// <summary>
        /// HttpWebRequest, so the proxy settings of the process apply.
        /// </summary>
        internal static XElement Load(string uri)
        {
            using (WebResponse resp = WebRequest.Create(uri).GetResponse())
                return XDocument.Load(resp.GetResponseStream()).Root;
        }
    }

    public class Feed<T> where T : Video, new()
    {
        private readonly XElement first;
        private readonly bool autoPaging;

        internal Feed(XElement first, bool autoPaging)
        {
            this.first = first;
            this.autoPaging = autoPaging;
        }

        /// <summary>
        /// openSearch:totalResults of the first page; 0 for a single entry.
        /// </summary>
        public int TotalResults
        {
            get { return (int?)first.Element(Ns.OpenSearch + "totalResults") ?? 0; }
        }

        public IEnumerable<T> Entries
        {
            get
            {
                XElement page = first;
                while (page != null)
                {
                    IEnumerable<XElement> entries = page.Name == Ns.Atom + "entry" ? new[] { page } : page.Elements(Ns.Atom + "entry");
                    foreach (XElement entry in entries)
                    {
                        T video = new T();
                        video.Read(entry);
                        yield return video;
                    }
                    XElement next = page.Elements(Ns.Atom + "link").FirstOrDefault(l => (string)l.Attribute("rel") == "next");
                    page = autoPaging && next != null ? YouTubeRequest.Load((string)next.Attribute("href")) : null;
                }
            }
        }
    }

    internal static class Ns
    {
        public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";
        public static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        public static readonly XNamespace Yt = "http://gdata.youtube.com/schemas/2007";
        public static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
    }
}

namespace Google.GData.Client
{
    public class FeedQuery
    {
        public string Uri { get; private set; }

        public FeedQuery(string uri)
        {
            Uri = uri;
        }
    }
}
