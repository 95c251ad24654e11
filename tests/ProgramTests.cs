/*
 * Runs the whole program against the server process. One test starts DUC40.exe as a separate mono
 * process. The others call the assembly's entry point on the test thread and drive the main window
 * from a Windows Forms timer. Before each run, SaveSignedInClient saves a signed-in client's id,
 * key and a host selection to DucSettings and deletes old DUC.log files, so the one log found
 * afterwards belongs to that run; ForgetClient clears those settings again. The checks read the
 * program's log, its window controls, the clipboard, and the log that helper programs write to the
 * path in DUC_HELPER_LOG.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ducapi.Settings;
using Xunit;

namespace DUC40.Tests
{
    /// <summary>
    /// The program as its entry point starts it, for a client that signed in before and saved a
    /// selection.
    /// </summary>
    [Collection("server")]
    public class ProgramTests
    {
        /// <summary>
        /// The saved host selection; tests look for it in the update request the program logs.
        /// </summary>
        private const string Selection = "h=office.example-free.net";

        private static string[] LogFiles()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Searches every folder under LocalApplicationData and returns an empty array if the
            // folder does not exist; callers use Single, so exactly one log is expected.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "DUC.log", SearchOption.AllDirectories) : new string[0];
        }

        private static string SaveSignedInClient()
        {
            var client = ClientInfoTests.SignIn("demo", "demo-pass");
            DucSettings.CID = client.ClientId;
            DucSettings.CKey = client.Key;
            DucSettings.UpdateList = Selection;
            // Deletes old logs so that the run that follows creates the only DUC.log.
            foreach (var file in LogFiles())
            {
                File.Delete(file);
            }

            return client.ClientId;
        }

        private static void ForgetClient()
        {
            DucSettings.CID = null;
            DucSettings.CKey = null;
            DucSettings.UpdateList = null;
        }

        /// <summary>
        /// Runs Program.Main on this thread; act runs on the main window once its first update is
        /// answered, then the window is closed as File > Exit does. Returns the program's log.
        /// </summary>
        private static string Run(Action<DUC40Form> act)
        {
            SaveSignedInClient();
            ExceptionDispatchInfo error = null;
            var acted = false;
            // Runs until the first update is seen and is stopped once act is scheduled; ticks
            // after that return early, so act runs only once.
            var started = Stopwatch.StartNew();
            // Starts when shutdown is requested; a tick more than 10 seconds later throws, which
            // ends the run.
            var closing = new Stopwatch();
            // A Windows Forms timer ticks on the thread that runs the message loop, and that loop
            // is Program.Main running on this test thread.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                var form = Application.OpenForms.OfType<DUC40Form>().FirstOrDefault();
                if (closing.ElapsedMilliseconds > 10000)
                {
                    // Mono fires timers outside any window, so this leaves Program.Main.
                    timer.Stop();
                    throw new TimeoutException("the program did not end");
                }

                // && binds tighter than ||, so ticks keep returning while the status lacks
                // "Updated" and less than 30 seconds have passed. For example, at 31 seconds with
                // no update the last part is false and the test goes on anyway. A missing window
                // always makes the tick wait.
                if (!started.IsRunning || form == null || !Ui.Get<ToolStripStatusLabel>(form, "tslStatus").Text.Contains("Updated") && started.ElapsedMilliseconds < 30000)
                {
                    return;
                }

                started.Stop();
                // BeginInvoke queues act on the window's own message loop instead of running it
                // inside the timer tick.
                form.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        act(form);
                        acted = true;
                    }
                    catch (Exception e)
                    {
                        // The failure is captured here and rethrown on the test thread after Main
                        // returns, keeping its original stack trace.
                        error = ExceptionDispatchInfo.Capture(e);
                    }

                    // Mono re-creates the window when it leaves or enters the taskbar and loads it
                    // again, which refreshes the hosts; the DoEvents in that refresh's callback
                    // takes Mono's quit message of a close made before it. A window that stays
                    // busy is closed anyway.
                    try
                    {
                        Ui.PumpUntil(() => form.IsDisposed || !form.RecreatingHandle && Ui.Get<Button>(form, "btSelectHosts").Enabled && Ui.Get<Button>(form, "btRefreshNow").Enabled);
                    }
                    catch (TimeoutException)
                    {
                    }

                    // The tray icon is hidden before shutdown so that it does not outlive the run.
                    Ui.Get<NotifyIcon>(form, "notifyIcon1").Visible = false;
                    closing.Start();
                    form.ShutdownApplication();
                });
            };
            try
            {
                timer.Start();
                // Blocks until the program leaves its message loop, after ShutdownApplication or
                // the close timeout.
                typeof(DUC40Form).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                timer.Dispose();
                // The client settings are cleared even when the run fails.
                ForgetClient();
            }

            if (error != null)
            {
                error.Throw();
            }

            // Fails if the program ended before act could run, for example because the window
            // never appeared.
            Assert.True(acted, "the main window was not shown");
            // Single requires that exactly one DUC.log exists; old logs were deleted before the
            // run.
            return File.ReadAllText(LogFiles().Single());
        }

        /// <summary>
        /// Waits for a desktop stand-in (stubs/bin/helper) to log a line that matches.
        /// </summary>
        private static void WaitForHelper(Func<string, bool> match)
        {
            // Rereads the whole helper log on each pump until a line matches, for at most 30
            // seconds.
            Ui.PumpUntil(() => File.ReadAllLines(Environment.GetEnvironmentVariable("DUC_HELPER_LOG")).Any(match));
        }

        /// <summary>
        /// Starts DUC40.exe as the start command does, with /minimize: it runs hidden, loads the
        /// hosts and updates the saved selection.
        /// </summary>
        [Fact]
        public void TheProgramStartsHiddenAndUpdatesTheSavedSelection()
        {
            var clientId = SaveSignedInClient();
            // Starts the program in its own process with the same command as the Run value,
            // quoting the path in case it contains spaces.
            var program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(StandInServer.Dir, "DUC40.exe") + "\" /minimize") { UseShellExecute = false });
            try
            {
                var waited = 0;
                // Polls every 250 ms for up to 60 seconds for the logged update of the office
                // host; if it never appears, the assertion below fails.
                while (!LogFiles().Any(f => File.ReadAllText(f).Contains("[Update] office.example-free.net")) && waited < 60000)
                {
                    Thread.Sleep(250);
                    waited += 250;
                }

                // The logged request names the client id and the saved selection.
                Assert.Contains("Submitting ducupdate.php as " + clientId + " - " + Selection, File.ReadAllText(LogFiles().Single()));
                // Still running shows that /minimize keeps the program alive in the background
                // rather than ending it.
                Assert.False(program.HasExited);
            }
            finally
            {
                // The program does not end on its own, so it is killed and waited for before the
                // settings are cleared.
                program.Kill();
                program.WaitForExit();
                ForgetClient();
            }
        }

        [Fact]
        public void DetectingLocallySendsTheChosenAdaptersAddress()
        {
            // Picks the first adapter that is up, not loopback, and has an IPv4 address; First
            // throws if there is none.
            var adapter = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            var address = adapter.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            DucSettings.DetectIpRemotely = false;
            DucSettings.Adapter = adapter.Id;
            try
            {
                // An empty act is enough, because only the update made at startup is checked.
                var log = Run(form => { });

                // With local detection the request carries that adapter's IPv4 address as ip= at
                // the end of the logged line, and the remote check is skipped.
                Assert.Contains(Selection + "&ip=" + address + Environment.NewLine, log);
                Assert.DoesNotContain("Checking Remote IP address", log);
            }
            finally
            {
                DucSettings.DetectIpRemotely = true;
                DucSettings.Adapter = null;
            }
        }

        [Fact]
        public void RefreshNowSendsTheSavedSelectionAndTheStatusLineReportsIt()
        {
            Run(form =>
            {
                var status = Ui.Get<ToolStripStatusLabel>(form, "tslStatus");
                // Clearing the status means the wait below sees only text written by this refresh.
                status.Text = string.Empty;
                Ui.Get<Button>(form, "btRefreshNow").PerformClick();
                // The server runs on this machine, so the address it sees is 127.0.0.1.
                Ui.PumpUntil(() => status.Text.EndsWith("Remote IP Found: 127.0.0.1."));

                Assert.Equal(VisualStateEnum.Good, Ui.Get<VisualStateControl>(form, "visualStateControl3").State);
            });
        }

        [Fact]
        public void ToolsAndHelpHoldTheServersLinksAndOpenThemInTheBrowser()
        {
            Run(form =>
            {
                var tools = Ui.Get<ToolStripMenuItem>(form, "toolsToolStripMenuItem").DropDownItems.Cast<ToolStripItem>();
                // The tools menu entries are added after startup, so the test waits for them
                // before clicking.
                Ui.PumpUntil(() => tools.Any(i => i.Text == "DNS Lookup"));
                Assert.Contains("Support Center", Ui.Get<ToolStripMenuItem>(form, "helpToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));

                tools.First(i => i.Text == "DNS Lookup").PerformClick();
                // The helper's log line shows that the browser was asked to open the tool's link.
                WaitForHelper(l => l == "browser http://www.dnsvendor.example/tools/dns-lookup");
            });
        }

        [Fact]
        public void CopyPutsTheAddressAndTheClientIdOnTheClipboard()
        {
            Run(form =>
            {
                Ui.Get<ToolStripMenuItem>(form, "copyIPAddressToolStripMenuItem").PerformClick();
                Assert.Equal("127.0.0.1", Clipboard.GetText());
                Ui.Get<ToolStripMenuItem>(form, "copyClientIDToolStripMenuItem").PerformClick();
                Assert.Equal(DucSettings.CID, Clipboard.GetText());
            });
        }

        [Fact]
        public void FlushLocalDnsAndTheLogsRunTheirPrograms()
        {
            // The background service log is expected under CommonApplicationData.
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Run(form =>
            {
                Ui.Get<ToolStripMenuItem>(form, "flushLocalDNSToolStripMenuItem").PerformClick();
                WaitForHelper(l => l == "ipconfig /flushdns");
                Ui.Get<ToolStripMenuItem>(form, "graphicalClientLogToolStripMenuItem").PerformClick();
                WaitForHelper(l => l == "notepad.exe " + LogFiles().Single());
                Ui.Get<ToolStripMenuItem>(form, "backgroundServiceLogToolStripMenuItem").PerformClick();
                // Only the start and end of the path are fixed, so the line is matched on both
                // ends.
                WaitForHelper(l => l.StartsWith("notepad.exe " + common + "/") && l.EndsWith("/DUC/DUC.log"));
            });
        }

        [Fact]
        public void HideShowAndTheCloseButtonKeepTheProgramInTheTray()
        {
            Run(form =>
            {
                Ui.Get<ToolStripMenuItem>(form, "hideToolStripMenuItem").PerformClick();
                Assert.False(form.Visible);
                Ui.Get<ToolStripMenuItem>(form, "showToolStripMenuItem").PerformClick();
                Assert.True(form.Visible);
                Ui.PumpUntil(() => !form.RecreatingHandle);
                // The close button only hides the window: it stays undisposed, and the program
                // keeps running in the tray.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
            });
        }
    }
}
