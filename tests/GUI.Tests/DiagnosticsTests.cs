using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// The diagnostics screen and the console's DIAGNOSTICS collection. The GUI joins backslash
    /// paths, which needs MONO_IOMAP=all from the start of the process, so each test runs a small
    /// driver program (compiled here with mcs) in a child mono process with it.
    /// </summary>
    [Collection("Forms")]
    public class DiagnosticsTests
    {
        private const string DRIVER = @"
using System; using System.ComponentModel; using System.IO; using System.Reflection; using System.Threading; using System.Windows.Forms;
class Driver {
    static object f(object o, string n) { return typeof(GUI.Diagnostics).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o); }
    static void Main(string[] a) {
        if (a[0] == ""console"") {
            object nc = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(GUI.NetControl));
            GUI.NcDiagnostics.Collect((GUI.NetControl)nc, a[1]);
            for (int i = 0; i < 600 && Directory.GetFiles(a[1], ""*.zip"").Length == 0; i++) Thread.Sleep(100);
            Thread.Sleep(1000);
            return;
        }
        GUI.Diagnostics.ShowDiagnosticsDialog();
        object d = f(null, ""mInstance"");
        for (int i = 0; i < 6000 && !((Button)f(d, ""mButtonSave"")).Enabled; i++) { Application.DoEvents(); Thread.Sleep(10); }
        SaveFileDialog save = (SaveFileDialog)f(d, ""mDlgSave"");
        save.FileName = Path.Combine(a[1], ""saved.zip"");
        typeof(GUI.Diagnostics).GetMethod(""mDlgSave_FileOk"", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { save, new CancelEventArgs() });
        string text = ((TextBox)f(d, ""mTxtInfo"")).Text;
        for (int i = 0; i < 500 && f(null, ""mInstance"") != null; i++) { Application.DoEvents(); Thread.Sleep(10); }
        Console.Write(text + (f(null, ""mInstance"") == null ? ""(closed)"" : """"));
    }
}";
        private static readonly string sDir = AppDomain.CurrentDomain.BaseDirectory;
        private static bool sCompiled;

        public DiagnosticsTests()
        {
            TestEnvironment.Init();
            string root = TestEnvironment.VpnRoot;
            Directory.CreateDirectory(Path.Combine(root, "config", "office"));
            Directory.CreateDirectory(Path.Combine(root, "startup"));
            File.WriteAllText(Path.Combine(root, "config", "office", "config.xml"), "<policy/>");
            File.WriteAllText(Path.Combine(root, "startup", "startup.xml"), "startup");
            File.WriteAllText(Path.Combine(root, "log", "policy_manager_current.log"), "! 01/01/2025 10:00:00 pm Event\n");
            lock (DRIVER)
            {
                if (!sCompiled)
                {
                    sCompiled = true;
                    File.WriteAllText(Path.Combine(sDir, "DiagnosticsDriver.cs"), DRIVER);
                    run("mcs", "-r:GUI.exe -r:System.Windows.Forms.dll -out:DiagnosticsDriver.exe DiagnosticsDriver.cs", false);
                }
            }
        }

        private static string run(string program, string arguments, bool ioMap)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.WorkingDirectory = sDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            if (ioMap)
            {
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
            }
            using (Process process = Process.Start(info))
            {
                System.Threading.Tasks.Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120 * 1000));
                Assert.True(process.ExitCode == 0, output + errors.Result);
                return output;
            }
        }

        private static string newFolder()
        {
            string dir = Path.Combine(TestEnvironment.Root, "out-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void assertHoldsCollection(string zipFile)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipFile))
            {
                string[] names = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("config/office/config.xml", names);
                Assert.Contains("startup/startup.xml", names);
                Assert.Contains("log/policy_manager_current.log", names);
                Assert.Contains("collection.txt", names);
            }
        }

        [Fact]
        public void ScreenCollectsWithWarningsForAbsentProgramsAndSavesTheZip()
        {
            string dir = newFolder();
            string text = run("mono", "DiagnosticsDriver.exe screen \"" + dir + "\"", true);
            Assert.Contains("ipconfig.exe", text);
            Assert.Contains("Warning: Failed to start process for collection", text);
            Assert.Contains("   - system sleep states...", text);
            Assert.Contains("Diagnostics file created successfully.", text);
            Assert.EndsWith("(closed)", text);
            assertHoldsCollection(Path.Combine(dir, "saved.zip"));
        }

        [Fact]
        public void ConsoleCollectionWritesTheZipToTheGivenFolder()
        {
            string dir = newFolder();
            run("mono", "DiagnosticsDriver.exe console \"" + dir + "\"", true);
            assertHoldsCollection(Directory.GetFiles(dir, "SgVpnDiagnostics.v*.zip").Single());
        }
    }
}
