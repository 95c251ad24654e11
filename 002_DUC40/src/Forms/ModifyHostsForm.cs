/*
 * Lets the user add a host name under a chosen domain or remove an existing host, running each
 * change on its own BackgroundWorker. The constructor fills one combo with available domains and
 * the other with current hosts. A click handler validates input, records the pending entry in
 * _addingHost or _removingHost, starts the spinner and status text, then runs the worker. The
 * worker calls AddHost or DeleteHost on the shared client info, and the completed handler reads
 * the returned list of error lines on the UI thread. It then updates the removal list or shows the
 * errors, and clears the spinner and status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ducapi;

namespace DUC40.Forms
{
    /// <summary>
    /// Interface used for managing DUC hosts.
    /// </summary>
    public class ModifyHostsForm : System.Windows.Forms.Form
    {
        private DucClientInfo _ducClientInfo;
        private GenericProgressBarForm _progressBarForm;
        /// <summary>
        /// Full "host.domain" text of the pending addition, added to the removal list when the
        /// worker reports no errors.
        /// </summary>
        private string _addingHost;
        /// <summary>
        /// The combo item chosen for removal, held from the click until the worker completes.
        /// </summary>
        private object _removingHost;

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Drops the client info reference after the designer components are disposed.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            this._ducClientInfo = null;
            base.Dispose( disposing );
        }
        private TextBox _txtAddHost;
        private ComboBox _cboAddHost;
        private Button _btAddHost;
        private ComboBox _cboRemoveHost;
        private Button _btRemoveHost;
        private BackgroundWorker _bgwAddHost;
        private BackgroundWorker _bgwRemoveHost;
        private CircleProgressAnimControl _circleProgressAnimControl;
        private Label _lblStatus;

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ModifyHostsForm));
            this._txtAddHost = new System.Windows.Forms.TextBox();
            this._cboAddHost = new System.Windows.Forms.ComboBox();
            this._btAddHost = new System.Windows.Forms.Button();
            this._cboRemoveHost = new System.Windows.Forms.ComboBox();
            this._btRemoveHost = new System.Windows.Forms.Button();
            this._bgwAddHost = new System.ComponentModel.BackgroundWorker();
            this._bgwRemoveHost = new System.ComponentModel.BackgroundWorker();
            this._lblStatus = new System.Windows.Forms.Label();
            this._circleProgressAnimControl = new CircleProgressAnimControl();
            this.SuspendLayout();
            // 
            // _txtAddHost
            // 
            this._txtAddHost.Location = new Point(12, 12);
            this._txtAddHost.Name = "_txtAddHost";
            this._txtAddHost.Size = new Size(75, 21);
            this._txtAddHost.TabIndex = 0;
            // 
            // _cboAddHost
            // 
            this._cboAddHost.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboAddHost.FormattingEnabled = true;
            this._cboAddHost.Location = new Point(93, 12);
            this._cboAddHost.Name = "_cboAddHost";
            this._cboAddHost.Size = new Size(246, 21);
            this._cboAddHost.Sorted = true;
            this._cboAddHost.TabIndex = 1;
            // 
            // _btAddHost
            // 
            this._btAddHost.Location = new Point(345, 10);
            this._btAddHost.Name = "_btAddHost";
            this._btAddHost.Size = new Size(65, 23);
            this._btAddHost.TabIndex = 2;
            this._btAddHost.Text = "&Add";
            this._btAddHost.UseVisualStyleBackColor = true;
            this._btAddHost.Click += new EventHandler(this.BtAddHost_Click);
            // 
            // _cboRemoveHost
            // 
            this._cboRemoveHost.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboRemoveHost.FormattingEnabled = true;
            this._cboRemoveHost.Location = new Point(12, 41);
            this._cboRemoveHost.Name = "_cboRemoveHost";
            this._cboRemoveHost.Size = new Size(327, 21);
            this._cboRemoveHost.Sorted = true;
            this._cboRemoveHost.TabIndex = 3;
            // 
            // _btRemoveHost
            // 
            this._btRemoveHost.Location = new Point(345, 39);
            this._btRemoveHost.Name = "_btRemoveHost";
            this._btRemoveHost.Size = new Size(65, 23);
            this._btRemoveHost.TabIndex = 4;
            this._btRemoveHost.Text = "&Remove";
            this._btRemoveHost.UseVisualStyleBackColor = true;
            this._btRemoveHost.Click += new EventHandler(this.BtRemoveHost_Click);
            // 
            // _bgwAddHost
            // 
            this._bgwAddHost.DoWork += new DoWorkEventHandler(this.BgwAddHost_DoWork);
            this._bgwAddHost.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BgwAddHost_RunWorkerCompleted);
            // 
            // _bgwRemoveHost
            // 
            this._bgwRemoveHost.DoWork += new DoWorkEventHandler(this.BgwRemoveHost_DoWork);
            this._bgwRemoveHost.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BgwRemoveHost_RunWorkerCompleted);
            // 
            // _lblStatus
            // 
            this._lblStatus.AutoSize = true;
            this._lblStatus.Location = new Point(46, 76);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new Size(46, 13);
            this._lblStatus.TabIndex = 6;
            this._lblStatus.Text = "[Status]";
            // 
            // _circleProgressAnimControl
            // 
            this._circleProgressAnimControl.Enabled = false;
            this._circleProgressAnimControl.Location = new Point(12, 68);
            this._circleProgressAnimControl.Name = "_circleProgressAnimControl";
            this._circleProgressAnimControl.Size = new Size(27, 30);
            this._circleProgressAnimControl.TabIndex = 5;
            this._circleProgressAnimControl.Text = "circleProgressAnimControl1";
            // 
            // ModifyHostsForm
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new Size(422, 100);
            this.Controls.Add(this._circleProgressAnimControl);
            this.Controls.Add(this._lblStatus);
            this.Controls.Add(this._btRemoveHost);
            this.Controls.Add(this._cboRemoveHost);
            this.Controls.Add(this._btAddHost);
            this.Controls.Add(this._cboAddHost);
            this.Controls.Add(this._txtAddHost);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModifyHostsForm";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Add/Remove Hosts";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

		#endregion

        /// <summary>
        /// InitializeComponent must run first so the combos exist.
        /// </summary>
        public ModifyHostsForm(DucClientInfo ducClientInfo)
        {
            InitializeComponent();

            this._ducClientInfo = ducClientInfo;
            
            // Refreshes the domain list before AvailableDomains is read.
            this._ducClientInfo.RefreshAvailableDomains();
            // Both combos are sorted, so items appear alphabetically whatever order the client
            // info returns them in.
            _cboAddHost.Items.AddRange(this._ducClientInfo.AvailableDomains.ToArray());
            // Selects the first item only when one exists, since index 0 on an empty combo would
            // throw.
            if (_cboAddHost.Items.Count > 0) _cboAddHost.SelectedIndex = 0;
            _cboRemoveHost.Items.AddRange(this._ducClientInfo.Hosts.ToArray());
            if (_cboRemoveHost.Items.Count > 0) _cboRemoveHost.SelectedIndex = 0;

            _lblStatus.Text = string.Empty;

            // The spinner stays hidden until an add or remove starts.
            DisableCircleAnimation();
        }

        private void DisableCircleAnimation()
        {
            _circleProgressAnimControl.Visible = false;
            _circleProgressAnimControl.Enabled = false;
        }

        private void EnableCircleAnimation()
        {
            _circleProgressAnimControl.Visible = true;
            _circleProgressAnimControl.Enabled = true;
        }

        /// <summary>
        /// Runs on a worker thread; the argument dictionary carries the "host" and "domain" keys
        /// set by BtAddHost_Click.
        /// </summary>
        private void BgwAddHost_DoWork(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, string> addHostArgs = e.Argument as Dictionary<string, string>;
            e.Result = this._ducClientInfo.AddHost(addHostArgs["host"], addHostArgs["domain"]);
        }

        /// <summary>
        /// An empty result list means success, and each entry in a non-empty list is one error line
        /// shown to the user. The new entry is the host and domain that were submitted, for
        /// example "home" and "example.com" give "home.example.com".
        /// </summary>
        private void BgwAddHost_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            List<string> result = e.Result as List<string>;

            if (result.Count == 0)
            {
                // With Sorted on, the new entry is placed in alphabetical position.
                _cboRemoveHost.Items.Add(_addingHost);
            }
            else
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("There was a problem attempting to add the new host: " + Environment.NewLine);
                foreach (string s in result)
                {
                    sb.AppendLine(s);
                }

                MessageBox.Show(this, sb.ToString(), "Error Adding Host", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            this.DisableCircleAnimation();
            _lblStatus.Text = string.Empty;
        }

        private void BgwRemoveHost_DoWork(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, string> removeHostArgs = e.Argument as Dictionary<string, string>;            
            // Same pattern as the add worker, passing the host and domain split from the selected
            // entry.
            e.Result = this._ducClientInfo.DeleteHost(removeHostArgs["host"], removeHostArgs["domain"]);
        }

        /// <summary>
        /// On success the confirmed entry is removed and the selection moves back to the first
        /// item, if any is left. In both cases the spinner and status text are cleared.
        /// </summary>
        private void BgwRemoveHost_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            List<string> result = e.Result as List<string>;            

            if(result.Count == 0)            
            {
                // Removes the item stored at click time, not the current selection.
                this._cboRemoveHost.Items.Remove(_removingHost);
                if (_cboRemoveHost.Items.Count > 0) _cboRemoveHost.SelectedIndex = 0;
            }
            else
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("There was a problem attempting to remove the host: " + Environment.NewLine);
                foreach (string s in result)
                {
                    sb.AppendLine(s);
                }

                MessageBox.Show(this, sb.ToString(), "Error Removing Host", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            this.DisableCircleAnimation();
            _lblStatus.Text = string.Empty;
        }

        /// <summary>
        /// Empty host text shows a warning; if an add is already running the click is ignored
        /// without a message.
        /// </summary>
        private void BtAddHost_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_txtAddHost.Text))
            {
                if (!_bgwAddHost.IsBusy)
                {
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args.Add("host", _txtAddHost.Text);
                    args.Add("domain", _cboAddHost.Text);
                    // The removal handler later splits this text at its first dot.
                    _addingHost = _txtAddHost.Text + "." + _cboAddHost.Text;

                    EnableCircleAnimation();
                    this._lblStatus.Text = "Adding new host...";

                    this._bgwAddHost.RunWorkerAsync(args);
                }
            }
            else
            {
                MessageBox.Show(this, "Please enter a host name to add to the selected domain.", "Missing Host Name", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void BtRemoveHost_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_cboRemoveHost.Text))
            {
                MessageBox.Show(this, "Please select a host to delete.", "Host Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // Splits at the first dot, so "nas.my.example.org" gives host "nas" and domain
            // "my.example.org".
            string host = _cboRemoveHost.Text.Substring(0, _cboRemoveHost.Text.IndexOf("."));
            string domain = _cboRemoveHost.Text.Substring(_cboRemoveHost.Text.IndexOf(".") + 1);

            // The confirmation comes before the busy check, so a confirmed removal is dropped
            // silently while another removal runs.
            if (MessageBox.Show(this, "Are you sure you wish to remove " + _cboRemoveHost.Text + "?", "Remove?", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                if (!_bgwRemoveHost.IsBusy)
                {
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args.Add("host", host);
                    args.Add("domain", domain);
                    // The selected item is stored so completion removes that exact entry even if
                    // the selection changes meanwhile.
                    _removingHost = _cboRemoveHost.SelectedItem;

                    EnableCircleAnimation();
                    this._lblStatus.Text = "Removing host...";
                    this._bgwRemoveHost.RunWorkerAsync(args);
                }
            }            
        }
    }
}
