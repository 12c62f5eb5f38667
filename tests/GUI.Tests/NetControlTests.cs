/*
 * Starts GUI.exe with --netcontrol as a separate mono process under a fresh temporary root, then
 * drives it over local TCP. ProgramData, TEMP and the Mono registry path all point into that root.
 * start() launches the process, polls until port 13000 accepts, opens the notification port 13002
 * and consumes the greeting. Tests then chain command, answer and expect, each of which buffers a
 * channel's ASCII text until the wanted phrase shows up. Policy-manager events are raised by
 * writing files under pm_stub, and their effects are checked in log files with waitForLog. Dispose
 * kills the process if it is still running and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// The --netcontrol console as Program starts it: GUI.exe in its own process with the
    /// policy-manager stand-in, talked to on 127.0.0.1:13000 (commands), 13001 (statistics) and
    /// 13002 (notifications).
    /// </summary>
    [Collection("NetControl")]
    public class NetControlTests : IDisposable
    {
        /// <summary>
        /// GUI.exe is started from here, so it must sit beside the test assembly.
        /// </summary>
        private static readonly string sDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each test gets its own class instance and so its own root, which keeps configs, logs and
        /// registry data from leaking between tests.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "nc-" + Guid.NewGuid().ToString("N"));
        private Process mGui;
        private TcpClient mConsole;
        private TcpClient mNotif;
        /// <summary>
        /// Received text not yet consumed by expect, kept per channel so a prompt on one channel
        /// cannot satisfy a wait on the other.
        /// </summary>
        private StringBuilder mConsoleText = new StringBuilder();
        private StringBuilder mNotifText = new StringBuilder();

        /// <summary>
        /// The process sees this folder as its data folder because its ProgramData variable points
        /// to mRoot/ProgramData.
        /// </summary>
        private string vpnRoot
        {
            get { return Path.Combine(mRoot, "ProgramData", "Melteto", "VPN Client"); }
        }

        private void start()
        {
            // These folders exist before launch, and the environment variables below point the
            // process at them.
            Directory.CreateDirectory(Path.Combine(vpnRoot, "log"));
            Directory.CreateDirectory(Path.Combine(mRoot, "temp"));
            Directory.CreateDirectory(Path.Combine(mRoot, "registry", "LocalMachine"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "GUI.exe --netcontrol");
            info.WorkingDirectory = sDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["ProgramData"] = Path.Combine(mRoot, "ProgramData");
            info.EnvironmentVariables["TEMP"] = Path.Combine(mRoot, "temp");
            // Mono keeps its registry under this path, so LocalMachine writes made by the process
            // stay inside the test root.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(mRoot, "registry");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            mGui = Process.Start(info);
            // Stdout is redirected but never used; reading it asynchronously into an empty handler
            // keeps the pipe drained so the child cannot block on writes.
            mGui.OutputDataReceived += (sender, e) => { };
            mGui.BeginOutputReadLine();
            // Retries every 100 ms. The assert fails on the 301st attempt, so the service gets
            // about 30 seconds to start listening.
            for (int i = 0; mConsole == null; i++)
            {
                try
                {
                    mConsole = new TcpClient("127.0.0.1", 13000);
                }
                catch (SocketException)
                {
                    Assert.True(i < 300, "the console service did not start");
                    Thread.Sleep(100);
                }
            }
            // The notification port is connected only once the console port accepts, and without
            // retries.
            mNotif = new TcpClient("127.0.0.1", 13002);
            // Consuming the greeting leaves the console buffer empty for the first command.
            expect(mConsole, mConsoleText, "Welcome!");
        }

        /// <summary>
        /// Reads until the text has come, and returns everything read on that channel since the
        /// last call.
        /// </summary>
        private string expect(TcpClient client, StringBuilder text, string wanted)
        {
            byte[] buffer = new byte[4096];
            // One 20-second deadline covers the whole wait, however many reads it takes.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!text.ToString().Contains(wanted))
            {
                Assert.True(DateTime.Now < end, "no \"" + wanted + "\" in:\n" + text);
                // Reading only when bytes are available keeps Read from blocking past the
                // deadline.
                if (client.Available > 0)
                {
                    int count = client.GetStream().Read(buffer, 0, buffer.Length);
                    text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                }
                else
                {
                    Thread.Sleep(50);
                }
            }
            // The whole buffer is returned and cleared, including any text read past the wanted
            // phrase, so the next wait starts empty.
            string all = text.ToString();
            text.Clear();
            return all;
        }

        private string command(string line, string wanted)
        {
            // Commands and their replies both use the console channel; answer does the same on the
            // notification channel.
            send(mConsole, line);
            return expect(mConsole, mConsoleText, wanted);
        }

        private string answer(string line, string wanted)
        {
            send(mNotif, line);
            return expect(mNotif, mNotifText, wanted);
        }

        private static void send(TcpClient client, string line)
        {
            // Every line ends with a newline. Tests send "\"\"" to give an empty value.
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        private void writeOfficeConfig()
        {
            // The folder name 7 becomes the gateway number that LIST prints.
            string dir = Path.Combine(vpnRoot, "config", "7");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.xml"), ConfigTests.OFFICE_CONFIG);
        }

        public void Dispose()
        {
            // Tests that send QUIT GUI leave an already exited process, so Kill is skipped for
            // them.
            if (mGui != null && !mGui.HasExited)
            {
                mGui.Kill();
            }
            // Recursive delete of everything the process wrote under the root.
            Directory.Delete(mRoot, true);
        }

        [Fact]
        public void AddConnectsWithUserNameAndListsTheGatewayUntilQuit()
        {
            start();
            command("ADD 192.0.2.10 \"\" 0 RSA", "Authenticating with user name...");
            // The reply to ADD comes on the console, but the fingerprint question comes on the
            // notification channel.
            expect(mNotif, mNotifText, "Are you sure you want to connect to this gateway");
            answer("Y", "Enter user name");
            answer("alice", "Enter password:");
            // An empty password is refused and asked again.
            Assert.Contains("Authentication failed, try again.", answer("\"\"", "Enter user name"));
            answer("alice", "Enter password:");
            // The password is sent with send rather than answer because the next text to wait for
            // arrives on the console.
            send(mNotif, "secret");
            expect(mConsole, mConsoleText, "New VPN connection established.");
            expect(mConsole, mConsoleText, "is ready to use.");

            string list = command("LIST", "Current gateway address: 192.0.2.10");
            // Runs of spaces are matched with " +" because column padding depends on the entry's
            // width.
            Assert.Matches("1  \"192.0.2.10\" +192.0.2.10 \\(IPsec\\) +NONE  X T A C", list);
            Assert.Contains("Connected to 192.0.2.10.", command("STATUS", "Current status"));
            Assert.Contains("IKEv2 SA 192.0.2.10", command("STATS", "Path MTU"));
            using (TcpClient statistics = new TcpClient("127.0.0.1", 13001))
            {
                // The statistics port sends one report and closes, so ReadToEnd returns the full
                // report.
                Assert.Contains("IPsec SA 10.0.0.0/8", new StreamReader(statistics.GetStream()).ReadToEnd());
            }
            command("DISCONNECT", "Closed existing VPN connections.");
            Assert.Contains("No VPN connection.", command("STATUS", "Current status"));

            command("QUIT GUI", "Bye!");
            // QUIT GUI must end the process within 10 seconds.
            Assert.True(mGui.WaitForExit(10000));
        }

        [Fact]
        public void GatewayCommandsAnswerAsTheCodeSays()
        {
            writeOfficeConfig();
            start();
            // Waiting for "No VPN" works because that built-in entry is listed along with the
            // configured ones.
            Assert.Contains("7  \"Office\"         192.0.2.10 (IPsec),192.0.2.11 (IPsec)", command("LIST", "No VPN"));
            command("CHANGE Office", "Gateway changed to Office.");
            Assert.Contains("Unknown gateway Nope.", command("CHANGE Nope", "Error"));
            command("GW Office TCP 1", "TCP tunneling enabled for gateway Office.");
            Assert.Contains("Unknown TCP tunneling value 2.", command("GW Office TCP 2", "Error"));
            command("SETTING CRL-CHECK 1", "CRL check enabled.");
            command("CERT alice.crt Office", "Set certificate alice.crt for gateway Office.");
            command("ID alice.crt FQDN", "ID");
            Assert.Contains("FQDN", command("ID alice.crt", "Certificate ID to use with certificate alice.crt"));
            Assert.Contains("Invalid certificate ID type 2.", command("ID alice.crt 2", "Error"));
            Assert.Contains("Usage: ADD", command("ADD 1.2.3.4", "authentication is used."));
            Assert.Contains("Invalid TCP tunneling port x.", command("ADD 1.2.3.4 \"\" x RSA", "port"));
            // Office is switched away from being the current gateway before it is removed.
            command("CHANGE \"No VPN\"", "Gateway changed to No VPN.");
            command("REMOVE Office", "Gateway 7 removed.");
            Assert.DoesNotContain("Office", command("LIST", "No VPN"));
        }

        [Fact]
        public void PromptsComeUpAndTheAnswersReachThePolicyManager()
        {
            writeOfficeConfig();
            start();
            command("CHANGE Office", "Gateway changed to Office.");
            // A rejected fingerprint ends the attempt.
            command("CONNECT", "Connecting to gateway Office");
            expect(mNotif, mNotifText, "Are you sure you want to connect to this gateway");
            // A lowercase n rejects the fingerprint, and the console then reports the rejection.
            send(mNotif, "n");
            expect(mConsole, mConsoleText, "Gateway fingerprint rejected by user");
            command("CONNECT", "Connecting to gateway Office");
            answer("Y", "Enter user name");
            answer("bob", "Enter password:");
            send(mNotif, "pw");
            expect(mConsole, mConsoleText, "New VPN connection established.");

            // Files written under pm_stub make the policy-manager process raise events: backup_gw
            // holds an address, and an empty dead_peer signals a lost peer.
            string stub = Path.Combine(vpnRoot, "pm_stub");
            File.WriteAllText(Path.Combine(stub, "backup_gw"), "198.51.100.7\n");
            expect(mNotif, mNotifText, "Would you like to establish a connection to a backup gateway?");
            send(mNotif, "n");
            waitForLog("Backup gateway not used (declined by user)");
            File.WriteAllText(Path.Combine(stub, "dead_peer"), "");
            expect(mNotif, mNotifText, "Select S, R or C.");
            // STATUS still answers while the dead-peer question is waiting, and it reports the
            // problem.
            Assert.Contains("connectivity problems", command("STATUS", "Current status"));
            send(mNotif, "R");
            waitForLog("Tunnel to gateway 192.0.2.10 closed");
        }

        /// <summary>
        /// Rereads the log every 100 ms for up to 100 tries, about 10 seconds. The final assert
        /// prints the log text it last read.
        /// </summary>
        private void waitForLog(string wanted, string file = "policy_manager_current.log")
        {
            string log = "";
            for (int i = 0; i < 100 && !log.Contains(wanted); i++)
            {
                Thread.Sleep(100);
                log = File.ReadAllText(Path.Combine(vpnRoot, "log", file));
            }
            Assert.True(log.Contains(wanted), log);
        }

        [Fact]
        public void AStatisticsConnectionResetWithNoConsoleLeavesTheServiceRunning()
        {
            start();
            // Closing the console client is logged by the service in vpn_gui_current.log, which is
            // awaited before the reset.
            mConsole.Close();
            waitForLog("Console connection closed by remote host.", "vpn_gui_current.log");
            using (TcpClient reset = new TcpClient("127.0.0.1", 13001))
            {
                // Lingering with a zero timeout makes the close at the end of using send a reset
                // instead of a normal shutdown.
                reset.LingerState = new LingerOption(true, 0);
            }
            // Accepted after the reset one, so its report shows the service went on.
            using (TcpClient statistics = new TcpClient("127.0.0.1", 13001))
            {
                Assert.Contains("VPN Statistics:", new StreamReader(statistics.GetStream()).ReadToEnd());
            }
        }

        [Fact]
        public void RequestPassAndDiagnosticsUseTheHelperPrograms()
        {
            start();
            // Each REQUEST step waits for the next prompt on the console, ending with the
            // passphrase.
            command("REQUEST", "Enter Subject Name");
            command("CN=alice, O=example, C=FI", "Alternative Subject Type");
            command("EMAIL", "Alternative Subject Name");
            command("alice@example.com", "Private Key Length");
            command("2048", "Private Key Type");
            command("RSA", "Passphrase");
            string result = command("pw1", "Created private key file");
            string request = Directory.GetFiles(Path.Combine(vpnRoot, "certificate_requests"), "*.csr")[0];
            // With RFC2253 formatting openssl prints the subject without spaces after the commas,
            // which is what the next assert expects.
            string text = openssl("req -noout -subject -nameopt RFC2253 -text -in \"" + request + "\"");
            Assert.Contains("subject=CN=alice,O=example,C=FI", text);
            Assert.Contains("email:alice@example.com", text);

            // The request's key, encrypted with pw1, as a certificate's key.
            Directory.CreateDirectory(Path.Combine(vpnRoot, "certificates"));
            // The key is saved beside the request under the same name with .prv; PASS alice.crt
            // then works on certificates/alice.prv.
            File.Copy(Path.ChangeExtension(request, ".prv"), Path.Combine(vpnRoot, "certificates", "alice.prv"));
            Assert.Contains("Incorrect old passphrase.", command("PASS alice.crt wrong new1", "Error"));
            command("PASS alice.crt pw1 new1", "Passphrase changed successfully.");
            string key = Path.Combine(vpnRoot, "certificates", "alice.prv");
            // openssl exits non-zero when new1 cannot decrypt the key, and openssl() asserts exit
            // code 0.
            openssl("pkey -noout -passin pass:new1 -in \"" + key + "\"");

            // Each of these runs the full REQUEST dialog with an empty passphrase and returns the
            // text ending with the error.
            Assert.Contains("Invalid subject name.", failingRequest("CN=x, ZZ=bad", "EMAIL", "x@y"));
            Assert.Contains("Invalid subject name.", failingRequest("CN=bad=value", "EMAIL", "x@y"));
            Assert.Contains("Invalid alternative subject value.", failingRequest("CN=y", "EMAIL", "nope"));

            string diagnostics = Path.Combine(mRoot, "diagnostics");
            Directory.CreateDirectory(diagnostics);
            // The path is quoted because the temporary folder may contain spaces.
            command("DIAGNOSTICS \"" + diagnostics + "\"", "Created diagnostics file");
            // The first zip in the folder must hold collection.txt and at least one entry under
            // log/.
            using (ZipArchive zip = ZipFile.OpenRead(Directory.GetFiles(diagnostics, "*.zip")[0]))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "collection.txt");
                Assert.Contains(zip.Entries, e => e.FullName.StartsWith("log/"));
            }
        }

        private string failingRequest(string subject, string altType, string altValue)
        {
            command("REQUEST", "Enter Subject Name");
            command(subject, "Alternative Subject Type");
            command(altType, "Alternative Subject Name");
            command(altValue, "Private Key Length");
            command("2048", "Private Key Type");
            command("RSA", "Passphrase");
            return command("\"\"", "Error");
        }

        private static string openssl(string arguments)
        {
            // openssl is found on PATH. Stdout is read to the end before WaitForExit, so a full
            // pipe cannot stall the child.
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
