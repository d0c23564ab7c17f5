using TubeChimp;

namespace Functions
{
    public static class Functions
    {
        /// <summary>
        /// The body of the page at url. proxy "" requests it directly; otherwise it is one proxy line
        /// in the "host:port(user|pass)" form that Youtuber.GetWebPageData(url, proxy) reads.
        /// </summary>
        public static string GetWebPageData(string url, string proxy)
        {
            return new Youtuber(!string.IsNullOrEmpty(proxy), proxy, "", "").GetWebPageData(url);
        }
    }
}
