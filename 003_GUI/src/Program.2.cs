using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace GUI
{
    static class Program
    {
	    private const int HWND_BROADCAST = 0xffff;
        private const string SERVICE_ADDRESS = "net.pipe://localhost/torvonix/GuiToGui";

        private static PropertiesDialog propDialog;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hwnd, uint msg,
                                                IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool bNetControl = false;
            bool bLogon = false;
            bool bProperties = false;
            bool bSSLTunnel = false;
            bool bDisable = false;
            bool bEnable = false;
            string SSLFile = "";

            // Each switch is recognised only when it is the sole argument (--ssltunnel needs
            // exactly one file after it); any other combination leaves every flag false.
            if (args.Length == 1 && (args[0] == "--netcontrol"))
                bNetControl = true;
            if (args.Length == 1 && (args[0] == "--logon"))
                bLogon = true;
            if (args.Length == 2 && (args[0] == "--ssltunnel"))
            {
                bSSLTunnel = true;
                SSLFile = args[1];
            }
            if (args.Length == 1 && (args[0] == "--properties"))
                bProperties = true;
            if (args.Length == 1 && (args[0] == "--disable"))
            {
                bDisable = true;
                bEnable = false;
            }
            if (args.Length == 1 && (args[0] == "--enable"))
            {
                bEnable = true;
                bDisable = false;
            }

            Mutex appMutex = null;
            bool createdNew = true;

            try
            {
                appMutex = new Mutex(false, "Global\\SgVpnGui", out createdNew);
            }
            catch (UnauthorizedAccessException e)
            {
                // Fails if the mutex already exists.
                string msg = e.Message;
                // Opening an existing global mutex created under another account can be refused;
                // that is treated as "another copy is running", so the command is forwarded
                // instead of failing.
                createdNew = false;
            }

            catch (Exception e)
            {
                writeEventLogMessage("Failed to start the GUI. " + e.Message, EventLogEntryType.Error);
                // At logon no message box is shown so that startup is not blocked by a dialog; the
                // event log entry is the only trace.
                if (!bLogon)
                    MessageBox.Show("Melteto VPN Client GUI encountered an error while starting:\n" + e.Message, "Failed to start Melteto VPN Client GUI", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!createdNew)
            {
                // The application is already running: pass the command to it.

                if (bSSLTunnel)
                {
                    handleSSLTunnel(SSLFile);
                    return;
                }
                else if (bDisable)
                {
                    GuiToGuiClient c1 = new GuiToGuiClient(SERVICE_ADDRESS);
                    c1.DisableVpn(true);
                    return;
                }
                else if (bEnable)
                {
                    GuiToGuiClient c2 = new GuiToGuiClient(SERVICE_ADDRESS);
                    c2.DisableVpn(false);
                    return;
                }
                else if (bProperties || !bLogon)
                {
                    GuiToGuiClient client = new GuiToGuiClient(SERVICE_ADDRESS);
                    client.ShowProperties();
                    return;
                }
                return;
            }

            PolicyManager.Init(bNetControl);

            try
            {
                // Make the GUI log file writable for all users
                GuiCommon.MakeFileWritableForAll(GuiDefs.LOG_PATH + "vpn_gui_current.log");
            }
            catch (Exception e)
            {
                // The GUI's own log may be the file that failed, so this failure goes to the event
                // log instead.
                writeEventLogMessage("Failed to change GUI log file permissions: " + e.GetType() + ": " + e.Message, EventLogEntryType.Warning);
            }
            try
            {
                // Make the crypto module log file writable for all users,
                // so that crypto module has the needed permissions to log.
                GuiCommon.MakeFileWritableForAll(GuiDefs.LOG_PATH + "crypto_current.log");
            }
            catch (Exception e)
            {
                GuiCommon.LogMessage("Failed to change crypto log file permissions: " + e.GetType() + ": " + e.Message);
            }

            // Start the smart-card utility program
            try
            {
                System.Diagnostics.Process cryptoProcess = System.Diagnostics.Process.Start(GuiDefs.APP_PATH + "sgcrypto.exe");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                GuiCommon.LogMessage("Failed to start crypto provider utility: " + e.Message);
            }

            StartupConfig.ReadConfig();

            if (bNetControl)
            {
                NetControl net_control_obj = new NetControl();
            }
            else
            {
                // The server must be listening before handleSSLTunnel runs, because that call
                // connects back to this same address from within this process.
                GuiToGuiServer guiToGuiServer = new GuiToGuiServer(SERVICE_ADDRESS);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Program.propDialog = new PropertiesDialog();
                if (bSSLTunnel)
                    handleSSLTunnel(SSLFile);
                // Run without a main form: the message loop keeps going until something calls
                // Application.Exit, and only then does PolicyManager.Finish run.
                Application.Run();
            }

            PolicyManager.Finish();

            // The mutex is only referenced before this point; without KeepAlive the collector
            // could reclaim it while Application.Run is still executing, releasing the name and
            // letting a second copy start.
            GC.KeepAlive(appMutex); // Prevent the Mutex object from getting recycled.

        }
        private static void writeEventLogMessage(string message, EventLogEntryType type)
        {
            try {
                EventLog EvLog = new EventLog("Application", ".", "Melteto VPN Client");
                EvLog.WriteEntry(message, type, 1000);
            } catch {}
        }
        private static void sendIconRefreshMessage()
        {
            SendMessage((IntPtr)HWND_BROADCAST, (uint)GuiCommon.GetSystemTrayIconRefreshMessage(), IntPtr.Zero, IntPtr.Zero);
        }

        private static void handleSSLTunnel(string SSLFile)
        {

            PortalConfig portal = PortalConfig.Instance;

            // PortalConfig is a shared instance, so it is reset first to keep values from an
            // earlier launcher file out of this one.
            portal.Reset();

            // Validate runs only after a successful Parse; either failing shows the error box and
            // nothing is sent.
            if (portal.Parse(SSLFile) && portal.Validate())
            {
                GuiToGuiClient client = new GuiToGuiClient(SERVICE_ADDRESS);
                client.Connect(portal);
            }
            else
            {
                MessageBox.Show("Melteto VPN Client GUI failed to parse portal launcher.",
                                "Failed to launch Melteto VPN Client connection",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static PropertiesDialog getPropertiesDialog()
        {
            return propDialog;
        }


    }
}
