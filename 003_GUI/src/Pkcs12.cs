using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace GUI
{
    /// <summary>
    /// Extracts the certificate and the unencrypted private key of a PKCS #12 file with certview
    /// (certview.exe -pkcs12 "file" "prefix" writes prefix.crt and prefix.prv). Call
    /// ExtractFiles(), then poll Finished() before reading Successful() and Output(). The
    /// extracted files lie in the temp folder until Dispose() removes them.
    /// </summary>
    public class Pkcs12 : ICertViewReceiver, IDisposable
    {
        private readonly string mP12File;
        // temp path of the extracted files without their suffix
        private readonly string mFilePrefix;
        private CertView mCertView;
        private volatile bool mFinished;
        private bool mSuccessful;
        private string mOutput;

        public Pkcs12(string p12File)
        {
            mP12File = p12File;
            mFilePrefix = GuiDefs.TEMP_PATH + "pkcs12_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Starts the extraction. Returns false when certview could not be started; Output() then
        /// tells why. An empty password means the file has none.
        /// </summary>
        public bool ExtractFiles(string password)
        {
            mFinished = false;
            mSuccessful = false;
            mOutput = null;

            Collection<string> files = new Collection<string>();
            files.Add(mP12File);
            files.Add(mFilePrefix);
            mCertView = new CertView(this, CertView.Type.PKCS12, GuiDefs.TEMP_PATH, files);

            // A non-null password (also "") makes CertView pass -pkcs12.
            string error = mCertView.Create(password ?? "");
            if (error != null)
            {
                mOutput = error;
                GuiCommon.LogMessage("Failed to start certview for " + mP12File + ": " + error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by CertView on a worker thread when certview has finished.
        /// </summary>
        public void ParseCertViewOutput(CertView.Type type, bool successful, string output)
        {
            // CertView may report twice; the first report counts.
            if (mFinished)
            {
                return;
            }

            Dictionary<string, string> fields = CertView.ParseFields(output);
            string error;
            fields.TryGetValue("Error", out error);

            mSuccessful = successful && error == null
                          && File.Exists(CertFileName()) && File.Exists(KeyFileName());
            if (mSuccessful)
            {
                mOutput = output;
            }
            else if (!String.IsNullOrEmpty(error))
            {
                // e.g. "Integrity check failed (wrong password)", "Decoding of PKCS12 file failed."
                mOutput = error;
            }
            else
            {
                mOutput = "Certview failed to extract the PKCS #12 file.";
            }

            if (!mSuccessful)
            {
                GuiCommon.LogMessage("PKCS #12 extraction of " + mP12File + " failed: " + mOutput);
            }
            mFinished = true;
        }

        public bool Finished()
        {
            return mFinished;
        }

        public bool Successful()
        {
            return mFinished && mSuccessful;
        }

        /// <summary>
        /// certview's output on success, else its error message. Null until finished (or a start
        /// failure).
        /// </summary>
        public string Output()
        {
            return mOutput;
        }

        /// <summary>
        /// The extracted certificate (PEM).
        /// </summary>
        public string CertFileName()
        {
            return mFilePrefix + GuiDefs.CERTIFICATE_SUFFIX;
        }

        /// <summary>
        /// The extracted private key (PKCS #8 PEM, unencrypted until keytool encrypts it).
        /// </summary>
        public string KeyFileName()
        {
            return mFilePrefix + GuiDefs.PRIVATE_KEY_SUFFIX;
        }

        /// <summary>
        /// Removes the extracted files, so no unencrypted key stays in the temp folder.
        /// </summary>
        public void Dispose()
        {
            if (mCertView != null)
            {
                mCertView.Dispose();
                mCertView = null;
            }
            deleteFile(CertFileName());
            deleteFile(KeyFileName());
        }

        private static void deleteFile(string fileName)
        {
            try
            {
                File.Delete(fileName);
            }
            catch (Exception e)
            {
                GuiCommon.LogMessage("Failed to delete " + fileName, e);
            }
        }
    }
}
