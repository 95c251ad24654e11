/*
 * Starts DucServer.exe under mono, waits until it prints "ready", then drains its output on a
 * background thread. xUnit creates one instance for the "server" collection and disposes it at the
 * end, and tests may Stop and Start it in between. The assembly attribute turns off parallel test
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DUC40.Tests
{
    /// <summary>
    /// Runs the stand-in update server (stubs/DucServer) for the tests; the server names must
    /// already point at this machine (stubs/with-hosts.sh).
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private Process _process;

        public StandInServer()
        {
            Start();
        }

        public static string Dir
        {
            get { return Path.GetDirectoryName(typeof(StandInServer).Assembly.Location); }
        }

        public void Start()
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Dir, "DucServer.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
            _process = Process.Start(info);
            // The first output line must be "ready" before any test can send requests.
            Assert.Equal("ready", _process.StandardOutput.ReadLine());
            // Keeps reading the output so that the server never blocks on a full pipe.
            new Thread(() => _process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
