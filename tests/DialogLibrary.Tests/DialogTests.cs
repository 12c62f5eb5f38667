/*
 * Drives the three dialog handlers through their interfaces. A show call opens a dialog on the
 * handler's own thread, and the tests find that dialog among the application's open forms. They
 * type and click through Invoke on the dialog's thread, then poll the handler's integer results
 * until they settle. The static constructor points the Mono registry at a fresh temporary folder
 * and seeds the user names before any handler reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DialogLibrary;
using Microsoft.Win32;
using Xunit;

// The handlers keep their dialogs in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DialogTests
{
	/// <summary>
	/// Handlers return their results as ints, so the DialogResult values are cast once here for
	/// comparison.
	/// </summary>
	const int NONE = (int) DialogResult.None, OK = (int) DialogResult.OK, CANCEL = (int) DialogResult.Cancel;
	/// <summary>
	/// A unique folder per run keeps the seeded registry apart from other runs; the folder is
	/// deleted when the domain unloads.
	/// </summary>
	static readonly string sRegistry = Path.Combine(Path.GetTempPath(), "dialoglibrary-tests-" + Guid.NewGuid().ToString("N"));

	// Mono reads MONO_REGISTRY_PATH at its first registry access; this runs before any.
	static DialogTests()
	{
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", sRegistry);
		AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(sRegistry, true);
		// The first authentication test expects "alice", the first entry here, in the user name
		// box.
		using (RegistryKey vKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Melteto\VPN Client\Startup"))
			vKey.SetValue("UserNames", new string[] { "alice", "bob" });
	}

	static bool WaitFor(Func<bool> pCondition)
	{
		// Checks first, then sleeps 100 ms after each miss, so it returns false after 100 checks,
		// about 10 s.
		for (int i = 0; i < 100; i++, Thread.Sleep(100))
			if (pCondition())
				return true;
		return false;
	}

	// The visible dialogs of type T, each shown on its handler's thread.
	static T[] Shown<T>() where T : Form
	{
		// Only visible forms count, so a dialog that exists but is not shown is not returned.
		return Application.OpenForms.OfType<T>().Where(f => f.Visible).ToArray();
	}

	static T Open<T>() where T : Form
	{
		// Fails the test unless exactly one dialog of the type becomes visible within the wait.
		Assert.True(WaitFor(() => Shown<T>().Length == 1));
		return Shown<T>()[0];
	}

	// Runs pAction on the control's thread; returns the control's text (a status strip's first item).
	static string OnForm(Form pForm, string pControl, Action<Control> pAction = null)
	{
		// Controls belong to the dialog's thread, so the lookup, the action and the text read all
		// run inside Invoke. Find searches nested containers, and [0] throws when no control has
		// the name.
		return (string) pForm.Invoke((Func<string>) delegate {
			Control vControl = pForm.Controls.Find(pControl, true)[0];
			if (pAction != null)
				pAction(vControl);
			return vControl is StatusStrip ? ((StatusStrip) vControl).Items[0].Text : vControl.Text;
		});
	}

	static void Click(Form pForm, string pButton)
	{
		OnForm(pForm, pButton, c => ((Button) c).PerformClick());
	}

	[Fact]
	public void AuthDialogGivesTypedCredentialsAndClosesOnResult()
	{
		// After OK, the result reads OK and the credentials are the pre-filled user name and the
		// typed password. A success result for the same id then closes the dialog and the result
		// reads Cancel.
		IfAuthDialog vAuth = new AuthDialogHandler();
		vAuth.showAuthenticationDialog(60000, 1, 0, "gw", null, null);
		AuthenticationDialog vForm = Open<AuthenticationDialog>();
		Assert.Equal("alice", OnForm(vForm, "mTextUserName"));
		OnForm(vForm, "mTextPassword", c => c.Text = "secret");
		Click(vForm, "mButtonOk");
		Assert.Equal(OK, vAuth.getDialogResult(1));
		string vUser = null, vPassword = null;
		vAuth.getAuthCredentials(1, ref vUser, ref vPassword);
		Assert.Equal(new[] { "alice", "secret" }, new[] { vUser, vPassword });

		vAuth.authenticationResult(1, 1);
		Assert.Empty(Shown<AuthenticationDialog>());
		Assert.Equal(CANCEL, vAuth.getDialogResult(1));
	}

	[Fact]
	public void AuthWithSubjectAsksPassphraseAndSecondShowIsRetry()
	{
		IfAuthDialog vAuth = new AuthDialogHandler();
		// The backslash-escaped comma of the subject is shown unescaped, as "CN=a,b".
		vAuth.showAuthenticationDialog(60000, 2, 0, "gw", null, @"CN=a\,b");
		AuthenticationDialog vForm = Open<AuthenticationDialog>();
		Assert.Equal("CN=a,b", OnForm(vForm, "mTextSubjectName"));
		OnForm(vForm, "mTextPassphrase", c => c.Text = "pass");
		Click(vForm, "mButtonOk");
		string vUser = null, vPassword = null;
		vAuth.getAuthCredentials(2, ref vUser, ref vPassword);
		Assert.Equal("pass", vPassword);

		// A second show for the same id reuses the open form as a retry: the result goes back to
		// None and the status strip reports the wrong passphrase.
		vAuth.showAuthenticationDialog(60000, 2, 0, "gw", null, @"CN=a\,b");
		Assert.Equal(NONE, vAuth.getDialogResult(2));
		Assert.True(WaitFor(() => OnForm(vForm, "mStatusStrip") == "The passphrase was incorrect."));
		Assert.Single(Shown<AuthenticationDialog>());
		// Closes the dialog so later tests find none open.
		vAuth.cancelDialog(2);
	}

	[Fact]
	public void AuthUnknownIdReadsCancelAndLeavesCredentials()
	{
		// For an id that was never shown, every call leaves the credentials unchanged and the
		// result reads Cancel.
		IfAuthDialog vAuth = new AuthDialogHandler();
		string vUser = "u", vPassword = "p";
		vAuth.getAuthCredentials(99, ref vUser, ref vPassword);
		vAuth.cancelDialog(99);
		vAuth.authenticationResult(99, 0);
		Assert.Equal(new[] { "u", "p" }, new[] { vUser, vPassword });
		Assert.Equal(CANCEL, vAuth.getDialogResult(99));
	}

	[Fact]
	public void AuthCancelAndTimeoutEndAsCancel()
	{
		IfAuthDialog vAuth = new AuthDialogHandler();
		vAuth.showAuthenticationDialog(60000, 3, 0, "gw", null, null);
		vAuth.showAuthenticationDialog(60000, 4, 0, "gw", null, null);
		Assert.True(WaitFor(() => Shown<AuthenticationDialog>().Length == 2));
		// The later dialog first: under Mono a modal dialog stalls those shown before it.
		vAuth.cancelDialog(4);
		Assert.Equal(CANCEL, vAuth.getDialogResult(4));
		Assert.Equal(NONE, vAuth.getDialogResult(3));
		// cancelAllDialogs ends dialog 3, the one still open.
		vAuth.cancelAllDialogs();
		Assert.Equal(CANCEL, vAuth.getDialogResult(3));
		Assert.Empty(Shown<AuthenticationDialog>());

		// With a 300 ms timeout, the result reads Abort for a while and then Cancel.
		vAuth.showAuthenticationDialog(300, 5, 0, "gw", null, null);
		Assert.True(WaitFor(() => vAuth.getDialogResult(5) == (int) DialogResult.Abort));
		Assert.True(WaitFor(() => vAuth.getDialogResult(5) == CANCEL));
	}

	[Fact]
	public void AuthEndsRightAfterShowAndKeepsOkWhenTimeoutPassesDuringSuccessMessage()
	{
		IfAuthDialog vAuth = new AuthDialogHandler();
		// A cancel or result sent right after show, without waiting for the form to appear, must
		// still end as Cancel with no dialog left.
		vAuth.showAuthenticationDialog(60000, 6, 0, "gw", null, null);
		vAuth.cancelDialog(6);
		vAuth.showAuthenticationDialog(60000, 7, 0, "gw", null, null);
		vAuth.authenticationResult(7, 1);
		Assert.Equal(new[] { CANCEL, CANCEL }, new[] { vAuth.getDialogResult(6), vAuth.getDialogResult(7) });
		Assert.Empty(Shown<AuthenticationDialog>());

		// The 1.5 s timeout passes while "Authentication successful." shows for 2 s.
		vAuth.showAuthenticationDialog(1500, 8, 0, "gw", null, null);
		AuthenticationDialog vForm = Open<AuthenticationDialog>();
		OnForm(vForm, "mTextPassword", c => c.Text = "secret");
		Click(vForm, "mButtonOk");
		// The result is given to the form directly, not through the handler.
		vForm.authenticationResult(true);
		List<int> vResults = new List<int>();
		// Every polled value is recorded, so the test can show that Abort never appeared on the
		// way to Cancel.
		Assert.True(WaitFor(() => { vResults.Add(vAuth.getDialogResult(8)); return vResults.Last() == CANCEL; }));
		Assert.DoesNotContain((int) DialogResult.Abort, vResults);
	}

	[Fact]
	public void FingerprintDialogShowsSubjectAndFingerprintsAndGivesOk()
	{
		IfFpDialog vFp = new FpDialogHandler();
		vFp.showFingerprintDialog(60000, "msg", @"CN=a\,b", "AA:01", "BB:02", 1);
		FingerprintDialog vForm = Open<FingerprintDialog>();
		Assert.Equal(new[] { "CN=a,b", "AA:01", "BB:02" }, new[] { "mTextSubject", "mTextSha1", "mTextSha256" }.Select(n => OnForm(vForm, n)));
		// A warning starts on Cancel.
		Assert.Equal("mButtonCancel", (string) vForm.Invoke((Func<string>) (() => vForm.ActiveControl.Name)));
		// isDialogClosed gives 0 while the dialog is open and 1 once it has closed.
		Assert.Equal(0, vFp.isDialogClosed());
		Click(vForm, "mButtonOk");
		Assert.True(WaitFor(() => vFp.isDialogClosed() == 1));
		Assert.Equal(OK, vFp.getResult());
	}

	[Fact]
	public void BackupGwDialogListsBackupsAndGivesYes()
	{
		IfBackupGwDialog vBackup = new BackupGwDialogHandler();
		// The backup gateways arrive as one string, which is split on newlines into list items.
		vBackup.showBackupGwDialog(60000, "gw", "b1\nb2");
		BackupGwDialog vForm = Open<BackupGwDialog>();
		Assert.Equal(new object[] { "b1", "b2" }, (object[]) vForm.Invoke((Func<object[]>) (() =>
			((ListBox) vForm.Controls.Find("mListBoxBackupGateway", true)[0]).Items.Cast<object>().ToArray())));
		Click(vForm, "mButtonOk");
		Assert.True(WaitFor(() => vBackup.isDialogClosed() == 1));
		Assert.Equal(OK, vBackup.getResult());
	}

	[Fact]
	public void FpAndBackupCancelAndTimeoutGiveCancel()
	{
		IfFpDialog vFp = new FpDialogHandler();
		IfBackupGwDialog vBackup = new BackupGwDialogHandler();
		// One dialog at a time: under Mono a click on one of two modal dialogs shown together is
		// sometimes lost.
		vFp.showFingerprintDialog(60000, "msg", "CN=a", "AA", "BB", 0);
		Click(Open<FingerprintDialog>(), "mButtonCancel");
		Assert.True(WaitFor(() => vFp.isDialogClosed() == 1));
		vBackup.showBackupGwDialog(60000, "gw", "b1");
		Click(Open<BackupGwDialog>(), "mButtonCancel");
		Assert.True(WaitFor(() => vBackup.isDialogClosed() == 1));
		Assert.Equal(new[] { CANCEL, CANCEL }, new[] { vFp.getResult(), vBackup.getResult() });

		vFp.showFingerprintDialog(60000, "msg", "CN=a", "AA", "BB", 0);
		vBackup.showBackupGwDialog(60000, "gw", "b1");
		Open<FingerprintDialog>();
		Open<BackupGwDialog>();
		// The later dialog first: under Mono a modal dialog stalls those shown before it.
		vBackup.cancelDialog();
		vFp.cancelDialog();
		// cancelDialog has closed each dialog by the time it returns, since flags and results are
		// checked without waiting.
		Assert.Equal(new[] { 1, CANCEL, 1, CANCEL }, new[] { vFp.isDialogClosed(), vFp.getResult(), vBackup.isDialogClosed(), vBackup.getResult() });

		vFp.showFingerprintDialog(300, "msg", "CN=a", "AA", "BB", 0);
		vBackup.showBackupGwDialog(300, "gw", "b1");
		// Both dialogs time out after 300 ms; the sum reaches 2 only when both have closed.
		Assert.True(WaitFor(() => vFp.isDialogClosed() + vBackup.isDialogClosed() == 2));
		Assert.Equal(new[] { CANCEL, CANCEL }, new[] { vFp.getResult(), vBackup.getResult() });
	}

	[Fact]
	public void FpAndBackupCancelOnTheDialogThreadAndAnotherBackupHandlerCancelsTheDialog()
	{
		IfFpDialog vFp = new FpDialogHandler();
		IfBackupGwDialog vBackup1 = new BackupGwDialogHandler(), vBackup2 = new BackupGwDialogHandler();
		// This global setting is saved here and restored in finally, so other tests keep the old
		// behaviour.
		bool vCheck = Control.CheckForIllegalCrossThreadCalls;
		// A close from the test thread then throws instead of passing unnoticed.
		Control.CheckForIllegalCrossThreadCalls = true;
		try {
			vFp.showFingerprintDialog(60000, "msg", "CN=a", "AA", "BB", 0);
			Open<FingerprintDialog>();
			vFp.cancelDialog();
			vBackup1.showBackupGwDialog(60000, "gw", "b1");
			Open<BackupGwDialog>();
			// A second backup handler cancels the dialog the first one showed, because the
			// handlers keep their dialogs in static fields.
			vBackup2.cancelDialog();
			Assert.True(WaitFor(() => vBackup1.isDialogClosed() == 1));
			Assert.Equal(new[] { 1, CANCEL, CANCEL }, new[] { vFp.isDialogClosed(), vFp.getResult(), vBackup1.getResult() });
		} finally {
			Control.CheckForIllegalCrossThreadCalls = vCheck;
		}
	}

	[Fact]
	public void SmoothPictureBoxPaintsWithoutImage()
	{
		// Painting a SmoothPictureBox with no image set must not throw; DrawToBitmap paints the
		// whole control into a bitmap of its size.
		using (GUI.SmoothPictureBox vBox = new GUI.SmoothPictureBox())
		using (Bitmap vBitmap = new Bitmap(vBox.Width, vBox.Height))
			vBox.DrawToBitmap(vBitmap, new Rectangle(Point.Empty, vBox.Size));
	}
}
