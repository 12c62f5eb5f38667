/*
 * Single-instance dialog that asks how to react to suspected connectivity trouble and passes the
 * choice to the PropertiesDialog that opened it. ShowConnectivityDialog creates the form on
 * demand, sets its options only while it is hidden, and brings it to the front; closing clears the
 * static instance so the next call builds a new form. OK asks the parent to switch end-point or
 * reconnect, while the continue option only closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GUI
{
	/// <summary>
	/// Connectivity dialog offers the user different actions to resolve connectivity problems.
	/// </summary>
	public class ConnectivityDialog : System.Windows.Forms.Form
	{
        private PropertiesDialog mParent;
        private static ConnectivityDialog mInstance;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label mLblInfo;
        private System.Windows.Forms.Label mLblPrompt;
        private System.Windows.Forms.RadioButton mRadioContinue;
		private System.Windows.Forms.RadioButton mRadioNext;
		private System.Windows.Forms.Button mButtonOK;
		private System.Windows.Forms.RadioButton mRadioCurrent;

		private ConnectivityDialog()
		{
			InitializeComponent();
			FormClosing += new FormClosingEventHandler(ConnectivityDialog_FormClosing);
		}

		private void ConnectivityDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			// A form shown with Show is disposed on close, so the reference must be dropped for
			// the next call.
			mInstance = null;
		}

		public static void ShowConnectivityDialog(PropertiesDialog parent, bool multipleGws)
		{
			if (mInstance == null)
			{
				mInstance = new ConnectivityDialog();
			}
			// An already visible dialog keeps its parent and the user's current choice.
			if (!mInstance.Visible)
			{
                mInstance.mParent = parent;
				// Switching end-points is offered only with multiple gateways and is then
				// preselected.
				mInstance.mRadioNext.Enabled = multipleGws;
				if (mInstance.mRadioNext.Enabled)
				{
					mInstance.mRadioNext.Checked = true;
				}
				else
				{
					mInstance.mRadioCurrent.Checked = true;
				}
			}
			mInstance.WindowState = FormWindowState.Normal;
			mInstance.Show();
			mInstance.Activate();
		}

        private void mButtonOK_Click(object sender, EventArgs e)
        {
            if (mRadioNext.Checked)
            {
                mParent.ConnectToNextEndPoint();
            }
            else if (mRadioCurrent.Checked)
            {
                mParent.ReconnectToCurrentGateway();
            }
            Close();
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mLblInfo = new System.Windows.Forms.Label();
			this.mLblPrompt = new System.Windows.Forms.Label();
			this.mRadioContinue = new System.Windows.Forms.RadioButton();
			this.mRadioNext = new System.Windows.Forms.RadioButton();
			this.mButtonOK = new System.Windows.Forms.Button();
			this.mRadioCurrent = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// mLblInfo
			// 
			this.mLblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mLblInfo.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.mLblInfo.Location = new System.Drawing.Point(9, 13);
			this.mLblInfo.Name = "mLblInfo";
			this.mLblInfo.Size = new System.Drawing.Size(319, 28);
			this.mLblInfo.TabIndex = 0;
			this.mLblInfo.Text = "Your VPN connection may be experiencing network connectivity problems with the cu" +
				"rrent end-point.";
			// 
			// mLblPrompt
			// 
			this.mLblPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mLblPrompt.Location = new System.Drawing.Point(10, 52);
			this.mLblPrompt.Name = "mLblPrompt";
			this.mLblPrompt.Size = new System.Drawing.Size(313, 21);
			this.mLblPrompt.TabIndex = 1;
			this.mLblPrompt.Text = "Which action would you like to take to resolve the problem?";
			// 
			// mRadioContinue
			// 
			this.mRadioContinue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mRadioContinue.AutoSize = true;
			this.mRadioContinue.Location = new System.Drawing.Point(12, 123);
			this.mRadioContinue.Name = "mRadioContinue";
			this.mRadioContinue.Size = new System.Drawing.Size(243, 17);
			this.mRadioContinue.TabIndex = 2;
			this.mRadioContinue.TabStop = true;
			this.mRadioContinue.Text = "Continue with the current end-point as usual.";
			this.mRadioContinue.UseVisualStyleBackColor = true;
			// 
			// mRadioNext
			// 
			this.mRadioNext.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mRadioNext.AutoSize = true;
			this.mRadioNext.Location = new System.Drawing.Point(12, 79);
			this.mRadioNext.Name = "mRadioNext";
			this.mRadioNext.Size = new System.Drawing.Size(243, 17);
			this.mRadioNext.TabIndex = 3;
			this.mRadioNext.TabStop = true;
			this.mRadioNext.Text = "Switch to the next end-point of the gateway.";
			this.mRadioNext.UseVisualStyleBackColor = true;
			// 
			// mButtonOK
			// 
			this.mButtonOK.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonOK.Location = new System.Drawing.Point(128, 155);
			this.mButtonOK.Name = "mButtonOK";
			this.mButtonOK.Size = new System.Drawing.Size(80, 23);
			this.mButtonOK.TabIndex = 4;
			this.mButtonOK.Text = "&OK";
			this.mButtonOK.UseVisualStyleBackColor = true;
			this.mButtonOK.Click += new System.EventHandler(this.mButtonOK_Click);
			// 
			// mRadioCurrent
			// 
			this.mRadioCurrent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mRadioCurrent.AutoSize = true;
			this.mRadioCurrent.Location = new System.Drawing.Point(12, 101);
			this.mRadioCurrent.Name = "mRadioCurrent";
			this.mRadioCurrent.Size = new System.Drawing.Size(199, 17);
			this.mRadioCurrent.TabIndex = 5;
			this.mRadioCurrent.TabStop = true;
			this.mRadioCurrent.Text = "Reconnect to the current end-point.";
			this.mRadioCurrent.UseVisualStyleBackColor = true;
			// 
			// ConnectivityDialog
			// 
			this.AcceptButton = this.mButtonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(335, 189);
			this.Controls.Add(this.mRadioCurrent);
			this.Controls.Add(this.mButtonOK);
			this.Controls.Add(this.mRadioNext);
			this.Controls.Add(this.mRadioContinue);
			this.Controls.Add(this.mLblPrompt);
			this.Controls.Add(this.mLblInfo);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Icon = MainResources.application;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConnectivityDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Connectivity Problems";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

    }
}
