/*
 * Looks up YouTube and Google data for keyword and video research: videos for a search term,
 * suggested and related keywords, video tags, a video's search rank, channel statistics, backlink
 * counts, and whether a Google results page shows a YouTube video. Data comes from three kinds of
 * source: the GData client library, which returns Feed<Video>, the YouTube Data API v3 called
 * through RestSharp, and raw HTML pages scraped with HttpWebRequest or HtmlAgilityPack. Most
 * instance methods take no arguments. The caller fills Parameters, attaches handlers to Finished
 * and Updated, and then calls the method. The method stores its output in Result, which the
 * handler casts to the type that method produces. Proxy, language and region settings live on the
 * instance and are copied into the nested TubeChimp helper for keyword-tool requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.YouTube;
using Google.GData.Extensions;
using Google.GData.Client;
using Google.GData.Extensions.MediaRss;
using System.IO;
using System.Net;
using System.Xml.Linq;
using RestSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Functions;
using HtmlAgilityPack;

using System.Web;
using System.Text.RegularExpressions;
using VideoInfo = TubeChimp.Youtuber.VideoInfo;
using ChannelInfo = TubeChimp.Youtuber.ChannelInfo;
using VideoInfoInt = TubeChimp.Youtuber.VideoInfoInt;
using Keyword = TubeChimp.Youtuber.Keyword;
using Backlinks = TubeChimp.Youtuber.Backlinks;
using KeywordsAndVideos = TubeChimp.Youtuber.KeywordsAndVideos;
using SortInfo = TubeChimp.Youtuber.SortInfo;
using KeywordPos = TubeChimp.Youtuber.KeywordPos;
using VideoBacklinkStats = TubeChimp.Youtuber.VideoBacklinkStats;
using KeywordRank = TubeChimp.Youtuber.KeywordRank;
using Proxy = TubeChimp.Youtuber.Proxy;
using FinishedDelegate = TubeChimp.Youtuber.FinishedDelegate;
using KeywordSimilar = TubeChimp.Youtuber.KeywordSimilar;
using UserChannelInfo = TubeChimp.Youtuber.UserChannelInfo;

namespace TubeChimp
{
    /// <summary>
    /// Holds request settings plus the Parameters/Result pair. Each task method reads its named
    /// inputs from Parameters and reports through the Finished and Updated events. Because the
    /// events carry no arguments, listeners must read Result once an event fires.
    /// </summary>
    public class Youtuber
    {
        public const string APPLICATION_NAME = "CynoVia";
        /// <summary>
        /// Passed as the developer key to every YouTubeRequestSettings built in this class.
        /// </summary>
        public const string DEV = "YOUR_DEVELOPER_KEY";
        /// <summary>
        /// Used three ways: as the GData page size, as maxResults for the v3 search call, and as a
        /// hard cap on the video count in GetSimKeywordsAndVid.
        /// </summary>
        public const int PAGESIZE = 50;

        /// <summary>
        /// dictionary containing numbers corresponding to YT categories
        /// </summary>
        public static readonly Dictionary<int, string> YT_CATEGORIES = new Dictionary<int, string>
        {
            {1, "Film & Animation"},
            {2, "Autos & Vehicles"},

            {10, "Music"},

            {15, "Pets & Animals"},
            {17, "Sports"},
            {18, "Short Movies"},
            {19, "Travel & Events"},
            {20, "Gaming"},
            {21, "Videoblogging"},
            {22, "People & Blogs"},
            {23, "Comedy"},
            {24, "Entertainment"},
            {25, "News & Politics"},
            {26, "Howto & Style"},
            {27, "Education"},
            {28, "Science & Technology"},
            {29, "Nonprofits & Activism"},

            {30, "Movies"},
            {31, "Anime/Animation"},
            {32, "Action/Adventure"},
            {33, "Classics"},
            {34, "Comedy"},
            {35, "Documentary"},
            {36, "Drama"},
            {37, "Family"},
            {38, "Foreign"},
            {39, "Horror"},
            {40, "Sci-Fi/Fantasy"},
            {41, "Thriller"},
            {42, "Shorts"},
            {43, "Shows"},
            {44, "Trailers"}
        };

        /// <summary>
        /// One parameterless signature serves both events, so the outcome always travels through
        /// Result rather than through arguments.
        /// </summary>
        public delegate void FinishedDelegate ();
        /// <summary>
        /// Raised when a method has stored its final Result. CheckVidOnPage1 is the exception: it
        /// raises this once per keyword. GetVideoDetails, GetVideoRankParse, GetGoogPos1,
        /// CheckVidOnPage1, CheckVidOnPage1NoThread and GetKeywordsRank invoke it without a null
        /// check, so a handler must be attached before calling them.
        /// </summary>
        public event FinishedDelegate Finished;
        /// <summary>
        /// Raised after each keyword in GetGoogPos1 and CheckVidOnPage1NoThread. The latter invokes
        /// it unguarded, so it too needs a handler.
        /// </summary>
        public event FinishedDelegate Updated;

        /// <summary>
        /// One suggested keyword. Both GetSimilarKeywords methods set only Keyword.
        /// </summary>
        public class KeywordSimilar
        {
            public string Keyword;
            public string VideoOnPage1;
        }

        /// <summary>
        /// Output of GetSimKeywordsAndVid, which fills both lists. The instance GetSimilarKeywords
        /// fills only Keywords and leaves Videos null.
        /// </summary>
        public class KeywordsAndVideos
        {
            public SortableList<KeywordSimilar> Keywords;
            public SortableList<VideoInfoInt> Videos;
        }

        /// <summary>
        /// Built by GetUserInfo from the user entry's statistics attributes, plus the first page of
        /// that user's uploads.
        /// </summary>
        public class UserChannelInfo
        {
            public int SubscriberCount, ViewCount, TotalVidViews;
            /// <summary>
            /// Holds at most the first 10 uploads, because GetUploaderVideos turns auto-paging off.
            /// </summary>
            public Feed<Video> Videos;
        }
        /// <summary>
        /// Display form of VideoInfoInt, with every value already formatted as text by
        /// ConvertToVidInfo.
        /// </summary>
        public class VideoInfo
        {
            public string Rank;
            public string Title;
            public string URL;
            public string ViewCount;
            public string CommentCount;
            public string FavoriteCount;
            public string Rating;
            public string Published;
            public string Keywords;
            public string Category;
            public string Description;
            public string Uploader;
        }

        public class ChannelInfo
        {
            public string URL;
            public int Views, Subscribers, Videos;
        }

        /// <summary>
        /// Typed video record that the search methods fill. URL differs by source:
        /// GetSimKeywordsAndVid stores the full watch-page URL, while GetVidsForKeyword stores only
        /// the bare video id, which GetVideosStats then uses to match API items.
        /// </summary>
        public class VideoInfoInt
        {
            /// <summary>
            /// 1-based position of the video in its result list.
            /// </summary>
            public int Rank{ get; set; }
            public string Title{ get; set; }
            public string URL{ get; set; }
            public int ViewCount{ get; set; }
            public int CommentCount{ get; set; }
            public int FavoriteCount{ get; set; }
            public double Rating{ get; set; }
            public DateTime Published{ get; set; }
            /// <summary>
            /// Tags joined with ", " separators.
            /// </summary>
            public string Keywords{ get; set; }
            public string Category{ get; set; }
            public string Description{ get; set; }
            public string Uploader{ get; set; }
        }

        /// <summary>
        /// String-valued keyword row. CheckVidOnPage1 and CheckVidOnPage1NoThread search Google for
        /// Title.
        /// </summary>
        public class Keyword
        {
            public string Title{ get; set; }
            public string Parent{ get; set; }
            public string WordCount{ get; set; }
            public string CharCount{ get; set; }
            public string Broad{ get; set; }
            public string Exact{ get; set; }
            public string Phrase{ get; set; }
            public string VidOnPage1{ get; set; }
        }

        public class KeywordInt
        {
            public string Title{ get; set; }
            public string Parent{ get; set; }
            public int WordCount{ get; set; }
            public int CharCount{ get; set; }
            public int Similarity{ get; set; }
            public int Competition{ get; set; }
            public bool? VidOnPage1{ get; set; }
        }

        public class Backlinks
        {
            public string Title;
            public string URL;
        }

        public class SortInfo
        {
            public string Property;
            public bool Ascending;
        }

        /// <summary>
        /// One result of GetGoogPos1. Found is true when the Google results page contains both the
        /// "videobox" and "youtube.com/watch" markers.
        /// </summary>
        public class KeywordPos
        {
            public string Keyword;
            public bool Found;
        }

        /// <summary>
        /// Filled by GetVideoBacklinkInfo. Both counts are 0 when the report page lacks the
        /// expected nodes or a number fails to parse.
        /// </summary>
        public class VideoBacklinkStats
        {
            public int Linking_Domains;
            public int External_Backlinks;
        }

        /// <summary>
        /// Both input and output of GetKeywordsRank. Rank 0 means the video was not found within
        /// the requested limit.
        /// </summary>
        public class KeywordRank
        {
            public string Keyword;
            public int Rank;
        }

        public class Proxy
        {
            public string Address;
            public int Port;
            public string Pass;
            public string Login;
        }
        /// <summary>
        /// Named inputs for the parameterless methods, under the keys "keyword", "videoid",
        /// "resultcount", "keywords", "maxlimit" and "videourl". The constructor does not create
        /// it, so the caller must assign it. A key a method needs but that is absent throws
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; }
        /// <summary>
        /// Line-separated proxy list. Each entry is host or host:port, optionally followed by
        /// "(user|pass)", as parsed by GetWebPageData(string, string).
        /// </summary>
        public string ProxyServers {get; set;}
        public bool UseProxy {get; set;}
        public string Lang {get; set;}
        public string Region {get; set;}
        /// <summary>
        /// Its runtime type depends on the method last run, for example Feed&lt;Video&gt;,
        /// KeywordsAndVideos, List&lt;bool&gt;, an int or a string.
        /// </summary>
        public object Result;

        /// <summary>
        /// Stores only the request settings. Parameters must still be set before calling any method
        /// that reads it.
        /// </summary>
        public Youtuber(bool useproxy, string proxies, string lang, string region)
        {
            UseProxy = useproxy;
            ProxyServers = proxies;
            Lang = lang;
            Region = region;
        }

        /// <summary>
        /// Carries the same proxy and locale settings for the keyword-tool and tag requests.
        /// GetSimKeywordsAndVid builds one from the outer instance's values.
        /// </summary>
        public class TubeChimp
        {
            public string ProxyServers { get; set; }
            public bool UseProxy { get; set; }
            public string Lang { get; set; }
            public string Region { get; set; }
            public TubeChimp(bool useproxy, string proxies, string lang, string region)
            {
                UseProxy = useproxy;
                ProxyServers = proxies;
                Lang = lang;
                Region = region;
            }

            /// <summary>
            /// Splits on '\n' and trims a trailing '\r', so lists with either LF or CRLF line
            /// endings yield clean entries. A new Random seeded from the current millisecond is
            /// created on each call.
            /// </summary>
            public string GetRandomProxy()
            {
                string[] proxies = ProxyServers.Split('\n');
                int rndnum, proxy_count;
                proxy_count = proxies.Count();
                // The upper bound of Next is exclusive, so with 3 lines the index is 0, 1 or 2.
                rndnum = new Random(DateTime.Now.Millisecond).Next(0, proxy_count);
                return proxies[rndnum].TrimEnd('\r');
            }

            public List<KeywordSimilar> GetSimilarKeywords(string keyword)
            {
                // The keyword is inserted as given, with no encoding. GetSimKeywordsAndVid passes
                // one that is already URL-encoded. Region is upper-cased, so "us" becomes "US".
                string YOUTUBE_KEYWORD_TOOL = "http://youtube.com/keyword_tool_ajax?action_get_kw_by_score=1&query=" + keyword + "&lang=" + Lang + "&country=" + Region.ToUpper();
                string resp;

                // An empty proxy string is what the Functions helper receives for a direct
                // request.
                if (!UseProxy)
                    resp = Functions.Functions.GetWebPageData(YOUTUBE_KEYWORD_TOOL, "");
                else
                {
                    string proxyserver = GetRandomProxy();
                    resp = Functions.Functions.GetWebPageData(YOUTUBE_KEYWORD_TOOL, proxyserver);
                }

                // Expects a JSON object whose "keywords" array holds strings, and each element
                // becomes one entry. If the property is absent, ToList receives null and throws.
                List<JToken> keywordtokens = ((JObject)JsonConvert.DeserializeObject(resp))["keywords"].ToList();
                List<KeywordSimilar> keywords = new List<KeywordSimilar>();
                foreach (var token in keywordtokens)
                {
                    keywords.Add(new KeywordSimilar { Keyword = token.Value<string>() });
                }

                return keywords;
            }

            /// <summary>
            /// Asks the same keyword tool which keywords a given video URL ranks for. Unlike
            /// GetSimilarKeywords, this method URL-encodes its input itself.
            /// </summary>
            public List<string> GetVideoKeywordsRankedFor(string url)
            {
                string YOUTUBE_KEYWORD_TOOL = "http://www.youtube.com/keyword_tool_ajax?action_get_kw_from_insight=1&query=" + Functions.Extensions.URLEncode(url) + "&lang=" + Lang + "&country=" + Region.ToUpper();
                string resp;

                if (!UseProxy)
                    resp = Functions.Functions.GetWebPageData(YOUTUBE_KEYWORD_TOOL, "");
                else
                {
                    string proxyserver = GetRandomProxy();

                    resp = Functions.Functions.GetWebPageData(YOUTUBE_KEYWORD_TOOL, proxyserver);
                }

                List<JToken> keywordtokens = ((JObject)JsonConvert.DeserializeObject(resp))["keywords"].ToList();
                List<string> keywords = new List<string>();
                foreach (var token in keywordtokens)
                {
                    keywords.Add(token.Value<string>());
                }

                return keywords;

            }

            /// <summary>
            /// Scrapes the watch page and takes the text between the marker "keywords": " and the
            /// next ", sequence. That text is HTML-decoded and split on commas with empty pieces
            /// dropped, so a,b,,c becomes ["a","b","c"].
            /// </summary>
            public List<string> GetVideoTags(string videoid)
            {
                string html = Functions.Functions.GetWebPageData("https://www.youtube.com/watch?v=" + Functions.Extensions.URLEncode(videoid), "");

                string startmark = "\"keywords\": \"";
                int startindex = html.IndexOf(startmark) + startmark.Length;
                int stopindex = html.IndexOf("\",", startindex);

                return HttpUtility.HtmlDecode(html.Substring(startindex, stopindex - startindex)).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }
        /// <summary>
        /// Runs a GData search for Parameters["keyword"] and stores the Feed&lt;Video&gt; in
        /// Result. With AutoPaging on, the library fetches further pages of PAGESIZE entries as
        /// Entries is enumerated.
        /// </summary>
        public void GetVideosForKeyword()
        {
            string keyword = Parameters["keyword"].ToString();
            keyword = Functions.Extensions.URLEncode(keyword);

            string YOUTUBE_VIDEO_QUERY = "http://gdata.youtube.com/feeds/api/videos?q=" + keyword;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = PAGESIZE;
            settings.AutoPaging = true;
            YouTubeRequest request = new YouTubeRequest(settings);

            Result = request.Get<Video>(new FeedQuery(YOUTUBE_VIDEO_QUERY));

            if (Finished != null)
                Finished();

        }

        /// <summary>
        /// Takes its URL as an object, so it matches a one-argument thread-start signature. Loads
        /// the site-explorer report page for that URL and reads bold elements inside
        /// content_container: index 2 is parsed as external backlinks and index 4 as linking
        /// domains.
        /// </summary>
        public void GetVideoBacklinkInfo(object paramurl)
        {
            string SITE_EXPLORER_REPORT = "http://www.majesticseo.com/reports/site-explorer?folder=&q=" + Functions.Extensions.URLEncode(paramurl.ToString());
            HtmlDocument hd = new HtmlWeb().Load(SITE_EXPLORER_REPORT);

            VideoBacklinkStats backlinker = new VideoBacklinkStats();
            var nodes = hd.DocumentNode.SelectNodes(".//*[@id='content_container']//b");
            // The page must yield at least six bold nodes before either count is read; otherwise
            // both are set to 0.
            if (nodes != null && nodes.Count > 5)
            {
                // Counts are written with thousands separators, "1,234".
                int.TryParse(nodes[2].InnerText, System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out backlinker.External_Backlinks);
                int.TryParse(nodes[4].InnerText, System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out backlinker.Linking_Domains);
            }
            else
            {
                backlinker.External_Backlinks = 0;
                backlinker.Linking_Domains = 0;
            }

            Result = backlinker;
            if (Finished != null)
                Finished();
        }

        /// <summary>
        /// Loads the user's Atom entry and reads three counts from its yt:statistics element.
        /// Convert.ToInt32 throws OverflowException for any count above int.MaxValue.
        /// </summary>
        public UserChannelInfo GetUserInfo(string username)
        {
            var uri = "http://gdata.youtube.com/feeds/api/users/" + username;
            XNamespace yt = "http://gdata.youtube.com/schemas/2007";
            XNamespace atom = "http://www.w3.org/2005/Atom";

            XDocument doc = XDocument.Load(uri);
            UserChannelInfo ucinf = new UserChannelInfo();

            // A response without the entry or statistics element makes this chain throw
            // NullReferenceException.
            XElement statistics = doc.Element(atom + "entry").Element(yt + "statistics");
            ucinf.SubscriberCount = Convert.ToInt32(statistics.Attribute("subscriberCount").Value);
            ucinf.TotalVidViews = Convert.ToInt32(statistics.Attribute("totalUploadViews").Value);
            ucinf.ViewCount = Convert.ToInt32(statistics.Attribute("viewCount").Value);

            // Makes a second, separate request for the uploads feed.
            ucinf.Videos = GetUploaderVideos(username);

            return ucinf;

        }

        /// <summary>
        /// Returns only the first page of 10 uploads. GetChannelInfo reads this feed's TotalResults
        /// as the channel's video count.
        /// </summary>
        public Feed<Video> GetUploaderVideos(string uploadername)
        {
            string VIDEO_QUERY = "http://gdata.youtube.com/feeds/api/users/" + uploadername + "/uploads";
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = 10;
            settings.AutoPaging = false;
            YouTubeRequest request = new YouTubeRequest(settings);

            return request.Get<Video>(new FeedQuery(VIDEO_QUERY));
        }


        /// <summary>
        /// Fetches the single-video feed for Parameters["videoid"] and stores it in Result.
        /// Finished is called unguarded here.
        /// </summary>
        public void GetVideoDetails()
        {
            string videoid = Parameters["videoid"].ToString();

            string VIDEO_QUERY = "http://gdata.youtube.com/feeds/api/videos/" + videoid;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.AutoPaging = false;
            YouTubeRequest request = new YouTubeRequest(settings);
            Result = request.Get<Video>(new FeedQuery(VIDEO_QUERY));

            Finished();

        }

        /// <summary>
        /// Same query as GetVideoDetails, but it returns the feed directly and raises no events.
        /// </summary>
        public Feed<Video> GetVideoDetailsSync()
        {
            string videoid = Parameters["videoid"].ToString();

            string VIDEO_QUERY = "http://gdata.youtube.com/feeds/api/videos/" + videoid;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = 10;
            settings.AutoPaging = false;
            YouTubeRequest request = new YouTubeRequest(settings);
            return request.Get<Video>(new FeedQuery(VIDEO_QUERY));

        }

        /// <summary>
        /// Scrapes up to five YouTube search-result pages and counts result items across pages.
        /// Result becomes the running position of the first item whose HTML contains the video id.
        /// For example, with 20 items on page 1, a match on the 3rd item of page 2 gives 23.
        /// </summary>
        public void GetVideoRankParse()
        {
            string keyword = Parameters["keyword"].ToString();
            string videoid = Parameters["videoid"].ToString();

            int rank = 0;
            keyword = Functions.Extensions.URLEncode(keyword);
            HtmlDocument searchdoc;
            HtmlNodeCollection searchvidresults;
            // Preset to 0 so that a video not found in five pages reports 0.
            Result = 0;

            for (int i = 1; i <= 5; i++)
            {
                string url = "http://www.youtube.com/results?search_query=" + keyword + "&page=" + i;
                searchdoc = new HtmlWeb().Load(url);

                // @class= in XPath compares the whole attribute string, so only divs whose class
                // attribute equals this exact text are counted.
                searchvidresults = searchdoc.DocumentNode.SelectNodes("//div[@class=\"result-item *sr \"]");

                if (searchvidresults != null)
                    foreach (HtmlNode vid in searchvidresults)
                    {
                        rank += 1;
                        if (vid.InnerHtml.Contains(videoid))
                        {
                            Result = rank;
                            Finished();
                            return;
                        }
                    }
            }
            Finished();

        }

        /// <summary>
        /// Uses the same marker extraction as TubeChimp.GetVideoTags, but fetches through this
        /// instance's GetWebPageData, so the proxy settings apply. Result is a List&lt;string&gt;.
        /// </summary>
        public void GetVideoKeywords()
        {
            string videoid = Parameters["videoid"].ToString();
            string url = "https://www.youtube.com/watch?v=" + Functions.Extensions.URLEncode(videoid);

            string html = GetWebPageData(url);
            string startmark = "\"keywords\": \"";
            int startindex = html.IndexOf(startmark) + startmark.Length;
            int stopindex = html.IndexOf("\",", startindex);

            Result = HttpUtility.HtmlDecode(html.Substring(startindex, stopindex - startindex)).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (Finished != null)
                Finished();

        }

        /// <summary>
        /// Result is the tag list returned by the static GetVideoKeywords, which calls the v3
        /// videos API.
        /// </summary>
        public void GetVideoKeywordsRankedFor()
        {
            Result = GetVideoKeywords(Parameters["videoid"].ToString());
            if (Finished != null)
                Finished();
        }

        /// <summary>
        /// Requests the video's snippet from the v3 videos endpoint and collects snippet.tags from
        /// every returned item. Any exception, such as a network error or unparsable JSON, is
        /// swallowed, so the method returns whatever was gathered, possibly an empty list but never
        /// null.
        /// </summary>
        public static List<string> GetVideoKeywords (string videoId)
        {
            List<string> keywords = new List<string>();
            try
            {

                RestClient client = new RestClient("https://www.googleapis.com/youtube/v3/videos");
                RestRequest request = new RestRequest();
                request.AddParameter("id", videoId);
                request.AddParameter("key", "YOUR_API_KEY");
                request.AddParameter("part", "snippet");
                request.Method = Method.GET;

                RestSharp.IRestResponse resp = client.Execute(request);
                dynamic info = JObject.Parse(resp.Content);

                // Items without a tags array add nothing.
                if (info != null && info.items != null && info.items.Count > 0)
                {
                    foreach (var item in info.items)
                    {
                        if (item.snippet.tags != null)
                        {
                            for (int i = 0; i < item.snippet.tags.Count; i++)
                            {
                                keywords.Add(item.snippet.tags[i].ToString());
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {

            }

            return keywords;
        }

        /// <summary>
        /// The keyword is URL-encoded once and then used twice: passed to
        /// TubeChimp.GetSimilarKeywords, which does not encode again, and placed in the GData
        /// query. Result is a KeywordsAndVideos holding the suggestions and the top videos.
        /// </summary>
        public void GetSimKeywordsAndVid()
        {
            KeywordsAndVideos allinfo = new KeywordsAndVideos();

            string keyword = Functions.Extensions.URLEncode(Parameters["keyword"].ToString());
            // Limits only the video list. Every keyword suggestion is kept.
            int resultcount = Convert.ToInt32(Parameters["resultcount"]);

            TubeChimp tubemanager = new TubeChimp(UseProxy, ProxyServers, Lang, Region);
            List<KeywordSimilar> keywords = tubemanager.GetSimilarKeywords(keyword);

            allinfo.Keywords = new SortableList<KeywordSimilar>();
            allinfo.Keywords.AddRange(keywords);

            SortableList<VideoInfoInt> videos = new SortableList<VideoInfoInt>();

            string YOUTUBE_SIMVIDEO_QUERY = "http://gdata.youtube.com/feeds/api/videos?q=" + keyword + "&lang=" + Lang + "&region=" + Region;
            YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
            settings.PageSize = PAGESIZE;
            settings.AutoPaging = true;
            YouTubeRequest request = new YouTubeRequest(settings);

            Feed<Video> results = request.Get<Video>(new FeedQuery(YOUTUBE_SIMVIDEO_QUERY));
            // 1-based position in the feed, incremented once per entry examined.
            int personalrank = 1;
            foreach (Video entry in results.Entries)
            {
                VideoInfoInt vidinfoint = new VideoInfoInt();
                vidinfoint.Rank = personalrank;
                // The first tag value of the entry is what gets stored as Category.
                vidinfoint.Category = entry.Tags[0].Value;
                vidinfoint.CommentCount = Convert.ToInt32(entry.CommmentCount);
                vidinfoint.Description = entry.Description;
                // When statistics are absent, FavoriteCount and ViewCount stay 0.
                if (entry.YouTubeEntry.Statistics != null)
                {
                    vidinfoint.FavoriteCount = Convert.ToInt32(entry.YouTubeEntry.Statistics.FavoriteCount);
                    vidinfoint.ViewCount = Convert.ToInt32(entry.YouTubeEntry.Statistics.ViewCount);
                }
                // Builds the keyword string from the tags by prefixing each with ", " and then
                // cutting the first two characters. Tags A and B give ", A, B", which becomes "A,
                // B".
                if (entry.Keywords == null)
                {
                    string keywds = "";
                    foreach (var tag in entry.Tags)
                    {
                        keywds += ", " + tag.Value;
                    }
                    vidinfoint.Keywords = keywds.Substring(2);
                }
                else{
                    vidinfoint.Keywords = entry.Keywords;
                }
                vidinfoint.Published = entry.YouTubeEntry.Published;
                // 0 stands for "no rating". ConvertToVidInfo later shows 0 as "--".
                vidinfoint.Rating = entry.YouTubeEntry.Rating != null ? Convert.ToDouble(entry.YouTubeEntry.Rating.Average) : 0;
                vidinfoint.Title = entry.Title;
                vidinfoint.Uploader = entry.Uploader;
                // Strips this query suffix from the watch URL so it ends at the video parameter.
                vidinfoint.URL = entry.WatchPage.AbsoluteUri.Replace("&feature=youtube_gdata_player", "");
                personalrank += 1;
                // Two limits apply. The list never exceeds PAGESIZE, and it stops at resultcount.
                // A resultcount of 20 yields 20 videos, while 100 yields 50.
                if (PAGESIZE <= videos.Count)
                    break;
                videos.Add(vidinfoint);
                if (videos.Count >= resultcount)
                    break;
            }

            allinfo.Videos = videos;
            Result = allinfo;
            if (Finished != null)
                Finished();
        }

        /// <summary>
        /// Searches the v3 API for up to PAGESIZE videos in relevance order, storing only id, title
        /// and publish date per item. GetVideosStats then fills the remaining fields in one batched
        /// call. An empty response body leaves Result as an empty list.
        /// </summary>
        public void GetVidsForKeyword()
        {
            string keyword = Parameters["keyword"].ToString();
            SortableList<VideoInfoInt> videos = new SortableList<VideoInfoInt>();

            RestClient client = new RestClient("https://www.googleapis.com/youtube/v3/search");
            RestRequest request = new RestRequest();
            request.AddParameter("part", "snippet");
            request.AddParameter("maxResults", PAGESIZE);
            request.AddParameter("type", "video");
            request.AddParameter("q", keyword);
            request.AddParameter("order", "relevance");
            request.AddParameter("key", "YOUR_API_KEY");
            RestSharp.IRestResponse resp = client.Execute(request);

            if (!string.IsNullOrEmpty(resp.Content))
            {
                dynamic info = JObject.Parse(resp.Content);

                if (info != null && info.items != null)
                {
                    foreach (var item in info.items)
                    {
                        VideoInfoInt vinfo = new VideoInfoInt();
                        vinfo.URL = item.id.videoId.ToString();
                        vinfo.Published = Convert.ToDateTime(item.snippet.publishedAt);
                        vinfo.Title = item.snippet.title.ToString();

                        // Items with an empty id are skipped.
                        if (!string.IsNullOrEmpty(vinfo.URL))
                        {
                            videos.Add(vinfo);
                        }
                    }
                }

                videos = GetVideosStats(videos);
            }

            Result = videos;
            if (Finished != null)
                Finished();
        }

        /// <summary>
        /// Joins every video id into a single comma-separated v3 videos request and matches each
        /// returned item back to its list entry by id. Because Rank is set from the list index plus
        /// one, the order of the response does not matter. Missing favorite or comment counts
        /// become 0.
        /// </summary>
        public SortableList<VideoInfoInt> GetVideosStats(SortableList<VideoInfoInt> videos)
        {
            // An empty list is returned unchanged without any request.
            if (videos.Count > 0)
            {
                string vidids = String.Join(",", videos.Select(x => x.URL).ToArray());
                RestClient client = new RestClient("https://www.googleapis.com/youtube/v3/videos");
                RestRequest request = new RestRequest();
                request.AddParameter("key", "YOUR_API_KEY");
                request.AddParameter("part", "snippet,statistics,contentDetails");
                request.AddParameter("maxResults", videos.Count);
                request.AddParameter("id", vidids);
                request.Method = Method.GET;

                RestSharp.IRestResponse resp = client.Execute(request);
                dynamic info = JObject.Parse(resp.Content);

                if (info.items != null)
                {
                    foreach (var token in info.items)
                    {
                        string vid = (string)token.id;
                        int index = videos.FindIndex(x => x.URL == vid);

                        videos[index].Rank = index + 1;
                        videos[index].Description = token.snippet.description.ToString();
                        videos[index].ViewCount = token.statistics.viewCount;
                        if (token.statistics.favoriteCount == null)
                            videos[index].FavoriteCount = 0;
                        else
                            videos[index].FavoriteCount = token.statistics.favoriteCount;
                        if (token.statistics.commentCount == null)
                            videos[index].CommentCount = 0;
                        else
                            videos[index].CommentCount = token.statistics.commentCount;
                        // Maps the numeric categoryId through YT_CATEGORIES. An id absent from
                        // that table throws KeyNotFoundException.
                        videos[index].Category = Youtuber.YT_CATEGORIES[Convert.ToInt32(token.snippet.categoryId.Value)];
                        videos[index].Uploader = token.snippet.channelTitle.ToString();
                        if(token.snippet.tags != null)
                        {
                            // Each tag is appended after ", ", so tags a and b give ", a, b".
                            string tags = "";
                            for (int i = 0; i < token.snippet.tags.Count; i++)
                            {
                                tags = tags + ", " + token.snippet.tags[i].ToString();
                            }
                            videos[index].Keywords = tags;
                        }
                    }
                }

            }
            return videos;
        }

        /// <summary>
        /// Expands the seed keyword in rounds. Each round fetches clue words for LastKeyword via
        /// Harvestor.GetClueWords, appends them, and takes clue_words[clue_index] as the next seed.
        /// It stops once resultcount words exist or the index passes the list end. Duplicates are
        /// kept. With resultcount 30 and rounds returning 12, 15 and 10 words, the totals go 12,
        /// 27, 37; after the third round 37 ≥ 30 ends the loop, and 30 words are kept.
        /// </summary>
        public void GetSimilarKeywords()
        {
            KeywordsAndVideos allinfo = new KeywordsAndVideos();

            string keyword = Functions.Extensions.URLEncode(Parameters["keyword"].ToString());
            int resultcount = Convert.ToInt32(Parameters["resultcount"]);

            bool cont = true;
            List<string> clue_words = new List<string>();
            string LastKeyword = keyword;
            int clue_index = 0;
            while (cont)
            {
                clue_words.AddRange(Harvestor.GetClueWords(LastKeyword, UseProxy, ProxyServers, Lang, Region));
                if (clue_words.Count > clue_index)
                {
                    LastKeyword = Functions.Extensions.URLEncode(clue_words[clue_index]);
                    // break if wanted count is completed, don't want to lose time
                    if (clue_words.Count >= resultcount)
                        cont = false;
                }
                else
                    cont = false;
                if (clue_words.Count >= resultcount)
                    cont = false;
                clue_index++;
            }

            SortableList<KeywordSimilar> keywords = new SortableList<KeywordSimilar>();
            // Wraps the first resultcount words in order and drops the rest.
            for (int i = 0; i <= clue_words.Count - 1; i++)
            {
                KeywordSimilar tmp = new KeywordSimilar();
                tmp.Keyword = clue_words[i];
                keywords.Add(tmp);
                if (keywords.Count >= resultcount)
                    break;
            }

            allinfo.Keywords = keywords;
            Result = allinfo;
            if (Finished != null)
                Finished();
        }

        /// <summary>
        /// Expects a string[] passed as an object. For each keyword it downloads the Google results
        /// page without a proxy and records whether both markers appear. After each keyword, Result
        /// is the growing list and Updated fires; Finished fires once at the end.
        /// </summary>
        public void GetGoogPos1(object keyws)
        {
            string[] keywordparams = (string[])keyws;
            var resultlist = new List<KeywordPos>();
            foreach (string keyword in keywordparams)
            {
                var url = "http://www.google.com/search?q=" + Functions.Extensions.URLEncode(keyword);
                string html = DownloadWebPage(url);
                KeywordPos resultobj = new KeywordPos();
                resultobj.Keyword = keyword;
                if (html.Contains(@"videobox") && html.Contains(@"youtube.com/watch"))
                    resultobj.Found = true;
                else
                    resultobj.Found = false;

                resultlist.Add(resultobj);

                Result = resultlist;
                if (Updated != null)
                    Updated();

            }
            Result = resultlist;
            Finished();
        }

        /// <summary>
        /// Checks each Keyword in Parameters["keywords"] and sets Result to its index plus "-Yes"
        /// or "-No", for example "3-No". Finished fires once per keyword, so each firing marks one
        /// item done rather than the whole run.
        /// </summary>
        public void CheckVidOnPage1()
        {
            List<Keyword> keywordparams = (List<Keyword>)Parameters["keywords"];

            for (int t = 0; t <= keywordparams.Count - 1; t++)
            {
                Keyword keyword = keywordparams[t];
                var url = "http://www.google.com/search?q=" + Functions.Extensions.URLEncode(keyword.Title);
                string html = DownloadWebPage(url);

                if (html.Contains(@"videobox") && html.Contains(@"youtube.com/watch"))
                    Result = t + "-Yes";
                else
                    Result = t + "-No";

                Finished();
            }
        }

        /// <summary>
        /// Stores one bool per keyword, in input order. Result holds the current index t while
        /// Updated fires, and becomes the List&lt;bool&gt; just before Finished.
        /// </summary>
        public void CheckVidOnPage1NoThread()
        {
            List<Keyword> keywordparams = (List<Keyword>)Parameters["keywords"];
            List<bool> resultslist = new List<bool>();

            for (int t = 0; t <= keywordparams.Count - 1; t++)
            {
                Keyword keyword = keywordparams[t];
                var url = "http://www.google.com/search?q=" + Functions.Extensions.URLEncode(keyword.Title);
                string html = DownloadWebPage(url);

                if (html.Contains(@"videobox") && html.Contains(@"youtube.com/watch"))
                    resultslist.Add(true);
                else
                    resultslist.Add(false);
                Result = t;
                Updated();
            }
            Result = resultslist;
            Finished();
        }

        /// <summary>
        /// Returns true only when the page contains youtube.com/watch together with at least one of
        /// three markers: videobox, class="vsc" or "Videos for".
        /// </summary>
        public bool IsThereVideoOnGoog1(string keyword)
        {
            var url = "http://www.google.com/search?q=" + Functions.Extensions.URLEncode(keyword);
            string html = DownloadWebPage(url);

            if ((html.Contains(@"youtube.com/watch") && html.Contains(@"videobox")) || (html.Contains(@"youtube.com/watch") && html.Contains(@"class=""vsc"""))
                || (html.Contains(@"youtube.com/watch") && html.Contains(@"Videos for")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When proxies are configured and UseProxy is set, it hands the whole list to the proxy
        /// overload. Otherwise it performs a plain GET and returns the trimmed body. Request
        /// exceptions propagate, unlike in DownloadWebPage.
        /// </summary>
        public string GetWebPageData(string strURL)
        {
            if (!string.IsNullOrEmpty(ProxyServers) && UseProxy)
                return GetWebPageData(strURL, ProxyServers);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
            req.Method = "GET";
            StreamReader sr = new StreamReader(((HttpWebResponse)req.GetResponse()).GetResponseStream());
            string result = sr.ReadToEnd().Trim();
            sr.Close();
            return result;
        }

        /// <summary>
        /// Picks one entry at random from the list, which is split here only on "\r\n". It then
        /// parses an optional auth suffix and the host:port pair. For example,
        /// "host:8080(user|pass)" gives username user, password pass and WebProxy("host", 8080).
        /// </summary>
        public string GetWebPageData(string strURL, string proxy)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
            req.Method = "GET";
            string[] proxies = proxy.Split(new string[]{"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            if (proxies.Count() == 1)
            {
                proxy = proxies[0];
            }
            else
            {
                int proxy_count = proxies.Count();
                int random_selector = new Random().Next(0, proxy_count);
                proxy = proxies[random_selector];
            }

            string username = "", password = "";
            if (proxy.Contains("(") && proxy.EndsWith(")"))
            {
                string auth = proxy.Substring(proxy.IndexOf("(")+1);
                auth = auth.Substring(0, auth.Length-1);
                // The suffix must contain both parts separated by '|'. A single part makes
                // auths[1] throw IndexOutOfRangeException.
                string[] auths = auth.Split(new char[]{'|'}, StringSplitOptions.RemoveEmptyEntries);
                username = auths[0];
                password = auths[1];

                proxy = proxy.Substring(0, proxy.IndexOf("("));
            }

            string[] prox = proxy.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

            WebProxy myProxy;
            // An entry without a port is passed whole to WebProxy's single-string constructor.
            if (prox.Count() == 1)
                myProxy = new WebProxy(prox[0]);
            else
                myProxy = new WebProxy(prox[0], Convert.ToInt32(prox[1]));

            // Credentials are attached only when a password was parsed.
            if (!string.IsNullOrEmpty(password))
            {
                myProxy.Credentials = new NetworkCredential(username, password);
            }
            req.Proxy = myProxy;
            StreamReader sr = new StreamReader(((HttpWebResponse)req.GetResponse()).GetResponseStream());
            string result = sr.ReadToEnd().Trim();
            sr.Close();
            return result;
        }

        /// <summary>
        /// Scans the parameters after the first '?' and returns the value of the last one starting
        /// with "v=", or "" if none does. For example, "watch?v=abc&amp;t=5" gives "abc". Without a
        /// '?', IndexOf returns -1, so the whole string is scanned.
        /// </summary>
        public static string GetVideoIDFromUrl(string url)
        {
            url = url.Substring(url.IndexOf("?") + 1);
            string[] parts = url.Split('&');
            string videoid = "";
            foreach (string part in parts)
            {
                if (part.StartsWith("v="))
                    videoid = part.Substring(part.IndexOf("v=") + 2);
            }
            return videoid;
        }
        #region http_control
        // DOES NOT ACCEPT PROXIES
        public string DownloadWebPage(string Url)
        {
            // Any failure returns "---". That text contains none of the markers the page-1 checks
            // look for, so a failed download counts as "no video".
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                // Sends a browser-style user agent with the request.
                request.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.2.2)";

                WebResponse objWebResponse = request.GetResponse();
                System.IO.Stream objWebStream = objWebResponse.GetResponseStream();
                StreamReader objWebStreamReader = new StreamReader(objWebStream);
                string strWebPageContent = objWebStreamReader.ReadToEnd();

                objWebStreamReader.Close();
                objWebStream.Close();
                objWebResponse.Close();
                return strWebPageContent;
            }
            catch
            {
                return "---";
            }
        }

        /// <summary>
        /// Removes every non-digit before converting, so "1,234 views" becomes 1234. A string with
        /// no digits leaves "", which Convert.ToInt32 rejects with FormatException.
        /// </summary>
        public static int StripNonNumeric(string str)
        {
            return Convert.ToInt32(Regex.Replace(str, @"\D", ""));
        }


        /// <summary>
        /// Converts each typed record to display strings via Globals.FormatNum and
        /// Globals.GetRelativeTime. Rank and text fields are copied as they are.
        /// </summary>
        public static List<VideoInfo> ConvertToVidInfo(List<VideoInfoInt> vidints)
        {
            List<VideoInfo> conv = new List<VideoInfo>();
            foreach (var vidint in vidints)
            {
                VideoInfo inf = new VideoInfo();
                inf.Rank = vidint.Rank.ToString();
                inf.Category = vidint.Category;
                inf.CommentCount = Globals.FormatNum(vidint.CommentCount);
                inf.Description = vidint.Description;
                inf.FavoriteCount = Globals.FormatNum(vidint.FavoriteCount);
                inf.Keywords = vidint.Keywords;
                inf.Published = Globals.GetRelativeTime(vidint.Published);
                // "#.##" keeps at most two decimals, so 4.567 gives "4.57". A rating of 0 shows
                // "--".
                inf.Rating = vidint.Rating != 0 ? vidint.Rating.ToString("#.##") : "--";
                inf.Title = vidint.Title;
                inf.Uploader = vidint.Uploader;
                inf.URL = vidint.URL;
                inf.ViewCount = Globals.FormatNum(vidint.ViewCount);
                conv.Add(inf);
            }
            return conv;
        }

        /// <summary>
        /// Treats the text after the last '/' as the username, so ".../user/name" gives "name". The
        /// lookup runs through a fresh instance with proxies off.
        /// </summary>
        public static ChannelInfo GetChannelInfo(string url)
        {
            UserChannelInfo userinfo = new Youtuber(false, "", "", "").GetUserInfo(url.Substring(url.LastIndexOf('/') + 1));
            return new ChannelInfo { URL = url, Views = userinfo.ViewCount, Subscribers = userinfo.SubscriberCount, Videos = userinfo.Videos.TotalResults };
        }

        /// <summary>
        /// Returns true when any query parameter starts with "v=". An empty string returns false. A
        /// non-empty URL without '?' makes index [1] throw IndexOutOfRangeException.
        /// </summary>
        public static bool IsYoutubeURLValid(string url)
        {
            if(url.Length == 0)
            {
                return false;
            }

            string[] queryparts = url.Split(new char[] { '?' })[1].Split(new char[] { '&' });
            bool found=false;

            foreach(var part in queryparts)
            {
                if(part.StartsWith("v="))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Keeps the path and only the v= parameter. For example, ".../watch?feature=x&amp;v=abc"
        /// gives ".../watch?v=abc". The URL must contain a '?', just as in IsYoutubeURLValid.
        /// </summary>
        public static string GetCleanURL(string url)
        {
            string[] parts = url.Split(new char[]{'?'});
            string newurl = parts[0];
            string[] leftparts = parts[1].Split(new char[] { '&' });
            foreach (string leftpart in leftparts)
            {
                if (leftpart.StartsWith("v="))
                {
                    newurl = newurl + "?" + leftpart;
                }
            }
            return newurl;
        }
        #endregion

        /// <summary>
        /// For each KeywordRank, runs a GData search with page size maxlimit and walks the entries
        /// until a watch URL contains videourl. The same list objects receive their ranks and are
        /// stored as Result. With maxlimit 3, a match at entry 2 gives 2, and no match in the first
        /// 3 gives 0.
        /// </summary>
        public void GetKeywordsRank()
        {
            int maxrank = Convert.ToInt32(Parameters["maxlimit"]);
            List<KeywordRank> keywds = (List<KeywordRank>)Parameters["keywords"];
            string url = Parameters["videourl"].ToString();
            int counter = 0;
            foreach (KeywordRank keywd in keywds)
            {
                int foundrank = 0;
                string key = Functions.Extensions.URLEncode(keywd.Keyword);
                string YOUTUBE_SIMVIDEO_QUERY = "http://gdata.youtube.com/feeds/api/videos?q=" + key;
                YouTubeRequestSettings settings = new YouTubeRequestSettings(APPLICATION_NAME, DEV);
                settings.PageSize = maxrank;
                settings.AutoPaging = true;
                YouTubeRequest request = new YouTubeRequest(settings);

                Feed<Video> results = request.Get<Video>(new FeedQuery(YOUTUBE_SIMVIDEO_QUERY));
                int rank = 1;
                foreach (Video entry in results.Entries)
                {
                    if (entry.WatchPage.AbsoluteUri.Contains(url))
                    {
                        foundrank = rank;
                        break;
                    }
                    rank += 1;
                    // The check comes after the increment, so exactly entries 1 through maxrank
                    // are examined before the loop gives up.
                    if (rank > maxrank)
                    {
                        foundrank = 0;
                        break;
                    }
                }
                // counter tracks the foreach position, so each rank is written back to the keyword
                // it was searched for.
                keywds[counter].Rank = foundrank;
                counter += 1;
            }
            
            Result = keywds;
            Finished();
        }
    }
}
