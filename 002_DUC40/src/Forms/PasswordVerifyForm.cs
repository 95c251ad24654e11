/*
 * Takes a typed password, hashes its UTF-8 bytes with SHA-1 and compares the hex result with
 * DucSettings.SecuredHash. A mismatch keeps the dialog open, shows the red error label and selects
 * the text for retyping. Cancel closes through its DialogResult and the CancelButton setting,
 * without any check.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ducapi;
using ducapi.Settings;

namespace DUC40.Forms
{
    /// <summary>
    /// Asks for the account's password. OK closes with DialogResult.OK only when the password's
    /// SHA-1, in lowercase hex, equals DucSettings.SecuredHash.
    /// </summary>
    public class PasswordVerifyForm : System.Windows.Forms.Form
    {
        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private Label _lblPassword;
        private TextBox _txtPassword;
        /// <summary>
        /// Hidden at start and shown after the first wrong attempt; nothing hides it again.
        /// </summary>
        private Label _lblError;
        private Button _btOK;
        private Button _btCancel;

        private void InitializeComponent()
        {
            this._lblPassword = new System.Windows.Forms.Label();
            this._txtPassword = new System.Windows.Forms.TextBox();
            this._lblError = new System.Windows.Forms.Label();
            this._btOK = new System.Windows.Forms.Button();
            this._btCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _lblPassword
            // 
            this._lblPassword.AutoSize = true;
            this._lblPassword.Location = new Point(12, 15);
            this._lblPassword.Name = "_lblPassword";
            this._lblPassword.Size = new Size(180, 13);
            this._lblPassword.TabIndex = 0;
            this._lblPassword.Text = "Enter the account's password:";
            // 
            // _txtPassword
            // 
            this._txtPassword.Location = new Point(12, 34);
            this._txtPassword.Name = "_txtPassword";
            this._txtPassword.Size = new Size(246, 21);
            this._txtPassword.TabIndex = 1;
            this._txtPassword.UseSystemPasswordChar = true;
            // 
            // _lblError
            // 
            this._lblError.AutoSize = true;
            this._lblError.ForeColor = Color.Red;
            this._lblError.Location = new Point(12, 62);
            this._lblError.Name = "_lblError";
            this._lblError.Size = new Size(120, 13);
            this._lblError.TabIndex = 4;
            this._lblError.Text = "The password is incorrect.";
            this._lblError.Visible = false;
            // 
            // _btOK
            // 
            this._btOK.Location = new Point(102, 84);
            this._btOK.Name = "_btOK";
            this._btOK.Size = new Size(75, 23);
            this._btOK.TabIndex = 2;
            this._btOK.Text = "OK";
            this._btOK.UseVisualStyleBackColor = true;
            this._btOK.Click += new EventHandler(this.BtOK_Click);
            // 
            // _btCancel
            // 
            this._btCancel.DialogResult = DialogResult.Cancel;
            this._btCancel.Location = new Point(183, 84);
            this._btCancel.Name = "_btCancel";
            this._btCancel.Size = new Size(75, 23);
            this._btCancel.TabIndex = 3;
            this._btCancel.Text = "Cancel";
            this._btCancel.UseVisualStyleBackColor = true;
            // 
            // PasswordVerifyForm
            // 
            this.AcceptButton = this._btOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this._btCancel;
            this.ClientSize = new Size(270, 119);
            this.Controls.Add(this._btCancel);
            this.Controls.Add(this._btOK);
            this.Controls.Add(this._lblError);
            this.Controls.Add(this._txtPassword);
            this.Controls.Add(this._lblPassword);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordVerifyForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Verify Password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        public PasswordVerifyForm()
        {
            InitializeComponent();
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
                using (SHA1 sha1 = SHA1.Create())
                {
                    byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(_txtPassword.Text));
                    // BitConverter gives "A9-99-..." for a digest starting 0xA9 0x99; removing the
                    // dashes and lowercasing turns that into "a999...", 40 digits in all.
                    string hex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    // Ordinal and case-sensitive, so only a lowercase stored hash can match. A
                    // null SecuredHash never matches, and the error label is shown.
                    if (string.Equals(hex, DucSettings.SecuredHash, StringComparison.Ordinal))
                    {
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                        // Returning here skips the error label below.
                        return;
                    }
                }
                _lblError.Visible = true;
                _txtPassword.SelectAll();
            }
            catch (Exception ex)
            {
                // A failure leaves the dialog open and the error label unchanged.
                Logging.Add(ex);
            }
        }
    }
}
