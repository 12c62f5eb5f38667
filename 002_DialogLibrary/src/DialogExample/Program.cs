// Example only: stands in for the VPN client that loads DialogLibrary.dll. It shows one dialog
// through IfAuthDialog, IfFpDialog or IfBackupGwDialog, polls it as the client does and prints
// what comes back.
//   DialogExample auth [subject]   sign-in (with a subject: certificate passphrase)
//   DialogExample fp [warning]     gateway fingerprint (info icon, or warning icon)
//   DialogExample backup           switch to a backup gateway
// DIALOG_TIMEOUT_MS sets the timeout (default 60000). For auth the gateway's answer is read from
// stdin after OK: y = success (also at end of input), n = failure, r = retry, c = cancel.
using System;
using System.Threading;
using System.Windows.Forms;
using DialogLibrary;

namespace DialogExample
{
	static class Program
	{
		private const long AUTH_ID = 1;

		static int Main(string[] pArgs)
		{
			string vTimeout = Environment.GetEnvironmentVariable("DIALOG_TIMEOUT_MS");
			int vTimeoutMs = vTimeout != null ? int.Parse(vTimeout) : 60000;
			string vMode = pArgs.Length > 0 ? pArgs[0] : "";

			if (vMode == "auth") {
				runAuth(vTimeoutMs, pArgs.Length > 1 ? pArgs[1] : null);
			} else if (vMode == "fp") {
				IfFpDialog vFp = new FpDialogHandler();
				bool vWarning = pArgs.Length > 1 && pArgs[1] == "warning";
				vFp.showFingerprintDialog(vTimeoutMs, vWarning ? "The gateway's certificate could not be verified." : "You connect to this gateway for the first time.",
					"CN=vpn.example.com,O=Example\\, Inc.", "0A:1B:2C:3D:4E:5F:60:71:82:93:A4:B5:C6:D7:E8:F9:0A:1B:2C:3D",
					"00:11:22:33:44:55:66:77:88:99:AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99:AA:BB:CC:DD:EE:FF", vWarning ? 1 : 0);
				while (vFp.isDialogClosed() == 0)
					Thread.Sleep(200);
				Console.WriteLine("getResult: " + (DialogResult) vFp.getResult());
			} else if (vMode == "backup") {
				IfBackupGwDialog vBackup = new BackupGwDialogHandler();
				vBackup.showBackupGwDialog(vTimeoutMs, "vpn.example.com", "backup1.example.com\nbackup2.example.com");
				while (vBackup.isDialogClosed() == 0)
					Thread.Sleep(200);
				Console.WriteLine("getResult: " + (DialogResult) vBackup.getResult());
			} else {
				Console.Error.WriteLine("usage: DialogExample auth [subject] | fp [warning] | backup");
				return 1;
			}
			return 0;
		}

		private static void runAuth(int pTimeoutMs, string pSubject)
		{
			IfAuthDialog vAuth = new AuthDialogHandler();
			vAuth.showAuthenticationDialog(pTimeoutMs, AUTH_ID, 0, "vpn.example.com", null, pSubject);
			int vLast = -1;
			while (true) {
				int vResult = vAuth.getDialogResult(AUTH_ID);
				if (vResult != vLast)
					Console.WriteLine("getDialogResult: " + (DialogResult) vResult);
				vLast = vResult;
				// Cancel: the dialog has closed (or the id is unknown).
				if (vResult == (int) DialogResult.Cancel)
					return;
				if (vResult == (int) DialogResult.OK) {
					string vUser = null, vPassword = null;
					vAuth.getAuthCredentials(AUTH_ID, ref vUser, ref vPassword);
					Console.WriteLine("getAuthCredentials: user '" + vUser + "', password '" + vPassword + "'");
					Console.Write("gateway answer (y/n/r/c): ");
					string vAnswer = Console.ReadLine();
					if (vAnswer == "r") {
						// The same id again is a retry: the open dialog asks once more.
						vAuth.showAuthenticationDialog(pTimeoutMs, AUTH_ID, 0, "vpn.example.com", null, pSubject);
						continue;
					}
					if (vAnswer == "c")
						vAuth.cancelDialog(AUTH_ID);
					else
						vAuth.authenticationResult(AUTH_ID, vAnswer == "n" ? 0 : 1);
					Console.WriteLine("dialog closed");
					return;
				}
				Thread.Sleep(200);
			}
		}
	}
}
