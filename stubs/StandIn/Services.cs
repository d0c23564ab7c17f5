// Stand-in for the answers of the web services that Youtuber calls, each computed from catalogue.json: a
// video matches a query when each word of the query is a word of its title or tags, most viewed first.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace StandIn
{
    public record Video(string Id, string Title, string Description, string Uploader, int Category, string[] Tags, int Views, int Favourites, int Comments, double Rating, DateTime Published, int Backlinks, int Domains);
    public record Uploader(string Name, int Subscribers, int Views);
    public record Catalogue(Dictionary<int, string> Categories, Uploader[] Uploaders, Video[] Videos);

    public class Services
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace Yt = "http://gdata.youtube.com/schemas/2007";
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        private static readonly JsonSerializerOptions OmitNulls = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        private readonly Catalogue catalogue;

        public Services(string path)
        {
            catalogue = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }

        /// <summary>
        /// The content type and body of the answer at uri; a null body for an unknown host or path.
        /// </summary>
        public (string, string) Answer(Uri uri)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            string path = uri.AbsolutePath;
            switch (uri.Host)
            {
                case "gdata.youtube.com":
                    return ("application/atom+xml", path.StartsWith("/feeds/api/") ? Gdata(path.Substring(11).Split('/'), uri, query)?.ToString() : null);
                case "www.googleapis.com":
                    return ("application/json", path == "/youtube/v3/search" ? Search(query) : path == "/youtube/v3/videos" ? VideoList(query) : null);
                case "youtube.com":
                case "www.youtube.com":
                    if (path == "/keyword_tool_ajax")
                        return ("application/json", KeywordTool(query));
                    return ("text/html", path == "/watch" ? WatchPage(query["v"]) : path == "/results" ? ResultPage(query["search_query"], int.Parse(query["page"] ?? "1")) : null);
                case "www.google.com":
                    return ("text/html", path == "/search" ? GoogleResults(query["q"]) : null);
                case "www.majesticseo.com":
                    return ("text/html", path == "/reports/site-explorer" ? SiteExplorer(query["q"]) : null);
            }
            return (null, null);
        }

        private XElement Gdata(string[] parts, Uri uri, NameValueCollection query)
        {
            if (parts[0] == "videos")
                return parts.Length == 1 ? Feed(Matches(query["q"]), uri, query) : Entry(Find(parts[1]));
            Uploader user = catalogue.Uploaders.FirstOrDefault(u => parts.Length > 1 && string.Equals(u.Name, parts[1], StringComparison.OrdinalIgnoreCase));
            if (parts[0] != "users" || user == null)
                return null;
            List<Video> uploads = catalogue.Videos.Where(v => v.Uploader == user.Name).OrderByDescending(v => v.Published).ToList();
            if (parts.Length == 3 && parts[2] == "uploads")
                return Feed(uploads, uri, query);
            if (parts.Length > 2)
                return null;
            return new XElement(Atom + "entry", new XElement(Atom + "title", user.Name),
                new XElement(Yt + "statistics", new XAttribute("subscriberCount", user.Subscribers), new XAttribute("viewCount", user.Views), new XAttribute("totalUploadViews", uploads.Sum(v => v.Views))));
        }

        /// <summary>
        /// The page of videos that start-index (from 1) and max-results choose, with a rel="next" link
        /// while more remain.
        /// </summary>
        private XElement Feed(List<Video> videos, Uri uri, NameValueCollection query)
        {
            int start = int.Parse(query["start-index"] ?? "1");
            int max = int.Parse(query["max-results"] ?? "25");
            var feed = new XElement(Atom + "feed", new XElement(OpenSearch + "totalResults", videos.Count), new XElement(OpenSearch + "startIndex", start), new XElement(OpenSearch + "itemsPerPage", max));
            if (start + max <= videos.Count)
            {
                query["start-index"] = (start + max).ToString();
                query["max-results"] = max.ToString();
                feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("href", uri.GetLeftPart(UriPartial.Path) + "?" + query)));
            }
            feed.Add(videos.Skip(start - 1).Take(max).Select(Entry));
            return feed;
        }

        private XElement Entry(Video v)
        {
            if (v == null)
                return null;
            return new XElement(Atom + "entry",
                new XElement(Atom + "published", v.Published),
                new XElement(Atom + "title", v.Title),
                new XElement(Atom + "author", new XElement(Atom + "name", v.Uploader)),
                new XElement(Gd + "comments", new XElement(Gd + "feedLink", new XAttribute("countHint", v.Comments))),
                new XElement(Media + "group",
                    new XElement(Media + "title", v.Title),
                    new XElement(Media + "description", v.Description),
                    new XElement(Media + "keywords", string.Join(", ", v.Tags)),
                    new XElement(Media + "category", catalogue.Categories[v.Category]),
                    v.Tags.Select(t => new XElement(Media + "category", t)),
                    new XElement(Media + "player", new XAttribute("url", "http://www.youtube.com/watch?v=" + v.Id + "&feature=youtube_gdata_player"))),
                v.Rating > 0 ? new XElement(Gd + "rating", new XAttribute("average", v.Rating)) : null,
                new XElement(Yt + "statistics", new XAttribute("favoriteCount", v.Favourites), new XAttribute("viewCount", v.Views)));
        }

        /// <summary>
        /// part and key are never read, and each item carries a snippet regardless. The YouTube
        /// Data API v3 requires part and returns a snippet only when part names it.
        /// </summary>
        private string Search(NameValueCollection query)
        {
            var items = Matches(query["q"]).Take(int.Parse(query["maxResults"] ?? "5"))
                .Select(v => new { id = new { videoId = v.Id }, snippet = new { title = v.Title, publishedAt = v.Published } });
            return JsonSerializer.Serialize(new { items });
        }

        private string VideoList(NameValueCollection query)
        {
            // part is ignored here too, so every found video comes with both snippet and
            // statistics, where the v3 API returns only the parts that part names.
            var items = (query["id"] ?? "").Split(',').Select(Find).Where(v => v != null).Select(v => new
            {
                id = v.Id,
                snippet = new { title = v.Title, description = v.Description, channelTitle = v.Uploader, categoryId = v.Category.ToString(), tags = v.Tags.Length > 0 ? v.Tags : null, publishedAt = v.Published },
                statistics = new { viewCount = v.Views.ToString(), favoriteCount = v.Favourites.ToString(), commentCount = v.Comments.ToString() }
            });
            return JsonSerializer.Serialize(new { items }, OmitNulls);
        }

        /// <summary>
        /// by_score: the tags of the videos that match the query, each once. from_insight: the tags of the
        /// video at the watch URL under which it is among the first 20 matches.
        /// </summary>
        private string KeywordTool(NameValueCollection query)
        {
            if (query["action_get_kw_by_score"] != null)
                return JsonSerializer.Serialize(new { keywords = Matches(query["query"]).SelectMany(v => v.Tags).Distinct() });
            Video video = FindIn(query["query"]);
            if (query["action_get_kw_from_insight"] == null || video == null)
                return null;
            return JsonSerializer.Serialize(new { keywords = video.Tags.Where(t => Matches(t).Take(20).Contains(video)) });
        }

        private string WatchPage(string id)
        {
            Video v = Find(id);
            if (v == null)
                return null;
            return "<html><head><title>" + Html(v.Title) + "</title><script>var ytplayer = {\"args\": {\"keywords\": \"" + Html(string.Join(",", v.Tags)) + "\", \"video_id\": \"" + v.Id + "\"}};</script></head><body></body></html>";
        }

        private string ResultPage(string query, int page)
        {
            return "<html><body>" + string.Concat(Matches(query).Skip((page - 1) * 20).Take(20).Select(v => "<div class=\"result-item *sr \"><a href=\"/watch?v=" + v.Id + "\">" + Html(v.Title) + "</a></div>")) + "</body></html>";
        }

        private string GoogleResults(string query)
        {
            List<Video> found = Matches(query);
            string videos = found.Count == 0 ? "" : "<div class=\"videobox\">" + string.Concat(found.Take(3).Select(v => "<a href=\"http://www.youtube.com/watch?v=" + v.Id + "\">" + Html(v.Title) + "</a>")) + "</div>";
            return "<html><body><h1>" + Html(query) + "</h1>" + videos + "</body></html>";
        }

        private string SiteExplorer(string url)
        {
            Video v = FindIn(url);
            if (v == null)
                return "<html><body><p>No data for " + Html(url) + "</p></body></html>";
            string backlinks = v.Backlinks.ToString("N0", CultureInfo.InvariantCulture);
            string domains = v.Domains.ToString("N0", CultureInfo.InvariantCulture);
            return "<html><body><div id=\"content_container\"><b>" + Html(url) + "</b> <b>Fresh Index</b> External Backlinks <b>" + backlinks + "</b> <b>Referring Domains</b> <b>" + domains + "</b> <b>Referring IPs</b></div></body></html>";
        }

        private List<Video> Matches(string query)
        {
            string[] words = Words(query);
            // Every caller gets matches ordered by view count, the v3 search included, whereas
            // that search orders by relevance unless its order parameter says otherwise. No order
            // parameter is read here.
            return catalogue.Videos.Where(v => words.All(Words(v.Title + " " + string.Join(" ", v.Tags)).Contains)).OrderByDescending(v => v.Views).ToList();
        }

        private static string[] Words(string text)
        {
            return Regex.Split((text ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w != "").ToArray();
        }

        private Video Find(string id)
        {
            return catalogue.Videos.FirstOrDefault(v => v.Id == id);
        }

        /// <summary>
        /// The video that the v= parameter of url names.
        /// </summary>
        private Video FindIn(string url)
        {
            return Find(Regex.Match(url ?? "", @"[?&]v=([^&#]+)").Groups[1].Value);
        }

        private static string Html(string text)
        {
            return WebUtility.HtmlEncode(text);
        }
    }
}
