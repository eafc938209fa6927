/*
 * Tests Linq2www's crawling, continuous queries, cancelling and plain queries against a SiteServer
 * that holds every answer until Open(). Each test makes a Linq2www, routes its statuses into a
 * locked list through Listen, and sets up any queries while the server still holds the start page.
 * It then calls OpenAndWaitForEnd and checks the statuses, matches or console output. The console
 * goes to a StringWriter for the test's lifetime and is restored in Dispose, which also closes the
 * server. xUnit makes a new instance for each test, so each test gets its own server, port and
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PRIROLOR.Util.Tests
{
    // The library's jobs, through Linq2www as a caller uses it, against the example's site
    public class Linq2wwwTests : IDisposable
    {
        /// <summary>
        /// Matches a list item such as &lt;li&gt;apple costs 3&lt;/li&gt; and captures the name and
        /// the price.
        /// </summary>
        private const string Prices = @"<li>(\w+) costs (\d+)</li>";
        /// <summary>
        /// Upper bound for every wait on the crawl, the matches or the update thread, so a crawl
        /// that hangs fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private SiteServer server = new SiteServer();
        /// <summary>
        /// Statuses can arrive from other threads, so every read and write of this list takes its
        /// lock.
        /// </summary>
        private List<string> activity = new List<string>();
        private TextWriter console = Console.Out;
        /// <summary>
        /// Collects console writes made during the test; the cancel test looks here for the stop
        /// message.
        /// </summary>
        private StringWriter output = new StringWriter();

        public Linq2wwwTests()
        {
            Console.SetOut(output);
        }

        public void Dispose()
        {
            // Restores the console first, so this instance's StringWriter does not keep taking
            // writes after the test.
            Console.SetOut(console);
            server.Dispose();
        }

        /// <summary>
        /// Hands back the same instance, so a test can wrap the constructor call in it.
        /// </summary>
        private Linq2www Listen(Linq2www www)
        {
            www.CurrentActivityEvent += delegate(string status)
            {
                lock (activity) { activity.Add(status); }
            };
            return www;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so a caller can search it while statuses keep
        /// arriving.
        /// </summary>
        private List<string> Activity()
        {
            lock (activity) { return new List<string>(activity); }
        }

        /// <summary>
        /// Lets the server answer, then waits up to Timeout for END; anything that must see the
        /// start page has to be set up before this call.
        /// </summary>
        private void OpenAndWaitForEnd()
        {
            server.Open();
            Assert.True(SpinWait.SpinUntil(() => Activity().Contains("END"), Timeout), "the crawl did not end");
        }

        /// <summary>
        /// Builds a match handler that appends to the given list under its lock and returns true.
        /// </summary>
        private Func<string, bool> Collect(List<string> matches)
        {
            return delegate(string match)
            {
                lock (matches) { matches.Add(match); }
                return true;
            };
        }

        [Fact]
        public void Crawl_AddsEachPageOfTheSiteOnceInTheOrderFound()
        {
            // Starting at index.html, the expected statuses add fruit.html and carrot.html once
            // each, in the order their links were found, and then END.
            Listen(new Linq2www(server.BaseAddress + "/index.html"));
            OpenAndWaitForEnd();

            List<string> added = Activity().Where(s => s.StartsWith("Adding") || s == "END").ToList();
            Assert.Equal(new[] { "Adding " + server.BaseAddress + "/fruit.html",
                                 "Adding " + server.BaseAddress + "/veg/carrot.html", "END" }, added);
            // A link away from the server's address is reported as skipped.
            Assert.Contains("Skipping https://example.invalid/", Activity());
            Assert.Contains("Connecting to " + server.BaseAddress + "/veg/carrot.html", Activity());
        }

        [Fact]
        public void Crawl_WithRestLink_FollowsOnlyLinksUnderIt()
        {
            // The second argument limits which links are followed: only carrot.html, under /veg,
            // is added.
            Listen(new Linq2www(server.BaseAddress + "/index.html", server.BaseAddress + "/veg"));
            OpenAndWaitForEnd();

            List<string> added = Activity().Where(s => s.StartsWith("Adding")).ToList();
            Assert.Equal(new[] { "Adding " + server.BaseAddress + "/veg/carrot.html" }, added);
        }

        [Fact]
        public void Crawl_GoesOnPastALinkedPageThatCantBeHad()
        {
            // fruit.html answers 404; the status carries the WebException message, and the crawl
            // still goes on to carrot.html.
            server.Missing = "/fruit.html";
            Listen(new Linq2www(server.BaseAddress + "/index.html"));
            OpenAndWaitForEnd();

            Assert.Contains("Failed " + server.BaseAddress + "/fruit.html: The remote server returned an error: (404) Not Found.",
                            Activity());
            Assert.Contains("Connecting to " + server.BaseAddress + "/veg/carrot.html", Activity());
        }

        [Fact]
        public void ContinuousQuery_HandsEveryMatchOfEveryPageAsItArrivesAndEndsWithTheCrawl()
        {
            Linq2www www = Listen(new Linq2www(server.BaseAddress + "/index.html"));
            List<string> matches = new List<string>();
            Thread updateThread = null;
            // The query's value is an int update id, not a sequence; it is made before the server
            // opens, so the update thread sees the pages as they arrive.
            int updateId = from page in www
                           where page.GetMatchDyn(Prices, delegate(string match)
                           {
                               // Records the thread that runs the handler, so the test can later
                               // check that this thread ends.
                               updateThread = Thread.CurrentThread;
                               lock (matches) { matches.Add(match); }
                               return true;
                           })
                           select page;
            OpenAndWaitForEnd();

            // Matches may still be arriving when END is seen, so the test waits for all four.
            Assert.True(SpinWait.SpinUntil(() => { lock (matches) { return matches.Count == 4; } }, Timeout));
            // Each match arrives as its captured groups, each followed by @, in page order; pear
            // follows apple on the same page.
            Assert.Equal(new[] { "bread@2@", "apple@3@", "pear@4@", "carrot@1@" }, matches);
            Assert.True(updateThread.Join(Timeout), "the update thread did not end with the crawl");
        }

        [Fact]
        public void ContinuousQuery_WithOptions_IsNotGivenTheRegexOfTheSamePatternWithout()
        {
            // The pages are lower case, so this pattern matches them only with IgnoreCase.
            const string UpperCasePrices = @"<LI>(\w+) COSTS (\d+)</LI>";
            Linq2www www = Listen(new Linq2www(server.BaseAddress + "/index.html"));
            List<string> caseSensitive = new List<string>();
            List<string> ignoringCase = new List<string>();
            int first = from page in www
                        where page.GetMatchDyn(UpperCasePrices, Collect(caseSensitive))
                        select page;
            // Same pattern text as first, but with IgnoreCase; each query must get its own regex.
            int second = from page in www
                         where page.GetMatchDyn(UpperCasePrices, RegexOptions.IgnoreCase, Collect(ignoringCase))
                         select page;
            OpenAndWaitForEnd();

            Assert.True(SpinWait.SpinUntil(() => { lock (ignoringCase) { return ignoringCase.Count == 4; } }, Timeout));
            // Checked only once ignoringCase holds all four, so both queries have seen the same
            // pages.
            Assert.Empty(caseSensitive);
        }

        [Fact]
        public void CancelUpdate_EndsThatUpdateThreadOnceAndNoOther()
        {
            Linq2www www = Listen(new Linq2www(server.BaseAddress + "/index.html"));
            List<string> otherMatches = new List<string>();
            int otherId = from page in www
                          where page.GetMatchDyn(Prices, Collect(otherMatches))
                          select page;
            int updateId = from page in www
                           where page.GetMatchDyn(Prices, RegexOptions.IgnoreCase, match => true)
                           select page;

            // Each pulse finds both threads waiting for the start page, which the server holds
            Thread.Sleep(100);
            // -1 is not a query's id, so nothing is cancelled.
            Assert.False(www.CancelUpdate(-1));
            Thread.Sleep(100);
            // Cancelling the IgnoreCase query succeeds while both threads are still waiting.
            Assert.True(www.CancelUpdate(updateId));
            OpenAndWaitForEnd();
            // The stopped thread reports itself on the console, which output collects.
            Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("Update stopped by user"), Timeout),
                        "the update thread did not stop");
            // A second cancel of the same id gives false.
            Assert.False(www.CancelUpdate(updateId));
            // The other query goes on and still gets all four matches.
            Assert.True(SpinWait.SpinUntil(() => { lock (otherMatches) { return otherMatches.Count == 4; } }, Timeout));
        }

        [Fact]
        public void Query_GivesTheFirstMatchOnEachCrawledPage()
        {
            Linq2www www = Listen(new Linq2www(server.BaseAddress + "/index.html"));
            OpenAndWaitForEnd();

            // Plain LINQ over the pages crawled before END; GetMatch gives the whole first match,
            // and pages with none give "", which this filter drops.
            List<string> firstMatches = (from page in www
                                         where page.GetMatch(Prices) != ""
                                         select page.GetMatch(Prices)).ToList();
            Assert.Equal(new[] { "<li>bread costs 2</li>", "<li>apple costs 3</li>", "<li>carrot costs 1</li>" },
                         firstMatches);
        }
    }
}
