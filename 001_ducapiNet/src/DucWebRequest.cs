/*
 * Talks to a remote dynamic-DNS update service over HTTP or HTTPS: it detects the machine's public
 * IP, registers a client to obtain an id and key, fetches settings, domain lists and notices, adds
 * or deletes hosts, and submits IP updates. Each signed call picks a URL template by useSecureUrl,
 * fills it from DucClientInfo, and appends an HMAC of the path and query made by
 * AppendEncodedPasskey from the client key. The URL is then fetched through
 * CreateRequestAndGetResponse and its XML or text body is parsed. Results flow back either as
 * return values or by changing the shared DucClientInfo (AvailableDomains, Notices, IsEnhanced,
 * its host list). Register hands back the id and key, through its ref parameters, that the signed
 * calls later read from DucClientInfo. Each public method catches and logs exceptions and turns
 * them into false, empty or failure results rather than throwing.
 */
namespace ducapi.Net
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Cache;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    using ducapi.DnsDig;

    /// <summary>
    /// WebRequest wrapper
    /// </summary>
    internal static class DucWebRequest
    {
        #region Static Fields/Properties

        /// <summary>
        /// Base host name shared by the detection URLs and by the alternate lookup host in
        /// DetectIpAlternateMethod, so changing it moves both IP-detection paths.
        /// </summary>
        public const string BaseNoIpWebUrl = "dynupdate.no-ip.com";

        /// <summary>
        /// Endpoints DetectIpPrimaryMethod tries in this order, stopping at the first whose body
        /// parses as an IP: both hosts on port 8245 first, then both on port 80 as a fallback.
        /// </summary>
        private static readonly string[] DetectIpStringList = new[]
            {
                string.Format("http://ip1.{0}:8245", BaseNoIpWebUrl),
                string.Format("http://ip2.{0}:8245", BaseNoIpWebUrl),
                string.Format("http://ip1.{0}:80", BaseNoIpWebUrl),
                string.Format("http://ip2.{0}:80", BaseNoIpWebUrl)
            };

        /// <summary>
        /// Each action has a secure and a non-secure template that differ only in scheme, and the
        /// public methods pick one by useSecureUrl. The placeholders are filled with string.Format
        /// and no escaping, so values must already be URL-safe.
        /// </summary>
        private static readonly string HostActionsDomListUrlNonSecure = "http://dynupdate.no-ip.com/ext/host-actions.php?action=domlist&email={0}";

        private static readonly string HostActionsDomListUrlSecure = "https://dynupdate.no-ip.com/ext/host-actions.php?action=domlist&email={0}";

        private static readonly string HostActionsHostAddUrlNonSecure = "http://dynupdate.no-ip.com/ext/host-actions.php?action=hostadd&host={0}&domain={1}&email={2}";

        private static readonly string HostActionsHostAddUrlSecure = "https://dynupdate.no-ip.com/ext/host-actions.php?action=hostadd&host={0}&domain={1}&email={2}";

        private static readonly string HostActionsHostDeleteUrlNonSecure = "http://dynupdate.no-ip.com/ext/host-actions.php?action=hostdelete&host={0}&domain={1}&email={2}";

        private static readonly string HostActionsHostDeleteUrlSecure = "https://dynupdate.no-ip.com/ext/host-actions.php?action=hostdelete&host={0}&domain={1}&email={2}";

        private static readonly string NoticesUrlNonSecure = "http://dynupdate.no-ip.com/notices.php?email={0}&lastnotice={1}&lastalert={2}";

        private static readonly string NoticesUrlSecure = "https://dynupdate.no-ip.com/notices.php?email={0}&lastnotice={1}&lastalert={2}";

        /// <summary>
        /// Register fills these with the escaped user name and password directly; unlike the other
        /// actions, no HMAC is appended.
        /// </summary>
        private static readonly string RegisterUrlNonSecure = "http://dynupdate.no-ip.com/client/register.php?email={0}&pass={1}";

        private static readonly string RegisterUrlSecure = "https://dynupdate.no-ip.com/client/register.php?email={0}&pass={1}";

        private static readonly string SettingsUrlNonSecure = "http://dynupdate.no-ip.com/settings.php?username={0}";

        private static readonly string SettingsUrlSecure = "https://dynupdate.no-ip.com/settings.php?username={0}";

        /// <summary>
        /// Placeholder {1} takes a pre-joined fragment of host and group parameters built in
        /// Update, inserted verbatim between the username and ip fields.
        /// </summary>
        private static readonly string UpdateUrlNonSecure = "http://dynupdate.no-ip.com/ducupdate.php?&username={0}&{1}&ip={2}";

        private static readonly string UpdateUrlSecure = "https://dynupdate.no-ip.com/ducupdate.php?&username={0}&{1}&ip={2}";

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Chooses the DNS-based lookup when useAlternativeIpCheck is set, otherwise the HTTP
        /// endpoints; either way ipAddress holds the result only when true is returned.
        /// </summary>
        public static bool DetectIp(DucClientInfo ducClientInfo, bool useAlternativeIpCheck, out IPAddress ipAddress)
        {
            if (useAlternativeIpCheck)
            {
                return DetectIpAlternateMethod(ducClientInfo, out ipAddress);
            }
            else
            {
                return DetectIpPrimaryMethod(ducClientInfo, out ipAddress);
            }
        }

        /// <summary>
        /// Fetches the domains the account may use and replaces ducClientInfo.AvailableDomains with
        /// them, each marked as Free. On any failure the existing list is left unchanged and false
        /// is returned.
        /// </summary>
        public static bool HostActionsDomList(DucClientInfo ducClientInfo, bool useSecureUrl)
        {
            var success = false;
            var availableDomains = new Dictionary<string, DucDomain>();
            var url = null as string;
            try
            {
                if (ValidateHostActionsDomList(ducClientInfo))
                {
                    url = string.Format(useSecureUrl ? HostActionsDomListUrlSecure : HostActionsDomListUrlNonSecure, ducClientInfo.ClientId);
                    // The HMAC is computed over the URL as it stands here, so every query
                    // parameter must be in place before this call.
                    url = AppendEncodedPasskey(ducClientInfo, url);

                    Logging.WriteFile(string.Format("Retrieving host-actions.php?action=domlist as {0}", ducClientInfo.ClientId));

                    using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                    {
                        var xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        // XmlResolver is cleared before loading so the parser does not fetch
                        // external entities or DTDs referenced by the response.
                        xmldoc.Load(stream);

                        foreach (XmlNode node in xmldoc.SelectNodes("//domain"))
                        {
                            // Duplicate domain names in the response collapse to one entry; the
                            // first occurrence wins.
                            if (!availableDomains.ContainsKey(node.InnerText))
                            {
                                availableDomains.Add(node.InnerText, new DucDomain(node.InnerText, DucDomainType.Free));
                            }
                        }

                        var domains = new DucDomain[availableDomains.Count];
                        availableDomains.Values.CopyTo(domains, 0);

                        // The list is cleared only after the whole response parsed, so a parse
                        // error thrown earlier leaves the previous domains in place.
                        ducClientInfo.AvailableDomains.Clear();
                        ducClientInfo.AvailableDomains.AddRange(domains);
                        success = true;

                        stream.Close();
                    }
                }

                // Printed whether or not the fetch succeeded, so on failure it reports the older,
                // unchanged count.
                Console.WriteLine("[HostActions.DomList] " + ducClientInfo.AvailableDomains.Count + " available domains");
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return success;
        }

        /// <summary>
        /// Returns the messages to show the user: an empty list means the host was added, while any
        /// error or disabled element text, or an exception message, means it was not.
        /// </summary>
        public static List<string> HostActionsHostAdd(string hostName, string domainName, DucClientInfo ducClientInfo, bool useSecureUrl)
        {
            var xmldoc = null as XmlDocument;
            var errors = new List<string>();
            var url = null as string;
            try
            {
                if (ValidateHostActionsHostAdd(ducClientInfo, hostName, domainName))
                {
                    url = string.Format(useSecureUrl ? HostActionsHostAddUrlSecure : HostActionsHostAddUrlNonSecure, hostName, domainName, ducClientInfo.ClientId);
                    url = AppendEncodedPasskey(ducClientInfo, url);

                    Logging.WriteFile(string.Format("Retrieving host-actions.php?action=hostadd as {0}", ducClientInfo.ClientId));

                    using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                    {
                        xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        xmldoc.Load(stream);

                        foreach (XmlNode node in xmldoc.SelectNodes("//error"))
                        {
                            errors.Add(node.InnerText);
                        }

                        // A disabled element is treated like an error, so its text is reported in
                        // the same list.
                        foreach (XmlNode node in xmldoc.SelectNodes("//disabled"))
                        {
                            errors.Add(node.InnerText);
                        }

                        stream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
                // The exception message goes into the list as well, so network and parse failures
                // reach the caller without a throw.
                errors.Add(e.Message);
            }

            return errors;
        }

        /// <summary>
        /// Same contract as HostActionsHostAdd: an empty returned list means the delete went
        /// through.
        /// </summary>
        public static List<string> HostActionsHostDelete(string hostName, string domainName, DucClientInfo ducClientInfo, bool useSecureUrl)
        {
            var xmldoc = null as XmlDocument;
            var errors = new List<string>();
            var url = null as string;
            try
            {
                if (ValidateHostActionsHostDelete(ducClientInfo, hostName, domainName))
                {
                    url = string.Format(useSecureUrl ? HostActionsHostDeleteUrlSecure : HostActionsHostDeleteUrlNonSecure, hostName, domainName, ducClientInfo.ClientId);
                    url = AppendEncodedPasskey(ducClientInfo, url);

                    Logging.WriteFile(string.Format("Retrieving host-actions.php?action=hostdelete as {0}", ducClientInfo.ClientId));

                    using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                    {
                        xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        xmldoc.Load(stream);

                        foreach (XmlNode node in xmldoc.SelectNodes("//error"))
                        {
                            errors.Add(node.InnerText);
                        }

                        foreach (XmlNode node in xmldoc.SelectNodes("//disabled"))
                        {
                            errors.Add(node.InnerText);
                        }

                        stream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
                errors.Add(e.Message);
            }

            return errors;
        }

        /// <summary>
        /// Fetches notices newer than LastNotice and LastAlert and adds any whose id is not yet in
        /// ducClientInfo.Notices; existing entries are never replaced or removed.
        /// </summary>
        public static bool Notices(DucClientInfo ducClientInfo, bool useSecureUrl)
        {
            var xmldoc = null as XmlDocument;
            var tempStringBuilder = new StringBuilder();
            var success = false;
            var url = null as string;
            try
            {
                if (ValidateNotices(ducClientInfo))
                {
                    url = string.Format(useSecureUrl ? NoticesUrlSecure : NoticesUrlNonSecure, ducClientInfo.ClientId, ducClientInfo.LastNotice, ducClientInfo.LastAlert);
                    url = AppendEncodedPasskey(ducClientInfo, url);

                    Logging.WriteFile(string.Format("Retrieving notices.php as {0}", ducClientInfo.ClientId));

                    using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                    {
                        // The body is read as text rather than loaded straight from the stream, so
                        // it can be rewritten before parsing.
                        using (var sr = new StreamReader(stream))
                        {
                            tempStringBuilder.Append(sr.ReadToEnd());
                        }

                        // Bare ampersands are not legal XML, so every ampersand is escaped before
                        // LoadXml.
                        tempStringBuilder = tempStringBuilder.Replace("&", "&amp;");

                        xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        xmldoc.LoadXml(tempStringBuilder.ToString());

                        foreach (XmlNode node in xmldoc.SelectNodes("//notice"))
                        {
                            // A missing id, link or title attribute, or a non-numeric id, throws
                            // here; the outer catch then returns false, but notices already added
                            // in this loop stay in the dictionary.
                            var id = Convert.ToInt32(node.Attributes["id"].Value);

                            var link = node.Attributes["link"].Value;

                            var message = node.InnerText;
                            var title = node.Attributes["title"].Value;
                            if (!string.IsNullOrEmpty(message))
                            {
                                message = message.Trim();
                            }

                            // Keyed by id, so a notice seen in an earlier call keeps its first
                            // title, link and message.
                            if (!ducClientInfo.Notices.ContainsKey(id))
                            {
                                ducClientInfo.Notices.Add(id, new DucNotice(id, title, link, message));
                            }
                        }

                        success = true;

                        stream.Close();
                    }
                }

                Console.WriteLine("[Notices] " + ducClientInfo.Notices.Count + " notices");
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return success;
        }

        /// <summary>
        /// Trades a user name or email and password for a client id and key, written to the ref
        /// parameters only on Success. The result stays TimedOut if any exception is thrown, and
        /// becomes ValidationFailed when an argument is empty.
        /// </summary>
        public static RegisterResult Register(DucClientInfo ducClientInfo, string userNameOrEmail, string password, string userAgent, bool useSecureUrl, ref string clientId, ref string key)
        {
            var registerResult = RegisterResult.TimedOut;
            var xmldoc = null as XmlDocument;
            var url = null as string;
            var resultClientId = null as string;
            var resultKey = null as string;
            try
            {
                if (ValidateRegister(userNameOrEmail, password, userAgent))
                {
                    // Both credentials are data-escaped so characters such as & or + in a password
                    // cannot split the query string.
                    url = string.Format(useSecureUrl ? RegisterUrlSecure : RegisterUrlNonSecure, Uri.EscapeDataString(userNameOrEmail), Uri.EscapeDataString(password));

                    using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                    {
                        xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        xmldoc.Load(stream);

                        // Each error element overwrites the result, so with several errors the
                        // last one decides between Banned and InvalidUserNameOrPassword.
                        foreach (XmlNode node in xmldoc.SelectNodes("//error"))
                        {
                            if (string.Equals("banned", node.InnerText, StringComparison.OrdinalIgnoreCase))
                            {
                                registerResult = RegisterResult.Banned;
                            }
                            else
                            {
                                registerResult = RegisterResult.InvalidUserNameOrPassword;
                            }
                        }

                        // If several id or key elements exist, the last one in document order is
                        // kept.
                        foreach (XmlNode node in xmldoc.SelectNodes("//client//id")) resultClientId = node.InnerText;
                        foreach (XmlNode node in xmldoc.SelectNodes("//client//key")) resultKey = node.InnerText;

                        // Success needs both values to be non-empty and overrides any error result
                        // set above; if only one is present, the error or TimedOut result stands
                        // and the ref values are untouched.
                        if (!string.IsNullOrEmpty(resultClientId) && !string.IsNullOrEmpty(resultKey))
                        {
                            clientId = resultClientId;
                            key = resultKey;
                            registerResult = RegisterResult.Success;
                        }

                        stream.Close();
                    }
                }
                else
                {
                    registerResult = RegisterResult.ValidationFailed;
                }

                Console.WriteLine("[Register] " + registerResult + " (" + clientId + ")");
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return registerResult;
        }

        /// <summary>
        /// Asks a DNS service for this machine's public address instead of fetching an HTTP page.
        /// On a null or zero result it returns false, and ipAddress may be null if the lookup
        /// returned null.
        /// </summary>
        private static bool DetectIpAlternateMethod(DucClientInfo ducClientInfo, out IPAddress ipAddress)
        {
            var success = false;
            ipAddress = IPAddress.None;
            try
            {
                Logging.WriteFile("Checking Remote IP address - Alternate.");

                // Queries the ipcast1 subdomain of the base host on port 8253 rather than the HTTP
                // ports used by the primary method.
                ipAddress = Dig.DigMyIP(string.Format("ipcast1.{0}", DucWebRequest.BaseNoIpWebUrl), 8253);

                if (ipAddress != null && ipAddress.Address > 0)
                {
                    success = true;
                    Logging.WriteFile(string.Format("Remote IP Found: {0}", ipAddress));
                }
                else
                {
                    Logging.WriteFile("Remote IP check has failed!.");
                }

                if (!success)
                {
                    Logging.WriteFile("Failed to retrieve IP Address.");
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return success;
        }

        /// <summary>
        /// Walks DetectIpStringList in order and returns true at the first endpoint whose whole
        /// body parses as an IP address. A failure on one endpoint is logged and the next is tried.
        /// </summary>
        private static bool DetectIpPrimaryMethod(DucClientInfo ducClientInfo, out IPAddress ipAddress)
        {
            var success = false;
            ipAddress = IPAddress.None;
            try
            {
                Logging.WriteFile("Checking Remote IP address - Primary.");
                foreach (var url in DetectIpStringList)
                {
                    // The per-endpoint try keeps one unreachable host or failing status from
                    // stopping the loop. A null stream from a non-OK response makes the
                    // StreamReader constructor throw, which is caught here too.
                    try
                    {
                        using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                        {
                            using (var sr = new StreamReader(stream, Encoding.UTF8))
                            {
                                // TryParse writes ipAddress even when it fails, so after a failed
                                // attempt it no longer holds IPAddress.None. The body must be only
                                // the address; surrounding text makes the parse fail.
                                if (IPAddress.TryParse(sr.ReadToEnd(), out ipAddress))
                                {
                                    Logging.WriteFile(string.Format("Remote IP Found: {0}",ipAddress));
                                    success = true;
                                    // Leaving through break still disposes the reader and stream
                                    // through their using blocks, even though the Close call below
                                    // is skipped.
                                    break;
                                }
                            }

                            stream.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.Add(e);
                    }
                }

                if (!success)
                {
                    Logging.WriteFile("Failed to retrieve IP Address.");
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return success;
        }

        private static bool ValidateHostActionsDomList(DucClientInfo ducClientInfo)
        {
            return true;
        }

        private static bool ValidateHostActionsHostAdd(DucClientInfo ducClientInfo, string hostName, string domainName)
        {
            return true;
        }

        private static bool ValidateHostActionsHostDelete(DucClientInfo ducClientInfo, string hostName, string domainName)
        {
            return true;
        }

        private static bool ValidateNotices(DucClientInfo ducClientInfo)
        {
            return true;
        }

        /// <summary>
        /// Register is refused before any network call when the user name, password or user agent
        /// is null or empty.
        /// </summary>
        private static bool ValidateRegister(string userNameOrEmail, string password, string userAgent)
        {
            if (string.IsNullOrEmpty(userNameOrEmail)) return false;
            if (string.IsNullOrEmpty(password)) return false;
            if (string.IsNullOrEmpty(userAgent)) return false;

            return true;
        }

        private static bool ValidateSettings(DucClientInfo ducClientInfo)
        {
            return true;
        }

        private static bool ValidateUpdate(DucClientInfo ducClientInfo)
        {
            return true;
        }

        /// <summary>
        /// Signs a URL by computing an HMAC-SHA1 keyed with the ASCII bytes of the client key over
        /// the URL's path and query. The Base64 digest is lower-cased, wrapped as HMAC{...},
        /// data-escaped and appended as the pass parameter.
        /// </summary>
        private static string AppendEncodedPasskey(DucClientInfo ducClientInfo, string url)
        {
            var hash = null as string;

            // Parsing through Uri gives the path and query without scheme and host, so the http
            // and https templates produce the same signature.
            var finalUrl = new Uri(url);

            Logging.Add("AppendEncodedPasskey: " + finalUrl.PathAndQuery);

            // The key must already be all lower case; a key with any upper-case letter throws here
            // and aborts the calling request.
            if (ducClientInfo.Key.ToLowerInvariant() != ducClientInfo.Key)
            {
                throw new Exception("These shouldn't be different");
            }

            HMACSHA1 sha1 = new HMACSHA1(Encoding.ASCII.GetBytes(ducClientInfo.Key));
            sha1.Initialize();

            // Only the path and query are hashed, and only as ASCII, so any non-ASCII character
            // left in them becomes '?' in the signed bytes.
            hash = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(finalUrl.PathAndQuery)));

            // Braces in the wrapper are doubled because this is a format string; the signed value
            // never includes the pass parameter itself.
            return url + "&pass=" + Uri.EscapeDataString(string.Format("HMAC{{{0}}}", hash.ToLowerInvariant()));
        }

        /// <summary>
        /// Sends a GET without caching and returns the response body stream, or null when the
        /// status is not 200 OK. The caller owns the returned stream and must dispose it.
        /// </summary>
        private static Stream CreateRequestAndGetResponse(DucClientInfo ducClientInfo, string url)
        {
            var webRequest = null as HttpWebRequest;
            var webResponse = null as HttpWebResponse;

            // Only the part before '?' is logged, so email, key-derived hash and password values
            // in the query stay out of the log.
            var queryStart = url == null ? -1 : url.IndexOf('?');
            Logging.Add("CreateRequestAndGetResponse: " + (queryStart < 0 ? url : url.Substring(0, queryStart)));

            webRequest = WebRequest.Create(url) as HttpWebRequest;
            webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            webRequest.UserAgent = ducClientInfo.UserAgent;
            if (!string.IsNullOrEmpty(ducClientInfo.PreferredAdapterId))
            {
                // With a preferred adapter set, the service point binds the local endpoint through
                // ducClientInfo.Bind, so requests leave through that adapter.
                webRequest.ServicePoint.BindIPEndPointDelegate = ducClientInfo.Bind;
            }

            webRequest.MaximumAutomaticRedirections = 4;
            // This limit is measured in kilobytes, so response headers may total up to 4 KB.
            webRequest.MaximumResponseHeadersLength = 4;
            webRequest.KeepAlive = false;

            // HttpWebRequest throws WebException for error statuses and for redirects past the
            // limit of 4, so the branch below sees only non-200 responses that did not throw.
            webResponse = webRequest.GetResponse() as HttpWebResponse;

            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                return webResponse.GetResponseStream();
            }
            else
            {
                Logging.Add("CreateRequestAndGetResponse: Response Failed: " + webResponse.StatusCode);

                // The response is closed here because no stream is returned to dispose it; callers
                // then receive null.
                webResponse.Close();
                return null;
            }
        }

        /// <summary>
        /// Fetches the account's domains and hosts and always applies what it collected to
        /// ducClientInfo through UpdateHostsList in the finally block, even on failure. The
        /// plain-text answers Bad Password and No Hosts are checked before any XML parsing.
        /// </summary>
        public static SettingsResult Settings(DucClientInfo ducClientInfo, bool useSecureUrl)
        {
            var xmldoc = null as XmlDocument;
            var domainType = DucDomainType.Free;
            var groups = new Dictionary<string, DucGroup>();
            var url = null as string;
            var hosts = new List<DucHost>();
            var group = null as DucGroup;
            var status = SettingsResult.Failed;
            var textResult = null as string;
            try
            {
                if (ValidateSettings(ducClientInfo))
                {
                    url = string.Format(useSecureUrl ? SettingsUrlSecure : SettingsUrlNonSecure, ducClientInfo.ClientId);
                    url = AppendEncodedPasskey(ducClientInfo, url);

                    Logging.WriteFile(string.Format("Retrieving settings.php as {0}", ducClientInfo.ClientId));

                    using (var stream = CreateRequestAndGetResponse(ducClientInfo, url))
                    {
                        xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;

                        using (var sr = new StreamReader(stream))
                        {
                            textResult = sr.ReadToEnd();
                        }

                        if (!string.IsNullOrEmpty(textResult))
                        {
                            if (string.Equals(textResult, "Bad Password", StringComparison.OrdinalIgnoreCase))
                            {
                                status = SettingsResult.BadPassword;
                            }
                            else if (string.Equals(textResult, "No Hosts", StringComparison.OrdinalIgnoreCase))
                            {
                                // No Hosts counts as success with an empty host list, which the
                                // finally block then applies, clearing the client's hosts.
                                status = SettingsResult.Success;
                            }
                            else
                            {
                                xmldoc.LoadXml(textResult);

                                // The enhanced flag sits in its own try so a missing attribute or
                                // an unparsable bool is logged without abandoning the host list.
                                try
                                {
                                    var enhancedValue = xmldoc.DocumentElement.Attributes["enhanced"].Value;
                                    if (!string.IsNullOrEmpty(enhancedValue))
                                    {
                                        ducClientInfo.IsEnhanced = bool.Parse(enhancedValue);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logging.Add(e);
                                }

                                foreach (XmlNode domainNode in xmldoc.SelectNodes("//domain"))
                                {
                                    // A domain with no type attribute throws here, outside the
                                    // inner try, so the outer catch leaves status Failed while
                                    // hosts from earlier domains are still applied in finally.
                                    if (string.Equals("plus", domainNode.Attributes["type"].Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        domainType = DucDomainType.Plus;
                                    }
                                    else if (string.Equals("static", domainNode.Attributes["type"].Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        domainType = DucDomainType.Static;
                                        // Static domains are skipped entirely, so none of their
                                        // hosts enter the list.
                                        continue;
                                    }
                                    else if (string.Equals("enterprise", domainNode.Attributes["type"].Value, StringComparison.OrdinalIgnoreCase))
                                    {
                                        domainType = DucDomainType.Enterprise;
                                    }
                                    else
                                    {
                                        domainType = DucDomainType.Free;
                                    }

                                    var domain = new DucDomain(domainNode.Attributes["name"].Value, domainType);

                                    // Every host in the document is scanned for each domain and
                                    // kept only when its direct parent is this domain element, so
                                    // hosts nested deeper are not picked up.
                                    foreach (XmlNode hostNode in xmldoc.SelectNodes("//host"))
                                    {
                                        if (hostNode.ParentNode == domainNode)
                                        {
                                            try
                                            {
                                                // Optional attributes are read with GetNamedItem so
                                                // a missing wildcard, group or location yields null
                                                // instead of throwing; only name is required.
                                                var nameNode = hostNode.Attributes.GetNamedItem("name");
                                                var wildcardNode = hostNode.Attributes.GetNamedItem("wildcard");
                                                var groupNode = hostNode.Attributes.GetNamedItem("group");
                                                var locationNode = hostNode.Attributes.GetNamedItem("location");

                                                if (nameNode != null)
                                                {
                                                    var host = new DucHost(nameNode.Value, wildcardNode != null ? wildcardNode.Value : null, locationNode != null ? locationNode.Value : null);
                                                    var groupName = groupNode != null ? groupNode.Value : null;

                                                    if (!string.IsNullOrEmpty(groupName))
                                                    {
                                                        // Hosts with the same group name share one DucGroup,
                                                        // created on first sight, in a dictionary local to
                                                        // this call.
                                                        if (!groups.TryGetValue(groupName, out group))
                                                        {
                                                            groups.Add(groupName, group = new DucGroup(groupName));
                                                        }

                                                        group.AddHost(host);
                                                    }

                                                    domain.Hosts.Add(host);
                                                    host.Domain = domain;

                                                    hosts.Add(host);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Logging.Add(e);
                                            }
                                        }
                                    }
                                }

                                status = SettingsResult.Success;
                            }
                        }

                        stream.Close();
                    }
                }

                // Runs before the finally block applies the new hosts, so these counts describe
                // the client as it was before this call.
                Console.WriteLine("[Settings] " + ducClientInfo.HostsCount + " hosts; " + ducClientInfo.Domains.Count + " domains");
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }
            finally
            {
                if (hosts != null)
                {
                    // A host keeps its location only when another host object with the same name
                    // exists in the same domain. For example, two "home" entries in one domain
                    // with locations A and B both keep them, while a lone "office" entry with
                    // location C has it cleared.
                    foreach (var currentHost in hosts)
                    {
                        if (!string.IsNullOrEmpty(currentHost.Location))
                        {
                            var found = false;
                            foreach (var checkHost in hosts)
                            {
                                if (!object.ReferenceEquals(currentHost, checkHost))
                                {
                                    if (currentHost.Name == checkHost.Name)
                                    {
                                        if (object.ReferenceEquals(currentHost.Domain, checkHost.Domain))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (found == false)
                            {
                                currentHost.Location = null;
                            }
                        }
                    }
                }

                // Runs even after an exception, so a partly parsed response still replaces the
                // host list with the hosts gathered up to the failure.
                ducClientInfo.UpdateHostsList(hosts);
            }

            return status;
        }

        /// <summary>
        /// Sends the current IP for every host and group, splitting the parameter list into chunks
        /// of about 5000 characters. Returns one result per host:code line the service sends back.
        /// An exception stops the remaining chunks, and the results gathered so far are returned.
        /// </summary>
        public static List<DucUpdateResult> Update(DucClientInfo ducClientInfo, bool useSecureUrl)
        {
            var results = new List<DucUpdateResult>();

            var resultInt = 0;

            var resultText = null as string;

            var updateHostsList = null as string;
            var updateUrl = null as string;
            var updateGroupsList = null as string;
            var finalHostsList = null as string;

            try
            {
                if (ValidateUpdate(ducClientInfo))
                {
                    updateHostsList = ducClientInfo.GetDistinctHostFullNames(false);
                    updateGroupsList = ducClientInfo.GetDistinctGroupNames();

                    // Host and group parameters are joined with '&' into one fragment; either may
                    // be empty, and when both are, nothing is sent.
                    if (!string.IsNullOrEmpty(updateGroupsList))
                    {
                        if (string.IsNullOrEmpty(updateHostsList))
                        {
                            updateHostsList = updateGroupsList;
                        }
                        else
                        {
                            updateHostsList = updateHostsList + "&" + updateGroupsList;
                        }
                    }

                    // Initialize string / character position variables.

                    if (!string.IsNullOrEmpty(updateHostsList))
                    {

                        int startChar = 0;
                        int subStrLen = 0;

                        while (startChar < updateHostsList.Length)
                        {
                            // With 12000 characters and an & at 5003, the first chunk is 0 to
                            // 5003. The next starts at 5003 with that & (stripped below) and is
                            // cut at the first & after 10003. The remainder goes last, so no
                            // parameter is split across requests.
                            if (startChar + 5000 < updateHostsList.Length)
                            {
                                // Find the next separator after the 5000 character mark.
                                int endChar = updateHostsList.IndexOf("&", startChar + 5000);
                                // When no separator follows the 5000 mark, the rest of the list
                                // goes out as one longer chunk.
                                subStrLen = endChar < 0 ? updateHostsList.Length - startChar : endChar - startChar;
                            }
                            else
                            {
                                subStrLen = updateHostsList.Length - startChar;
                            }

                            finalHostsList = updateHostsList.Substring(startChar, subStrLen);
                            // Every chunk after the first begins at a separator, which is dropped
                            // because the template already puts & before the fragment.
                            if (finalHostsList.StartsWith("&"))
                            {
                                finalHostsList = finalHostsList.Remove(0, 1);
                            }

                            updateUrl = string.Format(useSecureUrl ? UpdateUrlSecure : UpdateUrlNonSecure, ducClientInfo.ClientId, finalHostsList, ducClientInfo.IpAddress);
                            // Each chunk is its own request with its own signature, since the
                            // signed path and query differ per chunk.
                            updateUrl = AppendEncodedPasskey(ducClientInfo, updateUrl);

                            Logging.WriteFile(string.Format("Submitting ducupdate.php as {0} - {1}", ducClientInfo.ClientId, finalHostsList));

                            using (var stream = CreateRequestAndGetResponse(ducClientInfo, updateUrl))
                            {
                                using (var smr = new StreamReader(stream, Encoding.UTF8))
                                {
                                    resultText = smr.ReadToEnd();
                                    // Trimming the end stops a trailing newline from producing an
                                    // empty last line; a '\r' left inside a line is trailing
                                    // whitespace that int.TryParse accepts.
                                    resultText = resultText.TrimEnd();

                                    for (int resultLine = 0; resultLine < resultText.Split('\n').Length; resultLine++)
                                    {
                                        // Each result line returned by the API call should be on a new line, containing the host and result.

                                        int resultDelimiter = resultText.Split('\n')[resultLine].IndexOf(":");
                                        // Lines without a colon are skipped, so blank lines or
                                        // stray text do not add results.
                                        if (resultDelimiter < 0) continue;
                                        string apiHostname = resultText.Split('\n')[resultLine].Substring(0, resultDelimiter);

                                        if (int.TryParse(resultText.Split('\n')[resultLine].Substring(resultDelimiter + 1), out resultInt))
                                        {
                                            // Any integer casts to UpdateResult, including values
                                            // the enum does not name; a non-numeric code skips the
                                            // line instead.
                                            UpdateResult result = (UpdateResult)resultInt;
                                            Logging.WriteFile(string.Format("[Update] {0}, {1}", apiHostname, result));
                                            results.Add(new DucUpdateResult(apiHostname, result));
                                        }
                                    }
                                }
                                stream.Close();
                            }

                            // Advance the character position past the submitted chunk.
                            startChar += subStrLen;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Add(e);
            }

            return results;
        }

        #endregion
    }
}
