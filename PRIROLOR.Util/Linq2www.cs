using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

using System.Collections;
using System.Linq;

namespace PRIROLOR.Util
{
    // Definition of Linq2www predicate
    public static class LinqExtensionOverride
    {
        public static int Where<TSource>(this IEnumerable<TSource> enumLinq2www,
                                             Func<TSource, int> predicate)
        {
            // For Linq2www both calls return the object itself, so Reset rewinds its shared key
            // position. First then steps onto the start address, always the first key, and calls
            // the predicate once on the caller's thread. The position is left on that first key.
            enumLinq2www.GetEnumerator().Reset();
            return predicate(enumLinq2www.First());
        }
    }

    // End - Linq2www predicate



    /// <summary>
    /// Introduces LINQ to WWW, with support of Regular Expressions and Update mechanism.
    /// Linq to WWW is a complete less implementation for accessing any internet web address content as
    ///  a linq statement, and returning a collection of the content on that webaddress
    ///  
    /// So all the internet queries can be made in similar way to Microsof Linq to SQL, Linq to XML syntax
    ///  The return collection of content can be queried on for a specific set of what the  query needs
    /// </summary>
    public sealed class  Linq2www : IEnumerable<Linq2www>, IEnumerator<Linq2www>, IDisposable
    {
        // The web address to search, eg www.microsoft.com
        private string webAddressToSearch;

        // for each address we have searched, we may have some further links as part of that address
        private MultimapBK<string, string> robotSearchedWebAddrs;

        // Enumerators of above stored addresses, with all its content
        private MultimapBK<string, string>.MultimapEnum robotSearchedAddrsEnum;

        // To search usig Regular expressions, we save all created any new regex created
        private MultimapBK<string, Regex> regularExpCollection;

        // If several Regular expressions are used, we save in another structure
        private MultimapBK<int, Regex> threadDetails;

        // Predicate to update when a new regular expression is 
        private MultimapBK<int, Func<string, bool>> updatePredicateList;

        // One thread is created for continuously updating the web address
        private Thread mainThread;

        // The thread runs, as long as this bool is true
        private bool runMainThread;

        private ManualResetEvent eventToTrigger;

        private string startAddress;
        private object lockObj;

        // Http requests and response
        private HttpWebRequest httpWebRequest;
        private HttpWebResponse httpWebResponse;
        private StreamReader readerOfResponse;

        public event CurrentActivity CurrentActivityEvent;

        public delegate void CurrentActivity(string status);
        public void GetStartAddress()
        {
            int i = 0;
            while(i < webAddressToSearch.Length)
            {
                if (webAddressToSearch[i] == '/')
                {
                    // The first '/' of "//" fails this test and the second is stepped past below,
                    // so only a lone '/' ends the host part.
                    if(i + 1 >= webAddressToSearch.Length || webAddressToSearch[i+1] != '/')
                    {

                        if (i == 0 || (webAddressToSearch[i-1] != '/'))
                        {
                            break;
                        }
                        else
                        {
                            i++;
                            continue;
                        }
                    }
                }
                i++;
            }
            startAddress = webAddressToSearch.Substring(0, i);
        }

        #region CTORS

        // Linq2www CTORS

