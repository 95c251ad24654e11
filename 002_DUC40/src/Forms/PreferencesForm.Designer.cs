namespace DUC40.Forms
{
    partial class PreferencesForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbEnableService = new System.Windows.Forms.CheckBox();
            this.cbAppAutoStart = new System.Windows.Forms.CheckBox();
            this.cbUseAlternativeIpDetect = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.rbDetectLocally = new System.Windows.Forms.RadioButton();
            this.rbDetectRemotely = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.cbNetworkAdapter = new System.Windows.Forms.ComboBox();
            this.gbPremium = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbRefreshTime = new System.Windows.Forms.ComboBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.gbPremium.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.cbEnableService);
            this.groupBox1.Controls.Add(this.cbAppAutoStart);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(412, 80);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Startup";
            // 
            // cbEnableService
            // 
            this.cbEnableService.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cbEnableService.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cbEnableService.Location = new System.Drawing.Point(17, 42);
            this.cbEnableService.Name = "cbEnableService";
            this.cbEnableService.Size = new System.Drawing.Size(384, 32);
            this.cbEnableService.TabIndex = 1;
            this.cbEnableService.Text = "Enable a system service, which will be run when windows starts. This option will " +
                "require administrator rights.";
            this.cbEnableService.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cbEnableService.UseVisualStyleBackColor = true;
            this.cbEnableService.CheckedChanged += new System.EventHandler(this.cbEnableService_CheckedChanged);
            // 
            // cbAppAutoStart
            // 
            this.cbAppAutoStart.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cbAppAutoStart.AutoSize = true;
            this.cbAppAutoStart.Location = new System.Drawing.Point(17, 19);
            this.cbAppAutoStart.Name = "cbAppAutoStart";
            this.cbAppAutoStart.Size = new System.Drawing.Size(304, 17);
            this.cbAppAutoStart.TabIndex = 0;
            this.cbAppAutoStart.Text = "Start this application automatically when this user logs on.";
            this.cbAppAutoStart.UseVisualStyleBackColor = true;
            this.cbAppAutoStart.CheckedChanged += new System.EventHandler(this.cbAppAutoStart_CheckedChanged);
            // 
            // cbUseAlternativeIpDetect
            // 
            this.cbUseAlternativeIpDetect.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cbUseAlternativeIpDetect.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cbUseAlternativeIpDetect.Location = new System.Drawing.Point(25, 43);
            this.cbUseAlternativeIpDetect.Name = "cbUseAlternativeIpDetect";
            this.cbUseAlternativeIpDetect.Size = new System.Drawing.Size(332, 49);
            this.cbUseAlternativeIpDetect.TabIndex = 4;
            this.cbUseAlternativeIpDetect.Text = "Use alternative IP detection method. Select this if your IP was not detected prop" +
                "erly.";
            this.cbUseAlternativeIpDetect.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cbUseAlternativeIpDetect.UseVisualStyleBackColor = true;
            this.cbUseAlternativeIpDetect.CheckedChanged += new System.EventHandler(this.cbUseAlternativeIpDetect_CheckedChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.groupBox3);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.cbNetworkAdapter);
            this.groupBox2.Location = new System.Drawing.Point(12, 98);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(412, 208);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Network options";
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.cbUseAlternativeIpDetect);
            this.groupBox3.Controls.Add(this.rbDetectLocally);
            this.groupBox3.Controls.Add(this.rbDetectRemotely);
            this.groupBox3.Location = new System.Drawing.Point(14, 77);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(384, 125);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "IP Detection Method";
            // 
            // rbDetectLocally
            // 
            this.rbDetectLocally.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.rbDetectLocally.AutoSize = true;
            this.rbDetectLocally.Location = new System.Drawing.Point(6, 102);
            this.rbDetectLocally.Name = "rbDetectLocally";
            this.rbDetectLocally.Size = new System.Drawing.Size(216, 17);
            this.rbDetectLocally.TabIndex = 5;
            this.rbDetectLocally.Text = "Use the IP of my local network adapter.";
            this.rbDetectLocally.UseVisualStyleBackColor = true;
            this.rbDetectLocally.CheckedChanged += new System.EventHandler(this.RbDetectLocally_CheckedChanged);
            // 
            // rbDetectRemotely
            // 
            this.rbDetectRemotely.AutoSize = true;            
            this.rbDetectRemotely.Checked = true;
            this.rbDetectRemotely.Location = new System.Drawing.Point(6, 20);
            this.rbDetectRemotely.Name = "rbDetectRemotely";
            this.rbDetectRemotely.Size = new System.Drawing.Size(200, 17);
            this.rbDetectRemotely.TabIndex = 3;
            this.rbDetectRemotely.TabStop = true;
            this.rbDetectRemotely.Text = "Detect my IP using remote methods.";
            this.rbDetectRemotely.UseVisualStyleBackColor = true;
            this.rbDetectRemotely.CheckedChanged += new System.EventHandler(this.RbDetectRemotely_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(11, 23);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(89, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Network Adapter";
            // 
            // cbNetworkAdapter
            // 
            this.cbNetworkAdapter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cbNetworkAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;            
            this.cbNetworkAdapter.FormattingEnabled = true;
            this.cbNetworkAdapter.Location = new System.Drawing.Point(14, 47);
            this.cbNetworkAdapter.Name = "cbNetworkAdapter";
            this.cbNetworkAdapter.Size = new System.Drawing.Size(384, 21);
            this.cbNetworkAdapter.TabIndex = 2;
            this.cbNetworkAdapter.SelectedIndexChanged += new System.EventHandler(this.cbNetworkAdapter_SelectedIndexChanged);
            // 
            // gbPremium
            // 
            this.gbPremium.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbPremium.Controls.Add(this.label1);
            this.gbPremium.Controls.Add(this.cbRefreshTime);
            this.gbPremium.Location = new System.Drawing.Point(12, 312);
            this.gbPremium.Name = "gbPremium";
            this.gbPremium.Size = new System.Drawing.Size(412, 51);
            this.gbPremium.TabIndex = 2;
            this.gbPremium.TabStop = false;
            this.gbPremium.Text = "Enhanced features";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(131, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(270, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Select the interval to check for an updated IP address.";
            // 
            // cbRefreshTime
            // 
            
            this.cbRefreshTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;             
            this.cbRefreshTime.FormattingEnabled = true;
            this.cbRefreshTime.Location = new System.Drawing.Point(17, 20);
            this.cbRefreshTime.Name = "cbRefreshTime";
            this.cbRefreshTime.Size = new System.Drawing.Size(108, 21);
            this.cbRefreshTime.TabIndex = 6;
            this.cbRefreshTime.SelectedIndexChanged += new System.EventHandler(this.cbRefreshTime_SelectedIndexChanged);
            // 
            // PreferencesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(430, 372);
            this.Controls.Add(this.gbPremium);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);            
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PreferencesForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Preferences";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.gbPremium.ResumeLayout(false);
            this.gbPremium.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox cbEnableService;
        private System.Windows.Forms.CheckBox cbAppAutoStart;
        private System.Windows.Forms.CheckBox cbUseAlternativeIpDetect;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox gbPremium;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbRefreshTime;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cbNetworkAdapter;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.RadioButton rbDetectLocally;
        private System.Windows.Forms.RadioButton rbDetectRemotely;
    }
}
