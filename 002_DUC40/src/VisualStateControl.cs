/*
 * Shows one of three states as a status icon: an error image, a check image, or an animated
 * progress control laid over the control. Setting State changes the picture only when the value
 * differs, and the child progress control is built on first use and afterwards only hidden or
 * shown.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using ducapi;
using ducapi.Settings;


namespace DUC40
{
	public class VisualStateControl : Control
	{
		#region Data
		private VisualStateEnum _state;
		private CircleProgressAnimControl _progressCtrl;
		private System.ComponentModel.IContainer components = null;
		#endregion

		#region Constructors
		public VisualStateControl()
		{
			InitializeComponent();
			// Double buffering with all painting in WM_PAINT keeps the background image from
			// flickering when it is swapped.
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			BackgroundImageLayout = ImageLayout.None;
			BackColor = Color.White;
		}
		#endregion

		#region Properties
		public VisualStateEnum State
		{
			get
			{
				return _state;
			}
			set
			{
				// Assigning the current value, including the enum's zero default right after
				// construction, does not call UpdateState, so nothing is shown until a different
				// state is set.
				if (_state != value)
				{
					_state = value;
					UpdateState();
				}
			}
		}
		#endregion

		#region UpdateState (private)
		private void UpdateState()
		{
			// In the designer, no images or child controls are set up.
			if(LicenseManager.UsageMode == LicenseUsageMode.Designtime)
			{
				return;
			}

			try
			{
				switch (_state)
				{
					case VisualStateEnum.Error:
						BackgroundImage = Properties.Resources.error;
						if (_progressCtrl != null)
						{
							_progressCtrl.Enabled = false;
							_progressCtrl.Visible = false;
						}
						break;

					case VisualStateEnum.Good:
						BackgroundImage = Properties.Resources.check;
						if (_progressCtrl != null)
						{
							_progressCtrl.Enabled = false;
							_progressCtrl.Visible = false;
						}
						break;

					case VisualStateEnum.Progress:
						BackgroundImage = null;
						// Created once at 27 by 27 pixels at the top-left and added to Controls,
						// so the base Dispose disposes it with this control; Error and Good only
						// disable and hide it.
						if (_progressCtrl == null)
						{
							_progressCtrl = new CircleProgressAnimControl();
							_progressCtrl.Size = new Size(27, 27);
							_progressCtrl.Location = new Point(0, 0);
							Controls.Add(_progressCtrl);
						}
						_progressCtrl.Enabled = true;
						_progressCtrl.Visible = true;
						break;
				}
			}
			catch (Exception ex)
			{
				Logging.Add(ex);
			}
		}
		#endregion

		#region OnPaint
		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint (pe);
		}
		#endregion

		#region Dispose
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
