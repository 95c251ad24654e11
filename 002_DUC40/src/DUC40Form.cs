/*
 * Main window of a client that sends this machine's IP address to the hosts and groups selected
 * for updating, showing registration, host selection and an update countdown, and living in the
 * system tray while hidden. A WinForms timer calls UpdateControls every second, or every thirty
 * seconds while hidden. UpdateControls redraws the status rows and calls BeginDucUpdate when the
 * countdown built from _lastUpdate and the configured interval runs out. All slow work goes
 * through one DucClientInfo instance, whose callbacks (settings reload, update results, notices,
 * registration, IP change) are sent back to the UI thread with Invoke before they touch controls.
 * Hosts must load successfully once before any update runs; until then BeginDucUpdate reloads them
 * instead. A close by the user hides the window to the tray unless ShutdownApplication has set
 * _allowClose first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using DUC40.Forms;
using ducapi;
using DUC40.Properties;
using ducapi.Settings;

namespace DUC40
{
    public class DUC40Form : Form
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Container that owns the tray icon, its context menu, the tooltip and the timer, so
        /// Dispose releases them together with the form.
        /// </summary>
        private IContainer components;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip cmsNotify;
        private ToolStripMenuItem showToolStripMenuItem;
        private ToolStripMenuItem copyIPAdressToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem exitToolStripMenuItem;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem preferencesToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem hideToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem exitToolStripMenuItem1;
        private ToolStripMenuItem editToolStripMenuItem;
        private ToolStripMenuItem copyIPAddressToolStripMenuItem;
        private ToolStripMenuItem copyClientIDToolStripMenuItem;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem logsToolStripMenuItem;
        private ToolStripMenuItem graphicalClientLogToolStripMenuItem;
        private ToolStripMenuItem backgroundServiceLogToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator5;
        private StatusStrip statusStrip1;
        /// <summary>
        /// Left status-strip label for timestamped messages from the callbacks, red for errors and
        /// black otherwise.
        /// </summary>
        private ToolStripStatusLabel tslStatus;
        private Panel pnLogo;
        private GroupBox gbStatus;
        /// <summary>
        /// The three state icons track, from top to bottom, registration (1), whether any host or
        /// group is selected (2) and the result of the last update (3), as set in UpdateControls
        /// and UpdateCallback.
        /// </summary>
        private VisualStateControl visualStateControl1;
        private VisualStateControl visualStateControl3;
        private VisualStateControl visualStateControl2;
        private Label lbRefreshStatus;
        private Label lbHostsStatus;
        private Label lbEditStatus;
        private Button btEdit;
        private Button btSelectHosts;
        private Button btRefreshNow;
        private PictureBox _pbEditStatus;
        private PictureBox _pbRefreshStatus;
        private PictureBox _pbHostStatus;
        /// <summary>
        /// Owner-drawn tooltip: ToolTip_Popup sizes it and ToolTip_Draw renders the tag markup that
        /// the help icons pass to Show.
        /// </summary>
        private ToolTip _toolTip;
        /// <summary>
        /// Drives the countdown. It is started in OnLoad and stopped by HandleFatalError, and its
        /// interval switches between 1 s while shown and 30 s while hidden.
        /// </summary>
        private System.Windows.Forms.Timer tmRefreshUpdate;
        private ToolStripMenuItem flushLocalDNSToolStripMenuItem;
        private ToolStripMenuItem manageHostsToolStripMenuItem;
        private ToolStripStatusLabel toolStripStatusLabel1;
        /// <summary>
        /// Starts disabled as "0 Notices"; RefreshNoticesCallback fills its drop-down and enables
        /// it once notices exist.
        /// </summary>
        private ToolStripSplitButton tsbNotices;

        /// <summary>
        /// Besides releasing the designer components, detaches the two handlers that OnLoad
        /// attached, so the client's events stop referring to and calling into a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (_ducClientInfo != null)
            {
                _ducClientInfo.OnClientRegistered -= _ducClientInfo_OnClientRegistered;
                _ducClientInfo.OnIPAddressUpdated -= DucClientInfo_IPAddressUpdated;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built controls and event wiring. The window title set here is replaced in the
        /// constructor, and the timer is configured here but not started until OnLoad.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DUC40Form));
            notifyIcon1 = new NotifyIcon(components);
            cmsNotify = new ContextMenuStrip(components);
            showToolStripMenuItem = new ToolStripMenuItem();
            copyIPAdressToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            exitToolStripMenuItem = new ToolStripMenuItem();
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            preferencesToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            hideToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            exitToolStripMenuItem1 = new ToolStripMenuItem();
            editToolStripMenuItem = new ToolStripMenuItem();
            copyIPAddressToolStripMenuItem = new ToolStripMenuItem();
            copyClientIDToolStripMenuItem = new ToolStripMenuItem();
            toolsToolStripMenuItem = new ToolStripMenuItem();
            flushLocalDNSToolStripMenuItem = new ToolStripMenuItem();
            manageHostsToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            logsToolStripMenuItem = new ToolStripMenuItem();
            graphicalClientLogToolStripMenuItem = new ToolStripMenuItem();
            backgroundServiceLogToolStripMenuItem = new ToolStripMenuItem();
            helpToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            statusStrip1 = new StatusStrip();
            tslStatus = new ToolStripStatusLabel();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            tsbNotices = new ToolStripSplitButton();
            gbStatus = new GroupBox();
            lbRefreshStatus = new Label();
            lbHostsStatus = new Label();
            lbEditStatus = new Label();
            btEdit = new Button();
            btSelectHosts = new Button();
            btRefreshNow = new Button();
            visualStateControl3 = new VisualStateControl();
            visualStateControl2 = new VisualStateControl();
            visualStateControl1 = new VisualStateControl();
            _pbRefreshStatus = new PictureBox();
            _pbHostStatus = new PictureBox();
            _pbEditStatus = new PictureBox();
            pnLogo = new Panel();
            _toolTip = new ToolTip(components);
            tmRefreshUpdate = new System.Windows.Forms.Timer(components);
            cmsNotify.SuspendLayout();
            menuStrip1.SuspendLayout();
            statusStrip1.SuspendLayout();
            gbStatus.SuspendLayout();
            ((ISupportInitialize)_pbRefreshStatus).BeginInit();
            ((ISupportInitialize)_pbHostStatus).BeginInit();
            ((ISupportInitialize)_pbEditStatus).BeginInit();
            SuspendLayout();
            // 
            // notifyIcon1
            // 
            notifyIcon1.ContextMenuStrip = cmsNotify;
            notifyIcon1.Visible = true;
            notifyIcon1.DoubleClick += NotifyIcon1_DoubleClick;
            // 
            // cmsNotify
            // 
            cmsNotify.Items.AddRange(new ToolStripItem[] { showToolStripMenuItem, copyIPAdressToolStripMenuItem, toolStripSeparator1, exitToolStripMenuItem });
            cmsNotify.Name = "cmsNotify";
            cmsNotify.Size = new Size(161, 76);
            // 
            // showToolStripMenuItem
            // 
            showToolStripMenuItem.Name = "showToolStripMenuItem";
            showToolStripMenuItem.Size = new Size(160, 22);
            showToolStripMenuItem.Text = "Show";
            showToolStripMenuItem.Click += ShowToolStripMenuItem_Click;
            // 
            // copyIPAdressToolStripMenuItem
            // 
            copyIPAdressToolStripMenuItem.Name = "copyIPAdressToolStripMenuItem";
            copyIPAdressToolStripMenuItem.Size = new Size(160, 22);
            copyIPAdressToolStripMenuItem.Text = "Copy IP Address";
            copyIPAdressToolStripMenuItem.Click += CopyIPAdressToolStripMenuItem_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(157, 6);
            // 
            // exitToolStripMenuItem
            // 
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new Size(160, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += ExitToolStripMenuItem_Click;
            // 
            // menuStrip1
            // 
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, editToolStripMenuItem, toolsToolStripMenuItem, helpToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(457, 24);
            menuStrip1.TabIndex = 1;
            menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { preferencesToolStripMenuItem, toolStripSeparator2, hideToolStripMenuItem, toolStripSeparator3, exitToolStripMenuItem1 });
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(37, 20);
            fileToolStripMenuItem.Text = "&File";
            // 
            // preferencesToolStripMenuItem
            // 
            preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
            preferencesToolStripMenuItem.Size = new Size(135, 22);
            preferencesToolStripMenuItem.Text = "Preferences";
            preferencesToolStripMenuItem.Click += PreferencesToolStripMenuItem_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(132, 6);
            // 
            // hideToolStripMenuItem
            // 
            hideToolStripMenuItem.Name = "hideToolStripMenuItem";
            hideToolStripMenuItem.Size = new Size(135, 22);
            hideToolStripMenuItem.Text = "Hide";
            hideToolStripMenuItem.Click += HideToolStripMenuItem_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(132, 6);
            // 
            // exitToolStripMenuItem1
            // 
            exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
            exitToolStripMenuItem1.Size = new Size(135, 22);
            exitToolStripMenuItem1.Text = "Exit";
            exitToolStripMenuItem1.Click += ExitToolStripMenuItem1_Click;
            // 
            // editToolStripMenuItem
            // 
            editToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { copyIPAddressToolStripMenuItem, copyClientIDToolStripMenuItem });
            editToolStripMenuItem.Name = "editToolStripMenuItem";
            editToolStripMenuItem.Size = new Size(39, 20);
            editToolStripMenuItem.Text = "&Edit";
            // 
            // copyIPAddressToolStripMenuItem
            // 
            copyIPAddressToolStripMenuItem.Name = "copyIPAddressToolStripMenuItem";
            copyIPAddressToolStripMenuItem.Size = new Size(160, 22);
            copyIPAddressToolStripMenuItem.Text = "Copy IP Address";
            copyIPAddressToolStripMenuItem.Click += CopyIPAddressToolStripMenuItem_Click;
            // 
            // copyClientIDToolStripMenuItem
            // 
            copyClientIDToolStripMenuItem.Name = "copyClientIDToolStripMenuItem";
            copyClientIDToolStripMenuItem.Size = new Size(160, 22);
            copyClientIDToolStripMenuItem.Text = "Copy Client ID";
            copyClientIDToolStripMenuItem.Click += CopyClientIDToolStripMenuItem_Click;
            // 
            // toolsToolStripMenuItem
            // 
            toolsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { manageHostsToolStripMenuItem, flushLocalDNSToolStripMenuItem, toolStripSeparator4, logsToolStripMenuItem });
            toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            toolsToolStripMenuItem.Size = new Size(48, 20);
            toolsToolStripMenuItem.Text = "&Tools";
            // 
            // manageHostsToolStripMenuItem
            // 
            manageHostsToolStripMenuItem.Name = "manageHostsToolStripMenuItem";
            manageHostsToolStripMenuItem.Size = new Size(159, 22);
            manageHostsToolStripMenuItem.Text = "Manage Hosts";
            manageHostsToolStripMenuItem.Click += ManageHostsToolStripMenuItem_Click;
            // 
            // flushLocalDNSToolStripMenuItem
            // 
            flushLocalDNSToolStripMenuItem.Name = "flushLocalDNSToolStripMenuItem";
            flushLocalDNSToolStripMenuItem.Size = new Size(159, 22);
            flushLocalDNSToolStripMenuItem.Text = "Flush Local DNS";
            flushLocalDNSToolStripMenuItem.Click += flushLocalDNSToolStripMenuItem_Click;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(156, 6);
            // 
            // logsToolStripMenuItem
            // 
            logsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { graphicalClientLogToolStripMenuItem, backgroundServiceLogToolStripMenuItem });
            logsToolStripMenuItem.Name = "logsToolStripMenuItem";
            logsToolStripMenuItem.Size = new Size(159, 22);
            logsToolStripMenuItem.Text = "Logs";
            // 
            // graphicalClientLogToolStripMenuItem
            // 
            graphicalClientLogToolStripMenuItem.Name = "graphicalClientLogToolStripMenuItem";
            graphicalClientLogToolStripMenuItem.Size = new Size(201, 22);
            graphicalClientLogToolStripMenuItem.Text = "Graphical Client Log";
            graphicalClientLogToolStripMenuItem.Click += GraphicalClientLogToolStripMenuItem_Click;
            // 
            // backgroundServiceLogToolStripMenuItem
            // 
            backgroundServiceLogToolStripMenuItem.Name = "backgroundServiceLogToolStripMenuItem";
            backgroundServiceLogToolStripMenuItem.Size = new Size(201, 22);
            backgroundServiceLogToolStripMenuItem.Text = "Background Service Log";
            backgroundServiceLogToolStripMenuItem.Click += BackgroundServiceLogToolStripMenuItem_Click;
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { toolStripSeparator5 });
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new Size(44, 20);
            helpToolStripMenuItem.Text = "&Help";
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(149, 6);
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { tslStatus, toolStripStatusLabel1, tsbNotices });
            statusStrip1.Location = new Point(0, 180);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(457, 22);
            statusStrip1.SizingGrip = false;
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // tslStatus
            // 
            tslStatus.BackColor = SystemColors.Control;
            tslStatus.Name = "tslStatus";
            tslStatus.Size = new Size(0, 17);
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.BackColor = SystemColors.Control;
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new Size(370, 17);
            toolStripStatusLabel1.Spring = true;
            // 
            // tsbNotices
            // 
            tsbNotices.Alignment = ToolStripItemAlignment.Right;
            tsbNotices.DisplayStyle = ToolStripItemDisplayStyle.Text;
            tsbNotices.Enabled = false;
            tsbNotices.Image = (Image)resources.GetObject("tsbNotices.Image");
            tsbNotices.ImageTransparentColor = Color.Magenta;
            tsbNotices.Name = "tsbNotices";
            tsbNotices.Size = new Size(72, 20);
            tsbNotices.Text = "0 Notices";
            // 
            // gbStatus
            // 
            gbStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gbStatus.Controls.Add(lbRefreshStatus);
            gbStatus.Controls.Add(lbHostsStatus);
            gbStatus.Controls.Add(lbEditStatus);
            gbStatus.Controls.Add(btEdit);
            gbStatus.Controls.Add(btSelectHosts);
            gbStatus.Controls.Add(btRefreshNow);
            gbStatus.Controls.Add(visualStateControl3);
            gbStatus.Controls.Add(visualStateControl2);
            gbStatus.Controls.Add(visualStateControl1);
            gbStatus.Controls.Add(_pbRefreshStatus);
            gbStatus.Controls.Add(_pbHostStatus);
            gbStatus.Controls.Add(_pbEditStatus);
            gbStatus.Location = new Point(127, 27);
            gbStatus.Name = "gbStatus";
            gbStatus.Size = new Size(327, 145);
            gbStatus.TabIndex = 4;
            gbStatus.TabStop = false;
            gbStatus.Text = "Status";
            // 
            // lbRefreshStatus
            // 
            lbRefreshStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbRefreshStatus.Location = new Point(36, 101);
            lbRefreshStatus.Name = "lbRefreshStatus";
            lbRefreshStatus.Size = new Size(180, 40);
            lbRefreshStatus.TabIndex = 9;
            lbRefreshStatus.Text = "label1";
            lbRefreshStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lbHostsStatus
            // 
            lbHostsStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbHostsStatus.Location = new Point(36, 58);
            lbHostsStatus.Name = "lbHostsStatus";
            lbHostsStatus.Size = new Size(180, 40);
            lbHostsStatus.TabIndex = 8;
            lbHostsStatus.Text = "label1";
            lbHostsStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lbEditStatus
            // 
            lbEditStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbEditStatus.AutoEllipsis = true;
            lbEditStatus.Location = new Point(36, 17);
            lbEditStatus.Name = "lbEditStatus";
            lbEditStatus.Size = new Size(180, 40);
            lbEditStatus.TabIndex = 7;
            lbEditStatus.Text = "label1";
            lbEditStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btEdit
            // 
            btEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btEdit.Location = new Point(243, 24);
            btEdit.Margin = new Padding(1, 3, 3, 3);
            btEdit.Name = "btEdit";
            btEdit.Size = new Size(78, 23);
            btEdit.TabIndex = 0;
            btEdit.Text = "Edit";
            btEdit.UseVisualStyleBackColor = true;
            btEdit.Click += btEdit_Click;
            // 
            // btSelectHosts
            // 
            btSelectHosts.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btSelectHosts.Location = new Point(243, 66);
            btSelectHosts.Margin = new Padding(1, 3, 3, 3);
            btSelectHosts.Name = "btSelectHosts";
            btSelectHosts.Size = new Size(78, 23);
            btSelectHosts.TabIndex = 1;
            btSelectHosts.Text = "Edit Hosts";
            btSelectHosts.UseVisualStyleBackColor = true;
            btSelectHosts.Click += btSelectHosts_Click;
            // 
            // btRefreshNow
            // 
            btRefreshNow.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btRefreshNow.Location = new Point(243, 107);
            btRefreshNow.Margin = new Padding(1, 3, 3, 3);
            btRefreshNow.Name = "btRefreshNow";
            btRefreshNow.Size = new Size(78, 23);
            btRefreshNow.TabIndex = 2;
            btRefreshNow.Text = "Refresh Now";
            btRefreshNow.UseVisualStyleBackColor = true;
            btRefreshNow.Click += btRefreshNow_Click;
            // 
            // visualStateControl3
            // 
            visualStateControl3.BackColor = Color.White;
            visualStateControl3.BackgroundImage = (Image)resources.GetObject("visualStateControl3.BackgroundImage");
            visualStateControl3.BackgroundImageLayout = ImageLayout.None;
            visualStateControl3.Location = new Point(6, 107);
            visualStateControl3.Name = "visualStateControl3";
            visualStateControl3.Size = new Size(30, 30);
            visualStateControl3.State = VisualStateEnum.Error;
            visualStateControl3.TabIndex = 2;
            visualStateControl3.TabStop = false;
            visualStateControl3.Text = "visualStateControl3";
            // 
            // visualStateControl2
            // 
            visualStateControl2.BackColor = Color.White;
            visualStateControl2.BackgroundImage = (Image)resources.GetObject("visualStateControl2.BackgroundImage");
            visualStateControl2.BackgroundImageLayout = ImageLayout.None;
            visualStateControl2.Location = new Point(6, 65);
            visualStateControl2.Name = "visualStateControl2";
            visualStateControl2.Size = new Size(30, 30);
            visualStateControl2.State = VisualStateEnum.Error;
            visualStateControl2.TabIndex = 1;
            visualStateControl2.TabStop = false;
            visualStateControl2.Text = "visualStateControl2";
            // 
            // visualStateControl1
            // 
            visualStateControl1.BackColor = Color.White;
            visualStateControl1.BackgroundImage = (Image)resources.GetObject("visualStateControl1.BackgroundImage");
            visualStateControl1.BackgroundImageLayout = ImageLayout.None;
            visualStateControl1.Location = new Point(6, 24);
            visualStateControl1.Name = "visualStateControl1";
            visualStateControl1.Size = new Size(30, 30);
            visualStateControl1.State = VisualStateEnum.Error;
            visualStateControl1.TabIndex = 0;
            visualStateControl1.TabStop = false;
            visualStateControl1.Text = "visualStateControl1";
            // 
            // _pbRefreshStatus
            // 
            _pbRefreshStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pbRefreshStatus.BackgroundImage = Resources.QuestionMark;
            _pbRefreshStatus.BackgroundImageLayout = ImageLayout.Center;
            _pbRefreshStatus.Location = new Point(222, 108);
            _pbRefreshStatus.Margin = new Padding(0);
            _pbRefreshStatus.Name = "_pbRefreshStatus";
            _pbRefreshStatus.Size = new Size(22, 23);
            _pbRefreshStatus.TabIndex = 12;
            _pbRefreshStatus.TabStop = false;
            _pbRefreshStatus.MouseLeave += PbRefreshStatus_MouseLeave;
            _pbRefreshStatus.MouseHover += PbRefreshStatus_MouseHover;
            // 
            // _pbHostStatus
            // 
            _pbHostStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pbHostStatus.BackgroundImage = Resources.QuestionMark;
            _pbHostStatus.BackgroundImageLayout = ImageLayout.Center;
            _pbHostStatus.Location = new Point(222, 66);
            _pbHostStatus.Margin = new Padding(0);
            _pbHostStatus.Name = "_pbHostStatus";
            _pbHostStatus.Size = new Size(22, 23);
            _pbHostStatus.TabIndex = 11;
            _pbHostStatus.TabStop = false;
            _pbHostStatus.MouseLeave += PbHostStatus_MouseLeave;
            _pbHostStatus.MouseHover += PbHostStatus_MouseHover;
            // 
            // _pbEditStatus
            // 
            _pbEditStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pbEditStatus.BackgroundImage = Resources.QuestionMark;
            _pbEditStatus.BackgroundImageLayout = ImageLayout.Center;
            _pbEditStatus.Location = new Point(222, 24);
            _pbEditStatus.Margin = new Padding(0);
            _pbEditStatus.Name = "_pbEditStatus";
            _pbEditStatus.Size = new Size(22, 23);
            _pbEditStatus.TabIndex = 10;
            _pbEditStatus.TabStop = false;
            _pbEditStatus.MouseLeave += PbEditStatus_MouseLeave;
            _pbEditStatus.MouseHover += PbEditStatus_MouseHover;
            // 
            // pnLogo
            // 
            pnLogo.BackgroundImage = Resources.LoginLogo;
            pnLogo.BackgroundImageLayout = ImageLayout.None;
            pnLogo.Cursor = Cursors.Hand;
            pnLogo.Location = new Point(0, 41);
            pnLogo.Name = "pnLogo";
            pnLogo.Size = new Size(121, 122);
            pnLogo.TabIndex = 3;
            pnLogo.MouseClick += pnLogo_MouseClick;
            // 
            // _toolTip
            // 
            _toolTip.AutomaticDelay = 100;
            _toolTip.AutoPopDelay = 15000;
            _toolTip.BackColor = Color.White;
            _toolTip.InitialDelay = 50;
            _toolTip.OwnerDraw = true;
            _toolTip.ReshowDelay = 20;
            _toolTip.Draw += ToolTip_Draw;
            _toolTip.Popup += ToolTip_Popup;
            // 
            // tmRefreshUpdate
            // 
            tmRefreshUpdate.Interval = 1000;
            tmRefreshUpdate.Tick += tmRefreshUpdate_Tick;
            // 
            // DUC40Form
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            BackColor = Color.White;
            ClientSize = new Size(457, 202);
            Controls.Add(gbStatus);
            Controls.Add(pnLogo);
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            MainMenuStrip = menuStrip1;
            MaximizeBox = false;
            Name = "DUC40Form";
            Text = "FenvaVo DUC v4.0b1";
            cmsNotify.ResumeLayout(false);
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            gbStatus.ResumeLayout(false);
            ((ISupportInitialize)_pbRefreshStatus).EndInit();
            ((ISupportInitialize)_pbHostStatus).EndInit();
            ((ISupportInitialize)_pbEditStatus).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        #region Member Fields
        /// <summary>
        /// Version string used as the window title and passed to DucClientInfo.
        /// </summary>
        private readonly string DucClientVersion = "DUC v4.0.2";
        /// <summary>
        /// Start of the current countdown. MinValue means no update has been scheduled yet, which
        /// UpdateControls reports as "Unknown".
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;
        /// <summary>
        /// Time of the last notice fetch; CheckForLatestNotices fetches again only once a full day
        /// has passed since this value.
        /// </summary>
        private DateTime _lastNotifyCheck = DateTime.MinValue;
        /// <summary>
        /// Set only by ShutdownApplication. While it is false, OnClosing cancels every close and
        /// hides to the tray instead.
        /// </summary>
        private bool _allowClose = false;
        /// <summary>
        /// Created with initial ownership in OnLoad after login, and closed in OnClosed.
        /// </summary>
        private Mutex _duc4Mutex = null;
        /// <summary>
        /// Acted on only in OnLoad, which resets it after posting the hide.
        /// </summary>
        private bool _startHidden = false;
        /// <summary>
        /// True from the moment BeginDucUpdate starts an update until UpdateCallback runs. While it
        /// is true, UpdateControls shows "Executing..." and starts no further update.
        /// </summary>
        private bool _updating = false;
        /// <summary>
        /// While true, hosts whose IP did not change still count in the "Updated N items" message.
        /// It is true at startup and after the hosts dialog is accepted, and is cleared after each
        /// UpdateCallback.
        /// </summary>
        private bool _forceHostUpdateCount = true;
        /// <summary>
        /// Shared client object that every async operation goes through; created in the constructor
        /// and read by nearly every handler.
        /// </summary>
        private DucClientInfo _ducClientInfo;
        /// <summary>
        /// Set by HandleFatalError and cleared only by a RegisteredWithUpdate result in
        /// _ducClientInfo_OnClientRegistered.
        /// </summary>
        private bool _fatalError = false;
        /// <summary>
        /// Becomes true after the first successful settings reload and is never set back to false
        /// in this file; until then BeginDucUpdate reloads hosts instead of updating.
        /// </summary>
        private bool _hostsQuerySuccess = false;

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Builds the controls, sets the title and tray icon, fills the link menus, and creates the
        /// client from stored settings. Exceptions after InitializeComponent are logged, and
        /// construction still completes.
        /// </summary>
        public DUC40Form()
        {
            InitializeComponent();
            try
            {
                //Set window title
                Text = DucClientVersion;

                //Prepare the system tray icon
                notifyIcon1.Icon = Resources.ico_duc30;
                // Passing the form as a non-null sender makes InitializeMenuItems also start the
                // asynchronous link check.
                InitializeMenuItems(this, EventArgs.Empty);

                //Initialize the client
                _ducClientInfo = new DucClientInfo(DucSettings.CID, DucSettings.CKey, DucClientVersion, 
                                                    DucSettings.DetectIpRemotely, DucSettings.UseAlternativeRemoteIPDetect);
                // Adapter preference from settings; OnLoad assigns it again before the first
                // update.
                _ducClientInfo.PreferredAdapterId = DucSettings.Adapter;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Setting it to true removes the taskbar button and minimizes the window. Setting it back
        /// to false changes only the flag and does not restore the window. It has to be set before
        /// OnLoad runs, because that is the only place the flag is acted on.
        /// </summary>
        public bool StartHidden
        {
            get { return _startHidden; }
            set
            {
                if (_startHidden != value)
                {
                    _startHidden = value;
                    if (value)
                    {
                        //Hide the form, and remove from taskbar
                        ShowInTaskbar = false;
                        WindowState = FormWindowState.Minimized;
                    }
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds or refreshes Tools and Help menu entries from DucToolLinks.Links and skips links of
        /// any other category. It is also passed as the completion callback of
        /// CheckForUpdatesAsync, so it can be called off the UI thread; Invoke re-enters it on the
        /// UI thread with the same arguments.
        /// </summary>
        private void InitializeMenuItems(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new EventHandler(InitializeMenuItems), new[] { sender, e });
                return;
            }
            try
            {
                //First make sure we have the correct links
                foreach (DucLink ducLink in DucToolLinks.Links)
                {
                    if (ducLink.Category == DucToolLinks.KeywordTool)
                    {
                        //First look to see if the menu item already exists
                        UpdateOrCreateMenuItem(ducLink, toolsToolStripMenuItem);
                    }
                    else if (ducLink.Category == DucToolLinks.KeywordHelp)
                    {
                        //First look to see if the menu item already exists
                        UpdateOrCreateMenuItem(ducLink, helpToolStripMenuItem);
                    }
                }
                // Only a call with a non-null sender starts another check, so a callback that
                // delivers a null sender rebuilds the menus without starting a new check.
                if (sender != null)
                    DucToolLinks.CheckForUpdatesAsync(InitializeMenuItems);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Looks for an item whose Tag is a DucLink with the same Key, so repeated calls (from the
        /// constructor and again from the update-check callback) refresh entries instead of
        /// duplicating them. New items go to index 0 when InsertBegining is set, otherwise after
        /// the existing items such as the separator and Logs.
        /// </summary>
        private void UpdateOrCreateMenuItem(DucLink ducLink, ToolStripMenuItem baseMenu)
        {
            ToolStripMenuItem item = null;
            try
            {
                foreach (var menuItem in baseMenu.DropDownItems)
                {
                    if (menuItem is ToolStripMenuItem &&
                        (menuItem as ToolStripMenuItem).Tag is DucLink &&
                        ((menuItem as ToolStripMenuItem).Tag as DucLink).Key == ducLink.Key)
                    {
                        item = menuItem as ToolStripMenuItem;
                        break;
                    }
                }
                if (item == null)
                {
                    item = new ToolStripMenuItem(ducLink.Description);
                    item.Click += toolOrHelpMenuItem_Click;

                    if (ducLink.InsertBegining)
                        baseMenu.DropDownItems.Insert(0, item);
                    else
                        baseMenu.DropDownItems.Add(item);
                }
                // Tag and Text are also reassigned on found items, so a link whose description
                // changed is relabelled and toolOrHelpMenuItem_Click opens the newest DucLink.
                item.Tag = ducLink;
                item.Text = ducLink.Description;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Restores the window from the tray. The timer returns to one-second ticks and
        /// UpdateControls runs at once, so the countdown does not show a value up to thirty seconds
        /// old.
        /// </summary>
        public void ShowAndRemoveFromSystemTray()
        {
            try
            {
                //restore gui
                Visible = true;
                ShowInTaskbar = true;
                WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
                tmRefreshUpdate.Interval = 1000;
                UpdateControls();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Hides the window and taskbar button. With the 30-second interval the countdown, and with
        /// it an automatic update, is checked only every 30 s while hidden, so an update can start
        /// up to 30 s after it is due.
        /// </summary>
        private void HideAndEnterSystemTray()
        {
            try
            {
                //minimize window
                ShowInTaskbar = false;
                Visible = false;
                WindowState = FormWindowState.Minimized;
                Hide();
                tmRefreshUpdate.Interval = 30000;
                ReclaimActiveMemory();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Lowers the process working-set limits while the window is hidden; any failure is logged
        /// and ignored.
        /// </summary>
        private void ReclaimActiveMemory()
        {
            try
            {
                //Save some resources by reclaiming Active Memory when app is minimized
                Process process = Process.GetCurrentProcess();
                if (process != null)
                {
                    process.MinWorkingSet = new IntPtr(300000); //reclaims memory down to 300kb + overhead
                    process.MaxWorkingSet = new IntPtr(750000); //sets maximum working set
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Order matters: _allowClose must be true before Close, so that OnClosing lets the close
        /// go ahead and stops NotificationHandler instead of hiding the window.
        /// </summary>
        public void ShutdownApplication()
        {
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Redraws all three status rows from _ducClientInfo and the form's flags, and also acts as
        /// the scheduler by calling BeginDucUpdate when the countdown reaches zero. It runs on
        /// every timer tick and after most callbacks. The branch order below ensures it starts no
        /// update while _fatalError or _updating is set.
        /// </summary>
        private void UpdateControls()
        {
            int hostCount = 0;
            // DateTime.MinValue marks "never updated", which separates the Unknown branch from a
            // real countdown.
            bool lastUpdateSet = _lastUpdate != DateTime.MinValue;
            // Default first line of the refresh label, kept when no usable address is known.
            string ipNotice = "IP: Unknown" + Environment.NewLine;
            int groupCount = 0;
            try
            {
                lbEditStatus.Text = string.Format("Client ID: {0}" + Environment.NewLine + "Account: {1}", _ducClientInfo.ClientId, DucSettings.UserName);
                visualStateControl1.State = _ducClientInfo.IsRegistered ? VisualStateEnum.Good : VisualStateEnum.Error;
                hostCount = _ducClientInfo.UpdatingHostsCount;
                groupCount = _ducClientInfo.UpdatingGroupsCount;
                // The doubled ampersand shows as a single "&" because a lone one in a Label text
                // is a mnemonic prefix.
                lbHostsStatus.Text = string.Format("Updating: {0} Groups && {1} hosts", groupCount, hostCount);
                // The host indicator is Good only when at least one host or group is selected for
                // updating.
                visualStateControl2.State = (hostCount > 0 || groupCount > 0) ? VisualStateEnum.Good : VisualStateEnum.Error;
                // Both null and IPAddress.None count as no address; the tray tooltip then leaves
                // the address out.
                if (_ducClientInfo.IpAddress != null && _ducClientInfo.IpAddress != IPAddress.None)
                {
                    ipNotice = string.Format("IP: {0}", _ducClientInfo.IpAddress != null ? _ducClientInfo.IpAddress.ToString() : "Unknown") + Environment.NewLine;
                    notifyIcon1.Text = string.Format("FenvaVo: {0}", _ducClientInfo.IpAddress);
                }
                else
                {
                    notifyIcon1.Text = "FenvaVo";
                }
                // The branch order sets precedence: a fatal error wins over an update in progress,
                // which wins over the countdown.
                if (_fatalError)
                {
                    lbRefreshStatus.Text = string.Format("{0}Next Check: Disabled.", ipNotice);
                }
                else if (_updating)
                {
                    lbRefreshStatus.Text = string.Format("{0}Next Check: Executing...", ipNotice);
                }
                else if (lastUpdateSet)
                {
                    // Countdown from the last update plus RemoteInterval minutes. For example, a
                    // last update at 12:00:00, an interval of 5 and now 12:03:20 leave 1m 40s,
                    // shown as "Next Check: 1m 40s"; at 12:04:30, 30 s remain, shown as "Next
                    // Check: 30s".
                    DateTime nextUpdate = _lastUpdate.AddMinutes(DucSettings.RemoteInterval);
                    TimeSpan time = nextUpdate.Subtract(DateTime.Now);
                    // TimeSpan.Minutes and Seconds are components, not totals. Once the deadline
                    // has passed both are negative and are clamped to zero, so the label shows 0s.
                    int minutes = time.Minutes;
                    int seconds = time.Seconds;
                    if (seconds < 0)
                        seconds = 0;
                    if (minutes < 0)
                        minutes = 0;
                    if (time.Minutes < 1)
                        lbRefreshStatus.Text = string.Format("{0}Next Check: {1}s", ipNotice, seconds);
                    else
                        lbRefreshStatus.Text = string.Format("{0}Next Check: {1}m {2}s", ipNotice, minutes, seconds);
                    // Both components are zero during the last second and after the deadline, so
                    // the update starts then. BeginDucUpdate resets _lastUpdate, so the next tick
                    // shows a full interval again instead of firing twice.
                    if (seconds <= 0 && minutes <= 0)
                        BeginDucUpdate();
                }
                else
                {
                    lbRefreshStatus.Text = string.Format("{0}Next Check: Unknown.", ipNotice);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Completion callback of RefreshNoticesAsync. Its state is the bool that call delivers,
        /// and only true rebuilds the list. On false neither the list nor _lastNotifyCheck changes,
        /// so CheckForLatestNotices tries again after the next update.
        /// </summary>
        private void RefreshNoticesCallback(object state)
        {
            if (InvokeRequired)
            {
                Invoke(new WaitCallback(RefreshNoticesCallback), new object[] { state });
                return;
            }
            bool hasNotifications = (bool)state;
            var notices = new List<DucNotice>();
            try
            {
                if (hasNotifications)
                {
                    // Recording the time here pushes the next fetch a full day out.
                    _lastNotifyCheck = DateTime.Now;
                    notices.AddRange(_ducClientInfo.Notices.Values);
                    // The drop-down is rebuilt from every notice the client holds, so earlier
                    // entries do not pile up.
                    tsbNotices.DropDownItems.Clear();
                    foreach (var notice in notices)
                    {
                        //clear ignore flag on new or ignorable notices
                        if (notice.Id > _ducClientInfo.LastNotice || notice.Ignore)
                        {
                            if (!notice.Ignore)
                                DucSettings.LastNotice = notice.Id;
                            NotificationHandler.AddNotification(notice.Title, notice.Text, ToolTipIcon.Info, 20000, notice, NotificationClicked_EventHandler);
                        }
                        // Every notice, new or old, also gets a clickable menu entry whose Tag
                        // carries the notice for MenuItemNoticeClicked_EventHandler.
                        var menuItem = new ToolStripMenuItem(notice.Title + Environment.NewLine + notice.Text, null, MenuItemNoticeClicked_EventHandler);
                        menuItem.Tag = notice;
                        tsbNotices.DropDownItems.Add(menuItem);
                    }
                    
                    // With zero notices the split button is disabled and reads "0 Notices".
                    tsbNotices.Enabled = notices.Count > 0;
                    tsbNotices.Text = string.Format("{0} Notices", notices.Count);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Opens the Link of the DucNotice stored in the clicked entry's Tag; an entry without a
        /// DucNotice tag does nothing.
        /// </summary>
        private void MenuItemNoticeClicked_EventHandler(object sender, EventArgs e)
        {
            var clickedMenuItem = sender as ToolStripMenuItem;
            DucNotice notice = null;
            try
            {
                if (clickedMenuItem != null)
                {
                    notice = clickedMenuItem.Tag as DucNotice;
                    if (notice != null)
                        ProcessStart.OpenWebsite(notice.Link);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Handler that RefreshNoticesCallback registers with each tray notification; it reads the
        /// DucNotice from the Notification's Tag and opens its link.
        /// </summary>
        private void NotificationClicked_EventHandler(object sender, EventArgs e)
        {
            Notification notify = sender as Notification;
            ProcessStart.OpenWebsite((notify.Tag as DucNotice).Link);
        }

        /// <summary>
        /// Starts an asynchronous settings reload. The Edit Hosts button stays disabled until the
        /// finally block in RefreshHostsListCallback enables it again, so the button cannot start a
        /// second reload in the meantime. The two flags travel in an object array whose order the
        /// callback relies on: index 0 opens the hosts dialog, and index 1 starts an update after
        /// loading.
        /// </summary>
        private void RefreshHostsList(bool openHostForm, bool updateAfterRefresh)
        {
            try
            {
                btSelectHosts.Enabled = false;
                _ducClientInfo.RefreshSettingsAsync(RefreshHostsListCallback, new object[] { openHostForm, updateAfterRefresh	 });
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Handles the settings reload result on the UI thread: success applies the update list and
        /// may start an update or open the hosts dialog, a disabled account is fatal, and anything
        /// else only shows an error.
        /// </summary>
        private void RefreshHostsListCallback(SettingsResult result, object state)
        {
            if (InvokeRequired)
            {
                Invoke(new SettingsCallbackDelegate(RefreshHostsListCallback), new[] { result, state });
                return;
            }
            // Unpacked in the same order RefreshHostsList packed them.
            object[] args = (object[])state;
            string updateHosts;
            bool openHostForm = (bool)args[0];
            bool updateAfterRefresh = (bool)args[1];
            try
            {
                if (result == SettingsResult.Success)
                {
                    // From now on BeginDucUpdate takes its update path.
                    _hostsQuerySuccess = true;
                    updateHosts = DucSettings.UpdateList;
                    // A null list leaves the client's current host selection as it is.
                    if (updateHosts != null)
                    {
                        _ducClientInfo.UpdateHostAndGroupUpdateStatus(updateHosts);
                    }
                    UpdateControls();
                    // Lets the label changes paint before a possibly slow update start or a modal
                    // dialog.
                    Application.DoEvents();
                    // If both flags were set, the update would start before the hosts dialog
                    // opens. Callers in this file pass (false, true), (true, false) or (false,
                    // false).
                    if (updateAfterRefresh)
                    {
                        BeginDucUpdate();
                    }
                    if (openHostForm)
                    {
                        using (HostsForm hostsForm = new HostsForm(_ducClientInfo))
                        {
                            // Only OK from the hosts dialog counts as a changed selection: the
                            // count is forced so the next message includes unchanged hosts, and an
                            // update runs at once.
                            if (hostsForm.ShowDialog() == DialogResult.OK)
                            {
                                UpdateControls();
                                _forceHostUpdateCount = true;
                                BeginDucUpdate();
                            }
                        }
                    }
                }
                else if (result == SettingsResult.AccountDisabled)
                {
                    // AccountDisabled is the only non-success result treated as fatal. Other
                    // failures show a red status and leave _hostsQuerySuccess as it was.
                    HandleFatalError(string.Format("{0}: Account has been disabled.", DateTime.Now.ToShortTimeString()));
                }
                else
                {
                    tslStatus.Text = string.Format("{0}: Error.", DateTime.Now.ToShortTimeString());
                    tslStatus.ForeColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            finally
            {
                // After AccountDisabled, HandleFatalError has disabled the button, and it must
                // stay disabled.
                if (result != SettingsResult.AccountDisabled)
                    btSelectHosts.Enabled = true;
            }
        }

        /// <summary>
        /// Puts the form into a stopped state. Stopping the timer ends both the countdown and
        /// automatic updates, and disabling the two buttons blocks manual ones. Only a
        /// RegisteredWithUpdate result in _ducClientInfo_OnClientRegistered undoes this.
        /// </summary>
        private void HandleFatalError(string errorMsg)
        {
            try
            {
                _fatalError = true;
                tmRefreshUpdate.Stop();
                tslStatus.Text = errorMsg;
                tslStatus.ForeColor = Color.Red;
                lbRefreshStatus.Text = "Next Check: Disabled.";
                btSelectHosts.Enabled = false;
                btRefreshNow.Enabled = false;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion

        #region Protected Form Methods

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // For closes started by Windows shutdown, Task Manager or Application.Exit, this calls
            // ShutdownApplication, which sets _allowClose and calls Close, so these reasons are
            // not handled like the user closing the window.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.ApplicationExitCall)
            {
                ShutdownApplication();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Releases the mutex handle taken in OnLoad. The field is then nulled, so a repeated call
        /// does nothing.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (_duc4Mutex != null)
                    _duc4Mutex.Close();
                _duc4Mutex = null;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Chooses between a real close and a hide. While _allowClose is false the close is
        /// cancelled and the window goes to the tray, which is what the window's close button does.
        /// When it is true, NotificationHandler, started at the end of OnLoad, is stopped.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                if (_allowClose)
                {
                    e.Cancel = false;
                    NotificationHandler.Stop();
                }
                else
                {
                    e.Cancel = true;
                    HideAndEnterSystemTray();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Startup sequence, and its order matters: the client's events are attached before the
        /// login dialog, so a registration during login already reaches the form. The mutex is
        /// taken only after login succeeds, and the timer and hosts reload start last. A cancelled
        /// login shuts down and returns before base.OnLoad runs.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                Icon = Resources.ico_duc30;
                UpdateControls();
                if (_startHidden)
                {
                    // Posted, since the window is shown after OnLoad returns; once, since Mono
                    // runs OnLoad again when the handle is recreated.
                    _startHidden = false;
                    BeginInvoke(new MethodInvoker(HideAndEnterSystemTray));
                }
                notifyIcon1.Visible = true;
                // Detached again in Dispose.
                _ducClientInfo.OnClientRegistered += _ducClientInfo_OnClientRegistered;
                _ducClientInfo.OnIPAddressUpdated += DucClientInfo_IPAddressUpdated;
                _ducClientInfo.PreferredAdapterId = DucSettings.Adapter;
                if (!_ducClientInfo.IsRegistered)
                {
                    using (LoginForm loginForm = new LoginForm(_ducClientInfo, true))
                    {
                        if (loginForm.ShowDialog() == DialogResult.Cancel)
                        {
                            ShutdownApplication();
                            return;
                        }
                    }
                }
                try
                {
                    // Named mutex in the Global namespace, which makes it visible across sessions.
                    // If creating it fails, the error is logged and startup continues without it.
                    _duc4Mutex = new Mutex(true, "Global\\ducv4mutex");
                }
                catch (Exception ex)
                {
                    Logging.Add(ex);
                }
                // Starts the first countdown now. The reload below passes updateAfterRefresh, so
                // an update actually runs as soon as hosts have loaded instead of after a full
                // interval.
                _lastUpdate = DateTime.Now;
                tmRefreshUpdate.Start();
                RefreshHostsList(false, true);
                // Backdates the last notice check to 23 h 59 min 30 s ago, so the one-day test in
                // CheckForLatestNotices passes from 30 s after now, which in practice means at the
                // first update that completes after that.
                _lastNotifyCheck = DateTime.Now.Subtract(new TimeSpan(23, 59, 30));
                UpdateControls();
                NotificationHandler.Start(notifyIcon1, this);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
            base.OnLoad(e);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Raised by the client when it learns the address, possibly off the UI thread, hence the
        /// Invoke. Reports the address in the status strip and redraws.
        /// </summary>
        private void DucClientInfo_IPAddressUpdated(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new EventHandler(DucClientInfo_IPAddressUpdated), new[] { sender, e });
                return;
            }
            try
            {

                tslStatus.Text = string.Format("{0}: Remote IP Found: {1}", DateTime.Now.ToShortTimeString(), _ducClientInfo.IpAddress);
                UpdateControls();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Registration outcome from the client, sent to the UI thread. Any registered result
        /// schedules a notice check within about 30 s, using the same backdating as OnLoad.
        /// RegisteredWithUpdate also clears a fatal error, re-enables the buttons, restarts the
        /// timer and reloads hosts without starting an update, leaving that to the countdown in
        /// UpdateControls.
        /// </summary>
        void _ducClientInfo_OnClientRegistered(RegisterResult result)
        {
            if (InvokeRequired)
            {
                Invoke(new RegisterCallbackDelegate(_ducClientInfo_OnClientRegistered), new object[] { result });
                return;
            }
            try
            {
                if (_ducClientInfo.IsRegistered)
                {
                    _lastNotifyCheck = DateTime.Now.Subtract(new TimeSpan(23, 59, 30));
                    if (result == RegisterResult.RegisteredWithUpdate)
                    {
                        if (_fatalError)
                        {
                            _fatalError = false;
                            tslStatus.ForeColor = Color.Black;
                            btSelectHosts.Enabled = true;
                            btRefreshNow.Enabled = true;
                            tmRefreshUpdate.Start();
                        }
                        RefreshHostsList(false, false);
                    }
                }
                UpdateControls();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Tray-menu Exit; closes for real instead of hiding.
        /// </summary>
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShutdownApplication();
        }

        /// <summary>
        /// Tray-menu copy, with the same logic as CopyIPAddressToolStripMenuItem_Click for the Edit
        /// menu. Copies the text form of the current address, and logs clipboard errors.
        /// </summary>
        private void CopyIPAdressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_ducClientInfo.IpAddress.ToString()))
                {
                    Clipboard.SetText(_ducClientInfo.IpAddress.ToString());
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Opens the host management dialog modally. The status rows are not redrawn here; the next
        /// timer tick refreshes them.
        /// </summary>
        private void ManageHostsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (ModifyHostsForm hostsForm = new ModifyHostsForm(_ducClientInfo))
            {
                hostsForm.ShowDialog();
            }
        }

        /// <summary>
        /// Tray-menu Show, the same action as double-clicking the tray icon.
        /// </summary>
        private void ShowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowAndRemoveFromSystemTray();
        }

        /// <summary>
        /// File-menu Hide, the same path as closing the window without _allowClose.
        /// </summary>
        private void HideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            HideAndEnterSystemTray();
        }

        /// <summary>
        /// UpdateOrCreateMenuItem sets the Tag to the current DucLink, whose OpenLink does the
        /// work.
        /// </summary>
        private void toolOrHelpMenuItem_Click(object sender, EventArgs e)
        {
            ((sender as ToolStripMenuItem).Tag as DucLink).OpenLink();
        }

        /// <summary>
        /// Opens the interface's own log in notepad.exe, from the per-user local application data
        /// folder.
        /// </summary>
        private void GraphicalClientLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ProcessStart.RunMe("notepad.exe", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvevex", "DUC", "DUC.log"));
        }

        /// <summary>
        /// Opens the service log in notepad.exe, from the machine-wide common application data
        /// folder.
        /// </summary>
        private void BackgroundServiceLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ProcessStart.RunMe("notepad.exe", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vitalwerks", "DUC", "DUC.log"));
        }

        /// <summary>
        /// Edit-menu copy of the address, the same logic as the tray handler.
        /// </summary>
        private void CopyIPAddressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_ducClientInfo.IpAddress.ToString()))
                {
                    Clipboard.SetText(_ducClientInfo.IpAddress.ToString());
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Copies the client ID; an empty or null ID leaves the clipboard untouched.
        /// </summary>
        private void CopyClientIDToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_ducClientInfo.ClientId))
                {
                    Clipboard.SetText(_ducClientInfo.ClientId);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Treats the user as premium if any domain has a DomainType above 0 or the client is
        /// enhanced, and passes that flag and the client to the modal preferences dialog.
        /// </summary>
        private void PreferencesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool premiumUser = false;
            try
            {
                //See if we are a premium user
                foreach (var domain in _ducClientInfo.Domains)
                {
                    // Overwritten on each pass, but the loop stops at the first premium domain, so
                    // the result is true if any domain matches.
                    premiumUser = domain.DomainType > 0;
                    if (premiumUser)
                    {
                        break;
                    }
                }
                using (PreferencesForm preferences = new PreferencesForm())
                {
                    preferences.ClientInfo = _ducClientInfo;
                    preferences.PremiumUser = premiumUser || _ducClientInfo.IsEnhanced;
                    preferences.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// File-menu Exit, the same as the tray Exit.
        /// </summary>
        private void ExitToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            ShutdownApplication();
        }

        /// <summary>
        /// Double-clicking the tray icon brings the window back.
        /// </summary>
        private void NotifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            ShowAndRemoveFromSystemTray();
        }

        #endregion

        #region ToolTip Handling

        /* Use a special ToolTip formatting system to simulate an embedded rich textbox inside the tooltip.
         *  - The formatting codes are converted into font styles and drawn directly into the tooltip before it can be displayed.
         * Supported Tags: <b>,<i>,<br>
         * Supported Font Styles: Bold, Italic, Bold+Italic
         */

        private void ToolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
            // Renders the markup in one pass. Text runs are drawn left to right from newRow.Right,
            // at the height newTooltip.Bottom that finished lines have reached. Both rectangles
            // start at 3x3, so text sits 3 px inside the border. This parse must stay in step with
            // the measuring pass in ToolTip_Popup, or the drawn text will not fit the size
            // computed there.
            try
            {
                //Draw the background
                e.DrawBackground();
                e.DrawBorder();
                //Get the tooltip text for this control as found from calls to SetToolTip
                string processText = e.ToolTipText;
                //setup some working space
                string lineBuffer;
                string printBuffer = String.Empty;
                int lastLineHeight = 0;
                Size partSize = new Size();
                Rectangle newRow = new Rectangle(0, 0, 3, 3);
                Rectangle newTooltip = new Rectangle(0, 0, 3, 3);
                bool bold = false;
                bool italic = false;
                bool addLine = false;
                while (!String.IsNullOrEmpty(processText))
                {
                    // A leading '<' is read as a tag up to the next '>'. The four style tags flip
                    // flags and go straight to the next token; <br> falls through with nothing to
                    // print so that it closes the row; any other tag is dropped without output.
                    if (processText.Substring(0, 1) == "<")
                    {
                        lineBuffer = processText.Substring(0, processText.IndexOf('>') + 1);
                        processText = processText.Remove(0, processText.IndexOf('>') + 1);
                        if (lineBuffer.ToLower() == "<b>")
                        {
                            bold = true;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "<i>")
                        {
                            italic = true;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "</b>")
                        {
                            bold = false;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "</i>")
                        {
                            italic = false;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "<br>")
                        {
                            addLine = true;
                        }
                    }
                    else if (processText.IndexOf('<') > 0)
                    {
                        // Text up to the next tag becomes one run. Index 0 is excluded because a
                        // leading '<' was already handled as a tag above.
                        printBuffer = processText.Substring(0, processText.IndexOf('<'));
                        processText = processText.Remove(0, processText.IndexOf('<'));
                    }
                    else
                    {
                        // A final run with no tag after it takes the rest of the text, which ends
                        // the loop.
                        printBuffer = processText;
                        processText = processText.Remove(0, processText.Length);
                    }
                    if (!string.IsNullOrEmpty(printBuffer))
                    {
                        using (var stringFormat = new StringFormat())
                        {
                            stringFormat.Alignment = StringAlignment.Near;
                            stringFormat.LineAlignment = StringAlignment.Near;
                            // The style combination picks one of four Tahoma 8.25 fonts. Each font
                            // is disposed right after its run is drawn and measured.
                            if (bold)
                            {
                                if (italic)
                                {
                                    using (Font font = new Font("Tahoma", 8.25f, FontStyle.Italic | FontStyle.Bold))
                                    {
                                        e.Graphics.DrawString(printBuffer, font, SystemBrushes.ActiveCaptionText, new Point(newRow.Right, newTooltip.Bottom), stringFormat);
                                        partSize = e.Graphics.MeasureString(printBuffer, font).ToSize();
                                    }
                                }
                                else
                                {
                                    using (Font font = new Font("Tahoma", 8.25f, FontStyle.Bold))
                                    {
                                        e.Graphics.DrawString(printBuffer, font, SystemBrushes.ActiveCaptionText, new Point(newRow.Right, newTooltip.Bottom), stringFormat);
                                        partSize = e.Graphics.MeasureString(printBuffer, font).ToSize();
                                    }
                                }
                            }
                            else if (italic)
                            {
                                using (Font font = new Font("Tahoma", 8.25f, FontStyle.Italic))
                                {
                                    e.Graphics.DrawString(printBuffer, font, SystemBrushes.ActiveCaptionText, new Point(newRow.Right, newTooltip.Bottom), stringFormat);
                                    partSize = e.Graphics.MeasureString(printBuffer, font).ToSize();
                                }
                            }
                            else
                            {
                                using (Font font = new Font("Tahoma", 8.25f))
                                {
                                    e.Graphics.DrawString(printBuffer, font, SystemBrushes.ActiveCaptionText, new Point(newRow.Right, newTooltip.Bottom), stringFormat);
                                    partSize = e.Graphics.MeasureString(printBuffer, font).ToSize();
                                }
                            }
                        }
                    }
                    printBuffer = string.Empty;
                    // Row bookkeeping. For example, a run "IP:" measuring 20x13 on a fresh row
                    // makes the row 23 wide and 13 high, and the next run is drawn at x = 23. On
                    // <br> the tooltip width becomes the widest row so far, its height grows by
                    // the row's height, and the row resets to 3x3, so the next line starts at x =
                    // 3 one row lower. Two <br> tags in a row therefore add only 3 px for the
                    // empty row.
                    newRow.Width += partSize.Width;
                    newRow.Height = newRow.Height > partSize.Height ? newRow.Height : partSize.Height;
                    partSize = new Size();
                    if (addLine)
                    {
                        newTooltip.Width = newTooltip.Width > newRow.Width ? newTooltip.Width : newRow.Width;
                        newTooltip.Height = newTooltip.Height + (newRow.Height > 0 ? newRow.Height : lastLineHeight);
                        lastLineHeight = newRow.Height > 0 ? newRow.Height : lastLineHeight;
                        newRow = new Rectangle(0, 0, 3, 3);
                        addLine = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Sizing pass that runs before the tooltip shows. It repeats the parse from ToolTip_Draw
        /// but only measures, using the hovered control's Graphics, and stores the total in
        /// e.ToolTipSize. Unlike Draw, its tooltip rectangle starts at 0x0, and the last row is
        /// added after the loop because the text usually does not end in &lt;br&gt;.
        /// </summary>
        private void ToolTip_Popup(object sender, PopupEventArgs e)
        {
            try
            {
                string toolTipText = _toolTip.GetToolTip(e.AssociatedControl);
                string lineBuffer;
                string printBuffer = String.Empty;
                int lastLineHeight = 0;
                Size partSize = new Size();
                Rectangle newRow = new Rectangle(0, 0, 3, 3);
                Rectangle newTooltip = new Rectangle();
                bool bold = false;
                bool italic = false;
                bool addLine = false;
                while (!string.IsNullOrEmpty(toolTipText))
                {
                    if (toolTipText.Substring(0, 1) == "<")
                    {
                        lineBuffer = toolTipText.Substring(0, toolTipText.IndexOf('>') + 1);
                        toolTipText = toolTipText.Remove(0, toolTipText.IndexOf('>') + 1);
                        if (lineBuffer.ToLower() == "<b>")
                        {
                            bold = true;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "<i>")
                        {
                            italic = true;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "</b>")
                        {
                            bold = false;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "</i>")
                        {
                            italic = false;
                            continue;
                        }
                        else if (lineBuffer.ToLower() == "<br>")
                        {
                            addLine = true;
                        }
                    }
                    else if (toolTipText.IndexOf('<') > 0)
                    {
                        printBuffer = toolTipText.Substring(0, toolTipText.IndexOf('<'));
                        toolTipText = toolTipText.Remove(0, toolTipText.IndexOf('<'));
                    }
                    else
                    {
                        printBuffer = toolTipText;
                        toolTipText = toolTipText.Remove(0, toolTipText.Length);
                    }
                    if (!string.IsNullOrEmpty(printBuffer))
                    {
                        // A Graphics is created and disposed for each run, only to measure it.
                        using (Graphics g = e.AssociatedControl.CreateGraphics())
                        {
                            if (bold)
                            {
                                if (italic)
                                {
                                    using (Font font = new Font("Tahoma", 8.25f, FontStyle.Italic | FontStyle.Bold))
                                    {
                                        partSize = g.MeasureString(printBuffer, font).ToSize();
                                    }
                                }
                                else
                                {
                                    using (Font font = new Font("Tahoma", 8.25f, FontStyle.Bold))
                                    {
                                        partSize = g.MeasureString(printBuffer, font).ToSize();
                                    }
                                }
                            }
                            else if (italic)
                            {
                                using (Font font = new Font("Tahoma", 8.25f, FontStyle.Italic))
                                {
                                    partSize = g.MeasureString(printBuffer, font).ToSize();
                                }
                            }
                            else
                            {
                                using (Font font = new Font("Tahoma", 8.25f))
                                {
                                    partSize = g.MeasureString(printBuffer, font).ToSize();
                                }
                            }
                        }
                    }
                    printBuffer = string.Empty;
                    newRow.Width += partSize.Width;
                    newRow.Height = newRow.Height > partSize.Height ? newRow.Height : partSize.Height;
                    partSize = new Size();
                    if (addLine)
                    {
                        newTooltip.Width = newTooltip.Width > newRow.Width ? newTooltip.Width : newRow.Width;
                        newTooltip.Height = newTooltip.Height + (newRow.Height > 0 ? newRow.Height : lastLineHeight);
                        lastLineHeight = newRow.Height > 0 ? newRow.Height : lastLineHeight;
                        newRow = new Rectangle(0, 0, 3, 3);
                        addLine = false;
                    }
                }
                //apply the last unfinished area (no line marker at end)
                newTooltip.Width = newTooltip.Width > newRow.Width ? newTooltip.Width : newRow.Width;
                newTooltip.Height = newTooltip.Height + (newRow.Height > 0 ? newRow.Height : lastLineHeight);
                // For example, rows 180 and 150 px wide (each including the 3 px start) and 13 px
                // high give 180 x 26, padded to 185 x 31.
                newTooltip.Width += 5; //compensate for border and offsets in the Draw event
                newTooltip.Height += 5; //compensate for border and offsets in the Draw event
                e.ToolTipSize = newTooltip.Size;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        #endregion

        /// <summary>
        /// Opens LoginForm for the current client with false as its second argument, unlike the
        /// true passed at startup; the dialog result is not used.
        /// </summary>
        private void btEdit_Click(object sender, EventArgs e)
        {
            using (LoginForm loginForm = new LoginForm(_ducClientInfo, false))
            {
                loginForm.ShowDialog();
            }
        }

        /// <summary>
        /// When a SecuredHash is stored, the password dialog must return OK before hosts reload and
        /// the hosts dialog opens. Without a hash the check is skipped, because result starts at
        /// OK.
        /// </summary>
        private void btSelectHosts_Click(object sender, EventArgs e)
        {
            DialogResult result = DialogResult.OK;
            try
            {
                if (!string.IsNullOrEmpty(DucSettings.SecuredHash))
                {
                    using (PasswordVerifyForm passwordVerifyForm = new PasswordVerifyForm())
                    {
                        result = passwordVerifyForm.ShowDialog();
                    }
                }
                if (result == DialogResult.OK)
                {
                    RefreshHostsList(true, false);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Manual update through the same path the countdown uses.
        /// </summary>
        private void btRefreshNow_Click(object sender, EventArgs e)
        {
            BeginDucUpdate();
        }

        /// <summary>
        /// Single entry point for updates. _lastUpdate is stamped first, so the countdown restarts
        /// and the next tick does not fire again. Until hosts have loaded once, it reloads them
        /// with updateAfterRefresh, and the callback calls back here on success. Otherwise it marks
        /// the update as running, shows progress and starts the async update, which ends in
        /// UpdateCallback.
        /// </summary>
        private void BeginDucUpdate()
        {
            try
            {
                _lastUpdate = DateTime.Now;
                if (!_hostsQuerySuccess)
                {
                    RefreshHostsList(false, true);
                }
                else
                {
                    _updating = true;
                    btRefreshNow.Enabled = false;
                    visualStateControl3.State = VisualStateEnum.Progress;
                    // IP detection options are read from settings on each update, so changed
                    // preferences apply from the next update.
                    _ducClientInfo.UpdateAsync(DucSettings.DetectIpRemotely, DucSettings.UseAlternativeRemoteIPDetect, UpdateCallback);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Clears the Update flag on the first host whose full name matches, ignoring case, then
        /// saves the client's update string to settings. With no match the string is saved
        /// unchanged.
        /// </summary>
        private void DisableHostName(string hostName)
        {
            try
            {
                foreach (var host in _ducClientInfo.Hosts)
                {
                    if (string.Equals(host.FullName, hostName, StringComparison.OrdinalIgnoreCase))
                    {
                        host.Update = false;
                        break;
                    }
                }
                DucSettings.UpdateList = _ducClientInfo.HostsUpdateString;
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Fetches notices at most once a day. Days counts whole days, so 23 h 59 min elapsed gives
        /// 0 and nothing happens. The stored LastNotice and LastAlert are copied into the client
        /// first; RefreshNoticesCallback compares notice Ids against that LastNotice.
        /// </summary>
        private void CheckForLatestNotices()
        {
            try
            {
                if (DateTime.Now.Subtract(_lastNotifyCheck).Days >= 1)
                {
                    _ducClientInfo.LastNotice = DucSettings.LastNotice;
                    _ducClientInfo.LastAlert = DucSettings.LastAlert;
                    _ducClientInfo.RefreshNoticesAsync(RefreshNoticesCallback);
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        /// <summary>
        /// Update completion handler, sent to the UI thread. It clears _updating, restarts the
        /// countdown from now, may check for notices, then folds the per-host results into flags
        /// and a single status message.
        /// </summary>
        private void UpdateCallback(List<DucUpdateResult> results)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateCallbackDelegate(UpdateCallback), new object[] { results });
                return;
            }
            bool activityFound = false;
            bool badAccess = false;
            int updatedCount = 0;
            bool tooManyUpdates = false;
            bool resolved = true;
            string hostNameDisabled = null;
            string hostNameNotExist = null;
            
            try
            {
                _updating = false;
                _lastUpdate = DateTime.Now;
                CheckForLatestNotices();
                foreach (var updateResult in results)
                {
                    switch (updateResult.ResultCode)
                    {
                        
                        // A later result of the same kind overwrites the earlier host name, so
                        // only the last disabled or missing host is named.
                        case UpdateResult.ResultACodeDoesntExist:
                            hostNameNotExist = updateResult.HostName;
                            break;
                        case UpdateResult.ResultDisabled:
                            hostNameDisabled = updateResult.HostName;
                            break;
                        case UpdateResult.ResultGoodCurrentlyUpdating:
                        case UpdateResult.ResultGoodFenvaVo:
                            activityFound = true;
                            updatedCount++;
                            break;
                        // Unchanged hosts and groups count only while _forceHostUpdateCount is
                        // set. For example, with three hosts, one changed and two unchanged, the
                        // first run after startup reports "Updated 3 items", later runs report 1,
                        // and a run where nothing changed falls back to "Remote IP Found".
                        case UpdateResult.ResultGoodIPNotChanged:
                        case UpdateResult.ResultGroupUnchanged:
                            activityFound = true;
                            if (_forceHostUpdateCount)
                                updatedCount++;
                            break;
                        // An authentication failure, a disabled client status and an unknown
                        // result are all treated as a disabled account.
                        case UpdateResult.ResultBadAuth:
                        case UpdateResult.ResultClientStatusDisabled:
                        case UpdateResult.ResultUnknownResult:
                            badAccess = true;
                            break;
                        case UpdateResult.ResultTooManyUpdates:
                            tooManyUpdates = true;
                            break;
                        case UpdateResult.ResultUpdaterNotresolved:
                            resolved = false;
                            break;
                        default:
                            break;
                    }
                }

                // Message precedence: bad access, then too many updates, then an unresolved
                // address, then a disabled host, then a missing host, then success. Only the first
                // match is shown.
                if (badAccess)
                {
                    HandleFatalError(string.Format("{0}: Account has been disabled.", DateTime.Now.ToShortTimeString()));
                }
                else if (tooManyUpdates)
                {
                    tslStatus.Text = string.Format("{0}: There have been too many updates.", DateTime.Now.ToShortTimeString());
                    tslStatus.ForeColor = Color.Red;
                }
                else if(!resolved)
                {
                    tslStatus.Text = string.Format("{0}: Failed to retrieve IP Address.", DateTime.Now.ToShortTimeString());
                    tslStatus.ForeColor = Color.Black;
                }
                else if (!string.IsNullOrEmpty(hostNameDisabled))
                {
                    tslStatus.Text = string.Format("{0}: '{1}' has been disabled.", DateTime.Now.ToShortTimeString(), hostNameDisabled);
                    tslStatus.ForeColor = Color.Red;
                }
                else if (!string.IsNullOrEmpty(hostNameNotExist))
                {
                    tslStatus.Text = string.Format("{0}: '{1}' does not exist.", DateTime.Now.ToShortTimeString(), hostNameNotExist);
                    tslStatus.ForeColor = Color.Red;
                }
                else
                {
                    if (updatedCount > 0)
                    {
                        tslStatus.Text = string.Format("{0}: Updated {1} items successfully.", DateTime.Now.ToShortTimeString(), updatedCount);
                    }
                    else
                    {
                        tslStatus.Text = string.Format("{0}: Remote IP Found: {1}.", DateTime.Now.ToShortTimeString(), _ducClientInfo.IpAddress);
                    }
                    tslStatus.ForeColor = Color.Black;
                }
                // The forced count applies to one update only.
                _forceHostUpdateCount = false;
                btRefreshNow.Enabled = !_fatalError;
                // Good whenever any host or group answered good or unchanged, even if another
                // result led to an error message.
                visualStateControl3.State = activityFound ? VisualStateEnum.Good : VisualStateEnum.Error;
                // After bad access UpdateControls is skipped, which leaves the rows as
                // HandleFatalError set them.
                if (!badAccess)
                {
                    UpdateControls();
                }
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }


        /// <summary>
        /// Each tick redraws the countdown, and that redraw is also what starts automatic updates
        /// when the countdown reaches zero.
        /// </summary>
        private void tmRefreshUpdate_Tick(object sender, EventArgs e)
        {
            try
            {
                UpdateControls();
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void PbEditStatus_MouseHover(object sender, EventArgs e)
        {
            try
            {
                // Shows the help markup just below the icon for 15 s. ToolTip_Popup and
                // ToolTip_Draw render the text, so only the <b>, <i> and <br> tags format it.
                _toolTip.Show("<b>Client ID:</b>This is a unique id for this client used for authentication.<br>The update client does not store your username and as such<br>modifications to your user name will not affect your client.<br><br><b>Account:</b>This is the e-mail address associated with this client.<br>This address can be used to sign into the website to manage<br>the account his client is associated to.", _pbEditStatus, new Point(2, _pbEditStatus.Height + 2), 15000);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void PbEditStatus_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                // Hidden on mouse leave so the 15 s display does not outlast the hover.
                _toolTip.Hide(_pbEditStatus);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void PbHostStatus_MouseHover(object sender, EventArgs e)
        {
            try
            {
                // Same markup tooltip for the hosts row, placed below its icon.
                _toolTip.Show("<b>Updating:</b> This is a count of the number of hosts or groups you have selected<br>for updates. Please click<i> Edit Hosts</i> to modify this selection.", _pbHostStatus, new Point(2, _pbHostStatus.Height + 2), 15000);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void PbHostStatus_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                // Hidden on mouse leave, like the other help icons.
                _toolTip.Hide(_pbHostStatus);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void PbRefreshStatus_MouseHover(object sender, EventArgs e)
        {
            try
            {
                // Same markup tooltip for the IP and countdown row.
                _toolTip.Show("<b>IP:</b>This is the current IP detected by the update client. Either local<br>to this system, or external through a NAT, router, or proxy.<br><br><b>Next Check:</b>This is a countdown time to the next time a check<br>will be done for a change to the IP address of this system.", _pbRefreshStatus, new Point(2, _pbRefreshStatus.Height + 2), 15000);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void PbRefreshStatus_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                // Hidden on mouse leave, like the other help icons.
                _toolTip.Hide(_pbRefreshStatus);
            }
            catch (Exception ex)
            {
                Logging.Add(ex);
            }
        }

        private void pnLogo_MouseClick(object sender, MouseEventArgs e)
        {
            // Opens the link registered under the key "home" in DucToolLinks.
            DucToolLinks.OpenLink("home");
        }

        private void flushLocalDNSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Runs ipconfig /flushdns to clear the local resolver cache; its output is not read.
            ProcessStart.RunMe(@"ipconfig", "/flushdns");
        }
    }
}
