/*
 * Keeps the client's settings as named values under one key of the current user's registry,
 * reading on every property get and writing on every set, so nothing is cached between calls. Each
 * stored property goes through GetValue and SetValue, which open the key only for the length of
 * one call. A missing key or value yields the property's default, assigning null removes the
 * value, and booleans are stored as the integers 1 and 0.
 */
namespace ducapi.Settings
{
    using Microsoft.Win32;

    /// <summary>
    /// Windows is the only member, so an unset ClientType holds Windows as its zero value.
    /// </summary>
    public enum DucSettingsClientType
    {
        Windows,
    }

    /// <summary>
    /// The client's settings, kept between runs in the current user's registry. ClientType says
    /// which program is running and is not stored.
    /// </summary>
    public static class DucSettings
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so each user has separate settings.
        /// </summary>
        private const string SettingsKey = @"Software\DUC\Settings";

        public static DucSettingsClientType ClientType { get; set; }

        public static string CID
        {
            get { return GetValue("CID", null) as string; }
            set { SetValue("CID", value); }
        }

        public static string CKey
        {
            get { return GetValue("CKey", null) as string; }
            set { SetValue("CKey", value); }
        }

        public static string UserName
        {
            get { return GetValue("UserName", null) as string; }
            set { SetValue("UserName", value); }
        }

        /// <summary>
        /// SHA-1 of the account's password in lowercase hex; while set, the hosts selection asks
        /// for the password.
        /// </summary>
        public static string SecuredHash
        {
            get { return GetValue("SecuredHash", null) as string; }
            set { SetValue("SecuredHash", value); }
        }

        /// <summary>
        /// The chosen hosts and groups as DucClientInfo.HostsUpdateString gives them; null until
        /// a selection is saved.
        /// </summary>
        public static string UpdateList
        {
            get { return GetValue("UpdateList", null) as string; }
            set { SetValue("UpdateList", value); }
        }

        public static string Adapter
        {
            get { return GetValue("Adapter", null) as string; }
            set { SetValue("Adapter", value); }
        }

        /// <summary>
        /// Minutes between automatic checks.
        /// </summary>
        public static int RemoteInterval
        {
            // The setter stores an int as a DWORD, which reads back as a boxed int for this cast;
            // with nothing stored the default is 5.
            get { return (int)GetValue("RemoteInterval", 5); }
            set { SetValue("RemoteInterval", value); }
        }

        public static bool DetectIpRemotely
        {
            // Any stored non-zero integer reads as true; for example 0 gives false and 2 gives
            // true.
            get { return (int)GetValue("DetectIpRemotely", 1) != 0; }
            set { SetValue("DetectIpRemotely", value ? 1 : 0); }
        }

        public static bool UseAlternativeRemoteIPDetect
        {
            get { return (int)GetValue("UseAlternativeRemoteIPDetect", 0) != 0; }
            set { SetValue("UseAlternativeRemoteIPDetect", value ? 1 : 0); }
        }

        public static int LastNotice
        {
            get { return (int)GetValue("LastNotice", 0); }
            set { SetValue("LastNotice", value); }
        }

        public static int LastAlert
        {
            get { return (int)GetValue("LastAlert", 0); }
            set { SetValue("LastAlert", value); }
        }

        private static object GetValue(string name, object defaultValue)
        {
            // Opened read-only; the call gives null when the key does not exist yet, which the
            // next line turns into the default.
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey, false))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        private static void SetValue(string name, object value)
        {
            // Opens the key for writing, creating it and any missing parent keys first.
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                if (value == null)
                {
                    // The false argument makes clearing a value that was never set a no-op rather
                    // than an error.
                    key.DeleteValue(name, false);
                }
                else
                {
                    // The registry type follows the runtime type: a string is written as a string
                    // value and an int as a DWORD.
                    key.SetValue(name, value);
                }
            }
        }
    }
}
