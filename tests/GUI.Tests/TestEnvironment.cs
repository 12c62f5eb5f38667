using System;
using System.IO;

namespace GUI.Tests
{
    /// <summary>
    /// Points the GUI's Windows folders (ProgramData, TEMP) and Mono's registry at a fresh folder
    /// of this test run. Call Init before the first use of GuiDefs.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object mLock = new object();
        public static string Root { get; private set; }

        public static string VpnRoot
        {
            get { return Path.Combine(Root, "ProgramData", "Melteto", "VPN Client"); }
        }

        public static void Init()
        {
            lock (mLock)
            {
                if (Root != null)
                {
                    return;
                }
                Root = Path.Combine(Path.GetTempPath(), "gui-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(Root, "temp"));
                Directory.CreateDirectory(Path.Combine(VpnRoot, "log"));
                Directory.CreateDirectory(Path.Combine(Root, "registry", "LocalMachine"));
                Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
                Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            }
        }
    }
}
