/*
 * Wraps the advapi32 service control manager calls. Each public method opens the local manager
 * with full access, opens or creates the named service, and works on it. It then closes the
 * service handle and the manager handle in nested finally blocks, so neither leaks when a call
 * throws. Failures raise a Win32Exception built from the last Win32 error, which is why every
 * import sets SetLastError.
 */
namespace ducapi.Win32
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Installs, starts and removes a Windows service through the service control manager.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// These are the Win32 values for full manager and service access, a service in its own
        /// process, automatic start at boot, normal error handling, the description info level and
        /// the stop control.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const uint SERVICE_AUTO_START = 0x2;
        private const uint SERVICE_ERROR_NORMAL = 0x1;
        private const uint SERVICE_CONFIG_DESCRIPTION = 1;
        private const uint SERVICE_CONTROL_STOP = 1;

        public static void InstallAndStart(string name, string displayName, string path, string description)
        {
            var manager = OpenManager();
            try
            {
                // An existing service is reused as it is. CreateService runs only when the service
                // can't be opened, so the display name and path passed here apply only to a new
                // service.
                var service = OpenService(manager, name, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    // The null account name runs the service as LocalSystem; the null load-order
                    // group, tag and dependencies leave those unset.
                    service = CreateService(manager, name, displayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, path, null, IntPtr.Zero, null, null, null);
                }

                if (service == IntPtr.Zero)
                {
                    // The parameterless Win32Exception takes its code from the last error of the
                    // failed call.
                    throw new Win32Exception();
                }

                try
                {
                    var serviceDescription = new SERVICE_DESCRIPTION { lpDescription = description };
                    // Neither this result nor StartService's is checked, so an already running
                    // service or a description that can't be set doesn't abort the install.
                    ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, ref serviceDescription);
                    StartService(service, 0, null);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(manager);
            }
        }

        public static void Uninstall(string name)
        {
            var manager = OpenManager();
            try
            {
                var service = OpenService(manager, name, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                try
                {
                    var status = new SERVICE_STATUS();
                    // The stop request's result is ignored, so a service that is already stopped
                    // is still deleted. DeleteService marks the service for removal, which Windows
                    // completes once the service has stopped and all handles to it are closed.
                    ControlService(service, SERVICE_CONTROL_STOP, ref status);
                    if (!DeleteService(service))
                    {
                        throw new Win32Exception();
                    }
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(manager);
            }
        }

        private static IntPtr OpenManager()
        {
            // Null machine and database names select the local machine's active service database;
            // without administrator rights this open fails and throws.
            var manager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (manager == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            return manager;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_DESCRIPTION info);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartService(IntPtr service, uint numServiceArgs, string[] serviceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr service, uint control, ref SERVICE_STATUS status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Holds one string pointer, marshalled as UTF-16 to match ChangeServiceConfig2W.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        /// <summary>
        /// Receives the status that ControlService reports; the seven fields follow the native
        /// layout in order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }
    }
}
