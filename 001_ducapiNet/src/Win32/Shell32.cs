/*
 * Checks for administrator rights on Windows and starts processes with elevation.
 */
namespace ducapi.Win32
{
    using System;
    using System.Diagnostics;
    using System.Security.Principal;

    public static class Shell32
    {
        public static bool IsAdministrator
        {
            get
            {
                // Any failure reading the identity is logged and reported as not being an
                // administrator.
                try
                {
                    return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception e)
                {
                    Logging.Add(e);
                    return false;
                }
            }
        }

        /// <summary>
        /// True where Windows can ask the user to elevate a process (Vista and later).
        /// </summary>
        public static bool CanElevateToAdministrator
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        public static void RunAdminElevated(string path, string args)
        {
            // The runas verb with shell execute makes Windows show the elevation prompt; if the
            // user declines, Process.Start throws a Win32Exception.
            Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = true, Verb = "runas" });
        }
    }
}
