/*
 * Writes three policy files under the test VPN root (a complete IPsec policy, an SSL-only policy
 * and one cut off mid-tag), then checks what ConfigFileParser reports for each and how
 * StartupConfig keeps per-configuration choices. The constructor runs before every test, so each
 * fact starts from freshly written files. The parser's results are read back through static calls,
 * and each Parse replaces what the previous one left, so the order of calls inside the first fact
 * matters. Membership in the NetControl collection makes xUnit run these tests one after another
 * with the other classes in that collection.
 */
using System.IO;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// The configuration files the console and the properties window read: the policy file
    /// (ConfigFileParser) and the GUI's own choices per configuration (StartupConfig).
    /// </summary>
    [Collection("NetControl")]
    public class ConfigTests
    {
        /// <summary>
        /// The only tcpencap element sits inside the XML comment in params, yet the test expects
        /// TCP encapsulation and port 8080 from it. The xauth flag should make XAuthAvailable true,
        /// and the two peer elements should give two end-points.
        /// </summary>
        public const string OFFICE_CONFIG = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<!DOCTYPE policy SYSTEM ""policy.dtd"">
<policy>
  <params><ca file=""gw-ca.pem""/>
    <!--sg-extension-2><tcpencap peer-port=""8080""><peer>192.0.2.10</peer></tcpencap></sg-extension-2--></params>
  <tunnel name=""Office"" flags=""xauth-methods ikev1 ikev2"" transform=""esp aes sha2"">
    <peer>192.0.2.10</peer><peer>192.0.2.11</peer><ike-algorithms>aes sha2</ike-algorithms></tunnel>
  <rule><local-stack direction=""from""/><dst>ipv4(10.0.0.0/8)</dst></rule>
</policy>";

        public ConfigTests()
        {
            // Init comes before write, which builds its paths from TestEnvironment.VpnRoot.
            TestEnvironment.Init();
            write("7", OFFICE_CONFIG);
            write("8", "<policy><ssl-tunnel name=\"SSL Office\"><ssl-peer port=\"443\">vpn.example.test</ssl-peer></ssl-tunnel></policy>");
            // Configuration 9 stops inside an attribute, so it is not well-formed; it checks that
            // a failed parse leaves nothing behind.
            write("9", "<policy><tunnel name=");
        }

        /// <summary>
        /// Each configuration id gets its own directory holding config.xml. CreateDirectory does
        /// nothing when the directory exists and WriteAllText overwrites, so rerunning this for
        /// every test gives the same files.
        /// </summary>
        private static void write(string id, string text)
        {
            string dir = Path.Combine(TestEnvironment.VpnRoot, "config", id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.xml"), text);
        }

        [Fact]
        public void ParserReadsIpsecAndSslPoliciesAndResetsOnFailure()
        {
            // Gateway is expected to return the tunnel's name attribute.
            Assert.True(ConfigFileParser.Parse("7"));
            Assert.Equal("Office", ConfigFileParser.Gateway());
            // Two peer elements in the one tunnel give two end-points; index 1 is the second peer,
            // printed with its protocol in brackets.
            Assert.Equal(2, ConfigFileParser.EndPoints().Count);
            Assert.Equal("192.0.2.11 (IPsec)", ConfigFileParser.EndPoints()[1].ToString());
            Assert.True(ConfigFileParser.XAuthAvailable());
            Assert.True(ConfigFileParser.TcpEncapsulationAvailable());
            Assert.Contains("TCP tunneling port: 8080", ConfigFileParser.GatewayConfiguration());
            // The CA file comes back as a path, so only its ending is checked; Single also demands
            // exactly one CA file.
            Assert.EndsWith("gw-ca.pem", Assert.Single(ConfigFileParser.CaFiles()));

            // Parsing configuration 8 must replace configuration 7's results: one SSL end-point
            // printed as host:port, and no xauth any more.
            Assert.True(ConfigFileParser.Parse("8"));
            Assert.Equal("vpn.example.test:443 (SSL)", Assert.Single(ConfigFileParser.EndPoints()).ToString());
            Assert.False(ConfigFileParser.XAuthAvailable());

            // A failed parse, from broken XML or from a missing directory, must clear the earlier
            // end-points and leave Gateway as an empty string rather than the last name.
            Assert.False(ConfigFileParser.Parse("9"));
            Assert.Empty(ConfigFileParser.EndPoints());
            Assert.False(ConfigFileParser.Parse("missing"));
            Assert.Equal("", ConfigFileParser.Gateway());
        }

        [Fact]
        public void StartupChoicesDefaultToUserNameAndFirstEndPointAndSurviveARestart()
        {
            // With nothing stored for configuration 8, the certificate is empty and the end-point
            // falls back to the first one in its policy file; an unknown configuration gives an
            // end-point with an empty address, not null.
            StartupConfig.ReadConfig();
            Assert.Equal("", StartupConfig.GetSelectedCertificate("8"));
            Assert.Equal("vpn.example.test:443 (SSL)", StartupConfig.GetSelectedEndPoint("8").ToString());
            Assert.Equal("", StartupConfig.GetSelectedEndPoint("missing").getAddress());

            // ReadConfig is called again after setting, as a restart would, so the choices must
            // come back from what was stored.
            StartupConfig.SetSelectedCertificate("7", "alice.crt");
            StartupConfig.SetSelectedEndPoint("7", "192.0.2.11", 0);
            StartupConfig.ReadConfig();
            Assert.Equal("alice.crt", StartupConfig.GetSelectedCertificate("7"));
            Assert.Equal("192.0.2.11 (IPsec)", StartupConfig.GetSelectedEndPoint("7").ToString());
        }
    }
}
