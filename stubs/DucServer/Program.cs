// Stand-in for the dynamic-DNS update server, for running and testing the client on a machine
// that cannot reach the real one. It serves on this machine what the client asks for: HTTP on
// ports 80 and 8245 (the requester's address at "/", and the client pages under their own
// paths) and DNS on UDP port 8253 (an A answer holding the requester's address). Accounts,
// hosts, notices and menu links come from accounts.xml; what clients change is kept in memory
// while it runs. It prints "ready" once it listens.
namespace DucServer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var data = XDocument.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.xml"));
            var server = new UpdateServer(data.Root);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            listener.Prefixes.Add("http://*:8245/");
            listener.Start();
            var dns = new UdpClient(new IPEndPoint(IPAddress.Any, 8253));
            new Thread(() => server.ServeDns(dns)) { IsBackground = true }.Start();
            Console.WriteLine("ready");
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => server.Handle(context));
            }
        }
    }

    internal class Host
    {
        public string Name;
        public string Domain;
        public string Group;
        public bool Disabled;
        public string Address;
        public readonly List<DateTime> Updates = new List<DateTime>();

        public string FullName
        {
            get { return Name + "." + Domain; }
        }
    }

    internal class Account
    {
        public XElement Data;
        public List<Host> Hosts;

        public bool Is(string flag)
        {
            return (bool?)Data.Attribute(flag) ?? false;
        }
    }

    internal class Client
    {
        public Account Account;
        public string Key;
    }

    internal class UpdateServer
    {
        // The numbers that the client reads as its UpdateResult codes.
        private const int Good = 0;
        private const int NoChange = 1;
        private const int GroupNoChange = 3;
        private const int NoHost = 4;
        private const int HostDisabled = 5;
        private const int BadAuth = 6;
        private const int ClientDisabled = 7;
        private const int TooManyUpdates = 8;

        private readonly object _sync = new object();
        private readonly XElement _data;
        private readonly List<Account> _accounts;
        private readonly Dictionary<string, Client> _clients = new Dictionary<string, Client>();
        private readonly int _updatesPerHour;
        private int _nextClientId = 100001;

        public UpdateServer(XElement data)
        {
            _data = data;
            _updatesPerHour = (int)data.Attribute("updatesPerHour");
            _accounts = data.Elements("account").Select(a => new Account
            {
                Data = a,
                Hosts = a.Elements("domain").SelectMany(d => d.Elements("host").Select(h => new Host
                {
                    Name = (string)h.Attribute("name"),
                    Domain = (string)d.Attribute("name"),
                    Group = (string)h.Attribute("group"),
                    Disabled = (bool?)h.Attribute("disabled") ?? false,
                })).ToList(),
            }).ToList();
        }

        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var query = request.QueryString;
            var status = 200;
            string body;
            lock (_sync)
            {
                switch (request.Url.AbsolutePath)
                {
                    case "/": body = request.RemoteEndPoint.Address.ToString(); break;
                    case "/client/register.php": body = Register(query["email"], query["pass"]); break;
                    case "/settings.php": body = Settings(Authenticate(request, query["username"])); break;
                    case "/ducupdate.php": body = Update(Authenticate(request, query["username"]), query); break;
                    case "/notices.php": body = Notices(Authenticate(request, query["email"]), query["lastnotice"]); break;
                    case "/ext/host-actions.php": body = HostActions(Authenticate(request, query["email"]), query); break;
                    case "/ext/menu-items-json.php": body = MenuItems(); break;
                    default: status = 404; body = "Not Found"; break;
                }
            }

            Console.WriteLine("{0} {1} -> {2}", request.Url.Port, request.Url.AbsolutePath, status);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void ServeDns(UdpClient udp)
        {
            while (true)
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var query = udp.Receive(ref remote);
                var end = 12;
                while (end < query.Length && query[end] != 0)
                {
                    end += query[end] + 1;
                }

                end += 5;
                if (end > query.Length)
                {
                    continue;
                }

                var answer = new List<byte> { query[0], query[1], 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 };
                answer.AddRange(query.Skip(12).Take(end - 12));
                answer.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 0, 0, 4 });
                answer.AddRange(remote.Address.GetAddressBytes());
                udp.Send(answer.ToArray(), answer.Count, remote);
            }
        }

        private static string Xml(XElement element)
        {
            return element.ToString(SaveOptions.DisableFormatting);
        }

        private static string NewKey()
        {
            var bytes = new byte[10];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// The client whose key signed this request: pass=HMAC{...} holds the lowercased base64
        /// HMAC-SHA1 of the path and query before it.
        /// </summary>
        private Client Authenticate(HttpListenerRequest request, string clientId)
        {
            Client client;
            var raw = request.RawUrl;
            var at = raw.LastIndexOf("&pass=", StringComparison.Ordinal);
            if (clientId == null || at < 0 || !_clients.TryGetValue(clientId, out client))
            {
                return null;
            }

            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(client.Key)))
            {
                var hash = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(raw.Substring(0, at))));
                var expected = "HMAC{" + hash.ToLowerInvariant() + "}";
                return expected == Uri.UnescapeDataString(raw.Substring(at + 6)) ? client : null;
            }
        }

        private string Register(string user, string password)
        {
            var account = _accounts.FirstOrDefault(a =>
                (string.Equals(user, (string)a.Data.Attribute("email"), StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(user, (string)a.Data.Attribute("username"), StringComparison.OrdinalIgnoreCase)) &&
                password == (string)a.Data.Attribute("password"));
            if (account == null)
            {
                return Xml(new XElement("result", new XElement("error", "badauth")));
            }

            if (account.Is("banned"))
            {
                return Xml(new XElement("result", new XElement("error", "banned")));
            }

            var id = (_nextClientId++).ToString();
            _clients[id] = new Client { Account = account, Key = NewKey() };
            return Xml(new XElement("client", new XElement("id", id), new XElement("key", _clients[id].Key)));
        }

        private string Settings(Client client)
        {
            if (client == null)
            {
                return "Bad Password";
            }

            if (client.Account.Hosts.Count == 0)
            {
                return "No Hosts";
            }

            return Xml(new XElement(
                "settings",
                new XAttribute("enhanced", client.Account.Is("enhanced") ? "true" : "false"),
                client.Account.Data.Elements("domain").Select(d => new XElement(
                    "domain",
                    new XAttribute("name", (string)d.Attribute("name")),
                    new XAttribute("type", (string)d.Attribute("type")),
                    client.Account.Hosts.Where(h => h.Domain == (string)d.Attribute("name")).Select(h => new XElement(
                        "host",
                        new XAttribute("name", h.Name),
                        h.Group == null ? null : new XAttribute("group", h.Group)))))));
        }

        /// <summary>
        /// Answers one "name:code" line for each host (h) and group (g) of the request.
        /// </summary>
        private string Update(Client client, NameValueCollection query)
        {
            var ip = query["ip"];
            var lines = new StringBuilder();
            foreach (var name in query.GetValues("h") ?? new string[0])
            {
                var host = client == null ? null : client.Account.Hosts.FirstOrDefault(h => string.Equals(h.FullName, name, StringComparison.OrdinalIgnoreCase));
                lines.AppendFormat("{0}:{1}\n", name, UpdateCode(client, host == null ? new List<Host>() : new List<Host> { host }, ip, NoChange));
            }

            foreach (var name in query.GetValues("g") ?? new string[0])
            {
                var hosts = client == null ? new List<Host>() : client.Account.Hosts.Where(h => string.Equals(h.Group, name, StringComparison.OrdinalIgnoreCase)).ToList();
                lines.AppendFormat("{0}:{1}\n", name, UpdateCode(client, hosts, ip, GroupNoChange));
            }

            return lines.ToString();
        }

        private int UpdateCode(Client client, List<Host> hosts, string ip, int unchanged)
        {
            var hourAgo = DateTime.UtcNow.AddHours(-1);
            if (client == null)
            {
                return BadAuth;
            }

            if (client.Account.Is("disabled"))
            {
                return ClientDisabled;
            }

            if (hosts.Count == 0)
            {
                return NoHost;
            }

            if (hosts.Any(h => h.Disabled))
            {
                return HostDisabled;
            }

            hosts.ForEach(h => h.Updates.RemoveAll(t => t < hourAgo));
            if (hosts.Any(h => h.Updates.Count >= _updatesPerHour))
            {
                return TooManyUpdates;
            }

            var changed = hosts.Any(h => h.Address != ip);
            hosts.ForEach(h => { h.Updates.Add(DateTime.UtcNow); h.Address = ip; });
            return changed ? Good : unchanged;
        }

        /// <summary>
        /// Notices newer than lastnotice. A '&amp;' is sent as it is; the client escapes it.
        /// </summary>
        private string Notices(Client client, string lastNotice)
        {
            if (client == null)
            {
                return "Bad Password";
            }

            var body = new StringBuilder("<notices>");
            foreach (var notice in _data.Elements("notice").Where(n => (int)n.Attribute("id") > int.Parse(lastNotice ?? "0")))
            {
                body.AppendFormat("<notice id=\"{0}\" title=\"{1}\" link=\"{2}\">{3}</notice>", (int)notice.Attribute("id"), (string)notice.Attribute("title"), (string)notice.Attribute("link"), notice.Value);
            }

            return body.Append("</notices>").ToString();
        }

        private string HostActions(Client client, NameValueCollection query)
        {
            if (client == null)
            {
                return Xml(new XElement("result", new XElement("error", "Bad password.")));
            }

            var account = client.Account;
            var domains = account.Data.Elements("domain").Select(d => (string)d.Attribute("name")).ToList();
            if (account.Is("disabled"))
            {
                return Xml(new XElement("result", new XElement("disabled", "This account has been disabled.")));
            }

            if (query["action"] == "domlist")
            {
                return Xml(new XElement("domains", domains.Select(d => new XElement("domain", d))));
            }

            var name = query["host"];
            var domain = query["domain"];
            var host = account.Hosts.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(h.Domain, domain, StringComparison.OrdinalIgnoreCase));
            string error = null;
            if (!domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
            {
                error = "Unknown domain: " + domain;
            }
            else if (query["action"] == "hostadd")
            {
                if (host != null)
                {
                    error = string.Format("{0}.{1} is already taken.", name, domain);
                }
                else
                {
                    account.Hosts.Add(new Host { Name = name, Domain = domain });
                }
            }
            else if (host == null)
            {
                error = string.Format("{0}.{1} does not exist.", name, domain);
            }
            else
            {
                account.Hosts.Remove(host);
            }

            return Xml(new XElement("result", error == null ? null : new XElement("error", error)));
        }

        private string MenuItems()
        {
            return "[" + string.Join(",", _data.Elements("link").Select(l => string.Format(
                "{{\"key\":\"{0}\",\"title\":\"{1}\",\"link\":\"{2}\",\"type\":\"link\",\"category\":\"{3}\"}}",
                (string)l.Attribute("key"),
                (string)l.Attribute("title"),
                ((string)l.Attribute("link")).Replace("/", "\\/"),
                (string)l.Attribute("category")))) + "]";
        }
    }
}
