/*
 * Runs DucClientInfo's register, settings, update, host and notice calls against the shared
 * in-memory server fixture and asserts on the results the library reports. Wait turns each
 * callback-style call into a blocking one that gives up after 30 seconds. The server keeps host
 * changes and update history between tests in the collection. Hosts added here are therefore
 * deleted again, and results that depend on earlier runs accept more than one code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using ducapi;
using Xunit;

namespace DUC40.Tests
{
    /// <summary>
    /// The library's jobs through DucClientInfo, as the program calls it, against the stand-in
    /// server.
    /// </summary>
    [Collection("server")]
    public class ClientInfoTests
    {
        /// <summary>
        /// Supplied by xUnit through the "server" collection; the last test stops and restarts it.
        /// </summary>
        private readonly StandInServer _server;

        public ClientInfoTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Starts an asynchronous call and waits for the value its callback hands on.
        /// </summary>
        public static T Wait<T>(Action<Action<T>> start)
        {
            // The callback may run on another thread, so the event, not the return of start, marks
            // the value as ready.
            var done = new ManualResetEvent(false);
            var value = default(T);
            start(v => { value = v; done.Set(); });
            // A missing callback fails the test after 30000 ms instead of hanging it.
            Assert.True(done.WaitOne(30000), "no callback");
            return value;
        }

        public static DucClientInfo SignIn(string user, string password)
        {
            var client = new DucClientInfo(null, null, "DUC tests", true, false);
            // Settings are refreshed right after registering because every caller reads Hosts and
            // Groups at once.
            Assert.Equal(RegisterResult.Success, Wait<RegisterResult>(cb => client.RegisterAsync(user, password, true, false, r => cb(r))));
            Assert.Equal(SettingsResult.Success, Wait<SettingsResult>(cb => client.RefreshSettingsAsync((r, s) => cb(r), null)));
            return client;
        }

        private static Dictionary<string, UpdateResult> Update(DucClientInfo client, bool useAlternative = false)
        {
            var results = Wait<List<DucUpdateResult>>(cb => client.UpdateAsync(true, useAlternative, r => cb(r)));
            // A result with no host name is keyed as "". Two results with the same name would make
            // ToDictionary throw.
            return results.ToDictionary(r => r.HostName ?? "", r => r.ResultCode);
        }

        [Fact]
        public void SignInTakesTheClientKeyFindsTheIpAndAnnouncesTheRegistration()
        {
            var client = new DucClientInfo(null, null, "DUC tests", true, false);
            // Wait below waits only for the OnClientRegistered event, while this value comes from
            // RegisterAsync's own callback. Starting at TimedOut makes the first assert fail if
            // that callback never ran.
            var result = RegisterResult.TimedOut;

            var announced = Wait<RegisterResult>(cb =>
            {
                // Subscribed inside start, before RegisterAsync begins, so the event cannot fire
                // before the handler is attached.
                client.OnClientRegistered += r => cb(r);
                client.RegisterAsync("demo@example.com", "demo-pass", true, false, r => result = r);
            });

            Assert.Equal(RegisterResult.Success, result);
            Assert.Equal(RegisterResult.RegisteredWithUpdate, announced);
            Assert.True(client.IsRegistered);
            // The server issues keys in lowercase hex, so this checks that the client keeps the
            // key as it was received.
            Assert.Equal(client.Key.ToLowerInvariant(), client.Key);
            // The server reports the requester's own address, which is loopback in a local run.
            Assert.Equal(IPAddress.Loopback, client.IpAddress);
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndABannedAccount()
        {
            var client = new DucClientInfo(null, null, "DUC tests", true, false);

            // Both refusals use the same instance, and neither one leaves it registered.
            Assert.Equal(RegisterResult.InvalidUserNameOrPassword, Wait<RegisterResult>(cb => client.RegisterAsync("demo", "wrong", true, false, r => cb(r))));
            Assert.Equal(RegisterResult.Banned, Wait<RegisterResult>(cb => client.RegisterAsync("banned", "banned-pass", true, false, r => cb(r))));
            Assert.False(client.IsRegistered);
        }

        [Fact]
        public void SettingsListTheAccountsDomainsGroupsAndHosts()
        {
            var client = SignIn("demo", "demo-pass");

            Assert.Contains("office.example-free.net", client.Hosts.Select(h => h.FullName));
            // Single also asserts that the account has exactly one group; its two members must
            // come in this order.
            Assert.Equal(new[] { "home.example-free.net", "nas.example-free.net" }, client.Hosts.Where(h => h.Group == client.Groups.Single()).Select(h => h.FullName));
            Assert.Equal(new[] { DucDomainType.Free, DucDomainType.Plus }, client.Domains.Select(d => d.DomainType).ToArray());
            // A freshly signed-in client has nothing selected for updating.
            Assert.Equal(0, client.UpdatingHostsCount + client.UpdatingGroupsCount);
        }

        [Fact]
        public void UpdateSendsTheChosenHostsAndGroupsAndReadsEachCode()
        {
            var client = SignIn("demo", "demo-pass");
            client.AddHost("gone", "example-free.net");
            Assert.Equal(SettingsResult.Success, Wait<SettingsResult>(cb => client.RefreshSettingsAsync((r, s) => cb(r), null)));
            client.Hosts.First(h => h.Name == "gone").Update = true;
            // Deleted on the server after the refresh listed it, so the update still sends it. The
            // server answers 4 for an unknown host, which the client reads as
            // ResultACodeDoesntExist.
            client.DeleteHost("gone", "example-free.net");
            client.Hosts.First(h => h.Name == "office").Update = true;
            // The server answers 5 for a host marked disabled, read as ResultDisabled.
            client.Hosts.First(h => h.Name == "retired").Update = true;
            client.Hosts.First(h => h.Name == "home").Update = true;
            client.Groups.Single().Update = true;

            var first = Update(client);
            // The second update sends the same address, so the server answers 1 for hosts and 3
            // for groups.
            var second = Update(client);

            Assert.False(first.ContainsKey("home.example-free.net"), "a host in a chosen group goes with the group");
            Assert.Equal(UpdateResult.ResultDisabled, first["retired.example-free.net"]);
            Assert.Equal(UpdateResult.ResultACodeDoesntExist, first["gone.example-free.net"]);
            Assert.Equal(UpdateResult.ResultGoodIPNotChanged, second["office.example-free.net"]);
            Assert.Equal(UpdateResult.ResultGroupUnchanged, second["Home"]);
            // The first result for the group depends on whether earlier tests already stored this
            // address.
            Assert.Contains(first["Home"], new[] { UpdateResult.ResultGoodFenvaVo, UpdateResult.ResultGroupUnchanged });
        }

        [Fact]
        public void AChangedAddressIsReportedAsUpdated()
        {
            var client = SignIn("demo", "demo-pass");
            client.AddHost("fresh", "example-plus.com");
            Wait<SettingsResult>(cb => client.RefreshSettingsAsync((r, s) => cb(r), null));
            client.UpdateHostAndGroupUpdateStatus("h=fresh.example-plus.com");

            // A newly added host has no stored address, so any address differs and the server
            // answers 0, read as ResultGoodFenvaVo.
            Assert.Equal(UpdateResult.ResultGoodFenvaVo, Update(client, true)["fresh.example-plus.com"]);
            Assert.Equal(IPAddress.Loopback, client.IpAddress);
            // Removed so that the server's memory does not carry the host into later tests.
            client.DeleteHost("fresh", "example-plus.com");
        }

        [Fact]
        public void ARequestSignedWithAnotherKeyIsRefused()
        {
            var real = SignIn("demo", "demo-pass");
            // Uses a real client id with a key the server never issued. The HMAC check fails, and
            // each call below is answered as unauthenticated.
            var forged = new DucClientInfo(real.ClientId, "0123456789abcdef0123", "DUC tests", true, false);
            forged.UpdateHostsList(real.Hosts);
            forged.UpdateHostAndGroupUpdateStatus("h=office.example-free.net");

            Assert.Equal(SettingsResult.BadPassword, Wait<SettingsResult>(cb => forged.RefreshSettingsAsync((r, s) => cb(r), null)));
            forged.UpdateHostsList(real.Hosts);
            // Unauthenticated updates get code 6, read as ResultBadAuth.
            Assert.Equal(UpdateResult.ResultBadAuth, Update(forged)["office.example-free.net"]);
            Assert.False(Wait<bool>(cb => forged.RefreshNoticesAsync(s => cb((bool)s))));
            Assert.NotEmpty(forged.AddHost("forged", "example-free.net"));
        }

        [Fact]
        public void TheSelectionStringChoosesTheSameHostsInAFreshHostList()
        {
            var first = SignIn("demo", "demo-pass");
            first.Hosts.First(h => h.Name == "www").Update = true;
            first.Hosts.First(h => h.Name == "home").Update = true;
            first.Groups.Single().Update = true;
            // Taken from a selection of www, home and the Home group, which holds home.
            var saved = first.HostsUpdateString;

            var second = SignIn("demo", "demo-pass");
            second.UpdateHostAndGroupUpdateStatus(saved);

            Assert.Equal(new[] { "home.example-free.net", "www.example-plus.com" }, second.Hosts.Where(h => h.Update).Select(h => h.FullName));
            Assert.True(second.Groups.Single().Update);
            // home is left out because its group covers it; UpdatingHostsCount still counts both
            // checked hosts.
            Assert.Equal("h=www.example-plus.com", second.GetDistinctHostFullNames(false));
            Assert.Equal("g=Home", second.GetDistinctGroupNames());
            Assert.Equal(2, second.UpdatingHostsCount);
        }

        [Fact]
        public void NoticesAreThoseNewerThanTheLastOneSeen()
        {
            var client = SignIn("demo", "demo-pass");
            // The server sends only notices whose id is greater than the last one seen, so with 1
            // only notice 2 should remain.
            client.LastNotice = 1;

            Assert.True(Wait<bool>(cb => client.RefreshNoticesAsync(s => cb((bool)s))));
            var notice = client.Notices.Values.Single();
            Assert.Equal(2, notice.Id);
            // The server sends the '&' in the link unescaped, so this checks that the client still
            // reads the full link.
            Assert.Equal("http://www.dnsvendor.example/support/?topic=maintenance&day=sunday", notice.Link);
        }

        [Fact]
        public void WithTheServerDownSignInTimesOutAndUpdateFindsNoAddress()
        {
            var client = SignIn("demo", "demo-pass");
            client.UpdateHostAndGroupUpdateStatus("h=office.example-free.net");
            // Stopped only after SignIn, so the client already holds its key and the selection.
            _server.Stop();
            try
            {
                var fresh = new DucClientInfo(null, null, "DUC tests", true, false);
                Assert.Equal(RegisterResult.TimedOut, Wait<RegisterResult>(cb => fresh.RegisterAsync("demo", "demo-pass", true, false, r => cb(r))));
                // With no server the address cannot be found, and the update yields a single
                // result.
                Assert.Equal(UpdateResult.ResultUpdaterNotresolved, Update(client).Values.Single());
            }
            finally
            {
                // Restarted in finally so the rest of the collection has a server even if an
                // assert failed.
                _server.Start();
            }
        }
    }
}
