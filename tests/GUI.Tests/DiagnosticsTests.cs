/*
 * Opens the diagnostics screen against a prepared VPN root, waits for its background collection to
 * finish, then saves the result as a zip and checks what the zip holds. The constructor writes one
 * configuration, a startup file and a policy-manager log, so each directory the zip is expected to
 * contain has a file in it. Private fields and the save dialog's FileOk handler are reached by
 * reflection, which lets the test drive the screen without any user input or a real file dialog.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// The diagnostics screen collecting this machine's data and saving the zip.
    /// </summary>
    [Collection("Forms")]
    public class DiagnosticsTests
    {
        public DiagnosticsTests()
        {
            TestEnvironment.Init();
            string root = TestEnvironment.VpnRoot;
            Directory.CreateDirectory(Path.Combine(root, "config", "office"));
            Directory.CreateDirectory(Path.Combine(root, "startup"));
            File.WriteAllText(Path.Combine(root, "config", "office", "config.xml"), "<policy/>");
            File.WriteAllText(Path.Combine(root, "startup", "startup.xml"), "startup");
            // The log directory is not created here, so this write depends on Init having made
            // VpnRoot/log; without it WriteAllText throws.
            File.WriteAllText(Path.Combine(root, "log", "policy_manager_current.log"), "! 01/01/2025 10:00:00 pm Event\n");
        }

        /// <summary>
        /// Looks fields up on Diagnostics only, instance or static; pass null as o for static
        /// fields such as mInstance. A wrong name makes GetField return null, and the call then
        /// throws.
        /// </summary>
        private static T field<T>(object o, string name)
        {
            return (T)typeof(Diagnostics).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
        }

        private static void pumpUntil(Func<bool> done)
        {
            // Gives up after 6000 rounds of about 10 ms, roughly a minute, without failing; the
            // assertions that follow report the problem.
            for (int i = 0; i < 6000 && !done(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        [Fact]
        public void ScreenCollectsWithWarningsForAbsentProgramsAndSavesTheZip()
        {
            Diagnostics.ShowDiagnosticsDialog();
            // mInstance holds the single screen that ShowDiagnosticsDialog opened; the Save button
            // turning enabled is taken as the end of collection.
            Diagnostics screen = field<Diagnostics>(null, "mInstance");
            pumpUntil(() => field<Button>(screen, "mButtonSave").Enabled);
            // Opening the screen again only brings it forward; the collected data stays.
            Diagnostics.ShowDiagnosticsDialog();
            Assert.Equal("Data collection completed.", field<ToolStripStatusLabel>(screen, "mStatusLabel").Text);
            SaveFileDialog save = field<SaveFileDialog>(screen, "mDlgSave");
            save.FileName = Path.Combine(TestEnvironment.Root, "saved.zip");
            // Calls the FileOk handler directly with the dialog and fresh CancelEventArgs, so no
            // dialog appears; the FileName set just above decides where the zip is written.
            typeof(Diagnostics).GetMethod("mDlgSave_FileOk", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(screen, new object[] { save, new CancelEventArgs() });
            // The text is read before waiting, because after saving the screen closes and
            // mInstance becomes null.
            string text = field<TextBox>(screen, "mTxtInfo").Text;
            pumpUntil(() => field<Diagnostics>(null, "mInstance") == null);

            // Programs missing from the test machine must produce a warning in the text, while the
            // save still succeeds.
            Assert.Contains("Warning: Failed to start process for collection", text);
            Assert.Contains("Diagnostics file created successfully.", text);
            Assert.Null(field<Diagnostics>(null, "mInstance"));
            using (ZipArchive zip = ZipFile.OpenRead(save.FileName))
            {
                string[] names = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("config/office/config.xml", names);
                Assert.Contains("startup/startup.xml", names);
                Assert.Contains("log/policy_manager_current.log", names);
                Assert.Contains("collection.txt", names);
            }
        }
    }
}
