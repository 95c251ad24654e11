/*
 * Reads the first recognised switch, then installs or uninstalls the Windows service, or runs the
 * application when no other instance holds the named mutex. CheckPrevious uses that mutex to
 * detect a running instance and uses two registered window messages to tell that instance to close
 * or to show itself. The message IDs are published as static fields for the window that listens
 * for them. Logging is started before the application's message loop and stopped after it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using ducapi;
using ducapi.Win32;
using ducapi.Settings;

namespace DUC40
{
	static class Program
	{
		static string m_uniqueIdentifier = "9FFD961B-ACBF-4F61-8C3A-2981D9EBFBD0";
		static string closeGuid = "AE857278-0638-42CA-8D3A-E90F0AEDA44D";
		static string maximizeGuid = "62B76D75-5839-4201-A93F-379B85C32B3F";
		public static int MaximizeId;
		public static int CloseId;
		static Mutex m_Mutex;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			bool startMinimized = false;
			bool forceClose = false;
			bool installService = false;
			bool uninstallService = false;

			if (args != null)
			{
				// The loop stops at the first recognised switch, so with /close /MINIMIZE only
				// forceClose is set; unknown arguments are skipped.
				foreach (string s in args)
				{
					if (String.Compare(s, "/MINIMIZE", StringComparison.OrdinalIgnoreCase) == 0)
					{
						startMinimized = true;
						break;
					}
					else if (String.Compare(s, "/close", StringComparison.OrdinalIgnoreCase) == 0)
					{
						forceClose = true;
						break;
					}
					else if (String.Compare(s, "/serviceinstall", StringComparison.OrdinalIgnoreCase) == 0)
					{
						installService = true;
						break;
					}
					else if (String.Compare(s, "/serviceuninstall", StringComparison.OrdinalIgnoreCase) == 0)
					{
						uninstallService = true;
						break;
					}
				}
			}

			if ( installService )
			{
				try
				{
					ducapi.Win32.ServiceHelper.InstallAndStart(DucApiShared.DucServiceName,
                                  DucApiShared.DucServiceDisplayName,
                                  System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location ) + "\\" + DucApiShared.DucExecutableName,
                                  DucApiShared.DucDescription);
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
			}
			else if (uninstallService)
			{
				try
				{
					ducapi.Win32.ServiceHelper.Uninstall(DucApiShared.DucServiceName);
				}
				catch (Exception ex)
				{
					Logging.Add(ex);
				}
			}
			else if (CheckPrevious(forceClose))
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

                // what is this program
                ducapi.Settings.DucSettings.ClientType = DucSettingsClientType.Windows;

				// Logging starts only on this path and stops after Application.Run returns, once
				// the context's message loop ends.
				Logging.Start(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+ "\\Obvevex\\DUC\\DUC.log");
				Application.Run(new DucFormContext(startMinimized));
				Logging.Stop();
			}
		}

		static bool CheckPrevious(bool forceClose)
		{
			// The static field keeps the mutex referenced for the whole process, so its ownership
			// lasts while this instance runs.
			m_Mutex = new Mutex(false, m_uniqueIdentifier);

			// RegisterWindowMessage returns the same ID in every process for the same string,
			// which lets the running instance recognise messages that this one broadcasts.
			MaximizeId = ducapi.Win32.User32.RegisterWindowMessage(maximizeGuid);
			CloseId = ducapi.Win32.User32.RegisterWindowMessage(closeGuid);
			MessageTargets msgTarget;

			if (forceClose)
			{
				msgTarget = MessageTargets.Applications;
				User32.BroadcastSystemMessage(BroadcastFlags.ForceIfHung |
												  BroadcastFlags.NoHang |
												  BroadcastFlags.PostMessage,
												  ref msgTarget,
												  Convert.ToUInt32(CloseId),
												  IntPtr.Zero,
												  IntPtr.Zero);
				// With /close this process only signals the others and then exits, without
				// checking the mutex.
				return false;
			}

			// Waits 1 ms. Failing to acquire the mutex means another instance owns it, so that
			// instance is asked to show itself and this one exits.
			if (!m_Mutex.WaitOne(1, true))
			{
				msgTarget = MessageTargets.Applications;
				User32.BroadcastSystemMessage(BroadcastFlags.ForceIfHung |
												  BroadcastFlags.NoHang |
												  BroadcastFlags.PostMessage,
												  ref msgTarget,
												  Convert.ToUInt32(MaximizeId),
												  IntPtr.Zero,
												  IntPtr.Zero);
				return false;
			}

			return true;
		}
	}
}
