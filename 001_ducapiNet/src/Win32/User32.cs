/*
 * Exposes user32 calls for broadcasting registered window messages, checking for a running screen
 * saver, and finding when the user last gave input.
 */
namespace ducapi.Win32
{
    using System;
    using System.Runtime.InteropServices;

    [Flags]
    public enum BroadcastFlags : uint
    {
        NoHang = 0x00000008,
        PostMessage = 0x00000010,
        ForceIfHung = 0x00000020,
    }

    [Flags]
    public enum MessageTargets : uint
    {
        Applications = 0x00000008,
    }

    public static class User32
    {
        private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;

        public static bool IsScreenSaverRunning
        {
            get
            {
                var running = false;
                // If the call fails, running keeps its starting value of false.
                SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
                return running;
            }
        }

        /// <summary>
        /// When the user last pressed a key or moved the mouse.
        /// </summary>
        public static DateTime LastUserActionTime
        {
            get
            {
                // cbSize must be set before the call; otherwise GetLastInputInfo fails and dwTime
                // stays zero.
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                GetLastInputInfo(ref info);
                // dwTime is the tick count at the last input. The int subtraction followed by the
                // uint cast gives the elapsed milliseconds even across the tick counter's wrap, in
                // the default unchecked context; a TickCount of -2147483000 with a dwTime of
                // 2147483000 gives 1296 ms ago.
                return DateTime.Now.AddMilliseconds(-(uint)(Environment.TickCount - (int)info.dwTime));
            }
        }

        /// <summary>
        /// Returns the same message number to every process that registers the same string, so
        /// sender and receivers agree on it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern int BroadcastSystemMessage(BroadcastFlags flags, ref MessageTargets lpInfo, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", ExactSpelling = true, SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }
    }
}
