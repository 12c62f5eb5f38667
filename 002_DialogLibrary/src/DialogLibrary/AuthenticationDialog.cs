/*
 * A modal login dialog that collects either a user name and password or, when a certificate
 * subject is given, a passphrase. It hands results back to its caller through getters. After OK is
 * clicked, the caller drives it with authenticationRetry, authenticationResult or
 * authenticationCanceled. Those methods only set state flags. A 500 ms state timer, run on the UI
 * thread, reads the flags in a fixed priority order, updates the status strip and controls, and
 * closes the form two seconds after a final message. A second timer, started when the form is
 * first shown, flags a timeout. SecureID prompts passed on retry rewrite the info and password
 * labels, and a taller info text enlarges the form.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.Drawing;
using General;
using Microsoft.Win32;

namespace DialogLibrary {

    public class AuthenticationDialog : Form {

        // Label definitions
        private const string REG_KEY_ROOT       = "SOFTWARE\\Melteto\\VPN Client";
        /// <summary>
        /// Appended to the root path to form the subkey that getStoredUserNames opens under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string REG_KEY_STARTUP    = "\\Startup\\";
        /// <summary>
        /// Read as an int with a default of 1, so stored names are offered unless this value exists
        /// and is 0.
        /// </summary>
        private const string REG_VALUE_REMEMBER_USER_NAMES = "RememberUserNames";
        /// <summary>
        /// Read as a string array; its order is kept, so the first entry becomes the prefilled user
        /// name.
        /// </summary>
        private const string REG_VALUE_USER_NAMES          = "UserNames";

        // member variables
        private bool mCertificate;
        /// <summary>
        /// Never changed after construction; getAuthId returns it so the caller can tell which
        /// request this dialog answers.
        /// </summary>
        private long mAuthId;
        /// <summary>
        /// Gateway name kept so authenticationRetry can rebuild the same info text as the
        /// constructor; null means a new gateway.
        /// </summary>
        private string mConfig;

        // timer variables
        private System.Timers.Timer mStateTimer;
        /// <summary>
        /// Interval is the constructor's pTimeout in ms. It is started in dialog_Shown and stopped
        /// by authenticationResult and authenticationCanceled, so only an unanswered, uncanceled
        /// attempt can time out.
        /// </summary>
        private System.Timers.Timer mAuthenticationTimer;

        // timer definitions
        private const int STATE_TIMER_INTERVAL      = 500;     // state timer interval in ms
        /// <summary>
        /// After a final message, the state timer switches to this interval, so the message stays
        /// up until the next tick closes the form.
        /// </summary>
        private const int FINAL_NOTIFICATION_INTERVAL = 2000;  // final notification interval in ms
        /// <summary>
        /// Used as a blocking sleep on the UI thread inside the closing handler.
        /// </summary>
        private const int VPN_DISABLE_ON_CLOSING_INTERVAL   = 250; // time interval in ms for giving the VPN Disable command enough time to make it to Engine

        /// <summary>
        /// The outcome the caller reads. It is None at start and after a retry, OK after a valid OK
        /// click, No on Cancel, Disable or a close with no button active, and Abort on timeout.
        /// </summary>
        private DialogResult mDialogResult;

        /// <summary>
        /// Names up to this length get a line break before "gateway" so the sentence splits over
        /// two lines; longer names stay in one string and rely on word wrap.
        /// </summary>
        private const int MAX_GW_NAME_SHORT_LENGTH = 22;

        // status message definitions
        private const int MAX_NUM_PROGRESS_DOTS = 4; // number of progress dots
        /// <summary>
        /// Tick counter for the progress dots; reset to 0 when OK is pressed.
        /// </summary>
        private int mProgressStep;

        /// <summary>
        /// These flags are written by the public methods and event handlers and read only by
        /// stateTimerEventProcessor, so a change shows up on the next state tick rather than at
        /// once.
        /// </summary>
        private bool mStateCloseNow;             // close the window on next opportunity
        private bool mStateTimedOut;             // authentication timed out
        private bool mStateAuthSuccessful;       // authentication successful
        private bool mStateAuthFailed;           // authentication not successful
        private bool mStateAuthCanceled;         // authentication canceled
        private bool mStateAuthRetry;            // authentication not successful, retry the authentication
        private bool mStateAuthInProgress;       // authentication in progress
        private bool mStateSecureId;             // secure id is going on
        private bool mStateSecureIdAccessDenied; // secure id access denied
        private string mSecureIdMsg;             // secure id message

        /// <summary>
        /// Tick count (100 ns units) taken at the OK click; compared with MIN_AUTH_IN_PROGRESS_TIME
        /// before a retry is shown.
        /// </summary>
        private long mOkPressedTime;
        private const long MIN_AUTH_IN_PROGRESS_TIME = 5000000; // 0.5 seconds in 100 ns

        #region Control Elements

        // Define all control elements here
        // (Form designer has a problem with changing the background of a button)
        private Button mButtonOk;
        private Button mButtonCancel;
        private TextBox mTextUserName;
        private Label mLabelInfo;
        private Label mLabelPassphrase;
        private TextBox mTextPassphrase;
        private Label mLabelSubjectName;
        private StatusStrip mStatusStrip;
        private ToolStripStatusLabel mStatusLabel;
        private TextBox mTextPassword;
        private Label mLabelUserName;
        private Label mLabelPassword;
        private Panel mPanelUserName;
        private Panel mPanelCertificate;
        private TextBox mTextSubjectName;
        private Label mLabelTitle;
        private Label mLabelTitleUnderline;
        private Label mLabelInfoExtra;
        private Button mButtonDisable;
        private ToolTip mToolTip;
        private System.ComponentModel.IContainer components;

        #endregion
        // images for Disable Button
        Image mImgDisable;
        /// <summary>
        /// Shown while the Disable button is hovered or has focus; mImgDisable is shown otherwise.
        /// </summary>
        Image mImgDisableRed;

        /// <summary>
        /// pTimeout is the timeout in ms. pReauth 2 or 1 picks the renewal or expiry text, and any
        /// other value picks the new-connection text. A non-null pSubject, even an empty one,
        /// selects certificate mode. Timers are only created here and start when the form is shown.
        /// </summary>
        public AuthenticationDialog(int pTimeout, long pAuthId, long pReauth, string pConfig, string pSubject)
        {
            mAuthId = pAuthId;
            mConfig = pConfig;

            // Must run first, because every following step uses controls that it creates.
            InitializeComponent();

            // Configure dynamic components

            // obtain scale factor
            SizeF scaleFactor = Utils.GetScaleFactor(this);

            // Both icons are rendered at 16 px scaled by the DPI factor, so the button image
            // matches the scaled layout.
            mImgDisable = Utils.GetImageFromIcon(DialogLibrary.Properties.Resources.disable_row, 16, scaleFactor);
            mImgDisableRed = Utils.GetImageFromIcon(DialogLibrary.Properties.Resources.invalid, 16,scaleFactor);
            mButtonDisable.BackgroundImage = mImgDisable;
            mButtonDisable.MouseEnter += new EventHandler(mButtonDisable_MouseEnter);
            mButtonDisable.MouseLeave += new EventHandler(mButtonDisable_MouseLeave);

            // Focus changes swap the same images as hovering, so keyboard users also see the
            // highlight.
            mButtonDisable.GotFocus += new EventHandler(mButtonDisable_GotFocus);
            mButtonDisable.LostFocus += new EventHandler(mButtonDisable_LostFocus);	
			
            // Resize the layout if necessary  
            mLabelInfo.TextChanged += new EventHandler(mLabelInfo_TextChanged);

            // Configure static components
            if (pReauth == 2) {
				this.mLabelInfoExtra.Text = "Renewing your VPN connection credentials.";
			}
			else if (pReauth == 1) { 
				this.mLabelInfoExtra.Text = "Your VPN connection credentials have expired.";
			}
			
			else {
				this.mLabelInfoExtra.Text = "Establishing new VPN connection.";
			}
            if (pConfig != null) {
                if (pConfig.Length <= MAX_GW_NAME_SHORT_LENGTH) {
                    // Setting Text fires mLabelInfo_TextChanged, which was attached just above, so
                    // the form can already grow here.
                    this.mLabelInfo.Text = "Please authenticate yourself to\r\ngateway " + pConfig + ".";
                }
                else {
                    this.mLabelInfo.Text = "Please authenticate yourself to gateway " + pConfig + ".";
                }
            }
            else {
                this.mLabelInfo.Text = "Please authenticate yourself\r\nto the new gateway.";
            }
            // Certificate mode is decided only by pSubject being non-null; mCertificate stays
            // false otherwise.
            this.mTextSubjectName.Text = "";     // certificate
            if (pSubject != null) {
                mCertificate = true;
                this.mTextSubjectName.Text = pSubject;
            }

            // Auto-complete is only set up in user-name mode. Prefilling the first stored name
            // makes setComponentsEnabled put the initial focus on the password box.
            if (!mCertificate) {
                // auto completion of user name
                AutoCompleteStringCollection userNames = new AutoCompleteStringCollection();
                getStoredUserNames(userNames);
                this.mTextUserName.AutoCompleteMode = AutoCompleteMode.Suggest;
                this.mTextUserName.AutoCompleteSource = AutoCompleteSource.CustomSource;
                this.mTextUserName.AutoCompleteCustomSource = userNames;
                if (userNames.Count > 0) {
                    this.mTextUserName.Text = userNames[0];
                }
            }

            // Both panels sit at the same location, so exactly one of them is visible.
            this.mPanelCertificate.Visible = this.mCertificate;
            this.mPanelUserName.Visible = !this.mCertificate;

            setStatusMessage("");  // will clear data
            // Enables the fields for the active mode and sets the initial focus.
            setComponentsEnabled(true);

            // Timer to perform final close
            this.Shown += new EventHandler(this.dialog_Shown);

            this.mStateTimer = new System.Timers.Timer();
            // SynchronizingObject marshals Elapsed onto the form's thread, so the handlers can
            // touch controls directly.
            this.mStateTimer.SynchronizingObject = this;
            this.mStateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.stateTimerEventProcessor);
            this.mStateTimer.Interval = STATE_TIMER_INTERVAL;

            this.mAuthenticationTimer = new System.Timers.Timer();
            this.mAuthenticationTimer.SynchronizingObject = this;
            this.mAuthenticationTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.authenticationTimerEventProcessor);
            this.mAuthenticationTimer.Interval = pTimeout;

            // The closing handler disposes both timers and the form itself.
            this.FormClosing += new FormClosingEventHandler(this.AuthenticationDialog_Closing);
        }


        // get user names stored in the RememberUserNames registry key
        private static void getStoredUserNames(AutoCompleteStringCollection pUserNames) {
            string regKeyStartUp = REG_KEY_ROOT + REG_KEY_STARTUP;
            // Opened read-only; if the key is missing, nothing is added and the user name starts
            // empty.
            RegistryKey regKeyStartupRO = Registry.LocalMachine.OpenSubKey(regKeyStartUp);
            if (regKeyStartupRO != null) {
                // The value is cast straight to int, so it must be stored as a DWORD.
                int rememberNames = (int)regKeyStartupRO.GetValue(REG_VALUE_REMEMBER_USER_NAMES, 1);
                if (rememberNames != 0) {
                    // GetValue returns null when the value is absent, which the next check skips.
                    string[] userNames = (string[])regKeyStartupRO.GetValue(REG_VALUE_USER_NAMES);
                    if (userNames != null) {
                        for (int i = 0; i < userNames.Length; i++) {
                            pUserNames.Add(userNames[i]);
                        }
                    }
                }
                // Closed only on the path where the key was opened.
                regKeyStartupRO.Close();
            }
        }

        private void mButtonDisable_MouseEnter(object sender, EventArgs e)
        {
            mButtonDisable.BackgroundImage = mImgDisableRed;
        }

        private void mButtonDisable_MouseLeave(object sender, EventArgs e)
        {
            // keep the highlighted image while the button has the focus
            if (mButtonDisable.Focused == false)
            {
                mButtonDisable.BackgroundImage = mImgDisable;
            }
        }

        private void mButtonDisable_GotFocus(object sender, EventArgs e)
        {
            mButtonDisable.BackgroundImage = mImgDisableRed;
        }

        /// <summary>
        /// Resets the image even if the pointer is still over the button.
        /// </summary>
        private void mButtonDisable_LostFocus(object sender, EventArgs e)
        {
            mButtonDisable.BackgroundImage = mImgDisable;
        }

        #region Dialog-level event handlers
        /// <summary>
        /// If the active control at close is not a Button, the result is forced to No and the UI
        /// thread sleeps briefly. On either path both timers and the form are then disposed, so no
        /// further Elapsed events reach a closed form.
        /// </summary>
        private void AuthenticationDialog_Closing(object sender, FormClosingEventArgs e)
        {
            // If the the browser or tray apps are closed during auth, we want to disable the VPN.
            // If the Logout or Enable/Disable context menu commands are selected, these processes will be terminated and 
            // DVPNClient will disable the VPN.
            // At this point we don't know whether the user wants to disable the VPN or not and we 
            // can't just throw a dialog - more specifically we don't have an owner or want to cause the tray app 
            // to hang
			if ((sender as Form).ActiveControl is Button == false)
            {
                // take something routine low risk and take 250ms or so to return
                // this will give DVPNClient enough time to send the VPN Disable message to Engine
				mDialogResult = DialogResult.No;
                Thread.Sleep(VPN_DISABLE_ON_CLOSING_INTERVAL);
            }
	
			this.mStateTimer.Dispose();
            this.mAuthenticationTimer.Dispose();
            this.Dispose();
        }

        /// <summary>
        /// Checks flags in priority order: close now, timed out, canceled, failed, successful,
        /// retry, in progress. For example, if a timeout and a success are both flagged, the
        /// timeout message wins. Each final state shows its message, sets a two-second interval and
        /// sets mStateCloseNow, so the following tick calls Close.
        /// </summary>
        private void stateTimerEventProcessor(Object pObject, EventArgs pEventArgs)
        {
            if (this.mStateCloseNow)
            {
                Close();
                return;
            }

            if (this.mStateTimedOut)
            {
                setComponentsEnabled(false);
                setStatusMessage("Authentication timed out.");
                this.mStateTimer.Interval = FINAL_NOTIFICATION_INTERVAL;
                this.mStateCloseNow = true;
                return;
            }

            if (this.mStateAuthCanceled)
            {
                setComponentsEnabled(false);
                setStatusMessage("Authentication canceled.");
                this.mStateTimer.Interval = FINAL_NOTIFICATION_INTERVAL;
                this.mStateCloseNow = true;
                return;
            }

            if (this.mStateAuthFailed)
            {
                setComponentsEnabled(false);
                setStatusMessage("Authentication failed.");
                this.mStateTimer.Interval = FINAL_NOTIFICATION_INTERVAL;
                this.mStateCloseNow = true;
                return;
            }

            if (this.mStateAuthSuccessful)
            {
                if (this.mCertificate)
                {
                    setStatusMessage("The passphrase was correct.");
                }
                else
                {
                    setStatusMessage("Authentication successful.");
                }
                this.mStateTimer.Interval = FINAL_NOTIFICATION_INTERVAL;
                this.mStateCloseNow = true;
                return;
            }

            if (this.mStateAuthRetry)
            {
                // A retry is held back until half a second after OK; ticks are 100 ns, so that is
                // 5,000,000 ticks. If a retry arrives 0.2 s after OK, this tick only advances the
                // dots, and a later tick shows the retry.
                if ((DateTime.Now).Ticks - mOkPressedTime < MIN_AUTH_IN_PROGRESS_TIME)
                {
                    setStatusMessageAuthInProgress(false); 
                    return;
                }

                // A SecureID prompt reshapes the labels; otherwise a plain retry message is chosen
                // by mode.
                if (this.mStateSecureId) {
                    updateSecureIdMode();
                }
                else if (this.mCertificate) {
                    setStatusMessage("The passphrase was incorrect.");  // certificate
                }
                else {
                    setStatusMessage("Authentication failed, try again.");
                }
                this.Activate();     // steal focus
                // Clearing the flag makes the retry run once. The result returns to None until the
                // next OK, the secret fields are emptied, and input is re-enabled.
                this.mStateAuthRetry = false;
                this.mDialogResult = DialogResult.None;
                clearAllFields();
                setComponentsEnabled(true);
                return;
            }

            // Runs on every tick while waiting, so the dots advance every 500 ms.
            if (mStateAuthInProgress) {
                setStatusMessageAuthInProgress(false); 
            }
        }


        /// <summary>
        /// Only flags the timeout and sets Abort; the next state tick shows the message and starts
        /// the close.
        /// </summary>
        private void authenticationTimerEventProcessor(Object pObject, EventArgs pEventArgs)
        {
            this.mStateTimedOut     = true;
            this.mDialogResult      = DialogResult.Abort;
        }

        public long getAuthId()
        {
            return mAuthId;
        }

        public DialogResult getDialogResult()
        {
            return mDialogResult;
        }

        /// <summary>
        /// User name is required except in SecureID mode. Password is required unless SecureID mode
        /// and access denied are both set. In certificate mode the passphrase is required. A failed
        /// check just moves focus to the empty field and leaves the state unchanged.
        /// </summary>
        private void OK_Click(object sender, EventArgs e)
        {
            if (!this.mCertificate) {
                if ((!mStateSecureId) && (this.mTextUserName.Text == "")) {
                    this.mTextUserName.Focus();
                    return;
                }
                if ((!mStateSecureId || !mStateSecureIdAccessDenied) && (this.mTextPassword.Text == "")) {
                    this.mTextPassword.Focus();
                    return;
                }
            }
            else {
                if (this.mTextPassphrase.Text == "") {
                    this.mTextPassphrase.Focus();
                    return;
                }
            }

            // Locks input, restarts the dots at step 0, marks the attempt as in progress so
            // authenticationRetry is accepted, and records the time for the retry delay.
            setComponentsEnabled(false);
            setStatusMessageAuthInProgress(true);
            this.mStateAuthInProgress = true;
            this.mDialogResult = DialogResult.OK;
            mOkPressedTime = (DateTime.Now).Ticks;
        }

        /// <summary>
        /// Both timers start here, so the timeout counts from first display, not from construction.
        /// </summary>
        private void dialog_Shown(object sender, EventArgs e)
        {
            this.mStateTimer.Start();
            this.mAuthenticationTimer.Start();
            Activate();
        }

        /// <summary>
        /// Cancel and Disable both record No and then follow the same cancel path.
        /// </summary>
        private void mButtonCancel_Click(object sender, EventArgs e)
        {
            this.mDialogResult = DialogResult.No;
            authenticationCanceled();
        }


        private void mButtonDisable_Click(object sender, EventArgs e)
        {
            this.mDialogResult = DialogResult.No;
            authenticationCanceled();
        }
        #endregion

        #region Dialog helper functions

        /// <summary>
        /// The user name is kept, so a retry only needs the secret re-entered.
        /// </summary>
        private void clearAllFields()
        {
            this.mTextPassword.Text = "";
            this.mTextPassphrase.Text = "";
        }

        /// <summary>
        /// Only the active mode's fields can be enabled; the other mode's fields are always
        /// disabled. With SecureID access denied, OK stays disabled and Cancel becomes the accept
        /// button, so Enter cancels.
        /// </summary>
        private void setComponentsEnabled(bool pEnabled)
        {
            // controls interactions especially toggling name/cert fields
            if (!this.mCertificate)
            {
                enableUserNameFields(pEnabled);
                enableCertificateFields(false);
            }
            else
            {
                enableUserNameFields(false);
                enableCertificateFields(pEnabled);
            }

            if (pEnabled && this.mStateSecureIdAccessDenied) {
                mButtonOk.Enabled = false;
                mButtonCancel.Enabled = true;
                mButtonCancel.Focus();
                mButtonDisable.Enabled = mButtonCancel.Enabled;
                this.AcceptButton = mButtonCancel;
            }
            else {
                this.mButtonOk.Enabled = pEnabled;
                this.mButtonCancel.Enabled = pEnabled;
                this.mButtonDisable.Enabled = this.mButtonCancel.Enabled;
            }

            if (pEnabled)
            {
                if (this.mCertificate) {
                    mTextPassphrase.Focus();
                    mTextPassphrase.Select();
                }
                else {
                    // Focus goes to the user name only when it is empty and not locked by
                    // SecureID; otherwise it goes to the password box.
                    if ((this.mTextUserName.Text.Length == 0) && (!this.mStateSecureId)) {
                        this.mTextUserName.Focus();
                        this.mTextUserName.Select();
                    }
                    else {
                        this.mTextPassword.Focus();
                        this.mTextPassword.Select();
                    }
                }
            }
        }

        /// <summary>
        /// Disabling always applies. Enabling skips the user name during SecureID, which keeps the
        /// name fixed, and skips the password when access is denied.
        /// </summary>
        private void enableUserNameFields(bool pEnable) {
            if (!pEnable || !this.mStateSecureId) {
                this.mTextUserName.Enabled = pEnable;
            }
            if (!pEnable || !mStateSecureIdAccessDenied) {
                this.mTextPassword.Enabled = pEnable;
            }
        }

        private void enableCertificateFields(bool pEnable) {
            this.mTextPassphrase.Enabled = pEnable;
        }

        /// <summary>
        /// The dot count follows a rising and falling pattern. Steps 0 to 3 give 0, 1, 2 and 3
        /// dots. Steps 4 to 7 fall into an odd block and give 4 minus the remainder, which is 4, 3,
        /// 2 and 1. Step 8 starts again at 0.
        /// </summary>
        private void setStatusMessageAuthInProgress(bool pStart) {
            if (pStart) {
                this.mProgressStep = 0;
            }

            int dotCount = this.mProgressStep % MAX_NUM_PROGRESS_DOTS;
            if ((this.mProgressStep / MAX_NUM_PROGRESS_DOTS) % 2 == 1) {
                dotCount = MAX_NUM_PROGRESS_DOTS - dotCount;
            }
            this.mProgressStep++;
            
            string msg = "Authentication in progress.";
            for (int i = 0; i < dotCount; i++) {
                 msg = msg + ".";
            }
            setStatusMessage(msg);
        }

        /// <summary>
        /// Null is shown as an empty status.
        /// </summary>
        private void setStatusMessage(string pMessage)
        {
            if (pMessage == null)
            {
                this.mStatusLabel.Text = "";
                return;
            }

            this.mStatusLabel.Text = pMessage;
        }
        #endregion

        /// <summary>
        /// Normalizes mSecureIdMsg, which must be non-null. Line breaks become spaces, one trailing
        /// NUL is removed, the text is trimmed, one trailing colon is removed, and a period is
        /// added after a final ASCII letter. For example, "Enter PASSCODE:\r\n" becomes "Enter
        /// PASSCODE: ", then "Enter PASSCODE:", then "Enter PASSCODE", and finally "Enter
        /// PASSCODE.".
        /// </summary>
        private void updateSecureIdMode()
        {
            string msg= mSecureIdMsg;
            setStatusMessage("");       

            msg = msg.Replace("\r\n", " ");
            msg = msg.Replace("\r", " ");
            msg = msg.Replace("\n", " ");
            // The NUL check comes before Trim, so a NUL is only removed when it is the very last
            // character.
            if (msg.EndsWith("\0")) {
                msg = msg.Substring(0, msg.Length - 1);
            }
            msg = msg.Trim();
            if (msg.EndsWith(":")) {
                msg = msg.Substring(0, msg.Length - 1);
            }
            char lastChar = msg[msg.Length - 1];
            if (((lastChar >= 'A') && (lastChar <= 'Z')) || (lastChar >= 'a') && (lastChar <= 'z')) {
                msg += ("."); 
            }

            mStateSecureIdAccessDenied = false;
            // The check is case-insensitive and matches anywhere in the text; the flag is
            // recomputed on every SecureID retry.
            if (msg.ToLower().Contains("access denied")) {
                mStateSecureIdAccessDenied = true;
            }

            {
                if (!this.mStateSecureIdAccessDenied) 
                {
                    // The first matching phrase wins, checked in the order below. For example,
                    // "Enter your new PIN" gives "New PIN:", and text with no known phrase keeps
                    // "Passcode:".
                    string pwdText = "Passcode:";
                    if (msg.ToLower().Contains("passcode")) {
                        pwdText = "Passcode:";
                    }
                    else if (msg.ToLower().Contains("tokencode") || msg.ToLower().Contains("token code")) {
                        pwdText = "Tokencode:";
                    }
                    else if (msg.ToLower().Contains("new pin")) {
                        pwdText = "New PIN:";
                    }
                    else if (msg.ToLower().Contains("would you")) {
                        pwdText = "Answer:";
                    }
                    else if (msg.ToLower().Contains("username and password"))    // nextTOKEN
                    {
                        pwdText = "Password:";
                    }
                    this.mLabelPassword.Text = pwdText;
                }

                // Assigning the text may enlarge the form through mLabelInfo_TextChanged.
                this.mLabelInfo.Text = msg;
            }
        }

        /// <summary>
        /// Measures the text word-wrapped at the label's width with unlimited height. If it needs
        /// more height than the label has, the form and label grow by the full measured height, not
        /// by the difference, and the controls below move down by the same amount. For example, a
        /// 30 px label and a 39 px measurement grow the label to 69 px and move the panels from y
        /// 81 to 120. Nothing ever shrinks back.
        /// </summary>
        private void mLabelInfo_TextChanged(object sender, EventArgs e)
        {
            // When text changes:
            // 1. Check if the control is now large enough to contain the text
            // 2. If not, calculate how much larger it needs to be, and resize the form accordingly

            // By default: the size provided (excluding enough height to fit the text) is within border
            // (width) and is wholy inclusive of any and all text
            Size textSize = new Size(mLabelInfo.Width, Int32.MaxValue);
            textSize = System.Windows.Forms.TextRenderer.MeasureText(mLabelInfo.Text, mLabelInfo.Font, textSize, TextFormatFlags.WordBreak);

            // Multi-line text support plus the generous width provision currently in place for the mLabelInfo
            // control does not make this exceedingly easy.
            // Currently, the authentication screen cannot fit more than one line of 
            // displayed text because the width of the dialog is too small. Even if we increased it as much as 
            // possible to its full horizontal size, because we dynamically add this many (without placing 
            // restraints on how much) to what used to be the minimum dialog size
            // we know that in reality only single line text display is supported since the dialog will keep 
            // "ballooning"/"growing longer" eery time a new line of text is added.
            // As such, the line
            //     if (mLabelInfo.Height < textSize.Height)
            // is somewhat redundant because the legal maximum size of this control has already been expanded by an amount
            // equal to the newly measured text. We leave it in as a precaution in case we let the user create 
            // multi-line text and further expand this control.

            if (mLabelInfo.Height < textSize.Height)
            {
                this.Height += textSize.Height;
                mLabelInfo.Height += textSize.Height;

                // Anonymous function for shifting a point
                Func<Point, int, Point> shiftPointY =
                    delegate(Point pOriginal, int offset)
                    {
                        return new Point(pOriginal.X, pOriginal.Y + offset);
                    };

                mPanelUserName.Location     = shiftPointY(mPanelUserName.Location, textSize.Height);
                mPanelCertificate.Location  = shiftPointY(mPanelCertificate.Location, textSize.Height);
                mButtonOk.Location          = shiftPointY(mButtonOk.Location, textSize.Height);
                mButtonCancel.Location      = shiftPointY(mButtonCancel.Location, textSize.Height);
				mButtonDisable.Location		= shiftPointY(mButtonDisable.Location, textSize.Height);
                mStatusStrip.Location       = shiftPointY(mStatusStrip.Location, textSize.Height);
            }     
        }

        #region Public Methods
        /// <summary>
        /// Ignored unless an attempt is in progress, which means after OK and before a result. A
        /// non-null message switches to SecureID mode. A null message restores the standard info
        /// and password labels. The retry itself is shown by the state timer.
        /// </summary>
        public void authenticationRetry(string pSecureIdMessage) {
            if (this.mStateAuthInProgress) {
                if (pSecureIdMessage != null) {
                    mStateSecureId = true;
                    mSecureIdMsg = pSecureIdMessage;
                }
                else {
                    mStateSecureId = false;
                    mSecureIdMsg = null;

                    // Same text choice as the constructor, so a plain retry looks like the first
                    // prompt.
                    if (this.mConfig != null) {
                        if (this.mConfig.Length <= MAX_GW_NAME_SHORT_LENGTH) {
                            this.mLabelInfo.Text = "Please authenticate yourself to\r\ngateway " + this.mConfig + ".";
                        }
                        else {
                            this.mLabelInfo.Text = "Please authenticate yourself to gateway " + this.mConfig + ".";
                        }
                    }
                    else {
                        this.mLabelInfo.Text = "Please authenticate yourself\r\nto the new gateway.";
                    }
                    this.mLabelPassword.Text = "Password:";
                }


                this.mDialogResult = DialogResult.None;
                this.mStateAuthRetry = true;
                this.mStateAuthInProgress = false;
            }
        }


        /// <summary>
        /// Stops the timeout so it cannot replace the outcome with Abort. It does not set
        /// mDialogResult; the Cancel and Disable handlers set No before calling it.
        /// </summary>
        public void authenticationCanceled()
        {
            this.mAuthenticationTimer.Stop();
            this.mStateAuthCanceled    = true;
            this.mStateAuthInProgress  = false;
        }

        /// <summary>
        /// pSuccess true flags success, and false flags failure. Exactly one of the two ends up
        /// set, and the state timer shows it and then closes.
        /// </summary>
        public void authenticationResult(bool pSuccess)
        {
            // The timeout must not turn the outcome into Abort during the final message.
            this.mAuthenticationTimer.Stop();
            this.mStateAuthInProgress  = false;
            this.mStateAuthSuccessful  = pSuccess;
            this.mStateAuthFailed      = !pSuccess;
        }

        /// <summary>
        /// Returns the box text in both modes; in certificate mode that box is hidden.
        /// </summary>
        public string getUsername()
        {
            return this.mTextUserName.Text;
        }

        /// <summary>
        /// Returns the passphrase in certificate mode and the password otherwise.
        /// </summary>
        public string getPassword()
        {
            if (mCertificate) {
                return this.mTextPassphrase.Text;
            }

            return this.mTextPassword.Text;
        }
        #endregion

        /// <summary>
        /// Also disposes the tooltip held in components before the base form cleans up its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Initialize control elements
        /// <summary>
        /// Builds the fixed 258 by 202 layout. Both panels are placed at y 81 and the constructor
        /// shows only one of them. Buttons sit at y 150 and the status strip at y 180; these
        /// positions are the ones mLabelInfo_TextChanged shifts. DPI autoscaling then adjusts
        /// everything.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mButtonOk = new System.Windows.Forms.Button();
            this.mButtonCancel = new System.Windows.Forms.Button();
            this.mTextUserName = new System.Windows.Forms.TextBox();
            this.mLabelInfo = new System.Windows.Forms.Label();
            this.mLabelPassphrase = new System.Windows.Forms.Label();
            this.mTextPassphrase = new System.Windows.Forms.TextBox();
            this.mLabelSubjectName = new System.Windows.Forms.Label();
            this.mStatusStrip = new System.Windows.Forms.StatusStrip();
            this.mStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.mTextPassword = new System.Windows.Forms.TextBox();
            this.mLabelUserName = new System.Windows.Forms.Label();
            this.mLabelPassword = new System.Windows.Forms.Label();
            this.mPanelUserName = new System.Windows.Forms.Panel();
            this.mPanelCertificate = new System.Windows.Forms.Panel();
            this.mTextSubjectName = new System.Windows.Forms.TextBox();
            this.mLabelTitle = new System.Windows.Forms.Label();
            this.mLabelTitleUnderline = new System.Windows.Forms.Label();
            this.mLabelInfoExtra = new System.Windows.Forms.Label();
            this.mButtonDisable = new System.Windows.Forms.Button();
            this.mToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.mStatusStrip.SuspendLayout();
            this.mPanelUserName.SuspendLayout();
            this.mPanelCertificate.SuspendLayout();
            this.SuspendLayout();
            // 
            // mButtonOk
            // 
            this.mButtonOk.BackColor = System.Drawing.SystemColors.Control;
            this.mButtonOk.Location = new System.Drawing.Point(94, 150);
            this.mButtonOk.Name = "mButtonOk";
            this.mButtonOk.Size = new System.Drawing.Size(60, 23);
            this.mButtonOk.TabIndex = 5;
            this.mButtonOk.Text = "&OK";
            this.mButtonOk.UseVisualStyleBackColor = true;
            this.mButtonOk.Click += new System.EventHandler(this.OK_Click);
            // 
            // mButtonCancel
            // 
            this.mButtonCancel.BackColor = System.Drawing.SystemColors.Control;
            this.mButtonCancel.Location = new System.Drawing.Point(159, 150);
            this.mButtonCancel.Name = "mButtonCancel";
            this.mButtonCancel.Size = new System.Drawing.Size(60, 23);
            this.mButtonCancel.TabIndex = 6;
            this.mButtonCancel.Text = "&Cancel";
            this.mButtonCancel.UseVisualStyleBackColor = true;
            this.mButtonCancel.Click += new System.EventHandler(this.mButtonCancel_Click);
            // 
            // mTextUserName
            // 
            this.mTextUserName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mTextUserName.Location = new System.Drawing.Point(80, 8);
            this.mTextUserName.Name = "mTextUserName";
            this.mTextUserName.Size = new System.Drawing.Size(167, 21);
            this.mTextUserName.TabIndex = 3;
            // 
            // mLabelInfo
            // 
            this.mLabelInfo.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.mLabelInfo.AutoEllipsis = true;
            this.mLabelInfo.BackColor = System.Drawing.Color.Transparent;
            this.mLabelInfo.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelInfo.Location = new System.Drawing.Point(11, 53);
            this.mLabelInfo.Name = "mLabelInfo";
            this.mLabelInfo.Size = new System.Drawing.Size(237, 30);
            this.mLabelInfo.TabIndex = 6;
            this.mLabelInfo.Text = "Please authenticate yourself to gateway";
            this.mLabelInfo.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // mLabelPassphrase
            // 
            this.mLabelPassphrase.AutoSize = true;
            this.mLabelPassphrase.BackColor = System.Drawing.SystemColors.Control;
            this.mLabelPassphrase.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelPassphrase.Location = new System.Drawing.Point(9, 40);
            this.mLabelPassphrase.Name = "mLabelPassphrase";
            this.mLabelPassphrase.Size = new System.Drawing.Size(66, 13);
            this.mLabelPassphrase.TabIndex = 9;
            this.mLabelPassphrase.Text = "Passphrase:";
            // 
            // mTextPassphrase
            // 
            this.mTextPassphrase.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mTextPassphrase.Location = new System.Drawing.Point(93, 37);
            this.mTextPassphrase.Name = "mTextPassphrase";
            this.mTextPassphrase.PasswordChar = '*';
            this.mTextPassphrase.Size = new System.Drawing.Size(154, 21);
            this.mTextPassphrase.TabIndex = 6;
            // 
            // mLabelSubjectName
            // 
            this.mLabelSubjectName.AutoSize = true;
            this.mLabelSubjectName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelSubjectName.Location = new System.Drawing.Point(9, 11);
            this.mLabelSubjectName.Name = "mLabelSubjectName";
            this.mLabelSubjectName.Size = new System.Drawing.Size(77, 13);
            this.mLabelSubjectName.TabIndex = 11;
            this.mLabelSubjectName.Text = "Subject Name:";
            // 
            // mStatusStrip
            // 
            this.mStatusStrip.AutoSize = false;
            this.mStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mStatusLabel});
            this.mStatusStrip.Location = new System.Drawing.Point(0, 180);
            this.mStatusStrip.Name = "mStatusStrip";
            this.mStatusStrip.Size = new System.Drawing.Size(258, 22);
            this.mStatusStrip.SizingGrip = false;
            this.mStatusStrip.Stretch = false;
            this.mStatusStrip.TabIndex = 14;
            // 
            // mStatusLabel
            // 
            this.mStatusLabel.Name = "mStatusLabel";
            this.mStatusLabel.Size = new System.Drawing.Size(0, 17);
            this.mStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mTextPassword
            // 
            this.mTextPassword.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mTextPassword.Location = new System.Drawing.Point(80, 37);
            this.mTextPassword.Name = "mTextPassword";
            this.mTextPassword.PasswordChar = '*';
            this.mTextPassword.Size = new System.Drawing.Size(167, 21);
            this.mTextPassword.TabIndex = 4;
            // 
            // mLabelUserName
            // 
            this.mLabelUserName.AutoSize = true;
            this.mLabelUserName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelUserName.Location = new System.Drawing.Point(9, 11);
            this.mLabelUserName.Name = "mLabelUserName";
            this.mLabelUserName.Size = new System.Drawing.Size(63, 13);
            this.mLabelUserName.TabIndex = 4;
            this.mLabelUserName.Text = "User Name:";
            // 
            // mLabelPassword
            // 
            this.mLabelPassword.AutoSize = true;
            this.mLabelPassword.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelPassword.Location = new System.Drawing.Point(9, 40);
            this.mLabelPassword.Name = "mLabelPassword";
            this.mLabelPassword.Size = new System.Drawing.Size(57, 13);
            this.mLabelPassword.TabIndex = 6;
            this.mLabelPassword.Text = "Password:";
            // 
            // mPanelUserName
            // 
            this.mPanelUserName.Controls.Add(this.mLabelPassword);
            this.mPanelUserName.Controls.Add(this.mLabelUserName);
            this.mPanelUserName.Controls.Add(this.mTextPassword);
            this.mPanelUserName.Controls.Add(this.mTextUserName);
            this.mPanelUserName.Location = new System.Drawing.Point(0, 81);
            this.mPanelUserName.Name = "mPanelUserName";
            this.mPanelUserName.Size = new System.Drawing.Size(258, 62);
            this.mPanelUserName.TabIndex = 15;
            // 
            // mPanelCertificate
            // 
            this.mPanelCertificate.Controls.Add(this.mTextSubjectName);
            this.mPanelCertificate.Controls.Add(this.mLabelSubjectName);
            this.mPanelCertificate.Controls.Add(this.mTextPassphrase);
            this.mPanelCertificate.Controls.Add(this.mLabelPassphrase);
            this.mPanelCertificate.Location = new System.Drawing.Point(0, 81);
            this.mPanelCertificate.Name = "mPanelCertificate";
            this.mPanelCertificate.Size = new System.Drawing.Size(258, 62);
            this.mPanelCertificate.TabIndex = 16;
            // 
            // mTextSubjectName
            // 
            this.mTextSubjectName.BackColor = System.Drawing.SystemColors.Control;
            this.mTextSubjectName.Enabled = false;
            this.mTextSubjectName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mTextSubjectName.Location = new System.Drawing.Point(93, 8);
            this.mTextSubjectName.Name = "mTextSubjectName";
            this.mTextSubjectName.ReadOnly = true;
            this.mTextSubjectName.Size = new System.Drawing.Size(154, 21);
            this.mTextSubjectName.TabIndex = 5;
            // 
            // mLabelTitle
            // 
            this.mLabelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mLabelTitle.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(67)))), ((int)(((byte)(102)))));
            this.mLabelTitle.Location = new System.Drawing.Point(6, 9);
            this.mLabelTitle.Name = "mLabelTitle";
            this.mLabelTitle.Size = new System.Drawing.Size(246, 16);
            this.mLabelTitle.TabIndex = 20;
            this.mLabelTitle.Text = "Melteto VPN Client";
            this.mLabelTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            //
            // mLabelTitleUnderline
            //
            this.mLabelTitleUnderline.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mLabelTitleUnderline.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mLabelTitleUnderline.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(67)))), ((int)(((byte)(102)))));
            this.mLabelTitleUnderline.Location = new System.Drawing.Point(7, 14);
            this.mLabelTitleUnderline.Name = "mLabelTitleUnderline";
            this.mLabelTitleUnderline.Size = new System.Drawing.Size(246, 16);
            this.mLabelTitleUnderline.TabIndex = 21;
            this.mLabelTitleUnderline.Text = "_________________________";
            this.mLabelTitleUnderline.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // mLabelInfoExtra
            // 
            this.mLabelInfoExtra.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mLabelInfoExtra.Location = new System.Drawing.Point(11, 38);
            this.mLabelInfoExtra.Name = "mLabelInfoExtra";
            this.mLabelInfoExtra.Size = new System.Drawing.Size(237, 15);
            this.mLabelInfoExtra.TabIndex = 22;
            this.mLabelInfoExtra.Text = "Your VPN connection credentials have expired.";
            this.mLabelInfoExtra.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // mButtonDisable
            // 
            this.mButtonDisable.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.mButtonDisable.ForeColor = System.Drawing.SystemColors.ControlText;
            this.mButtonDisable.Location = new System.Drawing.Point(224, 150);
            this.mButtonDisable.Name = "mButtonDisable";
            this.mButtonDisable.Size = new System.Drawing.Size(23, 23);
            this.mButtonDisable.TabIndex = 7;
            this.mToolTip.SetToolTip(this.mButtonDisable, "Disable VPN");
            this.mButtonDisable.UseVisualStyleBackColor = true;
            this.mButtonDisable.Click += new System.EventHandler(this.mButtonDisable_Click);
            // 
            // AuthenticationDialog
            // 
            this.AcceptButton = this.mButtonOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(258, 202);
            this.Controls.Add(this.mButtonDisable);
            this.Controls.Add(this.mLabelInfoExtra);
            this.Controls.Add(this.mPanelUserName);
            this.Controls.Add(this.mLabelTitle);
            this.Controls.Add(this.mStatusStrip);
            this.Controls.Add(this.mLabelInfo);
            this.Controls.Add(this.mButtonCancel);
            this.Controls.Add(this.mButtonOk);
            this.Controls.Add(this.mLabelTitleUnderline);
            this.Controls.Add(this.mPanelCertificate);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = DialogLibrary.Properties.Resources.application;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthenticationDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "User Authentication";
            this.mStatusStrip.ResumeLayout(false);
            this.mStatusStrip.PerformLayout();
            this.mPanelUserName.ResumeLayout(false);
            this.mPanelUserName.PerformLayout();
            this.mPanelCertificate.ResumeLayout(false);
            this.mPanelCertificate.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
