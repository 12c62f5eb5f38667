/*
 * Gathers network, registry, event-log, configuration and system data into the diagnostics folder,
 * then packs it into a timestamped zip that is copied to an output folder. Collect creates the
 * single running instance, and its constructor empties the folder and starts a one-shot timer. On
 * each tick the timer checks whether the current step has ended, saves any captured tool output,
 * advances mProcessIndex and calls collectData for the next step. A step either starts an external
 * tool through executeProcess, whose output and exit events arrive on other threads and set shared
 * fields, or runs collectRest on a worker thread. After the last step, createZip runs on its own
 * thread, and a later tick reports the result, copies the zip and disposes the instance.
 */
using System;
using SGN;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Timers;
using System.Threading;


namespace GUI
{
    public class NcDiagnostics : IDisposable
    {
        /// <summary>
        /// Name of the zip built by createZip; copyZipFile uses it to find the file in the temp
        /// folder and to name the copy.
        /// </summary>
        private string mFileName;
        /// <summary>
        /// Tool started by the current step; each executeProcess call disposes and replaces it, and
        /// step 3 clears it.
        /// </summary>
        private Process mProcess;
        /// <summary>
        /// Worker running collectRest or createZip; processFinished treats a non-null thread that
        /// is no longer alive as a finished step.
        /// </summary>
        private Thread mThread;
        /// <summary>
        /// Standard output of the current tool, built up line by line by outputHandler and written
        /// to disk by the next tick.
        /// </summary>
        private string mProcessOutput;
        /// <summary>
        /// File name, relative to the diagnostics folder, for the captured output; null means
        /// nothing is saved and processFinished judges the step's end by its other checks.
        /// </summary>
        private string mProcessOutputFile;
        /// <summary>
        /// Where the finished zip is copied; Collect replaces it with the caller's path plus a
        /// backslash.
        /// </summary>
        private string mOutputFolder = GuiDefs.DIAGNOSTICS_PATH;
        /// <summary>
        /// Index of the current step in collectData, from 0 to 17; any higher value starts zipping.
        /// </summary>
        private int mProcessIndex;
        /// <summary>
        /// Set when msinfo32 starts in step 15 and kept for later steps, so systemInfoRunning can
        /// keep waiting for its report file.
        /// </summary>
        private bool mProcessSystemInfoStarted;
        /// <summary>
        /// Set by processExited after the tool ends, or directly when a step cannot start, which
        /// lets the next tick advance.
        /// </summary>
        private bool mProcessExited;
        /// <summary>
        /// Every progress message, one per line; collectCollectionOutput writes it to
        /// collection.txt just before zipping.
        /// </summary>
        private string mProgressOutput = "";
        private System.Timers.Timer mProgressTimer;
        private const int mProgressInterval = 250;
        /// <summary>
        /// Marks that the run has ended, either by abort or because the zip thread is done;
        /// startZipping clears it, and Collect only creates a new instance while none exists or
        /// this is set.
        /// </summary>
        private bool mFinished;
        /// <summary>
        /// Switches the tick from step handling to waiting for createZip.
        /// </summary>
        private bool mCreatingZip;
        /// <summary>
        /// Set by createZip on error; it turns the final report into an abort message and skips the
        /// copy to the output folder.
        /// </summary>
        private bool mZipFailed;
        private NetControl mParent;
        /// <summary>
        /// The single collection instance; Collect will not start another while this one exists and
        /// is unfinished.
        /// </summary>
        private static NcDiagnostics mInstance;
        /// <summary>
        /// The three logs are opened at construction, read by collectEventLog and released by
        /// Dispose.
        /// </summary>
        private EventLog mEventLogApp = new EventLog("Application");
        private EventLog mEventLogSecurity = new EventLog("Security");
        private EventLog mEventLogSystem = new EventLog("System");

