/*
 * A 500 ms timer on the UI thread drives the window. Each tick drains connection states and
 * notifications, reads the policy manager's status, and redraws only if mDisplayChanged was set.
 * The shared fields are written under mLock by both the timer and the service calls: active
 * configuration, end-point, its index and count, VPN status, and the parsed configuration list.
 * refreshDisplay copies them under that lock before touching controls. updateConfigurationList
 * parses configuration files into a new list and dictionary and swaps them in whole.
 * updateGatewayIndex recomputes mGatewayIndex and mGatewayCount after every status or
 * configuration change, and the failover methods use them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// The client's properties window. It is created hidden at start and kept for later: closing
    /// it only hides it. It follows the policy manager's status, connection states and
    /// notifications with a timer on the UI thread, lists the configurations with the active one
    /// and the VPN status, and opens the other screens.
    /// The GUI-to-GUI service calls getConfigurations, configHasGateway, getEndPoint,
    /// getConfiguration, changeConfiguration, getVpnStatus and disableVpn on WCF worker threads,
    /// possibly while the UI thread waits for that very call (a first start with --ssltunnel):
    /// they only touch the state under mLock, never the controls. showProperties marshals to the
    /// UI thread.
    /// </summary>
    public partial class PropertiesDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// The three states given to the GUI-to-GUI service; getVpnStatus folds the policy
        /// manager's richer VpnConnectionStatus into them.
        /// </summary>
        public enum SslVpnStatus
        {
            STATUS_DISCONNECTED = 0,
            STATUS_CONNECTING = 1,
            STATUS_CONNECTED = 2
        };

        /// <summary>
        /// Timer interval in milliseconds.
        /// </summary>
        private const int POLL_PM_STATUS_TIMEOUT = 500;
        /// <summary>
        /// Ticks with an unchanged status sequence number before mPmConnectionOk is cleared: 10
        /// ticks of 500 ms each.
        /// </summary>
        private const int PM_STATUS_ERROR_LIMIT = 10;
        private const string TEXT_NO_VPN = "No VPN";

        /// <summary>
        /// ConfigFileParser keeps its result in static fields: every parse (also through
        /// StartupConfig.GetSelectedEndPoint) is done under this lock.
        /// </summary>
        private static readonly object mParserLock = new object();

        /// <summary>
        /// Guards the shared state below; held only for short reads, writes and policy-manager
        /// calls, never while a window is shown.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// Consecutive polls without a new sequence number; it stops growing at
        /// PM_STATUS_ERROR_LIMIT + 1, so the loss is flagged only once.
        /// </summary>
        private int mNoStatusFromPmCounter = 0;
        private bool mPmConnectionOk = false;
        /// <summary>
        /// Set on the first new status and never cleared, so the startup settings are sent once per
        /// run, even if the link drops and returns.
        /// </summary>
        private bool mStartupSentToPm = false;
        /// <summary>
        /// Starts at 0, so a status whose seqNo is 0 is treated as nothing new.
        /// </summary>
        private long mLastStatusSeqNo = 0;
        private GuiDefs.VpnConnectionStatus mVpnStatus = GuiDefs.VpnConnectionStatus.NO_VPN;
        private bool mNegInProgress = false;
        private bool mVpnDisabled = false;
        /// <summary>
        /// "" means No VPN; the same id keys mConfProperties, so lookups for No VPN find nothing.
        /// </summary>
        private string mConfiguration = "";
        /// <summary>
        /// Set from each new status, from the stored selection when a configuration becomes active,
        /// or by round-robin.
        /// </summary>
        private EndPoint mGateway = new EndPoint();
        /// <summary>
        /// Position of mGateway in the active configuration's end-points; updateGatewayIndex sets
        /// -1, with a count of 0, when it is not among them.
        /// </summary>
        private int mGatewayIndex = 0;
        private int mGatewayCount = 0;
        /// <summary>
        /// Set when a new-site notification arrives without an active configuration; the next
        /// status naming a non-empty configuration consumes it and runs newConfigAdded.
        /// </summary>
        private bool mNewSitePending = false;
        /// <summary>
        /// Both are replaced whole by updateConfigurationList, never edited in place.
        /// </summary>
        private List<string> mConfigurations = new List<string>();
        private Dictionary<string, NetControl.ConfProperties> mConfProperties =
            new Dictionary<string, NetControl.ConfProperties>();
        private string mLastMessage = "";
        /// <summary>
        /// Starts true so the first refreshDisplay draws; refreshDisplay clears it, and every
        /// change to shown state sets it again.
        /// </summary>
        private bool mDisplayChanged = true;
        /// <summary>
        /// Set when the policy manager closes the GUI, so FormClosing lets the window close instead
        /// of hiding it.
        /// </summary>
        private bool mExiting = false;

        /// <summary>
        /// Owns the timer, so the timer is disposed with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = new System.ComponentModel.Container();
        private Timer mTimer;
        private Label mLabelConfigurations;
        private ListBox mListConfigurations;
        private Label mLabelStatus;
        private Label mLabelMessage;
        private Button mButtonGatewayConfiguration;
        private Label mLabelCertificates;
        private ListBox mListCertificates;
        private Button mButtonChangePassphrase;
        private Button mButtonImportCertificate;
        private Button mButtonDiagnostics;
        private Button mButtonLogViewer;
        private Button mButtonClose;

        public PropertiesDialog()
        {
            initializeComponent();
            // Parses the configurations before the first tick, so status lookups by id already
            // find their properties.
            updateConfigurationList();
            // The handle is made now, on the UI thread, so that Invoke from the GUI-to-GUI
            // service works although the window has never been shown.
            IntPtr handle = Handle;
            // Polling runs even while the window stays hidden.
            mTimer.Start();
        }

        #region Calls from the GUI-to-GUI service (any thread)

        /// <summary>
        /// The ids of the configurations (folders config\&lt;id&gt; with a parsable config.xml),
        /// read again from disk.
        /// </summary>
        public string[] getConfigurations()
        {
            // Refreshed first, so a folder added since the last scan is listed; the returned array
            // is a copy taken under mLock.
            updateConfigurationList();
            lock (mLock)
            {
                return mConfigurations.ToArray();
            }
        }

        /// <summary>
        /// Compares with EndPoint.Equals against the parsed end-points of config; an id missing
        /// from mConfProperties gives false without logging. caller only names the asker in the
        /// log.
        /// </summary>
        public bool configHasGateway(string config, string address, int sslPort, string caller)
        {
            EndPoint endPoint = new EndPoint(address, sslPort);
            lock (mLock)
            {
                NetControl.ConfProperties cp;
                if (!mConfProperties.TryGetValue(config, out cp))
                {
                    return false;
                }
                foreach (EndPoint ep in cp.EndPoints)
                {
                    if (ep.Equals(endPoint))
                    {
                        GuiCommon.LogMessage(caller + ": configuration " + config + " has end-point " + endPoint);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The current end-point: the one last reported, or the stored selection of the active
        /// configuration once it became active.
        /// </summary>
        public EndPoint getEndPoint()
        {
            lock (mLock)
            {
                return mGateway;
            }
        }

        /// <summary>
        /// The active configuration's id, "" for No VPN.
        /// </summary>
        public string getConfiguration()
        {
            lock (mLock)
            {
                return mConfiguration;
            }
        }

        /// <summary>
        /// Asks the policy manager to make the configuration active ("" = No VPN); the change is
        /// seen when its status reports it.
        /// </summary>
        public void changeConfiguration(string config, bool connect, bool logoff)
        {
            lock (mLock)
            {
                GuiCommon.LogMessage("Changing configuration to '" + config + "'");
                // Not queued like PolicyManager.ChangeConfig: the GUI-to-GUI service's Connect
                // queues a connect right after, which must reach the service after the change.
                PolicyManager.sg_change_config(config, connect ? 1 : 0, logoff ? 1 : 0);
                // Index 0 and this count are provisional until a status reports the change;
                // updatePmStatus then resets both and updateGatewayIndex finds the real position.
                mGatewayIndex = 0;
                NetControl.ConfProperties cp;
                mGatewayCount = mConfProperties.TryGetValue(config, out cp) ? cp.EndPoints.Count : 0;
                // Choosing "" disables the VPN, and any other configuration enables it again.
                PolicyManager.SetVpnDisabled(config == "");
                mVpnDisabled = config == "";
                mDisplayChanged = true;
            }
        }

        public SslVpnStatus getVpnStatus()
        {
            lock (mLock)
            {
                // A detected dead peer still counts as connected. Only RECONNECTING or a
                // negotiation in progress count as connecting; every other state, NO_VPN included,
                // counts as disconnected.
                if (mVpnStatus == GuiDefs.VpnConnectionStatus.CONNECTED
                    || mVpnStatus == GuiDefs.VpnConnectionStatus.DEAD_PEER_DETECTED)
                {
                    return SslVpnStatus.STATUS_CONNECTED;
                }
                if (mNegInProgress || mVpnStatus == GuiDefs.VpnConnectionStatus.RECONNECTING)
                {
                    return SslVpnStatus.STATUS_CONNECTING;
                }
                return SslVpnStatus.STATUS_DISCONNECTED;
            }
        }

        public void showProperties()
        {
            // Invoke runs this same method on the UI thread and blocks the calling WCF thread
            // until it returns.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(showProperties));
                return;
            }
            // updateConfigurationList sets mDisplayChanged, so the refreshDisplay that follows
            // always redraws the hidden window's stale content.
            updateConfigurationList();
            refreshDisplay();
            refreshCertificates();
            // Restores a minimized window before bringing it forward.
            WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }

        public void disableVpn(bool disabled)
        {
            lock (mLock)
            {
                GuiCommon.LogMessage((disabled ? "Disabling" : "Enabling") + " VPN");
                // Unlike changeConfiguration, the active configuration stays; statusText appends
                // ", VPN disabled" to the status line.
                PolicyManager.SetVpnDisabled(disabled);
                mVpnDisabled = disabled;
                mDisplayChanged = true;
            }
        }

        #endregion

        #region Dead-peer answers (ConnectivityDialog)

        /// <summary>
        /// Round-robin to the next end-point of the active configuration.
        /// </summary>
        public void ConnectToNextEndPoint()
        {
            lock (mLock)
            {
                // Example: with 3 end-points and index 2, the next index is 3, which wraps to 0.
                // From -1 (current end-point not listed) it moves to 0, the first.
                int newGwIndex = mGatewayIndex + 1;
                if (newGwIndex == mGatewayCount)
                {
                    newGwIndex = 0;
                }
                // endPointAt returns null for a configuration without properties or an index
                // beyond its list; index and gateway are then left unchanged.
                EndPoint endPoint = endPointAt(newGwIndex);
                if (endPoint == null)
                {
                    GuiCommon.LogMessage("Gateway index " + newGwIndex + " out of range");
                    return;
                }
                mGatewayIndex = newGwIndex;
                mGateway = endPoint;
                // The choice is stored under the active configuration, so updatePmStatus picks it
                // through GetSelectedEndPoint the next time that configuration becomes active.
                PolicyManager.Connect(mGateway.getAddress(), mGateway.getSslPort(), mGateway.getOts());
                StartupConfig.SetSelectedEndPoint(mConfiguration, mGateway.getAddress(), mGateway.getSslPort());
            }
        }

        /// <summary>
        /// Connects again to the current end-point, or else to the active configuration's first.
        /// </summary>
        public void ReconnectToCurrentGateway()
        {
            lock (mLock)
            {
                // An empty address means no status has reported an end-point yet, so the
                // configuration's first end-point is used.
                EndPoint endPoint = String.IsNullOrEmpty(mGateway.getAddress()) ? endPointAt(0) : mGateway;
                if (endPoint == null)
                {
                    GuiCommon.LogMessage("No current gateway defined");
                    return;
                }
                PolicyManager.Connect(endPoint.getAddress(), endPoint.getSslPort(), endPoint.getOts());
            }
        }

        #endregion

        #region Following the policy manager

        /// <summary>
        /// One poll, as NetControl's loop does it: connection states and notifications, then the
        /// status, then whether the GUI must end.
        /// </summary>
        private void pollPolicyManager()
        {
            handleNotificationsAndConnectionUpdates();
            updatePmStatus();
            if (PolicyManager.CloseGui())
            {
                GuiCommon.LogMessage("Policy manager closes the GUI");
                mTimer.Stop();
                // Set before Exit, so FormClosing lets the close through instead of turning it
                // into a hide.
                mExiting = true;
                // Under Mono, Exit inside a box's loop ends only that loop: the loop that goes on
                // is ended once it idles with every form closed.
                Application.Idle += delegate
                {
                    if (Application.OpenForms.Count == 0)
                    {
                        Application.Exit();
                    }
                };
                Application.Exit();
                return;
            }
            // Reached only when the GUI is not exiting; nothing is drawn on a closing form.
            refreshDisplay();
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so one failing poll does not reach the message loop
        /// and the next tick tries again.
        /// </summary>
        private void mTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                pollPolicyManager();
            }
            catch (Exception exc)
            {
                GuiCommon.LogMessage(exc);
            }
        }

        private void updatePmStatus()
        {
            // The StringBuilders are sized with the GuiDefs maximum lengths, the room the call
            // gets for the configuration id and the gateway address.
            long status = 0;
            long locked = 0;
            long trafficCapture = 0;
            long negInProgress = 0;
            long reauthRequired = 0;
            StringBuilder currentConfigSb = new StringBuilder(GuiDefs.SG_MAX_CONF_ID_LENGTH);
            StringBuilder gwAddress = new StringBuilder(GuiDefs.SG_MAX_ADDRESS_LENGTH);
            int gwPort = 0;
            ulong reauthInS = 0;
            long seqNo = 0;
            PolicyManager.GetStatus(ref status, ref locked, ref trafficCapture, ref negInProgress,
                ref reauthRequired, currentConfigSb, gwAddress, ref gwPort, ref reauthInS, ref seqNo);
            string currentConfig = currentConfigSb.ToString();
            bool newSite = false;
            bool unknownConfig = false;

            lock (mLock)
            {
                // Taken from every poll, even one with an unchanged sequence number, because it is
                // read before that check.
                if (mNegInProgress != (negInProgress != 0))
                {
                    mNegInProgress = negInProgress != 0;
                    mDisplayChanged = true;
                }
                if (mLastStatusSeqNo == seqNo)
                {
                    // About 5 s without a new sequence number: the link is reported lost once.
                    if (mNoStatusFromPmCounter == PM_STATUS_ERROR_LIMIT)
                    {
                        mPmConnectionOk = false;
                        mDisplayChanged = true;
                    }
                    // Trace: at 10 the link is marked lost and the counter becomes 11; at 11
                    // neither test passes, so the loss is shown once and counting stops.
                    if (mNoStatusFromPmCounter <= PM_STATUS_ERROR_LIMIT)
                    {
                        mNoStatusFromPmCounter++;
                    }
                    // Nothing below runs for a repeated status, so gateway, configuration and VPN
                    // status keep their last values.
                    return;
                }
                mLastStatusSeqNo = seqNo;
                // Overwritten just below by the stored selection when the configuration has
                // changed.
                mGateway = new EndPoint(gwAddress.ToString(), gwPort);
                // The first new status after start proves the link while mPmConnectionOk is still
                // false.
                if (!mPmConnectionOk && !mStartupSentToPm)
                {
                    StartupConfig.SendSettingsToPolicyManager();
                    mStartupSentToPm = true;
                }
                // On a configuration change, index and count reset. For a new non-empty
                // configuration, the stored end-point choice replaces the reported address, and
                // updateGatewayIndex then looks it up.
                if (currentConfig != mConfiguration)
                {
                    mGatewayIndex = 0;
                    mGatewayCount = 0;
                    if (currentConfig != "")
                    {
                        // The only nesting of the two locks is mLock then mParserLock;
                        // updateConfigurationList releases mParserLock before taking mLock, so
                        // they cannot deadlock.
                        lock (mParserLock)
                        {
                            mGateway = StartupConfig.GetSelectedEndPoint(currentConfig);
                        }
                        newSite = mNewSitePending;
                        mNewSitePending = false;
                        // An id missing from the parsed properties means its folder appeared after
                        // the last scan; it is rescanned below, outside mLock.
                        unknownConfig = !mConfProperties.ContainsKey(currentConfig);
                    }
                }
                mConfiguration = currentConfig;
                mVpnStatus = (GuiDefs.VpnConnectionStatus)status;
                mPmConnectionOk = true;
                mNoStatusFromPmCounter = 0;
                mDisplayChanged = true;
            }
            // newConfigAdded rescans as well, so only one of the two rescans runs.
            if (newSite)
            {
                newConfigAdded(currentConfig);
            }
            else if (unknownConfig)
            {
                updateConfigurationList();
            }
            // Runs after any rescan, so the new configuration's end-points are known when its
            // position is computed.
            updateGatewayIndex();
        }

        private void handleNotificationsAndConnectionUpdates()
        {
            int ret;
            // Drains every queued connection state while the call returns 1; only the message of
            // each is shown.
            do
            {
                long state = 0;
                long result = 0;
                long flags = 0;
                StringBuilder message = new StringBuilder(GuiDefs.MAX_NOTIFICATION_MESSAGE_LENGTH);
                ret = PolicyManager.GetConnectionState(ref state, ref result, ref flags, message);
                if (message.Length > 0)
                {
                    setMessage(message.ToString());
                }
            } while (ret == 1);

            // Then drains notifications, stopping at the first call that does not return 1.
            do
            {
                long type = 0;
                long action = 0;
                StringBuilder title = new StringBuilder(GuiDefs.MAX_NOTIFICATION_TITLE_LENGTH);
                StringBuilder message = new StringBuilder(GuiDefs.MAX_NOTIFICATION_MESSAGE_LENGTH);
                ret = PolicyManager.GetNotification(ref type, title, message, ref action);
                if (ret != 1)
                {
                    break;
                }
                string text = message.ToString();
                switch ((GuiDefs.NotificationAction)action)
                {
                    // Either fails over to the next end-point by itself or asks the user through
                    // ConnectivityDialog, telling it whether there is more than one end-point.
                    case GuiDefs.NotificationAction.SG_NOTIF_A_CONNECTIVITY:
                        bool multipleGws;
                        bool autoSwitch;
                        lock (mLock)
                        {
                            multipleGws = mGatewayCount > 1;
                            // With a certificate (no prompt needed) it fails over by itself.
                            autoSwitch = multipleGws && StartupConfig.GetSelectedCertificate(mConfiguration) != "";
                        }
                        // ConnectToNextEndPoint takes mLock itself, after the lock above has been
                        // left.
                        if (autoSwitch)
                        {
                            text += " Switching automatically to next end-point of current gateway...";
                            ConnectToNextEndPoint();
                        }
                        else
                        {
                            // Opened without mLock held, so service threads can still take the
                            // lock while the dialog is up.
                            ConnectivityDialog.ShowConnectivityDialog(this, multipleGws);
                        }
                        break;
                    // With an active configuration, the certificate choice and list are updated at
                    // once; otherwise mNewSitePending leaves this to updatePmStatus.
                    case GuiDefs.NotificationAction.SG_NOTIF_A_NEW_SITE:
                        string config;
                        lock (mLock)
                        {
                            config = mConfiguration;
                            // Without an active configuration it is handled when one is reported.
                            mNewSitePending = config == "";
                        }
                        if (config != "")
                        {
                            newConfigAdded(config);
                            updateGatewayIndex();
                        }
                        break;
                }
                // Every notification, including the appended failover note, becomes the message
                // line, as "title: text" when it has a title.
                setMessage(title.Length > 0 ? title + ": " + text : text);
            } while (true);
        }

        private void setMessage(string message)
        {
            lock (mLock)
            {
                // Only the newest message is kept; earlier ones drained in the same poll are
                // overwritten before the display runs.
                mLastMessage = message;
                mDisplayChanged = true;
            }
        }

        /// <summary>
        /// Index and count of the current end-point within the active configuration; the count
        /// stays 0 when the end-point is not one of its own.
        /// </summary>
        private void updateGatewayIndex()
        {
            lock (mLock)
            {
                mGatewayIndex = -1;
                mGatewayCount = 0;
                NetControl.ConfProperties cp;
                if (!mConfProperties.TryGetValue(mConfiguration, out cp))
                {
                    return;
                }
                // Trace: for end-points A, B, C with mGateway equal to B, index 1 and count 3. If
                // an end-point is listed twice, the last match wins, since the loop does not stop.
                for (int i = 0; i < cp.EndPoints.Count; i++)
                {
                    if (mGateway.Equals(cp.EndPoints[i]))
                    {
                        mGatewayIndex = i;
                        mGatewayCount = cp.EndPoints.Count;
                    }
                }
            }
        }

        private void newConfigAdded(string config)
        {
            // Stores the certificate chosen by ResolveAuthMethodForConfig for the configuration,
            // then rescans so it appears in the list.
            StartupConfig.SetSelectedCertificate(config, StartupConfig.ResolveAuthMethodForConfig(config));
            updateConfigurationList();
        }

        /// <summary>
        /// Callers hold mLock.
        /// </summary>
        private EndPoint endPointAt(int index)
        {
            NetControl.ConfProperties cp;
            if (!mConfProperties.TryGetValue(mConfiguration, out cp) || index < 0 || index >= cp.EndPoints.Count)
            {
                return null;
            }
            return cp.EndPoints[index];
        }

        /// <summary>
        /// Reads config\&lt;id&gt;\config.xml of every configuration folder; the ones that do not
        /// parse are left out.
        /// </summary>
        private void updateConfigurationList()
        {
            List<string> configs = new List<string>();
            Dictionary<string, NetControl.ConfProperties> properties = new Dictionary<string, NetControl.ConfProperties>();
            try
            {
                // A missing configuration folder gives an empty list; other errors are logged, and
                // the folders found so far are kept.
                foreach (string folder in Directory.GetDirectories(GuiDefs.CONFIGURATION_PATH))
                {
                    // Under Mono (MONO_IOMAP) the separators come back mixed.
                    string[] parts = folder.Split('\\', '/');
                    string config = parts[parts.Length - 1];
                    // Only folders holding a config.xml count.
                    if (File.Exists(GuiDefs.CONFIGURATION_PATH + config + "\\config.xml"))
                    {
                        configs.Add(config);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception e)
            {
                GuiCommon.LogMessage(e);
            }
            // Ordinal sort gives a culture-independent order, used for both the list rows and the
            // service's array.
            configs.Sort(StringComparer.Ordinal);

            lock (mParserLock)
            {
                // Iterates a copy, because ids that fail to parse are removed from configs inside
                // the loop.
                foreach (string config in configs.ToArray())
                {
                    if (!ConfigFileParser.Parse(config))
                    {
                        configs.Remove(config);
                        continue;
                    }
                    NetControl.ConfProperties cp = new NetControl.ConfProperties();
                    // The parser's collection is emptied by Reset: keep a copy.
                    cp.EndPoints = new Collection<EndPoint>(new List<EndPoint>(ConfigFileParser.EndPoints()));
                    cp.EndPointCount = cp.EndPoints.Count;
                    cp.XAuthAvailable = ConfigFileParser.XAuthAvailable();
                    cp.TcpEncapsAvailable = ConfigFileParser.TcpEncapsulationAvailable();
                    cp.GatewayName = ConfigFileParser.Gateway();
                    // Clears the parser's static results before the next configuration is parsed.
                    ConfigFileParser.Reset();
                    properties[config] = cp;
                }
            }

            lock (mLock)
            {
                // Swapped in whole under mLock; readers see either the old set or the new one.
                mConfigurations = configs;
                mConfProperties = properties;
                mDisplayChanged = true;
            }
        }

        #endregion

        #region Window

        private void refreshDisplay()
        {
            // Read from the control before the rebuild, so the same id can be selected again
            // afterwards.
            string selected = selectedConfiguration();
            List<string> rows = new List<string>();
            List<string> ids = new List<string>();
            string status;
            lock (mLock)
            {
                // Most ticks end here, because nothing changed since the last draw.
                if (!mDisplayChanged)
                {
                    return;
                }
                mDisplayChanged = false;
                ids.AddRange(mConfigurations);
                // No VPN always comes last as the "" id, so ids and rows stay index-aligned with
                // the list.
                ids.Add("");
                foreach (string config in ids)
                {
                    // configurationText indexes mConfProperties directly; every id in
                    // mConfigurations has an entry, because both come from the same scan.
                    string row = config == "" ? TEXT_NO_VPN : config + "  " + configurationText(config);
                    if (config == mConfiguration)
                    {
                        row += "  [active]";
                    }
                    rows.Add(row);
                }
                status = statusText();
                mLabelMessage.Text = mLastMessage;
            }
            mLabelStatus.Text = status;
            // The status moves every second: the list is only rebuilt when its rows change.
            string[] shown = new string[mListConfigurations.Items.Count];
            mListConfigurations.Items.CopyTo(shown, 0);
            // Equal rows leave the list, its selection and Tag untouched.
            if (String.Join("\n", shown) == String.Join("\n", rows.ToArray()))
            {
                return;
            }
            mListConfigurations.BeginUpdate();
            mListConfigurations.Items.Clear();
            // Tag keeps the ids matching the rows, so selectedConfiguration can map the selected
            // index back to an id.
            mListConfigurations.Tag = ids;
            for (int i = 0; i < rows.Count; i++)
            {
                mListConfigurations.Items.Add(rows[i]);
                // Reselects the previously selected id; a removed configuration leaves nothing
                // selected after Clear.
                if (ids[i] == selected)
                {
                    mListConfigurations.SelectedIndex = i;
                }
            }
            mListConfigurations.EndUpdate();
        }

        /// <summary>
        /// Called under mLock: the quoted gateway name, then the end-points joined by ", ".
        /// </summary>
        private string configurationText(string config)
        {
            NetControl.ConfProperties cp = mConfProperties[config];
            List<string> endPoints = new List<string>();
            foreach (EndPoint endPoint in cp.EndPoints)
            {
                endPoints.Add(endPoint.ToString());
            }
            return "\"" + cp.GatewayName + "\"  " + String.Join(", ", endPoints.ToArray());
        }

        /// <summary>
        /// Called under mLock. Order matters: a lost policy-manager link hides everything else, and
        /// No VPN wins over any tunnel state.
        /// </summary>
        private string statusText()
        {
            if (!mPmConnectionOk)
            {
                return "Status: No connection to the policy manager";
            }
            string text;
            if (mConfiguration == "")
            {
                text = "Status: " + TEXT_NO_VPN;
            }
            else if (mVpnStatus == GuiDefs.VpnConnectionStatus.CONNECTED)
            {
                text = "Status: Connected to " + configurationName() + " at " + mGateway;
            }
            else if (mVpnStatus == GuiDefs.VpnConnectionStatus.DEAD_PEER_DETECTED)
            {
                text = "Status: Connectivity problems with " + mGateway;
            }
            else if (mVpnStatus == GuiDefs.VpnConnectionStatus.RECONNECTING || mNegInProgress)
            {
                text = "Status: Connecting to " + configurationName() + "...";
            }
            else
            {
                text = "Status: Disconnected (" + configurationName() + ")";
            }
            // Appended to whichever state was chosen, e.g. "Status: No VPN, VPN disabled".
            return mVpnDisabled ? text + ", VPN disabled" : text;
        }

        private string configurationName()
        {
            NetControl.ConfProperties cp;
            // Falls back to the id when the configuration has no parsed properties, e.g. before
            // the rescan that follows its appearance.
            return mConfProperties.TryGetValue(mConfiguration, out cp) ? cp.GatewayName : mConfiguration;
        }

        /// <summary>
        /// The id of the selected row ("" for No VPN), or null when none is selected.
        /// </summary>
        private string selectedConfiguration()
        {
            // Tag stays null until refreshDisplay first fills the list.
            List<string> ids = mListConfigurations.Tag as List<string>;
            int index = mListConfigurations.SelectedIndex;
            if (ids == null || index < 0 || index >= ids.Count)
            {
                return null;
            }
            return ids[index];
        }

        private void refreshCertificates()
        {
            // The selection is kept by file name across the reload.
            string selected = mListCertificates.SelectedItem as string;
            mListCertificates.Items.Clear();
            try
            {
                List<string> certs = new List<string>();
                // Only files with the certificate suffix, listed by file name in ordinal order; a
                // missing certificate folder leaves the list empty.
                foreach (string file in Directory.GetFiles(GuiDefs.CERTIFICATE_PATH, "*" + GuiDefs.CERTIFICATE_SUFFIX))
                {
                    string[] parts = file.Split('\\', '/');
                    certs.Add(parts[parts.Length - 1]);
                }
                certs.Sort(StringComparer.Ordinal);
                foreach (string cert in certs)
                {
                    mListCertificates.Items.Add(cert);
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            if (selected != null && mListCertificates.Items.Contains(selected))
            {
                mListCertificates.SelectedItem = selected;
            }
        }

        private void mButtonGatewayConfiguration_Click(object sender, EventArgs e)
        {
            string config = selectedConfiguration();
            // No selection, or the No VPN row, falls back to the active configuration; if that is
            // also No VPN, the user is asked to pick one.
            if (String.IsNullOrEmpty(config))
            {
                config = getConfiguration();
            }
            if (config == "")
            {
                MessageBox.Show("Select a gateway first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string gatewayName;
            string configuration;
            // Parsed fresh because the parser keeps its results in static fields; the values are
            // copied out and Reset before the lock is left.
            lock (mParserLock)
            {
                if (!ConfigFileParser.Parse(config))
                {
                    MessageBox.Show("The configuration of " + config + " cannot be read.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                gatewayName = ConfigFileParser.Gateway();
                configuration = ConfigFileParser.GatewayConfiguration();
                ConfigFileParser.Reset();
            }
            // The window opens after mParserLock has been released.
            GatewayConfiguration.ShowGatewayConfiguration(gatewayName, configuration);
        }

        private void mButtonChangePassphrase_Click(object sender, EventArgs e)
        {
            string cert = mListCertificates.SelectedItem as string;
            if (cert == null)
            {
                MessageBox.Show("Select a certificate first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // ChangePassphraseDialog puts the certificate folder in front: "user.crt" -> "user.prv".
            ChangePassphraseDialog.ShowChangePassphraseDialog(
                Path.GetFileNameWithoutExtension(cert) + GuiDefs.PRIVATE_KEY_SUFFIX);
        }

        private void mButtonImportCertificate_Click(object sender, EventArgs e)
        {
            // Tells the wizard whether any certificate requests wait in the request folder; a
            // missing folder counts as none.
            bool requestsExist = Directory.Exists(GuiDefs.CERT_REQUEST_PATH)
                && Directory.GetFiles(GuiDefs.CERT_REQUEST_PATH, "*" + GuiDefs.CERT_REQUEST_SUFFIX).Length > 0;
            CertImportWizard.ShowCertImportWizard(this, requestsExist);
        }

        private void mButtonDiagnostics_Click(object sender, EventArgs e)
        {
            Diagnostics.ShowDiagnosticsDialog();
        }

        private void mButtonLogViewer_Click(object sender, EventArgs e)
        {
            LogViewerDialog.ShowLogViewerDialog();
        }

        private void PropertiesDialog_Activated(object sender, EventArgs e)
        {
            // Imports and passphrase changes happen in other windows.
            refreshCertificates();
        }

        private void mButtonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing by the user only hides the window; it is kept for the next showProperties.
        /// </summary>
        private void PropertiesDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closes from Application.Exit or system shutdown pass through, and so does the user's
            // close once mExiting is set.
            if (e.CloseReason == CloseReason.UserClosing && !mExiting)
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// components owns the timer, so disposing the form stops polling.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void initializeComponent()
        {
            mTimer = new Timer(components);
            mLabelConfigurations = new Label();
            mListConfigurations = new ListBox();
            mLabelStatus = new Label();
            mLabelMessage = new Label();
            mButtonGatewayConfiguration = new Button();
            mLabelCertificates = new Label();
            mListCertificates = new ListBox();
            mButtonChangePassphrase = new Button();
            mButtonImportCertificate = new Button();
            mButtonDiagnostics = new Button();
            mButtonLogViewer = new Button();
            mButtonClose = new Button();
            SuspendLayout();

            // Ticks every POLL_PM_STATUS_TIMEOUT ms on the UI thread; the constructor starts it.
            mTimer.Interval = POLL_PM_STATUS_TIMEOUT;
            mTimer.Tick += new EventHandler(mTimer_Tick);

            mLabelConfigurations.Text = "Gateways:";
            mLabelConfigurations.SetBounds(10, 10, 400, 16);
            mListConfigurations.Name = "mListConfigurations";
            mListConfigurations.SetBounds(10, 28, 460, 110);
            mLabelStatus.Name = "mLabelStatus";
            mLabelStatus.SetBounds(10, 142, 460, 16);
            mLabelMessage.Name = "mLabelMessage";
            mLabelMessage.SetBounds(10, 160, 460, 30);
            mButtonGatewayConfiguration.Name = "mButtonGatewayConfiguration";
            mButtonGatewayConfiguration.Text = "&Gateway Configuration...";
            mButtonGatewayConfiguration.SetBounds(10, 194, 170, 23);
            mButtonGatewayConfiguration.Click += new EventHandler(mButtonGatewayConfiguration_Click);

            mLabelCertificates.Text = "Certificates:";
            mLabelCertificates.SetBounds(10, 228, 400, 16);
            mListCertificates.Name = "mListCertificates";
            mListCertificates.SetBounds(10, 246, 460, 70);
            mButtonChangePassphrase.Name = "mButtonChangePassphrase";
            mButtonChangePassphrase.Text = "Change &Passphrase...";
            mButtonChangePassphrase.SetBounds(10, 320, 170, 23);
            mButtonChangePassphrase.Click += new EventHandler(mButtonChangePassphrase_Click);
            mButtonImportCertificate.Name = "mButtonImportCertificate";
            mButtonImportCertificate.Text = "&Import Certificate...";
            mButtonImportCertificate.SetBounds(190, 320, 170, 23);
            mButtonImportCertificate.Click += new EventHandler(mButtonImportCertificate_Click);

            mButtonDiagnostics.Name = "mButtonDiagnostics";
            mButtonDiagnostics.Text = "&Diagnostics...";
            mButtonDiagnostics.SetBounds(10, 356, 110, 23);
            mButtonDiagnostics.Click += new EventHandler(mButtonDiagnostics_Click);
            mButtonLogViewer.Name = "mButtonLogViewer";
            mButtonLogViewer.Text = "&Log Viewer...";
            mButtonLogViewer.SetBounds(130, 356, 110, 23);
            mButtonLogViewer.Click += new EventHandler(mButtonLogViewer_Click);
            mButtonClose.Name = "mButtonClose";
            mButtonClose.Text = "&Close";
            mButtonClose.SetBounds(390, 356, 80, 23);
            mButtonClose.Click += new EventHandler(mButtonClose_Click);

            ClientSize = new System.Drawing.Size(480, 390);
            Controls.AddRange(new Control[] { mLabelConfigurations, mListConfigurations, mLabelStatus,
                mLabelMessage, mButtonGatewayConfiguration, mLabelCertificates, mListCertificates,
                mButtonChangePassphrase, mButtonImportCertificate, mButtonDiagnostics, mButtonLogViewer, mButtonClose });
            // Escape acts as Close, which FormClosing turns into hiding the window.
            CancelButton = mButtonClose;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Icon = MainResources.application;
            Name = "PropertiesDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Melteto VPN Client Properties";
            FormClosing += new FormClosingEventHandler(PropertiesDialog_FormClosing);
            Activated += new EventHandler(PropertiesDialog_Activated);
            ResumeLayout(false);
        }

        #endregion
    }
}
