/*
 * Lists the client info's groups and then its hosts in one checklist, with each item checked when
 * its Update flag is set. On OK, each item's check state is copied back to the DucGroup or DucHost
 * held in its Tag, and the client info's HostsUpdateString is then stored in
 * DucSettings.UpdateList. The constructor keeps the DucClientInfo for that handler, and Dispose
 * clears the reference. Exceptions raised while filling or applying go to Logging.Add and are not
 * rethrown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ducapi;
using ducapi.Settings;

namespace DUC40.Forms
{
    /// <summary>
    /// The Edit Hosts dialog: the account's groups and hosts, checked where they are updated.
    /// OK applies the checks and saves the selection; Cancel changes nothing.
    /// </summary>
    public class HostsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Read by BtOK_Click after the flags change, so it must stay set until the dialog closes.
        /// </summary>
        private DucClientInfo _ducClientInfo;

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            this._ducClientInfo = null;
            base.Dispose(disposing);
        }
        private CheckedListBox _clbHosts;
        private Button _btOK;
        private Button _btCancel;

        private void InitializeComponent()
        {
            this._clbHosts = new System.Windows.Forms.CheckedListBox();
            this._btOK = new System.Windows.Forms.Button();
            this._btCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _clbHosts
            // 
            this._clbHosts.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._clbHosts.CheckOnClick = true;
            this._clbHosts.FormattingEnabled = true;
            this._clbHosts.Location = new Point(12, 12);
            this._clbHosts.Name = "_clbHosts";
            this._clbHosts.Size = new Size(296, 196);
            this._clbHosts.TabIndex = 0;
            // 
            // _btOK
            // 
            this._btOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._btOK.Location = new Point(152, 218);
            this._btOK.Name = "_btOK";
            this._btOK.Size = new Size(75, 23);
            this._btOK.TabIndex = 1;
            this._btOK.Text = "OK";
            this._btOK.UseVisualStyleBackColor = true;
            this._btOK.Click += new EventHandler(this.BtOK_Click);
            // 
            // _btCancel
            // 
            this._btCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._btCancel.DialogResult = DialogResult.Cancel;
            this._btCancel.Location = new Point(233, 218);
            this._btCancel.Name = "_btCancel";
            this._btCancel.Size = new Size(75, 23);
            this._btCancel.TabIndex = 2;
            this._btCancel.Text = "Cancel";
            this._btCancel.UseVisualStyleBackColor = true;
            // 
            // HostsForm
            // 
            this.AcceptButton = this._btOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._btCancel;
            this.ClientSize = new Size(320, 253);
            this.Controls.Add(this._btCancel);
            this.Controls.Add(this._btOK);
            this.Controls.Add(this._clbHosts);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HostsForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Edit Hosts";
            this.ResumeLayout(false);
        }

        #endregion

        public HostsForm(DucClientInfo ducClientInfo)
        {
            InitializeComponent();
            this._ducClientInfo = ducClientInfo;
            try
            {
                foreach (DucGroup group in ducClientInfo.Groups)
                {
                    // The second argument of Items.Add sets the starting check from group.Update.
                    // The group object passed in as the item's Tag is the one BtOK_Click writes
                    // back to.
                    _clbHosts.Items.Add(new ComboboxItemContainer("Group: " + group.Name, group), group.Update);
                }
                foreach (DucHost host in ducClientInfo.Hosts)
                {
                    _clbHosts.Items.Add(new ComboboxItemContainer(host.FullName, host), host.Update);
                }
            }
            catch (Exception ex)
            {
                // An exception part way through leaves only the items added so far, and the dialog
                // still opens with them.
                Logging.Add(ex);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            this.Icon = Properties.Resources.ico_duc30;
            base.OnLoad(e);
        }

        private void BtOK_Click(object sender, EventArgs e)
        {
            try
            {
                for (int i = 0; i < _clbHosts.Items.Count; i++)
                {
                    // The cast holds because the constructor adds nothing but
                    // ComboboxItemContainer items.
                    object tag = ((ComboboxItemContainer)_clbHosts.Items[i]).Tag;
                    bool update = _clbHosts.GetItemChecked(i);
                    // Any Tag that is not a DucGroup is cast to DucHost.
                    if (tag is DucGroup)
                        ((DucGroup)tag).Update = update;
                    else
                        ((DucHost)tag).Update = update;
                }
                // Read only after every flag has been set, so the saved selection includes this
                // dialog's checks.
                DucSettings.UpdateList = _ducClientInfo.HostsUpdateString;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            // Reached even after a logged exception, so the caller sees OK even when the checks
            // were only partly applied or not saved.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
