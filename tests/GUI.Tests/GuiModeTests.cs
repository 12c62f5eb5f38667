/*
 * Starts one GuiToGuiServer on a free loopback TCP port for the whole class and drives it with
 * GuiToGuiClient, as a second start of the GUI would, checking what reaches the properties window
 * and the policy manager. The static constructor writes configuration 1 with two SSL peers and
 * starts the server once. Each test gets a new PropertiesDialog stored in Program's static
 * propDialog field, and forwarded requests act on that window; Dispose resets the shared
 * PortalConfig and disposes the window. With no timer running, pollUntil calls the window's
 * private pollPolicyManager and pumps messages itself. The policy manager's side is watched
 * through its log file and prompted through trigger files under pm_stub.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// GUI mode: portal launchers, the GUI-to-GUI service and the properties
    /// window following the policy-manager stand-in (libipc.so).
    /// </summary>
    [Collection("Forms")]
    public class GuiModeTests : IDisposable
    {
        /// <summary>
        /// Endpoint address of the one server, with its port picked when the class is first used;
        /// every test connects here.
        /// </summary>
        private static readonly string sAddress;
        /// <summary>
        /// Held in a static field so one server serves every test in the class.
        /// </summary>
        private static readonly GuiToGuiServer sServer;
        /// <summary>
        /// Replaced for each test by the constructor and disposed in Dispose.
        /// </summary>
        private readonly PropertiesDialog mProperties;

        static GuiModeTests()
        {
            TestEnvironment.Init();
            writeConfig("1", "Office", "127.0.0.1", "127.0.0.2");
            // freePort lets the system pick an unused loopback port and releases it, so the server
            // can bind it right after.
            sAddress = "net.tcp://localhost:" + freePort() + "/GuiModeTests";
            sServer = new GuiToGuiServer(sAddress);
        }

        /// <summary>
        /// Each test has its own properties window, made on the thread that pumps its messages.
        /// </summary>
        public GuiModeTests()
        {
            mProperties = newProperties();
        }

        public void Dispose()
        {
            // PortalConfig.Instance is shared by all tests, so Reset keeps one test's parsed
            // launcher from reaching the next.
            PortalConfig.Instance.Reset();
            mProperties.Dispose();
        }

        /// <summary>
        /// Mono binds a P/Invoke when its caller is compiled: kept apart so that it comes after
        /// TestEnvironment.Init. Linking again also ends a "close" of the stand-in.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static PropertiesDialog newProperties()
        {
            PolicyManager.Init(false);
            PropertiesDialog properties = new PropertiesDialog();
            // propDialog is private and static, so reflection sets it; each test overwrites it
            // with its own window.
            typeof(GuiDefs).Assembly.GetType("GUI.Program").GetField("propDialog", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, properties);
            return properties;
        }

        private static int freePort()
        {
            // Port 0 asks the system for any unused port; the listener starts only to learn which
            // one, then stops at once.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void writeConfig(string id, string name, params string[] peers)
        {
            string dir = Path.Combine(TestEnvironment.VpnRoot, "config", id);
            Directory.CreateDirectory(dir);
            // name and each peer go into the XML unescaped, so they must not hold quotes, angle
            // brackets or ampersands.
            string xml = "<policy><ssl-tunnel name=\"" + name + "\">";
            foreach (string peer in peers)
            {
                // Every peer gets port 443, so an end-point matches a configuration written here
                // only at that port.
                xml += "<ssl-peer port=\"443\">" + peer + "</ssl-peer>";
            }
            File.WriteAllText(Path.Combine(dir, "config.xml"), xml + "</ssl-tunnel></policy>");
        }

        /// <summary>
        /// Polls the properties window as its timer would, pumping messages, until done() holds.
        /// </summary>
        private bool pollUntil(Func<bool> done)
        {
            // Up to 100 rounds about 100 ms apart, a little over ten seconds, before giving up
            // with false.
            for (int i = 0; i < 100; i++)
            {
                typeof(PropertiesDialog).GetMethod("pollPolicyManager", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(mProperties, null);
                Application.DoEvents();
                // done is checked after the poll and the message pump, so it sees what both have
                // just updated.
                if (done())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        // ---- rules: portal launchers ----

        [Theory]
        [InlineData("vpn://connect?gw=gw1&sid=abc&peer=127.0.0.1:443", true, 1)]
        [InlineData("vpn://connect?peer=127.0.0.1:443&sid=abc&gw=gw1&peer=localhost:8443;2;gw.test", true, 2)]
        [InlineData("vpn://connect?gw=gw1&sid=abc&peer=127.0.0.1:443;2", false, 0)]
        [InlineData("vpn://connect?gw=gw1&peer=127.0.0.1:443", false, 0)]
        [InlineData("vpn://connect?gw=gw1&sid=abc", false, 0)]
        [InlineData("vpn://disconnect?gw=gw1&sid=abc&peer=127.0.0.1:443", false, 0)]
        [InlineData("vpn://connect?gw=gw1&sid=abc&peer=127.0.0.1", false, 0)]
        [InlineData("vpn://connect?gw=gw1&sid=abc&peer=127.0.0.1:https", false, 0)]
        public void ParseUrl(string url, bool ok, int endPoints)
        {
            // The rows set out what a launcher URL must have: the connect action, gw, sid and at
            // least one peer as host and numeric port. Parameter order does not matter and peer
            // may repeat; a peer with two extra ';'-separated fields is accepted, one with a
            // single extra field fails the whole URL.
            PortalConfig pc = PortalConfig.Instance;
            pc.Reset();
            Assert.Equal(ok, pc.ParseUrl(url));
            // A second parse replaces the end-points of the first.
            Assert.Equal(ok, pc.ParseUrl(url));
            // Counted after the second parse: one peer gives 1 and two give 2, so results do not
            // pile up; a rejected URL leaves no end-points.
            Assert.Equal(endPoints, pc.getEndPoints().Count);
            if (ok)
            {
                Assert.Equal("gw1", pc.getGateway());
                // The sid value becomes the first end-point's one-time session id, read back
                // through getOts.
                Assert.Equal("abc", pc.getEndPoints()[0].getOts());
            }
        }

        /// <summary>
        /// A launcher gateway with a name and one SSL peer on port 443; the rows add to it or break
        /// it.
        /// </summary>
        private const string GW = "<gateway name='gw1'><data><ssl-peer port='443'>127.0.0.1</ssl-peer></data></gateway>";

        [Theory]
        [InlineData(GW + "<ot-session-id>a</ot-session-id>", true)]
        [InlineData(GW, false)]
        [InlineData(GW + "<ot-session-id></ot-session-id>", false)]
        [InlineData("<gateway><data><ssl-peer port='443'>127.0.0.1</ssl-peer></data></gateway><ot-session-id>a</ot-session-id>", false)]
        [InlineData("<gateway name='gw1'><data><ssl-peer>127.0.0.1</ssl-peer></data></gateway><ot-session-id>a</ot-session-id>", false)]
        [InlineData("<gateway name='gw1'>", false)]
        [InlineData("<gateway name='gw1'><data></data></gateway><ot-session-id>a</ot-session-id>", false)]
        public void ParseFile(string contents, bool ok)
        {
            // Each row is wrapped in a tunnel-launcher root and rewritten to the same file. Parse
            // succeeds only with a named gateway whose data holds an ssl-peer with a port,
            // followed by a non-empty ot-session-id; a missing or empty one, an unclosed element
            // or empty data all fail.
            string file = Path.Combine(TestEnvironment.Root, "launcher.xml");
            File.WriteAllText(file, "<tunnel-launcher>" + contents + "</tunnel-launcher>");
            PortalConfig.Instance.Reset();
            Assert.Equal(ok, PortalConfig.Instance.Parse(file));
        }

        [Theory]
        [InlineData("127.0.0.1:443", true)]
        [InlineData("localhost:65535", true)]
        [InlineData("127.0.0.1:0", false)]
        [InlineData("127.0.0.1:70000", false)]
        public void Validate(string peer, bool valid)
        {
            // ParseUrl must accept all four rows, so it only requires a numeric port; Validate
            // checks the range, passing 65535 and failing 0 and 70000.
            PortalConfig pc = PortalConfig.Instance;
            pc.Reset();
            Assert.True(pc.ParseUrl("vpn://connect?gw=gw1&sid=abc&peer=" + peer));
            Assert.Equal(valid, pc.Validate());
        }

        // ---- the running GUI and what a second start forwards to it ----

        [Fact]
        public void ServiceRunsOnlyWhereAGuiListens()
        {
            // Only sAddress has a server; a freshly released TCP port and a named-pipe address
            // with nothing listening must both give false rather than throw.
            Assert.True(GuiToGuiClient.ServiceRuns(sAddress));
            Assert.False(GuiToGuiClient.ServiceRuns("net.tcp://localhost:" + freePort() + "/GuiModeTests"));
            Assert.False(GuiToGuiClient.ServiceRuns("net.pipe://localhost/GuiModeTests"));
        }

        [Fact]
        public void ShowPropertiesShowsTheWindowAndClosingOnlyHidesIt()
        {
            // ShowProperties runs on another thread while this thread pumps messages; the wait
            // needs both the window to show and that call to return.
            Thread client = new Thread(() => new GuiToGuiClient(sAddress).ShowProperties());
            client.Start();
            Assert.True(pollUntil(() => mProperties.Visible && !client.IsAlive));
            // Close must only hide the window: it stays undisposed, so the same instance can be
            // shown again later.
            mProperties.Close();
            Application.DoEvents();
            Assert.False(mProperties.Visible);
            Assert.False(mProperties.IsDisposed);
        }

        [Fact]
        public void DisableAndEnableReachThePolicyManager()
        {
            // The VpnDisabled value the policy manager receives appears in its log, 1 after
            // disabling and 0 after enabling, which is how the test sees each request arrive.
            string log = Path.Combine(TestEnvironment.VpnRoot, "log", "policy_manager_current.log");
            new GuiToGuiClient(sAddress).DisableVpn(true);
            Assert.True(pollUntil(() => File.ReadAllText(log).Contains("VpnDisabled = 1")));
            new GuiToGuiClient(sAddress).DisableVpn(false);
            Assert.True(pollUntil(() => File.ReadAllText(log).Contains("VpnDisabled = 0")));
        }

        [Fact]
        public void LauncherForAConfiguredGatewayChangesToItAndConnects()
        {
            // The launcher's peer matches the second peer of configuration 1, so the window must
            // switch to that configuration and connect to that end-point, not the first.
            connect("127.0.0.2:443");
            Assert.True(pollUntil(() => mProperties.getConfiguration() == "1"
                && mProperties.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_CONNECTED
                && mProperties.getEndPoint().Equals(new EndPoint("127.0.0.2", 443))));
        }

        [Fact]
        public void LauncherForAnUnknownGatewayAddsAConfigurationForItsFirstEndPoint()
        {
            // Neither peer belongs to any configuration; a new one is expected for the first peer
            // and its port only, and none for the second.
            connect("127.0.0.9:8443&peer=127.0.0.8:443");
            Assert.True(pollUntil(() => Array.Exists(mProperties.getConfigurations(),
                c => mProperties.configHasGateway(c, "127.0.0.9", 8443, "test"))
                && mProperties.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_CONNECTED));
            Assert.False(Array.Exists(mProperties.getConfigurations(),
                c => mProperties.configHasGateway(c, "127.0.0.8", 443, "test")));
        }

        private static void connect(string peers)
        {
            // gw and sid are fixed; peers may hold several values joined by '&peer='. The URL must
            // parse and validate before it is forwarded, and Connect must return true.
            PortalConfig pc = PortalConfig.Instance;
            pc.Reset();
            Assert.True(pc.ParseUrl("vpn://connect?gw=g&sid=s1&peer=" + peers) && pc.Validate());
            Assert.True(new GuiToGuiClient(sAddress).Connect(pc));
        }

        // ---- the properties window and the screens it opens ----

        [Fact]
        public void PropertiesWindowShowsTheActiveConfigurationAndTheStatus()
        {
            connect("127.0.0.2:443");
            Label status = (Label)mProperties.Controls["mLabelStatus"];
            // The expected text uses EndPoint's own ToString for the end-point part, so it follows
            // that format.
            Assert.True(pollUntil(() => status.Text == "Status: Connected to Office at " + new EndPoint("127.0.0.2", 443)));
            ListBox list = (ListBox)mProperties.Controls["mListConfigurations"];
            // Rows start with the configuration id and its quoted name, and the connected one ends
            // with [active]; the No VPN row comes last.
            Assert.Contains(list.Items.Cast<string>(), row => row.StartsWith("1  \"Office\"  ") && row.EndsWith("  [active]"));
            Assert.Equal("No VPN", list.Items[list.Items.Count - 1]);
        }

        [Fact]
        public void DeadPeerIsAnsweredThroughTheConnectivityDialog()
        {
            string log = Path.Combine(TestEnvironment.VpnRoot, "log", "policy_manager_current.log");
            // Counts log lines holding a text, or 0 while the log does not exist; comparing counts
            // before and after ignores lines left by earlier tests.
            Func<string, int> lines = text => File.Exists(log) ? File.ReadAllText(log).Split('\n').Count(l => l.Contains(text)) : 0;
            string portalAuth = "Authenticated to 127.0.0.1 with the portal's one-time session id";
            int portalAuths = lines(portalAuth);
            connect("127.0.0.1:443");
            // The connect is queued: the window can show the end-point before the stand-in acts on it.
            Assert.True(pollUntil(() => lines(portalAuth) > portalAuths
                && mProperties.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_CONNECTED
                && mProperties.getEndPoint().Equals(new EndPoint("127.0.0.1", 443))));
            // Writing this file with a peer's address makes the window open ConnectivityDialog, as
            // answerConnectivity waits for.
            string trigger = Path.Combine(TestEnvironment.VpnRoot, "pm_stub", "dead_peer");
            // Each connection attempt logs a "Connecting to gateway" line; the trailing space
            // stops longer addresses that start with the same digits from counting.
            Func<int> attempts = () => lines("Connecting to gateway 127.0.0.1 ");
            Directory.CreateDirectory(Path.GetDirectoryName(trigger));
            try
            {
                // Reconnect: a new attempt at the same end-point, which answers again.
                int before = attempts();
                answerConnectivity(trigger, "mRadioCurrent");
                // Removed before waiting, so the reconnect to the same end-point is not met by the
                // trigger again.
                File.Delete(trigger);
                Assert.True(pollUntil(() => attempts() == before + 1
                    && mProperties.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_CONNECTED));
                // Next end-point (the default with two end-points).
                answerConnectivity(trigger, "mRadioNext");
                Assert.True(pollUntil(() => mProperties.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_CONNECTED
                    && mProperties.getEndPoint().Equals(new EndPoint("127.0.0.2", 443))));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so this cleanup holds whether or
                // not a step failed.
                File.Delete(trigger);
            }
        }

        /// <summary>
        /// Writes the trigger, waits for the dialog, picks an answer by radio-button name and
        /// clicks OK; the dialog must already be closed when PerformClick returns.
        /// </summary>
        private void answerConnectivity(string trigger, string radio)
        {
            File.WriteAllText(trigger, "127.0.0.1");
            Assert.True(pollUntil(() => openForm("ConnectivityDialog") != null));
            Form dialog = openForm("ConnectivityDialog");
            ((RadioButton)dialog.Controls[radio]).Checked = true;
            ((Button)dialog.Controls["mButtonOK"]).PerformClick();
            Assert.Null(openForm("ConnectivityDialog"));
        }

        [Fact]
        public void GatewayConfigurationShowsTheSelectedGatewaysSections()
        {
            mProperties.showProperties();
            ListBox list = (ListBox)mProperties.Controls["mListConfigurations"];
            list.SelectedIndex = 0;
            ((Button)mProperties.Controls["mButtonGatewayConfiguration"]).PerformClick();
            // Found by form name among open forms; the tree's first node is Gateway, holding the
            // name and one node per end-point.
            Form screen = openForm("GatewayConfiguration");
            Assert.Equal("Office Configuration", screen.Text);
            TreeView tree = (TreeView)screen.Controls["mTreeConfiguration"];
            Assert.Equal("Gateway", tree.Nodes[0].Text);
            Assert.Equal("Name: Office", tree.Nodes[0].Nodes[0].Text);
            Assert.Contains(tree.Nodes[0].Nodes.Cast<TreeNode>(), n => n.Text == "End-Point: 127.0.0.2:443 (SSL)");
            screen.Close();
            mProperties.Close();
        }

        [Fact]
        public void CloseGuiFromThePolicyManagerEndsTheGui()
        {
            // An empty close_gui file is enough; the window setting its private mExiting flag is
            // taken as the sign that the request arrived.
            string trigger = Path.Combine(TestEnvironment.VpnRoot, "pm_stub", "close_gui");
            Directory.CreateDirectory(Path.GetDirectoryName(trigger));
            File.WriteAllText(trigger, "");
            Assert.True(pollUntil(() => (bool)typeof(PropertiesDialog).GetField("mExiting", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(mProperties)));
        }

        /// <summary>
        /// Matches Form.Name, not the caption, and returns the first match or null.
        /// </summary>
        private static Form openForm(string name)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.Name == name)
                {
                    return form;
                }
            }
            return null;
        }
    }
}
