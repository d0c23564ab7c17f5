// Keyword research with the library: the keywords related to a keyword, and the videos found for it.
using System;
using System.Collections.Generic;
using TubeChimp;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no keyword argument, the usage goes to standard error and Main returns 1. Any
            // further arguments are ignored.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example KEYWORD");
                return 1;
            }
            var youtuber = new Youtuber(false, "", "en", "us");
            // The job takes its input from Parameters: the first argument as the keyword, and a
            // result count of 10.
            youtuber.Parameters = new Dictionary<string, object> { ["keyword"] = args[0], ["resultcount"] = 10 };
            // The handler is attached before the job starts, so that it is in place if the job
            // raises Finished. It casts Result to KeywordsAndVideos, which suits only this job.
            youtuber.Finished += () =>
            {
                var found = (Youtuber.KeywordsAndVideos)youtuber.Result;
                Console.WriteLine("Related keywords:");
                foreach (Youtuber.KeywordSimilar keyword in found.Keywords)
                    Console.WriteLine("  " + keyword.Keyword);
                Console.WriteLine("Videos:");
                foreach (Youtuber.VideoInfo video in Youtuber.ConvertToVidInfo(found.Videos))
                    Console.WriteLine("  " + video.Rank + ". " + video.Title + " (" + video.Uploader + ", " + video.Category + "): " + video.ViewCount + " views, rating " + video.Rating + ", " + video.Published + "\n     " + video.URL);
            };
            youtuber.GetSimKeywordsAndVid();
            // Main returns 0 as soon as GetSimKeywordsAndVid returns, whether or not Finished has
            // been raised by then.
            return 0;
        }
    }
}
