namespace DialogLibrary
{
	/// <summary>
	/// The sign-in dialog calls the loading client makes, implemented by AuthDialogHandler.
	/// </summary>
	public interface IfAuthDialog
	{
		void showAuthenticationDialog(int pTimeout, long pAuthId, long pReauth, string pConfig, string pSecureIdMessage, string pSubject);
		void getAuthCredentials(long pAuthId, ref string pUsername, ref string pPassword);
		void cancelDialog(long pAuthId);
		void cancelAllDialogs();
		void authenticationResult(long pAuthId, int pSuccess);
		int getDialogResult(long pAuthId);
	}
}
