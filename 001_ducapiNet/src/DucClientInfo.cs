/*
 * Keeps one account's credentials, its hosts with their domains and groups, and the machine's
 * current IP address, and drives the web requests made with them. Registering, updating, and
 * refreshing settings and notices run on the thread pool through RunAsync. Adding and deleting
 * hosts and listing domains run on the caller's thread. Which hosts and groups get updated comes
 * from their Update flags; ChosenHostNames reads these, and HostsUpdateString serializes them in a
 * form UpdateHostAndGroupUpdateStatus can apply back. FindIpAddress sets IpAddress and raises
 * OnIPAddressUpdated before each update and after a successful registration.
 */
namespace ducapi
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;

    using ducapi.Net;
    using ducapi.Settings;

    /// <summary>
    /// The account this client signs in to, its hosts and its state. The ...Async methods run
    /// their request on a worker thread and hand the outcome to the callback there.
    /// </summary>
    public class DucClientInfo
    {
        /// <summary>
        /// This is the field name for host fragments; when the string is read back, any field other
        /// than GroupField counts as a host.
        /// </summary>
        private const string HostField = "h";

        private const string GroupField = "g";

        public DucClientInfo(string clientId, string key, string version, bool detectIpRemotely, bool useAlternativeIpDetect)
        {
            ClientId = clientId;
            Key = key;
            // The agent is the version followed by the client type in brackets, for example "4.0
            // (X)" when ClientType is "X".
            UserAgent = string.Format("{0} ({1})", version, DucSettings.ClientType);
            AvailableDomains = new List<DucDomain>();
            Domains = new List<DucDomain>();
            Groups = new List<DucGroup>();
            Hosts = new List<DucHost>();
            Notices = new Dictionary<int, DucNotice>();
        }

        public event RegisterCallbackDelegate OnClientRegistered;

        public event EventHandler OnIPAddressUpdated;

        public string ClientId { get; private set; }

        public string Key { get; private set; }

        public string UserAgent { get; private set; }

        public string PreferredAdapterId { get; set; }

        public IPAddress IpAddress { get; private set; }

        public bool IsRegistered
        {
            // Both the ID and the key must be non-empty, and RegisterAsync sets them only on
            // success.
            get { return !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(Key); }
        }

        public bool IsEnhanced { get; set; }

        public int LastNotice { get; set; }

        public int LastAlert { get; set; }

        public Dictionary<int, DucNotice> Notices { get; private set; }

        public List<DucDomain> AvailableDomains { get; private set; }

        public List<DucDomain> Domains { get; private set; }

        public List<DucGroup> Groups { get; private set; }

        public List<DucHost> Hosts { get; private set; }

        public int HostsCount
        {
            get { return Hosts.Count; }
        }

        public int UpdatingHostsCount
        {
            // Counts every host whose own Update is set, including hosts under a chosen group;
            // full names are compared case-insensitively, so a duplicate counts once.
            get { return ChosenHostNames(true).Count; }
        }

        public int UpdatingGroupsCount
        {
            get { return Groups.FindAll(g => g.Update).Count; }
        }

        /// <summary>
        /// The chosen hosts and groups in one string, which UpdateHostAndGroupUpdateStatus
        /// applies back.
        /// </summary>
        public string HostsUpdateString
        {
            // Grouped hosts are included; a chosen host a.x.com and a chosen group home give
            // "h=a.x.com&g=home".
            get { return JoinFragments(GetDistinctHostFullNames(true), GetDistinctGroupNames()); }
        }

        /// <summary>
        /// Binds outgoing requests to the IPv4 address of the preferred adapter.
        /// </summary>
        public IPEndPoint Bind(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            // Port 0 lets the system pick the local port. When no matching adapter has an IPv4
            // address, IPAddress.Any leaves the choice of local address to the system.
            return new IPEndPoint(AdapterAddress(PreferredAdapterId) ?? IPAddress.Any, 0);
        }

        /// <summary>
        /// Replaces the hosts, and the domains and groups they belong to.
        /// </summary>
        public void UpdateHostsList(List<DucHost> hosts)
        {
            var domains = new List<DucDomain>();
            var groups = new List<DucGroup>();
            foreach (var host in hosts)
            {
                // Contains compares by reference here, since neither DucDomain nor DucGroup
                // overrides Equals. A domain or group object shared by several hosts is therefore
                // listed once, in first-seen order.
                if (host.Domain != null && !domains.Contains(host.Domain))
                {
                    domains.Add(host.Domain);
                }

                if (host.Group != null && !groups.Contains(host.Group))
                {
                    groups.Add(host.Group);
                }
            }

            // A copy is kept, so later changes to the caller's list don't reach Hosts; all three
            // lists are replaced rather than edited in place.
            Hosts = new List<DucHost>(hosts);
            Domains = domains;
            Groups = groups;
        }

        /// <summary>
        /// The chosen hosts' full names as query-string fragments joined by '&amp;'. Without
        /// includeGroupedHosts, hosts that a chosen group already covers are left out.
        /// </summary>
        public string GetDistinctHostFullNames(bool includeGroupedHosts)
        {
            return ToFragments(HostField, ChosenHostNames(includeGroupedHosts));
        }

        public string GetDistinctGroupNames()
        {
            return ToFragments(GroupField, Groups.FindAll(g => g.Update).ConvertAll(g => g.Name));
        }

        /// <summary>
        /// Chooses exactly the hosts and groups that a HostsUpdateString names.
        /// </summary>
        public void UpdateHostAndGroupUpdateStatus(string updateString)
        {
            var hostNames = new List<string>();
            var groupNames = new List<string>();
            // Empty fragments from a leading, trailing or doubled '&' are skipped, and a fragment
            // without '=' is ignored.
            foreach (var fragment in updateString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = fragment.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    (parts[0] == GroupField ? groupNames : hostNames).Add(Uri.UnescapeDataString(parts[1]).ToLowerInvariant());
                }
            }

            // Names are compared lowercased, so matching is case-insensitive. Every host or group
            // the string doesn't name is unchosen, so an empty string clears all choices.
            foreach (var host in Hosts)
            {
                host.Update = hostNames.Contains(host.FullName.ToLowerInvariant());
            }

            foreach (var group in Groups)
            {
                group.Update = groupNames.Contains(group.Name.ToLowerInvariant());
            }
        }

        public void RegisterAsync(string userNameOrEmail, string password, bool detectIpRemotely, bool useAlternativeIpDetect, RegisterCallbackDelegate callback)
        {
            RunAsync(delegate
            {
                string clientId = null;
                string key = null;
                // The ID and key come back through ref locals and are stored only on success, so a
                // failed attempt leaves any earlier registration in place.
                var result = DucWebRequest.Register(this, userNameOrEmail, password, UserAgent, false, ref clientId, ref key);
                if (result == RegisterResult.Success)
                {
                    ClientId = clientId;
                    Key = key;
                    // The address is looked up before the callback runs, so the caller already
                    // sees it set; the lookup's outcome doesn't change the result.
                    FindIpAddress(detectIpRemotely, useAlternativeIpDetect);
                }

                callback(result);
                // The handler is copied to a local so that an unsubscribe on another thread
                // between the check and the call can't leave it null.
                var handler = OnClientRegistered;
                if (handler != null)
                {
                    // Listeners get RegisteredWithUpdate in place of Success, while other results
                    // pass through unchanged.
                    handler(result == RegisterResult.Success ? RegisterResult.RegisteredWithUpdate : result);
                }
            });
        }

        public void RefreshSettingsAsync(SettingsCallbackDelegate callback, object state)
        {
            // state is handed back to the callback untouched, for the caller's own use.
            RunAsync(() => callback(DucWebRequest.Settings(this, false), state));
        }

        /// <summary>
        /// Finds this machine's IP address and sends it for the chosen hosts and groups. Without
        /// an address nothing is sent, and the one result is ResultUpdaterNotresolved.
        /// </summary>
        public void UpdateAsync(bool detectIpRemotely, bool useAlternativeIpDetect, UpdateCallbackDelegate callback)
        {
            RunAsync(delegate
            {
                if (FindIpAddress(detectIpRemotely, useAlternativeIpDetect))
                {
                    callback(DucWebRequest.Update(this, false));
                }
                else
                {
                    callback(new List<DucUpdateResult> { new DucUpdateResult(null, UpdateResult.ResultUpdaterNotresolved) });
                }
            });
        }

        /// <summary>
        /// Calls back with true when the notices were read and there is at least one.
        /// </summary>
        public void RefreshNoticesAsync(WaitCallback callback)
        {
            RunAsync(() => callback(DucWebRequest.Notices(this, false) && Notices.Count > 0));
        }

        public void RefreshAvailableDomains()
        {
            // Runs on the caller's thread and blocks until the request ends, unlike the ...Async
            // methods.
            DucWebRequest.HostActionsDomList(this, false);
        }

        /// <summary>
        /// Adds hostName in domainName to the account; the list holds the server's errors, or
        /// why the request failed.
        /// </summary>
        public List<string> AddHost(string hostName, string domainName)
        {
            return DucWebRequest.HostActionsHostAdd(hostName, domainName, this, false);
        }

        public List<string> DeleteHost(string hostName, string domainName)
        {
            return DucWebRequest.HostActionsHostDelete(hostName, domainName, this, false);
        }

        /// <summary>
        /// The first IPv4 address of the adapter with this id; with no id, of the first adapter
        /// that is up and not loopback.
        /// </summary>
        private static IPAddress AdapterAddress(string adapterId)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // When an id is given, only the id is matched, case-insensitively; the adapter's
                // status and type are not checked.
                var wanted = string.IsNullOrEmpty(adapterId)
                    ? adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    : string.Equals(adapter.Id, adapterId, StringComparison.OrdinalIgnoreCase);
                if (!wanted)
                {
                    continue;
                }

                foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return address.Address;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Any exception from work is logged and swallowed, so a callback that work had not yet
        /// reached is then never called.
        /// </summary>
        private static void RunAsync(ThreadStart work)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Logging.Add(e);
                }
            });
        }

        private static string ToFragments(string field, List<string> values)
        {
            // Each value is percent-escaped, so a name containing '&' or '=' survives the round
            // trip; an empty list gives an empty string.
            return string.Join("&", values.ConvertAll(v => field + "=" + Uri.EscapeDataString(v)).ToArray());
        }

        private static string JoinFragments(string first, string second)
        {
            // The '&' is left out when either side is empty; "" and "g=home" give "g=home", not
            // "&g=home".
            return string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second) ? first + second : first + "&" + second;
        }

        private bool FindIpAddress(bool detectIpRemotely, bool useAlternativeIpDetect)
        {
            IPAddress address = null;
            if (detectIpRemotely)
            {
                DucWebRequest.DetectIp(this, useAlternativeIpDetect, out address);
            }
            else
            {
                address = AdapterAddress(PreferredAdapterId);
            }

            if (address == null || address.Equals(IPAddress.None))
            {
                return false;
            }

            IpAddress = address;
            var handler = OnIPAddressUpdated;
            if (handler != null)
            {
                // The event is raised on the worker thread that found the address.
                handler(this, EventArgs.Empty);
            }

            return true;
        }

        private List<string> ChosenHostNames(bool includeGroupedHosts)
        {
            var names = new List<string>();
            foreach (var host in Hosts)
            {
                // A host is taken when its own Update is set and, unless includeGroupedHosts is
                // true, its group is absent or not chosen; a name already taken in any letter case
                // is skipped. A host a.x.com in a chosen group home is left out for false but kept
                // for true.
                if (host.Update && (includeGroupedHosts || host.Group == null || !host.Group.Update) && !names.Exists(n => string.Equals(n, host.FullName, StringComparison.OrdinalIgnoreCase)))
                {
                    names.Add(host.FullName);
                }
            }

            return names;
        }
    }
}
