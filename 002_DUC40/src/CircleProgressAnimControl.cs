/*
 * Draws eight dots on a circle and animates them with a 100 ms timer, where each tick moves
 * _position one dot on and repaints. The timer follows Enabled through the constructor and
 * OnEnabledChanged. It belongs to the components container, which Dispose frees.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ducapi;

namespace DUC40
{
	/// <summary>
	/// A ring of dots whose highlight turns while the control is Enabled and stands still when
	/// it is not.
	/// </summary>
	public class CircleProgressAnimControl : Control
	{
		#region Data
		private const int DotCount = 8;
		private int _position;
		private Timer _timer;
		private System.ComponentModel.IContainer components = null;
		#endregion

		#region Constructors
		public CircleProgressAnimControl()
		{
			InitializeComponent();
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor = Color.Transparent;
			// A new control is Enabled, so the animation starts at once unless the control is
			// disabled later.
			_timer.Enabled = Enabled;
		}
		#endregion

		#region Animation
		protected override void OnEnabledChanged(EventArgs e)
		{
			_timer.Enabled = Enabled;
			base.OnEnabledChanged(e);
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			_position = (_position + 1) % DotCount;
			Invalidate();
		}
		#endregion

		#region OnPaint
		protected override void OnPaint(PaintEventArgs pe)
		{
			try
			{
				int size = Math.Min(Width, Height);
				float dot = size / 5f;
				// The radius keeps every dot inside the square; size 50 gives a dot of 10 and a
				// radius of 20, so the dots span 0 to 50.
				float radius = (size - dot) / 2f;
				pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				for (int i = 0; i < DotCount; i++)
				{
					// The dot at _position is the darkest; the ones behind it fade out.
					int age = (_position - i + DotCount) % DotCount;
					// Angle 0 is at the right, and because screen y grows downward the dots run
					// clockwise.
					double angle = 2 * Math.PI * i / DotCount;
					// Alpha falls from 255 at age 0 to 59 at age 7; a DotCount above 10 would push
					// it below 0, which FromArgb rejects.
					using (Brush brush = new SolidBrush(Color.FromArgb(255 - age * 28, Color.SteelBlue)))
					{
						pe.Graphics.FillEllipse(brush, (float)(size / 2f + radius * Math.Cos(angle) - dot / 2f), (float)(size / 2f + radius * Math.Sin(angle) - dot / 2f), dot, dot);
					}
				}
			}
			catch (Exception ex)
			{
				// Drawing errors are logged rather than thrown, and base.OnPaint still runs
				// afterwards.
				Logging.Add(ex);
			}
			base.OnPaint(pe);
		}
		#endregion

		#region Dispose
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._timer = new Timer(this.components);
			this._timer.Interval = 100;
			this._timer.Tick += new EventHandler(this.Timer_Tick);
		}
		#endregion
	}
}
