/*
 * Shows a Yes/No prompt asking whether to switch to a backup gateway, with the backups of the
 * given primary gateway listed read-only. It closes itself when the timeout runs out after being
 * shown.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using General;

namespace DialogLibrary
{
	public class BackupGwDialog : Form
	{
		private System.Windows.Forms.Timer mDialogTimer;
		private System.ComponentModel.IContainer components = null;
		private Button mButtonOk;
		private Button mButtonCancel;
		private Label mLabelQuestion;
		private GUI.SmoothPictureBox mPictureVpn;
		private GroupBox mGroupBoxBackupGateways;
		private ListBox mListBoxBackupGateway;

		public BackupGwDialog(int pTimeout, string pPrimaryGateway, string pBackupGateways)
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			mGroupBoxBackupGateways.Text = "Backup Gateways of " + pPrimaryGateway;

			mListBoxBackupGateway.Items.Clear();
			// Entries are newline-separated, e.g. "gw1\ngw2" gives two rows; a trailing newline
			// adds an empty row.
			string[] vBackupGateways = pBackupGateways.Split('\n');
			for (int i = 0 ; i < vBackupGateways.Length; i++)
				mListBoxBackupGateway.Items.Add(vBackupGateways[i]);

			mDialogTimer = new System.Windows.Forms.Timer();
			mDialogTimer.Tick += new EventHandler(dialogTimerEventProcessor); 

        	// The interval is in milliseconds; values below 1 make the Timer setter throw.
        	mDialogTimer.Interval = pTimeout;
        	
            this.Shown += new EventHandler(dialog_Shown);
		}
		
		private void dialogTimerEventProcessor(Object pObject, EventArgs pEventArgs) 
		{
			// Closing a modal form this way, without a button, makes ShowDialog return Cancel.
			Close();
        }

        private void dialog_Shown(object sender, EventArgs e)
        {
            // The countdown starts on Shown, so time spent building the form does not count.
            mDialogTimer.Start();
        }

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			// The timer is not in components.
			if (disposing) {
				mDialogTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.mButtonOk = new System.Windows.Forms.Button();
			this.mButtonCancel = new System.Windows.Forms.Button();
			this.mLabelQuestion = new System.Windows.Forms.Label();
			this.mGroupBoxBackupGateways = new System.Windows.Forms.GroupBox();
			this.mListBoxBackupGateway = new System.Windows.Forms.ListBox();
			this.mPictureVpn = new GUI.SmoothPictureBox();
			this.mGroupBoxBackupGateways.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.mPictureVpn)).BeginInit();
			this.SuspendLayout();
			// 
			// mButtonOk
			// 
			this.mButtonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mButtonOk.Location = new System.Drawing.Point(126, 160);
			this.mButtonOk.Name = "mButtonOk";
			this.mButtonOk.Size = new System.Drawing.Size(75, 23);
			this.mButtonOk.TabIndex = 0;
			this.mButtonOk.Text = "&Yes";
			this.mButtonOk.UseVisualStyleBackColor = true;
			// 
			// mButtonCancel
			// 
			this.mButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButtonCancel.Location = new System.Drawing.Point(207, 160);
			this.mButtonCancel.Name = "mButtonCancel";
			this.mButtonCancel.Size = new System.Drawing.Size(75, 23);
			this.mButtonCancel.TabIndex = 1;
			this.mButtonCancel.Text = "&No";
			this.mButtonCancel.UseVisualStyleBackColor = true;
			// 
			// mLabelQuestion
			// 
			this.mLabelQuestion.AutoSize = true;
			this.mLabelQuestion.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.mLabelQuestion.Location = new System.Drawing.Point(71, 16);
			this.mLabelQuestion.Name = "mLabelQuestion";
			this.mLabelQuestion.Size = new System.Drawing.Size(215, 39);
			this.mLabelQuestion.TabIndex = 2;
			this.mLabelQuestion.Text = "The active VPN gateway does not respond.\r\nWould you like to establish a connection\r\nto a backup gateway?";
			// 
			// mGroupBoxBackupGateways
			// 
			this.mGroupBoxBackupGateways.Controls.Add(this.mListBoxBackupGateway);
			this.mGroupBoxBackupGateways.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.mGroupBoxBackupGateways.Location = new System.Drawing.Point(12, 75);
			this.mGroupBoxBackupGateways.Name = "mGroupBoxBackupGateways";
			this.mGroupBoxBackupGateways.Size = new System.Drawing.Size(270, 73);
			this.mGroupBoxBackupGateways.TabIndex = 8;
			this.mGroupBoxBackupGateways.TabStop = false;
			this.mGroupBoxBackupGateways.Text = "Backup Gateways of ...";
			// 
			// mListBoxBackupGateway
			// 
			this.mListBoxBackupGateway.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.mListBoxBackupGateway.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.mListBoxBackupGateway.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.mListBoxBackupGateway.FormattingEnabled = true;
			this.mListBoxBackupGateway.ItemHeight = 14;
			this.mListBoxBackupGateway.Location = new System.Drawing.Point(7, 20);
			this.mListBoxBackupGateway.Name = "mListBoxBackupGateway";
			this.mListBoxBackupGateway.SelectionMode = System.Windows.Forms.SelectionMode.None;
			this.mListBoxBackupGateway.Size = new System.Drawing.Size(250, 42);
			this.mListBoxBackupGateway.TabIndex = 0;
			this.mListBoxBackupGateway.TabStop = false;
			// 
			// mPictureVpn
			// 
			this.mPictureVpn.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.mPictureVpn.Image = Properties.Resources.VpnLogo;
			this.mPictureVpn.Location = new System.Drawing.Point(12, 12);
			this.mPictureVpn.Name = "mPictureVpn";
			this.mPictureVpn.Size = new System.Drawing.Size(50, 50);
			this.mPictureVpn.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.mPictureVpn.TabIndex = 6;
			this.mPictureVpn.TabStop = false;
			// 
			// BackupGwDialog
			// 
			this.AcceptButton = this.mButtonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.CancelButton = this.mButtonCancel;
			this.ClientSize = new System.Drawing.Size(294, 194);
			this.Controls.Add(this.mPictureVpn);
			this.Controls.Add(this.mLabelQuestion);
			this.Controls.Add(this.mButtonCancel);
			this.Controls.Add(this.mButtonOk);
			this.Controls.Add(this.mGroupBoxBackupGateways);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = Properties.Resources.application;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BackupGwDialog";
			this.Text = "Connect to Backup VPN Gateway?";
			this.TopMost = true;
			this.mGroupBoxBackupGateways.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.mPictureVpn)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
