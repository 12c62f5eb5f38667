using System;
using System.Threading;

namespace DialogLibrary
{
	/// <summary>
	/// Runs one backup-gateway dialog at a time. The dialog reference is static, so a new show on
	/// any instance first closes the previous dialog.
	/// </summary>
	public class BackupGwDialogHandler : IfBackupGwDialog
	{
		private System.Windows.Forms.DialogResult mResult = System.Windows.Forms.DialogResult.Cancel;
		private Thread mThread;
		private static BackupGwDialog mDialog;
		private int mTimeout;
		private String mPrimaryGateway;
		private String mBackupGateways;
		
		public BackupGwDialogHandler()
		{
		}


		public void showBackupGwDialog(int pTimeout, String pPrimaryGateway, String pBackupGateways)
		{
			if (mDialog != null) {
				cancelDialog();
			}

			mTimeout = pTimeout;
			mPrimaryGateway = pPrimaryGateway;
			mBackupGateways = pBackupGateways;
			
			mThread = new Thread(processBackupGwDialog);
			mThread.Start();
			// Returns once the dialog's window exists, so that a cancel or a new show can close it.
			while (mThread.IsAlive && (mDialog == null || !mDialog.IsHandleCreated))
				Thread.Sleep(10);
		}
		
		
		public void processBackupGwDialog()
		{
			BackupGwDialog vDialog = mDialog = new BackupGwDialog(mTimeout, mPrimaryGateway, mBackupGateways);
			mResult = vDialog.ShowDialog();
			vDialog.Dispose();
		}
		
		
		public int isDialogClosed()
		{
			if (!mThread.IsAlive) {
				return 1;
			}
			
			return 0;
		}


		/// <summary>
		/// Clears the reference to a finished dialog so the next show does not try to cancel it, and
		/// leaves a dialog that another instance still shows. Call this after isDialogClosed
		/// returns 1.
		/// </summary>
		public int getResult()
		{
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
				mDialog.BeginInvoke((System.Windows.Forms.MethodInvoker) mDialog.Close);
			mDialog = null;
			
			// mThread is null when the dialog was shown by another instance.
			while (mThread != null && mThread.IsAlive)
				Thread.Sleep(200);
		}
	}
}
