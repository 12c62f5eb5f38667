/*
 * Shows one fingerprint dialog on a worker thread; the caller then checks isDialogClosed and reads
 * getResult. The dialog reference is static, so a new show from any instance first closes a dialog
 * that is still open. The show call returns only after the window exists. getResult returns the
 * DialogResult as an int, for example OK is 1 and Cancel is 2.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace DialogLibrary
{
	public class FpDialogHandler : IfFpDialog
	{
		/// <summary>
		/// This stays Cancel until a dialog finishes.
		/// </summary>
		private System.Windows.Forms.DialogResult mResult = System.Windows.Forms.DialogResult.Cancel;
		private Thread mThread;
		/// <summary>
		/// Static and shared by all instances; this is what lets a new show close a dialog opened
		/// by another instance.
		/// </summary>
		private static FingerprintDialog mDialog;
		private int mTimeout;
		private string mMessage;
		private string mSubject;
		private string mSha1;
		private string mSha256;
		private int mIsWarning;
		
		public FpDialogHandler()
		{
		}


		public void showFingerprintDialog(int pTimeout, string pMessage, string pSubject, string pSha1, string pSha256, int pIsWarning)
		{
			if (mDialog != null) {
				cancelDialog();
			}
			
			
			mTimeout = pTimeout;
			mMessage = pMessage;
			// An escaped comma in the subject becomes a plain comma.
			mSubject = pSubject != null ? pSubject.Replace("\\,", ",") : null;
			mSha1 = pSha1;
			mSha256 = pSha256;
			mIsWarning = pIsWarning;
			
			mThread = new Thread(processFpDialog);
			mThread.Start();
			// Returns once the dialog's window exists, so that a cancel or a new show can close it.
			while (mThread.IsAlive && (mDialog == null || !mDialog.IsHandleCreated))
				Thread.Sleep(10);
		}
		
		
		public void processFpDialog()
		{
			// The static field is set before ShowDialog so other threads can reach the form; the
			// local variable still allows Dispose after cancelDialog clears the field.
			FingerprintDialog vDialog = mDialog = new FingerprintDialog(mTimeout, mMessage, mSubject, mSha1, mSha256, mIsWarning);
			// This is set when ShowDialog returns, including after a timeout or a cancel, both of
			// which give Cancel.
			mResult = vDialog.ShowDialog();
			vDialog.Dispose();
		}
		
		
		public int isDialogClosed()
		{
			// The dialog counts as closed once its thread has ended.
			if (!mThread.IsAlive) {
				return 1;
			}
			
			return 0;
		}


		public int getResult()
		{
			// Only a dialog that is already disposed is forgotten, so the next show skips
			// canceling it; an open one stays referenced.
			if (mDialog != null && mDialog.IsDisposed)
				mDialog = null;
			return (int) mResult;
		}
		
		
		public void cancelDialog()
		{
			if (mDialog == null) {
				return;
			}
			
			// The form is closed on its own thread. A finished dialog has no window left to close.
			if (mDialog.IsHandleCreated)
				mDialog.BeginInvoke((MethodInvoker) mDialog.Close);
			// The field is cleared at once, so a repeated cancel returns early.
			mDialog = null;
			
			// This waits only on this instance's thread; mThread is null if this instance never
			// showed a dialog.
			while (mThread != null && mThread.IsAlive)
				Thread.Sleep(200);
		}
	}
}
