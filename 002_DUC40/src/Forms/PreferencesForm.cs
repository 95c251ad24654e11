/*
 * Shows a dialog that loads the saved client settings into its controls and writes each user
 * change straight back to the shared settings, the per-user Run registry key or the Windows
 * service install state. The constructor fills the controls while _init is set, so the change
 * handlers that test that flag ignore the values set in code. The two radio handlers test Visible
 * instead. Turning the service on installs it, in this process or through an elevated relaunch,
 * then a background thread waits for the service to run and pushes the current settings to it.
 * Callers should set ClientInfo before the user can pick an adapter, and PremiumUser before the
 * form loads.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Net.NetworkInformation;
using ducapi;
using ducapi.Win32;
using Settings = ducapi.Settings;
using DUC40.Properties;
using DUC40.Forms;

namespace DUC40.Forms
{
    public partial class PreferencesForm : Form
    {
        #region Constants

        /// <summary>
        /// Per-user Run key; the value named DucAutoStartKey holds the command line used at logon.
        /// </summary>
        private const string AutoRunRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string DucAutoStartKey = "NoIPDUCv4";

        #endregion

        #region Private Variables

        private ducapi.DucClientInfo _clientInfo = null;
        /// <summary>
        /// Index order must stay in step with both switches below: index 0 is 5, 1 is 10, 2 is 30
        /// and 3 is 60 minutes.
        /// </summary>
        readonly string[] UpdateIntervals = { "5 minutes", "10 minutes", "30 minutes", "1 hour" };
        /// <summary>
        /// True only while InitializeControls runs, so handlers that check it skip writing
        /// settings, touching the registry or installing the service for values set in code.
        /// </summary>
        private bool _init = false;
        /// <summary>
        /// Read only in OnLoad, so changing it after the form has loaded does not enable or disable
        /// the enhanced features group.
        /// </summary>
        private bool _premiumUser = false;

        #endregion

        #region Constructors

        public PreferencesForm()
        {
            InitializeComponent();
            // Runs in the constructor, so the controls reflect Settings.DucSettings before the
            // caller can assign ClientInfo or PremiumUser.
            InitializeControls();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Must be non-null before the user changes the adapter: the adapter handler writes
        /// PreferredAdapterId here before it saves Settings.DucSettings.Adapter, and a null value
        /// throws there, so the Adapter setting is not written.
        /// </summary>
        public ducapi.DucClientInfo ClientInfo
        {
            get { return _clientInfo; }
            set { _clientInfo = value; }
        }

        public bool PremiumUser
        {
            get { return _premiumUser; }
            set { _premiumUser = value; }
        }

        #endregion

        #region Private/Helper Functions

        // Returns if this user can start/stop/install/uninstall the application as an administrator
        private bool CanStartService()
        {
            // Used only to enable the service checkbox; a user who is neither administrator nor
            // able to elevate cannot change it.
            return Shell32.IsAdministrator || Shell32.CanElevateToAdministrator;
        }

        // Installs or Uninstalls the service
        private void UpdateServiceEnabled(bool bEnabled)
        {
            // As administrator the service is installed or removed in process. Otherwise the
            // executing assembly is relaunched elevated with /serviceinstall or /serviceuninstall.
            // Any exception is logged, not rethrown.
            try
            {
                if (bEnabled)
                {
                    if (Shell32.IsAdministrator)
                    {
                        // The service executable is expected in the same folder as the running
                        // assembly: its directory plus a backslash plus DucExecutableName.
                        ServiceHelper.InstallAndStart(DucApiShared.DucServiceName, DucApiShared.DucServiceDisplayName, Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + DucApiShared.DucExecutableName, DucApiShared.DucDescription);
                    }
                    else
                    {
                        Shell32.RunAdminElevated(System.Reflection.Assembly.GetExecutingAssembly().Location, "/serviceinstall");
                    }

                    // Runs on both install paths and returns at once; the elevated relaunch may
                    // finish later, which the background thread waits out.
                    SendSettingsToService();
                }
                else
                {
                    if (Shell32.IsAdministrator)
                    {
                        ServiceHelper.Uninstall(DucApiShared.DucServiceName);
                    }
                    else
                    {
                        Shell32.RunAdminElevated(System.Reflection.Assembly.GetExecutingAssembly().Location, "/serviceuninstall");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called to send DUC settings to the serivce
        private void SendSettingsToService()
        {
            // A background thread, so the UI stays responsive while it polls and the thread does
            // not keep the process alive on exit.
            new Thread(new ThreadStart(SendSettingsToServiceThreaded)) { IsBackground = true, Name = "SUpdate" }.Start();
        }

        // Identifies the service and sends settings to the service
        private void SendSettingsToServiceThreaded()
        {
            ServiceController ctl = null;

            try
            {
                // If the service was just updated/installed, then it may not be running, so we need to wait for it to be running. 

                while (true)
                {
                    try
                    {
                        if ((ctl = FindDucService()) != null)
                        {
                            // WaitForStatus throws a timeout exception after 5 seconds; the empty
                            // catch below swallows it, and any other error, so the loop tries
                            // again.
                            ctl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));

                            if (ctl.Status != ServiceControllerStatus.Running)
                                continue;

                            break;
                        }
                        else
                        {
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (ctl.Status == ServiceControllerStatus.Running)
                {
                    // Seven settings are pushed one message each; CID, CKey and UpdateList are
                    // built with the extra true argument.
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("CID", Settings.DucSettings.CID, true));
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("CKey", Settings.DucSettings.CKey, true));
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("RemoteInterval", Settings.DucSettings.RemoteInterval));
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("UpdateList", Settings.DucSettings.UpdateList, true));
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("UseAlternativeRemoteIPDetect", Settings.DucSettings.UseAlternativeRemoteIPDetect));
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("Adapter", Settings.DucSettings.Adapter));
                    Settings.DucFileClient.SendMessage(new DucSettingMessage("DetectIpRemotely", Settings.DucSettings.DetectIpRemotely));
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called to update autorun registry setting
        private void UpdateApplicationAutoRun(bool bEnabled)
        {
            RegistryKey rkMain = null;
            string sCommand = null;

            try
            {
                // If the Run key cannot be opened, nothing is written and no error is logged.
                rkMain = Registry.CurrentUser.OpenSubKey(AutoRunRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (rkMain != null)
                {
                    if (bEnabled)
                    {
                        // The path is quoted so paths with spaces survive; with a path such as
                        // C:\App\x.exe the value becomes "C:\App\x.exe" /minimize, with the
                        // quotes.
                        sCommand = String.Format("\"{0}\" /minimize", System.Reflection.Assembly.GetExecutingAssembly().Location);
                        rkMain.SetValue(DucAutoStartKey, sCommand, RegistryValueKind.String);
                    }
                    else
                    {
                        // DeleteValue throws if the value is absent; the catch only logs it.
                        rkMain.DeleteValue(DucAutoStartKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (rkMain != null)
                {
                    rkMain.Close();
                }

                rkMain = null;
            }
        }

        // Called to pre-populate the UI with client settings
        private void InitializeControls()
        {
            _init = true;

            // Index 0 is the "Windows default" entry, so adapter entries start at 1 and
            // selectedIndex keeps 0 if the saved adapter is not listed.
            int selectedIndex = 0;
            int count = 1;

            try
            {
                cbNetworkAdapter.Items.Add("Windows default");

                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down or loopback are left out; this is why a saved adapter
                    // that is down reverts to Windows default in the list.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    // At most one entry per adapter: the first IPv4 address is shown and the loop
                    // breaks. Adapters without IPv4 are not listed, and no count is used for them.
                    // If the saved adapter is the second one listed, selectedIndex becomes 2.
                    foreach (UnicastIPAddressInformation uaddr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (uaddr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;

                        if (string.Equals(Settings.DucSettings.Adapter, ni.Id, StringComparison.OrdinalIgnoreCase))
                            selectedIndex = count;

                        cbNetworkAdapter.Items.Add(new ComboboxItemContainer(uaddr.Address.ToString() + " | " + ni.Description, ni));
                        count++;
                        break;
                    }
                }

                // _init is still true, so this selection does not write
                // Settings.DucSettings.Adapter back, even when it falls back to Windows default.
                cbNetworkAdapter.SelectedIndex = selectedIndex;

                // Add the update intervals
                foreach (string s in UpdateIntervals)
                {
                    cbRefreshTime.Items.Add(s);
                }

                // Set the value
                switch (Settings.DucSettings.RemoteInterval)
                {
                    case 5:
                        {
                            cbRefreshTime.SelectedIndex = 0;
                            break;
                        }

                    case 10:
                        {
                            cbRefreshTime.SelectedIndex = 1;
                            break;
                        }

                    case 30:
                        {
                            cbRefreshTime.SelectedIndex = 2;
                            break;
                        }

                    case 60:
                        {
                            cbRefreshTime.SelectedIndex = 3;
                            break;
                        }
                }

                // Service install status
                cbEnableService.Checked = IsServiceInstalled();
                cbAppAutoStart.Checked = IsAutoStartEnabled();
                // The checkbox shows the installed state even when it is disabled for a user who
                // cannot elevate.
                cbEnableService.Enabled = CanStartService();

                cbUseAlternativeIpDetect.Checked = Settings.DucSettings.UseAlternativeRemoteIPDetect;
                
                // Sequence matters here.
                rbDetectLocally.Checked = !Settings.DucSettings.DetectIpRemotely;
                // The radio handlers do not check _init; they skip writing here because the form
                // is not yet visible during construction.
                rbDetectRemotely.Checked = Settings.DucSettings.DetectIpRemotely; 
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                _init = false;
            }
        }

        // Determines if our app is enabled to autostart
        private bool IsAutoStartEnabled()
        {
            RegistryKey rkMain = null;
            string value = null;
            bool enabled = false;

            try
            {
                rkMain = Registry.CurrentUser.OpenSubKey(AutoRunRegKey, false);

                if (rkMain != null)
                {
                    // Only a non-empty string value counts as enabled; a missing value or a value
                    // of another registry type reads as disabled.
                    value = rkMain.GetValue(DucAutoStartKey) as string;
                    if (value != null)
                        enabled = !String.IsNullOrEmpty(value);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                if (rkMain != null)
                {
                    rkMain.Close();
                }

                rkMain = null;
            }

            return enabled;
        }

        // Finds the DUC service, possibly requires administrator rights.
        private ServiceController FindDucService()
        {
            ServiceController ctl = null;

            try
            {
                // Matches the service name ignoring case. If listing services fails, the error is
                // logged and null is returned, which callers treat as not installed.
                foreach (ServiceController controller in ServiceController.GetServices())
                {
                    if (string.Equals(controller.ServiceName, DucApiShared.DucServiceName, StringComparison.OrdinalIgnoreCase))
                    {
                        ctl = controller;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return ctl;
        }

        // Returns if the DUC service is currently installed, possibly requires administrator rights.
        private bool IsServiceInstalled()
        {
            bool installed = false;

            try
            {
                if (FindDucService() != null)
                    installed = true;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }

            return installed;
        }

        #endregion

        #region Event Handlers

        // Called on form load
        protected override void OnLoad(EventArgs e)
        {
            Icon = Resources.ico_duc30;

            // Applied on load from the PremiumUser value set before the form is shown.
            gbPremium.Enabled = _premiumUser;

            base.OnLoad(e);
        }

        // Called when our app autostart setting changes
        private void cbAppAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            if (_init)
                return;

            try
            {
                UpdateApplicationAutoRun(cbAppAutoStart.Checked);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called when the enable service setting changes
        private void cbEnableService_CheckedChanged(object sender, EventArgs e)
        {
            if (_init)
                return;

            try
            {
                // Disabled and repainted through DoEvents before the possibly slow install or
                // uninstall, then re-enabled in finally whether or not it succeeded.
                cbEnableService.Enabled = false;
                Application.DoEvents();
                UpdateServiceEnabled(cbEnableService.Checked);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                cbEnableService.Enabled = true;
            }
        }

        // Called when the alternative detect method changes
        private void cbUseAlternativeIpDetect_CheckedChanged(object sender, EventArgs e)
        {
            if (_init)
                return;

            try
            {
                // Written to the shared settings immediately; the dialog has no cancel that undoes
                // it.
                Settings.DucSettings.UseAlternativeRemoteIPDetect = cbUseAlternativeIpDetect.Checked;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called when remote update interval is changed
        private void cbRefreshTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_init)
                return;

            try
            {
                // Any index outside 0 to 3, including -1 for no selection, is saved as 5 minutes.
                int tmpInterval = 5;

                switch (cbRefreshTime.SelectedIndex)
                {
                    case 0:
                        {
                            tmpInterval = 5;
                            break;
                        }
                    case 1:
                        {
                            tmpInterval = 10;
                            break;
                        }
                    case 2:
                        {
                            tmpInterval = 30;
                            break;
                        }
                    case 3:
                        {
                            tmpInterval = 60;
                            break;
                        }
                    default:
                        {
                            tmpInterval = 5;
                            break;
                        }
                }

                Settings.DucSettings.RemoteInterval = tmpInterval;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called when the user changes the network adapter
        private void cbNetworkAdapter_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_init)
                return;

            string adapterid = string.Empty;
            ComboboxItemContainer container = null;

            try
            {
                // The "Windows default" entry is a plain string, so the cast yields null and an
                // empty adapter id is saved.
                container = cbNetworkAdapter.SelectedItem as ComboboxItemContainer;
                if (container != null)
                    adapterid = (container.Tag as NetworkInterface).Id;

                _clientInfo.PreferredAdapterId = adapterid;
                Settings.DucSettings.Adapter = adapterid;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called when the user toggle the local choice 
        private void RbDetectLocally_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Visible stands in for the _init check. Only the button that became checked
                // writes, so unchecking the other button does not change the setting.
                if (Visible && rbDetectLocally.Checked)
                {
                    Settings.DucSettings.DetectIpRemotely = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        // Called when the user toggle the remote choice 
        private void RbDetectRemotely_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (Visible && rbDetectRemotely.Checked)
                {
                    Settings.DucSettings.DetectIpRemotely = true;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion
    }

    #region ComboboxItemContainer class

    /// <summary>
    /// Pairs a display string with any object so a ComboBox shows the text through ToString while
    /// the handler reads the object back from Tag; here Tag holds the NetworkInterface.
    /// </summary>
    public class ComboboxItemContainer
    {
        private object _tag;
        private string _text;

        public ComboboxItemContainer(string text, object tag)
        {
            _text = text;
            _tag = tag;
        }

        public override string ToString()
        {
            return _text;
        }

        public object Tag
        {
            get { return _tag; }
        }

        public string Text
        {
            get { return _text; }
        }
    }

    #endregion
}