        public Linq2www(string webAddress)
        {
            webAddressToSearch = webAddress;
            // startAddress must be set before any link is completed.
            GetStartAddress();
            // We will no download imeges only text for now
            robotSearchedWebAddrs = new MultimapBK<string, string>();
            // Serves MoveNext, Reset and GetMatch. It is made before anything is added and sees
            // pages as they are added.
            robotSearchedAddrsEnum = robotSearchedWebAddrs.GetEnumerator();
            lockObj = new object();

            regularExpCollection = new MultimapBK<string, Regex>();
            threadDetails = new MultimapBK<int, Regex>();
            updatePredicateList = new MultimapBK<int, Func<string, bool>>();
            runMainThread = true;
            // We add the start address to the Robos Addresses
            // There is no content to add , only this address as original point of search
            robotSearchedWebAddrs.Add(webAddressToSearch, "");
            mainThread = new Thread(RestFulBrowser);
            eventToTrigger = new ManualResetEvent(false);
            // Started last: the thread uses every field set above.
            mainThread.Start();
        }
        #region string restLink
        /// <summary>
        /// Empty means followed links are limited by the start address's own prefix; see
        /// GetRestfulLink.
        /// </summary>
        private string restLink = "";
        public Linq2www(string webAddress, string restLinkParam)
        {
            restLink = restLinkParam;
            webAddressToSearch = webAddress;
            GetStartAddress();
            // We will no download imeges only text for now
            robotSearchedWebAddrs = new MultimapBK<string, string>();
             robotSearchedAddrsEnum = robotSearchedWebAddrs.GetEnumerator();
            lockObj = new object();

            regularExpCollection = new MultimapBK<string, Regex>();
            threadDetails = new MultimapBK<int, Regex>();
            updatePredicateList = new MultimapBK<int, Func<string, bool>>();
            runMainThread = true;
            // We add the start address to the Robos Addresses
            // There is no content to add , only this address as original point of search
            robotSearchedWebAddrs.Add(webAddressToSearch, "");
            mainThread = new Thread(RestFulBrowser);
            eventToTrigger = new ManualResetEvent(false);
            // Background, so a crawl left running does not keep the process alive.
            mainThread.IsBackground = true;
            mainThread.Start();
        }

        #endregion // string

        // End -- Linq2www CTORS
        #endregion

        #region Web

        // Linq2www worker methods
        private string GetRestfulLink(string linkAddres)
        {
            // A given rest link is the prefix every followed link must start with.
            if (restLink.Length != 0)
                return restLink; 

            int iEndPos = linkAddres.Length;
            while (iEndPos != 0)
            {
                if (linkAddres[iEndPos -1] == '/')
                    break;
                iEndPos--;
            }
            return linkAddres.Substring(0, iEndPos - 1);
        }

        private string GetCompleteLink(string linkAddress)
        {
            string completeLink = linkAddress;
            // Only root-relative links such as "/fruit.html" get the start address put in front.
            // Others stay as written and are followed only if they already start with the prefix.
            if (linkAddress.Length > 0 && linkAddress[0] == '/')
            {
                completeLink = startAddress + linkAddress;
            }
            return completeLink;
        }

