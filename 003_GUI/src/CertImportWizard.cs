/*
 * Runs a three-page wizard that imports a certificate and hands it to its PropertiesDialog parent.
 * The certificate can come from a file matching a pending internal request, from a PKCS #12
 * container, or from separate certificate and key files. Next and Back walk the mPanels array,
 * whose middle slot is swapped to the page for the chosen mode. Slow external tools are polled by
 * a one-shot timer that runs on the UI thread: PKCS #12 extraction, then an optional keytool
 * passphrase change, then the parent's ParseNewCertificate. The parse outcome returns through the
 * static CertificateParseResult, which checks the key, replaces any existing certificate, imports
 * the files and shows the finish page.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Timers;


namespace GUI
{
    /// <summary>
    /// At most one wizard exists at a time: the constructor is private, ShowCertImportWizard
    /// creates the form into mInstance, and FormClosing sets mInstance back to null.
    /// </summary>
    public class CertImportWizard : Form
    {
        /// <summary>
        /// Lets the static entry points reach the open wizard; null when no wizard is open, in
        /// which case CertificateParseResult drops the result.
        /// </summary>
        private static CertImportWizard mInstance = null;

        private Button mButtonNext;
        private Button mButtonBack;
        private Button mButtonCancel;

        /// <summary>
        /// Page order is 0 = mode choice, 1 = mode-specific page, 2 = finish. Slot 1 is reassigned
        /// when Next is pressed on page 0, so the pages never placed in the array keep whatever
        /// visibility they last had.
        /// </summary>
        private Panel[] mPanels;
        private const int mPanelCount = 3;
        private int mPanelCurrent = 0;

        private Panel mPnlMode;
        private Label mLblMode1;
        private RadioButton mRadExternal;
        private RadioButton mRadInternal;
        private SmoothPictureBox mPicVpn1;
        private Label mLblInfo1;
        private Panel mPnlInternal;
        private Label mLblInternalInfo;
        private SmoothPictureBox mPicVpn2;
        private Label mLblInfo2;
        private Panel mPnlSingle;
        private SmoothPictureBox mPicVpn3;
        private Label mLblInfo3b;
        private Panel mPnlSeparate;
        private SmoothPictureBox mPicVpn4;
        private Label mLblInfo3;
        private Panel mPnlFinish;
        private Label mLblFinish2;
        private Label mLblFinish1;
        private SmoothPictureBox mPicVpn5;
        private Label mLblTitle4;

        private Label mLblTitle1;
        private Label mLblTitle2;
        private Label mLblTitle3b;
        private Label mLblTitle3;
        private OpenFileDialog mDlgOpenInternal;
        private OpenFileDialog mDlgOpenCert;
        private OpenFileDialog mDlgOpenKey;
        private OpenFileDialog mDlgOpenSingle;
        private Button mButtonKeyFile;
        private Button mButtonCertFile;
        private TextBox mTextKeyFile;
        private Label mLblKeyFile;
        private TextBox mTextCertFile;
        private Label mLblCertFile;
        private Panel mPnlExternal;
        private RadioButton mRadSingle;
        private RadioButton mRadSeparate;
        private Button mButtonSingleFile;
        private TextBox mTextSinglePwd;
        private Label mLblSinglePwd;
        private TextBox mTextSingleFile;
        private Label mLblSingleFile;
        private TextBox mTextSinglePhrase;
        private Label mLblSinglePhrase;
        private Label mLblSingleInfo3;
        /// <summary>
        /// One timer field is shared by the certview poll and the keytool poll; it is non-null only
        /// while a poll is pending, and each handler nulls it once the tool is done so that the
        /// handler does not re-arm it.
        /// </summary>
        private System.Timers.Timer mProgressTimer = null;
        private const int mProgressInterval = 250;

        private PropertiesDialog mParent = null;
        /// <summary>
        /// Owns the files extracted from the selected container; it is disposed before a new
        /// container is opened and when the form closes.
        /// </summary>
        private Pkcs12 mPkcs12 = null;
        private KeyTool mKeyTool = null;
        /// <summary>
        /// Set by the internal file dialog, read by the first timer tick to start the parse, and
        /// cleared by CertificateParseResult after the import.
        /// </summary>
        private string mInternalCertFile;

        StatusStrip mStatus;
        ToolStripStatusLabel mStatusLabel;

        TextBox mTextSingleConfirmPhrase;
        Label mLblSingleConfirmPhrase;

        private CertImportWizard()
        {
            InitializeComponent();

            // Closing must release the pending timer and the extracted PKCS #12 files.
            FormClosing += new FormClosingEventHandler(CertImportWizard_FormClosing);


            mDlgOpenCert.InitialDirectory = GuiDefs.INITIAL_DIR;
            mDlgOpenInternal.InitialDirectory = GuiDefs.INITIAL_DIR;
            mDlgOpenKey.InitialDirectory = GuiDefs.INITIAL_DIR;
            mDlgOpenSingle.InitialDirectory = GuiDefs.INITIAL_DIR;

            enableDialog(true);

            // Slot 1 starts as the internal page and is replaced once a mode is chosen on page 0.
            mPanels = new Panel[mPanelCount];
            mPanels[0] = mPnlMode;
            mPanels[1] = mPnlInternal;
            mPanels[2] = mPnlFinish;
        }


        /* Method that is used to display the correct panel at a time. Some panels
        are swapped, depending when if a certificate signing request exists
        already. */

        private void selectPanel(int index)
        {
            // For example, index 2 shows the finish page and hides the mode page and whichever
            // page currently sits in slot 1.
            for (int i = 0; i < mPanelCount; ++i)
            {
                mPanels[i].Visible = (i == index);
            }

            mPanelCurrent = index;
        }


        private void CertImportWizard_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (mProgressTimer != null)
            {
                mProgressTimer.Dispose();
            }
            // removes the files extracted from a PKCS #12 file (an unencrypted key among them)
            if (mPkcs12 != null)
            {
                mPkcs12.Dispose();
            }
            
            // A later ShowCertImportWizard builds a fresh form, and a parse result that arrives
            // after closing is ignored.
            mInstance = null;
        }

        
        public static void ShowCertImportWizard(PropertiesDialog parent, bool certRequestsExist)
        {
            if (mInstance == null)
            {
                mInstance = new CertImportWizard();
            }

            // The wizard is reset only when it is hidden, so calling this again while it is open
            // keeps any import already in progress.
            if (!mInstance.Visible)
            {
                mInstance.initializeRadioButtons(certRequestsExist);
                mInstance.initializeView();
            }

            mInstance.WindowState = FormWindowState.Normal;
            mInstance.Show();
            mInstance.Activate();

            // The parent is replaced on every call, so results are routed to the dialog that
            // opened the wizard most recently.
            mInstance.mParent = parent;
        }


        /* This method is called from PropertiesDialog when certview completes parsing
        the new certificate. */

        public static void CertificateParseResult(bool parseSuccess, string publicKey,
                                                    string commonName, string message)
        {
            if (null == mInstance)
            {
                // The wizard was closed before the parse finished, so there is nothing to update.
                return;
            }

            // check that the public key of the new certificate matches a public key of any of the pending certificate requests
            if (parseSuccess && mInstance.mRadInternal.Checked
                                && false == mInstance.mParent.CertRequestExistsWithPublicKey(publicKey))
            {
                // Turning the success into a failure sends it down the same error path, so the
                // finish page shows this message.
                message = "The public key of the selected certificate does not match any pending certificate request created with this Melteto VPN Client.";
                parseSuccess = false;
            }
            
            if (parseSuccess)
            {
                // handle existing certificate
                if (null != mInstance.mParent.ExistingCertificate(commonName))
                {
                    // Declining returns with the wizard still on page 1 and its controls enabled
                    // again; nothing is deleted or imported.
                    DialogResult result = MessageBox.Show("The certificate you are importing is issued to "
                        + commonName
                        + ". There already exists a certificate issued to the same name in Melteto VPN Client. If you continue, the existing certificate will be replaced by the new certificate. Do you want to continue importing the certificate?",
                        "Replace Existing Certificate", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    // user does not want to overwrite the cert
                    if (DialogResult.No == result)
                    {
                        mInstance.enableDialog(true);
                        return;
                    }

                    // The old certificate is deleted before the new one is imported; if deletion
                    // fails, the import stops and the existing files are left in place.
                    if (false == mInstance.mParent.DeleteCertificates(commonName))
                    {
                        MessageBox.Show("Failed to delete the existing certificate. Make sure you have write access to files in folder "
                            + GuiDefs.CERTIFICATE_PATH + ".",
                            "Failed to Delete Existing Certificate", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        
                        mInstance.enableDialog(true);
                        return;
                    }
                }

                // do the copying of the files
                if (mInstance.mRadInternal.Checked)
                {
                    mInstance.mParent.ImportInternalCertificateFiles(publicKey, commonName, mInstance.mInternalCertFile);
                    mInstance.mInternalCertFile = null;
                }
                else
                {
                    string certFile = mInstance.mTextCertFile.Text;
                    string keyFile = mInstance.mTextKeyFile.Text;

                    // In PKCS #12 mode the separate-file text boxes are not used; the certificate
                    // and key names come from the files the container extraction produced.
                    if (mInstance.mRadSingle.Checked)
                    {
                        // certview file names
                        certFile = mInstance.mPkcs12.CertFileName();
                        keyFile = mInstance.mPkcs12.KeyFileName();
                    }

                    mInstance.mParent.ImportExternalCertificateFiles(commonName, certFile, keyFile);
                }

                // switch to the finish page
                mInstance.selectPanel(2);
                // updateView(2) leaves Next enabled as Finish and disables Back and Cancel, so the
                // only way out is Finish.
                mInstance.updateView(2);

                // mParent already handles the most important part of reloading the configuration, but the wizard needs to do it too
                PolicyManager.RefreshSoftwareKeys();

                mInstance.mLblTitle4.Text = "You Have Now Completed the Wizard";
                mInstance.mLblFinish2.Text = "Click Finish to exit this wizard.";
            }
            else
            {
                // switch to the finish page
                mInstance.selectPanel(2);
                // updateView(2) disables Back and Cancel; the lines below enable them again.
                mInstance.updateView(2);

                mInstance.mLblTitle4.Text = "Failed to Import the Certificate";
                mInstance.mLblFinish2.Text = "Click Back to select another certificate file or click Cancel to exit this wizard.";
                
                // enable the fields (disabled during a PKCS #12 import), back and cancel
                mInstance.enableDialog(true);
                mInstance.mButtonBack.Enabled = true;
                // This must come after enableDialog(true), which enables Next too; the user can
                // only go back to page 1 or cancel.
                mInstance.mButtonNext.Enabled = false;
                mInstance.mButtonCancel.Enabled = true;

                // set the default enter to back button
                mInstance.mButtonBack.Focus();
            }

            // update finish texts specific for the process
            mInstance.mLblFinish1.Text = message;
            // This text is set for both outcomes; going back to page 1 resets it through
            // updateView(1).
            mInstance.mButtonNext.Text = "&Finish";
        }


        /* When the wizard is started, if there are no certificate signing requests pending,
        then the internal certificate option is disabled. Also, the internal certificate 
        option is automatically chosen if a pending CSR exists. */

        private void initializeRadioButtons(bool certRequestsExist)
        {
            // Without pending requests the internal option is disabled and unchecked, so external
            // with PKCS #12 becomes the default; with requests, internal is chosen and both
            // sub-options end up unchecked.
            mRadInternal.Enabled = certRequestsExist;
            mRadInternal.Checked = mInstance.mRadInternal.Enabled;

            mRadExternal.Checked = !mInstance.mRadInternal.Checked;
            mRadSingle.Checked = mRadExternal.Checked;
        }


        /* Method that calls functions to set initial fields */

        private void initializeView()
        {
            // Fields are cleared first because clearing text fires valueChanged, which can disable
            // Next; enableDialog and updateView(0) then set the buttons for page 0.
            initializeFields();

            enableDialog(true);
            selectPanel(0);
            updateView(0);
        }


        /* Method that resets the initial fields for external certificate import */

        private void initializeFields()
        {
            // reset all textfields
            mTextCertFile.Text = "";
            mTextKeyFile.Text = "";
            mTextSingleFile.Text = "";
            mTextSinglePwd.Text = "";
            mTextSinglePhrase.Text = "";
            mTextSingleConfirmPhrase.Text = "";
        }


        /* Called when starting the certificate parsing fails. */

        private void certviewStartFailed()
        {
            // Also used when the PKCS #12 extraction cannot start. Only Next is re-enabled, so the
            // user can retry from the same page.
            mStatusLabel.Text = "Error: Failed to start Certview utility application.";
            mButtonNext.Enabled = true;
        }


        /* In order to give a nice feedback of certificate parsing status, a timer
        checks if certview has completed parsing and reading the certificate. */

        private void updateCertviewProgress(Object pObject, EventArgs pEventArgs)
        {
            // In internal mode there is nothing to wait for: the first tick stops polling and
            // starts the parse of the chosen file without a key file. Otherwise extraction is
            // polled every 250 ms until it finishes.
            if (mRadInternal.Checked)
            {
                mProgressTimer.Dispose();
                mProgressTimer = null;

                if (false == mParent.ParseNewCertificate(mInternalCertFile, null))
                {
                    certviewStartFailed();
                }
            }
            else if (mPkcs12.Finished())
            {
                mProgressTimer.Dispose();
                mProgressTimer = null;
                pkcs12Finished();
            }

            // AutoReset is off, so each tick fires once and must re-arm the timer; a null field
            // means polling has ended.
            if (null != mProgressTimer)
            {
                mProgressTimer.Start();
            }
        }


        /* When the keytool is done with e.g. changing the passphrase, this method is called. */

        private void updateKeyToolProgress(Object pObject, EventArgs pEventArgs)
        {
            if (mKeyTool.Finished())
            {
                mProgressTimer.Dispose();
                mProgressTimer = null;
                keyToolFinished();
            }

            if (null != mProgressTimer)
            {
                mProgressTimer.Start();
            }
        }


        /* Calls the keytool in order to change the passphrase of the extracted private key from
        the PKCS #12 container. If the user didn't give a new private key passphrase, the keytool
        is not used. */

        private void changePassphrase()
        {
            mKeyTool = new KeyTool(false);
            // The old passphrase is passed empty and the new one comes from the passphrase box;
            // the key file name is the one the extraction produced.
            mKeyTool.Change(mPkcs12.KeyFileName(), "", mTextSinglePhrase.Text);

            // Same one-shot polling as startTimer, with the keytool handler instead.
            mProgressTimer = new System.Timers.Timer();
            mProgressTimer.SynchronizingObject = this;
            mProgressTimer.AutoReset = false;
            mProgressTimer.Elapsed += updateKeyToolProgress;
            mProgressTimer.Interval = mProgressInterval;
            mProgressTimer.Start();
        }


        /* This method is called when keytool is finished. Handles errors if they occurred,
        else calls the CertView parser. */

        private void keyToolFinished()
        {

            // success, use the private key to convert certificate
            if (mKeyTool.Successful())
            {
                // The extracted certificate and key file names go to certview; if it cannot start,
                // the failure is shown on the finish page.
                if (false == mParent.ParseNewCertificate(mPkcs12.CertFileName(), mPkcs12.KeyFileName()))
                {
                    CertImportWizard.CertificateParseResult(false, "", "", "Failed to start Certview utility application. Make sure certview.exe is accessible in the binaries directory.");
                }
            }
            // keytool failed, check for possible common cause errors
            else
            {
                // Known substrings in the keytool output refine the message. For example, output
                // containing "Win32Exception" replaces the whole message, while an unrecognized
                // key type is appended to the generic text.
                string outputValue = mKeyTool.GetOutput();
                string errorString = "Failed to set the private key passphrase.";

                if (null != outputValue)
                {
                    if (outputValue.Contains("Key type given not recognized"))
                    {
                        errorString += " The private key type was not recognized. Melteto VPN Client only supports keys in PEM or DER format.";
                    }
                    else if (outputValue.Contains("Win32Exception"))
                    {
                        errorString = "Failed to start Keytool utility application. Make sure keytool.exe is accessible in the binaries directory.";
                    }

                }

                // Keytool failures go through the same result path as certview results, so they
                // end on the finish page with Back enabled.
                CertificateParseResult(false, "", "", errorString);
            }
        }


        /* This method is called when PKCS #12 tool is finished with the parsing.
        Selects the next step depending if certificate extraction was successful. */

        private void pkcs12Finished()
        {
            // The controls stay disabled (but Cancel) while keytool or certview runs next; the
            // failure result of CertificateParseResult enables them again.

            // success to start the commandline tool
            if (mPkcs12.Successful())
            {
                // change private key passphrase if user has given a new passphrase
                if (mRadSingle.Checked && false == String.IsNullOrEmpty(mTextSinglePhrase.Text))
                {
                    // A non-empty new passphrase adds a keytool step before parsing; with an empty
                    // one, the extracted key is parsed as it is.
                    changePassphrase();
                }
                // no need for keytool, private key has no passphrase
                else if (false == mParent.ParseNewCertificate(mPkcs12.CertFileName(), mPkcs12.KeyFileName()))
                {
                    CertImportWizard.CertificateParseResult(false, "", "", "Failed to start Certview utility application. Make sure certview.exe is accessible in the binaries directory.");
                }
            }
            // failed to extract the certificate files
            else
            {
                // The first matching substring wins. In the "Certview" case the tool output itself
                // becomes the message; with no output or no match, the generic parse error is
                // used.
                string outputValue = mPkcs12.Output();
                string errorString = "The contents of the PKCS #12 file could not be parsed. Make sure you selected the correct file.";

                if (null != outputValue)
                {
                    if (outputValue.Contains("Integrity check failed"))
                    {
                        errorString = "The given password for the PKCS #12 file is incorrect.";
                    }
                    else if (outputValue.Contains("Decoding of PKCS12 file failed."))
                    {
                        errorString = "The given PKCS #12 file is invalid. Make sure you selected the correct file.";
                    }
                    else if (outputValue.Contains("Certview"))
                    {
                        errorString = outputValue + " Make sure certview.exe is accessible in the binaries directory.";
                    }
                }

                CertImportWizard.CertificateParseResult(false, "", "", errorString);
            }
        }


        /* Disables or enables all textfields and all buttons. Used when doing long operations */

        private void enableDialog(bool pEnable)
        {
            // Affects the text fields and the Back, Next and Cancel buttons only; the Browse
            // buttons and radio buttons keep their state.
            mTextCertFile.Enabled = pEnable;
            mTextKeyFile.Enabled = pEnable;

            mTextSingleFile.Enabled = pEnable;
            mTextSinglePwd.Enabled = pEnable;
            mTextSinglePhrase.Enabled = pEnable;

            mTextSingleConfirmPhrase.Enabled = pEnable;

            mButtonCancel.Enabled = pEnable;
            mButtonBack.Enabled = pEnable;
            mButtonNext.Enabled = pEnable;
        }


        private void updateView(int panelIndex)
        {
            // Sets the navigation buttons for the page and chooses which button the Escape key
            // triggers through CancelButton.
            switch (panelIndex)
            {
                case 0:
                    mButtonBack.Enabled = false;
                    mButtonNext.Enabled = true;

                    mButtonNext.Text = "&Next >";
                    CancelButton = mButtonCancel;

                    if (mRadInternal.Checked)
                    {
                        mRadInternal.Focus();
                        mRadInternal.Select();
                    }
                    else if (mRadSingle.Checked)
                    {
                        mRadSingle.Focus();
                        mRadSingle.Select();
                    }
                    else
                    {
                        mRadSeparate.Focus();
                        mRadSeparate.Select();
                    }

                    break;

                case 1:
                    mButtonBack.Enabled = true;
                    // On page 1, Escape acts as Back.
                    CancelButton = mButtonBack;

                    if (mRadInternal.Checked)
                    {
                        mButtonNext.Text = "&Select >";
                        mButtonNext.Enabled = true;
                    }
                    else
                    {
                        mButtonNext.Text = "&Next >";
                        // On the external pages, Next is enabled only once the required paths are
                        // filled in.
                        updateNextExternal();

                        if (mRadSingle.Checked)
                        {
                            mButtonSingleFile.Focus();
                        }
                        else
                        {
                            mButtonCertFile.Focus();
                        }
                    }

                    break;

                case 2:
                    mButtonBack.Enabled = false;
                    mButtonNext.Enabled = true;

                    mButtonNext.Text = "&Finish";
                    mButtonCancel.Enabled = false;
                    // On the finish page, Escape triggers Next, which closes the form.
                    CancelButton = mButtonNext;
                    break;
            }
        }


        private void startTimer()
        {
            // SynchronizingObject makes Elapsed run on the form's UI thread, so the handler can
            // touch controls. AutoReset false makes each start a single 250 ms tick.
            mProgressTimer = new System.Timers.Timer();
            mProgressTimer.SynchronizingObject = this;
            mProgressTimer.AutoReset = false;
            mProgressTimer.Elapsed += updateCertviewProgress;
            mProgressTimer.Interval = mProgressInterval;
            mProgressTimer.Start();
        }


        private void updateNextExternal()
        {
            // For example, in separate mode with a certificate path but an empty key path, Next
            // stays disabled; in PKCS #12 mode only the container path is needed.
            if (mRadSeparate.Checked)
            {
                mButtonNext.Enabled = (false == String.IsNullOrEmpty(mTextCertFile.Text)
                            && false == String.IsNullOrEmpty(mTextKeyFile.Text));
            }
            else
            {
                mButtonNext.Enabled = (false == String.IsNullOrEmpty(mTextSingleFile.Text));
            }
        }


        private void mButtonNext_Click(object sender, EventArgs e)
        {
            // clear the status text
            mStatusLabel.Text = "";

            // Next acts according to the current page: choose a mode, start the import, or finish.
            switch (mPanelCurrent)
            {
                // Select status and move to the next page
                case 0:
                    // Puts the page for the chosen mode into slot 1 before showing it.
                    if (mRadInternal.Checked)
                    {
                        mPanels[1] = mPnlInternal;
                    }
                    else if (mRadSingle.Checked)
                    {
                        mPanels[1] = mPnlSingle;
                    }
                    else
                    {
                        mPanels[1] = mPnlSeparate;
                    }

                    selectPanel(1);
                    updateView(1);
                    break;

                // Import status
                case 1:
                    // open file explorer for internal certificate
                    if (mRadInternal.Checked)
                    {
                        // On the internal page, Next only opens the file dialog; the parse starts
                        // from the dialog's FileOk handler.
                        GuiCommon.SetInitialDir(mDlgOpenInternal);
                        mDlgOpenInternal.ShowDialog();
                    }
                    // start parsing for external certificate or PKCS #12 file
                    else
                    {
                        // Disabling Next stops a second click from starting another import; it is
                        // enabled again by certviewStartFailed, by the passphrase mismatch branch,
                        // or through CertificateParseResult.
                        mButtonNext.Enabled = false;

                        // start the parse for external certificate
                        if (mRadSeparate.Checked)
                        {
                            // certview.exe parses the files
                            if (false == mParent.ParseNewCertificate(mTextCertFile.Text, mTextKeyFile.Text))
                            {
                                certviewStartFailed();
                            }
                        }
                        // start the parse for single PKCS #12 file
                        else
                        {
                            // The confirmation private key passphrase does not match
                            if (false == GuiCommon.MatchPassphrases(mTextSinglePhrase.Text, mTextSingleConfirmPhrase.Text))
                            {
                                mStatusLabel.Text = "Error: The passphrases do not match.";
                                mTextSinglePhrase.Focus();
                                mButtonNext.Enabled = true;
                            }
                            else
                            {
                                // Releases the files extracted from a previously selected
                                // container before a new extraction starts.
                                if (mPkcs12 != null)
                                {
                                    mPkcs12.Dispose();
                                }
                                mPkcs12 = new Pkcs12(mTextSingleFile.Text);

                                // pkcs12.exe extracts the files
                                if (false == mPkcs12.ExtractFiles(mTextSinglePwd.Text))
                                {
                                    certviewStartFailed();
                                }
                                else
                                {
                                    // The fields are locked during extraction, but Cancel stays
                                    // enabled; closing disposes the timer and the extracted files.
                                    enableDialog(false);
                                    mButtonCancel.Enabled = true;
                                    startTimer();
                                }
                            }
                        }
                    }
                    break;

                // Finish status
                case 2:
                    Close();
                    break;

                default:
                    break;
            }
        }


        private void mButtonBack_Click(object sender, EventArgs e)
        {
            // clear the status text
            mStatusLabel.Text = "";

            // Back is reached only from page 1, which goes to the mode page, or from the finish
            // page after a failure, which goes to page 1 with the same slot-1 page still in place.
            int index = mPanelCurrent;

            selectPanel(index - 1);
            updateView(index - 1);
        }


        private void mButtonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }


        private void mDlgOpenInternal_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Next stays disabled while the parse runs. The parse starts on the first timer tick,
            // 250 ms after the dialog accepts the file.
            mButtonNext.Enabled = false;

            GuiCommon.SetLastUsedDir(mDlgOpenInternal.FileName);
            mInternalCertFile = mDlgOpenInternal.FileName;

            startTimer();
        }


        private void mButtonCertFile_Click(object sender, EventArgs e)
        {
            GuiCommon.SetInitialDir(mDlgOpenCert);
            mDlgOpenCert.ShowDialog();
        }


        private void mButtonKeyFile_Click(object sender, EventArgs e)
        {
            GuiCommon.SetInitialDir(mDlgOpenKey);
            mDlgOpenKey.ShowDialog();
        }


        private void mButtonSingleFile_Click(object sender, EventArgs e)
        {
            GuiCommon.SetInitialDir(mDlgOpenSingle);
            mDlgOpenSingle.ShowDialog();
        }


        private void mDlgOpenCert_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GuiCommon.SetLastUsedDir(mDlgOpenCert.FileName);
            // Setting the text fires valueChanged, which re-evaluates Next.
            mTextCertFile.Text = mDlgOpenCert.FileName;
        }


        private void mDlgOpenKey_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GuiCommon.SetLastUsedDir(mDlgOpenKey.FileName);
            mTextKeyFile.Text = mDlgOpenKey.FileName;
        }


        private void mDlgOpenSingle_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GuiCommon.SetLastUsedDir(mDlgOpenSingle.FileName);
            mTextSingleFile.Text = mDlgOpenSingle.FileName;
        }


        private void mRadInternal_CheckedChanged(object sender, EventArgs e)
        {
            // This handler is attached only to the internal button. Because both main buttons
            // share mPnlMode, choosing either one changes the internal button, so it runs on every
            // mode switch and the sub-options follow the external button.
            mRadSeparate.Enabled = mRadExternal.Checked;
            mRadSingle.Enabled = mRadExternal.Checked;

            if (mRadExternal.Checked)
            {
                // default enable the PKCS #12 import
                mRadSingle.Checked = true;
            }
            else
            {
                // With internal chosen, neither sub-option stays selected.
                mRadSeparate.Checked = false;
                mRadSingle.Checked = false;
            }
        }


        private void valueChanged(object sender, EventArgs e)
        {
            // Wired to the TextChanged event of every text field on the external pages; every edit
            // re-checks Next and clears any old status message.
            updateNextExternal();

            mStatusLabel.Text = "";
        }



        #region Windows Form Designer generated code


        /// <summary>
        /// Holds designer-created components that Dispose releases together with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Disposes designer components only when called from Dispose(); the timer and extracted
        /// files are released in FormClosing instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
 
            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds all five pages at the same origin and size, all hidden at first; only selectPanel
        /// shows one of them.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CertImportWizard));
            mButtonNext = new System.Windows.Forms.Button();
            mButtonBack = new System.Windows.Forms.Button();
            mButtonCancel = new System.Windows.Forms.Button();
            mPnlMode = new System.Windows.Forms.Panel();
            mPnlExternal = new System.Windows.Forms.Panel();
            mRadSingle = new System.Windows.Forms.RadioButton();
            mRadSeparate = new System.Windows.Forms.RadioButton();
            mLblTitle1 = new System.Windows.Forms.Label();
            mLblMode1 = new System.Windows.Forms.Label();
            mRadExternal = new System.Windows.Forms.RadioButton();
            mRadInternal = new System.Windows.Forms.RadioButton();
            mPicVpn1 = new SmoothPictureBox();
            mLblInfo1 = new System.Windows.Forms.Label();
            mPnlInternal = new System.Windows.Forms.Panel();
            mLblTitle2 = new System.Windows.Forms.Label();
            mLblInternalInfo = new System.Windows.Forms.Label();
            mPicVpn2 = new SmoothPictureBox();
            mLblInfo2 = new System.Windows.Forms.Label();
            mPnlSingle = new System.Windows.Forms.Panel();
            mTextSingleConfirmPhrase = new System.Windows.Forms.TextBox();
            mLblSingleConfirmPhrase = new System.Windows.Forms.Label();
            mLblSingleInfo3 = new System.Windows.Forms.Label();
            mTextSinglePhrase = new System.Windows.Forms.TextBox();
            mLblSinglePhrase = new System.Windows.Forms.Label();
            mButtonSingleFile = new System.Windows.Forms.Button();
            mTextSinglePwd = new System.Windows.Forms.TextBox();
            mLblSinglePwd = new System.Windows.Forms.Label();
            mTextSingleFile = new System.Windows.Forms.TextBox();
            mLblSingleFile = new System.Windows.Forms.Label();
            mLblTitle3b = new System.Windows.Forms.Label();
            mPicVpn3 = new SmoothPictureBox();
            mLblInfo3b = new System.Windows.Forms.Label();
            mPnlSeparate = new System.Windows.Forms.Panel();
            mButtonKeyFile = new System.Windows.Forms.Button();
            mButtonCertFile = new System.Windows.Forms.Button();
            mTextKeyFile = new System.Windows.Forms.TextBox();
            mLblKeyFile = new System.Windows.Forms.Label();
            mTextCertFile = new System.Windows.Forms.TextBox();
            mLblCertFile = new System.Windows.Forms.Label();
            mPicVpn4 = new SmoothPictureBox();
            mLblTitle3 = new System.Windows.Forms.Label();
            mLblInfo3 = new System.Windows.Forms.Label();
            mPnlFinish = new System.Windows.Forms.Panel();
            mLblFinish2 = new System.Windows.Forms.Label();
            mLblFinish1 = new System.Windows.Forms.Label();
            mPicVpn5 = new SmoothPictureBox();
            mLblTitle4 = new System.Windows.Forms.Label();
            mDlgOpenInternal = new System.Windows.Forms.OpenFileDialog();
            mDlgOpenCert = new System.Windows.Forms.OpenFileDialog();
            mDlgOpenKey = new System.Windows.Forms.OpenFileDialog();
            mDlgOpenSingle = new System.Windows.Forms.OpenFileDialog();
            mStatus = new System.Windows.Forms.StatusStrip();
            mStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            mPnlMode.SuspendLayout();
            mPnlExternal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn1)).BeginInit();
            mPnlInternal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn2)).BeginInit();
            mPnlSingle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn3)).BeginInit();
            mPnlSeparate.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn4)).BeginInit();
            mPnlFinish.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn5)).BeginInit();
            mStatus.SuspendLayout();
            SuspendLayout();
            // 
            // mButtonNext
            // 
            mButtonNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mButtonNext.BackColor = System.Drawing.SystemColors.Control;
            mButtonNext.Location = new System.Drawing.Point(163, 351);
            mButtonNext.Name = "mButtonNext";
            // The three buttons are 23 high (the usual height): at 21 Mono draws no text on them.
            mButtonNext.Size = new System.Drawing.Size(65, 23);
            mButtonNext.TabIndex = 1;
            mButtonNext.Text = "&Next >";
            mButtonNext.UseVisualStyleBackColor = true;
            mButtonNext.Click += new System.EventHandler(mButtonNext_Click);
            // 
            // mButtonBack
            // 
            mButtonBack.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mButtonBack.BackColor = System.Drawing.SystemColors.Control;
            mButtonBack.DialogResult = DialogResult.Cancel;
            mButtonBack.Enabled = false;
            mButtonBack.Location = new System.Drawing.Point(98, 351);
            mButtonBack.Name = "mButtonBack";
            mButtonBack.Size = new System.Drawing.Size(65, 23);
            mButtonBack.TabIndex = 2;
            mButtonBack.Text = "< &Back";
            mButtonBack.UseVisualStyleBackColor = true;
            mButtonBack.Click += new System.EventHandler(mButtonBack_Click);
            // 
            // mButtonCancel
            // 
            mButtonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mButtonCancel.BackColor = System.Drawing.SystemColors.Control;
            mButtonCancel.DialogResult = DialogResult.Cancel;
            mButtonCancel.Location = new System.Drawing.Point(252, 351);
            mButtonCancel.Name = "mButtonCancel";
            mButtonCancel.Size = new System.Drawing.Size(65, 23);
            mButtonCancel.TabIndex = 3;
            mButtonCancel.Text = "&Cancel";
            mButtonCancel.UseVisualStyleBackColor = true;
            mButtonCancel.Click += new System.EventHandler(mButtonCancel_Click);
            // 
            // mPnlMode
            // 
            mPnlMode.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            mPnlMode.BackColor = System.Drawing.SystemColors.ControlLightLight;
            mPnlMode.Controls.Add(mPnlExternal);
            mPnlMode.Controls.Add(mLblTitle1);
            mPnlMode.Controls.Add(mLblMode1);
            mPnlMode.Controls.Add(mRadExternal);
            mPnlMode.Controls.Add(mRadInternal);
            mPnlMode.Controls.Add(mPicVpn1);
            mPnlMode.Controls.Add(mLblInfo1);
            mPnlMode.Location = new System.Drawing.Point(0, 0);
            mPnlMode.Margin = new Padding(0);
            mPnlMode.Name = "mPnlMode";
            mPnlMode.Size = new System.Drawing.Size(327, 340);
            mPnlMode.TabIndex = 20;
            mPnlMode.Visible = false;
            // 
            // mPnlExternal
            // 
            mPnlExternal.Controls.Add(mRadSingle);
            mPnlExternal.Controls.Add(mRadSeparate);
            mPnlExternal.Location = new System.Drawing.Point(51, 246);
            mPnlExternal.Name = "mPnlExternal";
            mPnlExternal.Size = new System.Drawing.Size(235, 50);
            mPnlExternal.TabIndex = 5;
            // 
            // mRadSingle
            // 
            mRadSingle.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mRadSingle.AutoSize = true;
            mRadSingle.Location = new System.Drawing.Point(3, 3);
            mRadSingle.Name = "mRadSingle";
            mRadSingle.Size = new System.Drawing.Size(92, 17);
            mRadSingle.TabIndex = 1;
            mRadSingle.Text = "PKCS #12 File";
            mRadSingle.UseVisualStyleBackColor = true;
            // 
            // mRadSeparate
            // 
            mRadSeparate.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mRadSeparate.AutoSize = true;
            mRadSeparate.Location = new System.Drawing.Point(3, 25);
            mRadSeparate.Name = "mRadSeparate";
            mRadSeparate.Size = new System.Drawing.Size(225, 17);
            mRadSeparate.TabIndex = 2;
            mRadSeparate.Text = "Separate Certificate and Private Key Files";
            mRadSeparate.UseVisualStyleBackColor = true;
            // 
            // mLblTitle1
            // 
            mLblTitle1.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblTitle1.Location = new System.Drawing.Point(72, 12);
            mLblTitle1.Name = "mLblTitle1";
            mLblTitle1.Size = new System.Drawing.Size(214, 50);
            mLblTitle1.TabIndex = 0;
            mLblTitle1.Text = "Welcome to the Import Certificate Wizard";
            mLblTitle1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mLblMode1
            // 
            mLblMode1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblMode1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblMode1.Location = new System.Drawing.Point(20, 125);
            mLblMode1.Name = "mLblMode1";
            mLblMode1.Size = new System.Drawing.Size(282, 58);
            mLblMode1.TabIndex = 0;
            mLblMode1.Text = "Select the Internal Certificate option if you created a certificate request for the certificate with Melteto VPN Client on this machine. Otherwise, select the External Certificate option.";
            // 
            // mRadExternal
            // 
            mRadExternal.AutoSize = true;
            mRadExternal.Location = new System.Drawing.Point(37, 225);
            mRadExternal.Name = "mRadExternal";
            mRadExternal.Size = new System.Drawing.Size(118, 17);
            mRadExternal.TabIndex = 2;
            mRadExternal.Text = "External Certificate";
            mRadExternal.UseVisualStyleBackColor = true;
            // 
            // mRadInternal
            // 
            mRadInternal.AutoSize = true;
            mRadInternal.Location = new System.Drawing.Point(37, 198);
            mRadInternal.Name = "mRadInternal";
            mRadInternal.Size = new System.Drawing.Size(116, 17);
            mRadInternal.TabIndex = 1;
            mRadInternal.Text = "Internal Certificate";
            mRadInternal.UseVisualStyleBackColor = true;
            mRadInternal.CheckedChanged += new System.EventHandler(mRadInternal_CheckedChanged);
            // 
            // mPicVpn1
            // 
            mPicVpn1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            mPicVpn1.Image = MainResources.VpnLogo;
            mPicVpn1.Location = new System.Drawing.Point(12, 12);
            mPicVpn1.Name = "mPicVpn1";
            mPicVpn1.Size = new System.Drawing.Size(50, 50);
            mPicVpn1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            mPicVpn1.TabIndex = 6;
            mPicVpn1.TabStop = false;
            // 
            // mLblInfo1
            // 
            mLblInfo1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblInfo1.AutoSize = true;
            mLblInfo1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblInfo1.Location = new System.Drawing.Point(20, 80);
            mLblInfo1.Name = "mLblInfo1";
            mLblInfo1.Size = new System.Drawing.Size(287, 26);
            mLblInfo1.TabIndex = 0;
            mLblInfo1.Text = "This wizard will guide you through the process of importing\r\na certificate to Melteto VPN Client.";
            // 
            // mPnlInternal
            // 
            mPnlInternal.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mPnlInternal.BackColor = System.Drawing.SystemColors.ControlLightLight;
            mPnlInternal.Controls.Add(mLblTitle2);
            mPnlInternal.Controls.Add(mLblInternalInfo);
            mPnlInternal.Controls.Add(mPicVpn2);
            mPnlInternal.Controls.Add(mLblInfo2);
            mPnlInternal.Location = new System.Drawing.Point(0, 0);
            mPnlInternal.Margin = new Padding(0);
            mPnlInternal.Name = "mPnlInternal";
            mPnlInternal.Size = new System.Drawing.Size(327, 340);
            mPnlInternal.TabIndex = 21;
            mPnlInternal.Visible = false;
            // 
            // mLblTitle2
            // 
            mLblTitle2.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblTitle2.Location = new System.Drawing.Point(72, 12);
            mLblTitle2.Name = "mLblTitle2";
            mLblTitle2.Size = new System.Drawing.Size(215, 50);
            mLblTitle2.TabIndex = 0;
            mLblTitle2.Text = "Import Internal Certificate";
            mLblTitle2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mLblInternalInfo
            // 
            mLblInternalInfo.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblInternalInfo.AutoSize = true;
            mLblInternalInfo.Location = new System.Drawing.Point(20, 172);
            mLblInternalInfo.Name = "mLblInternalInfo";
            mLblInternalInfo.Size = new System.Drawing.Size(241, 13);
            mLblInternalInfo.TabIndex = 0;
            mLblInternalInfo.Text = "Click Select to select the certificate file to import.";
            // 
            // mPicVpn2
            // 
            mPicVpn2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            mPicVpn2.Image = MainResources.VpnLogo;
            mPicVpn2.Location = new System.Drawing.Point(12, 12);
            mPicVpn2.Name = "mPicVpn2";
            mPicVpn2.Size = new System.Drawing.Size(50, 50);
            mPicVpn2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            mPicVpn2.TabIndex = 40;
            mPicVpn2.TabStop = false;
            // 
            // mLblInfo2
            // 
            mLblInfo2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblInfo2.AutoSize = true;
            mLblInfo2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblInfo2.Location = new System.Drawing.Point(20, 85);
            mLblInfo2.Name = "mLblInfo2";
            mLblInfo2.Size = new System.Drawing.Size(271, 65);
            mLblInfo2.TabIndex = 0;
            mLblInfo2.Text = resources.GetString("mLblInfo2.Text");
            // 
            // mPnlSingle
            // 
            mPnlSingle.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mPnlSingle.BackColor = System.Drawing.SystemColors.ControlLightLight;
            mPnlSingle.Controls.Add(mTextSingleConfirmPhrase);
            mPnlSingle.Controls.Add(mLblSingleConfirmPhrase);
            mPnlSingle.Controls.Add(mLblSingleInfo3);
            mPnlSingle.Controls.Add(mTextSinglePhrase);
            mPnlSingle.Controls.Add(mLblSinglePhrase);
            mPnlSingle.Controls.Add(mButtonSingleFile);
            mPnlSingle.Controls.Add(mTextSinglePwd);
            mPnlSingle.Controls.Add(mLblSinglePwd);
            mPnlSingle.Controls.Add(mTextSingleFile);
            mPnlSingle.Controls.Add(mLblSingleFile);
            mPnlSingle.Controls.Add(mLblTitle3b);
            mPnlSingle.Controls.Add(mPicVpn3);
            mPnlSingle.Controls.Add(mLblInfo3b);
            mPnlSingle.Location = new System.Drawing.Point(0, 0);
            mPnlSingle.Margin = new Padding(0);
            mPnlSingle.Name = "mPnlSingle";
            mPnlSingle.Size = new System.Drawing.Size(327, 340);
            mPnlSingle.TabIndex = 22;
            mPnlSingle.Visible = false;
            // 
            // mTextSingleConfirmPhrase
            // 
            mTextSingleConfirmPhrase.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mTextSingleConfirmPhrase.Location = new System.Drawing.Point(22, 268);
            mTextSingleConfirmPhrase.Name = "mTextSingleConfirmPhrase";
            mTextSingleConfirmPhrase.Size = new System.Drawing.Size(220, 21);
            mTextSingleConfirmPhrase.TabIndex = 5;
            mTextSingleConfirmPhrase.UseSystemPasswordChar = true;
            mTextSingleConfirmPhrase.TextChanged += new System.EventHandler(valueChanged);
            // 
            // mLblSingleConfirmPhrase
            // 
            mLblSingleConfirmPhrase.AutoSize = true;
            mLblSingleConfirmPhrase.Location = new System.Drawing.Point(20, 253);
            mLblSingleConfirmPhrase.Name = "mLblSingleConfirmPhrase";
            mLblSingleConfirmPhrase.Size = new System.Drawing.Size(106, 13);
            mLblSingleConfirmPhrase.TabIndex = 0;
            mLblSingleConfirmPhrase.Text = "Confirm Passphrase:";
            // 
            // mLblSingleInfo3
            // 
            mLblSingleInfo3.AutoSize = true;
            mLblSingleInfo3.Location = new System.Drawing.Point(30, 292);
            mLblSingleInfo3.Name = "mLblSingleInfo3";
            mLblSingleInfo3.Size = new System.Drawing.Size(224, 26);
            mLblSingleInfo3.TabIndex = 0;
            mLblSingleInfo3.Text = "Enter this passphrase when you are asked to\r\nauthenticate yourself.";
            // 
            // mTextSinglePhrase
            // 
            mTextSinglePhrase.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mTextSinglePhrase.Location = new System.Drawing.Point(22, 227);
            mTextSinglePhrase.Name = "mTextSinglePhrase";
            mTextSinglePhrase.Size = new System.Drawing.Size(220, 21);
            mTextSinglePhrase.TabIndex = 4;
            mTextSinglePhrase.UseSystemPasswordChar = true;
            mTextSinglePhrase.TextChanged += new System.EventHandler(valueChanged);
            // 
            // mLblSinglePhrase
            // 
            mLblSinglePhrase.AutoSize = true;
            mLblSinglePhrase.Location = new System.Drawing.Point(20, 212);
            mLblSinglePhrase.Name = "mLblSinglePhrase";
            mLblSinglePhrase.Size = new System.Drawing.Size(124, 13);
            mLblSinglePhrase.TabIndex = 0;
            mLblSinglePhrase.Text = "Private Key Passphrase:";
            // 
            // mButtonSingleFile
            // 
            mButtonSingleFile.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            mButtonSingleFile.Location = new System.Drawing.Point(246, 144);
            mButtonSingleFile.Name = "mButtonSingleFile";
            mButtonSingleFile.Size = new System.Drawing.Size(62, 23);
            mButtonSingleFile.TabIndex = 2;
            mButtonSingleFile.Text = "Browse...";
            mButtonSingleFile.UseVisualStyleBackColor = true;
            mButtonSingleFile.Click += new System.EventHandler(mButtonSingleFile_Click);
            // 
            // mTextSinglePwd
            // 
            mTextSinglePwd.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mTextSinglePwd.Location = new System.Drawing.Point(22, 186);
            mTextSinglePwd.Name = "mTextSinglePwd";
            mTextSinglePwd.Size = new System.Drawing.Size(220, 21);
            mTextSinglePwd.TabIndex = 3;
            mTextSinglePwd.UseSystemPasswordChar = true;
            mTextSinglePwd.TextChanged += new System.EventHandler(valueChanged);
            // 
            // mLblSinglePwd
            // 
            mLblSinglePwd.AutoSize = true;
            mLblSinglePwd.Location = new System.Drawing.Point(20, 171);
            mLblSinglePwd.Name = "mLblSinglePwd";
            mLblSinglePwd.Size = new System.Drawing.Size(108, 13);
            mLblSinglePwd.TabIndex = 0;
            mLblSinglePwd.Text = "PKCS #12 Password:";
            // 
            // mTextSingleFile
            // 
            mTextSingleFile.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mTextSingleFile.Location = new System.Drawing.Point(22, 145);
            mTextSingleFile.Name = "mTextSingleFile";
            mTextSingleFile.Size = new System.Drawing.Size(220, 21);
            mTextSingleFile.TabIndex = 1;
            mTextSingleFile.TextChanged += new System.EventHandler(valueChanged);
            // 
            // mLblSingleFile
            // 
            mLblSingleFile.AutoSize = true;
            mLblSingleFile.Location = new System.Drawing.Point(20, 130);
            mLblSingleFile.Name = "mLblSingleFile";
            mLblSingleFile.Size = new System.Drawing.Size(78, 13);
            mLblSingleFile.TabIndex = 0;
            mLblSingleFile.Text = "PKCS #12 File:";
            // 
            // mLblTitle3b
            // 
            mLblTitle3b.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblTitle3b.Location = new System.Drawing.Point(72, 12);
            mLblTitle3b.Name = "mLblTitle3b";
            mLblTitle3b.Size = new System.Drawing.Size(215, 50);
            mLblTitle3b.TabIndex = 0;
            mLblTitle3b.Text = "Import PKCS #12 File";
            mLblTitle3b.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mPicVpn3
            // 
            mPicVpn3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            mPicVpn3.Image = MainResources.VpnLogo;
            mPicVpn3.Location = new System.Drawing.Point(12, 12);
            mPicVpn3.Name = "mPicVpn3";
            mPicVpn3.Size = new System.Drawing.Size(50, 50);
            mPicVpn3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            mPicVpn3.TabIndex = 50;
            mPicVpn3.TabStop = false;
            // 
            // mLblInfo3b
            // 
            mLblInfo3b.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblInfo3b.AutoSize = true;
            mLblInfo3b.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblInfo3b.Location = new System.Drawing.Point(20, 77);
            mLblInfo3b.Name = "mLblInfo3b";
            mLblInfo3b.Size = new System.Drawing.Size(278, 39);
            mLblInfo3b.TabIndex = 0;
            mLblInfo3b.Text = "Specify the PKCS #12 file you want to import and enter\r\nthe file\'s password. Also enter a new passphrase for the\r\nprivate key.";
            // 
            // mPnlSeparate
            // 
            mPnlSeparate.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mPnlSeparate.BackColor = System.Drawing.SystemColors.ControlLightLight;
            mPnlSeparate.Controls.Add(mButtonKeyFile);
            mPnlSeparate.Controls.Add(mButtonCertFile);
            mPnlSeparate.Controls.Add(mTextKeyFile);
            mPnlSeparate.Controls.Add(mLblKeyFile);
            mPnlSeparate.Controls.Add(mTextCertFile);
            mPnlSeparate.Controls.Add(mLblCertFile);
            mPnlSeparate.Controls.Add(mPicVpn4);
            mPnlSeparate.Controls.Add(mLblTitle3);
            mPnlSeparate.Controls.Add(mLblInfo3);
            mPnlSeparate.Location = new System.Drawing.Point(0, 0);
            mPnlSeparate.Margin = new Padding(0);
            mPnlSeparate.Name = "mPnlSeparate";
            mPnlSeparate.Size = new System.Drawing.Size(327, 340);
            mPnlSeparate.TabIndex = 23;
            mPnlSeparate.Visible = false;
            // 
            // mButtonKeyFile
            // 
            mButtonKeyFile.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            mButtonKeyFile.Location = new System.Drawing.Point(246, 217);
            mButtonKeyFile.Name = "mButtonKeyFile";
            mButtonKeyFile.Size = new System.Drawing.Size(62, 23);
            mButtonKeyFile.TabIndex = 4;
            mButtonKeyFile.Text = "Browse...";
            mButtonKeyFile.UseVisualStyleBackColor = true;
            mButtonKeyFile.Click += new System.EventHandler(mButtonKeyFile_Click);
            // 
            // mButtonCertFile
            // 
            mButtonCertFile.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            mButtonCertFile.Location = new System.Drawing.Point(246, 167);
            mButtonCertFile.Name = "mButtonCertFile";
            mButtonCertFile.Size = new System.Drawing.Size(62, 23);
            mButtonCertFile.TabIndex = 2;
            mButtonCertFile.Text = "Browse...";
            mButtonCertFile.UseVisualStyleBackColor = true;
            mButtonCertFile.Click += new System.EventHandler(mButtonCertFile_Click);
            // 
            // mTextKeyFile
            // 
            mTextKeyFile.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mTextKeyFile.Location = new System.Drawing.Point(22, 218);
            mTextKeyFile.Name = "mTextKeyFile";
            mTextKeyFile.Size = new System.Drawing.Size(220, 21);
            mTextKeyFile.TabIndex = 3;
            mTextKeyFile.TextChanged += new System.EventHandler(valueChanged);
            // 
            // mLblKeyFile
            // 
            mLblKeyFile.AutoSize = true;
            mLblKeyFile.Location = new System.Drawing.Point(20, 203);
            mLblKeyFile.Name = "mLblKeyFile";
            mLblKeyFile.Size = new System.Drawing.Size(85, 13);
            mLblKeyFile.TabIndex = 0;
            mLblKeyFile.Text = "Private Key File:";
            // 
            // mTextCertFile
            // 
            mTextCertFile.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mTextCertFile.Location = new System.Drawing.Point(22, 168);
            mTextCertFile.Name = "mTextCertFile";
            mTextCertFile.Size = new System.Drawing.Size(220, 21);
            mTextCertFile.TabIndex = 1;
            mTextCertFile.TextChanged += new System.EventHandler(valueChanged);
            // 
            // mLblCertFile
            // 
            mLblCertFile.AutoSize = true;
            mLblCertFile.Location = new System.Drawing.Point(20, 153);
            mLblCertFile.Name = "mLblCertFile";
            mLblCertFile.Size = new System.Drawing.Size(80, 13);
            mLblCertFile.TabIndex = 0;
            mLblCertFile.Text = "Certificate File:";
            // 
            // mPicVpn4
            // 
            mPicVpn4.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            mPicVpn4.Image = MainResources.VpnLogo;
            mPicVpn4.Location = new System.Drawing.Point(12, 12);
            mPicVpn4.Name = "mPicVpn4";
            mPicVpn4.Size = new System.Drawing.Size(50, 50);
            mPicVpn4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            mPicVpn4.TabIndex = 43;
            mPicVpn4.TabStop = false;
            // 
            // mLblTitle3
            // 
            mLblTitle3.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblTitle3.Location = new System.Drawing.Point(72, 12);
            mLblTitle3.Name = "mLblTitle3";
            mLblTitle3.Size = new System.Drawing.Size(220, 50);
            mLblTitle3.TabIndex = 0;
            mLblTitle3.Text = "Import Separate Certificate and Private Key Files";
            mLblTitle3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mLblInfo3
            // 
            mLblInfo3.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblInfo3.AutoSize = true;
            mLblInfo3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblInfo3.Location = new System.Drawing.Point(20, 85);
            mLblInfo3.Name = "mLblInfo3";
            mLblInfo3.Size = new System.Drawing.Size(263, 39);
            mLblInfo3.TabIndex = 0;
            mLblInfo3.Text = "Two separate files are needed to import a certificate:\r\nthe certificate file and its private key file. Specify the\r\nfiles you want to import.";
            // 
            // mPnlFinish
            // 
            mPnlFinish.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mPnlFinish.BackColor = System.Drawing.SystemColors.ControlLightLight;
            mPnlFinish.Controls.Add(mLblFinish2);
            mPnlFinish.Controls.Add(mLblFinish1);
            mPnlFinish.Controls.Add(mPicVpn5);
            mPnlFinish.Controls.Add(mLblTitle4);
            mPnlFinish.Location = new System.Drawing.Point(0, 0);
            mPnlFinish.Margin = new Padding(0);
            mPnlFinish.Name = "mPnlFinish";
            mPnlFinish.Size = new System.Drawing.Size(327, 340);
            mPnlFinish.TabIndex = 24;
            mPnlFinish.Visible = false;
            // 
            // mLblFinish2
            // 
            mLblFinish2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblFinish2.Location = new System.Drawing.Point(20, 145);
            mLblFinish2.Name = "mLblFinish2";
            mLblFinish2.Size = new System.Drawing.Size(282, 45);
            mLblFinish2.TabIndex = 0;
            mLblFinish2.Text = "Click Finish to exit this wizard.";
            // 
            // mLblFinish1
            // 
            mLblFinish1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            mLblFinish1.Location = new System.Drawing.Point(20, 85);
            mLblFinish1.Name = "mLblFinish1";
            mLblFinish1.Size = new System.Drawing.Size(282, 50);
            mLblFinish1.TabIndex = 0;
            mLblFinish1.Text = "The certificate was successfully imported to Melteto VPN Client.";
            // 
            // mPicVpn5
            // 
            mPicVpn5.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            mPicVpn5.Image = MainResources.VpnLogo;
            mPicVpn5.Location = new System.Drawing.Point(12, 12);
            mPicVpn5.Name = "mPicVpn5";
            mPicVpn5.Size = new System.Drawing.Size(50, 50);
            mPicVpn5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            mPicVpn5.TabIndex = 48;
            mPicVpn5.TabStop = false;
            // 
            // mLblTitle4
            // 
            mLblTitle4.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            mLblTitle4.Location = new System.Drawing.Point(76, 12);
            mLblTitle4.Name = "mLblTitle4";
            mLblTitle4.Size = new System.Drawing.Size(222, 50);
            mLblTitle4.TabIndex = 0;
            mLblTitle4.Text = "You Have Now Completed the Wizard";
            mLblTitle4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mDlgOpenInternal
            // 
            mDlgOpenInternal.Filter = "Certificates (*.cer;*.crt;*.der;*.pem)|*.cer;*.crt;*.der;*.pem|All Files|*.*";
            mDlgOpenInternal.RestoreDirectory = true;
            mDlgOpenInternal.Title = "Import Internal Certificate...";
            mDlgOpenInternal.FileOk += new System.ComponentModel.CancelEventHandler(mDlgOpenInternal_FileOk);
            // 
            // mDlgOpenCert
            // 
            mDlgOpenCert.Filter = "Certificates (*.cer;*.crt;*.der;*.pem)|*.cer;*.crt;*.der;*.pem|All Files|*.*";
            mDlgOpenCert.RestoreDirectory = true;
            mDlgOpenCert.Title = "Import Certificate File...";
            mDlgOpenCert.FileOk += new System.ComponentModel.CancelEventHandler(mDlgOpenCert_FileOk);
            // 
            // mDlgOpenKey
            // 
            mDlgOpenKey.Filter = "Private Key Files (*.prv;*.pem;*.der)|*.prv;*.pem;*.der|All Files|*.*";
            mDlgOpenKey.RestoreDirectory = true;
            mDlgOpenKey.Title = "Import Private Key File...";
            mDlgOpenKey.FileOk += new System.ComponentModel.CancelEventHandler(mDlgOpenKey_FileOk);
            // 
            // mDlgOpenSingle
            // 
            mDlgOpenSingle.Filter = "PKCS #12 Files (*.pfx;*.p12)|*.pfx;*.p12|All Files|*.*";
            mDlgOpenSingle.RestoreDirectory = true;
            mDlgOpenSingle.Title = "Import PKCS #12 File...";
            mDlgOpenSingle.FileOk += new System.ComponentModel.CancelEventHandler(mDlgOpenSingle_FileOk);
            // 
            // mStatus
            // 
            mStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            mStatusLabel});
            mStatus.Location = new System.Drawing.Point(0, 382);
            mStatus.Name = "mStatus";
            mStatus.Size = new System.Drawing.Size(327, 22);
            mStatus.SizingGrip = false;
            mStatus.TabIndex = 25;
            mStatus.Text = "statusStrip1";
            // 
            // mStatusLabel
            // 
            mStatusLabel.Name = "mStatusLabel";
            mStatusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // CertImportWizard
            // 
            AcceptButton = mButtonNext;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            CancelButton = mButtonCancel;
            ClientSize = new System.Drawing.Size(327, 404);
            Controls.Add(mPnlMode);
            Controls.Add(mPnlSingle);
            Controls.Add(mPnlSeparate);
            Controls.Add(mPnlFinish);
            Controls.Add(mPnlInternal);
            Controls.Add(mStatus);
            Controls.Add(mButtonCancel);
            Controls.Add(mButtonBack);
            Controls.Add(mButtonNext);
            Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = MainResources.application;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CertImportWizard";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Import Certificate Wizard";
            mPnlMode.ResumeLayout(false);
            mPnlMode.PerformLayout();
            mPnlExternal.ResumeLayout(false);
            mPnlExternal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn1)).EndInit();
            mPnlInternal.ResumeLayout(false);
            mPnlInternal.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn2)).EndInit();
            mPnlSingle.ResumeLayout(false);
            mPnlSingle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn3)).EndInit();
            mPnlSeparate.ResumeLayout(false);
            mPnlSeparate.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(mPicVpn4)).EndInit();
            mPnlFinish.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(mPicVpn5)).EndInit();
            mStatus.ResumeLayout(false);
            mStatus.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }
        #endregion


    }
}
