using System;

namespace ATFirmwareUpgrade
{
	partial class frmMain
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.txtFirmware = new System.Windows.Forms.TextBox();
            this.btnSelect = new System.Windows.Forms.Button();
            this.gbFirmware = new System.Windows.Forms.GroupBox();
            this.lblInterPacketDelays = new System.Windows.Forms.Label();
            this.nudInterPacketDelays = new System.Windows.Forms.NumericUpDown();
            this.ofdFirmware = new System.Windows.Forms.OpenFileDialog();
            this.btnLoad = new System.Windows.Forms.Button();
            this.gbSerial = new System.Windows.Forms.GroupBox();
            this.cboPorts = new System.Windows.Forms.ComboBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.slStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.slSpace = new System.Windows.Forms.ToolStripStatusLabel();
            this.pbStatus = new System.Windows.Forms.ToolStripProgressBar();
            this.bgwLoad = new System.ComponentModel.BackgroundWorker();
            this.lblStatus = new System.Windows.Forms.Label();
            this.gbFirmware.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudInterPacketDelays)).BeginInit();
            this.gbSerial.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtFirmware
            // 
            this.txtFirmware.Location = new System.Drawing.Point(6, 19);
            this.txtFirmware.Name = "txtFirmware";
            this.txtFirmware.Size = new System.Drawing.Size(262, 20);
            this.txtFirmware.TabIndex = 1;
            // 
            // btnSelect
            // 
            this.btnSelect.Location = new System.Drawing.Point(274, 14);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(30, 28);
            this.btnSelect.TabIndex = 2;
            this.btnSelect.Text = "...";
            this.btnSelect.UseVisualStyleBackColor = true;
            this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // gbFirmware
            // 
            this.gbFirmware.Controls.Add(this.lblInterPacketDelays);
            this.gbFirmware.Controls.Add(this.nudInterPacketDelays);
            this.gbFirmware.Controls.Add(this.txtFirmware);
            this.gbFirmware.Controls.Add(this.btnSelect);
            this.gbFirmware.Location = new System.Drawing.Point(12, 71);
            this.gbFirmware.Name = "gbFirmware";
            this.gbFirmware.Size = new System.Drawing.Size(310, 71);
            this.gbFirmware.TabIndex = 3;
            this.gbFirmware.TabStop = false;
            this.gbFirmware.Text = "Firmware";
            // 
            // lblInterPacketDelays
            // 
            this.lblInterPacketDelays.AutoSize = true;
            this.lblInterPacketDelays.Location = new System.Drawing.Point(6, 46);
            this.lblInterPacketDelays.Name = "lblInterPacketDelays";
            this.lblInterPacketDelays.Size = new System.Drawing.Size(122, 13);
            this.lblInterPacketDelays.TabIndex = 8;
            this.lblInterPacketDelays.Text = "Inter Packet Delays (ms)";
            // 
            // nudInterPacketDelays
            // 
            this.nudInterPacketDelays.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudInterPacketDelays.Location = new System.Drawing.Point(148, 42);
            this.nudInterPacketDelays.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.nudInterPacketDelays.Name = "nudInterPacketDelays";
            this.nudInterPacketDelays.Size = new System.Drawing.Size(120, 20);
            this.nudInterPacketDelays.TabIndex = 8;
            this.nudInterPacketDelays.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.nudInterPacketDelays.ValueChanged += new System.EventHandler(this.nudInterPacketDelays_ValueChanged);
            // 
            // ofdFirmware
            // 
            this.ofdFirmware.Filter = "Firmware files|*.bin;*.img|Binary files|*.bin|Image files|*.img";
            this.ofdFirmware.Title = "Select Firmware";
            // 
            // btnLoad
            // 
            this.btnLoad.Location = new System.Drawing.Point(130, 148);
            this.btnLoad.Name = "btnLoad";
            this.btnLoad.Size = new System.Drawing.Size(75, 23);
            this.btnLoad.TabIndex = 4;
            this.btnLoad.Text = "Load";
            this.btnLoad.UseVisualStyleBackColor = true;
            this.btnLoad.Click += new System.EventHandler(this.btnLoad_Click);
            // 
            // gbSerial
            // 
            this.gbSerial.Controls.Add(this.cboPorts);
            this.gbSerial.Location = new System.Drawing.Point(12, 12);
            this.gbSerial.Name = "gbSerial";
            this.gbSerial.Size = new System.Drawing.Size(310, 53);
            this.gbSerial.TabIndex = 6;
            this.gbSerial.TabStop = false;
            this.gbSerial.Text = "Serial Settings";
            // 
            // cboPorts
            // 
            this.cboPorts.FormattingEnabled = true;
            this.cboPorts.Location = new System.Drawing.Point(6, 19);
            this.cboPorts.Name = "cboPorts";
            this.cboPorts.Size = new System.Drawing.Size(298, 21);
            this.cboPorts.TabIndex = 0;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.slStatus,
            this.slSpace,
            this.pbStatus});
            this.statusStrip.Location = new System.Drawing.Point(0, 199);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(334, 22);
            this.statusStrip.TabIndex = 7;
            this.statusStrip.Text = "statusStrip1";
            // 
            // slStatus
            // 
            this.slStatus.Name = "slStatus";
            this.slStatus.Size = new System.Drawing.Size(0, 17);
            // 
            // slSpace
            // 
            this.slSpace.Name = "slSpace";
            this.slSpace.Size = new System.Drawing.Size(217, 17);
            this.slSpace.Spring = true;
            // 
            // pbStatus
            // 
            this.pbStatus.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.pbStatus.Name = "pbStatus";
            this.pbStatus.Size = new System.Drawing.Size(100, 16);
            // 
            // bgwLoad
            // 
            this.bgwLoad.WorkerReportsProgress = true;
            this.bgwLoad.WorkerSupportsCancellation = true;
            this.bgwLoad.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwLoad_DoWork);
            this.bgwLoad.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgwLoad_RunWorkerCompleted);
            this.bgwLoad.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgwLoad_ProgressChanged);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblStatus.Location = new System.Drawing.Point(9, 174);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(313, 25);
            this.lblStatus.TabIndex = 8;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(334, 221);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.gbSerial);
            this.Controls.Add(this.btnLoad);
            this.Controls.Add(this.gbFirmware);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "AT Firmware Upgrade";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.Activated += new System.EventHandler(this.frmMain_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.gbFirmware.ResumeLayout(false);
            this.gbFirmware.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudInterPacketDelays)).EndInit();
            this.gbSerial.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
        #endregion
        private System.Windows.Forms.TextBox txtFirmware;
        private System.Windows.Forms.Button btnSelect;
        private System.Windows.Forms.GroupBox gbFirmware;
        private System.Windows.Forms.OpenFileDialog ofdFirmware;
        private System.Windows.Forms.Button btnLoad;
        private System.Windows.Forms.GroupBox gbSerial;
        private System.Windows.Forms.ComboBox cboPorts;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel slStatus;
        private System.Windows.Forms.ToolStripProgressBar pbStatus;
        private System.Windows.Forms.ToolStripStatusLabel slSpace;
        private System.ComponentModel.BackgroundWorker bgwLoad;
        private System.Windows.Forms.NumericUpDown nudInterPacketDelays;
        private System.Windows.Forms.Label lblInterPacketDelays;
        private System.Windows.Forms.Label lblStatus;
	}
}
