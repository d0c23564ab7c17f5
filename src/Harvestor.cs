using System.Collections.Generic;
using System.Linq;

namespace TubeChimp
{
    public static class Harvestor
    {
        /// <summary>
        /// The related keywords of keyword, which is inserted into the query as it is.
        /// </summary>
        public static List<string> GetClueWords(string keyword, bool useProxy, string proxies, string lang, string region)
        {
            return new Youtuber.TubeChimp(useProxy, proxies, lang, region).GetSimilarKeywords(keyword).Select(k => k.Keyword).ToList();
        }
    }
}
