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
		}
		
		
		public void processBackupGwDialog()
		{
			mDialog = new BackupGwDialog(mTimeout, mPrimaryGateway, mBackupGateways);
			mResult = mDialog.ShowDialog();
		}
		
		
		public int isDialogClosed()
		{
			if (!mThread.IsAlive) {
				return 1;
			}
			
			return 0;
		}


		/// <summary>
		/// Clears the dialog reference so the next show does not try to cancel it. Call this after
		/// isDialogClosed returns 1.
		/// </summary>
		public int getResult()
		{
			mDialog = null;
			return (int) mResult;
		}
		
		
		public void cancelDialog()
		{
			if (mDialog == null) {
				return;
			}
			
			mDialog.Close();
			mDialog = null;
			
			while (mThread.IsAlive)
				Thread.Sleep(200);
		}
	}
}
