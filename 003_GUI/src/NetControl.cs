/*
 * Runs a text command console for the VPN client over three loopback TCP ports: a console channel
 * for commands, a notification channel for interactive questions such as credentials, and a
 * one-shot statistics channel. The constructor does not return until the loop in commandPrompt
 * ends. Each pass of that loop serves the sockets, sleeps, then polls PolicyManager for queued
 * notifications, current status and pending prompts. Console lines go through processClientInput,
 * which either runs a command or advances the certificate request dialog tracked in mClientState.
 * Notification lines go through processNotifInput, which answers whichever question mNotifState
 * says is open. Gateway data is rebuilt from configuration folders on disk by
 * updateConfigurationList, while the active configuration, end-point and VPN state are taken from
 * PolicyManager status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Timers;

namespace GUI
{
	/// <summary>
	/// Disposal releases only the certificate request, key tool and timer that the class may own;
	/// see Dispose.
	/// </summary>
	public class NetControl : IDisposable
	{
		#region NetControl : Definitions and constants
		/// <summary>
		/// Milliseconds slept at the end of each loop pass; it sets the rate at which sockets are
		/// checked and PolicyManager is polled.
		/// </summary>
		private const int    POLL_PM_STATUS_TIMEOUT	= 500;
		/// <summary>
		/// Number of polls in a row with an unchanged status sequence number that are tolerated
		/// before the PolicyManager link is reported lost; see updatePmStatus.
		/// </summary>
		private const int	 PM_STATUS_ERROR_LIMIT		= 10;
		/// <summary>
		/// Display name for the empty configuration ID "". Commands compare against it, and
		/// changeConfiguration maps it back to "". It contains a space, so a client has to type it
		/// in quotes.
		/// </summary>
		private const string TEXT_NO_VPN				= "No VPN";

		/// <summary>
		/// Per-configuration data keyed by folder name in mConfProperties. updateConfigurationList
		/// creates a blank entry, and updateConfigurationProperties fills it from the parsed
		/// configuration; EndPoints stays null until that parse succeeds.
		/// </summary>
		public class ConfProperties
		{
			public ConfProperties()
			{
				EndPoints = null;
				XAuthAvailable = false;
				TcpEncapsAvailable = false;
				GatewayName = "";
			}
			/// <summary>
			/// Copy of EndPoints.Count taken when the properties are filled.
			/// </summary>
			public int EndPointCount;
			public Collection<EndPoint> EndPoints;
			public bool XAuthAvailable;
			public bool TcpEncapsAvailable;
			public string GatewayName;
		}

		/// <summary>
		/// Where the console channel is: at the command prompt, or at one step of the certificate
		/// request dialog. The values after CommandPrompt are visited in declared order, one per
		/// input line, and the last step returns to CommandPrompt.
		/// </summary>
		private enum ClientState : int
		{
			CommandPrompt			= 0,
			CertSubjectNamePrompt	,
			CertAltSubjectTypePrompt,
			CertAltSubjectValuePrompt,
			CertPrivateKeyLengthPrompt,
			CertPrivateKeyTypePrompt,
			CertPassphrasePrompt
		};

		/// <summary>
		/// Which question, if any, the notification channel is waiting on; the next notification
		/// line is taken as the answer to it.
		/// </summary>
		private enum NotifState : int
		{
			NoPrompt				= 0,
			UserNamePrompt			,
			PasswordPrompt			,
			PassphrasePrompt		,
			GwFpConfirmPrompt		,
			BackupGwPrompt			,
			DpdPrompt
		};
		#endregion

		#region NetControl : MemberVariables
		/// <summary>
		/// Consecutive polls without a new status sequence number. It stops at
		/// PM_STATUS_ERROR_LIMIT + 1, so the loss message is written only once.
		/// </summary>
		private int					mNoStatusFromPmCounter = 0;
		private bool				mPmConnectionOk = false;
		/// <summary>
		/// Set from the locked flag in PolicyManager status. When true, the constructor leaves the
		/// configuration as it is on exit.
		/// </summary>
		private bool				mAutomatedVpn = false;
		private GuiDefs.VpnConnectionStatus	mVpnStatus = GuiDefs.VpnConnectionStatus.NO_VPN;
		/// <summary>
		/// Active configuration ID as last reported by PolicyManager; "" means No VPN.
		/// </summary>
		private string				mConfiguration = "";
		/// <summary>
		/// End-point of the active gateway. It is replaced from status updates, from the saved
		/// selection in StartupConfig, and by the connect and switch commands.
		/// </summary>
		private EndPoint			mGateway = new EndPoint();
		private int                 mGatewayIndex = 0;
		/// <summary>
		/// Set when a new-site notification arrives while no configuration is active. The next
		/// configuration change seen in updatePmStatus runs newConfigAdded and clears it.
		/// </summary>
		private bool				mNewSitePending = false;
        private bool                mNegInProgress = false;
		/// <summary>
		/// Known configuration IDs in discovery order. After updateConfigurationList the list
		/// always ends with "" for No VPN.
		/// </summary>
		private Collection<string>	mConfigurations	= new Collection<string>();
		private IDictionary<String, ConfProperties>	mConfProperties
			= new Dictionary<String, ConfProperties>();
		/// <summary>
		/// Pre-configured gateway information whose end-points match none of the configured
		/// gateways. Only these entries can be named in ADD.
		/// </summary>
		private Collection<GatewayInfo>	mGwInfos = new Collection<GatewayInfo>();
        /// <summary>
        /// Last status sequence number seen. A poll counts as fresh status only when PolicyManager
        /// returns a different number.
        /// </summary>
        private long                    mLastStatusSeqNo = 0;
        /// <summary>
        /// Ensures startup settings are sent to PolicyManager only on the first successful status,
        /// not again after the link is lost and regained.
        /// </summary>
        private bool                    mStartupSentToPm = false;
		/// <summary>
		/// True from a configuration change request until PolicyManager reports the new
		/// configuration or a load failure. While true, it blocks CONNECT and the fallback to No
		/// VPN.
		/// </summary>
		private bool                    mConfLoadPending = false;
		/// <summary>
		/// Console, statistics and notification ports, all bound to mListenAddress, which is the
		/// loopback address.
		/// </summary>
		private const int               mListenPort		 = 13000;
		private const int				mStatListenPort	 = 13001;
		private const int				mNotifListenPort = 13002;
		/// <summary>
		/// Bytes taken per socket read; longer input is read on later loop passes.
		/// </summary>
		private int						mBufferSize		 = 256;
		/// <summary>
		/// Line ends used to split received text. Empty pieces are dropped, so blank lines never
		/// reach the input handlers.
		/// </summary>
		private readonly char[]			mInputSplitters	 = { '\n', '\r' };
		private IPAddress				mListenAddress	 = IPAddress.Parse("127.0.0.1");
		/// <summary>
		/// Only one console client is served at a time; a new connection is accepted only while
		/// this is null.
		/// </summary>
		private TcpClient				mClient = null;
		/// <summary>
		/// A newer notification connection replaces this one, and it is also closed whenever the
		/// console closes.
		/// </summary>
		private TcpClient				mNotif = null;
		private ClientState				mClientState = ClientState.CommandPrompt;
		private NotifState				mNotifState	= NotifState.NoPrompt;
		private string					mUserName = null;
		/// <summary>
		/// Holds the answers collected by the certificate request dialog; a new one is created by
		/// createCertRequest.
		/// </summary>
		private CertRequest				mCertRequest = null;
		private KeyTool					mKeytool = null;
		/// <summary>
		/// Shared by the certificate request and passphrase change jobs. It is non-null while
		/// either job runs, which blocks starting another.
		/// </summary>
		private System.Timers.Timer		mProgressTimer = null;
		/// <summary>
		/// Milliseconds between checks of a running external job.
		/// </summary>
		private const int				mProgressInterval = 250;
		/// <summary>
		/// End-point count of the active configuration. It is 0 for No VPN, or when the current
		/// end-point is not in the list. It gates CONNECT and the switch option.
		/// </summary>
		private int						mGatewayCount = 0;
		/// <summary>
		/// IDs of authentication requests already prompted for; seeing the same ID again means the
		/// previous answer was refused.
		/// </summary>
		private Collection<long>		mAuthIDs = new Collection<long>();
		/// <summary>
		/// Ends the loop in commandPrompt. It is set by QUIT GUI, or when PolicyManager asks the
		/// GUI to close.
		/// </summary>
		private bool					mExitGui = false;
		#endregion

		#region NetControl : Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public NetControl()
		{
			// Loads configurations first, so later status handling can resolve gateway names.
			// commandPrompt then blocks until its loop ends, so the lines after it run only at
			// shutdown.
			updateConfigurationList();
			commandPrompt();

			GuiCommon.LogMessage("Exiting NetControl and GUI");

			// On exit, unless PolicyManager reported a locked setup, the configuration is changed
			// to "", which is No VPN.
			if(mPmConnectionOk && !mAutomatedVpn)
			{
				GuiCommon.LogMessage("Disabling VPN");

				PolicyManager.ChangeConfig("", false);
			}
		}
		#endregion

		#region NetControl : PublicMethods
		/// <summary>
		/// Writes a line to the console client with no prefix.
		/// </summary>
		public void WriteToClient(string message)
		{
			WriteToClient(message, GuiDefs.NotificationType.SG_NOTIF_L_NONE);
		}

		/// <summary>
		/// Picks a prefix from the notification type, logs the full line, then sends it. Any other
		/// type, such as SG_NOTIF_L_NONE, gets no prefix.
		/// </summary>
		public void WriteToClient(string message, GuiDefs.NotificationType type)
		{
			string prefix;
			switch(type)
			{
			case GuiDefs.NotificationType.SG_NOTIF_L_ERROR:
				prefix = "Error: ";
				break;
			case GuiDefs.NotificationType.SG_NOTIF_L_INFO:
				prefix = "Info: ";
				break;
			case GuiDefs.NotificationType.SG_NOTIF_L_WARNING:
				prefix = "Warning: ";
				break;
			default:
				prefix = "";
				break;
			}
			GuiCommon.LogMessage("CLIENT-OUT: '" + prefix + message + "'");
			writeToSocket(mClient, message, prefix);
		}

		/// <summary>
		/// Logs and sends a line on the notification channel, with no prefix beyond the marker that
		/// writeToSocket adds.
		/// </summary>
		public void WriteNotification(string message)
		{
			GuiCommon.LogMessage("NOTIF-OUT: '" + message + "'");
			writeToSocket(mNotif, message, "");
		}

		#endregion

		#region NetControl : PrivateMethods
		/// <summary>
		/// Writes a line to the console (tool)
		/// </summary>
		/// <param name="message">Message to write</param>
		private void writeLocal(string message)
		{
			// Every local line is also logged, then printed on the process console.
			GuiCommon.LogMessage("LOCAL-OUT: " + message);
			Console.WriteLine(message);
		}

		/// <summary>
		/// Writes message to given socket if it is non-null.
		/// </summary>
		/// <param name="socket">socket to write</param>
		/// <param name="message">message to write</param>
		/// <param name="prefix">prefix for message</param>
		private void writeToSocket(TcpClient socket, string message, string prefix)
		{
			// Every outgoing line gets a "* " marker and a newline; for example, "Bye!" with no
			// prefix is sent as "* Bye!\n". ASCII encoding turns characters outside ASCII into
			// '?'.
			message = "* " + prefix + message + "\n";
			Byte[] sendBytes = Encoding.ASCII.GetBytes(message);
			try
			{
				// A missing or closed socket silently drops the line, so callers can write whether
				// or not a client is attached.
				if(socket != null && socket.Connected)
				{
					socket.GetStream().Write(sendBytes, 0, sendBytes.Length);
					socket.GetStream().Flush();
				}
			}
			catch(Exception exception)
			{
				// Write errors are logged and swallowed; the connection itself is left for the
				// read loop to close.
				writeLocal("Failed to write to socket: " + exception.Message);
				GuiCommon.LogMessage(exception);
			}
		}

		/// <summary>
		/// Initializes NetControl socket listener and Console Prompt
		/// </summary>
		private void commandPrompt()
		{
			// Declared outside the try block so that the finally block can stop all three
			// listeners.
			TcpListener listener = null;
			TcpListener statistics = null;
			TcpListener notifications = null;

			try
			{
				// All three listeners bind to the loopback address only.
				listener = new TcpListener(mListenAddress, mListenPort);
				statistics = new TcpListener(mListenAddress, mStatListenPort);
				notifications = new TcpListener(mListenAddress, mNotifListenPort);

				listener.Start();
				statistics.Start();
				notifications.Start();

				// A single buffer is reused for both console and notification reads.
				Byte[] receiveBytes = new Byte[mBufferSize];

				writeLocal("\nMelteto VPN Client NetControl Tool");
				writeLocal("==========================================");
				writeLocal("Console listening on port " + mListenPort + ".");
				writeLocal("Statistics listening on port " + mStatListenPort + ".");
				writeLocal("Notifications listening on port " + mNotifListenPort + ".\n");

				// Each pass accepts or serves the console, replaces or serves the notification
				// connection, answers one statistics request, sleeps, then polls PolicyManager.
				// mExitGui is checked only here, so QUIT GUI takes effect after the rest of the
				// current pass.
				while(!mExitGui)
				{
					try
					{
						// A second console connection stays queued in the listener until the
						// current one is closed.
						if(listener.Pending() && mClient == null) // Listen at port mListenPort
						{
							mClient = listener.AcceptTcpClient();
							writeLocal("New console connection from "
								+ IPAddress.Parse(((IPEndPoint)mClient.Client.RemoteEndPoint)
								.Address.ToString()) + ":"
								+ ((IPEndPoint)mClient.Client.RemoteEndPoint).Port + ".");

							WriteToClient("==========================================");
							WriteToClient("Melteto VPN Client NetControl Tool");
							WriteToClient("==========================================");
							WriteToClient("Welcome!");
						}

						if(mClient != null)
						{
							bool inputOk = true;
							// Poll reports the socket as readable both when data is waiting and
							// when the peer has closed; DataAvailable tells the two cases apart.
							if(mClient.Client.Poll(1000, SelectMode.SelectRead))
							{
								if(mClient.GetStream().DataAvailable)
								{
									int count;
									// The lines from one read are handled in order. The first line
									// that returns false, which is QUIT, stops the rest of the
									// batch.
									if((count = mClient.GetStream().Read(receiveBytes, 0, receiveBytes.Length)) != 0)
									{
										string[] inputTexts = Encoding.ASCII.GetString(receiveBytes,
											0, count).Split(mInputSplitters,
											StringSplitOptions.RemoveEmptyEntries);
										foreach(string inputText in inputTexts)
										{
											// Masking uses the state from before the line is
											// processed, so a passphrase typed at the passphrase
											// step is never written to the log.
											GuiCommon.LogMessage("CLIENT-IN: '" + maskSecretClientInput(inputText) + "'");
											// filterInput turns a line that is exactly two double
											// quotes into an empty string. This is the only way to
											// send an empty value, because blank lines are
											// dropped.
											inputOk = processClientInput(filterInput(inputText));
											if(!inputOk)
											{
												break;
											}
										}
									}
								}
								else // Disconnected
								{
									inputOk = false;
								}
							}
							// Both QUIT and a remote close end up here, which also closes the
							// notification connection.
							if(!inputOk)
							{
								closeClientSocket();
							}
						}

						// A new notification connection replaces any earlier one, which is closed
						// first.
						if(notifications.Pending())
						{
							closeNotifSocket();
							mNotif = notifications.AcceptTcpClient();
							writeLocal("New notification connection from "
								+ IPAddress.Parse(((IPEndPoint)mNotif.Client.RemoteEndPoint)
								.Address.ToString()) + ":"
								+ ((IPEndPoint)mNotif.Client.RemoteEndPoint).Port + ".");

							WriteNotification("================================================");
							WriteNotification("Melteto VPN Client Notifications Channel");
							WriteNotification("================================================");
						}
						if(mNotif != null
							&& mNotif.Client.Poll(1000, SelectMode.SelectRead))
						{
							// Uses the same readable-versus-closed test as the console. A closed
							// notification peer is dropped without touching the console.
							if(mNotif.GetStream().DataAvailable)
							{
								int count;
								if((count = mNotif.GetStream().Read(receiveBytes, 0, receiveBytes.Length)) != 0)
								{
									string[] inputTexts = Encoding.ASCII.GetString(receiveBytes,
										0, count).Split(mInputSplitters, StringSplitOptions.RemoveEmptyEntries);
									foreach(string inputText in inputTexts)
									{
										// Answers on this channel are masked when a password or
										// passphrase prompt is open at the moment the line
										// arrives.
										GuiCommon.LogMessage("NOTIF-IN: '"
											+ ((mNotifState == NotifState.PasswordPrompt || mNotifState == NotifState.PassphrasePrompt) ? "***" : inputText)
											+ "'");
										processNotifInput(filterInput(inputText));
									}
								}
							}
							else // Disconnected
							{
								closeNotifSocket();
							}
						}

						// Statistics connections are one-shot: the full report is written, then
						// the socket is shut down and closed within the same pass.
						if(statistics.Pending())
						{
							TcpClient statsClient = statistics.AcceptTcpClient();
							try
							{
								writeLocal("New statistics connection from "
									+ IPAddress.Parse(((IPEndPoint)statsClient.Client.RemoteEndPoint)
									.Address.ToString()) + ":"
									+ ((IPEndPoint)statsClient.Client.RemoteEndPoint).Port + ".");

								NcVpnStatistics.DisplayStatistics(statsClient.GetStream());
								statsClient.Client.Shutdown(SocketShutdown.Both);
							}
							finally
							{
								statsClient.Close();
							}
						}
					}
					catch
					{
						// With no console client there is no session to close.
						if(mClient != null)
						{
							// Any exception while serving the sockets or running a command ends
							// the console session here, and the loop keeps running.
							closeClientSocket();
						}
					}

					// The sleep paces both the socket polling above and the PolicyManager calls
					// below.
					Thread.Sleep(POLL_PM_STATUS_TIMEOUT);

					// Primarily to notify status correctly in situations where there is no client
					// connection
					handleNotificationsAndConnectionUpdates();

					// Refreshes mConfiguration, mGateway, mVpnStatus and the gateway count, which
					// later commands and prompts rely on.
					updatePmStatus();

					// Starts at most one new question on the notification channel per pass.
					handlePromptNotifications();

					// Lets PolicyManager end the GUI; the loop exits at its next check.
					if(PolicyManager.CloseGui())
					{
						mExitGui = true;
					}
				}
			}
			catch(SocketException e)
			{
				// Failures outside the per-pass try block, such as listener start-up or
				// PolicyManager polling, end the loop.
				writeLocal("SocketException: " + e + ".");
			}
			catch(Exception e)
			{
				GuiCommon.LogMessage(e);
			}
			finally
			{
				// Stops all three listeners, however the loop ended.
				listener.Stop();
				statistics.Stop();
				notifications.Stop();
			}
		}

		/// <summary>
		/// Hides passphrases in client input before it is logged.
		/// </summary>
		/// <param name="inputText">input sent by client</param>
		private string maskSecretClientInput(string inputText)
		{
			// At the last certificate dialog step, the whole line is the passphrase.
			if(mClientState == ClientState.CertPassphrasePrompt)
			{
				return "***";
			}
			// At the command prompt, only PASS or P lines carry secrets. For example, "pass a.crt
			// old new" is logged as "PASS ***". All other lines are logged unchanged.
			string command = inputText.Trim().Split(' ')[0].ToUpper();
			if(mClientState == ClientState.CommandPrompt && (command == "PASS" || command == "P"))
			{
				return command + " ***";
			}
			return inputText;
		}

		/// <summary>
		/// Close client socket. Sends shutdown to socket and sets reference to null.
		/// </summary>
		private void closeClientSocket()
		{
			// Expects mClient to be non-null; both callers reach this only while a console client
			// exists.
			mClient.Client.Shutdown(SocketShutdown.Both);
			mClient.Close();
			mClient = null;
			closeNotifSocket(); // need to close notif socket too, so it can be reinit in next loop
			writeLocal("Console connection closed by remote host.");
		}

		/// <summary>
		/// Close notification socket. Sends shutdown to socket and sets reference to null.
		/// </summary>
		private void closeNotifSocket()
		{
			// Does nothing when there is no notification connection, so callers can call it
			// unconditionally.
			if(mNotif != null)
			{
				mNotif.Client.Shutdown(SocketShutdown.Both);
				mNotif.Close();
				mNotif = null;
				writeLocal("Notification connection closed by remote host.");
			}
		}

		/// <summary>
		/// Main method for processing client requests
		/// </summary>
		/// <param name="inputText">input sent by client</param>
		private bool processClientInput(string inputText)
		{
			// Returns false only for QUIT, which tells the loop to close the console.
			bool ok = true;
			// Splitting with null separators splits on any whitespace. Consecutive blanks give
			// empty strings, which are skipped outside quotes and kept inside them.
			string[] everySubstr = inputText.Split((char[])null);
			Collection<string> tokens = new Collection<string>();

			// Index of the word that opened a quoted token, or -1 when not inside quotes.
			int quotesIdx = -1;
			for(int i = 0; i < everySubstr.Length; i++)
			{
				if(quotesIdx == -1)
				{
					// A word starting with a quote opens a quoted token and loses that quote here.
					// The same word can also close the token below: the word consisting of two
					// double quotes becomes an empty token, which commands read as "use XAuth" or
					// an empty passphrase.
					if(everySubstr[i].StartsWith("\""))
					{
						quotesIdx = i;
						everySubstr[i] = everySubstr[i].Substring(1);
					}
					else if(everySubstr[i].Length > 0)
					{
						tokens.Add(everySubstr[i]);
					}
				}
				// On a closing quote, the words from the opening one to this one are rejoined with
				// a space between each. For example, CERT "my cert.crt" gw1 gives the tokens CERT,
				// my cert.crt and gw1. If no closing quote comes, the words from the opening quote
				// on are dropped.
				if(quotesIdx >= 0 && everySubstr[i].EndsWith("\""))
				{
					everySubstr[i] = everySubstr[i].Substring(0, everySubstr[i].Length-1);
					string quoted = everySubstr[quotesIdx];
					for(int j = quotesIdx+1; j <= i; j++)
					{
						quoted += " " + everySubstr[j];
					}
					tokens.Add(quoted);
					quotesIdx = -1;
				}
			}

			// Blank command lines are ignored. During the certificate dialog, however, the raw
			// line is used as the answer, so an empty value still advances it.
			if(tokens.Count == 0 && mClientState == ClientState.CommandPrompt)
			{
				// No input; just ignore
				return true;
			}

			switch(mClientState)
			{
				case ClientState.CommandPrompt:
					// Only the command word is upper-cased, which makes commands case-insensitive
					// while arguments keep their case.
					tokens[0] = tokens[0].ToUpper();
					switch(tokens[0])
					{
						case "ADD":
						case "A":
							// Usage: ADD <ip address> <cert> <tcp port> <gw auth> [<gw info name>]
							if(tokens.Count < 5)
							{
								WriteToClient("Usage: ADD <ip address> <cert> <tcp port> <gw auth> [<gw info name>]. Use");
								WriteToClient("       cert value \"\" to use XAuth. Use tcp port value 0 to not use TCP");
								WriteToClient("       tunneling. Gw auth value can be RSA, DSS or ECDSA; it is");
								WriteToClient("       ignored if certificate authentication is used.");
							}
							else
							{
								// Tokens are passed on as strings; addConfiguration checks the
								// port and the authentication method.
								string gwAddress = tokens[1];
								string certFile = tokens[2];
								string tcpPort = tokens[3];
								string gwAuth = tokens[4];
								string gwInfoName = null;
								string log = "Adding new gateway to end-point " + gwAddress;
								if(tokens.Count > 5)
								{
									gwInfoName = tokens[5];
									log += " using gw info " + gwInfoName;
								}
								WriteToClient(log + ".");
								addConfiguration(gwAddress, certFile, tcpPort, gwAuth, gwInfoName);
							}

							break;
						case "CERT":
						case "E":
							// Usage: CERT <cert file> <gw name>
							if(tokens.Count < 3)
							{
								WriteToClient("Usage: CERT <cert file> <gw name>. Use cert value \"\" to use XAuth.");
							}
							else
							{
								string certFile = tokens[1];
								string configIdOrGwName = tokens[2];
								setCertFile(configIdOrGwName, certFile);
							}

							break;
						case "CHANGE":
						case "C":
							// Usage: CHANGE <gw name>
							if(tokens.Count < 2)
							{
								WriteToClient("Usage: CHANGE <gw name>");
							}
							else
							{
								string configIdOrGwName = tokens[1];
								updateConfigurationList();
								changeConfiguration(configIdOrGwName, true);
							}

							break;
						case "CONNECT":
						case "O":
							// With no arguments, the current end-point is used. One argument
							// replaces the address, and a second replaces the port; connectVPN
							// checks the result against the active gateway's end-points.
							if(mGatewayCount == 0)
							{
								WriteToClient("Error: The gateway has no end-point to connect to.");
							}
							else
							{
								string address = mGateway.getAddress();
								Int32 port = mGateway.getSslPort();
								if(tokens.Count > 1)
								{
									address = tokens[1];
									if(tokens.Count > 2)
									{
										port = Convert.ToInt32(tokens[2]);
									}
								}
								connectVPN(address, port);
							}
							break;
						case "DIAGNOSTICS":
						case "N":
							// Without a path, null is passed on to NcDiagnostics.Collect.
							string outputPath = null;
							if(tokens.Count >= 2)
							{
								outputPath = tokens[1];
							}
							collectDiagnostics(outputPath);
							break;
						case "DISCONNECT":
						case "D":
							disconnectVPN();
							break;
						case "GW":
						case "G":
							// Usage: GW <gw name> <setting> <value>
							if(tokens.Count < 4)
							{
								WriteToClient("Usage: GW <gw name> <setting> <value>. Setting can be:");
								WriteToClient("       - TCP (value 0 or 1): Enables/disables TCP tunneling");
							}
							else
							{
								string configIdOrGwName = tokens[1];
								string setting = tokens[2];
								string value = tokens[3];
								setGwSetting(configIdOrGwName, setting, value);
							}
							break;
						case "HELP":
						case "H":
							displayHelp();
							break;
						case "ID":
						case "I":
							// Usage: ID <cert file> [<id type>]
							if(tokens.Count < 2)
							{
								WriteToClient("Usage: (I)D <cert file> [<id type>]. If id type is not given, the current");
								WriteToClient("       selected ID type will be displayed. Else it will be set. id type must");
								WriteToClient("       be either " + GuiDefs.CertificateIDType.EMAIL + ", " + GuiDefs.CertificateIDType.IP + ", "
									+ GuiDefs.CertificateIDType.FQDN + " or " + GuiDefs.CertificateIDType.DN);
							}
							else
							{
								string certFile = tokens[1];
								string certIdType = null;
								if(tokens.Count >= 3)
								{
									certIdType = tokens[2];
								}
								setCertIdType(certFile, certIdType);
							}

							break;
						case "LIST":
						case "L":
							listConfigurations();
							break;
						case "PASS":
						case "P":
							// Usage: PASS <cert file> <old> <new>
							if(tokens.Count < 4)
							{
								WriteToClient("Usage: PASS <cert file> <old> <new>. Use value \"\" for either phrase to");
								WriteToClient("       indicate empty passphrase");
							}
							else
							{
								string certFile = tokens[1];
								string oldPass = tokens[2];
								string newPass = tokens[3];
								changePassphrase(certFile, oldPass, newPass);
							}

							break;
						case "QUIT":
						case "Q":
							// Only "GUI" or "gui" as the second word also closes the process; any
							// other word just closes the console.
							mExitGui = (tokens.Count >= 2) && (tokens[1] == "GUI" || tokens[1] == "gui");
							// Returning false makes the loop close the console after the goodbye
							// line.
							ok = false;
							exitPrompt();
							break;
						case "REMOVE":
						case "M":
							// Usage: REMOVE <gw name>
							if(tokens.Count < 2)
							{
								WriteToClient("Usage: RE(M)OVE <gw name>");
							}
							else
							{
								string configIdOrGwName = tokens[1];
								removeConfiguration(configIdOrGwName);
							}

							break;
						case "REQUEST":
						case "R":
							// Switches the console into the certificate dialog; the following
							// lines answer its prompts in order.
							createCertRequest();
							break;
						case "SETTING":
							// Usage: SETTING <setting> <value>
							if(tokens.Count < 3)
							{
								WriteToClient("Usage: SETTING <setting> <value>. Setting can be:");
								WriteToClient("       - RANDOM-PORTS (value 0 or 1): Use random local IKE ports");
								WriteToClient("       - AUTO-IKE-RETRY (value 0 or 1): Use Automatic IKE Retry");
								WriteToClient("       - CRL-CHECK (value 0 or 1): Perform CRL check");
							}
							else
							{
								string setting = tokens[1];
								string value = tokens[2];
								setGlobalSetting(setting, value);
							}
							break;
						case "STATS":
						case "T":
							displayStatistics();
							break;
						case "STATUS":
						case "S":
							displayStatus();
							break;
						default:
							WriteToClient("Unknown command: " + tokens[0] + ".");
							break;
					}
					break;
				// Dialog steps take the whole line rather than tokens, so spaces in a subject name
				// are kept.
				case ClientState.CertSubjectNamePrompt:
					mCertRequest.Attributes.SubjectName = inputText;
					WriteToClient("Enter Alternative Subject Type (" + CertRequest.AltSubjectTypeStr[0]
						+	"/" + CertRequest.AltSubjectTypeStr[1] + "):");
					mClientState = ClientState.CertAltSubjectTypePrompt;
					break;
				case ClientState.CertAltSubjectTypePrompt:
					// An unknown type falls back to the first entry with a warning; see getIndex.
					mCertRequest.Attributes.AltSubjectType
						= (CertRequest.AltSubjectType)getIndex(inputText, CertRequest.AltSubjectTypeStr);
					WriteToClient("Enter Alternative Subject Name:");
					mClientState = ClientState.CertAltSubjectValuePrompt;
					break;
				case ClientState.CertAltSubjectValuePrompt:
					mCertRequest.Attributes.AltSubjectValue = inputText;
					StringBuilder lengthPrompt = new StringBuilder("Enter Private Key Length (");
					foreach(KeyLength keyLength in CertRequest.KeyLengths)
					{
						lengthPrompt.Append(keyLength.Length).Append("/");
					}
					// Replaces the trailing slash, so lengths 1024 and 2048 give "Enter Private
					// Key Length (1024/2048):".
					lengthPrompt.Replace("/", "):", lengthPrompt.Length-1, 1);
					WriteToClient(lengthPrompt.ToString());
					mClientState = ClientState.CertPrivateKeyLengthPrompt;
					break;
				case ClientState.CertPrivateKeyLengthPrompt:
					// No match yields null, which is replaced by the default length with a
					// warning, so bad input never stops the dialog.
					KeyLength privateKeyLength = KeyLength.GetKeyLength(CertRequest.KeyLengths, inputText);
					if(privateKeyLength == null)
					{
						privateKeyLength = CertRequest.DEFAULT_KEYLENGTH;
						WriteToClient("Warning: Unknown value \"" + inputText + "\". Using default value "
							+ privateKeyLength.Length + ".");
					}
					mCertRequest.Attributes.PrivateKeyLength = privateKeyLength;
					StringBuilder typePrompt = new StringBuilder("Enter Private Key Type (");
					foreach(SignatureAlgorithm algorithm in CertRequest.Algorithms)
					{
						typePrompt.Append(algorithm.PrivateKeyType).Append("/");
					}
					typePrompt.Replace("/", "):", typePrompt.Length-1, 1);
					WriteToClient(typePrompt.ToString());
					mClientState = ClientState.CertPrivateKeyTypePrompt;
					break;
				case ClientState.CertPrivateKeyTypePrompt:
					SignatureAlgorithm signatureAlgorithm = SignatureAlgorithm.GetAlgorithm(CertRequest.Algorithms, inputText);
					if(signatureAlgorithm == null)
					{
						signatureAlgorithm = CertRequest.DEFAULT_ALGORITHM;
						WriteToClient("Warning: Unknown value \"" + inputText + "\". Using default value "
							+ signatureAlgorithm.PrivateKeyType + ".");
					}
					mCertRequest.Attributes.SignatureAlgorithm = signatureAlgorithm;
					WriteToClient("Enter Passphrase (\"\" for no passphrase):");
					mClientState = ClientState.CertPassphrasePrompt;
					break;
				// The passphrase step returns to the command prompt whether or not startCertmake
				// starts a job; validation errors are reported inside it.
				case ClientState.CertPassphrasePrompt:
					mCertRequest.Attributes.Passphrase = inputText;
					if(String.IsNullOrEmpty(inputText))
					{
						WriteToClient("No passphrase given, the key will not be encrypted.");
					}
					startCertmake();
					WriteToClient("Back in command prompt mode.");
					mClientState = ClientState.CommandPrompt;
					break;
				// An unexpected state is reset to the command prompt.
				default:
					mClientState = ClientState.CommandPrompt;
					writeLocal("Error: Unknown connection state to client!");
					break;
			}
			return ok;
		}

		/// <summary>
		/// Process input from the Notification socket.
		/// </summary>
		/// <param name="inputText">Input text sent by the user</param>
		private void processNotifInput(string inputText)
		{
			switch(mNotifState)
			{
				// An empty user name, sent as two double quotes, cancels: PolicyManager gets 0
				// with empty credentials.
				case NotifState.UserNamePrompt:
					if(String.IsNullOrEmpty(inputText))
					{
						WriteNotification("Authentication canceled by user.");
						PolicyManager.NcSendUserPass(0, "", "");
						mNotifState = NotifState.NoPrompt;
						break;
					}
					mUserName = inputText;
					WriteNotification("Enter password:");
					mNotifState = NotifState.PasswordPrompt;
					break;
				case NotifState.PasswordPrompt:
					// The password is sent with the stored user name, and both the prompt and the
					// user name are cleared afterwards.
					PolicyManager.NcSendUserPass(1, mUserName, inputText);
					mNotifState = NotifState.NoPrompt;
					mUserName = null;
					break;
				case NotifState.PassphrasePrompt:
					// An empty passphrase cancels with 0; anything else is sent with 1.
					if(inputText == "")
					{
						WriteNotification("Authentication canceled by user.");
						PolicyManager.NcSendPassphrase(0, "");
					}
					else
					{
						PolicyManager.NcSendPassphrase(1, inputText);
					}
					mNotifState = NotifState.NoPrompt;
					break;
				case NotifState.GwFpConfirmPrompt:
					// Only an explicit no (N, n, NO or no) sends 2. Any other answer, including an
					// unknown word, sends 1.
					long answer = 1;
					if(inputText == "N" || inputText == "n" || inputText == "NO" || inputText == "no")
					{
						answer = 2;
					}
					PolicyManager.NcSendGwFpConfirmationAnswer(answer);
					mNotifState = NotifState.NoPrompt;
					break;
				case NotifState.BackupGwPrompt:
					long backupAnswer = 1;
					if(inputText == "N" || inputText == "n" || inputText == "NO" || inputText == "no")
					{
						backupAnswer = 2;
					}
					PolicyManager.NcSendBackupGwAnswer(backupAnswer);
					mNotifState = NotifState.NoPrompt;
					break;
				case NotifState.DpdPrompt:
					// The prompt is closed first; only the invalid-input branch reopens it.
					mNotifState = NotifState.NoPrompt;
					// Switching is offered only with more than one end-point. S with a single
					// end-point falls through to the invalid-selection branch and is asked again.
					if((inputText == "S" || inputText == "s") && mGatewayCount > 1)
					{
						WriteNotification("Switching to next gateway...");
						connectToNextGateway();
					}
					else if(inputText == "R" || inputText == "r")
					{
						// Reconnects to the current end-point, or to the first end-point of the
						// active configuration when no current address is known.
						if(!String.IsNullOrEmpty(mGateway.getAddress()))
						{
							WriteNotification("Reconnecting to current gateway...");
							PolicyManager.Connect(mGateway.getAddress(),
								mGateway.getSslPort(), mGateway.getOts());
						}
						else
						{
							EndPoint endPoint = getEndPoint(0);
							if(endPoint != null)
							{
								WriteNotification("Reconnecting to current gateway...");
								PolicyManager.Connect(endPoint.getAddress(),
									endPoint.getSslPort(), endPoint.getOts());
							}
							else
							{
								// Unlike the other replies to this prompt, this error goes to the
								// console channel.
								WriteToClient("Error: No current gateway defined!");
							}
						}
					}
					else if(inputText == "C" || inputText == "c")
					{
						WriteNotification("No action taken, continuing as usual.");
					}
					else
					{
						WriteNotification("Error: Invalid selection: \"" + inputText + "\".");
						WriteNotification("Select again.");
						mNotifState = NotifState.DpdPrompt;
					}
					break;
				case NotifState.NoPrompt:
					break;
				default:
					mNotifState = NotifState.NoPrompt;
					writeLocal("Error: Unknown connection state to notification channel!");
					break;
			}
		}

		#endregion

		/// <summary>
		/// A line of exactly two double quotes stands for an empty value; all other text passes
		/// unchanged.
		/// </summary>
		private string filterInput(string input)
		{
			if(input == "\"\"") input = "";
			return input;
		}

		#region NetControl : Command prompt methods
		/// <summary>
		/// Help text only; the command table it describes is the switch in processClientInput.
		/// </summary>
		private void displayHelp()
		{
			WriteToClient("All commands are case-insensitive and can be abbreviated by using ");
			WriteToClient("only the letter that is indicated in parenthesis in the command name.");
			WriteToClient("");
			WriteToClient("You MAY get more specific help on each command that has arguments by");
			WriteToClient("simply giving the command with no arguments.");
			WriteToClient("");
			WriteToClient("Available commands:");
			WriteToClient("(A)DD <ip address> <cert> <tcp port> <gw auth> [<gw info name>]. - Adds new");
			WriteToClient("   gateway. If gw info name is given, uses pre-configured gw information.");
			WriteToClient("C(E)RT <cert file> <gw name> - Sets certificate file for gateway.");
			WriteToClient("(C)HANGE <gw name> - Changes active gateway.");
			WriteToClient("C(O)NNECT [<end-point address>] - Connects to current or given end-point.");
			WriteToClient("DIAG(N)OSTICS [<path>] - Collects diagnostics for troubleshooting and saves");
			WriteToClient("   output file to given path. Put the path inside double quotes if it");
			WriteToClient("   contains spaces.");
			WriteToClient("(D)ISCONNECT - Disconnects all active VPNs.");
			WriteToClient("(G)W <gw name> <setting> <value> - Sets gateway setting value.");
			WriteToClient("(H)ELP - Diplays this message.");
			WriteToClient("(I)D <cert file> [<id type>] - Displays or sets the certificate ID type.");
			WriteToClient("(L)IST - Refreshes gateway information and lists all available gateways.");
			WriteToClient("(P)ASS <cert file> <old> <new> - Changes passphrase for certificate private");
			WriteToClient("   key from old to new. Use value \"\" for either phrase to indicate empty");
			WriteToClient("   passphrase.");
			WriteToClient("RE(M)OVE <gw name> - Removes gateway.");
			WriteToClient("(R)EQUEST - Creates new client certificate request.");
			WriteToClient("SETTING <setting> <value> - Sets global setting value.");
			WriteToClient("S(T)ATS - Displays VPN statistics.");
			WriteToClient("(S)TATUS - Status information.");
			WriteToClient("(Q)UIT [GUI] - Closes connection to NetControl Tool. If GUI parameter is");
			WriteToClient("   given, the GUI process is closed too.");
		}

		private void exitPrompt()
		{
			WriteToClient("Bye!");
		}

		/// <summary>
		/// Writes the statistics report straight to the console stream, without the marker that
		/// writeToSocket adds.
		/// </summary>
		private void displayStatistics()
		{
			NcVpnStatistics.DisplayStatistics(mClient.GetStream());
		}

		/// <summary>
		/// Reports the PolicyManager link first; the VPN state is shown only while fresh status is
		/// arriving.
		/// </summary>
		private void displayStatus()
		{
			string statusText = "Unknown";

			if(!mPmConnectionOk)
			{
				statusText = "Error: No connection to PolicyManager";
			}
			else
			{
				switch(mVpnStatus)
				{
					case GuiDefs.VpnConnectionStatus.CONNECTED:
						// Looks up the gateway name of the active configuration in the current
						// properties.
						statusText = "Connected to " + mConfProperties[mConfiguration].GatewayName;
						break;
					case GuiDefs.VpnConnectionStatus.DEAD_PEER_DETECTED:
						statusText = "Connected to " + mConfProperties[mConfiguration].GatewayName +
							", connectivity problems";
						break;
					case GuiDefs.VpnConnectionStatus.NO_VPN:
						statusText = "No VPN connection";
						break;
					case GuiDefs.VpnConnectionStatus.RECONNECTING:
						statusText = "Reconnecting";
						break;
					default:
						GuiCommon.LogMessage("Unknown VPN status value: " + mVpnStatus);
						break;
				}
			}

			WriteToClient("Current status: " + statusText + ".");
		}

		/// <summary>
		/// Checks run in order: negotiation in progress, pending configuration change, end-point
		/// not in the active configuration, then No VPN. Only the first one that applies is
		/// reported.
		/// </summary>
		private void connectVPN(string gwAddress, Int32 port)
		{
			EndPoint endPoint = new EndPoint(gwAddress, port);
			int gwIndex = getGwIndex(mConfiguration, endPoint);

			if(mNegInProgress)
			{
				WriteToClient("Cannot connect - currently connecting.");
			}
			else if(mConfLoadPending)
			{
				WriteToClient("Cannot connect yet - gateway change still pending.");
			}
			else if(gwIndex == -1)
			{
				WriteToClient("Error: Current gateway has no end-point address " + gwAddress + ".");
			}
			else if(mConfiguration != "")
			{
				// Connecting to the end-point already in use while a VPN is up triggers
				// reauthentication instead of a new connection.
				if(mGateway.Equals(endPoint) && mVpnStatus != GuiDefs.VpnConnectionStatus.NO_VPN)
				{
					GuiCommon.LogMessage("Starting manual reauthentication");
					WriteToClient("Starting manual reauthentication...");

					PolicyManager.Reauthenticate();
				}
				else if(mConfProperties[mConfiguration].XAuthAvailable || StartupConfig.GetSelectedCertificate(mConfiguration) != "")
				{
					mGatewayIndex = gwIndex;

					WriteToClient("Connecting to gateway " + mConfProperties[mConfiguration].GatewayName
						+ " to end-point " + gwAddress + "...");
					PolicyManager.Connect(endPoint.getAddress(), endPoint.getSslPort(), endPoint.getOts());
					StartupConfig.SetSelectedEndPoint(mConfiguration, endPoint.getAddress(), endPoint.getSslPort());
					mGateway = endPoint;
				}
				else
				{
					WriteToClient("No suitable authentication method set for gateway "
						+ mConfProperties[mConfiguration].GatewayName + ".");
				}
			}
			else
			{
				WriteToClient("Cannot connect with No VPN.");
			}
		}

		private void collectDiagnostics(string outputPath)
		{
			NcDiagnostics.Collect(this, outputPath);
		}

		/// <summary>
		/// Requires the PolicyManager link, as tracked by updatePmStatus.
		/// </summary>
		private void disconnectVPN()
		{
			if(!mPmConnectionOk)
			{
				WriteToClient("Cannot disconnect - no connection to Policy Manager.");
			}
			else
			{
				WriteToClient("Disconnecting all active VPNs...");
				PolicyManager.Disconnect();
			}
		}

		/// <summary>
		/// Both validators can rewrite their value through ref. A rewrite is reported as a warning,
		/// and a rejection ends the request before anything is started.
		/// </summary>
		private void startCertmake()
		{
			string oldValue = mCertRequest.Attributes.AltSubjectValue;
			if(!GuiCommon.ValidateAndParseAltSubjectValue(mCertRequest.Attributes.AltSubjectType, ref mCertRequest.Attributes.AltSubjectValue))
			{
				WriteToClient("Error: Invalid alternative subject value.");
				return;
			}
			else if(oldValue != mCertRequest.Attributes.AltSubjectValue)
			{
				WriteToClient("Warning: Changed incomplete alternative subject value to " + mCertRequest.Attributes.AltSubjectValue + ".");
			}

			oldValue = mCertRequest.Attributes.SubjectName;
			// The subject name is checked after the alternative subject, because its validation
			// uses the alternative type and value.
			if(!GuiCommon.ValidateAndParseSubjectName(ref mCertRequest.Attributes.SubjectName, mCertRequest.Attributes.AltSubjectType, mCertRequest.Attributes.AltSubjectValue))
			{
				WriteToClient("Error: Invalid subject name.");
				return;
			}
			else if(oldValue != mCertRequest.Attributes.SubjectName)
			{
				WriteToClient("Warning: Changed incomplete subject name to " + mCertRequest.Attributes.SubjectName + ".");
			}

			WriteToClient("Starting certificate request creation.");
			WriteToClient("Starting certmake.exe...");
			// The timer doubles as a busy flag shared with changePassphrase; checkCertmake clears
			// it when the job ends.
			if(mProgressTimer == null)
			{
				mProgressTimer = new System.Timers.Timer();
				// A one-shot timer; checkCertmake restarts it until the request is finished.
				mProgressTimer.AutoReset = false;
				mProgressTimer.Elapsed += new ElapsedEventHandler(checkCertmake);
				mProgressTimer.Interval = mProgressInterval;
				mProgressTimer.Start();
				mCertRequest.Create();
			}
			else
			{
				WriteToClient("Cannot start external process since there is an existing one.",
					GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
			}
		}
		#endregion

		#region NetControl : Configuration management
		/// <summary>
		/// Rejects No VPN. An empty certFile selects user name authentication instead of a
		/// certificate.
		/// </summary>
		private void setCertFile(string configIdOrGwName, string certFile)
		{
			if(configIdOrGwName == TEXT_NO_VPN || configIdOrGwName == "")
			{
				WriteToClient("Error: Certificate cannot be set for the No VPN gateway.");
				return;
			}
			// getMatchingConfigId reports its own errors, so a null result needs no further
			// message.
			string configId = getMatchingConfigId(configIdOrGwName);
			if(configId == null)
			{
				return;
			}
			if(certFile == "")
			{
				WriteToClient("Set user name authentication for gateway " + configIdOrGwName + ".");
			}
			else
			{
				WriteToClient("Set certificate " + certFile + " for gateway " + configIdOrGwName + ".");
			}
			// The choice goes to PolicyManager and is also stored in StartupConfig, which CONNECT
			// and connectivity handling read.
			PolicyManager.SetCertificate(configId, certFile);
			StartupConfig.SetSelectedCertificate(configId, certFile);
		}

		/// <summary>
		/// Without an ID type, it only shows the current one. Otherwise, the name must exactly
		/// match one of the four accepted type names.
		/// </summary>
		private void setCertIdType(string certFile, string certIdType)
		{
			if(certIdType == null)
			{
				WriteToClient("Certificate ID to use with certificate " + certFile + ": "
					+ (GuiDefs.CertificateIDType)(GuiCommon.GetSelectedCertIDType(certFile)) + ".");
				return;
			}
			int intCertIdType = getCertIdTypeIntFromString(certIdType);
			// 0 is the no-match result of getCertIdTypeIntFromString.
			if(intCertIdType == 0)
			{
				WriteToClient("Error: Invalid certificate ID type " + certIdType + ".");
				return;
			}
			WriteToClient("Set certificate ID " + certIdType + " for certificate " + certFile + ".");
			PolicyManager.SetCertificateIdType(certFile, intCertIdType);

		}

		/// <summary>
		/// Only the TCP setting exists, and its name is case-sensitive. It accepts only 0 or 1 and
		/// requires TCP encapsulation in the gateway's configuration.
		/// </summary>
		private void setGwSetting(string configIdOrGwName, string setting, string value)
		{
			if(configIdOrGwName == TEXT_NO_VPN || configIdOrGwName == "")
			{
				WriteToClient("Error: GW setting cannot be set for the No VPN gateway.");
				return;
			}
			updateConfigurationList();
			string configId = getMatchingConfigId(configIdOrGwName);
			if(configId == null)
			{
				return;
			}
			if(setting == "TCP")
			{
				if(!mConfProperties[configId].TcpEncapsAvailable)
				{
					WriteToClient("Error: TCP tunneling is not configured for gateway " + configIdOrGwName + ".");
					return;
				}
				bool enabled = false;
				if(value == "1")
				{
					enabled = true;
				}
				else if(value != "0")
				{
					WriteToClient("Error: Unknown TCP tunneling value " + value + ".");
					return;
				}
				WriteToClient("TCP tunneling " + (enabled ? "enabled" : "disabled")
					+ " for gateway " + configIdOrGwName + ".");
				PolicyManager.SetTcpEncapsulation(configId, enabled);
			}
			else
			{
				WriteToClient("Error: Unknown gateway setting " + setting + ".");
			}
		}

		/// <summary>
		/// Maps a case-sensitive setting word to its ID and display name, accepts only 0 or 1, and
		/// sends 1 or 0 to PolicyManager.
		/// </summary>
		private void setGlobalSetting(string setting, string value)
		{
			GuiDefs.Setting settingId;
			string settingName;
			switch(setting)
			{
				case "RANDOM-PORTS":
					settingId = GuiDefs.Setting.RANDOM_LOCAL_IKE_PORTS;
					settingName = "Random local IKE ports";
					break;
				case "AUTO-IKE-RETRY":
					settingId = GuiDefs.Setting.AUTO_IKE_RETRY;
					settingName = "Automatic IKE Retry";
					break;
				case "CRL-CHECK":
					settingId = GuiDefs.Setting.CRL_CHECK;
					settingName = "CRL check";
					break;
				default:
					WriteToClient("Error: Unknown global setting " + setting + ".");
					return;
			}
			if(value != "0" && value != "1")
			{
				WriteToClient("Error: Unknown " + settingName + " " + value + ".");
				return;
			}
			bool enabled = (value == "1");
			PolicyManager.SetSetting(settingId, enabled ? 1 : 0);
			WriteToClient(settingName + (enabled ? " enabled." : " disabled."));
		}

		/// <summary>
		/// Derives the private key path from the certificate name: "user.crt" becomes
		/// CERTIFICATE_PATH + "user.prv", with every ".crt" in the name replaced.
		/// </summary>
		private void changePassphrase(string certFile, string oldPass, string newPass)
		{
			string keyFile = GuiDefs.CERTIFICATE_PATH + certFile.Replace(".crt", ".prv");
			// Names that resolve outside the certificate folder, such as one starting with "..\",
			// are refused before any tool runs.
			if(!isInCertificateFolder(keyFile))
			{
				WriteToClient("Error: Invalid certificate file " + certFile + ".");
				return;
			}
			WriteToClient("Changing passphrase for " + certFile + "...");
			// Busy check shared with startCertmake. Here the tool is started before the timer that
			// polls it.
			if(mProgressTimer == null)
			{
				mKeytool = new KeyTool(true);
				mKeytool.Change(keyFile, oldPass, newPass);
				mProgressTimer = new System.Timers.Timer();
				mProgressTimer.AutoReset = false;
				mProgressTimer.Elapsed += new ElapsedEventHandler(checkKeytool);
				mProgressTimer.Interval = mProgressInterval;
				mProgressTimer.Start();
			}
			else
			{
				WriteToClient("Cannot start external process since there is an existing one.",
					GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
			}
		}

		/// <summary>
		/// Compares full paths case-insensitively. The separator appended to the base stops a
		/// sibling folder with a longer name from matching: base certs\ rejects certs2\a.prv. An
		/// empty certificate path means the working directory, and any path error counts as
		/// outside.
		/// </summary>
		private bool isInCertificateFolder(string path)
		{
			try
			{
				string basePath = Path.GetFullPath(String.IsNullOrEmpty(GuiDefs.CERTIFICATE_PATH) ? "." : GuiDefs.CERTIFICATE_PATH);
				if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					basePath += Path.DirectorySeparatorChar;
				}
				string fullPath = Path.GetFullPath(path);
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Rebuilds configuration data from disk. Every subfolder of CONFIGURATION_PATH that holds
		/// config.xml is a configuration named after that folder; a missing folder leaves only No
		/// VPN.
		/// </summary>
		private void updateConfigurationList()
		{
			Collection<string> configs = new Collection<string>();
			// Properties are rebuilt from scratch, but mConfigurations keeps its order so existing
			// entries stay in place. The "" entry is removed here and re-added at the end.
			mConfProperties.Clear();
			mConfigurations.Remove("");
			try
			{
				string[] allfolders = Directory.GetDirectories(GuiDefs.CONFIGURATION_PATH);
				foreach(string folder in allfolders)
				{
					// The path is joined with a backslash, and the folder name is the last piece
					// after splitting on either separator.
					if(File.Exists(folder + "\\config.xml"))
					{
						string[] pathParts = folder.Split('\\', '/');
						string config = pathParts[pathParts.Length-1];
						if(! mConfigurations.Contains(config))
						{
							mConfigurations.Add(config);
						}
						configs.Add(config);
						mConfProperties.Add(config, new ConfProperties());
					}
				}
			}
			catch(DirectoryNotFoundException)
			{
			}
			catch(Exception e)
			{
				GuiCommon.LogMessage(e);
			}

			// Remove unknown configurations from list end leave blank configuration at the end
			for(int i = 0; i < mConfigurations.Count; i++)
			{
				// Removes entries no longer on disk; stepping i back keeps the following entry
				// from being skipped.
				if(! configs.Contains(mConfigurations[i]) && mConfigurations[i] != "")
				{
					mConfigurations.RemoveAt(i);
					i--;
				}
			}
			// "" (No VPN) is always the last entry.
			mConfigurations.Add("");

			// Parses each configuration, dropping any that fail from mConfigurations. The returned
			// end-points feed the gw info filter below.
			Collection<EndPoint> allEndPoints = updateConfigurationProperties();
			mGwInfos.Clear();
			Collection<GatewayInfo> gwInfos = new Collection<GatewayInfo>();
			GuiCommon.ReadGatewayInfos(gwInfos);
			// A gw info is kept only if none of its end-points equals any configured end-point, so
			// information already used by a gateway is not offered again.
			foreach(GatewayInfo gwInfo in gwInfos)
			{
				Collection<string> epAddresses = new Collection<string>();
				bool isKnown = false;
				foreach(EndPoint endPoint1 in gwInfo.getEndPoints())
				{
					foreach(EndPoint endPoint2 in allEndPoints)
					{
						if(endPoint2.Equals(endPoint1))
						{
							isKnown = true;
							break;
						}
					}
					if(isKnown)
					{
						break;
					}
					epAddresses.Add(endPoint1.getAddress());
				}
				if(!isKnown)
				{
					mGwInfos.Add(gwInfo);
				}
			}

			// If the active configuration has vanished and no change is pending, falls back to No
			// VPN without name validation.
			if(!mConfigurations.Contains(mConfiguration) && !mConfLoadPending)
			{
				changeConfiguration(TEXT_NO_VPN, false);
			}
		}

		/// <summary>
		/// Iterates over a copy because configurations that fail to parse are removed from
		/// mConfigurations during the loop.
		/// </summary>
		private Collection<EndPoint> updateConfigurationProperties()
		{
			Collection<EndPoint> allEndPoints = new Collection<EndPoint>();
			string[] confs = new string[mConfigurations.Count];
			mConfigurations.CopyTo(confs, 0);
			foreach(string config in confs)
			{
				if(config != "")
				{
					if(!ConfigFileParser.Parse(config))
					{
						mConfigurations.Remove(config);
					}
					else
					{
						// The end-points are copied into a new collection before Reset clears the
						// parser's state for the next configuration.
						Collection<EndPoint> endPoints = new Collection<EndPoint>(new List<EndPoint>(ConfigFileParser.EndPoints()));
						mConfProperties[config].XAuthAvailable = ConfigFileParser.XAuthAvailable();
						mConfProperties[config].TcpEncapsAvailable = ConfigFileParser.TcpEncapsulationAvailable();
						mConfProperties[config].EndPoints = endPoints;
						mConfProperties[config].EndPointCount = endPoints.Count;
						mConfProperties[config].GatewayName = ConfigFileParser.Gateway();
						ConfigFileParser.Reset();
						foreach(EndPoint endPoint in endPoints)
						{
							allEndPoints.Add(endPoint);
						}
					}
				}
			}
			return allEndPoints;
		}


		/// <summary>
		/// Returns the position of the end-point in the configuration's list, or -1 when either the
		/// configuration or the end-point is unknown. "" is never a key, so No VPN always gives -1.
		/// </summary>
		private int getGwIndex(string config, EndPoint endPoint)
		{
			ConfProperties confProperties;
			if(! mConfProperties.TryGetValue(config, out confProperties))
			{
				return -1;
			}
			for(int i = 0; i < confProperties.EndPoints.Count; i++)
			{
				if(endPoint.Equals(confProperties.EndPoints[i]))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Uses the active configuration. An index outside the list gives null rather than an
		/// exception.
		/// </summary>
		private EndPoint getEndPoint(int gwIndex)
		{
			ConfProperties confProperties = mConfProperties[mConfiguration];
			if(gwIndex < 0 || gwIndex >= confProperties.EndPoints.Count)
			{
				return null;
			}
			return confProperties.EndPoints[gwIndex];
		}

		/// <summary>
		/// Passing false for validate skips the name lookup; this is used for the internal fallback
		/// to No VPN.
		/// </summary>
		private void changeConfiguration(string configIdOrGwName, bool validate)
		{
			if(configIdOrGwName == TEXT_NO_VPN)
			{
				configIdOrGwName = "";
			}
			string configId = configIdOrGwName;
			if(validate)
			{
				configId = getMatchingConfigId(configIdOrGwName);
				if(configId == null)
				{
					return;
				}
			}
			// A request for the configuration that is already active is answered locally, without
			// contacting PolicyManager.
			if(configId == mConfiguration)
			{
				WriteToClient("The gateway is already active.");
				return;
			}
			WriteToClient("Changing gateway...");
			// The switch completes asynchronously: mConfLoadPending stays true until
			// updatePmStatus sees the new configuration or a load-failure notification arrives.
			PolicyManager.ChangeConfig(configId, false);
			mConfLoadPending = true;
			if(configId == "")
			{
				mGatewayCount = 0;
			}
			else
			{
				// Gateway count and index are reset now, before PolicyManager confirms the change;
				// updatePmStatus recomputes them when the change arrives.
				mGatewayCount = mConfProperties[configId].EndPoints.Count;
			}
			mGatewayIndex = 0;
			// The empty configuration also disables the VPN in PolicyManager.
			PolicyManager.SetVpnDisabled(configId == "");
		}

		/// <summary>
		/// Validates the port, the authentication method and the gw info in that order. Each
		/// failure is reported and returns before anything is sent.
		/// </summary>
		private void addConfiguration(string gwAddress, string certFile, string tcpPort, string gwAuth, string gwInfoName)
		{
			int tcpPortInt = -1;
			// Port 0 means no TCP tunneling; the accepted values are 0 to 65535.
			if(!Int32.TryParse(tcpPort, out tcpPortInt))
			{
				WriteToClient("Invalid TCP tunneling port " + tcpPort + ".");
				return;
			}
			else if(tcpPortInt != 0)
			{
				if(tcpPortInt < 0 || tcpPortInt > 65535)
				{
					WriteToClient("TCP tunneling port must be between 1 and 65535.");
					return;
				}
			}
			// An empty certificate means user name authentication. Only then does the gateway
			// authentication word matter, and it must be exactly RSA, DSS or ECDSA.
			bool isCert = (certFile != "");
			int initConnGwAuth = 0;
			if(! isCert)
			{
				if(gwAuth == "RSA")
				{
					initConnGwAuth = (int)GuiDefs.GwAuthMethod.RSA_SIGNATURES;
				}
				else if(gwAuth == "DSS")
				{
					initConnGwAuth = (int)GuiDefs.GwAuthMethod.DSS_SIGNATURES;
				}
				else if(gwAuth == "ECDSA")
				{
					initConnGwAuth = (int)GuiDefs.GwAuthMethod.ECDSA_SIGNATURES;
				}
				else
				{
					WriteToClient("Error: Unknown gw authentication method \"" + gwAuth + "\".");
					return;
				}
			}
			GatewayInfo gwInfo = null;
			// A named gw info must be in the filtered mGwInfos list and must list gwAddress among
			// its end-points.
			if(gwInfoName != null)
			{
				bool gwInfoInCache = false;
				for(int i = 0; !gwInfoInCache && i < mGwInfos.Count; i++)
				{
					if(mGwInfos[i].getName() == gwInfoName)
					{
						gwInfo = mGwInfos[i];
						gwInfoInCache = true;
					}
				}
				if(!gwInfoInCache)
				{
					WriteToClient("No gw info found with name \"" + gwInfoName + "\".",
						GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
					return;
				}
				gwInfoInCache = false;
				foreach(EndPoint endPoint in gwInfo.getEndPoints())
				{
					if(endPoint.getAddress() == gwAddress)
					{
						gwInfoInCache = true;
						break;
					}
				}
				if(!gwInfoInCache)
				{
					WriteToClient("Gw info " + gwInfoName + " doesn't have end-point " + gwAddress + ".",
						GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
					return;
				}
			}
			if(! isCert)
			{
				WriteToClient("Authenticating with user name...");
			}
			else
			{
				WriteToClient("Authenticating with " + certFile + " and ID type "
					+ (GuiDefs.CertificateIDType)(GuiCommon.GetSelectedCertIDType(certFile)) + "...");
			}
			// The gateway authentication method is set before the configuration is added.
			if(! isCert)
			{
				PolicyManager.SetSetting(GuiDefs.Setting.INIT_CONN_GW_AUTH, initConnGwAuth);
			}

			PolicyManager.AddConfig(gwAddress, 0, "", certFile, "", gwInfo);
		}

		/// <summary>
		/// Deleting the active gateway also switches to No VPN. Without a PolicyManager link,
		/// nothing is deleted.
		/// </summary>
		private void removeConfiguration(string configIdOrGwName)
		{
			updateConfigurationList();
			if(configIdOrGwName == TEXT_NO_VPN || configIdOrGwName == "")
			{
				WriteToClient("Error: The No VPN gateway cannot be removed.");
				return;
			}
			string configId = getMatchingConfigId(configIdOrGwName);
			if(configId == null)
			{
				return;
			}
			if(mPmConnectionOk)
			{
				PolicyManager.DeleteConfig(configId);
				WriteToClient("Gateway " + configId + " removed.");
				if(mConfiguration.Equals(configId))
				{
					changeConfiguration(TEXT_NO_VPN, false);
				}
			}
			else
			{
				WriteToClient("Cannot remove gateway - no connection to Policy Manager.");
			}
		}

		/// <summary>
		/// Advances cyclically, so index 2 of 3 end-points wraps to 0, and an index of -1 moves to
		/// 0. The new choice is saved in StartupConfig.
		/// </summary>
		private void connectToNextGateway()
		{
			int newGwIndex = mGatewayIndex + 1;
			if(newGwIndex == mGatewayCount)
			{
				newGwIndex = 0;
			}
			EndPoint endPoint = getEndPoint(newGwIndex);
			if(endPoint == null)
			{
				WriteToClient("Error: Gateway index " + newGwIndex + " out of range!");
				return;
			}
			mGatewayIndex = newGwIndex;
			mGateway = endPoint;
			PolicyManager.Connect(mGateway.getAddress(), mGateway.getSslPort(), mGateway.getOts());
			StartupConfig.SetSelectedEndPoint(mConfiguration, mGateway.getAddress(), mGateway.getSslPort());
		}

		/// <summary>
		/// Refreshes from disk, then prints one fixed-width row per configuration, with No VPN
		/// last, followed by any offered gw infos.
		/// </summary>
		private void listConfigurations()
		{
			updateConfigurationList();
			WriteToClient("List of available gateways:");
			WriteToClient("ID NAME             END-POINTS                      CERT                       ID    X T A C");
			string text = null;
		    foreach(string config in mConfigurations)
		    {
		    	string configId = config;
			    if(configId == "")
			    {
			    	configId = TEXT_NO_VPN;
			    }
		        // Columns are ID, quoted name, end-points, certificate and ID type, then X for
		        // XAuth, T for TCP tunneling, A for active and C for connected.
		        text = String.Format("{0,-2} ", configId);
				if(configId != TEXT_NO_VPN)
				{
					string certFile = StartupConfig.GetSelectedCertificate(configId);
					ConfProperties cp = mConfProperties[configId];
					text += String.Format("{0,-16} ", "\"" + cp.GatewayName + "\"");
					string eps = "";
					if(cp.EndPoints.Count > 0)
					{
						eps = cp.EndPoints[0].ToString();
						for(int i = 1; i < cp.EndPoints.Count; i++)
						{
							eps += "," + cp.EndPoints[i].ToString();
						}
					}
					text += String.Format("{0,-31} ", eps);
					text += String.Format("{0,-26} ", certFile);
					text += String.Format("{0,-4} ", (GuiDefs.CertificateIDType)(GuiCommon.GetSelectedCertIDType(certFile)));
					text += cp.XAuthAvailable ? " X" : "  ";
					text += cp.TcpEncapsAvailable ? " T" : "  ";

				}
				else
				{
					// No VPN has no gateway data, so its row is padded with blanks before the A
					// and C markers.
					text += String.Format("{0,-81}", "");
				}
				if(mConfiguration == config)
				{
					text += " A";
					if(mVpnStatus != GuiDefs.VpnConnectionStatus.NO_VPN)
					{
						text += " C";
					}
				}
				WriteToClient(text);
		    }

			if(mGwInfos.Count > 0)
			{
				WriteToClient("");
				WriteToClient("Available pre-configured gateway information (gw info):");
				WriteToClient("NAME                          END-POINTS");
				foreach(GatewayInfo gwInfo in mGwInfos)
				{
					text = String.Format("{0,-29} ", gwInfo.getName());
					string eps = "";
					Collection<EndPoint> endPoints = gwInfo.getEndPoints();
					if(endPoints.Count > 0)
					{
						eps = endPoints[0].getAddress();
						for(int i = 1; i < endPoints.Count; i++)
						{
							eps += "," + endPoints[i].getAddress();
						}
						// A gw info with no end-points prints only its name.
						text += String.Format("{0,-31}", eps);
					}
					WriteToClient(text);
				}
			}

			if(mConfiguration != "")
			{
				WriteToClient("");
				WriteToClient("Current gateway address: " + mGateway.getAddress());
			}
		}


		#endregion

		#region NetControl : Certificate request
		/// <summary>
		/// Starts the dialog by setting the state and a fresh request; processClientInput then
		/// fills the request one answer at a time.
		/// </summary>
		private void createCertRequest()
		{
			WriteToClient("");
			WriteToClient("Creating new certificate request.");
			WriteToClient("=================================");
			WriteToClient("Enter Subject Name (in LDAP syntax \"CN=..., O=..., C=...\"):");
			mClientState = ClientState.CertSubjectNamePrompt;
			mCertRequest = new CertRequest();
		}
		#endregion

		#region NetControl : Polling methods
		/// <summary>
		/// Reads status from PolicyManager into locals, then updates the shared fields only when
		/// the status sequence number has changed.
		/// </summary>
		private void updatePmStatus()
		{
			long pm_status = 0;
			long pm_isLocked = 0;
			long pm_isTncEnabled = 0;
			long pm_isNegInProgress = 0;
			long pm_reserved = 0;
			StringBuilder pm_currentConfig = new StringBuilder(128);
			StringBuilder pm_gwAddress = new StringBuilder(46);
			int pm_gwPort = 0;
//-- Event sequence number of the notification causing this query to return.
			ulong pm_lastEventSentSeqNo = 0;
//-- Status sequence number seen. When this differs from mLastStatusSeqNo,
// some values in this query are updated.
			long pm_statusSeqNo = 0;

			PolicyManager.GetStatus(ref pm_status, ref pm_isLocked, ref pm_isTncEnabled,
				ref pm_isNegInProgress, ref pm_reserved, pm_currentConfig,
				pm_gwAddress, ref pm_gwPort, ref pm_lastEventSentSeqNo, ref pm_statusSeqNo);

			string currentConfig = pm_currentConfig.ToString();
			// The negotiation flag is updated on every poll, even without new status.
			mNegInProgress = pm_isNegInProgress != 0;

			// Only a new status sequence number counts as a live PolicyManager. An unchanged
			// number, including the initial 0 when nothing is returned, counts toward the loss
			// limit.
			if(mLastStatusSeqNo != pm_statusSeqNo)
			{
				mGateway = new EndPoint(pm_gwAddress.ToString(), pm_gwPort);
				mLastStatusSeqNo = pm_statusSeqNo;
				mAutomatedVpn = pm_isLocked != 0;

				// The first status after start, or after a lost link, is announced. Startup
				// settings are sent only once per process.
				if(!mPmConnectionOk)
				{
					WriteToClient("PolicyManager: Connected to PolicyManager",
						GuiDefs.NotificationType.SG_NOTIF_L_INFO);

					if(! mStartupSentToPm)
					{
						StartupConfig.SendSettingsToPolicyManager();
						mStartupSentToPm = true;
					}
				}
				// The configuration changed, whether through this tool or elsewhere. Recomputes
				// the gateway index and count and reports the new gateway name.
				if(currentConfig != mConfiguration)
				{
					string cfgName = currentConfig;
					if(cfgName == "")
					{
						cfgName = TEXT_NO_VPN;
						mGatewayIndex = 0;
						mGatewayCount = 0;
					}
					else
					{
						// The saved selection in StartupConfig replaces the address PolicyManager
						// just reported.
						mGateway = StartupConfig.GetSelectedEndPoint(currentConfig);
						// A new-site notification that arrived during No VPN is applied now that a
						// configuration is active.
						if(mNewSitePending)
						{
							newConfigAdded(currentConfig);
							mNewSitePending = false;
						}
						mGatewayIndex = getGwIndex(currentConfig, mGateway);
						mGatewayCount = 0;
						ConfProperties cp;
						if(mConfProperties.TryGetValue(currentConfig, out cp))
						{
							cfgName = cp.GatewayName;
							// The count stays 0 when the saved end-point is not in the
							// configuration, which hides the switch option.
							if(mGatewayIndex != -1)
							{
								mGatewayCount = cp.EndPoints.Count;
							}
						}
					}
					WriteToClient("Gateway changed to " + cfgName + ".");
					mConfLoadPending = false;
				}

				GuiDefs.VpnConnectionStatus status = (GuiDefs.VpnConnectionStatus)pm_status;
				// Writes a message on each status change. CONNECTED after NO_VPN is a new
				// connection; after any other state, it means problems have cleared.
				if(mVpnStatus != status)
				{
					switch(status)
					{
						case GuiDefs.VpnConnectionStatus.CONNECTED:
							if(mVpnStatus == GuiDefs.VpnConnectionStatus.NO_VPN)
							{
								WriteToClient("New VPN connection established.");
							}
							else
							{
								WriteToClient("Connectivity problems resolved.");
							}
							break;
						case GuiDefs.VpnConnectionStatus.DEAD_PEER_DETECTED:
							WriteToClient("Connectivity problems detected.");
							break;
						case GuiDefs.VpnConnectionStatus.NO_VPN:
							WriteToClient("Closed existing VPN connections.");
							break;
						case GuiDefs.VpnConnectionStatus.RECONNECTING:
							WriteToClient("Reconnecting...");
							break;
						default:
							GuiCommon.LogMessage("Unknown VPN status value: " + status);
							break;
					}
				}

				// These are assigned last so that the comparisons above see the previous values.
				mPmConnectionOk = true;
				mNoStatusFromPmCounter = 0;
				mConfiguration = currentConfig;
				mVpnStatus = status;
			}
			else
			{
				// After PM_STATUS_ERROR_LIMIT stale polls, the next one reports the loss once, and
				// the counter then stays at limit + 1 so the message is not repeated. With the 500
				// ms sleep, this takes at least about 5.5 seconds.
				if(mNoStatusFromPmCounter == PM_STATUS_ERROR_LIMIT)
				{
					mNoStatusFromPmCounter = mNoStatusFromPmCounter + 1;
					mPmConnectionOk = false;
					WriteToClient("PolicyManager: No connection to PolicyManager",
						GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
				}
				else if(mNoStatusFromPmCounter < PM_STATUS_ERROR_LIMIT)
				{
					mNoStatusFromPmCounter = mNoStatusFromPmCounter + 1;
				}
			}
		}

		/// <summary>
		/// Drains two PolicyManager queues in turn, reading each until the call stops returning 1.
		/// </summary>
		private void handleNotificationsAndConnectionUpdates()
		{
			int ret = 0;

			//-- Show eventual state notifications.
			do
			{
				long state = 0;
				long result = 0;
				long negInProgress = 0; //dont-care result...
				StringBuilder message = new StringBuilder(255);
				ret = PolicyManager.GetConnectionState(ref state, ref result, ref negInProgress, message);

				// IKEv1/-v2 notifications
				GuiDefs.VpnConnectionStateResult resultEnum = (GuiDefs.VpnConnectionStateResult)result;
				// Protocol version results are reported before the message text.
				if(resultEnum == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV1)
				{
					WriteNotification("State: Using IKEv1");
				}
				else if(resultEnum == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_INIT_IKEV2)
				{
					WriteNotification("State: Using IKEv2");
				}

				if(message != null && !string.IsNullOrEmpty(message.ToString()) )
				{
					WriteNotification("State: " + message);
					// Failed connection states are also shown on the console as errors.
					if(resultEnum == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_FAIL
						|| resultEnum == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_FAIL_BALLOON
						|| resultEnum == GuiDefs.VpnConnectionStateResult.SG_CONN_RESULT_FAIL_TIMEOUT)
					{
						WriteToClient(message.ToString(), GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
					}
				}
			} while(ret == 1);

			//-- Show notifications
			do
			{
				long nformat = 0;
				StringBuilder title = new StringBuilder(128);
				StringBuilder message = new StringBuilder(255);
				long nactionCode = 0;
				ret = PolicyManager.GetNotification(ref nformat, title, message, ref nactionCode);
				// Only a returned notification is processed; the call that does not return 1 ends
				// the loop.
				if(ret == 1)
				{
					string text = message.ToString();
					GuiDefs.NotificationAction action = (GuiDefs.NotificationAction)nactionCode;
					switch(action)
					{
						case GuiDefs.NotificationAction.SG_NOTIF_A_CONNECTIVITY:
							// Switches automatically only with a certificate selected and more
							// than one end-point. Otherwise, the user is asked to choose on the
							// notification channel.
							if(StartupConfig.GetSelectedCertificate(mConfiguration) != "" && mGatewayCount > 1)
							{
								text += " Switching automatically to next end-point of current gateway...";
								connectToNextGateway();
							}
							else
							{
								WriteNotification("");
								WriteNotification("Connectivity Problems.");
								WriteNotification("======================");
								WriteNotification("Your VPN connection may be experiencing network connectivity problems");
								WriteNotification("to the current end-point.");
								WriteNotification("");
								WriteNotification("Which action would you like to take to resolve the problem?");
								if(mGatewayCount > 1)
								{
									WriteNotification("(S)witch to the next end-point of the gateway.");
								}
								WriteNotification("(R)econnect to the current end-point.");
								WriteNotification("(C)ontinue with the current end-point as usual.");
								WriteNotification("Select " + (mGatewayCount > 1 ? "S, " : "") + "R or C.");
								mNotifState = NotifState.DpdPrompt;
							}
							break;
						case GuiDefs.NotificationAction.SG_NOTIF_A_NEW_SITE:
							// With an active configuration, the data is refreshed at once. During
							// No VPN, the refresh waits in mNewSitePending for updatePmStatus.
							if(mConfiguration != "")
							{
								newConfigAdded(mConfiguration);
								mGatewayIndex = getGwIndex(mConfiguration, mGateway);
								mGatewayCount = 0;
								ConfProperties cp;
								if(mGatewayIndex != -1
									&& mConfProperties.TryGetValue(mConfiguration, out cp))
								{
									mGatewayCount = cp.EndPoints.Count;
								}
							}
							else
							{
								mNewSitePending = true;
							}
							break;
						case GuiDefs.NotificationAction.SG_NOTIF_A_CONFIG_LOAD_FAIL:
							// A failed load ends the pending change, so CONNECT is allowed again.
							mConfLoadPending = false;
							break;
						case GuiDefs.NotificationAction.SG_NOTIF_A_NONE:
							break;
						default:
							GuiCommon.LogMessage("Unknown notification action received");
							break;
					}

					GuiDefs.NotificationType type = (GuiDefs.NotificationType)nformat;
					// Untitled notifications go to the notification channel; titled ones go to the
					// console with a prefix taken from the notification format.
					if(title.ToString() == "")
					{
						WriteNotification("Status: " + text);
					}
					else
					{
						WriteToClient(title + ": " + text, type);
					}
				}
			} while(ret == 1);
		}

		/// <summary>
		/// Handles an authentication result first, then opens at most one new question. The
		/// priority is user name and password, then passphrase, then gateway fingerprint, then
		/// backup gateway.
		/// </summary>
		private void handlePromptNotifications()
		{
			// Check if authentication has been completed/failed
			long authSuccess = 0;
			long authID = 0;
			if(PolicyManager.NcGetAuthNotification(ref authSuccess, ref authID) == 1)
			{
				String authResultStr = "User authentication " + ((authSuccess == 0) ? "failed." : "successful.");
				WriteNotification(authResultStr);
				WriteToClient(authResultStr);
				// The result for this ID has arrived, so the ID is no longer treated as a retry.
				mAuthIDs.Remove(authID);
				// A result that arrives while credentials are still being asked for closes that
				// prompt and cancels the pending answer.
				if(mNotifState == NotifState.UserNamePrompt
					|| mNotifState == NotifState.PasswordPrompt)
				{
					// Terminate user prompt.
					PolicyManager.NcSendUserPass(0, "", "");
					mNotifState = NotifState.NoPrompt;
					return;
				}
			}

			// No new question is started while one is open.
			if(mNotifState != NotifState.NoPrompt)
			{
				// We are currently asking for client authentication information
				return;
			}

			long id = 0;
			if(PolicyManager.NcUserPassRequested(ref id) == 1)
			{
				// Without a notification connection there is no way to answer, so the request is
				// cancelled with 0 and the console is told.
				if(mNotif == null)
				{
					WriteToClient("Cannot authenticate: No notification connection");
					PolicyManager.NcSendUserPass(0, "", "");
					return;
				}

				// Seeing the same request ID again means the last credentials were refused.
				if(mAuthIDs.Contains(id))
				{
					WriteNotification("Authentication failed, try again.");
				}
				else
				{
					mAuthIDs.Add(id);
				}

				WriteNotification("");
				WriteNotification("Client authentication required.");
				WriteNotification("===============================");
				WriteNotification("Enter user name (\"\" to cancel):");
				mNotifState = NotifState.UserNamePrompt;
			}
			else if(PolicyManager.NcPassphraseRequested(ref id) == 1)
			{
				if(mNotif == null)
				{
					WriteToClient("Cannot authenticate: No notification connection");
					PolicyManager.NcSendPassphrase(0, "");
					return;
				}

				if(mAuthIDs.Contains(id))
				{
					WriteNotification("The passphrase was incorrect.");
				}
				else
				{
					mAuthIDs.Add(id);
				}

				WriteNotification("");
				WriteNotification("Client authentication required.");
				WriteNotification("===============================");
				WriteNotification("Enter passphrase for certificate (empty phrase to cancel):");
				mNotifState = NotifState.PassphrasePrompt;
			}
			else if(PolicyManager.NcGwFpConfirmationRequested() == 1)
			{
				StringBuilder certReason = new StringBuilder(512);
				StringBuilder subjectName = new StringBuilder(256);
				StringBuilder sha1FP = new StringBuilder(60);
				StringBuilder sha256FP = new StringBuilder(96);
				long isDangerous = 0;
				// The fingerprint data is read before the channel check, and is then shown with a
				// warning or info label depending on the danger flag.
				PolicyManager.NcReadGwFingerprint(certReason, subjectName, sha1FP, sha256FP, ref isDangerous);

				if(mNotif == null)
				{
					WriteToClient("Cannot validate GW fingerprint: No notification connection");
					PolicyManager.NcSendGwFpConfirmationAnswer(0);
					return;
				}

				WriteNotification("");
				WriteNotification("Validate Gateway Fingerprint.");
				WriteNotification("=============================");
				WriteNotification((isDangerous != 0 ? "Warning: " : "Info: ") + certReason);
				WriteNotification("Subject Name: " + subjectName);
				WriteNotification("SHA-1 Fingerprint: " + sha1FP);
				WriteNotification("SHA-256 Fingerprint:   " + sha256FP);
				WriteNotification("=============================");
				WriteNotification("Are you sure you want to connect to this gateway ((Y)ES/(n)o)?");
				mNotifState = NotifState.GwFpConfirmPrompt;
			}
			else if(PolicyManager.NcBackupGwQuestionRequested() == 1)
			{
				StringBuilder activeGw = new StringBuilder(128);
				StringBuilder availableGws = new StringBuilder(1024);
				PolicyManager.NcReadBackupGwInfo(activeGw, availableGws);

				if(mNotif == null)
				{
					WriteToClient("Cannot ask backup gateway question: No notification connection");
					PolicyManager.NcSendBackupGwAnswer(0);
					return;
				}

				WriteNotification("");
				WriteNotification("Connect to Backup VPN Gateway?");
				WriteNotification("============");
				WriteNotification("Active Gateway: " + activeGw);
				string availGw = "";
				// Backup gateway names arrive separated by newlines and are shown separated by
				// commas: "a\nb" becomes "a, b".
				string[] gws = availableGws.ToString().Split('\n');
				for(int i = 0; i < gws.Length; ++i)
				{
					availGw += gws[i];
					if(i < gws.Length - 1)
						availGw += ", ";
				}
				WriteNotification("Backup Gateways: " + availGw);
				WriteNotification("============");
				WriteNotification("Would you like to establish a connection to a backup gateway? ((Y)ES/(n)o)?");
				mNotifState = NotifState.BackupGwPrompt;
			}
		}
		#endregion

		#region NetControl : Miscellaneous methods
		/// <summary>
		/// Selects the authentication method that StartupConfig resolves for the configuration,
		/// then reloads configuration data so the new gateway appears.
		/// </summary>
		private void newConfigAdded(string config)
		{
			StartupConfig.SetSelectedCertificate(config,
				StartupConfig.ResolveAuthMethodForConfig(config));
			updateConfigurationList();
		}

		/// <summary>
		/// Timer callback, run on a thread-pool thread while the main loop continues. When the job
		/// is finished it reports the result; otherwise it restarts the one-shot timer.
		/// </summary>
		private void checkCertmake(Object pObject, EventArgs pEventArgs)
		{
			if(mCertRequest.Finished())
			{
				mProgressTimer.Dispose();
				mProgressTimer = null;
				if(!mCertRequest.Successful())
				{
					string output = mCertRequest.GetOutput();
					// A known message in the tool output is reported as an invalid subject name.
					// Any other failure shows the output, if there is any, and then a general
					// error.
					if(!String.IsNullOrEmpty(output) && mCertRequest.GetOutput().Contains("String conversion failed due to invalid input character set."))
					{
						WriteToClient("Invalid subject name.", GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
					}
					else
					{
						if(!String.IsNullOrEmpty(output))
						{
							WriteToClient("Certmake failed: " + output);
						}
						WriteToClient("Creation failed.", GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
					}
				}
				else
				{
					WriteToClient("Certificate request creation successful.");
					WriteToClient("Created request file " + mCertRequest.GetRequestFileNameFull() + ".");
					WriteToClient("Created private key file " + mCertRequest.GetPrivateKeyFileName() + ".");
				}
			}
			if(mProgressTimer != null)
			{
				mProgressTimer.Start();
			}
		}

		/// <summary>
		/// Follows the same polling pattern as checkCertmake, for the passphrase change. Failures
		/// are mapped to messages by the first matching output text, with a general message when
		/// none matches.
		/// </summary>
		private void checkKeytool(Object pObject, EventArgs pEventArgs)
		{
			if(! mKeytool.Finished())
			{
				if(mProgressTimer != null)
				{
					mProgressTimer.Start();
				}
				return;
			}
			mProgressTimer.Dispose();
			mProgressTimer = null;
			if(mKeytool.Successful())
			{
				WriteToClient("Passphrase changed successfully.");
			}
			else
			{
				string msg = null;
				if(mKeytool.KeyToolFailed())
				{
					string output = mKeytool.GetOutput();
					if(output.Contains("must provide passphrase"))
					{
						msg = "Old passphrase is needed.";
					}
					else if(output.Contains("Invalid passphrase"))
					{
						msg = "Incorrect old passphrase.";
					}
					else if(output.Contains("No such"))
					{
						msg = "Private key file not found: " + mKeytool.GetKeyFile() + ".";
					}
					else if(output.Contains("Permission denied"))
					{
						msg = "Permission denied.";
					}
				}
				else if(mKeytool.PrivateKeyRefreshFailed())
				{
					// A failed private key refresh is reported as either a wrong old passphrase or
					// a container update failure.
					if(mKeytool.CSPContainerPassphraseInvalid())
					{
						msg = "Incorrect old passphrase.";
					}
					else if(mKeytool.CSPContainerUpdateFailed())
					{
						msg = "Failed to change CSP container password.";
					}
				}
				if(msg == null)
				{
					msg = "Operation failed for an unknown reason.";
				}
				WriteToClient(msg, GuiDefs.NotificationType.SG_NOTIF_L_ERROR);
			}
		}

		/// <summary>
		/// Returns the index of the item equal to the text. If no match is found, 0 is returned.
		/// </summary>
		private int getIndex(string inputText, string[] stringArray)
		{
			// Matching is exact and case-sensitive. The warning names the fallback entry so the
			// user can see what was used.
			int result = -1;
			for(int i = 0; i < stringArray.Length; i++)
			{
				if(inputText == stringArray[i])
				{
					result = i;
					break;
				}
			}
			if(result == -1)
			{
				result = 0;
				WriteToClient("Warning: Unknown value \"" + inputText + "\". Using default value "
					+ stringArray[result] + ".");
			}
			return result;
		}

		private int getCertIdTypeIntFromString(string idType)
		{
			// Compares against the enum member names exactly, so case matters. 0 is the no-match
			// result that setCertIdType rejects.
			int result = 0;
			if(idType == GuiDefs.CertificateIDType.EMAIL.ToString())
			{
				result = (int)GuiDefs.CertificateIDType.EMAIL;
			}
			else if(idType == GuiDefs.CertificateIDType.IP.ToString())
			{
				result = (int)GuiDefs.CertificateIDType.IP;
			}
			else if(idType == GuiDefs.CertificateIDType.FQDN.ToString())
			{
				result = (int)GuiDefs.CertificateIDType.FQDN;
			}
			else if(idType == GuiDefs.CertificateIDType.DN.ToString())
			{
				result = (int)GuiDefs.CertificateIDType.DN;
			}
			return result;
		}

		/// <summary>
		/// Reloads configuration data, then matches the argument both as a configuration ID and as
		/// a gateway name. Two or more matches, such as two configurations both named office, are
		/// reported and return null. No match reports an unknown gateway and also returns null.
		/// </summary>
		private string getMatchingConfigId(string configIdOrGwName)
		{
			string result = null;
			updateConfigurationList();
			// mConfigurations includes "", so an empty argument matches No VPN here.
			foreach(string cfgId in mConfigurations)
			{
				if(configIdOrGwName == cfgId)
				{
					result = cfgId;
					break;
				}
			}
			bool multiple = false;
			foreach(KeyValuePair<string, ConfProperties> entry in mConfProperties)
			{
				if(configIdOrGwName == entry.Value.GatewayName)
				{
					if(result == null)
					{
						result = entry.Key;
					}
					else
					{
						WriteToClient("Error: Gateway IDs " + result + " and " + entry.Key + " have the same name "
							+ configIdOrGwName + ". Use gateway ID to specify the gateway.");
						multiple = true;
					}
				}
			}
			if(result == null)
			{
				WriteToClient("Error: Unknown gateway " + configIdOrGwName + ".");
			}
			else if(multiple)
			{
				result = null;
			}
			return result;
		}
		#endregion


		#region NetControl : IDisposable Members

		/// <summary>
		/// Releases the certificate request, key tool and timer through the private overload.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;
		/// <summary>
		/// The disposed flag makes repeated calls do nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if(!disposed)
			{
				if(disposing)
				{
					if(mCertRequest != null)
					{
						mCertRequest.Dispose();
						mCertRequest = null;
					}
					if(mKeytool != null)
					{
						mKeytool.Dispose();
						mKeytool = null;
					}
					if(mProgressTimer != null)
					{
						mProgressTimer.Dispose();
						mProgressTimer = null;
					}
				}
				disposed = true;
			}
		}
		#endregion
	}
}
