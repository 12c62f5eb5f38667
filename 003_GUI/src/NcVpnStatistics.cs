/*
 * Builds a plain-text VPN statistics report from values read through PolicyManager and streams it
 * line by line to a caller-supplied network stream. DisplayStatistics stores the stream in a
 * static field and fetches the general counters. It then prints the VIP, IKE and IPsec sections in
 * that order. Each section helper queries PolicyManager by index and passes the results to a
 * formatter, and every formatter emits text only through write. write logs each line, frames it as
 * "* text\n", ASCII-encodes it and sends it to the stored stream, which is cleared when the report
 * ends.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace GUI
{
    class NcVpnStatistics
    {
        /// <summary>
        /// The only link between DisplayStatistics and write; it is non-null only while a report is
        /// being produced, and being static it is shared by every call.
        /// </summary>
        static NetworkStream mOutStream = null;

        public static void DisplayStatistics(NetworkStream outputStream)
        {
            uint iked_sa = 0, iked_sa_failed = 0, ipsecd_sa = 0, ipsecd_sa_failed = 0;
            // The SSL count returned here goes unused.
            uint num_ssls = 0, num_ikes = 0, num_ipsecs = 0;

            // With a null stream each write would throw and only be logged, so the method returns
            // before querying anything.
            if (outputStream == null) return;
            mOutStream = outputStream;

            // The return value is not checked, so the zero initial values are what gets printed if
            // the call leaves them untouched; num_ikes and num_ipsecs bound the per-SA loops
            // below.
            PolicyManager.GetGeneralVpnStats(ref iked_sa,
                                                ref iked_sa_failed,
                                                ref ipsecd_sa,
                                                ref ipsecd_sa_failed,
                                                ref num_ikes,
                                                ref num_ipsecs,
                                                ref num_ssls);

            write("VPN Statistics:");
            write("===============");
            // {0,-6} left-aligns each count in six characters so the second column lines up, e.g.
            // 12 becomes "12    "; counts longer than six digits push the column right.
            write(string.Format("IKE SA done:   {0,-6}   IPsec SA done:   {1,-6}",
                iked_sa.ToString(), ipsecd_sa.ToString()));
            write(string.Format("IKE SA failed: {0,-6}   IPsec SA failed: {1,-6}",
                iked_sa_failed.ToString(), ipsecd_sa_failed.ToString()));
            // The section order here fixes the order in the output: VIP block, then every IKE SA,
            // then every IPsec SA.
            displayVIPStatistics();
            displayIkeStatistics(num_ikes);
            displayIPsecStatistics(num_ipsecs);

            // Reset so write has no stream outside a report.
            mOutStream = null;
        }

        private static void displayIkeStatistics(uint num_ikes)
        {
            // Indices 0 to num_ikes-1 are queried one by one, and an index whose query does not
            // return exactly 1 is skipped, so fewer SAs than num_ikes can be printed.
            for (uint i = 0; i < num_ikes; i++)
            {
                uint version = 0;
                uint id = 0;
                // New builders each iteration, so no text from the previous SA can carry into this
                // one.
                StringBuilder createdAt = new StringBuilder(16);
                StringBuilder gwAddr = new StringBuilder(64);
                StringBuilder authMethod = new StringBuilder(32);
                StringBuilder expiresIn = new StringBuilder(32);
                StringBuilder encrypt = new StringBuilder(20);
                StringBuilder mac = new StringBuilder(20);
                StringBuilder prf = new StringBuilder(20);
                StringBuilder sPort = new StringBuilder(16);
                // Nonzero makes displayIKE label sPort as the local port, zero as the TCP
                // tunneling port.
                uint portIsLocal = 0;

                // This call takes authMethod before expiresIn while displayIKE takes them the
                // other way round; the call below passes them in displayIKE's order, so keep the
                // two lists in step when editing.
                if (PolicyManager.GetIkeVpnStats(i,
                                                    ref id,
                                                    ref version,
                                                    createdAt,
                                                    gwAddr,
                                                    authMethod,
                                                    expiresIn,
                                                    encrypt,
                                                    mac,
                                                    prf,
                                                    sPort,
                                                    ref portIsLocal) == 1)
                {
                    displayIKE(version,
                               createdAt.ToString(),
                               gwAddr.ToString(),
                               expiresIn.ToString(),
                               authMethod.ToString(),
                               encrypt.ToString(),
                               mac.ToString(),
                               prf.ToString(),
                               sPort.ToString(),
                               portIsLocal != 0);
                }
            }
        }

        private static void displayIPsecStatistics(uint num_ipsecs)
        {
            // The int counter is compared with a uint count and cast to uint for the query.
            for (int i = 0; i < num_ipsecs; i++)
            {
                uint id = 0;
                StringBuilder localSelector = new StringBuilder(128);
                StringBuilder remoteSelector = new StringBuilder(128);
                uint rekeys = 0;
                StringBuilder gwAddr = new StringBuilder(64);
                StringBuilder expiresSec = new StringBuilder(32);
                ulong expiresBytes = 0;
                StringBuilder spiEspIn = new StringBuilder(16);
                StringBuilder spiEspOut = new StringBuilder(16);
                StringBuilder IPcomp = new StringBuilder(16);
                StringBuilder encrypt = new StringBuilder(20);
                StringBuilder mac = new StringBuilder(20);
                ulong outPackets = 0;
                ulong inPackets = 0;
                ulong droppedPackets = 0;
                uint pmtuDisabled = 0;
                uint pmtu = 0;

                // Here inPackets comes before outPackets, while displayIPSec expects outPackets
                // first; the call below already swaps them into displayIPSec's order.
                if (PolicyManager.GetIpsecVpnStats((uint)i,
                                                   ref id,
                                                   localSelector,
                                                   remoteSelector,
                                                   expiresSec,
                                                   ref expiresBytes,
                                                   spiEspIn,
                                                   spiEspOut,
                                                   ref rekeys,
                                                   gwAddr,
                                                   IPcomp,
                                                   encrypt,
                                                   mac,
                                                   ref inPackets,
                                                   ref outPackets,
                                                   ref droppedPackets,
                                                   ref pmtuDisabled,
                                                   ref pmtu) == 1)
                {
                    displayIPSec(localSelector.ToString(),
                                 remoteSelector.ToString(),
                                 gwAddr.ToString(),
                                 rekeys,
                                 expiresSec.ToString(),
                                 expiresBytes,
                                 spiEspIn.ToString(),
                                 spiEspOut.ToString(),
                                 IPcomp.ToString(),
                                 encrypt.ToString(),
                                 mac.ToString(),
                                 outPackets,
                                 inPackets,
                                 droppedPackets,
                                 pmtuDisabled,
                                 pmtu);
                }
            }
        }

        private static void displayVIPStatistics()
        {
            uint vipConfigured = 0;
            StringBuilder vipAddress = new StringBuilder(64);
            uint mtu = 0;
            uint num_dhcp = 0;
            uint num_dns = 0;
            uint num_wins = 0;
            string[] dhcps = null;
            string[] dnss = null;
            string[] winss = null;

            // One builder is reused for every DHCP, DNS and WINS query, and each result is copied
            // out with ToString right after its call.
            StringBuilder attrServer = new StringBuilder(64);
            // The counts filled here size the three server arrays, and the return value is not
            // checked.
            PolicyManager.GetVipVpnStats(ref vipConfigured,
                                         vipAddress,
                                         ref mtu,
                                         ref num_dhcp,
                                         ref num_dns,
                                         ref num_wins);

            if (num_dhcp > 0)
            {
                dhcps = new string[num_dhcp];
                for (ushort i = 0; i < num_dhcp; i++)
                {
                    // When a lookup returns 0 the slot stays null, and the printed line then ends
                    // after "DHCP: " because string concatenation treats null as empty.
                    if (PolicyManager.GetVipDhcp(i, attrServer) != 0)
                    {
                        dhcps[i] = attrServer.ToString();
                    }
                }
            }

            if (num_dns > 0)
            {
                dnss = new string[num_dns];
                for (ushort i = 0; i < num_dns; i++)
                {
                    if (PolicyManager.GetVipDns(i, attrServer) != 0)
                    {
                        dnss[i] = attrServer.ToString();
                    }
                }
            }

            if (num_wins > 0)
            {
                winss = new string[num_wins];
                for (ushort i = 0; i < num_wins; i++)
                {
                    if (PolicyManager.GetVipWins(i, attrServer) != 0)
                    {
                        winss[i] = attrServer.ToString();
                    }
                }
            }

            // Only exactly 1 counts as configured; any other value prints "No VIP configured", and
            // the server lists fetched above are then not printed.
            if (vipConfigured == 1)
            {
                write("");
                write("VIP " + vipAddress.ToString());
                write("   MTU: " + mtu.ToString());

                // When num_dhcp is 0, dhcps is still null, but the loop body never runs, so it is
                // not dereferenced.
                for (int i = 0; i < num_dhcp; i++)
                {
                    write("   DHCP: " + dhcps[i]);
                }

                for (int i = 0; i < num_dns; i++)
                {
                    write("   DNS: " + dnss[i]);
                }

                for (int i = 0; i < num_wins; i++)
                {
                    write("   WINS: " + winss[i]);
                }
            }
            else
            {
                write("");
                write("No VIP configured");
            }
        }

        private static void displayIKE(uint pVersion,
                                       string pCreatedAt,
                                       string pGwAddr,
                                       string pExpiresIn,
                                       string pAuthentication,
                                       string pEncrypt,
                                       string pMac,
                                       string pPrf,
                                       string pPort,
                                       bool pPortIsLocal)
        {
            write("");
            // For example, version 2 prints "IKEv2 SA " followed by the gateway text.
            write("IKEv" + pVersion.ToString() + " SA " + pGwAddr);
            write("   Created at: " + pCreatedAt);
            write("   Expires in: " + pExpiresIn);
            write("   Authentication method: " + pAuthentication);
            // The same port value is printed under one of two labels depending on the flag.
            if (pPortIsLocal)
            {
                write("   Local port: " + pPort);
            }
            else
            {
                write("   TCP tunneling port: " + pPort);
            }
            write("   Encrypt algorithm: " + pEncrypt);
            write("   MAC algorithm: " + pMac);
            write("   PRF algorithm: " + pPrf);
        }

        private static void displayIPSec(string pLocalSelector,
                                         string pRemoteSelector,
                                         string pGwAddr,
                                         uint pRekeys,
                                         string pExpiresSec,
                                         ulong pExpiresBytes,
                                         string pSpiEspIn,
                                         string pSpiEspOut,
                                         string pIPcomp,
                                         string pEncrypt,
                                         string pMac,
                                         ulong pOutPackets,
                                         ulong pInPackets,
                                         ulong pDroppedPackets,
                                         uint pPmtuDisabled,
                                         uint pPmtu)
        {
            write("");
            write("IPsec SA " + pRemoteSelector);
            write("   Local selector: " + pLocalSelector);
            write("   Gateway: " + pGwAddr);
            write("   Num. of rekeys: " + pRekeys.ToString());
            write("   Expires in (time): " + pExpiresSec);
            // The byte-limit line is left out entirely when the value equals ulong.MaxValue.
            if (pExpiresBytes != ulong.MaxValue)
            {
                write("   Expires in (bytes): " + pExpiresBytes.ToString());
            }
            write("   SPI (In / Out): " + pSpiEspIn + " / " + pSpiEspOut);
            write("   Compression algorithm: " + pIPcomp);
            write("   Encrypt algorithm: " + pEncrypt);
            write("   MAC algorithm: " + pMac);
            write("   Sent packets: " + pOutPackets.ToString());
            write("   Received packets: " + pInPackets.ToString());
            write("   Dropped packets: " + pDroppedPackets.ToString());
            // The disabled flag wins over the value: nonzero prints "disabled" whatever pPmtu
            // holds; otherwise 0 prints the ICMP message and anything else prints the number, e.g.
            // 1400 gives "   Path MTU: 1400".
            write("   Path MTU: " + (pPmtuDisabled != 0 ? "disabled" :
                                     (pPmtu == 0 ? "No ICMP messages received" :
                                                   pPmtu.ToString())));
        }

        private static void write(string message)
        {
            // Logging happens before sending, so the line reaches the log even when the stream
            // write fails.
            GuiCommon.LogMessage("STATS-OUT: " + message);

            // On the wire each line becomes, e.g., "* VPN Statistics:\n", and write("") gives "*
            // \n".
            message = "* " + message + "\n";
            // Encoding.ASCII replaces any non-ASCII character with '?'.
            byte[] messageArray = Encoding.ASCII.GetBytes(message);

            try
            {
                mOutStream.Write(messageArray, 0, messageArray.Length);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the report goes on, and each later
                // line tries the stream again.
                GuiCommon.LogMessage(e);
            }            
        }
    }
}
