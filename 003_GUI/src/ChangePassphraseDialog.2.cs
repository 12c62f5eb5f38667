using System;
using System.Windows.Forms;
using System.Timers;

namespace GUI
{
	public partial class ChangePassphraseDialog : Form
	{
		private static ChangePassphraseDialog mInstance;
		private string mKeyFileName;
		private KeyTool mKeytool;
		private System.Timers.Timer mProgressTimer;
		private const int mProgressInterval = 100;  // check status every 100 msec

		#region Construction and destruction
		private ChangePassphraseDialog()
		{
			InitializeComponent();
			FormClosing += new FormClosingEventHandler(ChangePassphraseDialog_FormClosing);
		}

		private void ChangePassphraseDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			if( mProgressTimer != null )
			{
				mProgressTimer.Dispose();
			}
			// Clearing the singleton makes the next ShowChangePassphraseDialog build a new form
			// instead of reusing this closed one.
			mInstance = null;
		}
		#endregion

		#region public

		public static void ShowChangePassphraseDialog( String keyFileName )
		{
			// Only one dialog exists at a time; a second request reuses it, replacing the key file
			// name and clearing all fields.
			if( mInstance == null )
			{
				mInstance = new ChangePassphraseDialog();
			}

			mInstance.mKeyFileName = keyFileName;
			mInstance.enableDialog( true );
			mInstance.initializeFields();
			mInstance.WindowState = FormWindowState.Normal;
			mInstance.Show();
			mInstance.Activate();
		}
		#endregion

		#region Private functions

		private void initializeFields()
		{
			mTextOldPassphrase.Text = "";
			mTextNewPassphrase.Text = "";
			mTextConfirmPassphrase.Text = "";
			mStatusLabel.Text = "";
			mTextOldPassphrase.Select();
		}

		private void mButtonOk_Click( object sender, EventArgs e )
		{
			if( GuiCommon.MatchPassphrases( mTextNewPassphrase.Text, mTextConfirmPassphrase.Text ) == false )
			{
				mStatusLabel.Text = "Error: The passphrases do not match.";
				mTextNewPassphrase.Focus();
				mTextNewPassphrase.Select();
				return;
			}
			mStatusLabel.Text = "Changing the passphrase...";
			// Cancel is disabled too, so the dialog cannot close while the keytool is still
			// working.
			enableDialog( false );
			mKeytool = new KeyTool( true );
			mKeytool.Change( GuiDefs.CERTIFICATE_PATH + this.mKeyFileName, mTextOldPassphrase.Text, mTextNewPassphrase.Text );

			// Start the timer. Note that timers only trigger once on their thread, so they must be restarted.
			mProgressTimer = new System.Timers.Timer();
			// Elapsed is marshalled onto the UI thread through this form, so checkProgress may
			// touch controls and Close() directly; removing it would raise the handler on a
			// thread-pool thread.
			mProgressTimer.SynchronizingObject = this;
			// With AutoReset off the timer fires once per Start, so a slow checkProgress can never
			// overlap the next tick; checkProgress restarts it while the keytool runs.
			mProgressTimer.AutoReset = false;
			mProgressTimer.Elapsed += new ElapsedEventHandler( this.checkProgress );
			mProgressTimer.Interval = mProgressInterval;
			mProgressTimer.Start();
		}

		private void mButtonCancel_Click( object sender, EventArgs e )
		{
			Close();
		}

		/// <summary>
		/// Picks the message by whether the old field is empty, and puts focus there for a retry.
		/// </summary>
		private string invalidOldPassphrase()
		{
			string errorMessage;
			if( String.IsNullOrEmpty( mTextOldPassphrase.Text ) )
			{
				errorMessage = "Error: Old passphrase is needed.";
			}
			else
			{
				errorMessage = "Error: Incorrect old passphrase.";
			}
			mTextOldPassphrase.Focus();
			mTextOldPassphrase.Select();
			return errorMessage;
		}

		// The keytool may take enough time to change the passphrase that we need to check its status in the background.
		private void checkProgress( Object pObject, EventArgs pEventArgs )
		{
			// Restart the timer if the process is still running.
			if( !mKeytool.Finished() )
			{
				// The form may have closed and disposed the timer between ticks, in which case it
				// is left stopped.
				if( mProgressTimer != null )
				{
					mProgressTimer.Start();
				}
				return;
			}

			// Stop the timer.
			mProgressTimer.Dispose();
			mProgressTimer = null;

			if( mKeytool.Successful() )
			{
				Close();
				return;
			}

			// Determine the problem.
			String guiErrorMessage = null;
			String operationOutput = null;
			bool logError = true;
			// Every failure path below re-enables input so the user can retry.
			enableDialog( true );
			if( mKeytool.KeyToolFailed() )
			{
				// The operation failed. Let's find out why.
				operationOutput = mKeytool.GetOutput();
				if( operationOutput.Contains( "Win32Exception" ) )
				{
					guiErrorMessage = "Error: Failed to start Keytool utility program.";
				}
				else if( operationOutput.Contains( "must provide passphrase" )
						|| operationOutput.Contains( "Invalid passphrase" ) )
				{
					// A wrong or missing old passphrase is a user mistake, not a fault, so it is
					// reported in the dialog but not logged.
					guiErrorMessage = invalidOldPassphrase();
					logError = false;
				}
				else if( operationOutput.Contains( "No such" ) )
				{
					guiErrorMessage = "Error: Private key has been removed.";
				}
				else if( operationOutput.Contains( "Permission denied" ) )
				{
					guiErrorMessage = "Error: Permission denied.";
				}
			}
			else if( mKeytool.PrivateKeyRefreshFailed() )
			{
				// refresh of private key in web server failed. Let's find out why.
				if( mKeytool.CSPContainerPassphraseInvalid() )
				{
					guiErrorMessage = invalidOldPassphrase();
					logError = false;
				}
				else if( mKeytool.CSPContainerRefreshFailedUnknown() )
				{
					guiErrorMessage = "Error: Failed to change CSP container password.";
				}
			}

			// Output that matches none of the known texts, or a failure of neither kind, falls
			// through to this generic message.
			if( guiErrorMessage == null )
			{
				guiErrorMessage = "Error: Operation failed for an unknown reason.";
			}

			// Report the error
			mStatusLabel.Text = guiErrorMessage;
			if( logError )
			{
				GuiCommon.LogMessage( "Failed to change passphrase: " + guiErrorMessage );	// Not localized; it's a log message.
				if( operationOutput != null )
				{
					GuiCommon.LogMessage( "Operation output: " + operationOutput );	// Not localized; it's a log message.
				}
			}
		}

		private void enableDialog( bool pEnable )
		{
			mTextOldPassphrase.Enabled = pEnable;
			mTextNewPassphrase.Enabled = pEnable;
			mTextConfirmPassphrase.Enabled = pEnable;
			mButtonOk.Enabled = pEnable;
			mButtonCancel.Enabled = pEnable;
		}

		private void textChanged( object sender, EventArgs e )
		{
			// Any edit clears a stale error or progress message.
			mStatusLabel.Text = "";
		}
		#endregion
	}
}
