using System;

namespace DialogLibrary
{
	/// <summary>
	/// The backup-gateway dialog calls the loading client makes, implemented by
	/// BackupGwDialogHandler.
	/// </summary>
	public interface IfBackupGwDialog
	{
		void showBackupGwDialog(int pTimeout, String pPrimaryGateway, String pBackupGateways);
		int isDialogClosed();
		int getResult();
		void cancelDialog();
	}
}
