/*
 * Keeps the settings for one authentication dialog and forwards retry, cancel and result calls
 * from other threads directly to the dialog object. The constructor checks every 10 ms until the
 * dialog object is set or the thread has died. The cancel and result calls check every 200 ms
 * until the thread has finished.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace DialogLibrary
{
	/// <summary>
	/// Runs one AuthenticationDialog on its own STA thread, keyed by an auth id. The constructor
	/// returns once the dialog exists. Calls that end the dialog block until that thread has exited.
	/// </summary>
	public class AuthDialogThreadHandler
	{
		private Thread mThread;
		private AuthenticationDialog mDialog;
		private int mTimeout;
		private long mAuthId;
		private long mReauth;
		private string mConfig;
		private string mSubject;
		
		public AuthDialogThreadHandler(int pTimeout, long pAuthId, long pReauth, string pConfig, string pSubject)
		{
			mDialog = null;
			mTimeout = pTimeout;
			mAuthId = pAuthId;
			mReauth = pReauth;
			mConfig = pConfig;
			// An escaped comma becomes plain, e.g. "CN=Lab\, East" is shown as "CN=Lab, East".
			mSubject = pSubject != null ? pSubject.Replace("\\,", ",") : null;
			mThread = new Thread(showDialog);
			// Windows Forms dialogs need a single-threaded apartment, and this must be set before
			// Start.
			mThread.SetApartmentState(ApartmentState.STA);
			mThread.Start(); 
			// The loop also ends if the thread dies first; mDialog then stays null, which
			// getDialogResult reports as None.
			while (mDialog == null && mThread.IsAlive)
				Thread.Sleep(10);
        }
        
        private void showDialog()
        {
			mDialog = new AuthenticationDialog(mTimeout, mAuthId, mReauth, mConfig, mSubject);
			// ShowDialog blocks until the form closes, and the thread exits after that.
			mDialog.ShowDialog();
        }
        
		public void authenticationCanceled()
		{
			mDialog.authenticationCanceled();
			while (mThread.IsAlive)
				Thread.Sleep(200);
		}
		
		public void authenticationResult(bool pSuccess)
		{
			mDialog.authenticationResult(pSuccess);
			while (mThread.IsAlive)
				Thread.Sleep(200);
		}
		
		public DialogResult getDialogResult()
		{
			if (mDialog == null)
				return DialogResult.None;
			
			// Once the thread has ended or the form is being disposed, the result is reported as
			// Cancel.
			if (mThread.IsAlive && !mDialog.Disposing)
				return mDialog.getDialogResult();
			else
				return DialogResult.Cancel;
		}
		
		public void authenticationRetry(string pSecureIdMessage)
		{
			mDialog.authenticationRetry(pSecureIdMessage);
		}
		
		public long getAuthId()
		{
			return mAuthId;
		}
		
		public AuthenticationDialog getDialog()
		{
			return mDialog;
		}
	}
}
