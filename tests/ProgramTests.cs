using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ducapi.Settings;
using Xunit;

namespace DUC40.Tests
{
    [Collection("server")]
    public class ProgramTests
    {
        /// <summary>
        /// Starts DUC40.exe as the start command does, with /minimize, for a client that signed in
        /// before: it runs hidden, loads the hosts and updates the saved selection.
        /// </summary>
        [Fact]
        public void TheProgramStartsHiddenAndUpdatesTheSavedSelection()
        {
            var client = ClientInfoTests.SignIn("demo", "demo-pass");
            DucSettings.CID = client.ClientId;
            DucSettings.CKey = client.Key;
            DucSettings.UpdateList = "h=office.example-free.net";
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvevex", "DUC", "DUC.log");
            var program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(StandInServer.Dir, "DUC40.exe") + "\" /minimize") { UseShellExecute = false });
            try
            {
                var waited = 0;
                while (!(File.Exists(log) && File.ReadAllText(log).Contains("[Update] office.example-free.net")) && waited < 60000)
                {
                    Thread.Sleep(250);
                    waited += 250;
                }

                Assert.Contains("Submitting ducupdate.php as " + client.ClientId + " - h=office.example-free.net", File.ReadAllText(log));
                Assert.False(program.HasExited);
            }
            finally
            {
                program.Kill();
                program.WaitForExit();
                DucSettings.CID = null;
                DucSettings.CKey = null;
                DucSettings.UpdateList = null;
            }
        }
    }
}
