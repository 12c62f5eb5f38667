/*
 * Collects diagnostic data about the local machine and client into GuiDefs.DIAGNOSTICS_PATH, packs
 * it into a zip under GuiDefs.TEMP_PATH and lets the user save a copy. ShowDiagnosticsDialog keeps
 * a single form open and starts collection, which empties the directory and then runs numbered
 * steps driven by a 250 ms timer tick on the UI thread. Most steps run one console tool through
 * executeProcess and buffer its standard output until the tick sees it finish and writes the file.
 * Step 3 instead copies files and event logs on a worker thread. After the last step another
 * thread builds the zip, and the tick either enables Save or, after a cancel with save, opens the
 * save dialog and closes. The UI thread, worker threads and process callbacks share plain fields,
 * and closing is coordinated through FormClosing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace GUI
{
    public class Diagnostics : System.Windows.Forms.Form
    {
        /**
         * Fields
         */
        private string mFileName;
        /// <summary>
        /// Amount added to the progress bar per tick; its sign flips at Minimum or Maximum so the
        /// bar moves back and forth, but only when the bar style is not Marquee.
        /// </summary>
        private int mProgressIncrement = 1;
        /// <summary>
        /// Console tool of the current step; disposed and replaced by executeProcess for each new
        /// step, and killed if the form closes.
        /// </summary>
        private System.Diagnostics.Process mProcess;
        /// <summary>
        /// Worker thread running collectRest or createZip; when no process is pending,
        /// processFinished treats the step as done once this thread has ended.
        /// </summary>
        private System.Threading.Thread mThread;
        /// <summary>
        /// Standard output of the current tool, one line per received event with CRLF added; reset
        /// to null for each process and appended from the process output callback.
        /// </summary>
        private string mProcessOutput;
        /// <summary>
        /// File name under DIAGNOSTICS_PATH for the captured output; null for steps where the tool
        /// writes its own file or no process runs.
        /// </summary>
        private string mProcessOutputFile;
        /// <summary>
        /// Number of the next collectData step, advanced by the tick after each step ends; values
        /// past 22 start zipping.
        /// </summary>
        private int mProcessIndex;
        /// <summary>
        /// Set once the msinfo32 step has started; systemInfoRunning uses it to decide whether to
        /// wait for the report file.
        /// </summary>
        private bool mProcessSystemInfoStarted;
        /// <summary>
        /// Set from the process Exited callback, or directly when a step has no running process, so
        /// the tick can move on.
        /// </summary>
        private bool mProcessExited;
        /// <summary>
        /// Polling timer; AutoReset is off and the tick restarts it at its end, so two ticks never
        /// overlap.
        /// </summary>
        private System.Timers.Timer mProgressTimer;
        private const int mProgressInterval = 250;
        /// <summary>
        /// True once createZip has ended, or when initialization failed; a finished dialog closes
        /// without the cancel prompt.
        /// </summary>
        private bool mFinished;
        /// <summary>
        /// Set by cancelCollection; the worker thread checks it between copies and the tick stops
        /// starting new steps.
        /// </summary>
        private bool mAborted;
        /// <summary>
        /// Switches the tick from step polling to waiting for createZip.
        /// </summary>
        private bool mCreatingZip;
        private bool mZipFailed;
        /// <summary>
        /// While true, FormClosing refuses to close; set when the user chose to save during a
        /// cancel and cleared by the tick right before it closes the form.
        /// </summary>
        private bool mDontCloseWindow;
        /// <summary>
        /// Set once the tick has reported the zip result; later ticks only watch for a finished
        /// save.
        /// </summary>
        private bool mZipFileCreated;
        /// <summary>
        /// Set after the zip was copied from the save dialog; the next tick then closes the form.
        /// </summary>
        private bool mWaitingForClose;
        /// <summary>
        /// The one open dialog, cleared in FormClosing only when the close goes ahead.
        /// </summary>
        private static Diagnostics mInstance;

        /**
         * Designer fields
         */
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox mTxtInfo;
        private System.Windows.Forms.Label mLblProgress;
        /// <summary>
        /// The three EventLog components are bound to the System, Security and Application logs in
        /// InitializeComponent and read by collectEventLog.
        /// </summary>
        private System.Diagnostics.EventLog mEventLogSystem;
        private System.Windows.Forms.Button mButtonSave;
        private System.Windows.Forms.Button mButtonClose;
        private System.Windows.Forms.SaveFileDialog mDlgSave;
        private System.Windows.Forms.StatusStrip mStatus;
        private System.Windows.Forms.ToolStripStatusLabel mStatusLabel;
        private System.Windows.Forms.ToolStripProgressBar mStatusProgressBar;
        private System.Diagnostics.EventLog mEventLogSecurity;
        private System.Diagnostics.EventLog mEventLogApp;

        /**
         * Private constructor
         */
        private Diagnostics()
        {
            // Must run first, as the lines below use the controls it creates.
            InitializeComponent();
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Diagnostics_FormClosing);
            mDlgSave.InitialDirectory = GuiDefs.INITIAL_DIR;
            // For a scale factor of 1.5 the text box height 214 becomes (int)(214 / 1.5) = 142,
            // and the form height then grows in proportion to the new box height measured in
            // normal font lines.
            SizeF scalingFactor = General.Utils.GetScaleFactor(this);
            if (scalingFactor.Height > 1)
            {
                // This is needed if run in high-DPI mode on Windows 7
                mTxtInfo.Height = (int)(mTxtInfo.Height / scalingFactor.Height);
                this.Height = (int)(this.Height + scalingFactor.Height * (mTxtInfo.Height / General.Utils.GetNormalSizedFontHeight(this)));
            }
        }

        /**
         * Event handler for form closing.
         */
        private void Diagnostics_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A zip started from the cancel prompt is still being built; the tick clears this flag
            // and closes the form once the save step is done.
            if (mDontCloseWindow)
            {
                e.Cancel = true;
                return;
            }

            // Stops polling while closing is decided; cancelCollection restarts the timer if it
            // starts zipping.
            if (mProgressTimer != null)
            {
                mProgressTimer.Stop();
            }

            // Kill throws if the tool has already exited or never started, so those errors are
            // ignored.
            if (mProcess != null)
            {
                try
                {
                    mProcess.Kill();
                }
                catch
                {
                }
            }

            // A finished collection closes at once; otherwise the user is asked through
            // cancelCollection, which may keep the form open.
            bool result = mFinished;
            if (!mFinished)
            {
                result = cancelCollection();
            }

            // When the close goes ahead the timer is released, the temporary zip removed and the
            // singleton cleared, so the next ShowDiagnosticsDialog starts a fresh collection.
            if (result)
            {
                if (mProgressTimer != null)
                {
                    mProgressTimer.Dispose();
                    mProgressTimer = null;
                }
                // mFileName is set only by createZip, so nothing is deleted if no zip was started.
                if (mFileName != null)
                {
                    try
                    {
                        System.IO.File.Delete(GuiDefs.TEMP_PATH + mFileName);
                    }
                    catch (Exception ex)
                    {
                        GuiCommon.LogMessage(ex);
                    }
                }
                mInstance = null;
            }
            else
            {
                // The user chose to save, and zipping is running; closes stay blocked until the
                // tick finishes the save.
                e.Cancel = true;
                mDontCloseWindow = true;
            }
        }

        /**
         * Public static methods
         */

        public static void ShowDiagnosticsDialog()
        {
            // Only one dialog exists at a time. Calling this again on an open dialog only brings
            // it forward; its collection, running or done, is left as it is.
            bool collect = (mInstance == null);
            if (mInstance == null)
            {
                mInstance = new Diagnostics();
                // Save stays disabled and the bar hidden until collection finishes or starts.
                mInstance.mStatusProgressBar.Visible = false;
                mInstance.mButtonSave.Enabled = false;
            }
            mInstance.WindowState = FormWindowState.Normal;
            mInstance.Refresh();
            mInstance.Show();
            mInstance.Activate();
            if (collect)
            {
                // Runs only for a new dialog and after Show, so messages written during
                // initialization are visible.
                mInstance.startCollecting();
            }
        }

        /**
         * Private non-static methods
         */

        /**
         * Cancels collection.
         * Returns true if cancelled or false if ZIP file creation in progress.
         */
        private bool cancelCollection()
        {
            // Setting this first makes the worker thread stop at its next check and keeps the tick
            // from starting another step.
            mAborted = true;
            mButtonClose.Enabled = false;
            mButtonSave.Enabled = false;
            mStatusLabel.Text = "Canceling collection...";
            mStatusProgressBar.Visible = false;
            mStatus.Refresh();

            // Waits at most 10 seconds for the collectRest or createZip thread, then continues
            // whether it ended or not.
            if (mThread != null)
            {
                this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                mThread.Join(10 * 1000);
            }
            output("Collection canceled.");
            mStatusLabel.Text = "";

            // Yes builds a zip of what was collected so far; with mAborted set the tick then opens
            // the save dialog and closes. Returning false keeps the form open until then.
            if (MessageBox.Show("Do you want to save the collected diagnostics data?",
                "Save Collected Diagnostics Data", MessageBoxButtons.YesNo,
                 MessageBoxIcon.Question) == DialogResult.Yes)
            {
                startZipping();
                mProgressTimer.Start();
                return false;
            }
            else
            {
                return true;
            }
        }
        
        /**
         * Starts data collection.
         */
        private void startCollecting()
        {
            // On failure mFinished is set so the user can close without the cancel prompt; no
            // timer is started.
            if (!initCollection())
            {
                output("Diagnostics collection aborted.");
                mFinished = true;
                return;
            }

            // SynchronizingObject marshals Elapsed onto the UI thread, so the tick can touch
            // controls directly.
            mProgressTimer = new System.Timers.Timer();
            mProgressTimer.SynchronizingObject = this;
            mProgressTimer.AutoReset = false;
            mProgressTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.updateProgressBar);
            mProgressTimer.Interval = mProgressInterval;
            mProgressTimer.Start();
            mStatusProgressBar.Visible = true;
            mStatusLabel.Text = "Collection in progress...";
            // Starts step 0 right away; each later step is started by the tick once the previous
            // one ends.
            collectData();
        }

        /**
         * Starts creation of diagnostics zip file.
         */
        private void startZipping()
        {
            // mCreatingZip and mFinished are set before Start, so a quick createZip's mFinished
            // true is not overwritten.
            mCreatingZip = true;
            mFinished = false;
            mThread = new System.Threading.Thread(new ThreadStart(createZip));
            mThread.Start();
        }
        
        /// <summary>
        /// msinfo32 writes system.txt into DIAGNOSTICS_PATH; an open with ReadWrite access fails
        /// with a non-not-found error while the tool still holds it, which counts as running. If
        /// the file is missing, on XP the step counts as running for as long as msinfo32 was
        /// started, on other versions only until its process has exited. An open that succeeds
        /// means the report is released.
        /// </summary>
        private bool systemInfoRunning()
        {
            try
            {
                File.Open(GuiDefs.DIAGNOSTICS_PATH + "system.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite).Close();
            }
            catch (FileNotFoundException)
            {
                if ((GuiCommon.GetWindowsVersion() == GuiCommon.WindowsVersion.XP))
                {
                    return mProcessSystemInfoStarted;
                }
                else
                {
                    return (mProcessSystemInfoStarted && !mProcessExited);
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A tool whose output is captured is done once it has exited. A tool with no output file
        /// also needs system.txt to be released. With no exit yet, only the collectRest step can be
        /// done, when its thread has ended; during tool steps mThread is null, so this is false.
        /// </summary>
        private bool processFinished()
        {
            if (mProcessExited && mProcessOutputFile != null)
            {
                return true;
            }
            else if (mProcessExited)
            {
                return !systemInfoRunning();
            }
            else
            {
                return (mThread != null && !mThread.IsAlive);
            }
        }

        /**
         * Event handler for the progress bar timer.
         */
        private void updateProgressBar(Object pObject, EventArgs pEventArgs)
        {
            // After the zip result is reported, ticks only wait for a successful save to close the
            // form.
            if (mZipFileCreated)
            {
                if (mWaitingForClose)
                {
                    // Close dialog when zip file has been created
                    mDontCloseWindow = false;
                    Close();
                }
            }
            else if (mCreatingZip)
            {
                // createZip sets mFinished last, so mZipFailed is already final here.
                if (mFinished)
                {
                    output(mZipFailed ? "Diagnostics collection aborted." : "Diagnostics file created successfully.");
                    mZipFileCreated = true;
                    // Cancel-with-save path: the modal save dialog opens directly and returns
                    // before the form is closed, and FormClosing then finds mFinished true and
                    // cleans up.
                    if (mAborted)
                    {
                        mButtonSave_Click(null, null);
                        mDontCloseWindow = false;
                        Close();
                    }
                    else
                    {
                        finalizeCollection();
                    }
                }
            }
            else
            {
                // Step still running: only the progress display changes.
                if (!processFinished())
                {
                    if (mStatusProgressBar.Style != ProgressBarStyle.Marquee)
                    {
                        mStatusProgressBar.Increment(mProgressIncrement);
                        if (mStatusProgressBar.Value == mStatusProgressBar.Minimum || mStatusProgressBar.Value == mStatusProgressBar.Maximum)
                        {
                            mProgressIncrement *= -1;
                        }
                    }
                }
                else
                {
                    // Step ended: captured output goes to its file; steps that write their own
                    // file have nothing to store here.
                    if (mProcessOutputFile != null)
                    {
                        string outputFile = GuiDefs.DIAGNOSTICS_PATH + mProcessOutputFile;
                        try
                        {
                            File.WriteAllText(outputFile, mProcessOutput);
                        }
                        catch (Exception ex)
                        {
                            output("Warning: " + ex.Message);
                        }
                    }
                    else
                    {
                        // Forgets the finished collectRest thread, so processFinished does not
                        // treat later tool steps as done because of it.
                        mThread = null;
                    }
                    // Moves to the next step; after a cancel no further step is started.
                    mProcessIndex++;
                    if (!mAborted)
                    {
                        collectData();
                    }
                }
            }

            // The timer is null after FormClosing disposed it, for example when this tick closed
            // the form.
            if (mProgressTimer != null)
            {
                mProgressTimer.Start(); // Restart timer
            }
        }

        /**
         * Helper delegate for method output.
         */
        private delegate void ProcessOutput(string message);
        
        /**
         * Outputs message.
         */
        private void output(string message)
        {
            // Called from the collectRest and createZip threads too; Invoke runs the append on the
            // UI thread and waits for it.
            if (mTxtInfo.InvokeRequired)
            {
                this.Invoke(new ProcessOutput(output), message);
            }
            else
            {
                // Refresh repaints at once, as long steps can run on the UI thread before it
                // returns to its message loop.
                mTxtInfo.Text += message + "\r\n";
                this.Refresh();
            }
        }

        /**
         * Main method of the data collection thread.
         */
        private void collectRest()
        {
            // Runs on the worker thread started by step 3; the mAborted checks stop a cancel at
            // the next group, and each group also checks inside its copy loops.
            if (mAborted) return;

            // Client configurations
            collectConfigurations();

            if (mAborted) return;

            // Client logs
            collectClientLogs();

            if (mAborted) return;

            // SetupApi log
            collectSetupApi();

            if (mAborted) return;

            // Windows Event log
            collectEventLog();
        }

        /**
         * Collects Windows Event log.
         */
        private void collectEventLog()
        {
            output("   - Windows event log...");
            StreamWriter sw = null;
            try
            {
                // initCollection emptied the directory beforehand, so this file is new.
                sw = new StreamWriter(File.Open(GuiDefs.DIAGNOSTICS_PATH + "eventlog.txt", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
                EventLog eventLog = null;
                // Logs are written in a fixed order, each with its own heading and header row; the
                // default case cannot be reached for indexes 0 to 2.
                for (int logIndex = 0; logIndex < 3; logIndex++)
                {
                    switch (logIndex)
                    {
                        case 0:
                            sw.WriteLine("Application Log:");
                            sw.WriteLine("================");
                            GuiCommon.WriteEventLogHeaderRow(sw);
                            eventLog = mEventLogApp;
                            break;
                        case 1:
                            sw.WriteLine("");
                            sw.WriteLine("System Log:");
                            sw.WriteLine("===========");
                            GuiCommon.WriteEventLogHeaderRow(sw);
                            eventLog = mEventLogSystem;
                            break;
                        case 2:
                            sw.WriteLine("");
                            sw.WriteLine("Security Log:");
                            sw.WriteLine("=============");
                            GuiCommon.WriteEventLogHeaderRow(sw);
                            eventLog = mEventLogSecurity;
                            break;
                        default:
                            GuiCommon.LogMessage("Invalid log index " + logIndex + " when collecting Event Logs");
                            sw.Close();
                            return;
                    }

                    try
                    {
                        // Walks each log from its last entry to its first, stopping for this log
                        // when the helper returns false and for the whole method on cancel.
                        for (int entryIndex = eventLog.Entries.Count - 1; entryIndex >= 0; entryIndex--)
                        {
                            if (!GuiCommon.CollectEventLogEntryToFile(eventLog.Entries[entryIndex], sw))
                            {
                                break;
                            }
                            if (mAborted)
                            {
                                sw.Close();
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading one log is written into the file and the next
                        // log is still collected.
                        sw.WriteLine("Error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the file could not be opened the warning goes to the dialog; otherwise the
                // error is written into the file.
                if (sw == null)
                {
                    output("Warning: " + ex.Message);
                    return;
                }
                sw.WriteLine("Error: " + ex.Message);
            }

            sw.Close();
        }

        /**
         * Collects client logs.
         */
        private void collectClientLogs()
        {
            output("   - client logs...");
            try
            {
                // Any exception stops copying the remaining files and is shown as a warning.
                System.IO.Directory.CreateDirectory(GuiDefs.DIAGNOSTICS_PATH + "log");
                string[] logFiles = System.IO.Directory.GetFiles(GuiDefs.LOG_PATH);
                foreach (string file in logFiles)
                {
                    // Substring keeps the leading backslash, so for a source ending in \a.log the
                    // name appended is \a.log; existing files are overwritten.
                    System.IO.File.Copy(file, GuiDefs.DIAGNOSTICS_PATH + "log\\" + file.Substring(file.LastIndexOf('\\')), true);
                    if (mAborted) return;
                }
            }
            catch (Exception ex)
            {
                output("Warning: " + ex.Message);
            }
        }

        /**
         * Collects client configurations.
         */
        private void collectConfigurations()
        {
            output("   - client configurations...");
            // Holds the target folder of the section being copied; one try block covers all
            // sections, so the first exception skips everything after it.
            string path = "";
            try
            {
                System.IO.Directory.CreateDirectory(GuiDefs.DIAGNOSTICS_PATH + "config");
                string[] dirs = System.IO.Directory.GetDirectories(GuiDefs.CONFIGURATION_PATH);
                foreach (string policy in dirs)
                {
                    // Each subdirectory of the configuration path gets its own folder under
                    // config, with the same name. Names are cut at the last '\\' or '/', as
                    // Mono's GetDirectories/GetFiles return backslash paths with '/' appended.
                    path = GuiDefs.DIAGNOSTICS_PATH + "config\\" + policy.Substring(policy.LastIndexOfAny(new char[] { '\\', '/' }));
                    System.IO.Directory.CreateDirectory(path);
                    string[] configFiles = System.IO.Directory.GetFiles(policy);
                    foreach (string file in configFiles)
                    {
                        // The cut name keeps its leading separator, so it appends directly to the
                        // folder path.
                        System.IO.File.Copy(file, path + file.Substring(file.LastIndexOfAny(new char[] { '\\', '/' })), true);
                        if (mAborted) return;
                    }
                }

                if (mAborted) return;

                //Gateway info
                if (System.IO.Directory.Exists(GuiDefs.GATEWAY_INFO_PATH))
                {
                    path = GuiDefs.DIAGNOSTICS_PATH + "gateway_info\\";
                    System.IO.Directory.CreateDirectory(path);
                    string[] infoFiles = System.IO.Directory.GetFiles(GuiDefs.GATEWAY_INFO_PATH);
                    foreach (string file in infoFiles)
                    {
                        System.IO.File.Copy(file, path + file.Substring(file.LastIndexOf('\\')), true);
                        if (mAborted) return;
                    }
                }

                if (mAborted) return;

                // Startup files
                if (System.IO.Directory.Exists(GuiDefs.STARTUP_PATH))
                {
                    path = GuiDefs.DIAGNOSTICS_PATH + "startup\\";
                    System.IO.Directory.CreateDirectory(path);
                    string[] startupFiles = System.IO.Directory.GetFiles(GuiDefs.STARTUP_PATH);
                    foreach (string file in startupFiles)
                    {
                        System.IO.File.Copy(file, path + file.Substring(file.LastIndexOf('\\')), true);
                        if (mAborted) return;
                    }
                }

                if (mAborted) return;

                // Config temp files
                if (System.IO.Directory.Exists(GuiDefs.TEMP_CONFIG_PATH))
                {
                    path = GuiDefs.DIAGNOSTICS_PATH + "temp\\config\\";
                    System.IO.Directory.CreateDirectory(path);
                    string[] tempFiles = System.IO.Directory.GetFiles(GuiDefs.TEMP_CONFIG_PATH);
                    foreach (string file in tempFiles)
                    {
                        System.IO.File.Copy(file, path + file.Substring(file.LastIndexOf('\\')), true);
                        if (mAborted) return;
                    }
                }
            }
            catch (Exception ex)
            {
                output("Warning: " + ex.Message);
            }
        }

        /**
         * Collects SetupApi.log files
         */
        private void collectSetupApi()
        {
            // Vista and later keep the app and device logs under the inf subfolder of SYSTEM_PATH;
            // older versions keep a single setupapi.log in SYSTEM_PATH.
            output("   - SetupApi logs...");
            string sourcePath = GuiDefs.SYSTEM_PATH;
            try
            {
                if (GuiCommon.GetWindowsVersion() == GuiCommon.WindowsVersion.VistaOrLater)
                {
                    sourcePath += "inf\\";
                    GuiCommon.CopyAndFilterSetupApiLog(sourcePath + "setupapi.app.log", GuiDefs.DIAGNOSTICS_PATH + "setupapi.app.log", true);
                    if (mAborted) return;
                    GuiCommon.CopyAndFilterSetupApiLog(sourcePath + "setupapi.dev.log", GuiDefs.DIAGNOSTICS_PATH + "setupapi.dev.log", true);
                }
                else
                {
                    GuiCommon.CopyAndFilterSetupApiLog(sourcePath + "setupapi.log", GuiDefs.DIAGNOSTICS_PATH + "setupapi.log", false);
                }
            }
            catch (FileNotFoundException ex)
            {
                // A missing log is only written to the program log, not shown in the dialog.
                GuiCommon.LogMessage(ex);
            }
            catch (Exception ex)
            {
                output("Warning: " + ex.Message);
            }
        }

        /**
         * Initializes diagnostics collection.
         * Removes old directory and files and creates a new directory.
         * Returns true on success and false if removing old files failed.
         */
        private bool initCollection()
        {
            // Stale files from an earlier run would otherwise end up in the new zip.
            if (!removeDiagnosticsDirectory())
            {
                return false;
            }
            try
            {
                System.IO.Directory.CreateDirectory(GuiDefs.DIAGNOSTICS_PATH);
            }
            catch (Exception ex)
            {
                output("Failed to create diagnostics directory: " + ex.Message);
                return false;
            }

            return true;
        }

        /**
         * Does finalization.
         */
        private void finalizeCollection()
        {
            // Focus and Select put the keyboard on Save, which is also the form's AcceptButton.
            output("Click Save Diagnostics to save the file.");
            mButtonSave.Enabled = true;
            mButtonSave.Focus();
            mButtonSave.Select();
            mStatusProgressBar.Visible = false;
            mStatusProgressBar.Value = mStatusProgressBar.Minimum;
            mStatusLabel.Text = "Data collection completed.";
        }

        /**
         * Removes diagnostics directory.
         * Returns true if directory missing or successfully removed
         */
        private bool removeDiagnosticsDirectory()
        {
            output("Deleting old diagnostics...");
            // Empties the directory but keeps it; a missing directory counts as success, and the
            // first file that cannot be deleted stops the run with false.
            if (System.IO.Directory.Exists(GuiDefs.DIAGNOSTICS_PATH))
            {
                // Delete files first
                string[] filePaths = System.IO.Directory.GetFiles(GuiDefs.DIAGNOSTICS_PATH);
                foreach (string file in filePaths)
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        output("Cannot delete diagnostics data: " + ex.Message);
                        return false;
                    }
                }

                // Delete then subdirectories
                string[] dirPaths = System.IO.Directory.GetDirectories(GuiDefs.DIAGNOSTICS_PATH);
                foreach (string dir in dirPaths)
                {
                    try
                    {
                        System.IO.Directory.Delete(dir, true);
                    }
                    catch (Exception ex)
                    {
                        output("Cannot delete diagnostics data: " + ex.Message);
                        return true;
                    }
                }
            }
            return true;
        }
        
        /**
         * Collects output of the diagnostics collecting process.
         */
        private void collectCollectionOutput()
        {
            try
            {
                // Stores the dialog's log so far in the zip; "Creating zip file..." is written
                // after this, so it is not included.
                StreamWriter sw = new StreamWriter(File.Open(GuiDefs.DIAGNOSTICS_PATH + "collection.txt", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
                sw.Write(mTxtInfo.Text);
                sw.Close();
            }
            catch (Exception ex)
            {
                output("Warning: " + ex.Message);
            }
        }

        /**
         * Starts new data collection process.
         */
        private void collectData()
        {
            // Stays true for steps that start no process, such as step 3 and the zip step.
            bool isStarted = true;
            switch (mProcessIndex)
            {
                case 0:
                    output("Collecting data...");
                    output("   - interfaces...");
                    // Tools whose output is captured pass a file name; the reg exports below pass
                    // null and REGISTRY_PATH as working directory, so reg.exe writes the relative
                    // .reg name there itself.
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "ipconfig.exe", "/all", "ipconfig.txt", null);
                    break;
                case 1:
                    output("   - routes...");
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "route.exe", "PRINT", "route.txt", null);
                    break;
                case 2:
                    output("   - active connections...");
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "netstat.exe", "-na", "netstat.txt", null);
                    break;
                case 3:
                    // Clears the process state so processFinished falls to its thread check, which
                    // ends this step when collectRest returns.
                    if (mProcess != null)
                    {
                        mProcess.Dispose();
                    }
                    mProcess = null;
                    mProcessExited = false;
                    mProcessOutputFile = null;
                    mThread = new System.Threading.Thread(new ThreadStart(collectRest));
                    mThread.Start();
                    break;
                case 4:
                    output("   - registry values...");
                    try
                    {
                        // Creates the folder that this and the following reg export steps write
                        // into.
                        System.IO.Directory.CreateDirectory(GuiDefs.REGISTRY_PATH);
                        isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SOFTWARE\\Melteto\\VPN Client\" \"ipsec_vpn.reg\"",
                            null, GuiDefs.REGISTRY_PATH);
                    }
                    catch (Exception ex)
                    {
                        // No process runs for this step, so it is marked exited for the timer.
                        mProcessExited = true;
                        output("Warning: " + ex.Message);
                    }
                    break;
                case 5:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe",
                            "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\sgipsecvpn\" \"service.reg\"",
                            null, GuiDefs.REGISTRY_PATH);
                    break;
                case 6:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\sgravpn\" \"interceptor.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 7:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\sgravnic\" \"virtual_adapter.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 8:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\" \"authentication.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 9:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\" \"adapters.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 10:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Network\" \"network.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 11:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\Root\\SGRA_VNIC\" \"enum_virtual_adapter.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 12:
                    // The exported key name depends on the Windows version; the output file name
                    // is the same.
                    if (GuiCommon.GetWindowsVersion() == GuiCommon.WindowsVersion.XP)
                    {
                        isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\Root\\SGRA_VPN_DEVICE\" \"enum_interceptor.reg\"", null, GuiDefs.REGISTRY_PATH);
                    }
                    else
                    {
                        isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\Root\\LEGACY_SGRAVPN\" \"enum_interceptor.reg\"", null, GuiDefs.REGISTRY_PATH);
                    }
                    break;
                case 13:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKCR\\CLSID\\{96946518-3595-4458-B371-A07ED83AB7DB}\" \"plap.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 14:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\" \"tcp_ip.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 15:
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "reg.exe", "EXPORT \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WcmSvc\\GroupPolicy\" \"group_policy.reg\"", null, GuiDefs.REGISTRY_PATH);
                    break;
                case 16:
                    output("   - system information...");
                    // msinfo32 writes system.txt itself into DIAGNOSTICS_PATH; the flag makes
                    // processFinished also wait for that file to be released.
                    isStarted = executeProcess(GuiDefs.MSINFO_PATH, "msinfo32.exe", "/report system.txt", null, null);
                    mProcessSystemInfoStarted = isStarted;
                    break;
                case 17:
                    output("   - installer logs...");
                    try
                    {
                        // A failure is only reported; the copy below still runs.
                        Directory.CreateDirectory(GuiDefs.INSTALLER_PATH);
                    }
                    catch (Exception ex)
                    {
                        output("Warning: " + ex.Message);
                    }
                    // cmd.exe copies the matching installer logs itself, so no output is captured.
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "cmd.exe", "/c copy /y \"" + GuiDefs.INSTALLER_LOG_PATH + "\\Melteto_VPN_Client*.log\" \"" + GuiDefs.INSTALLER_PATH + "\"", null, null);
                    break;
                case 18:
                    output("   - CSP and KSP list...");
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "certutil.exe", "-csplist", "csplist.txt", null);
                    break;
                case 19:
                    output("   - installation directory...");
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "cmd.exe", "/c dir /s \"" + GuiDefs.APP_PATH + "\"", "installdir.txt", null);
                    break;
                case 20:
                    output("   - driver status...");
                    // Runs PowerShell from its own directory with the script from
                    // BuildDriverStatusPowerShellArgs.
                    isStarted = executeProcess(GuiCommon.GetPowerShellDir(), "powershell.exe", BuildDriverStatusPowerShellArgs(), "drivers.txt", null);
                    break;
                case 21:
                    output("   - running processes...");
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "tasklist.exe", "/v", "processes.txt", null);
                    break;
                case 22:
                    output("   - system sleep states...");
                    isStarted = executeProcess(GuiCommon.GetSystemDir(), "powercfg.exe", "/a", "powercfg.txt", null);
                    break;
                default:
                    // Any index past the last step starts zipping; the tick then stays in its zip
                    // branch, so this is reached once per run.
                    startZipping();
                    break;
            }
            if (!isStarted)
            {
                // executeProcess already marked the step exited, so the tick still moves on to the
                // next step.
                output("Warning: Failed to start process for collection");
            }
        }

        /**
         * Creates zip file.
         */
        private void createZip()
        {
            collectCollectionOutput();

            output("Creating zip file...");

            // Builds a four-digit year and two-digit month, day, hour, minute and second, joined
            // as date, dash, time; month 3 becomes "03".
            DateTime time = DateTime.Now;
            string timeStr = time.Year.ToString() + time.Month.ToString("00") +
                time.Day.ToString("00") + "-" + time.Hour.ToString("00") +
                time.Minute.ToString("00") + time.Second.ToString("00");
            mFileName = "SgVpnDiagnostics.v" + GuiDefs.SG_PRODUCT_VERSION + "." + timeStr + ".zip";

            try
            {
                // The whole diagnostics directory is packed into one archive under TEMP_PATH; the
                // using block disposes the archive even on failure.
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(GuiDefs.TEMP_PATH + mFileName))
                {
                    zip.AddDirectory(GuiDefs.DIAGNOSTICS_PATH);
                    zip.Save();
                }
            }
            catch (Exception ex)
            {
                output("Exception: " + ex.Message);
                mZipFailed = true;
            }
            // Set after mZipFailed and even on failure, so the tick always sees a finished zip
            // step with its final result.
            mFinished = true;
        }
        
        /**
         * Starts a new console process. Its standard output is gathered by
         * outputHandler and the timer detects its end through processExited.
         */
        private bool executeProcess(string path, string program, string parameters,
            string outputFile, string outputDir)
        {
            // Only one process runs at a time; these fields hold the state for it and are read by
            // the timer tick. The previous step's process has ended and is released here.
            if (mProcess != null)
            {
                mProcess.Dispose();
            }
            mProcess = new System.Diagnostics.Process();
            mProcessOutput = null;
            mProcessOutputFile = outputFile;
            mProcessExited = false;

            // path must end with a separator, as it is joined to the program name directly.
            mProcess.StartInfo.FileName = path + program;
            mProcess.StartInfo.Arguments = parameters;
            mProcess.StartInfo.RedirectStandardOutput = true;
            mProcess.StartInfo.RedirectStandardError = true;
            // The working directory decides where a tool's relative output file names land.
            if (outputDir != null)
            {
                mProcess.StartInfo.WorkingDirectory = outputDir;
            }
            else
            {
                mProcess.StartInfo.WorkingDirectory = GuiDefs.DIAGNOSTICS_PATH;
            }
            // Only standard output is kept. Standard error is redirected and read as well, so a
            // tool that writes much of it cannot block, but it is thrown away.
            mProcess.OutputDataReceived += new DataReceivedEventHandler(outputHandler);
            mProcess.StartInfo.UseShellExecute = false;
            mProcess.StartInfo.CreateNoWindow = true;
            // Without EnableRaisingEvents the Exited event would not be raised and the step would
            // never end.
            mProcess.EnableRaisingEvents = true;
            mProcess.Exited += new EventHandler(processExited);

            try
            {
                mProcess.Start();
            }
            catch (Exception ex)
            {
                // Marks the step as ended so the tick advances, and clears the msinfo32 flag so no
                // report file is waited for.
                mProcessExited = true;
                mProcessSystemInfoStarted = false;
                output("Warning: " + ex.Message);
                return false;
            }

            // Asynchronous reading can only begin after Start, and both streams must be read for
            // the output events to arrive.
            mProcess.BeginOutputReadLine();
            mProcess.BeginErrorReadLine();
            return true;
        }

        /**
         * Builds PowerShell command for collecting driver diagnostics.
         *
         * @return  String containing the complete command
         */
        private string BuildDriverStatusPowerShellArgs()
        {
            // Both driver paths are placed into the script as a PowerShell array of strings.
            string vnicDriver = GuiDefs.DRIVER_VNIC;
            string filterDriver = GuiDefs.DRIVER_FILTER;

            // PowerShell properties to ignore when collecting driver diagnostics
            string[] ignoreProperties = { "CimInstanceProperties", "CimClass", "CimSystemProperties" };
            // Joining with the quote-comma-quote separator turns the three names into A", "B", "C,
            // which the script wraps in @("...") to form three quoted strings.
            string ignoreList = string.Join("\", \"", ignoreProperties);

            // For each driver file the script queries CIM_DataFile; a found file has its
            // properties, minus the ignored ones, written with names padded to 18 characters and
            // dates in round-trip format, and a missing file is reported with Found: False.
            string command =
                "$timeStamp = Get-Date -Format 'yyyy-MM-dd HH:mm:ss'; " +
                "$machine = $env:COMPUTERNAME; " +
                "Write-Output (\"Driver Diagnostics Log - $timeStamp\"); " +
                "Write-Output (\"Machine: $machine\"); " +
                "Write-Output ''; " +
                "$paths = @(\"" + vnicDriver + "\", \"" + filterDriver + "\"); " +
                "$ignore = @(\"" + ignoreList + "\"); " +
                "foreach($p in $paths){ " +
                "  $item = Get-CimInstance -ClassName CIM_DataFile " +
                "          -Filter \"Name='$p'\" -ErrorAction SilentlyContinue; " +
                "  if($item){ " +
                "    $fname = $item.FileName; " +
                "    Write-Output (\"=== File: $fname ===\"); " +
                "    $props = $item.PSObject.Properties | Where-Object " +
                "             { $_.MemberType -eq 'Property' -and ($ignore -notcontains $_.Name) } " +
                "             | Select-Object -ExpandProperty Name; " +
                "    foreach($prop in $props){ " +
                "      $val = $item.$prop; " +
                "      if($val -is [datetime]){ $val = $val.ToString('o'); } " +
                "      Write-Output (\"$($prop.PadRight(18)): $val\"); " +
                "    } " +
                "    Write-Output ('-'*40); " +
                "  } else { " +
                "    Write-Output (\"=== File: $p ===\"); " +
                "    Write-Output (\"Found: False\"); " +
                "    Write-Output ('-'*40); " +
                "  } " +
                "} ";

            // Return proper PowerShell command
            return "-NoLogo -NoProfile -ExecutionPolicy Bypass -Command \"" +
                    command.Replace("\"", "\\\"") + "\"";
        }

        /**
         * Event handler to store console process output.
         */
        private void outputHandler(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream and is skipped; lines arrive on a
            // thread-pool thread.
            if (e.Data != null)
            {
                mProcessOutput += e.Data + "\r\n";
            }
        }

        /**
         * Event handler for when console process exits.
         */
        private void processExited(object sender, EventArgs e)
        {
            // Runs on a thread-pool thread; the timer tick checks this flag. WaitForExit first
            // waits until the asynchronous output has reached its end, so no line is left out.
            ((System.Diagnostics.Process)sender).WaitForExit();
            mProcessExited = true;
        }

        /**
         * Event listeners
         */

        /**
         * Event listener for save button.
         */
        private void mButtonSave_Click(object sender, EventArgs e)
        {
            // The save dialog opens in the last used directory with the zip name proposed; the
            // copy itself happens in FileOk.
            GuiCommon.SetInitialDir(mDlgSave);
            mDlgSave.FileName = mFileName;
            mDlgSave.ShowDialog();
        }

        /**
         * Event listener for save file dialog.
         */
        private void mDlgSave_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Copies the temporary zip to the chosen file, overwriting it; on failure an error box
            // is shown, the temporary zip stays and Save can be pressed again.
            string srcFile = GuiDefs.TEMP_PATH + mFileName;
            string destFile = mDlgSave.FileName;
            bool success = true;

            GuiCommon.SetLastUsedDir(mDlgSave.FileName);
            try
            {
                System.IO.File.Copy(srcFile, destFile, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to Save Diagnostics File",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                success = false;
            }

            // After a successful copy the temporary zip is removed and the next tick closes the
            // form.
            if (success)
            {
                try
                {
                    System.IO.File.Delete(srcFile);
                }
                catch (Exception ex)
                {
                    GuiCommon.LogMessage(ex);
                }
                mWaitingForClose = success;
            }
        }

        /**
         * Event listener for close button.
         */
        private void mButtonClose_Click(object sender, EventArgs e)
        {
            // Goes through FormClosing, so during collection this brings up the cancel prompt.
            this.Close();
        }

        /**
         * Clean up any resources being used.
         */
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components, released along with the form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /**
         * Designer generated layout.
         */
        private void InitializeComponent()
        {
            this.mTxtInfo = new System.Windows.Forms.TextBox();
            this.mLblProgress = new System.Windows.Forms.Label();
            this.mEventLogSystem = new System.Diagnostics.EventLog();
            this.mButtonSave = new System.Windows.Forms.Button();
            this.mButtonClose = new System.Windows.Forms.Button();
            this.mDlgSave = new System.Windows.Forms.SaveFileDialog();
            this.mStatus = new System.Windows.Forms.StatusStrip();
            this.mStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.mStatusProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.mEventLogSecurity = new System.Diagnostics.EventLog();
            this.mEventLogApp = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.mEventLogSystem)).BeginInit();
            this.mStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mEventLogSecurity)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.mEventLogApp)).BeginInit();
            this.SuspendLayout();
            // 
            // mTxtInfo
            // 
            this.mTxtInfo.AcceptsReturn = true;
            this.mTxtInfo.AcceptsTab = true;
            this.mTxtInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mTxtInfo.BackColor = System.Drawing.SystemColors.Window;
            this.mTxtInfo.Location = new System.Drawing.Point(7, 22);
            this.mTxtInfo.Multiline = true;
            this.mTxtInfo.Name = "mTxtInfo";
            this.mTxtInfo.ReadOnly = true;
            this.mTxtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.mTxtInfo.Size = new System.Drawing.Size(275, 214);
            this.mTxtInfo.TabIndex = 0;
            this.mTxtInfo.TabStop = false;
            // 
            // mLblProgress
            // 
            this.mLblProgress.AutoSize = true;
            this.mLblProgress.Location = new System.Drawing.Point(5, 7);
            this.mLblProgress.Name = "mLblProgress";
            this.mLblProgress.Size = new System.Drawing.Size(53, 13);
            this.mLblProgress.TabIndex = 1;
            this.mLblProgress.Text = "Progress:";
            // 
            // mEventLogSystem
            // 
            this.mEventLogSystem.Log = "System";
            this.mEventLogSystem.SynchronizingObject = this;
            // 
            // mButtonSave
            // 
            this.mButtonSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mButtonSave.Location = new System.Drawing.Point(7, 245);
            this.mButtonSave.Name = "mButtonSave";
            this.mButtonSave.Size = new System.Drawing.Size(160, 23);
            this.mButtonSave.TabIndex = 2;
            this.mButtonSave.Text = "&Save Diagnostics";
            this.mButtonSave.UseVisualStyleBackColor = true;
            this.mButtonSave.Click += new System.EventHandler(this.mButtonSave_Click);
            // 
            // mButtonClose
            // 
            this.mButtonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButtonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mButtonClose.Location = new System.Drawing.Point(207, 245);
            this.mButtonClose.Name = "mButtonClose";
            this.mButtonClose.Size = new System.Drawing.Size(75, 23);
            this.mButtonClose.TabIndex = 3;
            this.mButtonClose.Text = "&Cancel";
            this.mButtonClose.UseVisualStyleBackColor = true;
            this.mButtonClose.Click += new System.EventHandler(this.mButtonClose_Click);
            // 
            // mDlgSave
            // 
            this.mDlgSave.DefaultExt = "zip";
            this.mDlgSave.Filter = "Zip Files (*.zip)|*.zip|All Files|*.*";
            this.mDlgSave.RestoreDirectory = true;
            this.mDlgSave.Title = "Save Diagnostics As...";
            this.mDlgSave.FileOk += new System.ComponentModel.CancelEventHandler(this.mDlgSave_FileOk);
            // 
            // mStatus
            // 
            this.mStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mStatusLabel,
            this.mStatusProgressBar});
            this.mStatus.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.mStatus.Location = new System.Drawing.Point(0, 275);
            this.mStatus.Name = "mStatus";
            this.mStatus.Size = new System.Drawing.Size(289, 22);
            this.mStatus.SizingGrip = false;
            this.mStatus.TabIndex = 20;
            this.mStatus.Text = "statusStrip1";
            // 
            // mStatusLabel
            // 
            this.mStatusLabel.Name = "mStatusLabel";
            this.mStatusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // mStatusProgressBar
            // 
            this.mStatusProgressBar.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.mStatusProgressBar.BackColor = System.Drawing.SystemColors.InactiveBorder;
            this.mStatusProgressBar.MarqueeAnimationSpeed = 200;
            this.mStatusProgressBar.Maximum = 13;
            this.mStatusProgressBar.Name = "mStatusProgressBar";
            this.mStatusProgressBar.Size = new System.Drawing.Size(100, 16);
            this.mStatusProgressBar.Step = 1;
            this.mStatusProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.mStatusProgressBar.Visible = false;
            // 
            // mEventLogSecurity
            // 
            this.mEventLogSecurity.Log = "Security";
            this.mEventLogSecurity.SynchronizingObject = this;
            // 
            // mEventLogApp
            // 
            this.mEventLogApp.Log = "Application";
            this.mEventLogApp.SynchronizingObject = this;
            // 
            // Diagnostics
            // 
            this.AcceptButton = this.mButtonSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.mButtonClose;
            this.ClientSize = new System.Drawing.Size(289, 297);
            this.Controls.Add(this.mStatus);
            this.Controls.Add(this.mButtonClose);
            this.Controls.Add(this.mButtonSave);
            this.Controls.Add(this.mLblProgress);
            this.Controls.Add(this.mTxtInfo);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = MainResources.application;
            this.MaximizeBox = false;
            this.Name = "Diagnostics";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Collect Diagnostics";
            ((System.ComponentModel.ISupportInitialize)(this.mEventLogSystem)).EndInit();
            this.mStatus.ResumeLayout(false);
            this.mStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mEventLogSecurity)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.mEventLogApp)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
