using System;
using System.Windows.Forms;

namespace sg_mac_selector
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Set the Physical Address if appropriate.
			if (args.Length > 0)
			{
				// Only the first argument is used and no window is shown. Exit code 1 means an
				// invalid address or a registry failure.
				string result = MacSelector.SetMac(args[0]);
				return result != null ? 1 : 0; // non-zero exit code for error.
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MacSelector());
			return 0;
		}
	}
}
