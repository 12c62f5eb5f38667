/*
 * Builds a certificate request by writing the chosen attributes to an input file and running
 * certmake.exe on it as a hidden child process in the request folder. Create writes the file and
 * starts the tool, then returns at once. Completion arrives on the process's Exited event on a
 * worker thread, which gathers stdout and stderr, records success from the exit code and deletes
 * either the input file or the partial outputs. Callers poll Finished until it turns true, then
 * read Successful, GetOutput and the file names. Output names come from a timestamp taken in the
 * constructor, so each instance keeps its own .csr and .prv paths.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace GUI
{
    public class CertRequest : IDisposable
    {
        /// <summary>
        /// Elliptic-curve sizes carry a curve name and a signature hash; createInputFile writes the
        /// curve and lets that hash replace the algorithm's own identifier.
        /// </summary>
        public static KeyLength BITS_256 = new KeyLength(
            "256 bits", "256", "prime256v1", "ecdsaWithSHA256");

        public static KeyLength BITS_384 = new KeyLength(
            "384 bits", "384", "secp384r1", "ecdsaWithSHA384");

        public static KeyLength BITS_521 = new KeyLength(
            "521 bits", "521", "secp521r1", "ecdsaWithSHA512");

        /// <summary>
        /// Sizes built with the two-argument constructor leave Curve and Hash null, so no Curve
        /// line is written and the algorithm's identifier is used unchanged.
        /// </summary>
        public static KeyLength BITS_512 = new KeyLength(
            "512 bits", "512");

        public static KeyLength BITS_1024 = new KeyLength(
            "1024 bits", "1024");

        public static KeyLength BITS_2048 = new KeyLength(
            "2048 bits", "2048");

        /// <summary>
        /// Search order for KeyLength.GetKeyLength; the first entry whose Length matches wins.
        /// </summary>
        public static KeyLength[] KeyLengths = {
            BITS_256, BITS_384, BITS_521, BITS_512, BITS_1024, BITS_2048};

        public static KeyLength DEFAULT_KEYLENGTH = BITS_1024;

        /// <summary>
        /// Identifier is written as SignatureAlgorithm unless the key length supplies a hash;
        /// PrivateKeyType is written as the key Type under PublicKeyInfo.
        /// </summary>
        public static SignatureAlgorithm RSA = new SignatureAlgorithm("RSA",
            "sha256WithRSAEncryption", "rsaEncryption");

        public static SignatureAlgorithm DSA = new SignatureAlgorithm("DSA",
            "dsaWithSHA256", "dsaEncryption");

        public static SignatureAlgorithm ECDSA = new SignatureAlgorithm("ECDSA",
            "ecdsaWithSHA256", "ecdsaEncryption");

        public static SignatureAlgorithm[] Algorithms = {RSA, DSA, ECDSA};

        public static SignatureAlgorithm DEFAULT_ALGORITHM = RSA;

        /// <summary>
        /// The numeric values double as indexes into AltSubjectTypeStr, so the enum and that array
        /// must stay in the same order.
        /// </summary>
        public enum AltSubjectType
        {
            EMAIL = 0,
            IP    = 1,
            DNS   = 2
        };

        public static String[] AltSubjectTypeStr = {"EMAIL", "IP", "DNS"};

        /// <summary>
        /// Each flag's Keyword is the token writeFlags writes into the input file.
        /// </summary>
        public static LabelKeyword KU_FLAG_DIGITAL_SIGNATURE = new LabelKeyword(
            "Digital Signature", "DigitalSignature");

        public static LabelKeyword KU_FLAG_KEY_ENCIPHERMENT = new LabelKeyword(
            "Key Encipherment", "KeyEncipherment");

        public static LabelKeyword KU_FLAG_NON_REPUDIATION = new LabelKeyword(
            "Non Repudiation", "NonRepudiation");

        public static LabelKeyword KU_FLAG_KEY_AGREEMENT = new LabelKeyword(
            "Key Agreement", "KeyAgreement");

        public static LabelKeyword[] KeyUsageFields = {
            KU_FLAG_DIGITAL_SIGNATURE, KU_FLAG_KEY_ENCIPHERMENT,
            KU_FLAG_NON_REPUDIATION, KU_FLAG_KEY_AGREEMENT};

        /// <summary>
        /// Default key usage for a new request; being an array, it rejects Add and Remove through
        /// ICollection, so callers replace the collection rather than edit it.
        /// </summary>
        public static LabelKeyword[] DefaultKeyUsageFields = {
            KU_FLAG_DIGITAL_SIGNATURE, KU_FLAG_KEY_ENCIPHERMENT};

        public static LabelKeyword[] DisabledKeyUsageFields = {
            KU_FLAG_DIGITAL_SIGNATURE};

        public static LabelKeyword EKU_FLAG_CLIENT_AUTH = new LabelKeyword(
            "Client Authentication", "ClientAuth");

        public static LabelKeyword EKU_FLAG_IKE_INTERMEDIATE = new LabelKeyword(
            "IKE Intermediate", "IkeIntermediate");

        public static LabelKeyword EKU_FLAG_IPSEC_IKE = new LabelKeyword(
            "IPsec IKE (RFC 4945)", "IpsecIke");

        public static LabelKeyword EKU_FLAG_ANY_EXTENDED_KEY_USAGE = new LabelKeyword(
            "Any EKU (RFC 4945)", "AnyExtendedKeyUsage");

        public static LabelKeyword[] ExtendedKeyUsageFields = {
            EKU_FLAG_CLIENT_AUTH, EKU_FLAG_IKE_INTERMEDIATE,
            EKU_FLAG_IPSEC_IKE, EKU_FLAG_ANY_EXTENDED_KEY_USAGE};

        /// <summary>
        /// Empty, so a new request writes no ExtendedKeyUsage block at all, because writeFlags
        /// skips empty sets.
        /// </summary>
        public static LabelKeyword[] DefaultExtendedKeyUsageFields = {};

        /// <summary>
        /// Everything createInputFile writes comes from here; Attributes is a mutable struct field,
        /// so callers set its members in place before calling Create.
        /// </summary>
        public struct Attrs
        {
            public String SubjectName;
            public AltSubjectType AltSubjectType;
            public String AltSubjectValue;
            public KeyLength PrivateKeyLength;
            public SignatureAlgorithm SignatureAlgorithm;
            public ICollection<LabelKeyword> KeyUsage;
            public ICollection<LabelKeyword> ExtendedKeyUsage;
            public String Passphrase;
        }

        public Attrs Attributes;

        /// <summary>
        /// The input file name is the same for every request in the folder, so each Create
        /// overwrites it.
        /// </summary>
        private const String _fileNamePrefix = "Cert_";
        private const String _inputFile = "temp.x509";
        private const String _certmakeFile = "certmake.exe";

        /// <summary>
        /// State for one certmake run, written by executeCertmake on the caller's thread and by
        /// certmakeExited on a worker thread, and read by Finished and the other queries.
        /// </summary>
        private Process mCertmake = null;
        private bool mCertmakeExited = false;
        private bool mCertmakeSuccessful = false;
        private String mCertmakeOutput = null;
        private System.Threading.Tasks.Task<String> mCertmakeStdout = null;
        private System.Threading.Tasks.Task<String> mCertmakeStderr = null;
        private bool mImportContainerInPM = false;
        /// <summary>
        /// executeCertmake sets mContainerImportSuccessful to true when no import is requested, so
        /// Successful then depends only on the exit code.
        /// </summary>
        private bool mContainerImportPending = false;
        private bool mContainerImportSuccessful = false;
        private String mFileNameBody = "";
        private String mRequestFile = "";
        private String mPrivateKeyFile = "";

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed Process is released, and only on explicit Dispose; a second call does
        /// nothing because of the disposed flag.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed) {
                if (disposing) {
                    if (mCertmake != null) {
                        mCertmake.Dispose();
                        mCertmake = null;
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Defaults match DEFAULT_KEYLENGTH and DEFAULT_ALGORITHM; the timestamp fixes both output
        /// paths for this instance's whole lifetime.
        /// </summary>
        public CertRequest()
        {
            Attributes.SubjectName = "CN=user, O=company.example, C=fi";
            Attributes.AltSubjectType = AltSubjectType.EMAIL;
            Attributes.AltSubjectValue = "user@company.example";
            Attributes.PrivateKeyLength = CertRequest.BITS_1024;
            Attributes.SignatureAlgorithm = CertRequest.RSA;
            Attributes.KeyUsage = CertRequest.DefaultKeyUsageFields;
            Attributes.ExtendedKeyUsage = CertRequest.DefaultExtendedKeyUsageFields;
            Attributes.Passphrase = "";
            DateTime now = DateTime.Now;
            // The body is Cert_ followed by the year, two-digit month, day, hour, minute and
            // second, and three-digit milliseconds, so two requests created in the same
            // millisecond get the same names.
            mFileNameBody = _fileNamePrefix +
                            now.Year.ToString() +
                            now.Month.ToString("00") +
                            now.Day.ToString("00") +
                            now.Hour.ToString("00") +
                            now.Minute.ToString("00") +
                            now.Second.ToString("00") +
                            now.Millisecond.ToString("000");
            mPrivateKeyFile = GuiDefs.CERT_REQUEST_PATH + mFileNameBody + ".prv";
            mRequestFile = GuiDefs.CERT_REQUEST_PATH + mFileNameBody + ".csr";
            mCertmake = null;
            mImportContainerInPM = false;
            mContainerImportPending = false;
            mContainerImportSuccessful = false;
            mCertmakeExited = false;
            mCertmakeSuccessful = false;
            mCertmakeOutput = null;
        }

        /// <summary>
        /// Writes the input file and starts certmake without waiting for it; the outcome is
        /// observed by polling Finished.
        /// </summary>
        public void Create()
        {
            if (createInputFile())
                executeCertmake();
        }

        /// <summary>
        /// The tool runs with no window, so CloseMainWindow normally returns false and the process
        /// is killed; its exit still raises Exited, which records the result and clears mCertmake.
        /// </summary>
        public void StopProcess()
        {
            if (mCertmake != null && !mCertmakeExited) {
                try {
                    // Close only frees the Process object's resources; it does not end the tool.
                    if (mCertmake.CloseMainWindow())
                        mCertmake.Close();
                    else
                        mCertmake.Kill();
                }
                catch (Exception ex) {
                    GuiCommon.LogMessage(ex);
                }
            }
        }

        /// <summary>
        /// Polling entry point: it also collects a pending container import result, which counts as
        /// successful only when the reported result is 1.
        /// </summary>
        public bool Finished()
        {
            if (mContainerImportPending) {
                long result = 0;
                if (PolicyManager.GetCSPContainerImportResult(ref result)) {
                    mContainerImportSuccessful = (result == 1);
                    mContainerImportPending = false;
                }
            }
            // Also true for a process that failed to start, because executeCertmake marks that run
            // as exited.
            return mCertmakeExited && !mContainerImportPending;
        }

        /// <summary>
        /// Meaningful only once Finished returns true; before then both flags may still be false.
        /// </summary>
        public bool Successful()
        {
            return mCertmakeSuccessful && mContainerImportSuccessful;
        }

        public bool CertmakeFailed()
        {
            return !mCertmakeSuccessful;
        }

        public bool ContainerImportFailed()
        {
            return !mContainerImportSuccessful;
        }

        /// <summary>
        /// Null until the run ends; then it is stdout followed by stderr, or the start exception's
        /// type and message.
        /// </summary>
        public String GetOutput()
        {
            if (mCertmakeExited)
                return mCertmakeOutput;
            else
                return null;
        }

        public String GetRequestFileNameFull()
        {
            return mRequestFile;
        }

        /// <summary>
        /// Returns only the name, unlike the two other getters, which return full paths.
        /// </summary>
        public String GetRequestFileName()
        {
            return mFileNameBody + ".csr";
        }

        public String GetPrivateKeyFileName()
        {
            return mPrivateKeyFile;
        }

        /// <summary>
        /// Writes a named block with one keyword per line, indented inside Extensions; an empty set
        /// writes nothing, and a null set throws on Count.
        /// </summary>
        private void writeFlags(TextWriter file,
                                String flagKeyword,
                                ICollection<LabelKeyword> setFlags)
        {
            if (setFlags.Count == 0)
                return;
            file.WriteLine("    " + flagKeyword + " ::= {");
            foreach (LabelKeyword flag in setFlags) {
                file.WriteLine("      " + flag.Keyword);
            }
            file.WriteLine("    }");
        }

        /// <summary>
        /// Writes the request description in the tool's ::= syntax. For example, 384 bits with
        /// ECDSA gives Size 384, Curve secp384r1 and SignatureAlgorithm ecdsaWithSHA384, the size's
        /// hash replacing ecdsaWithSHA256.
        /// </summary>
        private bool createInputFile()
        {
            System.IO.Directory.CreateDirectory(GuiDefs.CERT_REQUEST_PATH);

            Encoding encoding = Encoding.Default;
            try {
                encoding = Encoding.UTF8;
            }
            catch (Exception ex) {
                GuiCommon.LogMessage(ex);
            }
            TextWriter file = new StreamWriter(GuiDefs.CERT_REQUEST_PATH + _inputFile, false, encoding);
            // Backslashes in the paths are doubled because they sit inside quoted strings in the
            // input file.
            String reqPath = mRequestFile.Replace("\\", "\\\\");
            String keyPath = mPrivateKeyFile.Replace("\\", "\\\\");
            file.WriteLine("CertificateRequest ::= {");
            file.WriteLine("  OutputFile   ::= \":p:" + reqPath + "\"");
            file.WriteLine("  SubjectName  ::= <" + Attributes.SubjectName + ">");
            file.WriteLine("  PublicKeyInfo ::= {");
            file.WriteLine("    Size ::= "    + Attributes.PrivateKeyLength.Length);
            file.WriteLine("    Type ::= " + Attributes.SignatureAlgorithm.PrivateKeyType);
            // Curve is written only for the elliptic-curve sizes, since only they carry a curve
            // name.
            if (Attributes.PrivateKeyLength.Curve != null)
                file.WriteLine("    Curve ::= " + Attributes.PrivateKeyLength.Curve);
            file.WriteLine("    PrivateKeyFile ::= \":p:" + keyPath + "\"");
            file.WriteLine("  }");
            file.WriteLine("  Signature ::= {");
            String algorithm = Attributes.SignatureAlgorithm.Identifier;
            // The key length's hash overrides the algorithm identifier whenever it is set,
            // whatever algorithm is chosen.
            if (Attributes.PrivateKeyLength.Hash != null)
                algorithm = Attributes.PrivateKeyLength.Hash;
            file.WriteLine("    SignatureAlgorithm ::= " + algorithm);
            file.WriteLine("  }");
            file.WriteLine("  Extensions ::= {");
            file.WriteLine("    SubjectAltNames ::= {");
            // The enum value indexes AltSubjectTypeStr directly; a value outside 0 to 2 throws.
            file.WriteLine("      " +
                           AltSubjectTypeStr[(int)Attributes.AltSubjectType] +
                           " ::= " + Attributes.AltSubjectValue);
            file.WriteLine("    }");
            writeFlags(file, "KeyUsage", Attributes.KeyUsage);
            writeFlags(file, "ExtendedKeyUsage", Attributes.ExtendedKeyUsage);
            file.WriteLine("  }");
            file.WriteLine("}");
            // Closed before the tool starts, so certmake reads the complete contents.
            file.Close();
            return true;
        }

        private void deleteInputFile()
        {
            File.Delete(GuiDefs.CERT_REQUEST_PATH + _inputFile);
        }

        /// <summary>
        /// Removes partial results after a failed run.
        /// </summary>
        private void deleteOutputFiles()
        {
            File.Delete(mRequestFile);
            if (File.Exists(mPrivateKeyFile))
                File.Delete(mPrivateKeyFile);
        }

        /// <summary>
        /// Quotes one argument by Windows command-line rules, where backslashes count only before a
        /// quote or the end. For example, a\"b becomes "a\\\"b" (one backslash before a quote turns
        /// into three), and C:\dir\ becomes "C:\dir\\" so the closing quote is not escaped; an
        /// empty argument becomes "".
        /// </summary>
        private static String quoteArgument(String arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg) {
                if (c == '\\') {
                    backslashes++;
                    continue;
                }
                if (c == '"') {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Resets the per-run state before starting, so an instance can run again; the return value
        /// reports only whether the process started.
        /// </summary>
        private bool executeCertmake()
        {
            mCertmake = new Process();
            mImportContainerInPM = false;
            mCertmakeExited = false;
            mCertmakeOutput = null;
            mCertmakeSuccessful = false;
            mContainerImportPending = false;
            mContainerImportSuccessful = !mImportContainerInPM;
            // The tool is looked up in the application folder, and its outputs land in the request
            // folder, which is the working directory.
            mCertmake.StartInfo.FileName = GuiDefs.APP_PATH + _certmakeFile;
            // A non-empty passphrase is passed quoted after -p; an empty one leaves the arguments
            // empty.
            if (!String.IsNullOrEmpty(Attributes.Passphrase) && !mImportContainerInPM)
                mCertmake.StartInfo.Arguments = "-p " +
                    quoteArgument(Attributes.Passphrase) + " ";
            mCertmake.StartInfo.RedirectStandardOutput = true;
            mCertmake.StartInfo.RedirectStandardError = true;
            mCertmake.StartInfo.UseShellExecute = false;
            mCertmake.StartInfo.CreateNoWindow = true;
            mCertmake.StartInfo.WorkingDirectory = GuiDefs.CERT_REQUEST_PATH.Replace('\\', Path.DirectorySeparatorChar);
            try {
                mCertmake.Start();
            }
            catch (Exception ex) {
                // A start failure is turned into a finished, failed run, so the polling loop ends
                // and GetOutput shows the cause.
                mCertmakeOutput = ex.GetType()?.ToString() + ": " + ex.Message;
                mCertmakeExited = true;
                return false;
            }
            // Both outputs are read while the tool runs, so a full pipe cannot block it.
            mCertmakeStdout = mCertmake.StandardOutput.ReadToEndAsync();
            mCertmakeStderr = mCertmake.StandardError.ReadToEndAsync();
            // Needed for the Exited event to be raised; the handler does the result collection.
            // Set after the reads start, so the handler finds them (it is still raised for a tool
            // that has already exited).
            mCertmake.Exited += new EventHandler(certmakeExited);
            mCertmake.EnableRaisingEvents = true;
            return true;
        }

        /// <summary>
        /// Runs on a worker thread after exit; the output read since the start is collected here,
        /// after the process has ended.
        /// </summary>
        private void certmakeExited(object sender, EventArgs e)
        {
            // Result blocks until each stream reaches its end; appending to the null output yields
            // just the text.
            mCertmakeOutput += mCertmakeStdout.Result;
            mCertmakeOutput += mCertmakeStderr.Result;
            // A zero exit code is the only test for success.
            mCertmakeSuccessful = mCertmake.ExitCode == 0;
            // Released and cleared so StopProcess does not act on an exited process.
            mCertmake.Dispose();
            mCertmake = null;
            // On success only the temporary input is removed; on failure both outputs are deleted,
            // the key only when it exists.
            if (mCertmakeSuccessful) {
                deleteInputFile();
                if (mImportContainerInPM) {
                    PolicyManager.ImportCSPContainer(mFileNameBody,
                                                     Attributes.Passphrase);
                    mContainerImportPending = true;
                }
            }
            else {
                deleteOutputFiles();
            }
            // Set last, so Finished turns true only after the output, the result and the file
            // cleanup are in place.
            mCertmakeExited = true;
        }
    }
}
