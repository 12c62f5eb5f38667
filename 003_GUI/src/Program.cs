using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;


namespace GUI {
    static class Program
    {
        private const int HWND_BROADCAST = 0xffff;
        // Mono's WCF cannot open a named-pipe client, so there the service is on a loopback TCP port
        // (Mono binds a "localhost" address to every interface, 127.0.0.1 to loopback only).
        private static readonly string SERVICE_ADDRESS = Type.GetType("Mono.Runtime") != null
            ? "net.tcp://127.0.0.1:13003/torvonix/GuiToGui" : "net.pipe://localhost/torvonix/GuiToGui";

        static PropertiesDialog propDialog = null;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hwnd, uint msg,
            IntPtr wParam, IntPtr lParam);

        [STAThread]
        static void Main(string[] args)
        {            
			bool netControlStart = false;
			bool logon = false;
			bool properties = false;
			bool sslTunnel = false;
			bool urlTunnel = false;
			bool disable = false;
			bool enable = false;
			string sslFile = "";
			string urlString = "";

			// Each option is recognised only with its exact argument count; anything else leaves
			// every flag false and starts a normal GUI.
			if(args.Length == 1 && args[0] == "--netcontrol")
			    netControlStart = true;

			if(args.Length == 1 && args[0] == "--logon" )
			    logon = true;

			if(args.Length == 2 && args[0] == "--ssltunnel")
			{
			    sslTunnel = true;
			    sslFile = args[1];
			}

			if(args.Length == 2 && args[0] == "--urltunnel")
			{
			    urlTunnel = true;
			    urlString = args[1];
			}

			if(args.Length == 1 && args[0] == "--properties")
			    properties = true;

			if( args.Length == 1 && args[0] == "--disable" )
			{
				disable = true;
				enable = false;
			}
			if( args.Length == 1 && args[0] == "--enable" )
			{
				enable = true;
				disable = false;
			}
			
			//use mutex to limit GUI instances to one
			Mutex hVpnGuiMutex = null;
			bool fGuiCreated = true;
			try
			{
				// The Global prefix makes the mutex visible across all sessions; fGuiCreated comes
				// back false when another instance already owns it.
				hVpnGuiMutex = new Mutex(false, "Global\\SgVpnGui", out fGuiCreated);
			}
			catch (UnauthorizedAccessException) //Test code may open mutex without sufficient access rights
			{
				// Lack of access is treated as proof that another GUI instance exists.
				fGuiCreated = false; //VPN GUI is running?
			}
			catch(Exception e) /* Unexpected exception */
			{
				writeEventLogMessage("Failed to start the GUI. " + e.Message, EventLogEntryType.Error);
				// A logon start suppresses the dialog and leaves only the event log entry.
				if (!logon)
				{
					MessageBox.Show("Melteto VPN Client GUI encountered an error while starting:\n" + e.Message,
					                "Failed to start Melteto VPN Client GUI", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				return;
			}
			
			// Under Mono the named mutex is not seen by another process: a GUI serving the
			// GUI-to-GUI address is the running one.
			if (fGuiCreated && GuiToGuiClient.ServiceRuns(SERVICE_ADDRESS))
			{
				fGuiCreated = false;
			}

			// A second instance forwards its request to the running GUI's service and exits. Started with
			// --logon and nothing else, it exits silently.
			if (!fGuiCreated)
			{
			    //GUI is already running, check command line parameters and send them to running GUI
				PolicyManager.OpenLogFile();
				if(sslTunnel)
				{
					// open portal proxy
					handleSSLTunnel(sslFile);
					return;
				}
				else if(urlTunnel)
				{
					// handle URL string
					handleURLTunnel(urlString);
					return;
				}
			    else if (disable)
			    {
			    	new GuiToGuiClient(SERVICE_ADDRESS).DisableVpn(true);
			    	return;
			    }
			    else if (enable)
			    {
			    	new GuiToGuiClient(SERVICE_ADDRESS).DisableVpn(false);
			    	return;
			    }
			    else if (properties || !logon)
			    {
		    		new GuiToGuiClient(SERVICE_ADDRESS).ShowProperties();
			    	return;
			    }
			    return;
			}
			
            PolicyManager.Init(netControlStart);
            
            try {
				// Permission failures are only logged, and startup continues.
				GuiCommon.MakeFileWritableForAll(GuiDefs.LOG_PATH + "vpn_gui_current.log");
			} catch (Exception exc) {
				writeEventLogMessage("Failed to change GUI log file permissions: " + exc.GetType() + ": " + exc.Message, EventLogEntryType.Warning);
			}

			try {
				GuiCommon.MakeFileWritableForAll(GuiDefs.LOG_PATH + "crypto_current.log");
			}
			catch(Exception exc) {
				GuiCommon.LogMessage("Failed to change crypto log file permissions: " + exc.GetType() + ": " + exc.Message);
			}
            
			try {
				Process.Start(GuiDefs.APP_PATH + "sgcrypto.exe");
			} catch(System.ComponentModel.Win32Exception e) {
				GuiCommon.LogMessage("Failed to start crypto provider utility: " + e.Message);
			}

			StartupConfig.ReadConfig();
			            
		    if(netControlStart) {
		        new NetControl();
            }
            else {

                // The server must be listening before the tunnel handlers run, because they
                // connect through a client to this same address.
                GuiToGuiServer ggSrv = new GuiToGuiServer(SERVICE_ADDRESS);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                propDialog = new PropertiesDialog();

                if(sslTunnel) {
                    // open portal proxy
                    handleSSLTunnel(sslFile);
                }
                else if(urlTunnel) {
                    // handle URL string
                    handleURLTunnel(urlString);
                }

                // Runs the message loop with no main form, so it returns only when
                // Application.Exit is called.
                Application.Run();
            }

            PolicyManager.Finish();
			// Holds the mutex reachable until Main ends, so it cannot be collected and released
			// while the GUI runs, which would let a second instance start as the primary.
			GC.KeepAlive(hVpnGuiMutex);
        }

        private static void writeEventLogMessage(string message, EventLogEntryType type) {
            try {
                EventLog myLog = new EventLog("Application", ".", "Melteto VPN Client");
                myLog.WriteEntry(message, type, 1000);
            } catch { //Accessing eventlog may cause exception
            }
        }

        private static void sendIconRefreshMessage(){        
            SendMessage((IntPtr)HWND_BROADCAST, 
                (uint)GuiCommon.GetSystemTrayIconRefreshMessage(),
                IntPtr.Zero, IntPtr.Zero);
        }

        private static void handleSSLTunnel(String SSLFile)
        {
    		PortalConfig PC = PortalConfig.Instance;
    		// Clears the shared instance so values from an earlier launch do not carry into this
    		// parse.
    		PC.Reset();
    		if(PC.Parse(SSLFile) && PC.Validate())
    		{
    			GuiToGuiClient GGC = new GuiToGuiClient(SERVICE_ADDRESS);
				GGC.Connect(PC);
    		}
    		else
    		{
    			MessageBox.Show("Melteto VPN Client GUI failed to parse portal launcher.", "Failed to launch Melteto VPN Client connection",
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
    		}
        }

        private static void handleURLTunnel(String URLString)
        {
    		PortalConfig PC = PortalConfig.Instance;
    		PC.Reset();
    		if(PC.ParseUrl(URLString) && PC.Validate())
    		{
    			GuiToGuiClient GGC = new GuiToGuiClient(SERVICE_ADDRESS);
				GGC.Connect(PC);
    		}
    		else
    		{
    			MessageBox.Show("Melteto VPN Client GUI failed to parse portal launcher URL.", "Failed to launch Melteto VPN Client connection",
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
    		}
        }

	   /**
		 * Function returns the Properties dialog object
		 */
		public static PropertiesDialog getPropertiesDialog()
		{
			// Stays null in netcontrol mode and before Main creates the dialog.
			return propDialog;
		}
    }
}