        /**
         * Dispose pattern implementation
         */
        private bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases the event logs, the current process and the timer once; later calls do nothing.
        /// It is called on abort from startCollecting and from the final tick.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.mEventLogApp != null)
                    {
                        this.mEventLogApp.Dispose();
                        this.mEventLogApp = null;
                    }
                    if (this.mEventLogSecurity != null)
                    {
                        this.mEventLogSecurity.Dispose();
                        this.mEventLogSecurity = null;
                    }
                    if (this.mEventLogSystem != null)
                    {
                        this.mEventLogSystem.Dispose();
                        this.mEventLogSystem = null;
                    }
                    if (this.mProcess != null)
                    {
                        this.mProcess.Dispose();
                        this.mProcess = null;
                    }
                    if (this.mProgressTimer != null)
                    {
                        this.mProgressTimer.Dispose();
                        this.mProgressTimer = null;
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Construction starts the whole run immediately, so the instance is already collecting
        /// when Collect receives it.
        /// </summary>
        private NcDiagnostics(NetControl parent)
        {
            mParent = parent;
            startCollecting();
        }

        /// <summary>
        /// A call made while a run is active only reports that one is in progress. The output path
        /// is set after the constructor has started, which is still in time because only
        /// copyZipFile reads it, at the very end.
        /// </summary>
        public static void Collect(NetControl parent, string outputPath)
        {
            if (mInstance == null || mInstance.mFinished)
            {
                parent.WriteToClient("Diagnostics collection in progress...");
                mInstance = new NcDiagnostics(parent);
                if (outputPath != null)
                {
                    mInstance.mOutputFolder = outputPath + '\\';
                }
            }
            else
            {
                parent.WriteToClient("Diagnostics collection already in progress.");
            }
        }

        /// <summary>
        /// If the old folder cannot be emptied or recreated, no timer is created. The instance is
        /// marked finished so a later Collect can start over, and its resources are released.
        /// </summary>
        private void startCollecting()
        {
            if (!initCollection())
            {
                output("Diagnostics collection aborted.", true);
                mFinished = true;
                Dispose();
                return;
            }
            // The timer is one-shot (AutoReset false) and progressTimerElapsed restarts it at its
            // end, so ticks never overlap. Every step advance and the final copy happen on these
            // ticks, every 250 ms.
            mProgressTimer = new System.Timers.Timer();
            mProgressTimer.AutoReset = false;
            mProgressTimer.Elapsed += new ElapsedEventHandler(progressTimerElapsed);
            mProgressTimer.Interval = mProgressInterval;
            mProgressTimer.Start();
            output("Collection in progress...");
            // Starts step 0 directly; the ticks start every later step.
            collectData();
        }

        /// <summary>
        /// Clearing mFinished makes the tick wait until createZip sets it again.
        /// </summary>
        private void startZipping()
        {
            mCreatingZip = true;
            mFinished = false;
            mThread = new Thread(createZip);
            mThread.Start();
        }

        /// <summary>
        /// Reports whether msinfo32 may still be writing system.txt. Opening the file for
        /// read/write succeeds only when no other process holds it, giving false; a file that
        /// exists but cannot be opened counts as still running. When the file is absent, on XP the
        /// step waits for as long as msinfo32 was started, while on later versions it waits only
        /// until the process has exited. Before step 15 the started flag is false, so an absent
        /// file gives false.
        /// </summary>
        private bool systemInfoRunning()
        {
            try
            {
                File.Open(GuiDefs.DIAGNOSTICS_PATH + "system.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite).Close();
            }
            catch (FileNotFoundException)
            {
                if (GuiCommon.GetWindowsVersion() == GuiCommon.WindowsVersion.XP)
                {
                    return mProcessSystemInfoStarted;
                }
                return mProcessSystemInfoStarted && !mProcessExited;
            }
            catch (Exception)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the current step has ended. A tool whose output is captured ends when it
        /// exits. A tool without captured output, such as a reg export, must also pass
        /// systemInfoRunning. Otherwise the step ends only when its worker thread has stopped; with
        /// no exited tool and no thread, it has not ended.
        /// </summary>
        private bool processFinished()
        {
            if (mProcessExited && mProcessOutputFile != null)
            {
                return true;
            }
            if (mProcessExited)
            {
                return !systemInfoRunning();
            }
            return mThread != null && !mThread.IsAlive;
        }

        /// <summary>
        /// While zipping, the tick only waits for createZip to set mFinished, then reports the
        /// result, copies the zip on success and disposes the instance; the timer is nulled first
        /// so it is not restarted. Otherwise, once the step ends, the tick saves the captured
        /// output, moves to the next index and starts that step.
        /// </summary>
        private void progressTimerElapsed(Object pObject, EventArgs pEventArgs)
        {
            if (mCreatingZip)
            {
                if (mFinished)
                {
                    output(mZipFailed ? "Diagnostics collection aborted." : "Diagnostics file created successfully.", mZipFailed);
                    mProgressTimer.Stop();
                    mProgressTimer.Dispose();
                    mProgressTimer = null;
                    if (!mZipFailed)
                    {
                        finalizeCollection();
                    }
                    Dispose();
                }
            }
            else if (processFinished())
            {
                // Capture steps write their output into the diagnostics folder; a write failure is
                // reported and the run continues.
                if (mProcessOutputFile != null)
                {
                    string outputFile = GuiDefs.DIAGNOSTICS_PATH + mProcessOutputFile;
                    try
                    {
                        File.WriteAllText(outputFile, mProcessOutput);
                    }
                    catch (Exception e)
                    {
                        output("Warning: " + e.Message, true);
                    }
                }
                else
                {
                    // Clearing the finished collectRest thread stops processFinished from reading
                    // that dead thread as the end of each later tool step that has not yet exited.
                    mThread = null;
                }
                // Steps advance even when the previous one failed to start, because such a step is
                // marked exited.
                mProcessIndex++;
                collectData();
            }
            // Null after the final tick, which ends the ticking.
            if (mProgressTimer != null)
            {
                mProgressTimer.Start();
            }
        }

        /// <summary>
        /// The message always goes to the notification output and the progress log; it also goes to
        /// the client when notifyCommandPrompt is true, as for warnings and the final result.
        /// </summary>
        private void output(string message, bool notifyCommandPrompt)
        {
            output(message);
            if (notifyCommandPrompt)
            {
                mParent.WriteToClient(message);
            }
        }

        private void output(string message)
        {
            mParent.WriteNotification(message);
            mProgressOutput += message + "\r\n";
        }

        /// <summary>
        /// Runs on the worker thread started in step 3; each part catches its own errors and only
        /// warns, so one failed part does not stop the others.
        /// </summary>
        private void collectRest()
        {
            collectConfigurations();
            collectClientLogs();
            collectSetupApi();
            collectProcesses();
            collectEventLog();
        }

        /// <summary>
        /// Writes the Application, System and Security logs, in that order, to eventlog.txt, each
        /// under a title and a header row.
        /// </summary>
        private void collectEventLog()
        {
            output("   - Windows event log...");
            StreamWriter fs = null;
            try
            {
                fs = new StreamWriter(File.Open(GuiDefs.DIAGNOSTICS_PATH + "eventlog.txt", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
                EventLog log = null;
                for (int index = 0; index < 3; index++)
                {
                    switch (index)
                    {
                        case 0:
                            fs.WriteLine("Application Log:");
                            fs.WriteLine("================");
                            GuiCommon.WriteEventLogHeaderRow(fs);
                            log = mEventLogApp;
                            break;
                        case 1:
                            fs.WriteLine("");
                            fs.WriteLine("System Log:");
                            fs.WriteLine("===========");
                            GuiCommon.WriteEventLogHeaderRow(fs);
                            log = mEventLogSystem;
                            break;
                        case 2:
                            fs.WriteLine("");
                            fs.WriteLine("Security Log:");
                            fs.WriteLine("=============");
                            GuiCommon.WriteEventLogHeaderRow(fs);
                            log = mEventLogSecurity;
                            break;
                        default:
                            GuiCommon.LogMessage("Invalid log index " + index + " when collecting Event Logs");
                            fs.Close();
                            return;
                    }
                    try
                    {
                        // Entries are read newest first; a false result from
                        // CollectEventLogEntryToFile stops the current log and moves on to the
                        // next.
                        for (int i = log.Entries.Count - 1; i >= 0; i--)
                        {
                            bool success = GuiCommon.CollectEventLogEntryToFile(log.Entries[i], fs);
                            if (!success)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error while reading one log is written into the file, and the next
                        // log is still read.
                        fs.WriteLine("Error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the file could not be opened there is nothing to close, so the error goes to
                // the user and the method returns.
                if (fs == null)
                {
                    output("Warning: " + ex.Message, true);
                    return;
                }
                fs.WriteLine("Error: " + ex.Message);
            }
            fs.Close();
        }

        /// <summary>
        /// Copies every file directly in the client log folder into log under the diagnostics
        /// folder, overwriting earlier copies; the first failure stops the copying and is reported.
        /// </summary>
        private void collectClientLogs()
        {
            output("   - client logs...");
            try
            {
                Directory.CreateDirectory(GuiDefs.DIAGNOSTICS_PATH + "log");
                foreach (string filePath in Directory.GetFiles(GuiDefs.LOG_PATH))
                {
                    // The name taken from LastIndexOf keeps its leading backslash.
                    File.Copy(filePath, GuiDefs.DIAGNOSTICS_PATH + "log\\" +
                                        filePath.Substring(filePath.LastIndexOf('\\')), true);
                }
            }
            catch (Exception e)
            {
                output("Warning: " + e.Message, true);
            }
        }

        /// <summary>
        /// Copies each configuration subfolder, then the startup and temporary configuration
        /// folders when they exist, into config, startup and temp\config. Only files directly
        /// inside each folder are copied, and any error ends the whole method with one warning.
        /// </summary>
        private void collectConfigurations()
        {
            output("   - client configurations...");
            string target = "";
            try
            {
                Directory.CreateDirectory(GuiDefs.DIAGNOSTICS_PATH + "config");
                foreach (string dir in Directory.GetDirectories(GuiDefs.CONFIGURATION_PATH))
                {
                    // The folder name keeps its leading separator, and the file names copied below
                    // also start with one, which supplies the separator after target. Names are cut
                    // at the last '\\' or '/', as Mono's GetDirectories/GetFiles return backslash
                    // paths with '/' appended.
                    target = GuiDefs.DIAGNOSTICS_PATH + "config\\" + dir.Substring(dir.LastIndexOfAny(new char[] { '\\', '/' }));
                    Directory.CreateDirectory(target);
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        File.Copy(file, target + file.Substring(file.LastIndexOfAny(new char[] { '\\', '/' })), true);
                    }
                }
                if (Directory.Exists(GuiDefs.STARTUP_PATH))
                {
                    target = GuiDefs.DIAGNOSTICS_PATH + "startup\\";
                    Directory.CreateDirectory(target);
                    foreach (string file in Directory.GetFiles(GuiDefs.STARTUP_PATH))
                    {
                        File.Copy(file, target + file.Substring(file.LastIndexOf('\\')), true);
                    }
                }
                if (Directory.Exists(GuiDefs.TEMP_CONFIG_PATH))
                {
                    target = GuiDefs.DIAGNOSTICS_PATH + "temp\\config\\";
                    Directory.CreateDirectory(target);
                    foreach (string file in Directory.GetFiles(GuiDefs.TEMP_CONFIG_PATH))
                    {
                        File.Copy(file, target + file.Substring(file.LastIndexOf('\\')), true);
                    }
                }
            }
            catch (Exception e)
            {
                output("Warning: " + e.Message, true);
            }
        }

        /// <summary>
        /// Writes one fixed-width row per running process to processes.txt, replacing any earlier
        /// file.
        /// </summary>
        private void collectProcesses()
        {
            output("   - running processes...");
            string fileName = GuiDefs.DIAGNOSTICS_PATH + "processes.txt";
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Read));
                sw.WriteLine("Name              Virtual mem Physical mem         CPU time Start time             Description");
                foreach (Process p in Process.GetProcesses())
                {
                    string line = "";
                    try
                    {
                        line += string.Format("{0,-16}", p.ProcessName);
                        line += string.Format(" {0,10} K", (p.VirtualMemorySize64 / 1024).ToString());
                        // Sizes are shown in KiB: for example, a working set of 10485760 bytes
                        // becomes 10240, right-aligned in ten characters and followed by K.
                        line += string.Format(" {0,10} K", (p.WorkingSet64 / 1024).ToString());
                        line += string.Format(" {0,16}", p.TotalProcessorTime);
                        line += string.Format(" {0,-22}", p.StartTime);
                        // The description comes from the first module whose name contains the
                        // process name; if none matches, the row gets no description.
                        foreach (ProcessModule mod in p.Modules)
                        {
                            if (!string.IsNullOrEmpty(mod.ModuleName) && mod.ModuleName.Contains(p.ProcessName))
                            {
                                line += " " + mod.FileVersionInfo.FileDescription;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A property that throws ends the row early with the error text appended,
                        // and the partial row is still written, so one process cannot stop the
                        // listing.
                        line += " " + e.Message;
                    }
                    sw.WriteLine(line);
                }
            }
            catch (Exception e)
            {
                output("Warning: " + e.Message, true);
            }
            if (sw != null)
            {
                sw.Close();
            }
        }

        /// <summary>
        /// Copies the SetupApi logs from the system folder: two files from its inf subfolder on
        /// Vista or later, one file otherwise. A missing file is only written to the client log,
        /// and on Vista a missing first file also skips the second.
        /// </summary>
        private void collectSetupApi()
        {
            output("   - SetupApi logs...");
            var dir = GuiDefs.SYSTEM_PATH;
            try
            {
                if (GuiCommon.GetWindowsVersion() == GuiCommon.WindowsVersion.VistaOrLater)
                {
                    dir += "inf\\";
                    GuiCommon.CopyAndFilterSetupApiLog(dir + "setupapi.app.log", GuiDefs.DIAGNOSTICS_PATH + "setupapi.app.log", true);
                    GuiCommon.CopyAndFilterSetupApiLog(dir + "setupapi.dev.log", GuiDefs.DIAGNOSTICS_PATH + "setupapi.dev.log", true);
                }
                else
                {
                    GuiCommon.CopyAndFilterSetupApiLog(dir + "setupapi.log", GuiDefs.DIAGNOSTICS_PATH + "setupapi.log", false);
                }
            }
            catch (FileNotFoundException e)
            {
                GuiCommon.LogMessage(e);
            }
            catch (Exception e)
            {
                output("Warning: " + e.Message, true);
            }
        }

        /// <summary>
        /// Prepares an empty diagnostics folder; a false result makes startCollecting abort.
        /// </summary>
        private bool initCollection()
        {
            if (!removeDiagnosticsDirectory())
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(GuiDefs.DIAGNOSTICS_PATH);
            }
            catch (Exception e)
            {
                output("Failed to create diagnostics directory: " + e.Message, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Empties the diagnostics folder but keeps the folder itself, and a missing folder counts
        /// as success. The first file or subfolder that cannot be deleted stops the cleanup and
        /// returns false.
        /// </summary>
        private bool removeDiagnosticsDirectory()
        {
            output("Deleting old diagnostics...");
            if (!Directory.Exists(GuiDefs.DIAGNOSTICS_PATH))
            {
                return true;
            }
            foreach (string file in Directory.GetFiles(GuiDefs.DIAGNOSTICS_PATH))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    output("Cannot delete diagnostics data: " + e.Message, true);
                    return false;
                }
            }
            foreach (string dir in Directory.GetDirectories(GuiDefs.DIAGNOSTICS_PATH))
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception e)
                {
                    output("Cannot delete diagnostics data: " + e.Message, true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Saves the progress messages gathered so far; messages output after this, such as those
        /// of the zip step, do not appear in the file.
        /// </summary>
        private void collectCollectionOutput()
        {
            try
            {
                StreamWriter fs = new StreamWriter(File.Open(GuiDefs.DIAGNOSTICS_PATH + "collection.txt", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
                fs.Write(mProgressOutput);
                fs.Close();
            }
            catch (Exception e)
            {
                output("Warning: " + e.Message, true);
            }
        }

        /// <summary>
        /// Starts the step given by mProcessIndex. Steps 0 to 2 capture network tool output, 3 runs
        /// collectRest on a thread, 4 to 14 export registry keys, 15 runs msinfo32, 16 copies
        /// installer logs, 17 captures certutil's CSP list, and any later index starts zipping.
        /// Each call starts one step and returns, and the timer decides when to call again.
        /// </summary>
        private void collectData()
        {
            bool success = true;
            switch (mProcessIndex)
            {
                case 0:
                    output("Collecting data...");
                    output("   - interfaces...");
                    success = executeProcess(GuiCommon.GetSystemDir(), "ipconfig", "/all", "ipconfig.txt", null);
                    break;
                case 1:
                    output("   - routes...");
                    success = executeProcess(GuiCommon.GetSystemDir(), "route", "PRINT", "route.txt", null);
                    break;
                case 2:
                    output("   - active connections...");
                    success = executeProcess(GuiCommon.GetSystemDir(), "netstat", "-na", "netstat.txt", null);
                    break;
                case 3:
                    // Resetting the process state makes processFinished judge this step by the
                    // worker thread alone: the exit flag is false and no output file is set.
                    mProcess?.Dispose();
                    mProcess = null;
                    mProcessExited = false;
                    mProcessOutputFile = null;
                    mThread = new Thread(collectRest);
                    mThread.Start();
                    break;
                case 4:
                    output("   - registry values...");
                    // If the registry folder cannot be created, reg.exe is not started for this
                    // step and success stays true, so no start failure is reported; the step is
                    // marked exited so the timer moves on.
                    try
                    {
                        Directory.CreateDirectory(GuiDefs.REGISTRY_PATH);
                        // reg.exe runs in the registry folder, so the relative .reg name is
                        // written there; stdout is not saved because outputFile is null.
                        success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                                "EXPORT \"HKLM\\SOFTWARE\\Melteto\\VPN Client\" \"ipsec_vpn.reg\"", null,
                                GuiDefs.REGISTRY_PATH);
                    }
                    catch (Exception e)
                    {
                        mProcessExited = true;
                        output("Warning: " + e.Message);
                    }
                    break;
                case 5:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\sgipsecvpn\" \"service.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 6:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\sgravpn\" \"interceptor.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 7:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\sgravnic\" \"virtual_adapter.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 8:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\" \"authentication.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 9:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\" \"adapters.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 10:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Network\" \"network.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 11:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\Root\\SGRA_VNIC\" \"enum_virtual_adapter.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 12:
                    // Both branches write enum_interceptor.reg; only the exported key depends on
                    // the Windows version.
                    if (GuiCommon.GetWindowsVersion() == GuiCommon.WindowsVersion.XP)
                    {
                        success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\Root\\SGRA_VPN_DEVICE\" \"enum_interceptor.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    }
                    else
                    {
                        success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\Root\\LEGACY_SGRAVPN\" \"enum_interceptor.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    }
                    break;
                case 13:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKCR\\CLSID\\{96946518-3595-4458-B371-A07ED83AB7DB}\" \"plap.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 14:
                    success = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\" \"tcp_ip.reg\"", null,
                            GuiDefs.REGISTRY_PATH);
                    break;
                case 15:
                    output("   - system information...");
                    // msinfo32 writes system.txt itself into its working directory, the
                    // diagnostics folder; its exit alone does not end the step, since
                    // processFinished also waits on that file through systemInfoRunning.
                    success = executeProcess(GuiDefs.MSINFO_PATH, "msinfo32.exe",
                        "/report system.txt /categories SystemSummary+ComponentsNetAdapter+SWEnvDrivers+SWEnvServices+SWEnvRunningTasks+SWEnvLoadedModules", null, null);
                    // A failed start leaves this false, so systemInfoRunning does not wait for a
                    // report that will never appear.
                    mProcessSystemInfoStarted = success;
                    break;
                case 16:
                    output("   - installer logs...");
                    // A failure to create the installer folder only warns; the copy is still
                    // attempted.
                    try
                    {
                        Directory.CreateDirectory(GuiDefs.INSTALLER_PATH);
                    }
                    catch (Exception e)
                    {
                        output("Warning: " + e.Message);
                    }
                    // cmd copies the matching installer logs; its stdout is read but not saved,
                    // since outputFile is null.
                    success = executeProcess(GuiCommon.GetSystemDir(), "cmd.exe",
                            "/c copy /y \"" + GuiDefs.INSTALLER_LOG_PATH + "\\Melteto_VPN_Client*.log\" \"" +  GuiDefs.INSTALLER_PATH + "\"", null, null);
                    break;
                case 17:
                    output("   - CSP and KSP list...");
                    success = executeProcess(GuiCommon.GetSystemDir(), "certutil.exe",
                            "-csplist", "csplist.txt", null);
                    break;
                default:
                    // Index 18, reached after step 17, starts zipping; success stays true, so no
                    // start warning is printed.
                    startZipping();
                    break;
            }
            // Only a failure to start is reported here; the tool's exit code is not checked.
            if (!success)
            {
                output("Warning: Failed to start process for collection");
            }
        }

        /// <summary>
        /// Runs on its own thread. It saves the progress log, zips the diagnostics folder into the
        /// temp folder under a name holding the product version and local time, and sets mFinished
        /// so the tick can report.
        /// </summary>
        private void createZip()
        {
            collectCollectionOutput();
            output("Creating zip file...");
            DateTime dateTime = DateTime.Now;
            // Builds yyyyMMdd-HHmmss from zero-padded parts; for example, hour 9, minute 5 and
            // second 3 give 090503 after the dash.
            string dateInFileName = dateTime.Year.ToString()
                 + dateTime.Month.ToString("00")
                 + dateTime.Day.ToString("00")
                + "-"
                + dateTime.Hour.ToString("00")
                 + dateTime.Minute.ToString("00")
                 + dateTime.Second.ToString("00");
            mFileName = "SgVpnDiagnostics.v" + GuiDefs.SG_PRODUCT_VERSION + "." + dateInFileName + ".zip";
            try
            {
                // The ZipFile is created with its target path and written by Save; any error marks
                // the zip as failed, which skips the copy to the output folder.
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(GuiDefs.TEMP_PATH + mFileName))
                {
                    zip.AddDirectory(GuiDefs.DIAGNOSTICS_PATH);
                    zip.Save();
                }
            }
            catch (Exception e)
            {
                output("Exception: " + e.Message, true);
                mZipFailed = true;
            }
            // Set whether or not the zip succeeded, so the tick always stops waiting.
            mFinished = true;
        }

        /// <summary>
        /// Starts program from path with parameters, captures its stdout into mProcessOutput, and
        /// returns false only when the start itself fails. The state is reset before Start so that
        /// flags left by the previous step cannot end this step early.
        /// </summary>
        private bool executeProcess(string path, string program, string parameters, string outputFile, string outputDir)
        {
            mProcess?.Dispose();
            mProcess = new Process();
            mProcessOutput = null;
            mProcessOutputFile = outputFile;
            mProcessExited = false;
            mProcess.StartInfo.FileName = path + program;
            mProcess.StartInfo.Arguments = parameters;
            mProcess.StartInfo.RedirectStandardOutput = true;
            mProcess.StartInfo.RedirectStandardError = true;
            // The reg.exe steps pass the registry folder; the others run in the diagnostics
            // folder, where relative output names end up.
            if (outputDir != null)
            {
                mProcess.StartInfo.WorkingDirectory = outputDir;
            }
            else
            {
                mProcess.StartInfo.WorkingDirectory = GuiDefs.DIAGNOSTICS_PATH;
            }
            mProcess.OutputDataReceived += new DataReceivedEventHandler(outputHandler);
            mProcess.StartInfo.UseShellExecute = false;
            mProcess.StartInfo.CreateNoWindow = true;
            // Needed for Exited to be raised; processExited then marks the step as exited.
            mProcess.EnableRaisingEvents = true;
            mProcess.Exited += new EventHandler(processExited);
            try
            {
                mProcess.Start();
            }
            catch (Exception e)
            {
                // A failed start is marked exited so the next tick moves on instead of waiting.
                mProcessExited = true;
                mProcessSystemInfoStarted = false;
                output("Warning: " + e.Message, true);
                return false;
            }
            mProcess.BeginOutputReadLine();
            // Standard error is read as well, so a tool that writes much of it cannot block; it
            // is thrown away.
            mProcess.BeginErrorReadLine();
            return true;
        }

        private delegate void ProcessOutput(string message);

        /// <summary>
        /// Runs on a thread-pool thread for each stdout line; a null Data marks the end of the
        /// stream and adds nothing.
        /// </summary>
        private void outputHandler(object sender, DataReceivedEventArgs e)
        {
                // Collect output lines
            if (e.Data != null)
            {
                mProcessOutput += e.Data + "\r\n";
            }
        }

        private void processExited(object sender, EventArgs e)
        {
            // Waits until the asynchronous reader has delivered all of stdout, so the captured
            // output is complete before the tick writes it.
            ((Process)sender).WaitForExit();
            mProcessExited = true;
        }

        /// <summary>
        /// Runs only after a successful zip, from the final tick.
        /// </summary>
        private void finalizeCollection()
        {
            output("Data collection completed.");
            string zipPath = copyZipFile();
            output("Created diagnostics file " + zipPath + ".", true);
        }

        /// <summary>
        /// Copies the zip from the temp folder to mOutputFolder and returns the path where the zip
        /// ends up. A failed copy leaves the zip in the temp folder and returns that path. A failed
        /// delete of the temp file only warns, and the target path is still returned.
        /// </summary>
        private String copyZipFile()
        {
            var sourcePath = GuiDefs.TEMP_PATH + mFileName;
            var targetPath = mOutputFolder + mFileName;

            // When the output folder is the temp folder itself, the zip is already in place and
            // nothing is copied or deleted.
            if (sourcePath == targetPath)
            {
                return sourcePath;
            }
            try
            {
                File.Copy(sourcePath, targetPath, overwrite: true);
            }
            catch (Exception e)
            {
                output("Warning: Saving to default path: " + e.Message, true);
                return sourcePath;
            }
            try
            {
                File.Delete(sourcePath);
            }
            catch (Exception e)
            {
                output("Warning: " + e.Message, true);
            }
            return targetPath;
        }
    }
}
