using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// The certificate part of the properties window: what CertImportWizard calls to check a new
    /// certificate with certview and to copy it into the certificate folder. A certificate is
    /// kept as certificates\&lt;name&gt;.crt with its key certificates\&lt;name&gt;.prv, the name
    /// being the certificate's common name. A pending request is certificate_requests\&lt;name&gt;.csr
    /// with its key &lt;name&gt;.prv (made by certmake, see CertRequest).
    /// </summary>
    public partial class PropertiesDialog : ICertViewReceiver
    {
        // how long a certview run on a request may take before it is given up
        private const int mRequestViewTimeout = 15000;

        // certview run of ParseNewCertificate, and where its result is handed to the wizard
        private CertView mNewCertView;
        private SynchronizationContext mNewCertContext;
        private int mNewCertPending;

        /// <summary>
        /// True when a pending certificate request has this public key (certview's PublicKey).
        /// </summary>
        public bool CertRequestExistsWithPublicKey(string publicKey)
        {
            return findCertRequest(publicKey) != null;
        }

        /// <summary>
        /// The certificate file issued to commonName, or null when there is none.
        /// </summary>
        public object ExistingCertificate(string commonName)
        {
            string certFile = certificateFile(commonName, GuiDefs.CERTIFICATE_SUFFIX);
            return File.Exists(certFile) ? certFile : null;
        }

        /// <summary>
        /// Deletes the certificate issued to commonName and its key. False when a file stays.
        /// </summary>
        public bool DeleteCertificates(string commonName)
        {
            try
            {
                File.Delete(certificateFile(commonName, GuiDefs.CERTIFICATE_SUFFIX));
                File.Delete(certificateFile(commonName, GuiDefs.PRIVATE_KEY_SUFFIX));
                return true;
            }
            catch (Exception e)
            {
                GuiCommon.LogMessage("Failed to delete the certificate " + commonName, e);
                return false;
            }
        }

        /// <summary>
        /// Imports a certificate issued for a pending request: the certificate and the request's
        /// key go to the certificate folder, and the request is removed.
        /// </summary>
        public void ImportInternalCertificateFiles(string publicKey, string commonName, string certFile)
        {
            string requestFile = findCertRequest(publicKey);
            if (requestFile == null)
            {
                importFailed(commonName, "No pending certificate request has the certificate's public key.");
                return;
            }

            string requestKeyFile = GuiDefs.CERT_REQUEST_PATH
                + Path.GetFileNameWithoutExtension(requestFile) + GuiDefs.PRIVATE_KEY_SUFFIX;
            try
            {
                Directory.CreateDirectory(GuiDefs.CERTIFICATE_PATH);
                File.Copy(requestKeyFile, certificateFile(commonName, GuiDefs.PRIVATE_KEY_SUFFIX), true);
                File.Copy(certFile, certificateFile(commonName, GuiDefs.CERTIFICATE_SUFFIX), true);
                File.Delete(requestFile);
                File.Delete(requestKeyFile);
                refreshCertificates();
            }
            catch (Exception e)
            {
                importFailed(commonName, e.Message);
            }
        }

        /// <summary>
        /// Imports a certificate and its key file from outside (or extracted from PKCS #12).
        /// </summary>
        public void ImportExternalCertificateFiles(string commonName, string certFile, string keyFile)
        {
            try
            {
                Directory.CreateDirectory(GuiDefs.CERTIFICATE_PATH);
                File.Copy(keyFile, certificateFile(commonName, GuiDefs.PRIVATE_KEY_SUFFIX), true);
                File.Copy(certFile, certificateFile(commonName, GuiDefs.CERTIFICATE_SUFFIX), true);
                refreshCertificates();
            }
            catch (Exception e)
            {
                importFailed(commonName, e.Message);
            }
        }

        /// <summary>
        /// Starts certview on a new certificate (and its key file for an external one). The result
        /// reaches CertImportWizard.CertificateParseResult on this (the UI) thread. False when
        /// certview could not be started.
        /// </summary>
        public bool ParseNewCertificate(string certFile, string keyFileOrNull)
        {
            Collection<string> files = new Collection<string>();
            files.Add(certFile);
            CertView.Type type = CertView.Type.NEW_INTERNAL_CERT;
            if (keyFileOrNull != null)
            {
                files.Add(keyFileOrNull);
                type = CertView.Type.NEW_EXTERNAL_CERT;
            }

            if (mNewCertView != null)
            {
                mNewCertView.Dispose();
            }
            mNewCertContext = SynchronizationContext.Current;
            Interlocked.Exchange(ref mNewCertPending, 1);
            mNewCertView = new CertView(this, type, GuiDefs.TEMP_PATH, files);
            string error = mNewCertView.Create();
            if (error != null)
            {
                Interlocked.Exchange(ref mNewCertPending, 0);
                GuiCommon.LogMessage("Failed to start certview: " + error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// certview's result for ParseNewCertificate, on a worker thread.
        /// </summary>
        public void ParseCertViewOutput(CertView.Type type, bool successful, string output)
        {
            if (type != CertView.Type.NEW_INTERNAL_CERT && type != CertView.Type.NEW_EXTERNAL_CERT)
            {
                return;
            }
            // CertView may report a run twice: only the first report of a pending parse counts.
            if (Interlocked.Exchange(ref mNewCertPending, 0) == 0)
            {
                return;
            }

            string publicKey;
            string commonName;
            string message;
            bool parseSuccess = ParseNewCertificateOutput(type == CertView.Type.NEW_EXTERNAL_CERT,
                successful, output, out publicKey, out commonName, out message);

            // To the UI thread: through this window's handle (made by the constructor), else
            // through the context ParseNewCertificate was called in.
            SendOrPostCallback report = delegate
            {
                CertImportWizard.CertificateParseResult(parseSuccess, publicKey, commonName, message);
            };
            if (IsHandleCreated)
            {
                BeginInvoke(report, new object[] { null });
            }
            else if (mNewCertContext != null)
            {
                mNewCertContext.Post(report, null);
            }
            else
            {
                report(null);
            }
        }

        /// <summary>
        /// The rule for a new certificate's certview output: a certificate (with a key that
        /// matches it, or an encrypted key that cannot be checked, when withKey) that has a common
        /// name. Gives its public key and common name, and the message for the wizard.
        /// </summary>
        public static bool ParseNewCertificateOutput(bool withKey, bool successful, string output,
            out string publicKey, out string commonName, out string message)
        {
            Dictionary<string, string> fields = CertView.ParseFields(output);
            string view;
            string error;
            string keyMatch;
            fields.TryGetValue("View", out view);
            fields.TryGetValue("Error", out error);
            fields.TryGetValue("KeyMatch", out keyMatch);
            fields.TryGetValue("PublicKey", out publicKey);
            fields.TryGetValue("CommonName", out commonName);

            if (!String.IsNullOrEmpty(error))
            {
                message = "The certificate could not be imported. " + error;
            }
            else if (!successful || view == null)
            {
                message = "Certview failed to read the certificate. Make sure certview.exe is accessible in the binaries directory.";
            }
            else if (view != (withKey ? "certificate+key" : "certificate"))
            {
                message = "The selected file is not a certificate.";
            }
            else if (withKey && keyMatch == "no")
            {
                message = "The private key does not match the certificate.";
            }
            else if (String.IsNullOrEmpty(publicKey))
            {
                message = "The public key of the certificate could not be read.";
            }
            else if (String.IsNullOrEmpty(commonName))
            {
                message = "The certificate has no common name. Melteto VPN Client names certificates by their common name.";
            }
            else
            {
                message = "The certificate was successfully imported to Melteto VPN Client.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// certificates\&lt;common name&gt;&lt;suffix&gt;, with the characters a Windows file name
        /// cannot hold replaced by '_'.
        /// </summary>
        private static string certificateFile(string commonName, string suffix)
        {
            StringBuilder name = new StringBuilder(commonName.Trim());
            for (int i = 0; i < name.Length; ++i)
            {
                if (name[i] < ' ' || "\\/:*?\"<>|".IndexOf(name[i]) >= 0)
                {
                    name[i] = '_';
                }
            }
            return GuiDefs.CERTIFICATE_PATH + name.ToString().TrimEnd('.') + suffix;
        }

        /// <summary>
        /// The pending request (.csr) whose public key is publicKey, or null. Each request is read
        /// with certview, waiting for it.
        /// </summary>
        private string findCertRequest(string publicKey)
        {
            if (String.IsNullOrEmpty(publicKey) || !Directory.Exists(GuiDefs.CERT_REQUEST_PATH))
            {
                return null;
            }

            foreach (string requestFile in Directory.GetFiles(GuiDefs.CERT_REQUEST_PATH, "*" + GuiDefs.CERT_REQUEST_SUFFIX))
            {
                RequestView view = new RequestView();
                Collection<string> files = new Collection<string>();
                files.Add(requestFile);
                using (CertView certView = new CertView(view, CertView.Type.CERT_REQUEST, GuiDefs.TEMP_PATH, files))
                {
                    if (certView.Create() != null || !view.Wait(mRequestViewTimeout))
                    {
                        GuiCommon.LogMessage("Failed to read the certificate request " + requestFile);
                        continue;
                    }
                }

                string requestKey;
                if (view.Fields.TryGetValue("PublicKey", out requestKey)
                    && String.Equals(requestKey, publicKey, StringComparison.OrdinalIgnoreCase))
                {
                    return requestFile;
                }
            }
            return null;
        }

        private static void importFailed(string commonName, string reason)
        {
            GuiCommon.LogMessage("Failed to import the certificate " + commonName + ": " + reason);
            MessageBox.Show("Failed to import the certificate issued to " + commonName + ". " + reason,
                "Failed to Import the Certificate", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Receives the certview view of one request, for a caller that waits for it.
        /// </summary>
        private class RequestView : ICertViewReceiver
        {
            private readonly ManualResetEvent mDone = new ManualResetEvent(false);
            private Dictionary<string, string> mFields = new Dictionary<string, string>();

            public Dictionary<string, string> Fields
            {
                get { return mFields; }
            }

            public void ParseCertViewOutput(CertView.Type type, bool successful, string output)
            {
                if (successful)
                {
                    mFields = CertView.ParseFields(output);
                }
                mDone.Set();
            }

            public bool Wait(int timeout)
            {
                return mDone.WaitOne(timeout);
            }
        }
    }
}
