/*
 * Each test builds a Youtuber with a parameter dictionary, starts one job, and checks the ids,
 * counts and text that the job passes back through Result when it raises Finished or Updated. Run
 * starts a job and captures its Result, Ids turns a feed into video ids, and Retry repeats calls
 * made through a proxy list that holds a wrong login. Some tests call synchronous or static
 * members of Youtuber and Youtuber.TubeChimp directly instead of a job. The tests share no state,
 * and each makes its own Youtuber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Google.YouTube;
using Xunit;

namespace TubeChimp.Tests
{
    /// <summary>
    /// One test a job, run through the stand-in (stubs/with-standin) and asserting what follows from
    /// stubs/StandIn/catalogue.json.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// No proxy and the "en"/"us" pair that the example program also uses. parameters may stay
        /// null for calls that take their input as arguments, such as GetUserInfo and
        /// GetVideoBacklinkInfo.
        /// </summary>
        private static Youtuber NewYoutuber(Dictionary<string, object> parameters = null)
        {
            return new Youtuber(false, "", "en", "us") { Parameters = parameters };
        }

        /// <summary>
        /// Runs a job as a caller does, and gives the Result that its Finished handler reads.
        /// </summary>
        private static object Run(Action<Youtuber> job, Dictionary<string, object> parameters)
        {
            Youtuber youtuber = NewYoutuber(parameters);
            object result = null;
            // result stays null unless the job raises Finished before job returns, so a job that
            // finished later on another thread would make Run give null. If Finished is raised
            // more than once, the last Result is kept.
            youtuber.Finished += () => result = youtuber.Result;
            job(youtuber);
            return result;
        }

        private static IEnumerable<string> Ids(Feed<Video> feed)
        {
            // Each entry's watch-page URL goes through GetVideoIDFromUrl in the feed's order.
            // Entries is lazy, so with auto-paging any further page is fetched only while the
            // assertion enumerates it.
            return feed.Entries.Select(v => Youtuber.GetVideoIDFromUrl(v.WatchPage.AbsoluteUri));
        }

        /// <summary>
        /// Calls until no WebException is thrown, a hundred times at the most.
        /// </summary>
        private static T Retry<T>(Func<T> call)
        {
            // tries counts the calls. On calls 1 to 99 a WebException is swallowed and the call is
            // made again; on the hundredth the filter is false and the exception reaches the
            // caller. Any other exception leaves at once.
            for (int tries = 1; ; tries++)
            {
                try
                {
                    return call();
                }
                catch (WebException) when (tries < 100)
                {
                }
            }
        }

        [Fact]
        public void GetVideosForKeywordListsTheMatchesMostViewedFirst()
        {
            var feed = (Feed<Video>)Run(y => y.GetVideosForKeyword(), new() { ["keyword"] = "guitar lessons" });

            Assert.Equal(new[] { "gg01", "gg02", "gg03", "gg04", "gg07" }, Ids(feed));
        }

        [Fact]
        public void GetVideoDetailsReadsTheEntry()
        {
            var feed = (Feed<Video>)Run(y => y.GetVideoDetails(), new() { ["videoid"] = "gg03" });
            Video video = Assert.Single(feed.Entries);
            // Assert.Single checks that there is exactly one entry and returns it. This second
            // Youtuber calls GetVideoDetailsSync directly and so needs no Finished handler.
            Video untagged = Assert.Single(NewYoutuber(new() { ["videoid"] = "gg10" }).GetVideoDetailsSync().Entries);

            Assert.Equal("Rock and Roll Rhythm Guitar", video.Title);
            Assert.Equal("GuitarGuru", video.Uploader);
            Assert.Equal("rock & roll, rhythm guitar, guitar lessons", video.Keywords);
            Assert.Equal(new[] { "Music", "rock & roll", "rhythm guitar", "guitar lessons" }, video.Tags.Select(t => t.Value));
            Assert.Equal(1105, video.CommmentCount);
            Assert.Equal("143200", video.YouTubeEntry.Statistics.ViewCount);
            Assert.Equal(4.5, video.YouTubeEntry.Rating.Average);
            Assert.Equal(new DateTime(2011, 9, 21, 8, 15, 0, DateTimeKind.Utc), video.YouTubeEntry.Published);
            Assert.Equal("Guitar Gear Q&A", untagged.Title);
            Assert.Null(untagged.Keywords);
            Assert.Null(untagged.YouTubeEntry.Rating);
        }

        [Fact]
        public void GetUserInfoGivesTheCountsAndTheFirstTenUploads()
        {
            Youtuber.UserChannelInfo info = NewYoutuber().GetUserInfo("GuitarGuru");

            Assert.Equal(48250, info.SubscriberCount);
            Assert.Equal(1523400, info.ViewCount);
            Assert.Equal(988740, info.TotalVidViews);
            Assert.Equal(new[] { "gg11", "gg10", "gg09", "gg08", "gg07", "gg06", "gg05", "gg04", "gg03", "gg02" }, Ids(info.Videos));
        }

        [Fact]
        public void GetVideoRankParseCountsResultItems()
        {
            Assert.Equal(3, (int)Run(y => y.GetVideoRankParse(), new() { ["keyword"] = "blues", ["videoid"] = "cc02" }));
            // A video that is not among the results for the keyword is expected to give 0 rather
            // than a rank.
            Assert.Equal(0, (int)Run(y => y.GetVideoRankParse(), new() { ["keyword"] = "blues", ["videoid"] = "gg01" }));
        }

        [Fact]
        public void GetVideoKeywordsReadsTheWatchPage()
        {
            var keywords = (List<string>)Run(y => y.GetVideoKeywords(), new() { ["videoid"] = "gg03" });
            var tubechimp = new Youtuber.TubeChimp(false, "", "en", "us");

            Assert.Equal(new[] { "rock & roll", "rhythm guitar", "guitar lessons" }, keywords);
            Assert.Equal(new[] { "rock & roll", "lead guitar" }, tubechimp.GetVideoTags("gg09"));
            // Assert.Empty throws on null, so for gg10, which has no tags, GetVideoTags must give
            // an empty list and not null.
            Assert.Empty(tubechimp.GetVideoTags("gg10"));
        }

        [Fact]
        public void GetVideoKeywordsRankedForGivesTheDataApiTags()
        {
            var keywords = (List<string>)Run(y => y.GetVideoKeywordsRankedFor(), new() { ["videoid"] = "gg07" });

            Assert.Equal(new[] { "chords", "barre chords", "guitar lessons" }, keywords);
            // This GetVideoKeywords is the static member taking a video id, apart from the job of
            // the same name above. It is also expected to give an empty list for gg10.
            Assert.Equal(new[] { "blues", "fingerstyle", "acoustic guitar" }, Youtuber.GetVideoKeywords("gg05"));
            Assert.Empty(Youtuber.GetVideoKeywords("gg10"));
        }

        [Fact]
        public void TubeChimpGetVideoKeywordsRankedForAsksTheKeywordTool()
        {
            var tubechimp = new Youtuber.TubeChimp(false, "", "en", "us");

            Assert.Equal(new[] { "blues", "fingerstyle", "acoustic guitar" }, tubechimp.GetVideoKeywordsRankedFor("http://www.youtube.com/watch?v=gg05"));
            Assert.Equal(new[] { "rock & roll", "lead guitar" }, tubechimp.GetVideoKeywordsRankedFor("http://www.youtube.com/watch?v=gg09&t=5"));
        }

        [Fact]
        public void GetSimKeywordsAndVidGivesKeywordsAndRankedVideos()
        {
            // resultcount 3 limits the videos, ranked "1" to "3", but ten keywords are still
            // expected.
            var found = (Youtuber.KeywordsAndVideos)Run(y => y.GetSimKeywordsAndVid(), new() { ["keyword"] = "guitar lessons", ["resultcount"] = 3 });
            var untagged = (Youtuber.KeywordsAndVideos)Run(y => y.GetSimKeywordsAndVid(), new() { ["keyword"] = "gear", ["resultcount"] = 3 });
            List<Youtuber.VideoInfo> videos = Youtuber.ConvertToVidInfo(found.Videos);
            Youtuber.VideoInfo gear = Assert.Single(Youtuber.ConvertToVidInfo(untagged.Videos));

            Assert.Equal(new[] { "guitar lessons", "beginner guitar", "chords", "blues", "licks", "rock & roll", "rhythm guitar", "acoustic guitar", "strumming", "barre chords" }, found.Keywords.Select(k => k.Keyword));
            Assert.Equal(new[] { "1", "2", "3" }, videos.Select(v => v.Rank));
            Assert.Equal("http://www.youtube.com/watch?v=gg01", videos[0].URL);
            Assert.Equal(new[] { "Beginner Guitar Lesson 1 - Your First Chords", "GuitarGuru", "Education", "guitar lessons, beginner guitar, chords" }, new[] { videos[0].Title, videos[0].Uploader, videos[0].Category, videos[0].Keywords });
            // Counts come back as text with thousands separators, as the N0 format of
            // Globals.FormatNum gives them, with 254300 shown as "254,300".
            Assert.Equal(new[] { "254,300", "1,845", "3,120", "4.83" }, new[] { videos[0].ViewCount, videos[0].CommentCount, videos[0].FavoriteCount, videos[0].Rating });
            // Published is relative text. In the wording of Globals.GetRelativeTime, the plural
            // "years ago" needs at least 730 days, because 365 to 729 days give "1 year ago".
            Assert.EndsWith("years ago", videos[0].Published);
            Assert.Equal("People & Blogs", gear.Keywords);
            // The gear match has no tags and no rating. Its Keywords is expected to hold "People &
            // Blogs", and its missing rating is expected to show as "--".
            Assert.Equal("--", gear.Rating);
        }

        [Fact]
        public void GetSimilarKeywordsExpandsAndTrimsToResultcount()
        {
            var found = (Youtuber.KeywordsAndVideos)Run(y => y.GetSimilarKeywords(), new() { ["keyword"] = "chuck berry", ["resultcount"] = 7 });

            // Duplicates are kept: "rock & roll" and "lead guitar" each appear twice, and the list
            // is cut at seven, the resultcount.
            Assert.Equal(new[] { "rock & roll", "lead guitar", "rock & roll", "rhythm guitar", "guitar lessons", "lead guitar", "scales" }, found.Keywords.Select(k => k.Keyword));
        }

        [Fact]
        public void GoogleChecksFindAVideoForAMatchedKeywordOnly()
        {
            Youtuber youtuber = NewYoutuber(new() { ["keywords"] = new List<Youtuber.Keyword> { new() { Title = "blues guitar" }, new() { Title = "zebra" } } });
            var updates = new List<object>();
            var finishes = new List<object>();
            youtuber.Updated += () => updates.Add(youtuber.Result);
            youtuber.Finished += () => finishes.Add(youtuber.Result);

            youtuber.GetGoogPos1(new[] { "blues guitar", "zebra" });
            Assert.Equal(2, updates.Count);
            Assert.Equal(new[] { true, false }, ((List<Youtuber.KeywordPos>)Assert.Single(finishes)).Select(p => p.Found));

            // The lists are cleared between calls because the same handlers stay attached to this
            // one Youtuber.
            finishes.Clear();
            youtuber.CheckVidOnPage1();
            // CheckVidOnPage1 raises Finished once for each keyword, with a string made of the
            // keyword's index and Yes or No.
            Assert.Equal(new object[] { "0-Yes", "1-No" }, finishes);

            finishes.Clear();
            updates.Clear();
            youtuber.CheckVidOnPage1NoThread();
            // CheckVidOnPage1NoThread instead raises Updated with each index, and Finished once
            // with the list of results.
            Assert.Equal(new object[] { 0, 1 }, updates);
            Assert.Equal(new[] { true, false }, (List<bool>)Assert.Single(finishes));

            Assert.True(youtuber.IsThereVideoOnGoog1("blues guitar"));
            Assert.False(youtuber.IsThereVideoOnGoog1("zebra"));
        }
        [Fact]
        public void GetChannelInfoCountsTheChannelsUploads()
        {
            Youtuber.ChannelInfo guitar = Youtuber.GetChannelInfo("http://www.youtube.com/user/GuitarGuru");
            Youtuber.ChannelInfo cooking = Youtuber.GetChannelInfo("http://www.youtube.com/user/CookingCorner");

            Assert.Equal("http://www.youtube.com/user/GuitarGuru", guitar.URL);
            // Videos is the number of uploads, 11 for GuitarGuru, which is one more than the ten
            // that GetUserInfo lists.
            Assert.Equal(new[] { 1523400, 48250, 11 }, new[] { guitar.Views, guitar.Subscribers, guitar.Videos });
            Assert.Equal(new[] { 310500, 12800, 2 }, new[] { cooking.Views, cooking.Subscribers, cooking.Videos });
        }

        [Fact]
        public void GetKeywordsRankRanksEachKeywordOnItsOwn()
        {
            var keywords = new List<Youtuber.KeywordRank> { new() { Keyword = "guitar lessons" }, new() { Keyword = "cooking" }, new() { Keyword = "guitar" } };

            var ranked = Run(y => y.GetKeywordsRank(), new() { ["maxlimit"] = 5, ["keywords"] = keywords, ["videourl"] = "http://www.youtube.com/watch?v=gg07" });

            Assert.Same(keywords, ranked);
            // The list passed in comes back as Result itself, with its entries ranked in place.
            // gg07 is the fifth match for "guitar lessons", so its Rank is 5, while "cooking" and
            // "guitar" give 0.
            Assert.Equal(new[] { 5, 0, 0 }, keywords.Select(k => k.Rank));
        }

        [Fact]
        public void GetWebPageDataUsesAProxyLineAndItsLogin()
        {
            var standin = new Uri(Environment.GetEnvironmentVariable("HTTP_PROXY"));
            string address = standin.Host + ":" + standin.Port;
            // Uri.UserInfo keeps the user info percent-escaped, so it is unescaped before being
            // split into user and password at the colon.
            string[] login = Uri.UnescapeDataString(standin.UserInfo).Split(':');
            // A proxy line has the form host:port(user|pass). bad keeps the user name but gives a
            // wrong password.
            string good = address + "(" + login[0] + "|" + login[1] + ")";
            string bad = address + "(" + login[0] + "|wrong)";
            string url = "http://www.google.com/search?q=blues";
            Youtuber youtuber = NewYoutuber();

            Assert.Contains("videobox", youtuber.GetWebPageData(url, good));
            // With a bad line and a good one, a call that goes through the bad line is refused
            // with 407 and throws WebException, so Retry calls again until one goes through the
            // good line.
            Assert.Contains("videobox", Retry(() => youtuber.GetWebPageData(url, bad + "\r\n" + good)));
            var tubechimp = new Youtuber.TubeChimp(true, good + "\r\n" + bad, "en", "us");
            Assert.Equal(new[] { "rock & roll", "lead guitar" }, Retry(() => tubechimp.GetSimilarKeywords("chuck+berry")).Select(k => k.Keyword));
            var refused = Assert.Throws<WebException>(() => youtuber.GetWebPageData(url, address));
            Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void GetVideoBacklinkInfoReadsCountsWithSeparators()
        {
            var stats = (Youtuber.VideoBacklinkStats)Run(y => y.GetVideoBacklinkInfo("http://www.youtube.com/watch?v=gg07"), null);
            var unknown = (Youtuber.VideoBacklinkStats)Run(y => y.GetVideoBacklinkInfo("http://www.youtube.com/watch?v=none"), null);

            // The site-explorer page shows the counts with separators, such as "1,234", and they
            // are expected back as plain ints.
            Assert.Equal(1234, stats.External_Backlinks);
            Assert.Equal(1056, stats.Linking_Domains);
            // A URL whose v= names no video gets the page with no data, and both counts are
            // expected to be 0.
            Assert.Equal(new[] { 0, 0 }, new[] { unknown.External_Backlinks, unknown.Linking_Domains });
        }

        [Fact]
        public void GetVidsForKeywordRanksTheVideosAndAddsTheirStatistics()
        {
            var videos = (List<Youtuber.VideoInfoInt>)Run(y => y.GetVidsForKeyword(), new() { ["keyword"] = "guitar lessons" });

            // Unlike VideoInfo, VideoInfoInt keeps its counts as ints, and URL is expected to hold
            // the video id alone.
            Assert.Equal(new[] { "gg01", "gg02", "gg03", "gg04", "gg07" }, videos.Select(v => v.URL));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, videos.Select(v => v.Rank));
            Assert.Equal(new[] { 254300, 187650, 143200, 98120, 54320 }, videos.Select(v => v.ViewCount));
            Assert.Equal(new[] { 1845, 3120 }, new[] { videos[0].CommentCount, videos[0].FavoriteCount });
            Assert.Equal(new[] { "Beginner Guitar Lesson 1 - Your First Chords", "Three chords to start with.", "GuitarGuru", "Education", ", guitar lessons, beginner guitar, chords" },
                new[] { videos[0].Title, videos[0].Description, videos[0].Uploader, videos[0].Category, videos[0].Keywords });
            // Published is compared after ToUniversalTime, so a value given in local time still
            // compares equal to the UTC instant.
            Assert.Equal(new DateTime(2011, 3, 14, 10, 0, 0, DateTimeKind.Utc), videos[0].Published.ToUniversalTime());
            var rockandroll = (List<Youtuber.VideoInfoInt>)Run(y => y.GetVidsForKeyword(), new() { ["keyword"] = "rock & roll" });
            Assert.Equal(new[] { "gg03", "gg09" }, rockandroll.Select(v => v.URL));
        }
    }
}
