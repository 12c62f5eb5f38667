using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace GUI
{
    public static class ConfigFileParser
    {
        // Supported version in config file meta tags
        private const int SG_EXTENSION_SUPPORTED_VERSION = 4;

        // Tag strings
        private const string mStrDtdStart   = "<!DOCTYPE";
        private const string mStrDtdEnd     = ">";
        /// <summary>
        /// Looked for as a plain substring anywhere in the tunnel flags attribute to turn on XAuth.
        /// </summary>
        private const string mStrXAuth      = "xauth-methods";
        // Elements
        private const string mElementCa         = "ca";
        private const string mElementParams     = "params";
        private const string mElementPeer       = "peer";
        private const string mElementTcpEncaps  = "tcpencap";
        private const string mElementTunnel     = "tunnel";
        private const string mElementSslTunnel  = "ssl-tunnel";
        private const string mElementSslPeer    = "ssl-peer";
        private const string mElementCipherSuites = "cipher-suite";
        private const string mElementIkeAlg     = "ike-algorithms";
        private const string mElementIkeVersions= "ike-versions";
        private const string mElementRule       = "rule"; // Child of comp-list
        private const string mElementDst        = "dst"; // Child of rule
        private const string mElementLocalStack = "local-stack"; 
        private const string mElementBackupGw   = "backup-gateway";
        private const string mElementEndPoint   = "end-point";
        private const string mElementSecurityChecks = "security-checks";
        private const string mElementScAntiVirus    = "antivirus";
        private const string mElementScFireWall     = "firewall";
        private const string mElementScWindowsUpdate= "windows-update";
        private const string mElementSgFlags = "sg-flags";
        // Attributes
        private const string mAttrFile      = "file";
        private const string mAttrFlags     = "flags";
        private const string mAttrName      = "name";
        private const string mAttrPort      = "port";
        private const string mAttrAddress   = "address";
        private const string mAttrEnabled   = "enabled";
        private const string mAttrTransform = "transform";
        private const string mAttrDirection = "direction";
        private const string mAttrPeerPort = "peer-port";
        // Values
        private static Collection<string> mValueCas;
        private static Collection<GUI.EndPoint> mValueEndPoints;
        private static Collection<string> mValueNetworks;
        private static string mValueGw = "";
        private static bool mValueXAuth = false;
        private static bool mValueTcpEncaps = false;
        private static Collection<BackupGateway> mValueBackupGws = null;
        private static bool mValueAntiVirus = false;
        private static bool mValueFireWall = false;
        private static bool mValueWindowsUpdate = false;
        private static bool mValueIKEv1Supported = false;
        private static bool mValueIKEv2Supported = false;
        private static string mValueIKECiphers = "";
        private static string mValueIKEDigests = "";
        private static string mValueIPsecCiphers = "";
        private static string mValueIPsecDigests = "";
        private static string mValueIPsecCompress = "";
        private static Collection<string> mValueCipherSuites;
        private static Collection<TcpEncapEndPoint> mValueTcpEndPoints = null;

        /// <summary>
        /// The collections are created once here; Reset only clears them, so a collection returned
        /// by EndPoints stays the same object across parses and is emptied and refilled by each new
        /// Parse.
        /// </summary>
        static ConfigFileParser()
        {
            mValueCas = new Collection<string>();
            mValueEndPoints = new Collection<GUI.EndPoint>();
            mValueNetworks = new Collection<string>();
            mValueBackupGws = new Collection<BackupGateway>();
            mValueCipherSuites = new Collection<string>();
            mValueTcpEndPoints = new Collection<TcpEncapEndPoint>();
        }

        /// <summary>
        /// parse: Parses a policy file to extract end-points and authentication information.
        ///        Also resets all values if parsing fails.
        /// </summary>
        /// <param name="confDir">Configuration directory name</param>
        public static bool Parse(string confDir)
        {
				// Read the file.
				string lContents;
            try
            {
                // The path is built as CONFIGURATION_PATH + confDir + "\config.xml" with no
                // separator inserted between the first two parts; FileShare.Read lets other
                // readers open the file at the same time.
                using(StreamReader isr = new StreamReader(File.Open(GuiDefs.CONFIGURATION_PATH + confDir + "\\config.xml", FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					lContents = isr.ReadToEnd();
				}
            }
            catch(Exception e)
            {
                // Resetting here keeps the accessors from reporting values left over from an
                // earlier successful Parse.
                System.Console.WriteLine("Error while opening XML file: " + e.Message);
                Reset();
                return false;
            }

				// We cannot pass the policy file DTD directly so we remove it first
				string[] lDTDSeparator = { mStrDtdStart };
            // Splitting on "<!DOCTYPE" gives the text before and after it; for "<?xml?><!DOCTYPE
            // x><policy>" the pieces are "<?xml?>" and " x><policy>", and dropping up to the first
            // '>' leaves "<?xml?><policy>".
            string[] lSubString = lContents.Split(lDTDSeparator, StringSplitOptions.None);
            if (lSubString.Length > 1 )
            {
                // IndexOf gives -1 when no '>' follows, so lIndexOfEnd becomes 0 and the contents
                // stay unchanged.
                int lIndexOfEnd = lSubString[1].IndexOf(mStrDtdEnd) + 1;
                if (lIndexOfEnd > 0)
                {
                    lContents = lSubString[0] + lSubString[1].Substring(lIndexOfEnd);
                }
            }

				// Remove our extensions from the policy
            // First meta tag
            lContents = lContents.Replace("<!--sg-extension>", "");
            // Removing both wrapper tags turns commented-out markup into ordinary elements;
            // without this the reader would see only a comment node and skip that content.
            lContents = lContents.Replace("</sg-extension-->", "");

            // Subsequent meta tags
            for (int lVersion = 2; lVersion <= SG_EXTENSION_SUPPORTED_VERSION; lVersion++)
            {
                // For version 3 the tags are "<!--sg-extension-3>" and "</sg-extension-3-->";
                // versions 2 through 4 are unwrapped in turn.
                string lBeginTag = "<!--sg-extension-" + lVersion + ">";
                string lEndTag = "</sg-extension-" + lVersion + "-->";
                lContents = lContents.Replace(lBeginTag, "");
                lContents = lContents.Replace(lEndTag, "");
            }

				// Construct a reader based from the contents string
            XmlReader lReader = XmlReader.Create(new StringReader(lContents));

				// Reset all values before parsing
            Reset();
            try
            {
                // Only element start tags are dispatched; end tags, text and comment nodes fall
                // through the loop.
                while (lReader.Read())
                {
                    if (lReader.NodeType == XmlNodeType.Element)
                    {
                        switch (lReader.Name)
                        {
								case mElementParams:
									{
										// Consumes nodes up to the next node named params,
										// normally its closing tag, so the outer loop resumes
										// after the block.
										while (lReader.Read() && !lReader.Name.Equals(mElementParams))
										{
											switch (lReader.Name)
											{
												case mElementCa: // Certification authority file name
													if (lReader.MoveToAttribute(mAttrFile))
													{
														// With confDir "office" and file "ca.pem" the stored
														// path is "office\ca.pem".
														mValueCas.Add(confDir + "\\" + lReader.Value);
													}
													// Returning from the attribute to the element node
													// makes the next Read continue after the element
													// instead of from an attribute.
													lReader.MoveToElement(); // Move back to the params element
													break;
												case mElementTcpEncaps: // TCP tunneling info
													{
														// The presence of tcpencap alone turns encapsulation
														// on, even when no address and port pair is recorded
														// below.
														mValueTcpEncaps = true;
														string lEndPoint = "";
														string lPeerPort = "";
														while (lReader.MoveToNextAttribute())
														{
															if (lReader.Name == mAttrPeerPort)
															{
																lPeerPort = lReader.Value;
															}
														}
														lReader.MoveToElement(); // Move back to the parent element
														// ReadSubtree covers only this element and its
														// descendants; closing it leaves the outer reader at
														// the element's end, so the params loop carries on
														// after it.
														XmlReader lTcpReader = lReader.ReadSubtree();
														while (lTcpReader.Read())
														{
															if (lTcpReader.NodeType == XmlNodeType.Element && lTcpReader.Name == mElementPeer)
															{
																// With several peer elements the last one read is
																// kept.
																lEndPoint = lTcpReader.ReadString();
															}
														}
														lTcpReader.Close();
														// A pair is stored only when both address and
														// peer-port are non-empty; GatewayConfiguration
														// later matches it to an IPsec end-point by address.
														if (!String.IsNullOrEmpty(lEndPoint) && !String.IsNullOrEmpty(lPeerPort))
														{
															mValueTcpEndPoints.Add(new TcpEncapEndPoint(lEndPoint, lPeerPort));
														}
													}
													break;
											}
										}
									}
									break;
								case mElementTunnel: // IPsec tunnel properties
									{
										// Read tunnel name and flags if present
										while (lReader.MoveToNextAttribute())
										{
											switch (lReader.Name)
											{
												case mAttrName:
													// A later tunnel or ssl-tunnel name attribute
													// overwrites this value.
													mValueGw = lReader.Value;
													break;
												case mAttrFlags:
													// The same flags value is also scanned as
													// space-separated words for versions, e.g.
													// "xauth-methods ikev2" sets XAuth and IKEv2.
													mValueXAuth = lReader.Value.Contains(mStrXAuth);
													resolveIkeVersionFlags(lReader.Value.Split(' '), ref mValueIKEv1Supported, ref mValueIKEv2Supported);
													break;
												case mAttrTransform:
													// Appends to the IPsec lists; any list still empty
													// afterwards gets "None".
													resolveAlgorithms(lReader.Value.Split(' '), ref mValueIPsecCiphers, ref mValueIPsecDigests, ref mValueIPsecCompress);
													break;
											}
										}
										lReader.MoveToElement(); // Move back to parent element
										XmlReader lTunnelReader = lReader.ReadSubtree();
										while (lTunnelReader.Read())
										{
											if (lTunnelReader.NodeType == XmlNodeType.Element)
											{
												switch (lTunnelReader.Name)
												{
													case mElementPeer: // End-points of the tunnel
														// Each peer adds an end-point built from the element
														// text alone, in file order.
														mValueEndPoints.Add(new GUI.EndPoint(lTunnelReader.ReadString()));
														break;
													case mElementIkeAlg: // IKE algorithms
														{
															string lUnusedCompression = "";
															// The compression list is filled but thrown away,
															// since only IKE ciphers and digests are shown.
															resolveAlgorithms(lTunnelReader.ReadString().Split(' '), ref mValueIKECiphers, ref mValueIKEDigests, ref lUnusedCompression);
														}
														break;
													case mElementSgFlags:
														resolveIkeVersionFlags(lTunnelReader.ReadString().Split(' '), ref mValueIKEv1Supported, ref mValueIKEv2Supported);
														break;
													case mElementIkeVersions: // Old way to show supported IKE versions
														// Used only when neither version was set already by
														// flags or sg-flags, so those markings win when they
														// are read before this element.
														if (!mValueIKEv1Supported && !mValueIKEv2Supported)
														{
															resolveIkeVersionNumbers(lTunnelReader.ReadString().Split(' '), ref mValueIKEv1Supported, ref mValueIKEv2Supported);
														}
														break;
												}
											}
										}
										lTunnelReader.Close();
										break;
									}
								case mElementSslTunnel: // SSL tunnel properties
									{
										// Read tunnel name and flags if present
										while (lReader.MoveToNextAttribute())
										{
											if (lReader.Name == mAttrName)
											{
												// Same shared gateway name as the IPsec tunnel case;
												// whichever is read last wins.
												mValueGw = lReader.Value;
											}
										}
										lReader.MoveToElement(); // Move back to parent element
										XmlReader lTunnelReader = lReader.ReadSubtree();
										while (lTunnelReader.Read())
										{
											if (lTunnelReader.NodeType == XmlNodeType.Element)
											{
												switch (lTunnelReader.Name)
												{
													case mElementSslPeer:
														{
															// Get SSLPeer port number
															string lPort = "";
															while (lTunnelReader.MoveToNextAttribute())
															{
																if (lReader.Name == mAttrPort)
																{
																	lPort = lReader.Value;
																}
															}
															lTunnelReader.MoveToElement(); // Move back to parent element of SSLPeer
															string lValue = lTunnelReader.ReadString();
															// If lPort stays empty or is not a number,
															// Convert.ToInt32 throws, and the catch below resets
															// all values and returns false.
															mValueEndPoints.Add(new GUI.EndPoint(lValue, Convert.ToInt32(lPort)));
														}
														break;
													case mElementCipherSuites:
														// Each cipher-suite element adds one entry, listed
														// in file order under the SSL section.
														mValueCipherSuites.Add(lTunnelReader.ReadString());
														break;
												}
											}
										}
										lTunnelReader.Close();
									}
									break;
								case mElementRule:
									{
										// A rule contributes its dst only when its local-stack
										// direction is "from"; every other rule is ignored.
										string lNetworkAddress = "";
										bool lIsRemoteNetwork = false;
										XmlReader lCompRuleReader = lReader.ReadSubtree();
										while (lCompRuleReader.Read())
										{
											if (lCompRuleReader.NodeType == XmlNodeType.Element)
											{
												switch (lCompRuleReader.Name)
												{
													case mElementDst:
														// Get address and replace ipv4() around it
														lNetworkAddress = lCompRuleReader.ReadString().Replace("ipv4(", "").Replace(")", "");
														break;
													case mElementLocalStack:
														// Get port direction
														while (lCompRuleReader.MoveToNextAttribute())
														{
															if (lCompRuleReader.Name == mAttrDirection)
															{
																// Any value other than "from" sets the flag false,
																// and the last direction attribute read decides.
																lIsRemoteNetwork = lCompRuleReader.Value.Equals("from");
															}
														}
														break;
												}
											}
										}
										lCompRuleReader.Close();
										// Add the entry to the network array
										if (lIsRemoteNetwork && !String.IsNullOrEmpty(lNetworkAddress))
										{
											mValueNetworks.Add(lNetworkAddress);
										}
									}
									break;
								case mElementSecurityChecks:
									// Reads on to the next node named security-checks; a check
									// counts as on only when enabled is exactly "1", so a value
									// such as "true" leaves it off.
									while (lReader.Read() && !lReader.Name.Equals(mElementSecurityChecks))
									{
										switch (lReader.Name)
										{
											case mElementScAntiVirus:
												while (lReader.MoveToNextAttribute())
												{
													if (lReader.Name == mAttrEnabled)
													{
														mValueAntiVirus = lReader.Value.Equals("1");
													}
												}
												break;
											case mElementScFireWall:
												while (lReader.MoveToNextAttribute())
												{
													if (lReader.Name == mAttrEnabled)
													{
														mValueFireWall = lReader.Value.Equals("1");
													}
												}
												break;
											case mElementScWindowsUpdate:
												while (lReader.MoveToNextAttribute())
												{
													if (lReader.Name == mAttrEnabled)
													{
														mValueWindowsUpdate = lReader.Value.Equals("1");
													}
												}
												break;
										}
									}
									break;
								case mElementBackupGw: // Backup Gateway info
									{
										while(lReader.MoveToNextAttribute()) // Alternative gateway name
										{
											if (lReader.Name == mAttrName)
											{
												// Each name attribute starts a new backup gateway;
												// end-point elements that follow attach to the most
												// recent one.
												mValueBackupGws.Add(new BackupGateway(lReader.Value));
											}
										}
									}
									break;
								case mElementEndPoint: // Alternative gateway end-points
									{
										while(lReader.MoveToNextAttribute())
										{
											if (lReader.Name == mAttrAddress)
											{
												// End-points attach to the last backup gateway, so
												// they must come after it in the file; with none
												// read yet the index is -1, the collection throws,
												// and the catch resets everything.
												mValueBackupGws[mValueBackupGws.Count - 1].addEndPoint(lReader.Value);
											}
										}
									}
									break;
							}
						}
					}
				}
				catch (Exception aException)
				{
					Console.WriteLine("XML parsing error: " + aException.Message);
					lReader.Close();
					// Partial results gathered before the exception are discarded so callers never
					// see a half-read policy.
					Reset();
					return false;
				}
				lReader.Close();
				return true;
        }

        /// <summary>
        /// Reset: Resets all fields to default empty values.
        /// </summary>
        public static void Reset()
        {
            // Called before each parse and on every failure; the collections are cleared in place,
            // not replaced.
            mValueCas.Clear();
            mValueEndPoints.Clear();
            mValueNetworks.Clear();
            mValueBackupGws.Clear();
            mValueTcpEndPoints.Clear();
            mValueGw = "";
            mValueXAuth = false;
            mValueTcpEncaps = false;
            mValueIKEv1Supported = false;
            mValueIKEv2Supported = false;
            mValueIKECiphers = "";
            mValueIKEDigests = "";
            mValueIPsecCiphers = "";
            mValueIPsecDigests = "";
            mValueIPsecCompress = "";
            mValueCipherSuites.Clear();
            mValueAntiVirus = false;
            mValueFireWall = false;
            mValueWindowsUpdate = false;
        }

        /// <summary>
        /// CaFiles: Returns CA file names contained in policy file in a string array.
        /// </summary>
        public static string[] CaFiles()
        {
            // Returns a copy, unlike EndPoints, which hands out the live collection.
            string[] lCas = new string[mValueCas.Count];
            mValueCas.CopyTo(lCas, 0);
            return lCas;
        }

        /// <summary>
        /// EndPoints: Returns tunnel end-points contained in policy file.
        /// </summary>
        public static Collection<GUI.EndPoint> EndPoints()
        {
            // The live collection itself; the next Parse clears and refills it.
            return mValueEndPoints;
        }

        /// <summary>
        /// Gateway: Returns the tunnel/gw name of contained in policy file.
        /// </summary>
        public static string Gateway()
        {
            return mValueGw;
        }

        /// <summary>
        /// XAuthAvailable: Returns True if XAuth flag is found in policy file.
        /// </summary>
        public static bool XAuthAvailable()
        {
            return mValueXAuth;
        }

        /// <summary>
        /// True when ikev2 appeared in the tunnel flags or sg-flags, or "2" in ike-versions.
        /// </summary>
        public static bool IKEv2Supported()
        {
            return mValueIKEv2Supported;
        }

        /// <summary>
        /// TcpEncapsulationAvailable: Returns True if tcpencap element is found in policy file.
        /// </summary>
        public static bool TcpEncapsulationAvailable()
        {
            return mValueTcpEncaps;
        }

        private static void addAlgorithmIdentifier(ref string pAlgorithms, string pIdentifier)
        {
            // Joins with ", ": starting from "" and adding DES gives "DES", then adding AES gives
            // "DES, AES".
            pAlgorithms += (pAlgorithms.Length == 0 ? "" : ", ") + pIdentifier;
        }
        /// <summary>
        /// Sorts lower-case tokens into cipher, digest or compression lists under display names;
        /// unknown tokens, including the empty strings Split(' ') yields for doubled spaces, are
        /// ignored.
        /// </summary>
        private static void resolveAlgorithms(string[] pAlgorithms, ref string pCipher, ref string pDigest, ref string pCompression)
        {
            foreach (string lAlgorithm in pAlgorithms)
            {
                switch (lAlgorithm)
                {
                    case "des":
                        addAlgorithmIdentifier(ref pCipher, "DES");
                        break;
                    case "3des":
                        addAlgorithmIdentifier(ref pCipher, "3DES");
                        break;
                    case "aes":
                        addAlgorithmIdentifier(ref pCipher, "AES");
                        break;
                    case "aes-gcm":
                        addAlgorithmIdentifier(ref pCipher, "AES-GCM");
                        break;
                    case "md5":
                        addAlgorithmIdentifier(ref pDigest, "MD5");
                        break;
                    case "sha1":
                        addAlgorithmIdentifier(ref pDigest, "SHA-1");
                        break;
                    case "sha2":
                        addAlgorithmIdentifier(ref pDigest, "SHA-256");
                        break;
                    case "xcbc-aes":
                        addAlgorithmIdentifier(ref pDigest, "AES-XCBC-MAC");
                        break;
                    case "deflate":
                        addAlgorithmIdentifier(ref pCompression, "Deflate");
                        break;
                }
            }

            // Lists still empty after the scan become "None", e.g. transform "aes sha1" gives
            // "AES", "SHA-1" and compression "None".
            if (String.IsNullOrEmpty(pCipher))
            {
                addAlgorithmIdentifier(ref pCipher, "None");
            }

            if (String.IsNullOrEmpty(pDigest))
            {
                addAlgorithmIdentifier(ref pDigest, "None");
            }

            if (String.IsNullOrEmpty(pCompression))
            {
                addAlgorithmIdentifier(ref pCompression, "None");
            }
        }

        private static string getSupportedIKEVersions(bool pIkev1Supported, bool pIkev2Supported)
        {
            // Stays null when neither version is supported; concatenating null adds nothing to the
            // configuration text.
            string lIkeVersions = null;
            if (pIkev1Supported && pIkev2Supported)
            {
                lIkeVersions = "1, 2";
            }
            else if (pIkev2Supported)
            {
                lIkeVersions = "2";
            }
            else if (pIkev1Supported)
            {
                lIkeVersions = "1";
            }
            return lIkeVersions;
        }

        /// <summary>
        /// Only ever sets flags to true, so results from several elements accumulate; tokens other
        /// than "1" and "2" are ignored.
        /// </summary>
        private static void resolveIkeVersionNumbers(string[] pVersions, ref bool pIkev1Supported, ref bool pIkev2Supported)
        {
            foreach (string lVersion in pVersions)
            {
                if (lVersion == "1")
                {
                    pIkev1Supported = true;
                }
                else if (lVersion == "2")
                {
                    pIkev2Supported = true;
                }
            }
        }

        /// <summary>
        /// Same accumulation as the version-number form, but matching the whole words "ikev1" and
        /// "ikev2".
        /// </summary>
        private static void resolveIkeVersionFlags(string[] pVersions, ref bool pIkev1Supported, ref bool pIkev2Supported)
        {
            foreach (string lVersion in pVersions)
            {
                if (lVersion == "ikev1")
                {
                    pIkev1Supported = true;
                }
                else if (lVersion == "ikev2")
                {
                    pIkev2Supported = true;
                }
            }
        }

        /// <summary>
        /// GatewayConfiguration: Returns all useful information about the gateway in a HTML-table format.
        /// </summary>
        public static string GatewayConfiguration()
        {
            // The IKE and IPsec sections appear only if at least one end-point reports isIpsec,
            // and the SSL section only if at least one does not; Sites and Local Security Checks
            // are always written.
            string lStrConfiguration = "";

            int lIpsecCounter = 0;
            int lSslCounter = 0;

            // Gateway properties
            lStrConfiguration += "<element>Gateway" +
                "<parameter>Name: " + mValueGw;
            foreach (GUI.EndPoint lEndPoint in mValueEndPoints)
            {
                // Each end-point line is followed by the port of every TCP encapsulation entry
                // whose address equals this end-point's address.
                lStrConfiguration += "<parameter>End-Point: " + lEndPoint.ToString();
                if (lEndPoint.isIpsec()) {
                    lIpsecCounter++;
                    foreach (TcpEncapEndPoint lTcpEndPoint in mValueTcpEndPoints)
                    {
                        if (lTcpEndPoint.getEndPoint().Equals(lEndPoint.getAddress()))
                        {
                            lStrConfiguration += "<parameter>    TCP tunneling port: " + lTcpEndPoint.getPort();
                        }
                    }
                } else {
                    lSslCounter++;
                }
            }

            // IKE Tunnel properties
            if (lIpsecCounter > 0) {
                // The IKE lists come from ike-algorithms and the IPsec lists from the tunnel
                // transform attribute.
                lStrConfiguration += "<element>IKE (Phase 1)" +
                    "<parameter>Supported versions: " + getSupportedIKEVersions(mValueIKEv1Supported, mValueIKEv2Supported)+
                    "<parameter>Hybrid authentication: " + (mValueXAuth ? "Allowed" : "Not allowed") +
                    "<parameter>Encrypt algorithms: " + mValueIKECiphers +
                    "<parameter>MAC algorithms: " + mValueIKEDigests;
                lStrConfiguration += "<element>IPsec (Phase 2)" +
                    "<parameter>Encrypt algorithms: " + mValueIPsecCiphers +
                    "<parameter>MAC algorithms: " + mValueIPsecDigests +
                    "<parameter>Compression algorithm: " + mValueIPsecCompress;
            }
            if (lSslCounter > 0) {
                lStrConfiguration += "<element>SSL";
                foreach (string lCipherSuite in mValueCipherSuites)
                {
                    lStrConfiguration += "<parameter>Cipher Suite: " + lCipherSuite;
                }
            }
            // Remote networks
            lStrConfiguration += "<element>Sites";
            foreach (string lNetworkAddress in mValueNetworks)
            {
                lStrConfiguration += "<parameter>" + lNetworkAddress;
                if (lNetworkAddress.Equals("0.0.0.0/0"))
                {
                    lStrConfiguration += " (Any network)";
                }
            }

            // Local security checks
            lStrConfiguration += "<element>Local Security Checks" +
                "<parameter>Antivirus: " + (mValueAntiVirus ? "Checked" : "Not checked") +
                "<parameter>Firewall: " + (mValueFireWall ? "Checked" : "Not checked") +
                "<parameter>Windows Update: " + (mValueWindowsUpdate ? "Checked" : "Not checked");

                // If present, list backup gateways
                if (mValueBackupGws.Count > 0)
                {
                    // Written only when at least one backup-gateway element was parsed.
                    lStrConfiguration += "<element>Backup Gateways";
                    foreach (BackupGateway lBackupGw in mValueBackupGws)
                    {
                        lStrConfiguration += "<parameter>" + lBackupGw.getName();
                        foreach (string lEndPoint in lBackupGw.getEndPoints())
                        {
                            lStrConfiguration += "<parameter>    End-Point: " + lEndPoint;
                        }


                    }
                }

            return lStrConfiguration;
        }
    }

    /// <summary>
    /// Local class to store gateway info temporarily
    /// </summary>
    class BackupGateway
    {
        private string mName;
        /// <summary>
        /// Addresses in the order their end-point elements were read.
        /// </summary>
        private Collection<string> mEndPoints;

        public BackupGateway(string pName)
        {
            mName = pName;
            mEndPoints = new Collection<string>();
        }

        public string getName()
        {
            return mName;
        }

        public void addEndPoint(string pEndPoint)
        {
            mEndPoints.Add(pEndPoint);
        }

        public Collection<string> getEndPoints()
        {
            // Returns the live collection, not a copy.
            return mEndPoints;
        }
    }
}
