/*
 * Keeps one shared list of authentication dialog handlers and routes every call to the entry whose
 * auth id matches. The first show for an id creates a handler, which starts its own dialog thread.
 * A later show for the same id is passed on as a retry. An entry is removed when a result is
 * delivered, when it is canceled, or when polling finds its dialog reports Cancel. Calls for an
 * unknown id do nothing, leave the ref arguments unchanged, or return Cancel.
 */
using System.Windows.Forms;
using System.Collections.ObjectModel;

namespace DialogLibrary
{
	public class AuthDialogHandler : IfAuthDialog
	{
        /// <summary>
        /// Static, so all instances of this class see the same handlers.
        /// </summary>
        private static Collection<AuthDialogThreadHandler> mDialogThreadHandlers = new Collection<AuthDialogThreadHandler>();

		public AuthDialogHandler()
		{
		}
		
		public void showAuthenticationDialog(int pTimeout, long pAuthId, long pReauth, string pConfig, string pSecureIdMessage, string pSubject)
		{
			AuthDialogThreadHandler vHandler = null;
			
			foreach (AuthDialogThreadHandler vListHandler in mDialogThreadHandlers) {
				if (vListHandler.getAuthId() == pAuthId) {
					vHandler = vListHandler;
					break;
				}
			}
			
			if (vHandler == null) {
				vHandler = new AuthDialogThreadHandler(pTimeout, pAuthId, pReauth, pConfig, pSubject);
				mDialogThreadHandlers.Add(vHandler);
			} else {
				// Only the message reaches a dialog that is already open; the timeout, reauth,
				// config and subject given here are ignored.
				vHandler.authenticationRetry(pSecureIdMessage);
			}
        }

        public void getAuthCredentials(long pAuthId, ref string pUsername, ref string pPassword)
		{
			foreach (AuthDialogThreadHandler vListHandler in mDialogThreadHandlers) {
				if (vListHandler.getAuthId() == pAuthId) {
					// If no handler matches, pUsername and pPassword keep the values the caller
					// passed in.
					pUsername = vListHandler.getDialog().getUsername();
					pPassword = vListHandler.getDialog().getPassword();
					break;
				}
			}
        }
        
		public void cancelDialog(long pAuthId)
		{
			foreach (AuthDialogThreadHandler vListHandler in mDialogThreadHandlers) {
				if (vListHandler.getAuthId() == pAuthId) {
					vListHandler.authenticationCanceled();
					// Removing inside the foreach works only because break leaves the loop at
					// once; the next enumeration step would throw.
					mDialogThreadHandlers.Remove(vListHandler);
					break;
				}
			}
        }

		public void cancelAllDialogs()
		{
			foreach(AuthDialogThreadHandler vListHandler in mDialogThreadHandlers) {
				// Each cancel blocks until that dialog's thread ends, so the dialogs close one
				// after another.
				vListHandler.authenticationCanceled();
			}
			mDialogThreadHandlers.Clear();
		}

		public void authenticationResult(long pAuthId, int pSuccess)
		{
			foreach (AuthDialogThreadHandler vListHandler in mDialogThreadHandlers) {
				if (vListHandler.getAuthId() == pAuthId) {
					// Any nonzero pSuccess counts as success.
					vListHandler.authenticationResult(pSuccess != 0);
					mDialogThreadHandlers.Remove(vListHandler);
					break;
				}
			}
		}

		public int getDialogResult(long pAuthId)
		{
			foreach (AuthDialogThreadHandler vListHandler in mDialogThreadHandlers) {
				if (vListHandler.getAuthId() == pAuthId) {
					DialogResult vDialogResult = vListHandler.getDialogResult();
					// A Cancel result drops the entry so the id can start a fresh dialog; other
					// results keep it for later calls.
					if (vDialogResult == DialogResult.Cancel)
						mDialogThreadHandlers.Remove(vListHandler);
					return (int) vDialogResult;
				}
			}
			// An unknown id looks the same to the caller as a canceled dialog.
			return (int) DialogResult.Cancel;
		}
	}
}
