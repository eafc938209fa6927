using System;
using System.Threading;
using PRIROLOR.Util;

namespace Linq2wwwExample
{
    // Crawls a site with LINQ to WWW and queries its pages with a regular expression
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments: the start address and the pattern to look for.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Linq2wwwExample ADDRESS REGEX");
                return 1;
            }
            string regex = args[1];
            // Set from the crawler thread when it reports "END", the last status it gives.
            ManualResetEvent crawlEnded = new ManualResetEvent(false);

            Linq2www www = new Linq2www(args[0]);
            www.CurrentActivityEvent += delegate(string status)
            {
                Console.WriteLine(status);
                if (status == "END")
                {
                    crawlEnded.Set();
                }
            };

            // Continuous query: every match of every page, as the page arrives, until the crawl ends;
            // the id it gives is the one CancelUpdate takes to stop it sooner
            int updateId = from page in www
                           where page.GetMatchDyn(regex, delegate(string match)
                           {
                               Console.WriteLine("Match: " + match);
                               return true;
                           })
                           select page;

            crawlEnded.WaitOne();
            // Give the update thread time to hand over the last page's matches
            Thread.Sleep(500);

            // Query the crawled pages: the first match on each
            www.Reset();
            // www enumerates itself, so page is www on its next key. The Reset above is needed
            // because the continuous query's Where already stepped onto the first key.
            foreach (Linq2www page in www)
            {
                Console.WriteLine("GetMatch: " + page.GetMatch(regex));
            }
            return 0;
        }
    }
}
