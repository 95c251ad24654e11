/*
 * Shows a sign-in dialog that collects a user name and password, registers the client
 * asynchronously, and saves the returned identity to settings on success. Three flags
 * (_errorOccured, _loggingIn, _loginRequired) plus the two text boxes drive every enabled and
 * visible state through UpdateControls, which each state change calls. OK sets the in-progress
 * flag and starts RegisterAsync, and RegisterCallback moves back to the UI thread, clears that
 * flag, then either closes with DialogResult.OK or shows an error. Closing asks for confirmation
 * only while sign-in is still required, and link clicks in the instruction pane open externally
 * instead of inside the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ducapi;
using ducapi.Settings;

namespace DUC40.Forms
{
    public class LoginForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private Panel pnTop;
        private Panel pnImage;
        private Label lbEmail;
        private Label lbPass;
        private TextBox tbEmail;
        private TextBox tbPass;
        private Button btOK;
        private Button btCancel;
        private Label lbError2;
        private Label lbError1;
        private CircleProgressAnimControl circleProgressAnimControl1;
        private System.Windows.Forms.WebBrowser wbInstructions;
        private Label lbLoginStatus;

        /// <summary>
        /// Set when a registration attempt fails and cleared when the next attempt starts; the
        /// error labels show only while this is true and no attempt is running.
        /// </summary>
        private bool _errorOccured;
        /// <summary>
        /// True from the OK click until RegisterCallback runs, or until RegisterAsync throws; while
        /// true both buttons are disabled and the progress spinner and status text are shown.
        /// </summary>
        private bool _loggingIn;
        /// <summary>
        /// While true, closing the form asks the user to confirm; a successful registration clears
        /// it so its own Close goes through without a prompt.
        /// </summary>
        private bool _loginRequired;        
       
        private DucClientInfo _clientInfo;

        /// <summary>
        /// Drops the client info reference after the designer components are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            ClientInfo = null;
            base.Dispose(disposing);
        }
        private TextBox textBox1;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.pnTop = new System.Windows.Forms.Panel();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.lbLoginStatus = new System.Windows.Forms.Label();
            this.circleProgressAnimControl1 = new CircleProgressAnimControl();
            this.wbInstructions = new System.Windows.Forms.WebBrowser();
            this.pnImage = new System.Windows.Forms.Panel();
            this.lbError2 = new System.Windows.Forms.Label();
            this.lbError1 = new System.Windows.Forms.Label();
            this.lbEmail = new System.Windows.Forms.Label();
            this.lbPass = new System.Windows.Forms.Label();
            this.tbEmail = new System.Windows.Forms.TextBox();
            this.tbPass = new System.Windows.Forms.TextBox();
            this.btOK = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.pnTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnTop
            // 
            this.pnTop.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnTop.BackColor = Color.White;
            this.pnTop.BorderStyle = BorderStyle.FixedSingle;
            this.pnTop.Controls.Add(this.textBox1);
            this.pnTop.Controls.Add(this.lbLoginStatus);
            this.pnTop.Controls.Add(this.circleProgressAnimControl1);
            this.pnTop.Controls.Add(this.wbInstructions);
            this.pnTop.Controls.Add(this.pnImage);
            this.pnTop.Controls.Add(this.lbError2);
            this.pnTop.Controls.Add(this.lbError1);
            this.pnTop.Location = new Point(0, 0);
            this.pnTop.Name = "pnTop";
            this.pnTop.Size = new Size(348, 147);
            this.pnTop.TabIndex = 4;
            // 
            // textBox1
            // 
            this.textBox1.Location = new Point(135, 23);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(207, 88);
            this.textBox1.TabIndex = 6;
            this.textBox1.Text = "Please enter your e-mail address and password below. Don't have an account? No problem, click here to sign-up for free! Forgot your password? Even better, click here to have it e-mailed to you!";
            this.textBox1.Visible = false;
            // 
            // lbLoginStatus
            // 
            this.lbLoginStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.lbLoginStatus.AutoSize = true;
            this.lbLoginStatus.Location = new Point(168, 119);
            this.lbLoginStatus.Name = "lbLoginStatus";
            this.lbLoginStatus.Size = new Size(97, 13);
            this.lbLoginStatus.TabIndex = 5;
            this.lbLoginStatus.Text = "Authorizing DUC...";
            this.lbLoginStatus.Visible = false;
            // 
            // circleProgressAnimControl1
            // 
            this.circleProgressAnimControl1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.circleProgressAnimControl1.Enabled = false;
            this.circleProgressAnimControl1.Location = new Point(135, 110);
            this.circleProgressAnimControl1.Name = "circleProgressAnimControl1";
            this.circleProgressAnimControl1.Size = new Size(32, 32);
            this.circleProgressAnimControl1.TabIndex = 4;
            this.circleProgressAnimControl1.Text = "circleProgressAnimControl1";
            // 
            // wbInstructions
            // 
            this.wbInstructions.AllowWebBrowserDrop = false;
            this.wbInstructions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.wbInstructions.IsWebBrowserContextMenuEnabled = false;
            this.wbInstructions.Location = new Point(128, 4);
            this.wbInstructions.MinimumSize = new Size(20, 20);
            this.wbInstructions.Name = "wbInstructions";
            this.wbInstructions.ScriptErrorsSuppressed = true;
            this.wbInstructions.ScrollBarsEnabled = false;
            this.wbInstructions.Size = new Size(214, 107);
            this.wbInstructions.TabIndex = 0;
            this.wbInstructions.TabStop = false;
            this.wbInstructions.WebBrowserShortcutsEnabled = false;
            // 
            // pnImage
            // 
            this.pnImage.BackgroundImage = Properties.Resources.LoginLogo;
            this.pnImage.BackgroundImageLayout = ImageLayout.None;
            this.pnImage.Location = new Point(0, 7);
            this.pnImage.Name = "pnImage";
            this.pnImage.Size = new Size(121, 122);
            this.pnImage.TabIndex = 0;
            // 
            // lbError2
            // 
            this.lbError2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.lbError2.AutoSize = true;
            this.lbError2.Location = new Point(132, 129);
            this.lbError2.Name = "lbError2";
            this.lbError2.Size = new Size(193, 13);
            this.lbError2.TabIndex = 2;
            this.lbError2.Text = "Please verify username and password.";
            // 
            // lbError1
            // 
            this.lbError1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.lbError1.AutoSize = true;
            this.lbError1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.lbError1.ForeColor = Color.Red;
            this.lbError1.Location = new Point(132, 114);
            this.lbError1.Name = "lbError1";
            this.lbError1.Size = new Size(106, 13);
            this.lbError1.TabIndex = 3;
            this.lbError1.Text = "An error occured.";
            // 
            // lbEmail
            // 
            this.lbEmail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lbEmail.Location = new Point(8, 156);
            this.lbEmail.Name = "lbEmail";
            this.lbEmail.Size = new Size(114, 17);
            this.lbEmail.TabIndex = 5;
            this.lbEmail.Text = "E-mail/Username";
            this.lbEmail.TextAlign = ContentAlignment.TopRight;
            // 
            // lbPass
            // 
            this.lbPass.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lbPass.Location = new Point(6, 182);
            this.lbPass.Name = "lbPass";
            this.lbPass.Size = new Size(116, 17);
            this.lbPass.TabIndex = 6;
            this.lbPass.Text = "Password";
            this.lbPass.TextAlign = ContentAlignment.TopRight;
            // 
            // tbEmail
            // 
            this.tbEmail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.tbEmail.Location = new Point(128, 153);
            this.tbEmail.Name = "tbEmail";
            this.tbEmail.Size = new Size(189, 21);
            this.tbEmail.TabIndex = 0;
            this.tbEmail.TextChanged += new EventHandler(this.tbEmail_TextChanged);
            // 
            // tbPass
            // 
            this.tbPass.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.tbPass.Location = new Point(128, 179);
            this.tbPass.Name = "tbPass";
            this.tbPass.Size = new Size(189, 21);
            this.tbPass.TabIndex = 1;
            this.tbPass.UseSystemPasswordChar = true;
            this.tbPass.TextChanged += new EventHandler(this.tbPass_TextChanged);
            // 
            // btOK
            // 
            this.btOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btOK.Enabled = false;
            this.btOK.Location = new Point(128, 205);
            this.btOK.Name = "btOK";
            this.btOK.Size = new Size(75, 23);
            this.btOK.TabIndex = 2;
            this.btOK.Text = "OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new EventHandler(this.btOK_Click);
            // 
            // btCancel
            // 
            this.btCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btCancel.DialogResult = DialogResult.Cancel;
            this.btCancel.Location = new Point(209, 205);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new Size(75, 23);
            this.btCancel.TabIndex = 3;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Click += new EventHandler(this.btCancel_Click);
            // 
            // LoginForm
            // 
            this.AcceptButton = this.btOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.CancelButton = this.btCancel;
            this.ClientSize = new Size(348, 240);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.tbPass);
            this.Controls.Add(this.tbEmail);
            this.Controls.Add(this.lbPass);
            this.Controls.Add(this.lbEmail);
            this.Controls.Add(this.pnTop);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "FenvaVo DUC";
            this.Load += new EventHandler(this.LoginForm_Load);
            this.pnTop.ResumeLayout(false);
            this.pnTop.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Do not Use.
        /// </summary>
        private LoginForm()
        {
        }

        /// <summary>
        /// The arguments are stored before InitializeComponent, and UpdateControls runs after it so
        /// the controls exist; with empty text boxes OK starts disabled and the error labels start
        /// hidden.
        /// </summary>
        public LoginForm(DucClientInfo clientInfo, bool loginRequired)
        {
            this._clientInfo = clientInfo;
            this._loginRequired = loginRequired;

            InitializeComponent();
            UpdateControls();
        }       

        /// <summary>
        /// The setter assigns only when the reference differs, which leaves the same value as a
        /// plain assignment.
        /// </summary>
        public DucClientInfo ClientInfo
        {
            get
            {
                return _clientInfo;
            }
            set
            {
                if (!object.ReferenceEquals(_clientInfo, value))
                {
                    _clientInfo = value;
                }
            }
        }

        /// <summary>
        /// Recomputes all control states from the flags and text boxes; for example, email "a" with
        /// an empty password leaves OK disabled, and both filled with no attempt running enables
        /// it.
        /// </summary>
        private void UpdateControls()
        {
            //Login button
            this.btOK.Enabled = (!string.IsNullOrEmpty(tbEmail.Text) &&
                !string.IsNullOrEmpty(tbPass.Text) && !_loggingIn);

            this.btCancel.Enabled = !_loggingIn;

            //Error messages
            lbError1.Visible = (_errorOccured && !_loggingIn);
            lbError2.Visible = (_errorOccured && !_loggingIn);

            //Progress animation
            circleProgressAnimControl1.Visible = _loggingIn;
            circleProgressAnimControl1.Enabled = _loggingIn;

            //Progress text.
            lbLoginStatus.Visible = _loggingIn;
            lbLoginStatus.Text = "Authorizing DUC...";
        }

        protected override void OnLoad(EventArgs e)
        {
            this.Icon = Properties.Resources.ico_duc30;

            base.OnLoad(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                //We need to hide this form first. However, if we just call Form.Hide(),
                //the actual form will remain in the Alt-Tab and taskbar area (should
                //we have decided to show the form on the taskbar).
                this.Visible = false;
                // Lets the hide be processed before the modal confirmation box appears.
                Application.DoEvents();

                // If sign-in is not required the close always proceeds; otherwise the Yes/No box
                // defaults to No, and No makes the form visible again and cancels the close.
                if (!_loginRequired || MessageBox.Show(this, 
                    "It is required that you fill out the previous entries to continue. " +
                    "Are you sure you wish to cancel?", "FENVAVO DUC",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    e.Cancel = false; 
                }
                else
                {
                    this.Visible = true;
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and the close continues with e.Cancel as it was.
                Logging.Add(ex);
            }

            // Raises the Closing event after the decision, so handlers see the final Cancel value.
            base.OnClosing(e);
        }

        private void LoginForm_Load(object sender, EventArgs e)
        {
            // Builds the instruction HTML with two links whose targets come from DucToolLinks, and
            // styles it so the text cannot be selected.
            this.wbInstructions.DocumentText = 
                "<html><style type=\"text/css\"><!--" +
                "A:link " +
                "{text-decoration: none; color:#0000FF;}" +
                "A:visited " +
                "{text-decoration: none; color:#0000FF;}" +
                "A:active " +
                "{text-decoration: none; color:#0000FF;}" +
                "A:hover " +
                "{text-decoration: underline; color:#0000FF;}" +
                ".normal {cursor:default;font-size:8.25pt;font-family:'Tahoma';}" +
                "--></style><body bgcolor=\"#FFFFFF\"; " +
                "margin: 0px 0px 0px 0px; padding: 0px 0px 0px 0px;>" +
                "<div class=\"normal\" style='-moz-user-select: none;" +
                "-webkit-user-select: none;' " +
                "onselectstart='return false;'>" +
                "Please enter your e-mail address and password below. " +
                "Don\'t have an account? No problem, " +
                @"<a href=""" + DucToolLinks.QueryLink("newuser").Link + @""">click here</a>" +
                " to sign-up for free! " +
                "Forgot your password? Even better, " +
                @"<a href=""" + DucToolLinks.QueryLink("forgotuser").Link + @""">click here</a>" +
                " to have it e-mailed to you!</div></body></html>";

                // From here on, navigations inside the pane pass through
                // wbInstructions_Navigating.
                this.wbInstructions.Navigating += 
                    new WebBrowserNavigatingEventHandler
                    (this.wbInstructions_Navigating);
        }

            private void wbInstructions_Navigating(object sender, 
                WebBrowserNavigatingEventArgs e)
        {
            // Cancels in-pane navigation and hands the URL to ProcessStart.OpenWebsite instead.
            e.Cancel = true;
            wbInstructions.Stop();

            ProcessStart.OpenWebsite(e.Url.AbsoluteUri);
        }

        private void tbEmail_TextChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        private void tbPass_TextChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// Clears the old error and marks the attempt running before the async call, so OK and
        /// Cancel are disabled and cannot be clicked again while it runs.
        /// </summary>
        private void btOK_Click(object sender, EventArgs e)
        {
            try
            {
                _errorOccured = false;
                _loggingIn = true;
                UpdateControls();         

                // RegisterCallback is passed as the completion delegate; it may be called on
                // another thread, which it handles itself.
                _clientInfo.RegisterAsync(tbEmail.Text, tbPass.Text,
                    DucSettings.DetectIpRemotely,
                    DucSettings.UseAlternativeRemoteIPDetect, 
                    new RegisterCallbackDelegate(RegisterCallback));
            }
            catch (Exception ex)
            {
                // Only a synchronous throw lands here; the attempt is ended without setting
                // _errorOccured, so no error label appears.
                Logging.Add(ex);
                _loggingIn = false;
                UpdateControls();
            }
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void RegisterCallback(RegisterResult result)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks until the UI-thread call finishes; returning afterwards keeps this
                // worker-thread call from touching controls.
                this.Invoke(new RegisterCallbackDelegate(RegisterCallback), 
                    new object[] { result });
                return;
            }

            // Cleared before either branch, so success and failure both leave the form idle.
            _loggingIn = false;

            try
            {
                if (result == RegisterResult.Success)
                {
                    // Stores the user name and the client's id and key, and resets the stored hash
                    // and the last alert and notice values.
                    DucSettings.UserName = tbEmail.Text;
                    DucSettings.CID = _clientInfo.ClientId;
                    DucSettings.CKey = _clientInfo.Key;

                    DucSettings.SecuredHash = string.Empty;
                    DucSettings.LastAlert = 0;
                    DucSettings.LastNotice = 0;

                    // Cleared before Close so OnClosing skips the cancel confirmation.
                    this._loginRequired = false;
                    this.DialogResult = DialogResult.OK;

                    this.Close();
                }
                else
                {
                    // Marks failure, picks the second label's message from the result, and
                    // UpdateControls then shows both labels.
                    _errorOccured = true;

                    switch (result)
                    {
                        case RegisterResult.Banned:
                            this.lbError2.Text = "This account has been disabled.";        
                            break;

                        case RegisterResult.TimedOut:
                            this.lbError2.Text = "Request timed out.";     
                            break;

                        case RegisterResult.InvalidUserNameOrPassword:
                        // Any result not listed here, including InvalidUserNameOrPassword, is reported as bad
                        // credentials.
                        default:
                            this.lbError2.Text = "Invalid Username/Password.";
                            break;
                    }

                    UpdateControls();
                }
            }
            catch (Exception ex)
            {
                // A failure while saving settings or updating labels is only logged.
                Logging.Add(ex);
            }
        }
    }
}
