// Stand-in for Google's GData YouTube client (Google.YouTube, Google.GData.Extensions and its MediaRss),
// which NuGet does not serve: a video read from a YouTube Data API v2 Atom entry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Google.GData.Extensions;
using Google.GData.Extensions.MediaRss;

namespace Google.YouTube
{
    public class Video
    {
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// media:keywords; null when absent or empty.
        /// </summary>
        public string Keywords { get; set; }
        public string Uploader { get; set; }
        public int CommmentCount { get; set; }
        /// <summary>
        /// The media:category elements in document order.
        /// </summary>
        public IList<MediaCategory> Tags { get; set; }
        public Uri WatchPage { get; set; }
        public YouTubeEntry YouTubeEntry { get; set; }

        internal void Read(XElement entry)
        {
            XElement group = entry.Element(Ns.Media + "group");
            Title = (string)group.Element(Ns.Media + "title");
            Description = (string)group.Element(Ns.Media + "description");
            Keywords = (string)group.Element(Ns.Media + "keywords");
            if (Keywords == "")
                Keywords = null;
            Tags = group.Elements(Ns.Media + "category").Select(c => new MediaCategory { Value = c.Value }).ToList();
            WatchPage = new Uri((string)group.Element(Ns.Media + "player").Attribute("url"));
            Uploader = (string)entry.Element(Ns.Atom + "author").Element(Ns.Atom + "name");
            CommmentCount = (int?)entry.Element(Ns.Gd + "comments")?.Element(Ns.Gd + "feedLink")?.Attribute("countHint") ?? 0;

            XElement statistics = entry.Element(Ns.Yt + "statistics");
            XElement rating = entry.Element(Ns.Gd + "rating");
            YouTubeEntry = new YouTubeEntry
            {
                Published = (DateTime)entry.Element(Ns.Atom + "published"),
                Statistics = statistics == null ? null : new Statistics { ViewCount = (string)statistics.Attribute("viewCount"), FavoriteCount = (string)statistics.Attribute("favoriteCount") },
                Rating = rating == null ? null : new Rating { Average = (double)rating.Attribute("average") }
            };
        }
    }
}

namespace Google.GData.Extensions
{
    public class YouTubeEntry
    {
        public DateTime Published { get; set; }
        /// <summary>
        /// Null when the entry has no yt:statistics.
        /// </summary>
        public Statistics Statistics { get; set; }
        /// <summary>
        /// Null when the entry has no gd:rating.
        /// </summary>
        public Rating Rating { get; set; }
    }

    public class Statistics
    {
        public string ViewCount { get; set; }
        public string FavoriteCount { get; set; }
    }

    public class Rating
    {
        public double Average { get; set; }
    }
}

namespace Google.GData.Extensions.MediaRss
{
    public class MediaCategory
    {
        public string Value { get; set; }
    }
}
