/*
 * Writes a policy-manager log with timestamps relative to now and checks which lines the log
 * viewer shows for each time range, how its search moves, how it opens extra data and how it takes
 * in lines appended while open. Lines tagged '!' are events, '*' ordinary entries, 'Fatal' a fatal
 * line, and indented lines the extra data of the entry above. The viewer is a single static
 * instance reached by reflection: show opens it, lets the first load finish and then picks a mode,
 * and every test closes it in finally so the next one opens a fresh viewer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// The log viewer reading a policy-manager log written here. Each test opens the viewer on its
    /// own thread's message loop and closes it at the end.
    /// </summary>
    [Collection("Forms")]
    public class LogViewerTests
    {
        /// <summary>
        /// Indexes into the mCbTime combo box, in its item order.
        /// </summary>
        private const int REAL_TIME = 0, MINS_30 = 1, HOUR_1 = 2, HOURS_2 = 3, ALL = 4, DETAILED = 5;
        private readonly string mLog;

        public LogViewerTests()
        {
            TestEnvironment.Init();
            mLog = prepare();
            // The ages are chosen so each range adds rows: 20 and 10 minutes fall inside 30
            // minutes, 45 inside one hour, 90 inside two, 180 only in All. The indented lines and
            // the empty line check that continuation text joins the entry before it.
            File.WriteAllLines(mLog, new string[] {
                line("!", 180, "E180"), line("*", 179, "O179"), line("!", 90, "E90"), line("!", 45, "E45"),
                line("*", 44, "O44"), "    o44 data", line("!", 20, "E20"), "    e20 data", "",
                line("!", 10, "E10"), line("Fatal", 10, "Boom"), line("*", 5, "O5"), line("!", 2, "E2"),
                line("*", 1, "O1") });
        }

        /// <summary>
        /// Kept out of the constructor, so GuiDefs is first touched after TestEnvironment.Init.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string prepare()
        {
            // LOG_PATH is used as a prefix with no separator added, so it has to end in one.
            return GuiDefs.LOG_PATH + "policy_manager_current.log";
        }

        private static string line(string tag, int minutesAgo, string message)
        {
            // Day-first time with milliseconds in the invariant culture, then a fixed " pm " field
            // and the message.
            return tag + " " + DateTime.Now.AddMinutes(-minutesAgo).ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture) + " pm " + message;
        }

        private static T field<T>(object o, string name)
        {
            return (T)typeof(LogViewerDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
        }

        /// <summary>
        /// Pumps for a fixed time rather than until a condition, giving the viewer's loading room
        /// to finish.
        /// </summary>
        private static void pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        private static LogViewerDialog show(int mode)
        {
            LogViewerDialog.ShowLogViewerDialog();
            LogViewerDialog viewer = field<LogViewerDialog>(null, "mInstance");
            // The first (Real-Time) load ends before the mode changes, as when a user picks one.
            pump(1500);
            field<ComboBox>(viewer, "mCbTime").SelectedIndex = mode;
            pump(1500);
            return viewer;
        }

        /// <summary>
        /// The rows' messages ("time|message" with withTime), each with "+" when it has extra data.
        /// </summary>
        private static string[] rows(LogViewerDialog viewer, bool withTime = false)
        {
            // Cell 0 is the time, 1 the message and 2 the extra data, which is null when the entry
            // has none.
            return field<DataGridView>(viewer, "mGridLog").Rows.Cast<DataGridViewRow>().Select(r =>
                (withTime ? r.Cells[0].Value + "|" : "") + r.Cells[1].Value + (r.Cells[2].Value != null ? "+" : "")).ToArray();
        }

        [Fact]
        public void ViewerShowsEventsFindsAndOpensExtraDataAndFollowsNewLines()
        {
            LogViewerDialog viewer = show(REAL_TIME);
            try
            {
                // One new event with one line of extra data, appended while Real-Time is showing;
                // after the pump it must be the last row.
                File.AppendAllText(mLog, line("!", 0, "Live event") + "\n    live data\n");
                pump(1500);
                string[] shown = rows(viewer, true);
                // Real-Time shows every '!' event in the file whatever its age, plus the fatal
                // line with its tag before the message, and no '*' entries.
                Assert.Equal(new[] { "E180", "E90", "E45", "E20+", "E10", "Fatal: Boom", "E2", "Live event+" }, shown.Select(r => r.Split('|')[1]));
                // The fatal row has an empty time cell.
                Assert.Equal("|Fatal: Boom", shown[5]);

                field<ComboBox>(viewer, "mCbTime").SelectedIndex = ALL;
                pump(1500);
                DataGridView grid = field<DataGridView>(viewer, "mGridLog");
                // The search ignores case: "e2" finds both E2 and E20, and Prev and Next step
                // between the matches.
                field<TextBox>(viewer, "mTxtFind").Text = "e2";
                field<Button>(viewer, "mButtonPrev").PerformClick();
                Assert.Equal("E2", grid.CurrentRow.Cells[1].Value);
                field<Button>(viewer, "mButtonPrev").PerformClick();
                Assert.Equal("E20", grid.CurrentRow.Cells[1].Value);
                field<Button>(viewer, "mButtonNext").PerformClick();
                Assert.Equal("E2", grid.CurrentRow.Cells[1].Value);
                // Ends on E20, the row whose extra data is opened next.
                field<Button>(viewer, "mButtonPrev").PerformClick();

                // Calls the click handler directly for the current row's message cell; it opens a
                // LogViewerExtraDataDialog holding the entry and its extra data.
                typeof(LogViewerDialog).GetMethod("mGridLog_CellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(viewer, new object[] { grid, new DataGridViewCellEventArgs(1, grid.CurrentRow.Index) });
                Form details = Application.OpenForms.OfType<LogViewerExtraDataDialog>().Single();
                Assert.Contains("E20", details.Controls.OfType<TextBox>().Single().Text);
                Assert.Contains("e20 data", details.Controls.OfType<TextBox>().Single().Text);
                details.Close();
            }
            finally
            {
                viewer.Close();
            }
        }

        [Theory]
        [InlineData(MINS_30, "E20+|E10|Fatal: Boom|E2")]
        [InlineData(HOUR_1, "E45|E20+|E10|Fatal: Boom|E2")]
        [InlineData(HOURS_2, "E90|E45|E20+|E10|Fatal: Boom|E2")]
        [InlineData(ALL, "E180|E90|E45|E20+|E10|Fatal: Boom|E2")]
        // Detailed adds the ordinary '*' entries and holds back the last line, which may be partly written.
        [InlineData(DETAILED, "E180|O179|E90|E45|O44+|E20+|E10|Fatal: Boom|O5|E2")]
        public void ModesShowTheirEntriesWithExtraDataAndFatalLines(int mode, string expected)
        {
            // Each range keeps the events no older than its limit plus the fatal line; the other
            // test's live event is absent because the constructor rewrites the log.
            LogViewerDialog viewer = show(mode);
            try
            {
                Assert.Equal(expected, string.Join("|", rows(viewer)));
            }
            finally
            {
                viewer.Close();
            }
        }
    }
}
