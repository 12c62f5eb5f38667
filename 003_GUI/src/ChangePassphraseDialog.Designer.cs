namespace GUI
{
	partial class ChangePassphraseDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label mLbOldPassphrase;
		private System.Windows.Forms.Label mLbNewPassphrase;
		private System.Windows.Forms.TextBox mTextOldPassphrase;
		private System.Windows.Forms.TextBox mTextNewPassphrase;
		private System.Windows.Forms.Label mLbInfo;
		private System.Windows.Forms.Button mButtonCancel;
		private System.Windows.Forms.Button mButtonOk;
		private System.Windows.Forms.StatusStrip mStatus;
		private System.Windows.Forms.ToolStripStatusLabel mStatusLabel;
		private System.Windows.Forms.TextBox mTextConfirmPassphrase;
		private System.Windows.Forms.Label mLbConfirmPassphrase;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangePassphraseDialog));
			this.mLbOldPassphrase = new System.Windows.Forms.Label();
			this.mLbNewPassphrase = new System.Windows.Forms.Label();
			this.mTextOldPassphrase = new System.Windows.Forms.TextBox();
			this.mTextNewPassphrase = new System.Windows.Forms.TextBox();
			this.mLbInfo = new System.Windows.Forms.Label();
			this.mButtonCancel = new System.Windows.Forms.Button();
			this.mButtonOk = new System.Windows.Forms.Button();
			this.mStatus = new System.Windows.Forms.StatusStrip();
			this.mStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.mTextConfirmPassphrase = new System.Windows.Forms.TextBox();
			this.mLbConfirmPassphrase = new System.Windows.Forms.Label();
			this.mStatus.SuspendLayout();
			this.SuspendLayout();
			//
			// mLbOldPassphrase
			//
			this.mLbOldPassphrase.AutoSize = true;
			this.mLbOldPassphrase.Location = new System.Drawing.Point(8, 80);
			this.mLbOldPassphrase.Name = "mLbOldPassphrase";
			this.mLbOldPassphrase.Size = new System.Drawing.Size(85, 13);
			this.mLbOldPassphrase.TabIndex = 0;
			this.mLbOldPassphrase.Text = "Old Passphrase:";
			//
			// mLbNewPassphrase
			//
			this.mLbNewPassphrase.AutoSize = true;
			this.mLbNewPassphrase.Location = new System.Drawing.Point(8, 109);
			this.mLbNewPassphrase.Name = "mLbNewPassphrase";
			this.mLbNewPassphrase.Size = new System.Drawing.Size(90, 13);
			this.mLbNewPassphrase.TabIndex = 0;
			this.mLbNewPassphrase.Text = "New Passphrase:";
			//
			// mTextOldPassphrase
			//
			this.mTextOldPassphrase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mTextOldPassphrase.Location = new System.Drawing.Point(120, 76);
			this.mTextOldPassphrase.Name = "mTextOldPassphrase";
			this.mTextOldPassphrase.Size = new System.Drawing.Size(142, 21);
			this.mTextOldPassphrase.TabIndex = 1;
			this.mTextOldPassphrase.UseSystemPasswordChar = true;
			this.mTextOldPassphrase.TextChanged += new System.EventHandler(this.textChanged);
			//
			// mTextNewPassphrase
			//
			this.mTextNewPassphrase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mTextNewPassphrase.Location = new System.Drawing.Point(120, 105);
			this.mTextNewPassphrase.Name = "mTextNewPassphrase";
			this.mTextNewPassphrase.Size = new System.Drawing.Size(142, 21);
			this.mTextNewPassphrase.TabIndex = 2;
			this.mTextNewPassphrase.UseSystemPasswordChar = true;
			this.mTextNewPassphrase.TextChanged += new System.EventHandler(this.textChanged);
			//
			// mLbInfo
			//
			this.mLbInfo.AutoEllipsis = true;
			this.mLbInfo.AutoSize = true;
			this.mLbInfo.Location = new System.Drawing.Point(12, 19);
			this.mLbInfo.Name = "mLbInfo";
			this.mLbInfo.Size = new System.Drawing.Size(240, 39);
			this.mLbInfo.TabIndex = 0;
			this.mLbInfo.Text = "Enter the old and new passphrase. If you leave\r\nthe new passphrase field empty, the private key\r\nwill not be encrypted.";
			//
			// mButtonCancel
			//
			this.mButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonCancel.BackColor = System.Drawing.SystemColors.Control;
			this.mButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButtonCancel.Location = new System.Drawing.Point(197, 173);
			this.mButtonCancel.Name = "mButtonCancel";
			this.mButtonCancel.Size = new System.Drawing.Size(65, 23);
			this.mButtonCancel.TabIndex = 5;
			this.mButtonCancel.Text = "&Cancel";
			this.mButtonCancel.UseVisualStyleBackColor = true;
			this.mButtonCancel.Click += new System.EventHandler(this.mButtonCancel_Click);
			//
			// mButtonOk
			//
			this.mButtonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonOk.BackColor = System.Drawing.SystemColors.Control;
			this.mButtonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mButtonOk.Location = new System.Drawing.Point(128, 173);
			this.mButtonOk.Name = "mButtonOk";
			this.mButtonOk.Size = new System.Drawing.Size(65, 23);
			this.mButtonOk.TabIndex = 4;
			this.mButtonOk.Text = "&OK";
			this.mButtonOk.UseVisualStyleBackColor = true;
			this.mButtonOk.Click += new System.EventHandler(this.mButtonOk_Click);
			//
			// mStatus
			//
			this.mStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mStatusLabel});
			this.mStatus.Location = new System.Drawing.Point(0, 202);
			this.mStatus.Name = "mStatus";
			this.mStatus.Size = new System.Drawing.Size(274, 22);
			this.mStatus.SizingGrip = false;
			this.mStatus.TabIndex = 7;
			this.mStatus.Text = "statusStrip1";
			//
			// mStatusLabel
			//
			this.mStatusLabel.Name = "mStatusLabel";
			this.mStatusLabel.Size = new System.Drawing.Size(0, 17);
			//
			// mTextConfirmPassphrase
			//
			this.mTextConfirmPassphrase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mTextConfirmPassphrase.Location = new System.Drawing.Point(120, 135);
			this.mTextConfirmPassphrase.Name = "mTextConfirmPassphrase";
			this.mTextConfirmPassphrase.Size = new System.Drawing.Size(142, 21);
			this.mTextConfirmPassphrase.TabIndex = 3;
			this.mTextConfirmPassphrase.UseSystemPasswordChar = true;
			this.mTextConfirmPassphrase.TextChanged += new System.EventHandler(this.textChanged);
			//
			// mLbConfirmPassphrase
			//
			this.mLbConfirmPassphrase.AutoSize = true;
			this.mLbConfirmPassphrase.Location = new System.Drawing.Point(8, 139);
			this.mLbConfirmPassphrase.Name = "mLbConfirmPassphrase";
			this.mLbConfirmPassphrase.Size = new System.Drawing.Size(106, 13);
			this.mLbConfirmPassphrase.TabIndex = 0;
			this.mLbConfirmPassphrase.Text = "Confirm Passphrase:";
			//
			// ChangePassphraseDialog
			//
			this.AcceptButton = this.mButtonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.CancelButton = this.mButtonCancel;
			this.ClientSize = new System.Drawing.Size(274, 224);
			this.Controls.Add(this.mTextConfirmPassphrase);
			this.Controls.Add(this.mLbConfirmPassphrase);
			this.Controls.Add(this.mStatus);
			this.Controls.Add(this.mButtonCancel);
			this.Controls.Add(this.mButtonOk);
			this.Controls.Add(this.mLbInfo);
			this.Controls.Add(this.mTextNewPassphrase);
			this.Controls.Add(this.mTextOldPassphrase);
			this.Controls.Add(this.mLbNewPassphrase);
			this.Controls.Add(this.mLbOldPassphrase);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = MainResources.application;
			this.MaximizeBox = false;
			this.Name = "ChangePassphraseDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Change Key Passphrase";
			this.mStatus.ResumeLayout(false);
			this.mStatus.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
