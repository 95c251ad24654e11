/*
 * Opens web addresses in the browser registered for http, or through the shell when none is found,
 * and wraps process launches so failures are logged instead of thrown.
 */
using System;
using System.IO;
using System.Security.Principal;
using DUC40.Properties;
using System.Diagnostics;
using Microsoft.Win32;

using ducapi.Settings;
using ducapi;

namespace DUC40
{
	public static class ProcessStart
	{
		#region OpenWebsite
		public static void OpenWebsite(string url)
		{
			string browser = null;
			Uri uri;

			try
			{
				// Only absolute http or https addresses pass, so a mailto: link or a relative path
				// is logged and ignored.
				if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
					(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
				{
					Logging.Add("OpenWebsite: unsupported link: " + url);
					return;
				}

				if ((browser = GetDefaultBrowserPath()) != null && File.Exists(browser))
				{
					RunMe(browser, uri.AbsoluteUri);
				}
				else
				{
					RunMe(uri.AbsoluteUri);
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		private static string GetDefaultBrowserPath()
		{
			RegistryKey rkApp = null;
			string browser = null;

			try
			{
				if ((rkApp = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command", false)) != null)
				{
					// Takes the text between the first two quotes of the open command, so
					// "C:\App\browser.exe" "%1" gives C:\App\browser.exe; an unquoted command
					// makes index 1 throw, which is logged and leaves null.
					browser = ((string)rkApp.GetValue(null)).Split('"')[1];
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
			finally
			{
				if (rkApp != null)
					rkApp.Close();
			}

			return browser;
		}
		#endregion

		#region RunMe
		public static void RunMe(string text)
		{
			try
			{
				Process.Start(text);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}

		public static void RunMe(string fileName, string args)
		{
			try
			{
				Process.Start(fileName, args);
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}
		#endregion
	}
}
