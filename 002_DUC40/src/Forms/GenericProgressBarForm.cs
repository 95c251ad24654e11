/*
 * Shows a caption and a progress bar inside a parent form; a timer enabled at creation advances
 * the bar one step each second, so the bar moves with time, not with any measured work.
 */
using System;
using System.Windows.Forms;

using ducapi;
using ducapi.Settings;

namespace DUC40.Forms
{
	public class GenericProgressBarForm : System.Windows.Forms.Form
	{
		private ProgressBar _progressBarMain;
		private Label _lblText;
		private Timer _timerMain;
		private System.ComponentModel.IContainer components;

		private GenericProgressBarForm()
		{
			this.InitializeComponent();
			_progressBarMain.Step = 5;
		}

		public GenericProgressBarForm(Form parentForm, string text, string title)
		{
			this.InitializeComponent();
			// A top-level form cannot take a Parent, so TopLevel must be cleared first; this
			// constructor leaves Step at the bar's default.
			this.TopLevel = false;
			this.Parent = parentForm;
			_lblText.Text = text;
			this.Text = title;
		}

		private void TimerMain_Tick(object sender, EventArgs e)
		{
			_progressBarMain.PerformStep();
		}

		#region Windows Forms Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._progressBarMain = new System.Windows.Forms.ProgressBar();
			this._lblText = new System.Windows.Forms.Label();
			this._timerMain = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// _progressBarMain
			// 
			this._progressBarMain.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this._progressBarMain.Location = new System.Drawing.Point(12, 58);
			this._progressBarMain.Name = "_progressBarMain";
			this._progressBarMain.Size = new System.Drawing.Size(289, 23);
			this._progressBarMain.TabIndex = 0;
			// 
			// _lblText
			// 
			this._lblText.AutoSize = true;
			this._lblText.Location = new System.Drawing.Point(12, 13);
			this._lblText.Name = "_lblText";
			this._lblText.Size = new System.Drawing.Size(99, 13);
			this._lblText.TabIndex = 1;
			this._lblText.Text = "[Text goes here ... ]";
			// 
			// _timerMain
			// 
			this._timerMain.Enabled = true;
			this._timerMain.Interval = 1000;
			this._timerMain.Tick += new System.EventHandler(this.TimerMain_Tick);
			// 
			// GenericProgressBarForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(314, 93);
			this.Controls.Add(this._lblText);
			this.Controls.Add(this._progressBarMain);
			this.Name = "GenericProgressBarForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "[Title goes here ... ]";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
