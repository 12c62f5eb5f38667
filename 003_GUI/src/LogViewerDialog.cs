/*
 * Shows the application's log files in one shared window, turning each text line into a
 * Time/Message/Extra Data row of a DataGridView. Picking a view mode calls refresh(), which sets
 * the mode flags and cuts the one-shot timer's interval to 1 ms. OnLogUpdate then reads the files
 * through readLogFiles and readLogFile, passes the lines to updateView, and restarts the timer, so
 * real-time mode polls about every 500 ms. In real-time mode only the bytes past
 * mRealTimeLogMarker are read; other modes read whole files. updateView joins each header line
 * with its continuation lines and adds rows through LogEntryBuffer; rows with extra data look like
 * links that open a detail dialog, and Find walks the rows up or down from the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Text;   
using System.Windows.Forms;
using GUI.CsSettings;
using General;

namespace GUI
{
    public class LogViewerDialog : Form
    {
        /// <summary>
        /// The one shared dialog. ShowLogViewerDialog creates it and FormClosing sets it back to
        /// null, so the next show builds a new form.
        /// </summary>
        private static LogViewerDialog mInstance;

        private ContextMenu mContextMenu;
        /// <summary>
        /// Underlined font for link-style message cells. CellFormatting creates it on first use and
        /// then reuses it.
        /// </summary>
        private Font mLinkFont;

        private MenuItem mMenuItemRefresh;
        private MenuItem mMenuItemSeparator;
        private MenuItem mMenuItemCopy;
        private MenuItem mMenuItemSelectAll;

        private const int TIME_COLUMN_NORMAL_WIDTH = 55;
        private const int TIME_COLUMN_EXTRA_WIDTH = 115;

        /// <summary>
        /// The view-mode flags below are cleared and set again by every refresh(). At most one of
        /// mRealTime, mShowAllLogs and mShowDetailedLogs is true.
        /// </summary>
        private bool mShowDetailedLogs = false;
        private bool mShowAllLogs = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView mGridLog;
        private System.Windows.Forms.Button mButtonOK;
        private System.Windows.Forms.ComboBox mCbTime;
        private System.Windows.Forms.TextBox mTxtFind;
        private System.Windows.Forms.Button mButtonNext;
        private System.Windows.Forms.GroupBox mGrpFind;
        private System.Windows.Forms.Button mButtonPrev;
        private System.Windows.Forms.GroupBox mGrpEntries;
        private System.Windows.Forms.Panel mPnlBottom;
        private System.Windows.Forms.DataGridViewTextBoxColumn mGridLogColTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn mGridLogColMessage;
        private System.Windows.Forms.DataGridViewTextBoxColumn mGridLogColData;
        /// <summary>
        /// One-shot timer that drives every reload. OnLogUpdate restarts it at the end of each
        /// tick.
        /// </summary>
        private System.Timers.Timer mLogUpdateTimer;
        private const int LOG_UPDATE_INTERVAL = 500;

        /// <summary>
        /// Set by refresh() and cleared by the next OnLogUpdate, which then clears the grid and
        /// reloads it in full instead of appending.
        /// </summary>
        private bool mUpdateView;

        /// <summary>
        /// Column index in the grid. The INDEX_FILE_* values below are instead field positions in a
        /// whitespace-split log line.
        /// </summary>
        public const int INDEX_VIEW_EXTRA_DATA = 2;
        private const int INDEX_VIEW_TIME = 0;
        private const int INDEX_VIEW_MESSAGE = 1;
        /// <summary>
        /// A formatted log line splits into tag, date, time, module and message, in that order.
        /// </summary>
        private const int INDEX_FILE_START_TAG = 0;
        private const int INDEX_FILE_DATE = 1;
        private const int INDEX_FILE_TIME = 2;
        private const int INDEX_FILE_MODULE = 3;
        private const int INDEX_FILE_MESSAGE = 4;

        /// <summary>
        /// In Detailed mode, updateView shows this many lines from the end of the combined log.
        /// </summary>
        public const int ENTRY_COUNT_DETAILED_MODE = 30000;

        private const int FILE_COLUMN_COUNT = 5;

        /// <summary>
        /// Window size taken from the freshly built form, and restored each time the dialog is
        /// shown while hidden.
        /// </summary>
        private static int INIT_WIDTH;
        private static int INIT_HEIGHT;

        /// <summary>
        /// Start tags: "*" marks an ordinary header line, "!" marks an event header, and "Fatal"
        /// starts a fatal-error line.
        /// </summary>
        private const string MESSAGE_START_TAG = "*";
        private const string MESSAGE_SG_EVENT_TAG = "!";
        private const string MESSAGE_START_FATAL = "Fatal";

        private bool mRealTime = false;
        /// <summary>
        /// Byte offset in the file up to which real-time mode has already read. Zero means nothing
        /// has been read yet, so reading starts near the end of a large file.
        /// </summary>
        private long mRealTimeLogMarker = 0;

        private int mLogReduced = 0; // If the log window is maximized, we need to reduce the size so very small screen won't scroll vertically   

        /// <summary>
        /// False until the first updateView, which then runs the ResizeEnd trim once.
        /// </summary>
        private bool mSizeInitialized = false;
        private LogEntryBuffer mLogEntryBuffer;

        private LogViewerDialog()
        {
            InitializeComponent();
            initializeView();
        }

        /// <summary>
        /// Stops and disposes the timer and drops the shared instance, so a later
        /// ShowLogViewerDialog starts with new state.
        /// </summary>
        private void LogViewerDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            mLogUpdateTimer.Stop();
            mLogUpdateTimer.Dispose();
            mInstance = null;
            System.GC.Collect();
        }

        /// <summary>
        /// Builds the dialog on first use and records its size. When the dialog is not visible, it
        /// restores that size and calls refresh() to queue a full reload, then restores it from
        /// minimized and brings it to front.
        /// </summary>
        public static void ShowLogViewerDialog()
        {
            if (mInstance == null)
            {
                mInstance = new LogViewerDialog();
                INIT_WIDTH = mInstance.Width;
                INIT_HEIGHT = mInstance.Height;
            }

            if (mInstance.Visible == false)
            {
                mInstance.Width = INIT_WIDTH;
                mInstance.Height = INIT_HEIGHT;
                mInstance.refresh();
            }

            mInstance.WindowState = FormWindowState.Normal;
            mInstance.Show();
            mInstance.Activate();
        }

        private void initializeView()
        {
            // Scales the row height by the ratio of the form font's height to the normal-size font
            // height. For example, 18 × 16 / 13 gives 22.15, which truncates to 22.
            mGridLog.RowTemplate.Height = (int)((float)mGridLog.RowTemplate.Height * ((float)this.Font.Height / (float)Utils.GetNormalSizedFontHeight(this)));

            this.FormClosing += new FormClosingEventHandler(LogViewerDialog_FormClosing);
            mGridLog.CellClick += new DataGridViewCellEventHandler(mGridLog_CellClick);
            mGridLog.CellFormatting += new DataGridViewCellFormattingEventHandler(mGridLog_CellFormatting);
            this.KeyDown += new KeyEventHandler(LogViewerDialog_KeyDown);
            this.ResizeEnd += new EventHandler(LogViewerDialog_ResizeEnd);
            this.SizeChanged += new EventHandler(LogViewerDialog_SizeChanged);

            mLogEntryBuffer = new LogEntryBuffer(mGridLog);
            // This raises SelectedIndexChanged and so calls refresh(), but refresh() returns at
            // once here because mInstance is still null during construction. The first load comes
            // from the refresh() in ShowLogViewerDialog.
            mCbTime.SelectedIndex = 0;
            mLogUpdateTimer = new System.Timers.Timer();
            // Marshals Elapsed onto the form's UI thread, so OnLogUpdate may touch the controls
            // directly.
            mLogUpdateTimer.SynchronizingObject = this;
            // One tick per Start. Because OnLogUpdate restarts the timer only when its work is
            // done, ticks cannot overlap.
            mLogUpdateTimer.AutoReset = false;
            mLogUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnLogUpdate);
            mLogUpdateTimer.Interval = LOG_UPDATE_INTERVAL;
            mLogUpdateTimer.Enabled = true;
            resetFindInfo();
            mTxtFind.Enter += new EventHandler(mTxtFind_Enter);
            mTxtFind.Leave += new EventHandler(mTxtFind_Leave);
            mSizeInitialized = false;
            initializeContextMenu();
        }

        private void initializeContextMenu()
        {
            mMenuItemRefresh = new MenuItem("Refresh", new EventHandler(menuItemRefresh_Click), Shortcut.F5);
            mMenuItemSeparator = new MenuItem("-");
            mMenuItemCopy = new MenuItem("Copy to Clipboard", new EventHandler(menuItemCopy_Click), Shortcut.CtrlC);
            mMenuItemSelectAll = new MenuItem("Select All", new EventHandler(menuItemSelectAll_Click), Shortcut.CtrlA);
            mContextMenu = new ContextMenu(new MenuItem[] { mMenuItemRefresh, mMenuItemSeparator, mMenuItemCopy, mMenuItemSelectAll });
            mContextMenu.Popup += new EventHandler(mContextMenu_Popup);
            mGridLog.ContextMenu = mContextMenu;
        }

        /// <summary>
        /// Only message cells are styled. A row with extra data is blue and underlined. A row whose
        /// time is an empty string, which is how updateView adds Fatal rows, is red. The extra-data
        /// test comes first, so a Fatal row that has extra data shows as a link.
        /// </summary>
        private void mGridLog_CellFormatting(object sender, System.Windows.Forms.DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == INDEX_VIEW_MESSAGE)
            {
                if (mGridLog.Rows[e.RowIndex].Cells[INDEX_VIEW_EXTRA_DATA].Value != null) // Extra data available 
                {
                    e.CellStyle.ForeColor = Color.Blue;
                    e.CellStyle.Font = mLinkFont ?? (mLinkFont = new Font(this.Font, FontStyle.Underline));
                }
                else if (mGridLog.Rows[e.RowIndex].Cells[INDEX_VIEW_TIME].Value != null && string.IsNullOrEmpty(mGridLog.Rows[e.RowIndex].Cells[INDEX_VIEW_TIME].Value.ToString())) // Fatal error row,
                {
                    e.CellStyle.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// A click on a link-style message cell opens the detail dialog with the message, a CRLF
        /// and the extra data. The bounds check ignores header clicks, whose row index is -1.
        /// </summary>
        private void mGridLog_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.RowIndex < mGridLog.RowCount && e.ColumnIndex == INDEX_VIEW_MESSAGE && mGridLog.Rows[e.RowIndex].Cells[INDEX_VIEW_EXTRA_DATA].Value != null)
            {
                new LogViewerExtraDataDialog(mGridLog.Rows[e.RowIndex].Cells[INDEX_VIEW_MESSAGE].Value.ToString() + "\r\n" + mGridLog.Rows[e.RowIndex].Cells[INDEX_VIEW_EXTRA_DATA].Value.ToString());
            }
        }

        /// <summary>
        /// KeyPreview is on, so this runs before the focused control sees the key. Enter on the
        /// grid opens the selected row's details, Ctrl+F jumps to the find box, and F5 reloads.
        /// </summary>
        private void LogViewerDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (mGridLog.Focused && e.KeyCode == Keys.Return)
            {
                if (mGridLog.SelectedRows.Count > 0 && mGridLog.SelectedRows[0].Cells[INDEX_VIEW_EXTRA_DATA].Value != null)
                {
                    new LogViewerExtraDataDialog(mGridLog.SelectedRows[0].Cells[INDEX_VIEW_MESSAGE].Value.ToString() + "\r\n" + mGridLog.SelectedRows[0].Cells[INDEX_VIEW_EXTRA_DATA].Value.ToString());
                }

                // The Ding sound can be avoided by setting this property to true
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.F)
            {
                mTxtFind.Focus();
                mTxtFind.SelectAll();
            }
            else if( e.KeyCode == Keys.F5)
            {
                refresh();
                resetFindInfo();
            }
        }

        /// <summary>
        /// Trims the partial row left at the bottom of the grid. If shrinking would go below
        /// MinimumSize, it grows the form to the next whole row instead. With an 18-pixel row and a
        /// 5-pixel clip, that adds 13 pixels.
        /// </summary>
        private void LogViewerDialog_ResizeEnd( Object sender, EventArgs e )
        {
            // Beautify: remove blank row(s) at bottom of this list, that is after the last entry is clipped
            // e.g. user maximizes the window and list shows a few blank rows
            Utils.ReduceSizeIfTooLarge(this);
            int heightclip = Utils.GetExtraPixelCount(mGridLog);
            if (heightclip != 0) 
            {
                if (this.Height - heightclip < this.MinimumSize.Height)
                    this.Height += Utils.GetRowHeight(mGridLog) - heightclip;
                else
                    this.Height -= heightclip;
                mGridLog.Update();
            }
        }

        // CQ 118461
        private void LogViewerDialog_SizeChanged(Object sender, EventArgs e)
        {
            // On maximize, shrinks the grid by its leftover pixels and moves the bottom panel up
            // by half that amount; on return to Normal, it undoes both. For example, with 10
            // leftover pixels the grid loses 10 and the panel moves 5 up. mLogReduced holds the
            // amount so the undo matches exactly.
            if (this.WindowState == FormWindowState.Maximized && mLogReduced == 0)
            {
                mLogReduced = Utils.GetExtraPixelCount(mGridLog);
                if (mLogReduced != 0)
                {
                    mGridLog.Height -= mLogReduced;
                    mPnlBottom.Location = new Point(mPnlBottom.Location.X, mPnlBottom.Location.Y - mLogReduced / 2);
                }
            }
            else if(this.WindowState == FormWindowState.Normal && mLogReduced != 0)
            {
                mGridLog.Height += mLogReduced;
                mPnlBottom.Location = new Point(mPnlBottom.Location.X, mPnlBottom.Location.Y + mLogReduced / 2);
                mLogReduced = 0;
            }
        }

        private void mButtonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Searches downward and ignores case. An empty find box does nothing.
        /// </summary>
        private void mButtonNext_Click(object sender, EventArgs e)
        {
            string searchStr = mTxtFind.Text;
            if (searchStr.Length > 0)
                find(searchStr, true, false);
        }

        private void mButtonPrev_Click(object sender, EventArgs e)
        {
            string searchStr = mTxtFind.Text;
            if (searchStr.Length > 0)
                find(searchStr, false, false);
        }

        /// <summary>
        /// Any edit clears the green or pink hit colour from the last search.
        /// </summary>
        private void mTxtFind_TextChanged(object sender, EventArgs e)
        {
            resetFindInfo();
        }

        /// <summary>
        /// While the find box has focus, Enter presses Previous, so the search runs upward from the
        /// newest row at the bottom.
        /// </summary>
        private void mTxtFind_Enter(object sender, EventArgs e)
        {
            this.AcceptButton = mButtonPrev;
        }

        private void mTxtFind_Leave(object sender, EventArgs e)
        {
            this.AcceptButton = null;
        }

        // Event handlers
        private void menuItemRefresh_Click(Object pSender, EventArgs pArgs)
        {
            refresh();
            resetFindInfo();
        }

        /// <summary>
        /// The grid copies without header text. Clipboard failures are logged and not raised.
        /// </summary>
        private void menuItemCopy_Click(Object pSender, EventArgs pArgs)
        {
            try
            {
                Clipboard.SetDataObject(mGridLog.GetClipboardContent());
            }
            catch (Exception e)
            {
                GUI.GuiCommon.LogMessage(e);
            }
        }

        private void menuItemSelectAll_Click(Object pSender, EventArgs pArgs)
        {
            mGridLog.SelectAll();
        }

        /// <summary>
        /// Copy needs a selection, and Select All is enabled only while some rows are still
        /// unselected.
        /// </summary>
        private void mContextMenu_Popup(Object sender, EventArgs e)
        {
            mMenuItemCopy.Enabled = mGridLog.SelectedRows.Count > 0;
            mMenuItemSelectAll.Enabled= mGridLog.SelectedRows.Count < mGridLog.RowCount;
        }

        /// <summary>
        /// A pending full reload clears the grid and rebuilds it from the files; otherwise, in
        /// real-time mode, only new lines are appended. Other modes do nothing on plain ticks.
        /// </summary>
        private void OnLogUpdate(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Undoes the 1 ms interval set by refresh(), so later ticks come 500 ms apart again.
            this.mLogUpdateTimer.Interval = LOG_UPDATE_INTERVAL;
            if (mUpdateView)
            {
                mUpdateView = false;
                Cursor.Current = Cursors.WaitCursor;
                mGridLog.Rows.Clear();
                mGridLog.Update();
                // Find is disabled and the scrollbar hidden in real-time mode, because rows are
                // added and dropped on every tick there.
                mGrpFind.Enabled = !mRealTime;
                mButtonNext.Enabled = !mRealTime;
                mButtonPrev.Enabled = !mRealTime;
                mTxtFind.Enabled = !mRealTime;
                mGridLog.ScrollBars = mRealTime?ScrollBars.None:ScrollBars.Vertical;
                DateTime updateStart = DateTime.Now;
                GUI.GuiCommon.LogMessage("Updating view");
                updateView(readLogFiles());
                DateTime updateEnd = DateTime.Now;
                GUI.GuiCommon.LogMessage("View updated, took " + updateEnd.Subtract(updateStart).ToString());
                mGridLog.ClearSelection();
                Cursor.Current = Cursors.Default;
            }
            else
            {
                if (mRealTime)
                {
                    // In real-time mode, readLogFiles returns only lines written after
                    // mRealTimeLogMarker, or null when there are none, in which case updateView
                    // does nothing.
                    updateView(readLogFiles()); /* Update log in Hand Frame real-time mode */
                    mGridLog.Update();
                }
            }

            // Restarts the one-shot timer; AutoReset is off, so without this no further ticks
            // occur.
            if (mLogUpdateTimer != null)
            {
                mLogUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Sets the mode from the combo index: the first entry is real-time, the second-to-last is
        /// All, the last is Detailed, and the entries in between are time windows that all flags
        /// false leaves to updateView. It clears the read marker and asks for a full reload on an
        /// almost immediate tick.
        /// </summary>
        private void refresh()
        {
            if (mInstance == null)
                return;

            resetFindInfo();
            mUpdateView = true;
            mRealTime = false;
            mRealTimeLogMarker = 0;
            mShowDetailedLogs = false;
            mShowAllLogs = false;
            if (mCbTime.SelectedIndex == 0)
            {
                mRealTime = true;
            }
            else if (mCbTime.SelectedIndex == mCbTime.Items.Count - 2)
            {
                mShowAllLogs = true;
            }
            else if (mCbTime.SelectedIndex == mCbTime.Items.Count - 1)
            {
                mShowDetailedLogs = true; /* Detailed Mode, default loads 30000 entries from end of log file */
            }

            mLogUpdateTimer.Interval = 1;
        }

        /// <summary>
        /// Starts from the selected row, or from the last row when nothing is selected, and checks
        /// one row at a time toward the top or bottom without wrapping. With 10 rows and row 3
        /// selected, forward checks rows 4 to 9 and backward checks rows 2, 1 and 0. With no
        /// selection, forward checks nothing and reports not found.
        /// </summary>
        private void find(string searchStr, bool forward, bool matchCase)
        {
            int startRow = 0;
            int checkedRows = 0;
            int i = 0;

            resetFindInfo();

            StringComparison mode = StringComparison.Ordinal;
            if(!matchCase)
                mode = StringComparison.OrdinalIgnoreCase;

            if (mGridLog.SelectedRows.Count > 0)
                startRow = mGridLog.SelectedRows[0].Index;
            else
                startRow = mGridLog.RowCount - 1;
            
            if (forward)
                checkedRows = mGridLog.RowCount - startRow - 1;
            else
                checkedRows = startRow;

            while (checkedRows > 0)
            {
                DataGridViewRow row;
                if (forward)
                    row = mGridLog.Rows[++startRow];
                else
                    row = mGridLog.Rows[--startRow];

                // Every column is searched, including the hidden Extra Data column, so a hit can
                // sit in text the row does not show.
                for (i = 0; i < mGridLog.ColumnCount; i++)
                {
                    if (row.Cells[i].Value != null)
                    {
                        if (row.Cells[i].Value.ToString().IndexOf(searchStr, mode) != -1)
                        {
                            selectRow(row.Index);
                            mTxtFind.BackColor = Color.LightGreen;
                            return;
                        }
                    }
                }

                checkedRows--;
            }

            // Not found
            mTxtFind.BackColor = Color.LightPink;
        }

        private void resetFindInfo()
        {
            mTxtFind.BackColor = SystemColors.Window;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Setting CurrentCell moves the full-row selection to
        /// the row and scrolls it into view.
        /// </summary>
        private void selectRow(int index)
        {
            if (index >= 0 && index < mGridLog.RowCount)
            {
                mGridLog.ClearSelection();
                mGridLog.CurrentCell = mGridLog.Rows[index].Cells[INDEX_VIEW_MESSAGE];
            }
        }

        // Old log first (not in real-time mode), then current log
        private string[] readLogFiles()
        {
            string[] logEntries = null;
            string[] oldLogEntries = null;
            string[] currentLogEntries = null;

            if (!mRealTime)
                oldLogEntries = readLogFile("policy_manager_old.log");

            currentLogEntries = readLogFile("policy_manager_current.log");

            long count = (oldLogEntries == null ? 0 : oldLogEntries.Length) + (currentLogEntries == null ? 0 : currentLogEntries.Length);
            if (count > 0)
            {
                logEntries = new string[count];
                if (oldLogEntries != null)
                    System.Array.Copy(oldLogEntries, 0, logEntries, 0, oldLogEntries.Length);
                if (currentLogEntries != null)
                    System.Array.Copy(currentLogEntries, 0, logEntries, oldLogEntries == null ? 0 : oldLogEntries.Length, currentLogEntries.Length);
            }

            return logEntries;
        }

        // Real-Time mode log entries, only read content added after last log timer event was triggered
        private string[] readNewLogEntries(FileStream stream, string pFile)
        {
            string[] logEntries = null;
            long fileLength = stream.Length;

            if (mRealTimeLogMarker == 0 && fileLength > 1024 * 1024)
            {
                mRealTimeLogMarker = fileLength - 1024 * 512;
            }

            string[] oldLogEntries = null;

            // A marker past the end means the file has shrunk. The old file is read through a
            // nested readLogFile call that applies the same marker to it: nothing is taken if the
            // old file is shorter too, otherwise it is read from the marker on. The current file
            // is then read again from offset zero.
            if (mRealTimeLogMarker > fileLength)  /* policy_manager_current.log rollover to become policy_manager_old.log, restart reading from 0 */
            {
                if (pFile == "policy_manager_old.log")
                {
                    stream.Close();
                    return null;
                }

                oldLogEntries = readLogFile("policy_manager_old.log");
                mRealTimeLogMarker = 0; // Current log rolled over to old log, need to be read from beginning again
            }

            stream.Seek(mRealTimeLogMarker, SeekOrigin.Begin);
            ArrayList lineEntries = new ArrayList();
            string line;
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            while ((line = reader.ReadLine()) != null)
            {
                lineEntries.Add(line);
            }
            reader.Close();

            // Uses the length taken before reading, so the next tick starts where this one
            // expected the file to end.
            mRealTimeLogMarker = fileLength;

            logEntries = (string[])(lineEntries.ToArray(typeof(string)));
            if (oldLogEntries != null)
            {
                string[] combined = new string[oldLogEntries.Length + logEntries.Length];
                System.Array.Copy(oldLogEntries, 0, combined, 0, oldLogEntries.Length); // Copy old first 
                System.Array.Copy(logEntries, 0, combined, oldLogEntries.Length, logEntries.Length);
                logEntries = combined;
            }
            return logEntries;
        }
        
        /// <summary>
        /// Reads every line as UTF-8. Closing the reader also closes the stream that readLogFile
        /// opened.
        /// </summary>
        private string[] readWholeLogFile(FileStream stream)
        {
            ArrayList lineEntries = new ArrayList();
            string line;
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            while ((line = reader.ReadLine()) != null)
            {
                lineEntries.Add(line);
            }
            reader.Close();
            return (string[]) (lineEntries.ToArray(typeof(string)));
        }

        /// <summary>
        /// File names are resolved under GuiDefs.LOG_PATH. FileShare.ReadWrite lets the logger keep
        /// writing while the file is open. A missing file gives null, and any read error is logged
        /// and also gives null.
        /// </summary>
        private string[] readLogFile(string pFile)
        {
            string[] logEntries = null;

            if (!File.Exists(GuiDefs.LOG_PATH + pFile))
                return null;

            try
            {
                // Open file for reading. Avoid locking logged file.
                FileStream fs = File.Open(GuiDefs.LOG_PATH + pFile, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (mRealTime)
                    logEntries = readNewLogEntries(fs, pFile);
                else
                    logEntries = readWholeLogFile(fs);
            }
            catch (Exception e)
            {
                GUI.GuiCommon.LogMessage(e);
            }

            return logEntries;
        }

        /// <summary>
        /// Empty extra data is stored as null, because CellFormatting, CellClick and the Enter key
        /// treat only non-null values as a link. Rows stay in LogEntryBuffer until Flush.
        /// </summary>
        private void addLogEntry(string time, string message, string extraData)
        {
            if (string.IsNullOrEmpty(extraData))
                extraData = null;

            mLogEntryBuffer.Add(new object[] { time, message, extraData });
        }

        /// <summary>
        /// Reads the date as day/month/year and the time as hour:minute:second, where '.' also
        /// splits off fractions. Fields that fail to parse count as 0. It is true only when the log
        /// time is strictly later than the boundary, to the second: with a boundary of 14:30:15 on
        /// the same day, "14:30:16.250" is later, but "14:30:15.900" is not.
        /// </summary>
        private bool isLogTimeLater(DateTime pBoundaryTime, string pDate, string pTime)
        {
            string[] dateArray = pDate.Split(new char[] { '/' });
            string[] timeArray = pTime.Split(new char[] { ':', '.' });

            if (dateArray.Length < 3 || timeArray.Length < 3)
                return false;

            int iYear;
            int iMonth;
            int iDate;
            int iHour;
            int iMinute;
            int iSecond;

            int.TryParse(dateArray[2], out iYear);
            int.TryParse(dateArray[1], out iMonth);
            int.TryParse(dateArray[0], out iDate);
            int.TryParse(timeArray[0], out iHour);
            int.TryParse(timeArray[1], out iMinute);
            int.TryParse(timeArray[2], out iSecond);

            if (pBoundaryTime.Year < iYear)
                return true;
            else if (pBoundaryTime.Year > iYear)
                return false;

            if (pBoundaryTime.Month < iMonth)
                return true;
            else if (pBoundaryTime.Month > iMonth)
                return false;

            if (pBoundaryTime.Day < iDate)
                return true;
            else if (pBoundaryTime.Day > iDate)
                return false;

            if (pBoundaryTime.Hour < iHour)
                return true;
            else if (pBoundaryTime.Hour > iHour)
                return false;

            if (pBoundaryTime.Minute < iMinute)
                return true;
            else if (pBoundaryTime.Minute > iMinute)
                return false;

            if (pBoundaryTime.Second < iSecond)
                return true;

            return false;
        }

        /// <summary>
        /// Turns raw lines into grid rows. A header line starts a pending entry; following lines
        /// collect in sbData as its extra data until the next header or Fatal line, which adds the
        /// pending entry. Outside Detailed mode, only "!" entries and Fatal lines become rows.
        /// </summary>
        private void updateView(string[] log_entries)
        {
            if (log_entries == null) //quick fix for bug37041 to ignore redundant log file entries
                return;

            int index;

            string viewTime = "";
            string viewMsg = "";
            StringBuilder sbData = new StringBuilder(1024);
            bool ignoreSgEvent = true;
            DateTime boundaryTime = DateTime.Now;

            bool pendingIsSgEvent = false;

            // ignoreSgEvent stays true only for the time-window choices, whose combo text has the
            // form "<number> min…" or "<number> hour…"; any other text shows everything.
            if (mRealTime || mShowAllLogs || mShowDetailedLogs)
            {
                ignoreSgEvent = false;
            }
            else
            {
                string[] timeInfo = mCbTime.Text.Split(' ');
                if (timeInfo.Length == 2)
                {
                    uint duration = 0;
                    if (uint.TryParse(timeInfo[0], out duration))
                    {
                        // Negated as a double: "0 - duration" in uint would wrap to about 4e9.
                        if (timeInfo[1].Contains("min"))
                        {
                            boundaryTime = boundaryTime.AddMinutes(-(double)duration);
                        }
                        else if (timeInfo[1].Contains("hour"))
                        {
                            boundaryTime = boundaryTime.AddHours(-(double)duration);
                        }
                        else
                        {
                            ignoreSgEvent = false;
                        }
                    }
                    else
                    {
                        ignoreSgEvent = false;
                    }
                }
                else
                {
                    ignoreSgEvent = false;
                }
            }

            int startIndex = 0;
            // Detailed mode shows the last 30,000 lines before the final one. With 50,000 lines,
            // startIndex is 19,999 and the loop stops before 49,999, which covers exactly 30,000
            // lines.
            if (mShowDetailedLogs && log_entries.Length > GUI.LogViewerDialog.ENTRY_COUNT_DETAILED_MODE + 1)
            {
                startIndex = log_entries.Length - GUI.LogViewerDialog.ENTRY_COUNT_DETAILED_MODE - 1;
            }

            int targetEndIndex = mShowDetailedLogs ? (log_entries.Length - 1) : (log_entries.Length); // /* Last portion of log content delayed with bufferedstreamwriter may not read to UI at once, thus ignore it*/ 
            for (index = startIndex; index < targetEndIndex; index++)
            {
                string line = log_entries[index];
                // The split on whitespace gives at most FILE_COLUMN_COUNT fields, so the message field
                // keeps its inner spaces. The expected layout is tag, date, time, module, message.
                string[] items = line.Split(null, FILE_COLUMN_COUNT);

                // In time-window mode, lines are dropped until the first "!" header later than the
                // boundary. After that, filtering stops for the rest of the lines. No other line,
                // Fatal lines included, ends the skipping.
                if (ignoreSgEvent)
                {
                    if (items[INDEX_FILE_START_TAG] == MESSAGE_SG_EVENT_TAG && isLogTimeLater(boundaryTime, items[INDEX_FILE_DATE], items[INDEX_FILE_TIME]))
                    {
                        ignoreSgEvent = false;
                    }
                    else
                    {
                        continue;
                    }
                }

                if (items[INDEX_FILE_START_TAG] == MESSAGE_START_TAG ||
                    items[INDEX_FILE_START_TAG] == MESSAGE_SG_EVENT_TAG)
                {
                    // A header with fewer than five fields is kept as extra-data text of the
                    // pending entry.
                    if (items.Length != FILE_COLUMN_COUNT) // Skip unformatted log, but include the message
                    {
                        sbData.Append("\r\n").Append(line);
                        continue;
                    }

                    string itemTime = items[INDEX_FILE_TIME];
                    string itemDate = items[INDEX_FILE_DATE];
                    string itemMessage = items[INDEX_FILE_MESSAGE];

                    // Deal with error messages generated by the Marshal
                    if (itemMessage.StartsWith(" "))
                    {
                        sbData.Append("\r\n").Append(itemMessage);
                        continue;
                    }

                    // The previous entry is written out only when a new header starts. Up to then
                    // its continuation lines are still collecting in sbData. In standard mode only
                    // "!" entries carry pendingIsSgEvent, so only they are flushed here.
                    if (string.IsNullOrEmpty(viewMsg) == false && (mShowDetailedLogs || pendingIsSgEvent))
                    {
                        addLogEntry(viewTime, viewMsg, sbData.ToString());
                    }

                    // The header read here becomes the pending entry.
                    pendingIsSgEvent = items[INDEX_FILE_START_TAG] == MESSAGE_SG_EVENT_TAG;

                    // In non-Detailed modes a "*" entry is dropped with all its continuation
                    // lines. The scan stops just before the next "!" or Fatal line, so the outer
                    // loop's increment lands on it. If neither appears, index reaches the end and
                    // the loop exits.
                    if (mShowDetailedLogs == false && pendingIsSgEvent == false) // Skip all non SG Event log in standard mode (default)
                    {
                        viewTime = "";
                        viewMsg = "";
                        sbData.Length = 0;
                        index++;
                        for (; index < log_entries.Length; index++)
                        {
                            items = log_entries[index].Split(null, FILE_COLUMN_COUNT);
                            if (items[INDEX_FILE_START_TAG] == MESSAGE_SG_EVENT_TAG || items[INDEX_FILE_START_TAG] == MESSAGE_START_FATAL) // Reach first SG event log or Fatal error
                            {
                                index--;
                                break;
                            }
                        }
                    }
                    else 
                    {
                        // Only All mode shows the date, placed before the time with two spaces
                        // between.
                        viewTime = itemTime;
                        if (mShowAllLogs)
                        {
                            viewTime = itemDate + "  " + viewTime;
                        }
                        viewMsg = itemMessage;
                        sbData.Length = 0;
                    }
                }
                else if (items[INDEX_FILE_START_TAG] == MESSAGE_START_FATAL) // Fatal errors may be ignored due to time
                {
                    // The pending entry, with its extra data, is added first; the Fatal row follows it.
                    if (string.IsNullOrEmpty(viewMsg) == false && (mShowDetailedLogs || pendingIsSgEvent))
                    {
                        addLogEntry(viewTime, viewMsg, sbData.ToString());
                        sbData.Length = 0;
                    }
                    // The row text becomes "Fatal: " plus the fifth field; with fewer fields, the
                    // whole line is used.
                    string msg = line;
                    if (items.Length > INDEX_FILE_MESSAGE)
                    {
                        msg = MESSAGE_START_FATAL + ": " + items[INDEX_FILE_MESSAGE];
                    }
                    addLogEntry("", msg, sbData.ToString());
                    pendingIsSgEvent = false;
                    viewTime = "";
                    viewMsg = "";
                    sbData.Length = 0;
                }
                else
                {
                    // Lines that are neither headers nor Fatal are added to the pending entry's
                    // extra data; lines that are blank or only whitespace are dropped.
                    if (line.Trim().Length > 0) /* Include blank lines into extra data only */
                    {
                        sbData.Append("\r\n").Append(line);
                    }
                }
            }

            // Adds the last pending entry, which no later header was left to add.
            if (mShowDetailedLogs || pendingIsSgEvent)
            {
                addLogEntry(viewTime, viewMsg, sbData.ToString());
            }

            // Pushes the rows collected in LogEntryBuffer into the grid.
            mLogEntryBuffer.Flush();

            if (mGridLog.RowCount > 0)
            {
                // Scrolls so the newest row, at the bottom, is visible.
                this.mGridLog.FirstDisplayedScrollingRowIndex = mGridLog.RowCount - 1;
                if (mRealTime) /* Clear log in real-time view mode when log in grid is > 200, but do not clear in detailed mode (only load 30000 rows at most) */
                {
                    // Real-time mode keeps only the newest 200 rows, dropping them from the top.
                    while (mGridLog.RowCount > 200)
                    {
                        mGridLog.Rows.RemoveAt(0);
                    }
                }
            }

            // The first fill trims the window once, as a finished resize would.
            if (mSizeInitialized == false)
            {
                mSizeInitialized = true;
                LogViewerDialog_ResizeEnd(this, null);
            }
        }

        // Update row selection
        private int updateSelection(int pointerX, int pointerY)
        {
            Point p = new Point(pointerX, pointerY);

            int rowIndex = -1;

            for (int i = 0; i < mGridLog.Rows.Count; i++)
            {
                if (mGridLog.GetRowDisplayRectangle(i, true).Contains(p))
                {
                    mGridLog.Rows[i].Selected = true;
                    rowIndex = i;
                    break;
                }
            }

            return rowIndex;
        }

        /// <summary>
        /// Moves focus to the grid before queuing the reload for the newly chosen mode.
        /// </summary>
        private void mCbTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            mGridLog.Select();
            mGridLog.Focus();
            refresh();
        }

        /// <summary>
        /// Releases the designer-created components along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// 不能用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.mGridLog = new System.Windows.Forms.DataGridView();
            this.mGridLogColTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mGridLogColMessage = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mGridLogColData = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mButtonOK = new System.Windows.Forms.Button();
            this.mCbTime = new System.Windows.Forms.ComboBox();
            this.mTxtFind = new System.Windows.Forms.TextBox();
            this.mButtonNext = new System.Windows.Forms.Button();
            this.mGrpFind = new System.Windows.Forms.GroupBox();
            this.mButtonPrev = new System.Windows.Forms.Button();
            this.mGrpEntries = new System.Windows.Forms.GroupBox();
            this.mPnlBottom = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.mGridLog)).BeginInit();
            this.mGrpFind.SuspendLayout();
            this.mGrpEntries.SuspendLayout();
            this.mPnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // mGridLog
            // 
            this.mGridLog.AllowUserToAddRows = false;
            this.mGridLog.AllowUserToDeleteRows = false;
            this.mGridLog.AllowUserToResizeColumns = false;
            this.mGridLog.AllowUserToResizeRows = false;
            this.mGridLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mGridLog.BackgroundColor = System.Drawing.SystemColors.Window;
            this.mGridLog.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.mGridLog.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.mGridLog.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            this.mGridLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.mGridLog.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.mGridLogColTime,
            this.mGridLogColMessage,
            this.mGridLogColData});
            this.mGridLog.Cursor = System.Windows.Forms.Cursors.Default;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
            this.mGridLog.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.mGridLog.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.mGridLog.GridColor = System.Drawing.SystemColors.InactiveBorder;
            this.mGridLog.Location = new System.Drawing.Point(12, 14);
            this.mGridLog.Name = "mGridLog";
            this.mGridLog.ReadOnly = true;
            this.mGridLog.RowHeadersVisible = false;
            this.mGridLog.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.mGridLog.RowTemplate.Height = 18;
            this.mGridLog.RowTemplate.ReadOnly = true;
            this.mGridLog.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.mGridLog.Size = new System.Drawing.Size(468, 393);
            this.mGridLog.StandardTab = true;
            this.mGridLog.TabIndex = 0;
            // 
            // mGridLogColTime
            // 
            this.mGridLogColTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.mGridLogColTime.HeaderText = "Time";
            this.mGridLogColTime.Name = "mGridLogColTime";
            this.mGridLogColTime.ReadOnly = true;
            this.mGridLogColTime.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.mGridLogColTime.Width = 35;
            // 
            // mGridLogColMessage
            // 
            this.mGridLogColMessage.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mGridLogColMessage.HeaderText = "Message";
            this.mGridLogColMessage.Name = "mGridLogColMessage";
            this.mGridLogColMessage.ReadOnly = true;
            this.mGridLogColMessage.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.mGridLogColMessage.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // mGridLogColData
            // 
            this.mGridLogColData.HeaderText = "Extra Data";
            this.mGridLogColData.Name = "mGridLogColData";
            this.mGridLogColData.ReadOnly = true;
            this.mGridLogColData.Visible = false;
            // 
            // mButtonOK
            // 
            this.mButtonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButtonOK.BackColor = System.Drawing.SystemColors.Control;
            this.mButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.mButtonOK.Location = new System.Drawing.Point(405, 25);
            this.mButtonOK.Name = "mButtonOK";
            this.mButtonOK.Size = new System.Drawing.Size(75, 23);
            this.mButtonOK.TabIndex = 3;
            this.mButtonOK.Text = "Clos&e";
            this.mButtonOK.UseVisualStyleBackColor = true;
            this.mButtonOK.Click += new System.EventHandler(this.mButtonOK_Click);
            // 
            // mCbTime
            // 
            this.mCbTime.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.mCbTime.CausesValidation = false;
            this.mCbTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mCbTime.FormattingEnabled = true;
            this.mCbTime.Items.AddRange(new object[] {
            "Real-Time",
            "30 mins",
            "1 hour",
            "2 hours",
            "All",
            "Detailed"});
            this.mCbTime.Location = new System.Drawing.Point(10, 18);
            this.mCbTime.Name = "mCbTime";
            this.mCbTime.Size = new System.Drawing.Size(83, 21);
            this.mCbTime.TabIndex = 0;
            this.mCbTime.SelectedIndexChanged += new System.EventHandler(this.mCbTime_SelectedIndexChanged);
            // 
            // mTxtFind
            // 
            this.mTxtFind.AcceptsReturn = true;
            this.mTxtFind.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.mTxtFind.Location = new System.Drawing.Point(9, 18);
            this.mTxtFind.Name = "mTxtFind";
            this.mTxtFind.Size = new System.Drawing.Size(90, 21);
            this.mTxtFind.TabIndex = 0;
            this.mTxtFind.TextChanged += new System.EventHandler(this.mTxtFind_TextChanged);
            // 
            // mButtonNext
            // 
            this.mButtonNext.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.mButtonNext.Location = new System.Drawing.Point(180, 17);
            this.mButtonNext.Name = "mButtonNext";
            this.mButtonNext.Size = new System.Drawing.Size(60, 23);
            this.mButtonNext.TabIndex = 2;
            this.mButtonNext.Text = "&Next";
            this.mButtonNext.UseVisualStyleBackColor = true;
            this.mButtonNext.Click += new System.EventHandler(this.mButtonNext_Click);
            // 
            // mGrpFind
            // 
            this.mGrpFind.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mGrpFind.Controls.Add(this.mButtonPrev);
            this.mGrpFind.Controls.Add(this.mTxtFind);
            this.mGrpFind.Controls.Add(this.mButtonNext);
            this.mGrpFind.Location = new System.Drawing.Point(122, 8);
            this.mGrpFind.Name = "mGrpFind";
            this.mGrpFind.Size = new System.Drawing.Size(249, 50);
            this.mGrpFind.TabIndex = 2;
            this.mGrpFind.TabStop = false;
            this.mGrpFind.Text = "Find";
            // 
            // mButtonPrev
            // 
            this.mButtonPrev.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.mButtonPrev.Location = new System.Drawing.Point(114, 17);
            this.mButtonPrev.Name = "mButtonPrev";
            this.mButtonPrev.Size = new System.Drawing.Size(60, 23);
            this.mButtonPrev.TabIndex = 1;
            this.mButtonPrev.Text = "&Previous";
            this.mButtonPrev.UseVisualStyleBackColor = true;
            this.mButtonPrev.Click += new System.EventHandler(this.mButtonPrev_Click);
            // 
            // mGrpEntries
            // 
            this.mGrpEntries.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mGrpEntries.Controls.Add(this.mCbTime);
            this.mGrpEntries.Location = new System.Drawing.Point(11, 8);
            this.mGrpEntries.Name = "mGrpEntries";
            this.mGrpEntries.Size = new System.Drawing.Size(102, 50);
            this.mGrpEntries.TabIndex = 1;
            this.mGrpEntries.TabStop = false;
            this.mGrpEntries.Text = "View Mode";
            // 
            // mPnlBottom
            // 
            this.mPnlBottom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mPnlBottom.Controls.Add(this.mGrpEntries);
            this.mPnlBottom.Controls.Add(this.mGrpFind);
            this.mPnlBottom.Controls.Add(this.mButtonOK);
            this.mPnlBottom.Location = new System.Drawing.Point(0, 407);
            this.mPnlBottom.Name = "mPnlBottom";
            this.mPnlBottom.Size = new System.Drawing.Size(492, 68);
            this.mPnlBottom.TabIndex = 4;
            // 
            // LogViewerDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.mButtonOK;
            this.ClientSize = new System.Drawing.Size(492, 475);
            this.Controls.Add(this.mPnlBottom);
            this.Controls.Add(this.mGridLog);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = MainResources.application;
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(500, 250);
            this.Name = "LogViewerDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "View Logs";
            ((System.ComponentModel.ISupportInitialize)(this.mGridLog)).EndInit();
            this.mGrpFind.ResumeLayout(false);
            this.mGrpFind.PerformLayout();
            this.mGrpEntries.ResumeLayout(false);
            this.mPnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
