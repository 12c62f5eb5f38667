/*
 * Runs the external certview utility on a set of certificate files and hands its parsed text
 * output to an ICertViewReceiver, or opens one certificate in the standard Windows viewer through
 * rundll32. Create builds the command line, starts the process and returns at once; the result
 * arrives later on process event threads, where the output handler appends lines and the exit
 * handler records the exit code. Whichever handler sees both end of output and process exit calls
 * parseOutput, so the receiver gets one call with view type, success flag and joined output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

namespace GUI
{
// CertView - a class containing everything needed o create certificate view via CertView utility (certview.exe)
public class CertView : IDisposable
{
    // name of certview utility file
    private const string certviewFile = "certview.exe";
    
    // enumeration defining certificate view types
    public enum Type
    {
        // plain certificate view
        CERTIFICATE = 0,
        
        // certificate request view
        CERT_REQUEST = 1,
        
        // CA certificate view
        CA = 2,
        
        // new internal certificate view with log and nodes
        NEW_INTERNAL_CERT = 3,
        
        // new external certificate with log and links
        NEW_EXTERNAL_CERT = 4,
		
		// PKCS12 certificate container with certificate, private key, and possibly certificate chain
		PKCS12 = 5,
    };
    
    // certview process
    private Process mCertview = null;
    
    // certview receiver
    private ICertViewReceiver mReceiver;

    // certview working directory
    private string mWorkingDirectory;
    
    // certificate file names
    private Collection<string> mCertFileNames;

    // certview output
    private string mCertviewOutput;
    
    // view type
    private Type mType;

    // certview output is finished
    private bool mOutputFinished;

    // certview finished
    private bool mCertviewExited;

    // true if certview process succeeded
    private bool mSuccessful;

    // true if already disposed
    private bool disposed = false;
    
    // implementation of Dispose pattern
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Only the Process is released, and only when called from Dispose; the flag makes repeated
    /// calls do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                if (mCertview != null)
                {
                    mCertview.Dispose();
                    mCertview = null;
                }
            }
            disposed = true;
        }
    }
    
// ExecuteWinCertViewer - create certificate view in standard WIN certificate view via rundll32.exe
public static bool ExecuteWinCertViewer(string path, string certName)
{
    // Success means only that rundll32 started; the viewer's own outcome is not observed, and
    // disposing the Process object right after Start leaves the started program running.
    Process p = new Process();
    // call rundll32 from system directory
    p.StartInfo.FileName = GuiCommon.GetSystemDir() + "rundll32.exe";
    p.StartInfo.Arguments = "cryptext.dll,CryptExtOpenCER ";
    p.StartInfo.Arguments += certName;
    p.StartInfo.UseShellExecute = false;
    p.StartInfo.CreateNoWindow = true;
    p.StartInfo.WorkingDirectory = path;
    try
    {
        p.Start();
    }
    catch 
    {
        return false;
    }
    finally
    {
        p.Dispose();
    }
    return true;
}

// CertView - constructor
public CertView(ICertViewReceiver receiver, Type type, string path, Collection<string> certFileNames)
{
    mReceiver = receiver;
    mType = type;
    mWorkingDirectory = path;
    mCertFileNames = certFileNames;

    mCertview = null;
    mCertviewOutput = null;
}

// Create - create certificate view
//        - returns error message if execution failed
public string Create()
{
    return Create(null);
}

/// <summary>
/// A non-null password switches certview to PKCS12 mode. Returns null when certview started,
/// otherwise the start exception text followed by "Parsing failed."; the view itself reaches the
/// receiver later.
/// </summary>
public string Create(string password)
{
    string result = null;
    if (!executeCertview(ref result, password))
        result += "\nParsing failed.";
    return result;
}

// quoteArgument - quote a single command line argument so that it is passed unchanged
private static string quoteArgument(string value)
{
    // Follows the Windows command-line rules, where backslashes are literal unless they precede a
    // quote: n backslashes before a quote become 2n+1, and n at the end become 2n before the
    // closing quote. Example: a\"b gives "a\\\"b".
    StringBuilder sb = new StringBuilder("\"");
    int backslashes = 0;
    foreach (char c in value)
    {
        if (c == '\\')
        {
            backslashes++;
            continue;
        }
        sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
        sb.Append(c);
        backslashes = 0;
    }
    sb.Append('\\', backslashes * 2);
    sb.Append('"');
    return sb.ToString();
}

// executeCertview - execute Certview command
//                 - fill in output if execution failed
//                 - returns true on success
private bool executeCertview(ref string output, string password)
{
    mCertview = new Process();
    // call certview from installation directory of gui process
    mCertview.StartInfo.FileName = GuiDefs.APP_PATH + certviewFile;
    // create utf-8 output 1024 characters wide
    mCertview.StartInfo.Arguments = "-utf8 -width 1024 ";
    // An empty password adds -pkcs12 with no -pass argument. Example: "p w" gives -pass "p w"
    // -pkcs12.
    if (password != null)
    {
        if (password.Length > 0)
            mCertview.StartInfo.Arguments += "-pass " + quoteArgument(password) + " ";
        mCertview.StartInfo.Arguments += "-pkcs12 ";
    }
    // add certificate and certificate request
    foreach (string fileName in mCertFileNames)
        mCertview.StartInfo.Arguments += "\"" + fileName + "\" ";
    // output and error output will be redirected
    mCertview.StartInfo.RedirectStandardOutput = true;
    mCertview.StartInfo.RedirectStandardError = true;
    // set UTF-8 encoding
    mCertview.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
    mCertview.StartInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
    // output handler
    mCertview.OutputDataReceived += new DataReceivedEventHandler(outputHandler);
    // don't create shell window
    mCertview.StartInfo.UseShellExecute = false;
    // don't create window
    mCertview.StartInfo.CreateNoWindow = true;
    // set working directory (Mono: a backslash in it makes the child fail, so use the host's separator)
    mCertview.StartInfo.WorkingDirectory = mWorkingDirectory.Replace('\\', System.IO.Path.DirectorySeparatorChar);
    // request exit event
    mCertview.EnableRaisingEvents = true;
    // exit handler
    mCertview.Exited += new EventHandler(certviewExited);

    // start certview
    try
    {
        mCertview.Start();
    }
    catch (Exception e)
    {
        // The process never started, so no exit or output event follows and the receiver is not
        // called.
        output += e.GetType() + ": " + e.Message;
        return false;
    }

    // start output asynchronous read; error output is read too (and dropped) so its pipe never fills
    mCertview.BeginOutputReadLine();
    mCertview.BeginErrorReadLine();
    
    return true;
}

// outputHandler - accepts new output lines from certview
private void outputHandler(Object sender, DataReceivedEventArgs output)
{
    if (output.Data == null)
    {
        // null data object indicates end of output (an empty line is only a blank line)
        bool exited;
        // Setting this flag and reading the other inside one lock means the later of the two
        // handlers always sees the earlier one's flag, so parseOutput runs exactly once.
        lock (this)
        {
            mOutputFinished = true;
            exited = mCertviewExited;
        }
        if (exited)
            parseOutput();
    }
    else
    {
        // Lines are joined without a separator; field boundaries come only from the ';'
        // terminators that ParseFields splits on.
        mCertviewOutput += output.Data;
    }
}

// certviewExited - handle (get exit code) and parse certview output
private void certviewExited(object sender, EventArgs e)
{
    // The exit code is stored before the lock, so it is set whenever either handler calls
    // parseOutput.
    mSuccessful = (mCertview.ExitCode == 0);
    bool outputFinished;
    lock (this)
    {
        mCertviewExited = true;
        outputFinished = mOutputFinished;
    }
    if (outputFinished)
        parseOutput();
}

// ParseFields - splits certview output ("Name=value;" per field, lines joined) into its fields;
//             - values are percent-decoded (certview writes % ; CR LF as %25 %3B %0D %0A);
//             - the first of repeated names is kept; null or empty output gives no fields
public static Dictionary<string, string> ParseFields(string output)
{
    // Example: "CN=a%3Bb;O=x;" yields CN = "a;b" and O = "x"; the empty piece after the last ';'
    // and pieces with no '=' or an empty name are skipped. Names are trimmed, values are not.
    Dictionary<string, string> fields = new Dictionary<string, string>();
    if (String.IsNullOrEmpty(output))
        return fields;
    foreach (string piece in output.Split(';'))
    {
        int separator = piece.IndexOf('=');
        if (separator <= 0)
            continue;
        string name = piece.Substring(0, separator).Trim();
        if (!fields.ContainsKey(name))
            fields.Add(name, Uri.UnescapeDataString(piece.Substring(separator + 1)));
    }
    return fields;
}

// parseOutput - notifies receiver with certview result parsing
private void parseOutput()
{
    // Runs on a process event thread, not the UI thread.
    mReceiver.ParseCertViewOutput(mType, mSuccessful, mCertviewOutput);
}
}

} // namespace GUI
