/*
 * Asks the user to confirm a gateway certificate by showing a message, the subject and the SHA-1
 * and SHA-256 fingerprints, with OK and Cancel buttons. A timer started when the form is shown
 * closes it, which gives Cancel. The warning variant uses a warning icon and starts with Cancel
 * focused.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using General;

namespace DialogLibrary
{
	public class FingerprintDialog : Form
	{
		private System.Windows.Forms.Timer mFpTimer;
		private System.ComponentModel.IContainer components = null;
		private Button mButtonOk;
		private Button mButtonCancel;
		private TextBox mTextSha1;
		private Label mLabelQuestion;
		private Label mLabelSubject;
		private TextBox mTextSubject;
		private TextBox mTextSha256;
		private Label mLabelSha1;
		private Label mLabelSha256;
		private Label mLabelMessage;
		private GUI.SmoothPictureBox mIconMessage;
		
		public FingerprintDialog(int pTimeout, string pMessage, string pSubject, string pSha1, string pSha256, int pIsWarning)
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			mLabelMessage.Text = pMessage;
			mTextSubject.Text = pSubject;
			mTextSha1.Text = pSha1;
			mTextSha256.Text = pSha256;
			
			mFpTimer = new System.Windows.Forms.Timer();
			mFpTimer.Tick += new EventHandler(fpTimerEventProcessor); 

        	// The interval is in milliseconds; the timer starts in dialog_Shown.
        	mFpTimer.Interval = pTimeout;
        	
        	// This factor is the current DPI divided by 96, e.g. 144 DPI gives 1.5, so the 32 px
        	// icon becomes 48 px.
        	SizeF scaleFactor = Utils.GetScaleFactor(this);
        	if (pIsWarning != 0) {
            	mIconMessage.Image = Utils.GetImageFromIcon(Properties.Resources.warning, 32, scaleFactor);
            	// The focused button takes Enter, so an immediate Enter cancels instead of using
            	// the OK AcceptButton.
            	mButtonCancel.Select();
        	} else {
            	mIconMessage.Image = Utils.GetImageFromIcon(Properties.Resources.info, 32, scaleFactor);
        	}
            this.Shown += new EventHandler(dialog_Shown);
		}
		
		private void fpTimerEventProcessor(Object pObject, EventArgs pEventArgs) 
		{
			// A timeout close returns Cancel from ShowDialog.
			Close();
        }

        private void dialog_Shown(object sender, EventArgs e)
        {
            mFpTimer.Start();
        }

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			// The timer is not in components.
			if (disposing) {
				mFpTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.mButtonOk = new System.Windows.Forms.Button();
			this.mButtonCancel = new System.Windows.Forms.Button();
			this.mTextSha1 = new System.Windows.Forms.TextBox();
			this.mLabelQuestion = new System.Windows.Forms.Label();
			this.mLabelSubject = new System.Windows.Forms.Label();
			this.mTextSubject = new System.Windows.Forms.TextBox();
			this.mTextSha256 = new System.Windows.Forms.TextBox();
			this.mLabelSha1 = new System.Windows.Forms.Label();
			this.mLabelSha256 = new System.Windows.Forms.Label();
			this.mLabelMessage = new System.Windows.Forms.Label();
			this.mIconMessage = new GUI.SmoothPictureBox();
			((System.ComponentModel.ISupportInitialize)(this.mIconMessage)).BeginInit();
			this.SuspendLayout();
			// 
			// mButtonOk
			// 
			this.mButtonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonOk.BackColor = System.Drawing.SystemColors.Control;
			this.mButtonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mButtonOk.Location = new System.Drawing.Point(281, 251);
			this.mButtonOk.Name = "mButtonOk";
			this.mButtonOk.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.mButtonOk.Size = new System.Drawing.Size(75, 23);
			this.mButtonOk.TabIndex = 0;
			this.mButtonOk.Text = "&OK";
			this.mButtonOk.UseVisualStyleBackColor = true;
			// 
			// mButtonCancel
			// 
			this.mButtonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonCancel.BackColor = System.Drawing.SystemColors.Control;
			this.mButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButtonCancel.Location = new System.Drawing.Point(363, 251);
			this.mButtonCancel.Name = "mButtonCancel";
			this.mButtonCancel.Size = new System.Drawing.Size(75, 23);
			this.mButtonCancel.TabIndex = 1;
			this.mButtonCancel.Text = "&Cancel";
			this.mButtonCancel.UseVisualStyleBackColor = true;
			// 
			// mTextSha1
			// 
			this.mTextSha1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mTextSha1.BackColor = System.Drawing.SystemColors.Window;
			this.mTextSha1.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.mTextSha1.Font = new System.Drawing.Font("Courier New", 8F);
			this.mTextSha1.Location = new System.Drawing.Point(11, 157);
			this.mTextSha1.Name = "mTextSha1";
			this.mTextSha1.ReadOnly = true;
			this.mTextSha1.Size = new System.Drawing.Size(427, 20);
			this.mTextSha1.TabIndex = 7;
			// 
			// mLabelQuestion
			// 
			this.mLabelQuestion.AutoSize = true;
			this.mLabelQuestion.Location = new System.Drawing.Point(9, 68);
			this.mLabelQuestion.Name = "mLabelQuestion";
			this.mLabelQuestion.Size = new System.Drawing.Size(254, 13);
			this.mLabelQuestion.TabIndex = 3;
			this.mLabelQuestion.Text = "Are you sure you want to connect to this gateway?";
			// 
			// mLabelSubject
			// 
			this.mLabelSubject.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mLabelSubject.AutoSize = true;
			this.mLabelSubject.Location = new System.Drawing.Point(9, 96);
			this.mLabelSubject.Name = "mLabelSubject";
			this.mLabelSubject.Size = new System.Drawing.Size(77, 13);
			this.mLabelSubject.TabIndex = 4;
			this.mLabelSubject.Text = "Subject Name:";
			// 
			// mTextSubject
			// 
			this.mTextSubject.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mTextSubject.BackColor = System.Drawing.SystemColors.Window;
			this.mTextSubject.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.mTextSubject.Location = new System.Drawing.Point(11, 112);
			this.mTextSubject.Name = "mTextSubject";
			this.mTextSubject.ReadOnly = true;
			this.mTextSubject.Size = new System.Drawing.Size(427, 21);
			this.mTextSubject.TabIndex = 5;
			// 
			// mTextSha256
			// 
			this.mTextSha256.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mTextSha256.BackColor = System.Drawing.SystemColors.Window;
			this.mTextSha256.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.mTextSha256.Font = new System.Drawing.Font("Courier New", 8F);
			this.mTextSha256.Location = new System.Drawing.Point(11, 202);
			this.mTextSha256.Multiline = true;
			this.mTextSha256.Name = "mTextSha256";
			this.mTextSha256.ReadOnly = true;
			this.mTextSha256.Size = new System.Drawing.Size(427, 35);
			this.mTextSha256.TabIndex = 9;
			// 
			// mLabelSha1
			// 
			this.mLabelSha1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mLabelSha1.AutoSize = true;
			this.mLabelSha1.Location = new System.Drawing.Point(9, 141);
			this.mLabelSha1.Name = "mLabelSha1";
			this.mLabelSha1.Size = new System.Drawing.Size(149, 13);
			this.mLabelSha1.TabIndex = 6;
			this.mLabelSha1.Text = "Certificate SHA-1 Fingerprint:";
			// 
			// mLabelSha256
			// 
			this.mLabelSha256.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.mLabelSha256.AutoSize = true;
			this.mLabelSha256.Location = new System.Drawing.Point(9, 186);
			this.mLabelSha256.Name = "mLabelSha256";
			this.mLabelSha256.Size = new System.Drawing.Size(161, 13);
			this.mLabelSha256.TabIndex = 8;
			this.mLabelSha256.Text = "Certificate SHA-256 Fingerprint:";
			// 
			// mLabelMessage
			// 
			this.mLabelMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.mLabelMessage.Location = new System.Drawing.Point(55, 4);
			this.mLabelMessage.Name = "mLabelMessage";
			this.mLabelMessage.Size = new System.Drawing.Size(377, 56);
			this.mLabelMessage.TabIndex = 10;
			this.mLabelMessage.Text = "Message";
			this.mLabelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// mIconMessage
			// 
			this.mIconMessage.Location = new System.Drawing.Point(13, 16);
			this.mIconMessage.Name = "mIconMessage";
			this.mIconMessage.Size = new System.Drawing.Size(32, 32);
			this.mIconMessage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.mIconMessage.TabIndex = 11;
			this.mIconMessage.TabStop = false;
			// 
			// FingerprintDialog
			// 
			this.AcceptButton = this.mButtonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.CancelButton = this.mButtonCancel;
			this.ClientSize = new System.Drawing.Size(450, 286);
			this.Controls.Add(this.mIconMessage);
			this.Controls.Add(this.mLabelMessage);
			this.Controls.Add(this.mLabelSha256);
			this.Controls.Add(this.mLabelSha1);
			this.Controls.Add(this.mTextSha256);
			this.Controls.Add(this.mTextSubject);
			this.Controls.Add(this.mLabelSubject);
			this.Controls.Add(this.mLabelQuestion);
			this.Controls.Add(this.mTextSha1);
			this.Controls.Add(this.mButtonCancel);
			this.Controls.Add(this.mButtonOk);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = Properties.Resources.application;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FingerprintDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Validate Gateway Fingerprint";
			((System.ComponentModel.ISupportInitialize)(this.mIconMessage)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
