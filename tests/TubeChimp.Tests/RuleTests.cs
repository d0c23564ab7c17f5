/*
 * Unit tests for Youtuber's pure string and formatting rules. They cover reading the video id from
 * a URL's v parameter, checking and trimming URLs, parsing counts out of text, and turning raw
 * video records into display strings with relative ages. Each test passes literal inputs and
 * asserts the outputs, or the exception an input raises, without any shared state.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TubeChimp.Tests
{
    /// <summary>
    /// The rules of Youtuber that need no web service.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void GetVideoIDFromUrlTakesTheLastVParameter()
        {
            Assert.Equal("abc", Youtuber.GetVideoIDFromUrl("http://www.youtube.com/watch?v=abc&t=5"));
            // When v appears twice, the later value wins.
            Assert.Equal("def", Youtuber.GetVideoIDFromUrl("http://www.youtube.com/watch?v=abc&v=def"));
            // A bare v=xyz with no path or question mark still yields the id.
            Assert.Equal("xyz", Youtuber.GetVideoIDFromUrl("v=xyz"));
            // With no v parameter the id comes back empty rather than null.
            Assert.Equal("", Youtuber.GetVideoIDFromUrl("http://www.youtube.com/watch?list=x"));
        }

        [Fact]
        public void IsYoutubeURLValidNeedsAVParameter()
        {
            Assert.True(Youtuber.IsYoutubeURLValid("http://www.youtube.com/watch?feature=x&v=abc"));
            Assert.False(Youtuber.IsYoutubeURLValid("http://www.youtube.com/watch?list=x"));
            Assert.False(Youtuber.IsYoutubeURLValid(""));
            // A URL with no query string at all throws instead of returning false.
            Assert.Throws<IndexOutOfRangeException>(() => Youtuber.IsYoutubeURLValid("http://www.youtube.com/watch"));
        }

        [Fact]
        public void GetCleanURLKeepsThePathAndTheVParameter()
        {
            Assert.Equal("http://www.youtube.com/watch?v=abc", Youtuber.GetCleanURL("http://www.youtube.com/watch?list=x&v=abc&t=5"));
            // Without a v parameter only the path survives, with no trailing question mark.
            Assert.Equal("http://www.youtube.com/watch", Youtuber.GetCleanURL("http://www.youtube.com/watch?list=x"));
            Assert.Throws<IndexOutOfRangeException>(() => Youtuber.GetCleanURL("http://www.youtube.com/watch"));
        }

        [Fact]
        public void StripNonNumericKeepsTheDigits()
        {
            Assert.Equal(1234, Youtuber.StripNonNumeric("1,234 views"));
            // Every non-digit is dropped, the minus sign included, so -5 reads as 5.
            Assert.Equal(5, Youtuber.StripNonNumeric("-5"));
            // When no digits are left, parsing fails with FormatException.
            Assert.Throws<FormatException>(() => Youtuber.StripNonNumeric("no views"));
        }

        [Fact]
        public void ConvertToVidInfoFormatsNumbersRatingAndTime()
        {
            // One captured instant keeps every age offset consistent.
            DateTime now = DateTime.Now;
            var videos = new List<Youtuber.VideoInfoInt>
            {
                new Youtuber.VideoInfoInt { Rank = 1, ViewCount = 1234567, CommentCount = 1200, FavoriteCount = 999, Rating = 4.5678, Published = now.AddMinutes(-5), URL = "u" },
                new Youtuber.VideoInfoInt { Rank = 2, Rating = 0, Published = now.AddSeconds(-10) }
            };
            // Each age lands in a different unit: 61 minutes, 3.1 days, 65 days, 400 days and 800
            // days. The last one is converted to UTC and must still read as years.
            foreach (DateTime published in new[] { now.AddMinutes(-61), now.AddDays(-3.1), now.AddDays(-65), now.AddDays(-400), now.AddDays(-800).ToUniversalTime() })
                videos.Add(new Youtuber.VideoInfoInt { Published = published });

            List<Youtuber.VideoInfo> infos = Youtuber.ConvertToVidInfo(videos);

            Assert.Equal("1", infos[0].Rank);
            Assert.Equal("u", infos[0].URL);
            // Counts get thousands separators and the rating is rounded to two decimals, so 4.5678
            // becomes 4.57.
            Assert.Equal(new[] { "1,234,567", "1,200", "999", "4.57" }, new[] { infos[0].ViewCount, infos[0].CommentCount, infos[0].FavoriteCount, infos[0].Rating });
            Assert.Equal("0", infos[1].ViewCount);
            // A zero rating displays as two dashes, while an unset count still displays as 0.
            Assert.Equal("--", infos[1].Rating);
            Assert.Equal(new[] { "5 minutes ago", "just now", "1 hour ago", "3 days ago", "2 months ago", "1 year ago", "2 years ago" }, infos.ConvertAll(i => i.Published));
        }
    }
}