        // Gets the content at a webaddress
        private string GetWebResponse(string urlAddress)
        {
            httpWebRequest = (HttpWebRequest)WebRequest.Create(urlAddress);
            // Reported before the request, so "Connecting to" appears even for a page that then
            // fails.
            if (CurrentActivityEvent != null) CurrentActivityEvent("Connecting to " + urlAddress);
            try
            {
                using (httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (readerOfResponse = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    return readerOfResponse.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                // A page that can't be had is told and left empty, and the crawl goes on
                if (e.Response != null) e.Response.Close();
                if (CurrentActivityEvent != null) CurrentActivityEvent("Failed " + urlAddress + ": " + e.Message);
                return "";
            }

        }

        // Worker thread - goes and fetches every single link from the website definition
        private void RestFulBrowser()
        {
            httpWebRequest = (HttpWebRequest)WebRequest.Create(webAddressToSearch);
            string responseFromWeb;
            string robotToCheck = webAddressToSearch;
            string restfulLink = GetRestfulLink(robotToCheck);
            // Its own enumerator over the map, apart from the query position, so queries don't
            // move the crawl.
            MultimapBK<string, string>.MultimapEnum webAddrModEnum = robotSearchedWebAddrs.GetEnumerator();
            // Captures each <a ... href="url" ...>name</a>. The balancing group DEPTH lets name
            // hold nested <a>...</a> pairs, so the match ends at the matching </a>.
            Regex regexEx = new Regex("(?:<a.*?href=[\"'](?<url>.*?)[\"'].*?>)" +
                                 "(?<name>(?><a[^<]*>(?<DEPTH>)|</a>(?<-DEPTH>)|.)+)(?(DEPTH)(?!))(?:</a>)",
                                 RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Steps onto the start address, the first key, so the loop's MoveNext reaches the
            // pages added after it.
            webAddrModEnum.MoveNext();
            responseFromWeb = GetWebResponse(robotToCheck);
            // True for content just fetched, which must be stored; false for content already
            // stored.
            bool NewPage = true;
            while (runMainThread)
            {
                if (NewPage)
                {
                    // Every page key holds "" first, put in when the link was found, and its
                    // content second. The content goes in before the pulse so woken update threads
                    // can read it.
                    robotSearchedWebAddrs.Add(robotToCheck, responseFromWeb);
                    // PulseAll needs the monitor held; update threads Wait on this same object.
                    lock (this) { Monitor.PulseAll(this); }
                }
                // Links are read from the page the loop began with; m walks that string even when
                // responseFromWeb is replaced inside.
                for (Match m = regexEx.Match(responseFromWeb); m.Success; m = m.NextMatch())
                {
                    // It the particular address is already not searched
                    if (robotSearchedWebAddrs.GetFirstItem(GetCompleteLink(m.Groups["url"].Value)) == null)
                    {
                        // and if its an restful link
                        if (GetCompleteLink(m.Groups["url"].Value).StartsWith(restfulLink))
                        {
                            // Save the webaddress in the collection
                            robotSearchedWebAddrs.Add(GetCompleteLink(m.Groups["url"].Value), "");
                            // Once the "" placeholder above is in, GetFirstItem no longer gives
                            // null for this link, so it is added only once.
                            if (CurrentActivityEvent != null) CurrentActivityEvent("Adding " + GetCompleteLink(m.Groups["url"].Value));
                            responseFromWeb = GetWebResponse(GetCompleteLink(m.Groups["url"].Value));
                        }
                        if (CurrentActivityEvent != null) CurrentActivityEvent("Skipping " + GetCompleteLink(m.Groups["url"].Value));
                    }
                }
                // Webaddress to be processed
                if (!webAddrModEnum.MoveNext())
                {
                    
                    // Last Item after enumeration
                    if (CurrentActivityEvent != null) CurrentActivityEvent("END");
                    // Like a page, the marker has an empty first value, then its content
                    robotSearchedWebAddrs.Add("END", "");
                    robotSearchedWebAddrs.Add("END", "END");
                    // This last pulse lets update threads reach END and return.
                    lock (this) { Monitor.PulseAll(this); }
                    return;
                }
                // Keys are processed in the order they were found, so pages go breadth first.
                robotToCheck = webAddrModEnum.Current.Key;
                // Skips the "" placeholder; a second value is content already stored.
                webAddrModEnum.Current.Value.MoveNext();
                if (webAddrModEnum.Current.Value.MoveNext())
                {
                    responseFromWeb = webAddrModEnum.Current.Value.Current;
                    NewPage = false;
                }
                else
                {
                    responseFromWeb = GetWebResponse(robotToCheck);
                    NewPage = true;
                }
            }
        }

        // IEnumerable<Linq2www> implementation
        // Where all the addresses can be iterated per request
        IEnumerator<Linq2www> IEnumerable<Linq2www>.GetEnumerator()
        {
            // Enumerating returns the object itself, so every query shares one key position: run
            // one query at a time and Reset before reusing it.
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }
        // End IEnumerable

        // IEnumerator<Linq2www>
        Linq2www IEnumerator<Linq2www>.Current
        {
            get { return this; }
        }

        object IEnumerator.Current
        {
            get { return this; }
        }

        public bool MoveNext()
        {
            // False once it reaches the last key added so far. A later call still finds pages
            // added since, so a query run before "END" sees only part of the site.
            return robotSearchedAddrsEnum.MoveNext(); 
        }

        public void Reset()
        {
            robotSearchedAddrsEnum.Reset(); 
        }

        // IDisposable implementation

        public void Dispose()
        {
        }

        // End

        #endregion // Web

        #region RegEx Support

        // Creates a regular expression, with out options
        private Regex GetRegExToUse(string regExpr)
        {
            Regex tobeUsedRegEx = null;
            lock (lockObj)
            {
                // Keyed by options and pattern, so the same pattern with other options is another regex
                tobeUsedRegEx = regularExpCollection.GetFirstItem(RegexOptions.None + ":" + regExpr);
                if (tobeUsedRegEx == null)
                {
                    // Built and stored under the lock, so two threads asking for one key share one
                    // regex.
                    tobeUsedRegEx = new Regex(regExpr);
                    regularExpCollection.Add(RegexOptions.None + ":" + regExpr, tobeUsedRegEx);
                }
            }
            return tobeUsedRegEx;
        }

        // Creates a regular expression, with given options
        private Regex GetRegExToUse(string regExpr, RegexOptions options)
        {
            Regex tobeUsedRegEx = null;
            lock (lockObj)
            {
                // The key is the options' name, a colon and the pattern, e.g. "IgnoreCase:"
                // followed by the pattern.
                tobeUsedRegEx = regularExpCollection.GetFirstItem(options + ":" + regExpr);
                if (tobeUsedRegEx == null)
                {
                    tobeUsedRegEx = new Regex(regExpr, options);
                    regularExpCollection.Add(options + ":" + regExpr, tobeUsedRegEx);
                }
            }
            return tobeUsedRegEx;
        }
        // EndRegEx Support
        #endregion

        // Function to get the match result for a query
        public string GetMatch(string regExpr)
        {
            Regex tobeUsedRegEx = GetRegExToUse(regExpr);
            // Last is the newest value of the current key: the content, or "" while only the
            // placeholder is there or when the fetch failed. Valid only after MoveNext has
            // returned true.
            Match match = tobeUsedRegEx.Match(robotSearchedAddrsEnum.Current.Value.Last);
            return match.Value;

            // robotsearched address is a list, not all results can be searched at once

        }

        // Dynamic matching
        public int GetMatchDyn(string regExpr, Func<string, bool> predicate)
        {
            Regex updateRegex = GetRegExToUse(regExpr);
            // The caller's thread id is a key here too. GetFirstItem gives the oldest value, so
            // the old entry goes first, or a second call on this thread would hand its first regex
            // to the new update.
            if (threadDetails.GetFirstItem(Thread.CurrentThread.ManagedThreadId) != null)
            {
                threadDetails.Remove(Thread.CurrentThread.ManagedThreadId);
            }
            threadDetails.Add(Thread.CurrentThread.ManagedThreadId, updateRegex);
            return SetUpdatePredicate(predicate);
        }

        // Dynamic matching
        public int GetMatchDyn(string regExpr, RegexOptions regexOptions, Func<string, bool> predicate)
        {
            Regex updateRegex = GetRegExToUse(regExpr, regexOptions);
            // Same handover as above, with the cached regex for these options.
            if (threadDetails.GetFirstItem(Thread.CurrentThread.ManagedThreadId) != null)
            {
                threadDetails.Remove(Thread.CurrentThread.ManagedThreadId);
            }
            threadDetails.Add(Thread.CurrentThread.ManagedThreadId, updateRegex);
            return SetUpdatePredicate(predicate);
        }

        public int SetUpdatePredicate(Func<string, bool> predicateToUpdate)
        {
            // The regex the GetMatchDyn call just stored for the calling thread.
            Regex updateRegex = threadDetails.GetFirstItem(Thread.CurrentThread.ManagedThreadId);
            Thread continuousUpdate = new Thread(ContinuousUpdateThread);
            // ManagedThreadId is set when the Thread object is made, so the new thread's entries
            // are keyed before it starts and it can read them at once.
            updatePredicateList.Add(continuousUpdate.ManagedThreadId, predicateToUpdate);
            threadDetails.Add(continuousUpdate.ManagedThreadId, updateRegex);
            continuousUpdate.Start(continuousUpdate.ManagedThreadId);
            // This id is what CancelUpdate takes.
            return continuousUpdate.ManagedThreadId;
            
        }

        // Continuous update thread, 
        public void ContinuousUpdateThread(Object ThreadId)
        {
            int threadIdToUse = (int)ThreadId;
            Func<string, bool> predicateToPerform = updatePredicateList.GetFirstItem(threadIdToUse);
            Regex updateRegex = threadDetails.GetFirstItem(threadIdToUse);
            // Its own enumerator, so each update walks every page from the first, apart from other
            // updates and the query position.
            MultimapBK<string, string>.MultimapEnum WebPgWrapEnum = robotSearchedWebAddrs.GetEnumerator();
            bool awaitingPageContent = false;
            bool DataAddedSinceLastPulse = false;
            while (true)
            {
                // Woken by the crawler's pulse for a new page or END, or by CancelUpdate. A pulse
                // that comes while this thread is matching is not kept, but the scan below runs on
                // to the last page added.
                lock (this) { DataAddedSinceLastPulse = Monitor.Wait(this); }
                // Re-read on each wake: CancelUpdate removes the entry, and null ends the thread.
                updateRegex = threadDetails.GetFirstItem(threadIdToUse);
                if (updateRegex == null)
                {
                    Console.WriteLine("Update stopped by user");
                    return;
                }
                if (!DataAddedSinceLastPulse)
                    continue;
                while (true)
                {
                    // awaitingPageContent keeps the thread on a page whose content had not come,
                    // instead of moving past it.
                    if (awaitingPageContent || WebPgWrapEnum.MoveNext())
                    {
                        // Problem in our MultimapBk - Enumerator, the lite weight collection has http 
                        // ADDRESS as its key, and its attributes are the actual content.

                        // So its not as simple as Listcollection where we can assume that the ADDR is the same
                        // and only iterator is used
                        // So we make sure once a new addr is found, each content of respective addr, is iterator
                        // once, and only then a new addr from collection is fetched, or MoveNext returns false
                        if(!awaitingPageContent)
                        {
                            // Skips the "" placeholder; the second value is the content.
                            WebPgWrapEnum.Current.Value.MoveNext();
                            if (!WebPgWrapEnum.Current.Value.MoveNext())
                            {
                                // The value walker now stands where the content will go, so its
                                // Current gives the content once it is added.
                                awaitingPageContent = true;
                                break;
                            }
                        }
                        else if (WebPgWrapEnum.Current.Value.Current == null)
                        {
                            // Woken by another pulse before the page came: wait on for it
                            break;
                        }
                        awaitingPageContent = false;
                        // The END marker's content is "END"; reaching its key means the crawl is
                        // over.
                        if (WebPgWrapEnum.Current.Key == "END")
                        {
                            // means that all results have come back, so update stopped
                            threadDetails.Remove(threadIdToUse);
                            return;
                        }
                        for (Match updateMatch = updateRegex.Match(WebPgWrapEnum.Current.Value.Current); updateMatch.Success;
                                                    updateMatch = updateMatch.NextMatch())
                        {
                            // Groups count from 1. Result("$n") gives "$n" back unchanged when
                            // group n doesn't exist, which ends the loop. Prices on "<li>bread
                            // costs 2</li>" gives "bread@2@"; a pattern with no groups gives "".
                            int groupPerRegExNo = 1;
                            string tempString = "";
                            while ("$" + groupPerRegExNo.ToString() != updateMatch.Result("$" + groupPerRegExNo.ToString()))
                            {
                                tempString += updateMatch.Result("$" + groupPerRegExNo.ToString());
                                tempString += "@";

                                groupPerRegExNo += 1;
                            }
                            // The predicate's return value is not used.
                            predicateToPerform(tempString);
                        }

                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the update's regex and pulses every waiting update thread; only the one whose
        /// entry is gone stops. True only if the id had an entry, so an update already stopped or
        /// finished gives false.
        /// </summary>
        public bool CancelUpdate(int ThreadId)
        {
            bool isThreadFound = false;
            Regex updateRegex = threadDetails.GetFirstItem(ThreadId);
            if (updateRegex != null)
            {
                isThreadFound = threadDetails.Remove(ThreadId);
            }
            lock (this) { Monitor.PulseAll(this); }
            return isThreadFound;
        }
    }
}
