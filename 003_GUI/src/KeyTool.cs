using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GUI
{
    /// <summary>
    /// Converts a private key file or changes its passphrase with a bundled command-line tool, and
    /// can then ask the background service to reload the key. Call Change(), then poll Finished()
    /// before reading the results.
    /// </summary>
    class KeyTool : IDisposable
    {
        #region fields

        private  const string mKeytoolFile = "keytool.exe";
        private Process mKeytool;
        private bool mKeytoolExited;
        private bool mKeytoolSuccessful;
        private string mKeytoolOutput;
        private string mKeyFile;
        private string mOldPassphrase;
        private string mNewPassphrase;

        private readonly bool mRefreshPrvKey;
        private bool mPrvKeyRefreshPending;
        private GuiDefs.PrvKeyRefreshResult mPrvKeyRefreshResult;
        private bool disposed;

        #endregion fields

        #region IDisposable methods

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        void Dispose(bool disposing)
        {
            // Repeated calls are no-ops once disposed is set.
            if (!disposed)
            {
                if (disposing)
                {
                    if (mKeytool != null)
                    {
                        mKeytool.Dispose();
                        mKeytool = null;
                    }
                }
                disposed = true;
            }
        }

        #endregion IDisposable methods

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="refreshPrvKeyInPM">
        /// When true, after the keytool has carried out the key file conversion, the policy manager is
        /// also instructed to update its cached private key.
        /// When false, Policy manager required not to be running
        /// </param>
        public KeyTool(bool refreshPrvKeyInPM)
        {
            mRefreshPrvKey = refreshPrvKeyInPM;
        }

        #endregion constructors

        #region public methods

        /// <summary>
        /// Starts the change of key file. Check state with the other methods.
        /// </summary>
        /// <param name="keyFileName"></param>
        /// <param name="oldPassphrase">
        /// Old passphrase. Set to "" when it is not required. Set to null for no keytool argument. 
        /// </param>
        /// <param name="newPassphrase">
        /// New passphrase. Set to "" to retain the old passphrase. Set to null for no keytool argument.
        /// </param>
        public void Change(string keyFileName, string oldPassphrase, string newPassphrase)
        {
            mKeyFile = keyFileName;
            mOldPassphrase = oldPassphrase;
            mNewPassphrase = newPassphrase;

            mKeytoolExited = false;
            mKeytoolOutput = null;
            mKeytoolSuccessful = false;
            mPrvKeyRefreshPending = false;
            // When the service must reload the key, the result starts as UNKNOWN_ERROR, so
            // Successful() stays false until the service reports a real code. Without a reload
            // there is nothing to wait for, so it starts as SUCCESS.
            mPrvKeyRefreshResult = mRefreshPrvKey ? 
                                   GuiDefs.PrvKeyRefreshResult.UNKNOWN_ERROR : 
                                   GuiDefs.PrvKeyRefreshResult.SUCCESS;

            // The tool runs whenever the file exists, or whenever no reload is wanted, even if the
            // file is missing. Only a missing file with a reload requested skips the tool and goes
            // straight to the service.
            if (File.Exists(keyFileName) || !mRefreshPrvKey)
            {
                // When the name keytool argument is skipped, the conversion is skipped.
                // This is used for out-of-the-box configuration where the private key
                // has not yet been provisioned.
                startKeyTool(keyFileName, oldPassphrase, newPassphrase);
            }
            else
            {
                // just get the PM to cache the private key and don't start keytool
                mKeytoolSuccessful = true;
                // Marked as exited before the reload starts, so Finished() depends only on the
                // pending reload result.
                mKeytoolExited = true;
                startPrivateKeyRefreshOnPM();
            }
        }

        /// <summary>
        /// Returns true if change is ready
        /// </summary>
        /// <returns></returns>
        public bool Finished()
        {
            // Polls the service on each call and records the result once it is available. Callers
            // are expected to call this repeatedly until it returns true.
            if (mPrvKeyRefreshPending)
            {
                long result = 0L;
                if (PolicyManager.GetPrivateKeyRefreshResult(ref result))
                {
                    // The long code from the service is cast straight to the enum, so the member
                    // order must keep matching its codes: 0 SUCCESS, 1 INVALID_PASSPHRASE, 2
                    // CSP_UPDATE_ERROR, 3 UNKNOWN_ERROR.
                    mPrvKeyRefreshResult = (GuiDefs.PrvKeyRefreshResult)result;
                    mPrvKeyRefreshPending = false;
                }
            }
            // Done only when the tool has exited and no service reload is still outstanding.
            return mKeytoolExited && !mPrvKeyRefreshPending;
        }

        /// <summary>
        /// Returns true if keytool and private key binary refresh successful
        /// </summary>
        /// <returns></returns>
        public bool Successful()
        {
            return mKeytoolSuccessful && mPrvKeyRefreshResult == GuiDefs.PrvKeyRefreshResult.SUCCESS;
        }

        /// <summary>
        /// Returns true if change was not successful
        /// </summary>
        /// <returns></returns>
        public bool KeyToolFailed()
        {
            return !mKeytoolSuccessful;
        }

        /// <summary>
        /// Returns true if change was not successful
        /// </summary>
        /// <returns></returns>
        public bool PrivateKeyRefreshFailed()
        {
            return mPrvKeyRefreshResult != GuiDefs.PrvKeyRefreshResult.SUCCESS;
        }

        /// <summary>
        /// Returns true if change failed due to invalid passphrase
        /// </summary>
        /// <returns></returns>
        public bool CSPContainerPassphraseInvalid()
        {
            return mPrvKeyRefreshResult == GuiDefs.PrvKeyRefreshResult.INVALID_PASSPHRASE;
        }

        /// <summary>
        /// Returns true if change failed because the CSP container could not be updated
        /// </summary>
        /// <returns></returns>
        public bool CSPContainerUpdateFailed()
        {
            return mPrvKeyRefreshResult == GuiDefs.PrvKeyRefreshResult.CSP_UPDATE_ERROR;
        }

        /// <summary>
        /// Returns output of the key tool. Null until ready.
        /// </summary>
        /// <returns></returns>
        public string GetOutput()
        {
            return mKeytoolExited ? mKeytoolOutput : null;
        }

        /// <summary>
        /// Returns key file name.
        /// </summary>
        /// <returns></returns>
        public string GetKeyFile()
        {
            return mKeyFile;
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Starts the key tool program.
        /// </summary>
        /// <param name="keyFileName"></param>
        /// <param name="oldPassphrase"></param>
        /// <param name="newPassphrase"></param>
        private void startKeyTool(string keyFileName, string oldPassphrase, string newPassphrase)
        {
            // Parse the key format
            string keyFormat = parseKeyFormat(keyFileName);

            mKeytool = new Process();
            mKeytool.StartInfo.FileName = GuiDefs.APP_PATH + mKeytoolFile;

            // Empty and null passphrases both omit the option, so "" and null give the same
            // command line here.
            if(!string.IsNullOrEmpty(oldPassphrase))
                mKeytool.StartInfo.Arguments += "-S " + quoteArgument(oldPassphrase) + " ";
            if(!string.IsNullOrEmpty(newPassphrase))
                mKeytool.StartInfo.Arguments += "-s " + quoteArgument(newPassphrase) + " -o pkcs8s ";
            // The same path is both input and output, so the tool rewrites the key file in place.
            // The format prefix is added to both.
            mKeytool.StartInfo.Arguments +=
                "\"" + keyFormat + keyFileName + "\" \"" + keyFormat + keyFileName + "\"";

            mKeytool.StartInfo.RedirectStandardOutput = true;
            mKeytool.StartInfo.RedirectStandardError = true;
            mKeytool.StartInfo.UseShellExecute = false;
            mKeytool.StartInfo.CreateNoWindow = true;
            // Running in the temp folder keeps any files the tool writes beside itself out of the
            // install folder.
            mKeytool.StartInfo.WorkingDirectory = GuiDefs.TEMP_PATH.Replace('\\', Path.DirectorySeparatorChar);
            // Without EnableRaisingEvents the Exited handler never fires and Finished() would
            // never report completion.
            mKeytool.EnableRaisingEvents = true;
            mKeytool.Exited += keytoolExited;
            try
            {
                mKeytool.Start();
            }
            catch(Exception e)
            {
                // A start failure is reported as finished with output but never as successful,
                // because mKeytoolSuccessful stays false.
                mKeytoolOutput = e.GetType() + ": " + e.Message;
                mKeytoolExited = true;
            }
        }

        /// <summary>
        /// Quotes a value as a single command line argument, escaping quotes and backslashes.
        /// </summary>
        /// <param name="value">The argument value</param>
        /// <returns>The quoted argument</returns>
        private static string quoteArgument(string value)
        {
            // Follows the Windows command-line parsing rules: backslashes count only when they
            // come before a quote. For example, a\"b becomes "a\\\"b" and dir\ becomes "dir\\". A
            // null value becomes "".
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Each pending backslash is doubled and one more is added, so the quote reaches
                // the tool as a literal character.
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private void startPrivateKeyRefreshOnPM()
        {
            // Set before the call so that Finished() polls for the result even if the service
            // answers at once.
            mPrvKeyRefreshPending = true;
            PolicyManager.RefreshPrivateKey(mKeyFile, mOldPassphrase, mNewPassphrase);

            // Clear the values now that PM has been instructed to refresh private key
            mKeyFile = null;
            mOldPassphrase = null;
            mNewPassphrase = null;
        }

        /// <summary>
        /// Parses the key format. Tool can only handle keys in PKCS#8 format.
        /// </summary>
        /// <param name="keyFileName">The key file name</param>
        /// <returns>PKCS#8 format prefix</returns>
        private string parseKeyFormat(string keyFileName)
        {
           string fileText = "";

           try
           {
               StreamReader reader = new StreamReader(keyFileName);
               fileText = reader.ReadToEnd();
               reader.Close();
           }
           catch (Exception e)
           {
               GuiCommon.LogMessage(e);
               return "";
           }

            // Check the key format
           return (fileText != null && fileText.Contains("PRIVATE KEY-----")) ? ":p:" : "";
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the UI thread, once the process ends.
        /// </summary>
        private void keytoolExited(object sender, EventArgs e)
        {
            // Output is read only after exit and appended after any earlier text.
            mKeytoolOutput += mKeytool.StandardOutput.ReadToEnd();
            mKeytoolOutput += mKeytool.StandardError.ReadToEnd();
            // A zero exit code is the only success signal taken from the tool.
            mKeytoolSuccessful = mKeytool.ExitCode == 0;
            mKeytool.Dispose();
            mKeytool = null;

            // if successful, cause PM to refresh its cached private key
            if (mKeytoolSuccessful && mRefreshPrvKey)
            {
                // The reload is requested only after a successful conversion, and it passes the
                // passphrases still held from Change().
                startPrivateKeyRefreshOnPM();
            }

            // Set last so that Finished() cannot see the tool as exited before a reload has been
            // marked pending.
            mKeytoolExited = true;
        }

        #endregion private methods
    }
}
