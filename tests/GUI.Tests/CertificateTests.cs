/*
 * Exercises the certificate parts of the GUI: the import wizard, the change passphrase dialog,
 * PKCS #12 extraction, CertView output parsing and certificate request creation. Each test
 * instance works in its own material folder under the test root. There openssl makes keys,
 * requests and certificates signed by a test CA that is created once in the root. The forms are
 * driven on the test thread through reflection on their private fields and handlers.
 * Application.DoEvents pumps messages while background work finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

namespace GUI.Tests
{
    // The import wizard and the change passphrase dialog, with the openssl stand-ins.
    public class CertificateTests : IDisposable
    {
        /// <summary>
        /// Acceptance is judged by this exact finish text.
        /// </summary>
        private const string mImported = "The certificate was successfully imported to Melteto VPN Client.";
        /// <summary>
        /// A new folder per test instance keeps the files of different tests apart. openssl runs
        /// inside it, so "../ca.key" and "../ca.crt" reach the CA in the root.
        /// </summary>
        private readonly string mMaterial;
        /// <summary>
        /// Created on first use by showWizard and disposed with the test.
        /// </summary>
        private PropertiesDialog mParent;

        public CertificateTests()
        {
            TestEnvironment.Init();
            setPaths();
            mMaterial = Path.Combine(TestEnvironment.Root, "material-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mMaterial);
            // The CA is reused whenever ca.crt already exists in the root. Its key has no
            // passphrase and the certificate lasts 30 days.
            if (!File.Exists(Path.Combine(TestEnvironment.Root, "ca.crt")))
            {
                openssl("req -x509 -newkey rsa:2048 -nodes -subj /CN=TestCA -days 30 -keyout ../ca.key -out ../ca.crt");
            }
        }

        // Not in the constructor: Mono may set GuiDefs up when compiling a method using it. With
        // '/' the GUI and the helpers (which turn '\' into '/') agree, with or without MONO_IOMAP.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void setPaths()
        {
            GuiDefs.ROOT_PATH = GuiDefs.ROOT_PATH.Replace('\\', '/');
            GuiDefs.TEMP_PATH = GuiDefs.TEMP_PATH.Replace('\\', '/');
            GuiDefs.CERTIFICATE_PATH = GuiDefs.CERTIFICATE_PATH.Replace('\\', '/');
            GuiDefs.CERT_REQUEST_PATH = GuiDefs.CERT_REQUEST_PATH.Replace('\\', '/');
            // The tools are taken from the folder of the assembly that holds GuiDefs, with a
            // trailing '/' so file names can be appended.
            GuiDefs.APP_PATH = Path.GetDirectoryName(new Uri(typeof(GuiDefs).Assembly.CodeBase).LocalPath) + "/";
            // Fails at once unless the certificate folder lies under the test root, so imports
            // write only there.
            Assert.StartsWith(TestEnvironment.Root, GuiDefs.CERTIFICATE_PATH);
            // The request folder must exist before openssl writes a request into it.
            Directory.CreateDirectory(GuiDefs.CERT_REQUEST_PATH);
        }

        [Fact]
        public void WizardImportsInternalCertificateOnlyForPendingRequest()
        {
            // The opening quote is added here, and each use appends the extension and the closing
            // quote. For example, request + ".csr\"" gives "\"<request folder>alice_req.csr\"",
            // which keeps paths with spaces whole.
            string request = "\"" + GuiDefs.CERT_REQUEST_PATH + "alice_req";
            openssl("req -newkey rsa:2048 -nodes -subj /CN=alice -keyout " + request + ".prv\" -out " + request + ".csr\"");
            // alice's certificate is signed from the pending request, so its public key matches a
            // key in the request folder; stray gets its own new key and matches none.
            signedCertificate("alice", request + ".csr\"");
            signedCertificate("stray", null);

            CertImportWizard wizard = showWizard(true);
            selectInternal(wizard, material("stray.crt"));
            Assert.StartsWith("The public key of the selected certificate does not match any pending", finishText(wizard));

            click(wizard, "mButtonBack");
            selectInternal(wizard, material("alice.crt"));
            Assert.Equal(mImported, finishText(wizard));
            click(wizard, "mButtonNext");

            // The stored key opens without a passphrase and carries the certificate's public key,
            // and the request's .csr is removed.
            Assert.Equal(certKey(material("alice.crt")), privateKey(GuiDefs.CERTIFICATE_PATH + "alice.prv", ""));
            Assert.False(File.Exists(GuiDefs.CERT_REQUEST_PATH + "alice_req.csr"));
        }

        [Fact]
        public void WizardImportsSeparateFilesAndPkcs12WithNewPassphrase()
        {
            signedCertificate("bob", null);
            signedCertificate("carol", null);
            openssl("pkcs12 -export -in carol.crt -inkey carol.key -passout pass:p12pw -out carol.p12");

            CertImportWizard wizard = showWizard(false);
            // Chooses the separate-files page; the second wizard below stays on the default PKCS
            // #12 page.
            field<RadioButton>(wizard, "mRadSeparate").Checked = true;
            click(wizard, "mButtonNext");
            Assert.Equal("The certificate could not be imported. The private key does not match the certificate.",
                next(wizard, "mTextCertFile", material("bob.crt"), "mTextKeyFile", material("carol.key")));
            click(wizard, "mButtonBack");
            Assert.Equal(mImported, next(wizard, "mTextKeyFile", material("bob.key")));
            click(wizard, "mButtonNext");
            // The key file is stored unchanged.
            Assert.Equal(File.ReadAllText(material("bob.key")), File.ReadAllText(GuiDefs.CERTIFICATE_PATH + "bob.prv"));

            wizard = showWizard(false);
            click(wizard, "mButtonNext");
            Assert.Equal("The given password for the PKCS #12 file is incorrect.", next(wizard, "mTextSingleFile", material("carol.p12"),
                "mTextSinglePwd", "wrong", "mTextSinglePhrase", "new pass", "mTextSingleConfirmPhrase", "new pass"));
            click(wizard, "mButtonBack");
            field<TextBox>(wizard, "mTextSinglePwd").Text = "p12pw";
            click(wizard, "mButtonNext");
            // while keytool re-encrypts the extracted key, Next must not start a second extraction
            pump(() => field<object>(wizard, "mKeyTool") != null);
            Assert.False(field<Button>(wizard, "mButtonNext").Enabled);
            Assert.Equal(mImported, finishText(wizard));
            click(wizard, "mButtonNext");

            string key = GuiDefs.CERTIFICATE_PATH + "carol.prv";
            // The imported key opens with the new passphrase only, and no pkcs12_ temporary files
            // remain.
            Assert.Equal(certKey(material("carol.crt")), privateKey(key, "new pass"));
            Assert.Null(privateKey(key, "p12pw"));
            Assert.Empty(Directory.GetFiles(GuiDefs.TEMP_PATH, "pkcs12_*"));
        }

        [Fact]
        public void ChangePassphraseDialogChangesKeyPassphrase()
        {
            Directory.CreateDirectory(GuiDefs.CERTIFICATE_PATH);
            string keyFile = GuiDefs.CERTIFICATE_PATH + "dave.prv";
            // The key is encrypted with old1 in the certificate folder; the dialog is given only
            // the file name.
            openssl("genpkey -algorithm RSA -aes-256-cbc -pass pass:old1 -out \"" + keyFile + "\"");

            // A mismatch or a wrong old passphrase leaves the dialog open with an error. Success
            // closes it, which changePassphrase reports as null.
            Assert.Equal("Error: The passphrases do not match.", changePassphrase("old1", "new1", "new2"));
            Assert.Equal("Error: Incorrect old passphrase.", changePassphrase("wrong", "new1", "new1"));
            Assert.Null(changePassphrase("old1", "new1", "new1"));

            Assert.NotNull(privateKey(keyFile, "new1"));
            Assert.Null(privateKey(keyFile, "old1"));
        }

        [Fact]
        public void Pkcs12ExtractsWithPasswordAndTellsWhyNot()
        {
            signedCertificate("erin", null);
            openssl("pkcs12 -export -in erin.crt -inkey erin.key -passout pass:pw -out erin.p12");

            // A wrong password, and a file that is not PKCS #12, each fail with openssl's reason
            // in Output.
            Assert.Contains("Integrity check failed", extract("erin.p12", "bad").Output());
            Assert.Contains("Decoding of PKCS12 file failed.", extract("erin.crt", "pw").Output());

            Pkcs12 pkcs12 = extract("erin.p12", "pw");
            Assert.True(pkcs12.Successful());
            // The extracted key has no passphrase and matches the certificate, and Dispose deletes
            // the key file.
            Assert.Equal(certKey(material("erin.crt")), privateKey(pkcs12.KeyFileName(), ""));
            Assert.Equal(certKey(material("erin.crt")), certKey(pkcs12.CertFileName()));
            pkcs12.Dispose();
            Assert.False(File.Exists(pkcs12.KeyFileName()));
        }

        /// <summary>
        /// Each row gives withKey, the viewer's success, its output and the start of the expected
        /// text. The cases are an escaped ';' in the common name, a key whose match is unknown, a
        /// request instead of a certificate, an empty common name, a viewer error, and a failed run
        /// with no output.
        /// </summary>
        [Theory]
        [InlineData(false, true, "View=certificate;CommonName=a%3Bb=c;PublicKey=3082;", "The certificate was successfully")]
        [InlineData(true, true, "View=certificate+key;CommonName=x;KeyMatch=unknown;PublicKey=3082;", "The certificate was successfully")]
        [InlineData(false, true, "View=request;CommonName=x;PublicKey=3082;", "The selected file is not")]
        [InlineData(false, true, "View=certificate;CommonName=;PublicKey=3082;", "The certificate has no common")]
        [InlineData(true, false, "View=certificate+key;Error=Invalid passphrase;", "The certificate could not be imported. Invalid")]
        [InlineData(false, false, null, "Certview failed")]
        public void NewCertificateOutputRule(bool withKey, bool successful, string output, string message)
        {
            string key, name, text;
            bool accepted = PropertiesDialog.ParseNewCertificateOutput(withKey, successful, output, out key, out name, out text);
            Assert.StartsWith(message, text);
            // Acceptance must coincide with the success message, and an accepted result must
            // return the PublicKey field as its key.
            Assert.Equal(accepted, text == mImported);
            Assert.True(!accepted || key == "3082");
        }

        [Fact]
        public void CertViewFieldsAreSplitAndDecoded()
        {
            // Fields are split on ';' and then into name and value at the first '=', so
            // "Subject=CN=a..." keeps "CN=a..." as its value. %3B, %25, %0D and %0A decode to ';',
            // '%', CR and LF. An empty value stays empty, and of two View fields the first wins.
            var fields = CertView.ParseFields("View=a;Subject=CN=a%3B b, O=x%25%0D%0A;KeyUsage=;View=b;");
            Assert.Equal(new[] { "a", "CN=a; b, O=x%\r\n", "" }, new[] { fields["View"], fields["Subject"], fields["KeyUsage"] });
            Assert.Empty(CertView.ParseFields(null));
        }

        [Fact]
        public void CertViewOutputEndsAtEndOfStreamNotAtBlankLine()
        {
            Receiver receiver = new Receiver();
            CertView view = new CertView(receiver, CertView.Type.CERTIFICATE, GuiDefs.TEMP_PATH, new Collection<string>());
            // certview has exited; its output follows, with a blank line inside it
            typeof(CertView).GetField("mCertviewExited", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(view, true);
            MethodInfo handler = typeof(CertView).GetMethod("outputHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (string line in new[] { "View=certificate;", "", "CommonName=a;", null })
            {
                // DataReceivedEventArgs has no public constructor, so it is built through
                // reflection; null Data marks the end of the stream.
                handler.Invoke(view, new object[] { null, Activator.CreateInstance(typeof(DataReceivedEventArgs),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { line }, null) });
            }
            // The blank line neither ends nor splits the output: one combined record arrives only
            // with the null.
            Assert.Equal(new[] { "View=certificate;CommonName=a;" }, receiver.Outputs);
        }

        [Fact]
        public void CertRequestFinishesWhenCertmakeWritesMuch()
        {
            // certmake behind a wrapper that first writes more error text than a pipe holds
            string tools = GuiDefs.APP_PATH;
            // The wrapper takes the name certmake.exe in the material folder and then runs the
            // real tool from the original APP_PATH with the same arguments.
            File.WriteAllText(material("certmake.exe"), "#!/bin/bash\nhead -c 300000 /dev/zero | tr '\\0' x >&2\nexec \"" + tools + "certmake.exe\" \"$@\"\n");
            Process.Start("chmod", "+x \"" + material("certmake.exe") + "\"").WaitForExit();
            // CertRequest finds the tool through APP_PATH, so pointing it at the material folder
            // makes it run the wrapper; finally restores the path for other tests.
            GuiDefs.APP_PATH = mMaterial + "/";
            CertRequest request = new CertRequest();
            try
            {
                request.Create();
                pump(request.Finished);
            }
            finally
            {
                GuiDefs.APP_PATH = tools;
            }
            Assert.True(request.Successful(), request.GetOutput());
            Assert.Contains("Created request", request.GetOutput());
            // The request writes into the real folders, so its files are removed here.
            File.Delete(request.GetRequestFileNameFull());
            File.Delete(request.GetPrivateKeyFileName());
        }

        public void Dispose()
        {
            mParent?.Dispose();
        }

        private class Receiver : ICertViewReceiver
        {
            public readonly List<string> Outputs = new List<string>();

            public void ParseCertViewOutput(CertView.Type type, bool successful, string output)
            {
                Outputs.Add(output);
            }
        }

        // helpers

        private CertImportWizard showWizard(bool requestsExist)
        {
            if (mParent == null)
            {
                // the wizard's parent only; its polling of the service would disturb other tests
                mParent = new PropertiesDialog();
                // Every private field holding a Timer is stopped; the other fields give null and
                // are skipped.
                foreach (FieldInfo timer in typeof(PropertiesDialog).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    (timer.GetValue(mParent) as Timer)?.Stop();
                }
            }
            // The wizard keeps itself in a private static mInstance, which instance reads back.
            CertImportWizard.ShowCertImportWizard(mParent, requestsExist);
            return instance<CertImportWizard>();
        }

        // fills text boxes (name, text, ...), clicks Next and gives the finish page's message
        private static string next(CertImportWizard wizard, params string[] boxes)
        {
            // The arguments alternate control name and text; for example, ("mTextKeyFile", path)
            // sets one box.
            for (int i = 0; i < boxes.Length; i += 2)
            {
                field<TextBox>(wizard, boxes[i]).Text = boxes[i + 1];
            }
            click(wizard, "mButtonNext");
            return finishText(wizard);
        }

        private static string finishText(CertImportWizard wizard)
        {
            // Waits for the finish page, whose first label holds the outcome message.
            pump(() => field<Panel>(wizard, "mPnlFinish").Visible);
            return field<Label>(wizard, "mLblFinish1").Text;
        }

        private static string changePassphrase(string oldPass, string newPass, string confirm)
        {
            ChangePassphraseDialog.ShowChangePassphraseDialog("dave.prv");
            ChangePassphraseDialog dialog = instance<ChangePassphraseDialog>();
            field<TextBox>(dialog, "mTextOldPassphrase").Text = oldPass;
            field<TextBox>(dialog, "mTextNewPassphrase").Text = newPass;
            field<TextBox>(dialog, "mTextConfirmPassphrase").Text = confirm;
            click(dialog, "mButtonOk");
            // OK either closes and disposes the dialog or, on an error, becomes enabled again with
            // the status set; the loop waits for either case.
            pump(() => dialog.IsDisposed || field<Button>(dialog, "mButtonOk").Enabled);
            string status = dialog.IsDisposed ? null : field<ToolStripStatusLabel>(dialog, "mStatusLabel").Text;
            // Closes a dialog left open by an error before the next call shows one.
            dialog.Close();
            return status;
        }

        private Pkcs12 extract(string file, string password)
        {
            Pkcs12 pkcs12 = new Pkcs12(material(file));
            // ExtractFiles only starts the work, so Finished is pumped until it reports
            // completion.
            Assert.True(pkcs12.ExtractFiles(password));
            pump(pkcs12.Finished);
            return pkcs12;
        }

        private static T instance<T>() => (T)typeof(T).GetField("mInstance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static T field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        private static void click(Form form, string button)
        {
            field<Button>(form, button).PerformClick();
            // DoEvents runs the messages posted by the click before the caller inspects the form.
            Application.DoEvents();
        }

        // what OK in the wizard's file dialog for an internal certificate does
        private static void selectInternal(CertImportWizard wizard, string fileName)
        {
            field<OpenFileDialog>(wizard, "mDlgOpenInternal").FileName = fileName;
            // Calling the FileOk handler with a null sender and null arguments avoids showing the
            // modal file dialog.
            typeof(CertImportWizard).GetMethod("mDlgOpenInternal_FileOk", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(wizard, new object[] { null, null });
        }

        private static void pump(Func<bool> done)
        {
            // done is checked first. 1500 rounds of DoEvents plus a 20 ms sleep give at least 30 s
            // before the test fails.
            for (int i = 0; !done(); ++i)
            {
                Assert.True(i < 1500, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        private string material(string name) => Path.Combine(mMaterial, name);

        // name.crt (CN=name) signed by the test CA for the request, or for a new name.key
        private void signedCertificate(string name, string request)
        {
            // Without a request, a new unencrypted key and a new request are made in the material
            // folder.
            if (request == null)
            {
                openssl("req -newkey rsa:2048 -nodes -subj /CN=" + name + " -keyout " + name + ".key -out " + name + ".csr");
                request = name + ".csr";
            }
            // The tick count gives different serial numbers to certificates from the same CA; each
            // certificate lasts 10 days.
            openssl("x509 -req -in " + request + " -CA ../ca.crt -CAkey ../ca.key -set_serial " + DateTime.Now.Ticks + " -days 10 -out " + name + ".crt");
        }

        /// <summary>
        /// Returns the PEM public key text, which is compared with privateKey's result to prove
        /// that a key belongs to a certificate.
        /// </summary>
        private string certKey(string certFile) => openssl("x509 -noout -pubkey -in \"" + certFile + "\"");

        // the public key of a key file opened with the passphrase, or null when it does not open
        private string privateKey(string keyFile, string passphrase) =>
            openssl("pkey -pubout -passin \"pass:" + passphrase + "\" -in \"" + keyFile + "\"", false);

        // openssl's output, run in the test's folder; null (or a failed test when must) on failure
        private string openssl(string arguments, bool must = true)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = mMaterial;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // When must is set, the error text becomes the assertion message.
                Assert.True(!must || process.ExitCode == 0, errors);
                return process.ExitCode == 0 ? output : null;
            }
        }
    }
}
