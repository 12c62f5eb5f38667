/*
 * Runs a non-modal, single-instance dialog that changes the passphrase on a private key file.
 * ShowChangePassphraseDialog creates or reuses the one instance. OK checks the confirmation,
 * disables the controls, starts a KeyTool change and arms a one-shot 100 ms timer. checkProgress
 * re-arms that timer until the tool reports finished, then closes the dialog on success, or
 * re-enables it and turns the tool's failure into a status message. A non-null mProgressTimer
 * marks a change in progress, and closing the form disposes the timer and clears the shared
 * instance so the next call builds a fresh dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace GUI
{
    /// <summary>
    /// Enabled the user to change the passphrase used to guard a private key.
    /// </summary>
    public class ChangePassphraseDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// The one shared dialog; it is null until first shown and is set back to null whenever the
        /// form closes.
        /// </summary>
        private static ChangePassphraseDialog mInstance;
        /// <summary>
        /// Key file name, joined onto GuiDefs.CERTIFICATE_PATH when the change starts.
        /// </summary>
        private string mKeyFileName;
        /// <summary>
        /// Tool for the current or latest attempt; a new one is made on each OK so checkProgress
        /// never reads the result of an earlier attempt.
        /// </summary>
        private KeyTool mKeytool;
        //The ticker timer that monitors the progress of child processes.
        System.Timers.Timer mProgressTimer = null;

        /// <summary>
        /// Poll period in milliseconds between checks of the running tool.
        /// </summary>
        private const int mProgressInterval = 100;

        private System.ComponentModel.IContainer components = null;

        // controls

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

        private ChangePassphraseDialog()
        {
            InitializeComponent();
            this.FormClosing += new FormClosingEventHandler(ChangePassphraseDialog_FormClosing);
        }

        /// <summary>
        /// Runs on every close, whether it comes from Cancel, from success in checkProgress or from
        /// the window's close box.
        /// </summary>
        private void ChangePassphraseDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Dispose of the timer object.
            if (mProgressTimer != null)
            {
                mProgressTimer.Dispose();
            }
            // Destroy singleton.
            mInstance = null;
        }

        /// <summary>
        /// Display the change passphrase dialog box for editing a certificate.
        /// </summary>
        /// <param name="keyFileName">private key file name.</param>
        public static void ShowChangePassphraseDialog(string keyFileName)
        {
            // A call while the dialog is already open reuses it, switching the key file and
            // clearing all fields, unless a change is still running (its timer is set): then the
            // dialog is only brought to the front.
            if (mInstance == null)
            {
                mInstance = new ChangePassphraseDialog();
            }
            if (mInstance.mProgressTimer == null)
            {
                mInstance.mKeyFileName = keyFileName;

                mInstance.enableDialog(true);
                mInstance.initializeFields();
            }

            // Restores a minimised window before showing it modelessly and bringing it to the
            // front.
            mInstance.WindowState = FormWindowState.Normal;
            mInstance.Show();
            mInstance.Activate();
        } //end ShowChangePassphraseDialog()

        private void initializeFields()
        {
            mTextOldPassphrase.Text = "";
            mTextNewPassphrase.Text = "";
            mTextConfirmPassphrase.Text = "";
            mStatusLabel.Text = "";
            // Input starts in the old passphrase box; clearing the boxes above also fires
            // textChanged, which only blanks the status again.
            mTextOldPassphrase.Select();
        } // end of method initializeFields()


        // button handlers

        private void mButtonOk_Click(object sender, System.EventArgs e)
        {
            // On a mismatch the handler stops here with the controls still enabled and nothing
            // started; focus returns to the new passphrase box.
            if (!GuiCommon.MatchPassphrases(mTextNewPassphrase.Text, mTextConfirmPassphrase.Text))
            {
                mStatusLabel.Text = "Error: The passphrases do not match.";
                mTextNewPassphrase.Focus();
                mTextNewPassphrase.Select();
                return;
            }
            mStatusLabel.Text = "Changing the passphrase...";
            // The controls, Cancel included, stay disabled until checkProgress re-enables them on
            // failure or the form closes on success, so the user cannot resubmit while the tool
            // runs.
            enableDialog(false);
            mKeytool = new KeyTool(true);
            // The path is a plain concatenation with no separator inserted, so CERTIFICATE_PATH
            // must supply any separator itself.
            mKeytool.Change(GuiDefs.CERTIFICATE_PATH + mKeyFileName, mTextOldPassphrase.Text, mTextNewPassphrase.Text);
            // Start a ticker to watch when the process has completed.
            mProgressTimer = new System.Timers.Timer();
            // SynchronizingObject marshals Elapsed onto this form's UI thread, so checkProgress
            // may touch controls directly.
            mProgressTimer.SynchronizingObject = this;
            // The timer fires once per Start; checkProgress re-arms it while the tool is
            // unfinished, so two checks never run at the same time.
            mProgressTimer.AutoReset = false;
            mProgressTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.checkProgress);
            mProgressTimer.Interval = mProgressInterval;
            mProgressTimer.Start();

        } // end of method mButtonOk_Click()

        private void mButtonCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        } // end of method mButtonCancel_Click()


        /// <summary>
        /// Used by both passphrase-error paths: an empty old box gets the "needed" message and any
        /// other text gets the "incorrect" one, and focus moves to the old box so the user can
        /// retype.
        /// </summary>
        private string invalidOldPassphrase()
        {
            string msg;
            if (String.IsNullOrEmpty(this.mTextOldPassphrase.Text))
            {
                msg = "Error: Old passphrase is needed.";
            }
            else
            {
                msg = "Error: Incorrect old passphrase.";
            }
            mTextOldPassphrase.Focus();
            mTextOldPassphrase.Select();
            return msg;
        } // end of method invalidOldPassphrase()


        /// <summary>
        /// This method checks if the process has been finished. Then either exit the dialog or
        /// display an error message.
        /// </summary>
        /// <param name="pObject"></param>
        /// <param name="pEventArgs"></param>
        private void checkProgress(object pObject, System.EventArgs pEventArgs)
        {
            string errorMsg = null;
            string output = null;
            bool logError = true;

            // Has the child process finished yet?
            if (!mKeytool.Finished())
            {
                // Not yet.
                if (mProgressTimer != null)
                {
                    // Re-arms the timer for another 100 ms poll.
                    mProgressTimer.Start();
                }
                return;
            }
            // Stop the timer, so that we don't overlap.
            mProgressTimer.Dispose();
            // Setting the field to null marks the dialog idle, so a later
            // ShowChangePassphraseDialog call resets the fields instead of only bringing the
            // dialog forward.
            mProgressTimer = null;

            if (mKeytool.Successful())
            {
                // OK
                this.Close();
                // Close raises FormClosing, which clears the singleton; the timer is already null
                // there, so it is not disposed a second time.
                return;
            }

            // Display an error message.
            enableDialog(true);
            // Exit code is an error.
            if (mKeytool.KeyToolFailed())
            {
                // Did not change the priate key passphrase (nonzero).
                output = mKeytool.GetOutput();
                // The checks run in order and the first match wins, so output that holds both
                // "Win32Exception" and "Permission denied" is reported as a start failure.
                if (output.Contains("Win32Exception"))
                {
                    errorMsg = "Error: Failed to start Keytool utility program.";
                }
                else if (output.Contains("must provide passphrase") || output.Contains("Invalid passphrase"))
                {
                    errorMsg = invalidOldPassphrase();
                    // Passphrase mistakes are shown only in the status label and are not logged.
                    logError = false;
                }
                else if (output.Contains("No such"))
                {
                    errorMsg = "Error: Private key has been removed.";
                }
                else if (output.Contains("Permission denied"))
                {
                    errorMsg = "Error: Permission denied.";
                }
            }
            else if (mKeytool.PrivateKeyRefreshFailed())
            {
                // This branch reads no tool output, so output stays null and only the message is
                // logged.
                if (mKeytool.CSPContainerPassphraseInvalid())
                {
                    errorMsg = invalidOldPassphrase();
                    logError = false;
                }
                else if (mKeytool.CSPContainerUpdateFailed())
                {
                    errorMsg = "Error: Failed to change CSP container password.";
                }
            }
            // Covers output that matched none of the checks, and the case where neither failure
            // flag is set.
            if (errorMsg == null)
            {
                errorMsg = "Error: Operation failed for an unknown reason.";
            }

            mStatusLabel.Text = errorMsg;

            if (logError)
            {
                GuiCommon.LogMessage("Failed to change passphrase: " + errorMsg);
                if (output != null)
                {
                    // Raw tool output is logged only when the KeyToolFailed branch has read it.
                    GuiCommon.LogMessage("Operation output: " + output);
                }
            }

        } // end of method checkProgress()

        /// <summary>
        /// Enable or disable all controls, so that the operation can proceed.
        /// </summary>
        /// <param name="pEnable">true to enable, false to disable</param>
        private void enableDialog(bool pEnable)
        {
            // Enable or disable the dialog. This is so that we can display error messages.
            mTextOldPassphrase.Enabled = pEnable;
            mTextNewPassphrase.Enabled = pEnable;
            mTextConfirmPassphrase.Enabled = pEnable;
            mButtonOk.Enabled = pEnable;
            mButtonCancel.Enabled = pEnable;
        } // end of method enableDialog()

        private void textChanged(object sender, EventArgs e)
        {
            // Any edit in the three passphrase boxes clears a stale error message.
            mStatusLabel.Text = "";
        }
        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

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
            this.mLbInfo.Text = "Enter the old and new passphrase. If you leave\r\nthe new passphrase field empty, t" +
                "he private key\r\nwill not be encrypted.";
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

    } // end of class ChangePassphraseDialog
} // end of namespace GUI
