using System;
using System.Windows.Forms;
using DUC40.Properties;
using ducapi;

namespace DUC40
{
	internal class DucFormContext : ApplicationContext, IMessageFilter
	{
		private const int WM_QUERYENDSESSION = 0x0011;

		public DucFormContext(bool isMinimized)
		{
			MainForm = new DUC40Form();

			if (isMinimized)
			{
				ApplicationForm.StartHidden = true;
			}

			// The filter sees every message posted to this thread's queue before dispatch, so a
			// second launch can reach the hidden form.
			Application.AddMessageFilter(this);
		}

		public DUC40Form ApplicationForm
		{
			get { return MainForm as DUC40Form; }
		}

		/// <summary>
		/// Removing the filter here stops later messages from reaching a closed form.
		/// </summary>
		protected override void OnMainFormClosed(object sender, EventArgs e)
		{
			// Remove the message filter when form is closed
			Application.RemoveMessageFilter(this);
			base.OnMainFormClosed(sender, e);
		}

		#region IMessageFilter Members

		/// <summary>
		/// Restores the form on the maximize message, and shuts the application down
		/// on WM_QUERYENDSESSION or the close message.
		/// </summary>
		/// <param name="m">The message to filter.</param>
		/// <returns>True if the message was handled.</returns>
		public bool PreFilterMessage(ref Message m)
		{
			try
			{
				if (m.Msg == Program.MaximizeId)
				{
					Logging.Add(String.Format("DUC40 has recieved the message {0} - Maximizing.", m.Msg));
					ApplicationForm.ShowAndRemoveFromSystemTray();
					return true;
				}

				// Returning true keeps a handled message from being dispatched further.
				if (m.Msg == WM_QUERYENDSESSION || m.Msg == Program.CloseId)
				{
					Logging.Add(String.Format("DUC40 has recieved the message {0} - Shutting down.", m.Msg));
					ApplicationForm.ShutdownApplication();
					return true;
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}

			return false;
		}

		#endregion
	}
}
