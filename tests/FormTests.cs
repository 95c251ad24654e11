/*
 * Exercises the program's dialogs and main window in the test process. Each test builds a form and
 * drives it through the Ui helpers, which reach designer fields and private methods by reflection.
 * It then checks what the form wrote to DucSettings, to the client object or to its own controls.
 * Tests that sign in or change hosts talk to the server process held by the shared "server"
 * collection fixture, and one test stops and restarts that process to make a request fail.
 * DucSettings is shared static state, so tests set the values they depend on first and clear what
 * they saved afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DUC40.Forms;
using ducapi;
using ducapi.Settings;
using Microsoft.Win32;
using Xunit;

namespace DUC40.Tests
{
    /// <summary>
    /// The program's windows and dialogs, built and shown as the program does, under Xvfb.
    /// </summary>
    [Collection("server")]
    public class FormTests
    {
        /// <summary>
        /// The collection fixture; it is kept so a test can stop and restart the server process in
        /// the middle of a dialog.
        /// </summary>
        private readonly StandInServer _server;

        /// <summary>
        /// xUnit passes in the one StandInServer created for the "server" collection, so every
        /// class in that collection talks to the same running process.
        /// </summary>
        public FormTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Calls the form's private UpdateCallback as if an update request had just answered. Each
        /// code becomes a result for a host named after its position: the first is
        /// h0.example-free.net, the second h1.example-free.net. The disabled-host check relies on
        /// that h0 name.
        /// </summary>
        private static void Update(DUC40Form form, params UpdateResult[] codes)
        {
            Ui.Call(form, "UpdateCallback", codes.Select((c, i) => new DucUpdateResult("h" + i + ".example-free.net", c)).ToList());
        }

        [Fact]
        public void SignInShowsAWrongPasswordThenSavesTheClientOnOk()
        {
            // The client starts without an id; after the dialog the test asserts that ClientId is
            // set, so signing in must fill it in.
            var client = new DucClientInfo(null, null, "DUC tests", true, false);
            // The error text is captured inside the dialog callback and asserted only after
            // ShowDialog returns.
            string error = null;

            using (var form = new LoginForm(client, true))
            {
                // The callback first tries a wrong password, then the right one in the same
                // dialog. An OK result shows that only the second attempt closed the dialog.
                Assert.Equal(DialogResult.OK, Ui.ShowDialog(form, () =>
                {
                    var message = Ui.Get<Label>(form, "lbError2");
                    Ui.Get<TextBox>(form, "tbEmail").Text = "demo";
                    Ui.Get<TextBox>(form, "tbPass").Text = "wrong";
                    Ui.Get<Button>(form, "btOK").PerformClick();
                    // The error label does not appear during the click itself, so messages are
                    // pumped until it is visible. PumpUntil gives up with a TimeoutException after
                    // 30 seconds.
                    Ui.PumpUntil(() => message.Visible);
                    error = message.Text;

                    // The dialog is still open after the failed attempt, so the password can be
                    // corrected and submitted again.
                    Ui.Get<TextBox>(form, "tbPass").Text = "demo-pass";
                    Ui.Get<Button>(form, "btOK").PerformClick();
                }));
            }

            Assert.Equal("Invalid Username/Password.", error);
            // Comparing arrays checks in one step that the client's id, its key and the typed user
            // name were all saved to settings.
            Assert.Equal(new[] { client.ClientId, client.Key, "demo" }, new[] { DucSettings.CID, DucSettings.CKey, DucSettings.UserName });
            Assert.NotNull(client.ClientId);
            // Clears the saved client so later tests do not start signed in.
            DucSettings.CID = null;
            DucSettings.CKey = null;
        }

        [Fact]
        public void TheStatusLineReportsEachKindOfUpdateOutcome()
        {
            // The form is never shown; its controls exist once it is constructed, which is enough
            // for UpdateCallback.
            using (var form = new DUC40Form())
            {
                var status = Ui.Get<ToolStripStatusLabel>(form, "tslStatus");
                var state = Ui.Get<VisualStateControl>(form, "visualStateControl3");

                // Two good results produce a count in the status text ("2 items") and a Good
                // visual state.
                Update(form, UpdateResult.ResultGoodFenvaVo, UpdateResult.ResultGoodIPNotChanged);
                Assert.EndsWith("Updated 2 items successfully.", status.Text);
                Assert.Equal(VisualStateEnum.Good, state.State);

                // A single unchanged-IP result reports the remote IP instead of a count.
                Update(form, UpdateResult.ResultGoodIPNotChanged);
                Assert.Contains("Remote IP Found", status.Text);

                // With both results present, the status line ends with the too-many-updates text
                // and not the disabled one.
                Update(form, UpdateResult.ResultTooManyUpdates, UpdateResult.ResultDisabled);
                Assert.EndsWith("There have been too many updates.", status.Text);

                Update(form, UpdateResult.ResultDisabled);
                // The disabled message names the host, here h0 from Update's naming, and the line
                // turns red with an Error state.
                Assert.EndsWith("'h0.example-free.net' has been disabled.", status.Text);
                Assert.Equal(Color.Red, status.ForeColor);
                Assert.Equal(VisualStateEnum.Error, state.State);

                Update(form, UpdateResult.ResultUpdaterNotresolved);
                Assert.EndsWith("Failed to retrieve IP Address.", status.Text);

                // A bad-auth result also stops automatic refreshing: both the refresh timer and
                // the Refresh Now button end up disabled.
                Update(form, UpdateResult.ResultBadAuth);
                Assert.EndsWith("Account has been disabled.", status.Text);
                Assert.False(Ui.Get<Timer>(form, "tmRefreshUpdate").Enabled);
                Assert.False(Ui.Get<Button>(form, "btRefreshNow").Enabled);
            }
        }

        [Fact]
        public void EditHostsSavesTheCheckedHostsOnOkAndNothingOnCancel()
        {
            // Signs in against the server through ClientInfoTests. UpdateList is cleared so the
            // test can show that Cancel saves nothing.
            var client = ClientInfoTests.SignIn("demo", "demo-pass");
            DucSettings.UpdateList = null;

            using (var form = new HostsForm(client))
            {
                Assert.Equal(DialogResult.Cancel, Ui.ShowDialog(form, () =>
                {
                    // A host is checked and then cancelled, so there is a change that must not be
                    // saved.
                    Ui.Get<CheckedListBox>(form, "_clbHosts").SetItemChecked(0, true);
                    Ui.Get<Button>(form, "_btCancel").PerformClick();
                }));
            }

            Assert.Null(DucSettings.UpdateList);
            // The account has exactly one group, and Single would throw otherwise; its Update flag
            // stays false after Cancel.
            Assert.False(client.Groups.Single().Update);

            using (var form = new HostsForm(client))
            {
                Assert.Equal(DialogResult.OK, Ui.ShowDialog(form, () =>
                {
                    var list = Ui.Get<CheckedListBox>(form, "_clbHosts");
                    list.SetItemChecked(0, true);
                    // The office host is found by its text rather than by a fixed index.
                    list.SetItemChecked(list.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "office.example-free.net"), true);
                    Ui.Get<Button>(form, "_btOK").PerformClick();
                }));
            }

            // The saved selection lists the checked hosts as h= and the groups as g=, joined by &.
            // Here that is one host followed by the Home group.
            Assert.Equal("h=office.example-free.net&g=Home", DucSettings.UpdateList);
            // The one checked group is the only group counted as updating.
            Assert.Equal(1, client.UpdatingGroupsCount);
        }

        [Fact]
        public void ThePasswordCheckRefusesAWrongPasswordAndAcceptsTheRightOne()
        {
            using (var sha1 = SHA1.Create())
            {
                // Stores the SHA-1 of the UTF-8 password as lowercase hex without dashes. The
                // second dialog is expected to accept "demo-pass", the password this hash was made
                // from.
                DucSettings.SecuredHash = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes("demo-pass"))).Replace("-", "").ToLowerInvariant();
            }

            // The finally block clears the hash even when an assertion fails, so other tests do
            // not get a password prompt.
            try
            {
                using (var form = new PasswordVerifyForm())
                {
                    var stayedOpen = false;
                    Assert.Equal(DialogResult.Cancel, Ui.ShowDialog(form, () =>
                    {
                        Ui.Get<TextBox>(form, "_txtPassword").Text = "guess";
                        Ui.Get<Button>(form, "_btOK").PerformClick();
                        // Read straight after the click and before Cancel: a wrong password must
                        // leave the dialog open with its error label shown.
                        stayedOpen = form.Visible && Ui.Get<Label>(form, "_lblError").Visible;
                        Ui.Get<Button>(form, "_btCancel").PerformClick();
                    }));
                    Assert.True(stayedOpen);
                }

                using (var form = new PasswordVerifyForm())
                {
                    Assert.Equal(DialogResult.OK, Ui.ShowDialog(form, () =>
                    {
                        Ui.Get<TextBox>(form, "_txtPassword").Text = "demo-pass";
                        Ui.Get<Button>(form, "_btOK").PerformClick();
                    }));
                }
            }
            finally
            {
                DucSettings.SecuredHash = null;
            }
        }

        [Fact]
        public void PreferencesSaveIntervalAdapterAndDetectionAndSetTheRunKey()
        {
            // The per-user Run key, where the auto-start value is written.
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // The starting values differ from what the test picks, so saving each choice can be
            // seen: the interval goes from 5 to 30, and detection from remote to local.
            DucSettings.RemoteInterval = 5;
            DucSettings.DetectIpRemotely = true;
            DucSettings.Adapter = null;
            var client = new DucClientInfo(null, null, "DUC tests", true, false);
            string runValue = null;
            string runName = null;
            int adapters = 0;

            using (var form = new PreferencesForm { ClientInfo = client, PremiumUser = true })
            {
                Ui.ShowDialog(form, () =>
                {
                    // Index 2 of the refresh list is the 30 that the assertion expects.
                    Ui.Get<ComboBox>(form, "cbRefreshTime").SelectedIndex = 2;
                    var adapterBox = Ui.Get<ComboBox>(form, "cbNetworkAdapter");
                    adapters = adapterBox.Items.Count;
                    // Picks the last entry. The count is kept so the test can assert that more
                    // than one entry was listed.
                    adapterBox.SelectedIndex = adapters - 1;
                    Ui.Get<RadioButton>(form, "rbDetectLocally").Checked = true;
                    // Checking the box writes the Run value at once, so it is read here, while the
                    // box is still checked.
                    Ui.Get<CheckBox>(form, "cbAppAutoStart").Checked = true;
                    // The value name comes from the form's DucAutoStartKey field, read by
                    // reflection.
                    runName = Ui.Get<string>(form, "DucAutoStartKey");
                    runValue = (string)Registry.CurrentUser.OpenSubKey(runKey).GetValue(runName);
                    // Unchecking must delete the value again; this is asserted after the dialog
                    // closes.
                    Ui.Get<CheckBox>(form, "cbAppAutoStart").Checked = false;
                    // The window is closed rather than confirmed, yet the assertions expect the
                    // choices saved, so closing is enough to save them.
                    form.Close();
                });
            }

            Assert.Equal(30, DucSettings.RemoteInterval);
            Assert.False(DucSettings.DetectIpRemotely);
            Assert.True(adapters > 1, "no network adapter listed");
            Assert.False(string.IsNullOrEmpty(DucSettings.Adapter));
            Assert.Equal(DucSettings.Adapter, client.PreferredAdapterId);
            // The command ends with the quoted program path and /minimize, the same command
            // ProgramTests uses to start the program hidden.
            Assert.EndsWith("DUC40.exe\" /minimize", runValue);
            Assert.Null(Registry.CurrentUser.OpenSubKey(runKey).GetValue(runName));
            // Restores the defaults the other tests assume.
            DucSettings.DetectIpRemotely = true;
            DucSettings.Adapter = null;
        }

        [Fact]
        public void ManageHostsAddsAndRemovesHostsAndShowsTheServersError()
        {
            var client = ClientInfoTests.SignIn("demo", "demo-pass");
            // Collects each message box's caption and text so that errors can be asserted after
            // the dialog.
            var messages = new List<string>();

            using (var form = new ModifyHostsForm(client))
            {
                Ui.ShowDialog(form, () =>
                {
                    var status = Ui.Get<Label>(form, "_lblStatus");
                    var remove = Ui.Get<ComboBox>(form, "_cboRemoveHost");
                    // The returned timer answers message boxes while it exists; disposing it at
                    // the end of the using block stops the answering.
                    using (Ui.AnswerMessageBoxes(DialogResult.OK, messages))
                    {
                        Ui.Get<TextBox>(form, "_txtAddHost").Text = "garden";
                        Ui.Get<Button>(form, "_btAddHost").PerformClick();
                        // The status label is cleared when a request finishes, so an empty text
                        // marks the end of the add.
                        Ui.PumpUntil(() => status.Text == string.Empty);
                        Assert.Contains("garden.example-free.net", remove.Items.Cast<object>().Select(i => i.ToString()));

                        Ui.Get<Button>(form, "_btAddHost").PerformClick();
                        // Adding the same name again fails, so the wait also requires at least one
                        // answered message box.
                        Ui.PumpUntil(() => status.Text == string.Empty && messages.Count > 0);

                        remove.SelectedItem = "garden.example-free.net";
                        Ui.Get<Button>(form, "_btRemoveHost").PerformClick();
                        // Removal is complete once the request has finished and the host has left
                        // the drop-down.
                        Ui.PumpUntil(() => status.Text == string.Empty && !remove.Items.Contains("garden.example-free.net"));
                    }

                    form.Close();
                });
            }

            Assert.Contains(messages, m => m.Contains("garden.example-free.net is already taken."));
            // Asking the server directly to delete the host again returns "does not exist", which
            // shows the removal reached the server.
            Assert.Contains("does not exist", client.DeleteHost("garden", "example-free.net").Single());
        }

        [Fact]
        public void ManageHostsOpensWithoutHostsOrDomainsRemovesTheLastHostAndReportsAFailedRequest()
        {
            // Only constructs and disposes the form for the paused account; the test passes if
            // construction does not throw for it.
            using (new ModifyHostsForm(ClientInfoTests.SignIn("paused", "paused-pass")))
            {
            }

            var client = ClientInfoTests.SignIn("empty", "empty-pass");
            var messages = new List<string>();

            using (var form = new ModifyHostsForm(client))
            {
                Ui.ShowDialog(form, () =>
                {
                    var status = Ui.Get<Label>(form, "_lblStatus");
                    var remove = Ui.Get<ComboBox>(form, "_cboRemoveHost");
                    using (Ui.AnswerMessageBoxes(DialogResult.OK, messages))
                    {
                        Ui.Get<TextBox>(form, "_txtAddHost").Text = "first";
                        Ui.Get<Button>(form, "_btAddHost").PerformClick();
                        Ui.PumpUntil(() => status.Text == string.Empty);

                        // The host just added is the only item, so index 0 selects it.
                        remove.SelectedIndex = 0;
                        Ui.Get<Button>(form, "_btRemoveHost").PerformClick();
                        Ui.PumpUntil(() => status.Text == string.Empty);
                        Assert.Empty(remove.Items);

                        // With the server stopped the next add must fail. The finally block
                        // restarts the server so later tests still have it.
                        _server.Stop();
                        try
                        {
                            Ui.Get<Button>(form, "_btAddHost").PerformClick();
                            Ui.PumpUntil(() => status.Text == string.Empty);
                        }
                        finally
                        {
                            _server.Start();
                        }

                        // A failed add leaves the drop-down empty.
                        Assert.Empty(remove.Items);
                    }

                    form.Close();
                });
            }

            // Collected texts begin with the box caption followed by ": ", so StartsWith matches
            // the caption.
            Assert.Contains(messages, m => m.StartsWith("Error Adding Host"));
        }

        [Fact]
        public void NoticesAreShownOneAtATimeAndANewerOneReplacesAQueuedOneWithItsTag()
        {
            using (var form = new DUC40Form())
            {
                // Reading Handle gives the form a window handle even though it is never shown.
                var handle = form.Handle;
                var icon = Ui.Get<NotifyIcon>(form, "notifyIcon1");
                var waiting = new List<string>();
                var closed = 0;
                // Each time a balloon appears, records the titles still waiting in
                // NotificationHandler's private static queue, joined by commas.
                icon.BalloonTipShown += delegate
                {
                    var queue = (List<Notification>)typeof(NotificationHandler).GetField("NotificationQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                    waiting.Add(string.Join(",", queue.Select(n => n.Title)));
                };
                // Counts the closed balloons; two closes mean both expected notices have been
                // shown.
                icon.BalloonTipClosed += delegate { closed++; };
                NotificationHandler.Start(icon, form);
                try
                {
                    NotificationHandler.AddNotification("first", "one", ToolTipIcon.Info, 300, 1, null);
                    // The two notices tagged 2 share that tag; the third replaces the second while
                    // it is still queued.
                    NotificationHandler.AddNotification("second", "two", ToolTipIcon.Info, 300, 2, null);
                    NotificationHandler.AddNotification("second again", "two, newer", ToolTipIcon.Info, 300, 2, null);

                    // Shown in order, these are "first" and then "second again", so the test waits
                    // for two closes.
                    Ui.PumpUntil(() => closed >= 2);
                    System.Threading.Thread.Sleep(1500);
                    Ui.PumpUntil(() => true);
                }
                finally
                {
                    // Stops the handler and hides the icon even if the wait timed out.
                    NotificationHandler.Stop();
                    icon.Visible = false;
                    Ui.PumpUntil(() => true);
                }

                // When "first" showed, only "second again" was queued, because "second" had been
                // replaced. When that notice showed, the queue was empty, which gives the empty
                // string.
                Assert.Equal(new[] { "second again", "" }, waiting);
            }
        }
    }
}
