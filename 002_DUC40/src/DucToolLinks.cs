/*
 * Keeps a process-wide list of named web links, each tagged with a category word, and opens them
 * in a browser by key. A static constructor seeds built-in entries. CheckForUpdatesAsync then
 * starts a thread that downloads a JSON list, pulls key, title, link and category out of each
 * object by plain text search, and adds new links or rewrites existing ones in place. Every read
 * and write of the list locks the list object itself, and readers get a copied list so they can
 * enumerate it while the download thread changes it. The caller's callback fires only if at least
 * one entry was applied.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.IO;

using ducapi;

namespace DUC40
{
	internal static class DucToolLinks
	{
		#region Constants
		/// <summary>
		/// Category words for the built-in entries; downloaded entries bring their own category
		/// text, and QueryLink ignores categories because it matches on key alone.
		/// </summary>
		public const string KeywordTool = "tool";
		public const string KeywordHelp = "help";
		public const string KeywordMisc = "misc";
		#endregion

		#region Fields
		/// <summary>
		/// Shared by UI callers and the download thread, and used as the lock object. Keys need to
		/// be unique because lookups return the first match.
		/// </summary>
		private static List<DucLink> fToolLinksList;
		#endregion

		#region Constructors
		static DucToolLinks()
		{
			fToolLinksList = new List<DucLink>();

            fToolLinksList.Add(new DucLink(KeywordTool, "checkrelay", "Check An Open Relay", "http://www.relaycheck.example/"));
            fToolLinksList.Add(new DucLink(KeywordTool, "domainsearch", "Domain Registration Search", "http://www.dnsvendor.example/domains"));
            fToolLinksList.Add(new DucLink(KeywordTool, "porttool", "Open Port Check Tool", "http://www.portcheck.example/"));
            fToolLinksList.Add(new DucLink(KeywordHelp, "support", "Support", "http://www.dnsvendor.example/support/"));
            fToolLinksList.Add(new DucLink(KeywordHelp, "gettingstarted", "Getting Started", "http://www.dnsvendor.example/support/knowledgebase/getting-started/"));
            // The only built-in entry created with insertBegin false; all other entries, built-in
            // or downloaded, keep the default true.
            fToolLinksList.Add(new DucLink(KeywordHelp, "termsofservice", "Terms of Service", "http://www.dnsvendor.example/legal/tos.php", false));
            fToolLinksList.Add(new DucLink(KeywordMisc, "manageaccnt", "Manage your account", "http://www.dnsvendor.example/"));
            fToolLinksList.Add(new DucLink(KeywordMisc, "home", "Home Websute", "http://www.dnsvendor.example/"));
            // These entries have empty descriptions, so they are reachable by key but carry no
            // title text; a downloaded entry with the same key can supply one through Update.
            fToolLinksList.Add(new DucLink(KeywordMisc, "managehosts", "", "https://www.dnsvendor.example/members/dns/"));
            fToolLinksList.Add(new DucLink(KeywordMisc, "managehosts_plus", "", "http://www.dnsvendor.example/managed_dns/"));
            fToolLinksList.Add(new DucLink(KeywordMisc, "newuser", "", "http://www.dnsvendor.example/sign-up"));
            fToolLinksList.Add(new DucLink(KeywordMisc, "forgotuser", "", "http://www.dnsvendor.example/forgot-password"));
		}
		#endregion

		#region Properties
		public static List<DucLink> Links
		{
			get
			{
				// Returns a new list on each call, so callers can enumerate or change it freely;
				// the DucLink objects inside are shared, so later Update calls still show through.
				List<DucLink> s = new List<DucLink>();

				if (fToolLinksList != null)
				{
					lock (fToolLinksList)
					{
                        s.AddRange(fToolLinksList);
					}
				}
				return s;
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// An unknown key finds nothing and does nothing; errors from the lookup or the launch are
		/// logged rather than thrown.
		/// </summary>
		public static void OpenLink(string key)
		{
			DucLink l = null;
			try
			{
				if ((l = QueryLink(key)) != null)
				{
					l.OpenLink();
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		/// <summary>
		/// Linear scan with case-sensitive ordinal key comparison that returns null when no entry
		/// matches. UpdateThread calls this while already holding the same lock, which works
		/// because Monitor locks are reentrant on the owning thread.
		/// </summary>
		public static DucLink QueryLink(string key)
		{
			DucLink l = null;

			try
			{
				lock (fToolLinksList)
				{
					foreach (DucLink ltl in fToolLinksList)
					{
						if (ltl.Key == key)
						{
							l = ltl;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}

			return l;
		}

        /// <summary>
        /// Returns at once. The download runs on a new foreground thread, so the process does not
        /// exit until it finishes, and the callback is invoked on that thread rather than on the UI
        /// thread.
        /// </summary>
        public static void CheckForUpdatesAsync(EventHandler updateCompleteCallback)
        {
            Thread t = new Thread(UpdateThread);
            t.Start(updateCompleteCallback);
        }

        private static void UpdateThread(Object state)
        {
            EventHandler callback = state as EventHandler;
            DucLink link = null;
            Stream s = null;
            bool check = false;

            try
            {
                // GetJsonStream returns null on a non-OK status, which skips parsing; request
                // failures that throw are caught and logged below.
                if ((s = GetJsonStream(string.Format("http://{0}/ext/menu-items-json.php", "dynupdate.dnsvendor.example"))) != null)
                {
                    using (StreamReader sr = new StreamReader(s))
                    {
                        string line;
                        string key;
                        string title;
                        string linkUrl;
                        string type;
                        string category;

                        // The whole read and merge runs under the list lock, so Links and
                        // QueryLink callers wait until the download is fully applied.
                        lock (fToolLinksList)
                        {
                            line = sr.ReadToEnd();

                            // Splitting on "}," gives one chunk per JSON object without a parser;
                            // for example, [{"key":"a",...},{"key":"b",...}] gives two chunks,
                            // each holding one object's fields.
                            foreach(string subLine in line.Split(new string[]{"},"},StringSplitOptions.RemoveEmptyEntries))
                            {
                                key = ExtractKeyword("key", subLine);
                                // Chunks without a key are skipped. An entry also needs a title, a
                                // link and a category, and if any of them is missing the whole
                                // entry is dropped.
                                if (!String.IsNullOrEmpty(key))
                                {
                                    title = ExtractKeyword("title", subLine);
                                    linkUrl = ExtractKeyword("link", subLine);
                                    type = ExtractKeyword("type", subLine); //not used
                                    category = ExtractKeyword("category", subLine);

                                    if (!String.IsNullOrEmpty(title) && !String.IsNullOrEmpty(linkUrl) && !String.IsNullOrEmpty(category))
                                    {
                                        linkUrl = linkUrl.Replace("\\","");
                                        // Known keys are updated in place, so link objects already
                                        // held by callers change too; new keys are appended. A key
                                        // repeated within one download updates the entry added
                                        // earlier.
                                        if ((link = QueryLink(key)) == null)
                                        {
                                            fToolLinksList.Add(new DucLink(category, key, title, linkUrl));
                                        }
                                        else
                                        {
                                            link.Update(title, category, linkUrl);
                                        }                                       
                                        check = true;
                                    }
                                }
                            }
                        }
                    }

                    if (s != null)
                    {
                        s.Close();
                        s.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // Runs in finally, so the callback still fires if some entries were applied before
                // an exception.
                if ( check && callback != null )
                {
                    callback(null, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Returns the quoted string value after "keyword": matched case-insensitively, or null
        /// when the keyword is absent. For {"key":"home", the pattern "key": is found at 1 with
        /// length 6, so the quote search starts at 6 (the colon) and finds the opening quote at 7.
        /// Start becomes 8, the closing quote is at 12, and Substring(8, 4) gives home. If
        /// Substring throws, the error is logged and null is returned.
        /// </summary>
        private static string ExtractKeyword(string keyword, string line)
        {
            string value = null;
            int start;
            int end;

            try
            {
                keyword = String.Format("\"{0}\":", keyword);
                if ((start = line.IndexOf(keyword, 0, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    start = line.IndexOf("\"", start + keyword.Length - 1, StringComparison.OrdinalIgnoreCase);
                    start++;
                    end = line.IndexOf("\"", start, StringComparison.OrdinalIgnoreCase);
                    value = line.Substring(start, end - start);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            return value;
        }
        /// <summary>
        /// The caller owns the returned stream and must close it; a non-OK response is closed here
        /// and gives null. NoCacheNoStore makes each call fetch the list fresh from the server.
        /// </summary>
        private static Stream GetJsonStream(string url)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Logging.Add("CreateRequestAndGetResponse: " + url);
            request = WebRequest.Create(url) as HttpWebRequest;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.MaximumAutomaticRedirections = 4;
            request.MaximumResponseHeadersLength = 4;
            request.KeepAlive = false;
            response = request.GetResponse() as HttpWebResponse;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response.GetResponseStream();
            }
            else
            {
                Logging.Add("GetJsonStream: Response Failed: " + response.StatusCode.ToString());
                response.Close();
            }
            return null;
        }
		#endregion
	}

    internal class DucLink
    {
        #region Fields
        private string _desc;
        private string _key;
        private string _link;
        private string _category;
        /// <summary>
        /// Defaults to true; only the five-argument constructor can set it, and Update never
        /// changes it or the key.
        /// </summary>
        private bool _insertBegining = true;
        #endregion

        #region Constructors
        private DucLink() { }
        public DucLink(string category, string key, string desc, string link)
        {
            _category = category;
            _key = key;
            _desc = desc;
            _link = link;
        }

        public DucLink(string category, string key, string desc, string link, bool insertBegin)
        {
            _category = category;
            _key = key;
            _desc = desc;
            _link = link;
            _insertBegining = insertBegin;
        }
        #endregion

        #region Properties
        public bool InsertBegining
        {
            get { return _insertBegining; }
        }

        public string Key
        {
            get { return _key; }
        }

        public string Category
        {
            get { return _category; }
        }

        public string Description
        {
            get { return _desc; }
        }

        public string Link
        {
            get { return _link; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Key and insert flag stay fixed, so QueryLink keeps finding the same object after a
        /// download.
        /// </summary>
        public void Update(string desc, string category, string link)
        {
            _desc = desc;
            _category = category;
            _link = link;
        }

        public void OpenLink()
        {
            try
            {
                ProcessStart.OpenWebsite(Link);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }
        #endregion
    }
}
