namespace DialogLibrary
{
	/// <summary>
	/// The fingerprint dialog calls the loading client makes, implemented by FpDialogHandler.
	/// </summary>
	public interface IfFpDialog
	{
		void showFingerprintDialog(int pTimeout, string pMessage, string pSubject, string pSha1, string pSha256, int pIsWarning);
		int isDialogClosed();
		int getResult();
		void cancelDialog();
	}
}
