namespace GUI
{
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Xml;
    using System.Xml.Schema;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Portal connection parameters: XML data element containing the element string.
    /// Data tree is (warning: case sensitive):
    /// tunnel-launcher
    ///   gateway
    ///     "gw-name"
    ///     data
    ///       ssl-peer port="" id-type="" id="" "peer-name (host or IP address)"
    ///   ot-session-id "id-string"
    /// </summary>
    [DataContract]
    public sealed class PortalConfig
    {
        // Default constructor. Initialize.
        private PortalConfig()
        {
            // Reset() calls Clear() on the end point list, so it must never be null. It is created
            // once here and afterwards only emptied.
            mValueConfigFile = "";
            mValueEndPoints = new List<EndPoint>();
            mValueOtSessionId = "";
        } // end of constructor PortalConfig()

        /// <summary>
        /// Returns the singleton instance of the PortalConfig class. 
        /// </summary>
        /// <value>
        /// The singleton instance.
        /// </value>
        public static PortalConfig Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops two
                // threads that both saw null from each building an instance.
                if (gInstance == null)
                {
                    lock (gLock)
                    {
                        if (gInstance == null)
                        {
                            gInstance = new PortalConfig();
                        }
                    }
                }
                return gInstance;
            }
        } // end of property Instance

        [DataMember]
        private string mValueConfigFile = "";

        [DataMember]
        private string mValueOtSessionId = "";

        [DataMember]
        private string mValueGateway;

        [DataMember]
        private List<EndPoint> mValueEndPoints;

        [DataMember]
        private string mValueXmlData = "";

        private static PortalConfig gInstance = null;
        private static readonly object gLock = new object();

        private const string mElementTunnelLauncher = "tunnel-launcher";
        private const string mElementGateway = "gateway";
        private const string mElementSslPeer = "ssl-peer";
        private const string mElementData = "data";
        private const string mElementEndPoint = "end-point";
        private const string mElementOtSessionId = "ot-session-id";

        private const string mAttrName = "name";
        private const string mAttrPort = "port";
        /// <summary>
        /// Written only by ParseUrl. ParseXmlData does not read id-type or id, so they survive only
        /// in the text returned by getXmlData().
        /// </summary>
        private const string mAttrIdType = "id-type";
        private const string mAttrId = "id";

        /// <summary>
        /// Resets all portal connection parameter data.
        /// </summary>
        public void Reset()
        {
            // Only the parsed fields are cleared here. The stored XML text stays.
            mValueConfigFile = "";
            mValueOtSessionId = "";
            mValueGateway = "";
            mValueEndPoints.Clear();
        }

        /// <summary>
        /// Returns the session Id from the XML data.
        /// Before returning, the Parse() method must have been called.
        /// </summary>
        /// <returns></returns>
        public string getSessionId()
        {
            return mValueOtSessionId;
        } // end of method getSessionId()

        /// <summary>
        /// Returns the certificate gateway name from the XML data.
        /// Before returning, the Parse() method must have been called.
        /// </summary>
        /// <returns></returns>
        public string getGateway()
        {
            return mValueGateway;
        } // end of method getGateway()

        /// <summary>
        /// Returns a list of all SSL peer end points.
        /// Before returning, the Parse() method must have been called.
        /// </summary>
        /// <returns></returns>
        public List<EndPoint> getEndPoints()
        {
            // Hands out the internal list itself, not a copy, so Reset() and later parses change
            // what the caller holds.
            return mValueEndPoints;
        } // end of method getEndPoints()

        /// <summary>
        /// Returns the whole XML data file that was read and parsed.
        /// </summary>
        /// <returns></returns>
        public string getXmlData()
        {
            return mValueXmlData;
        } // end of method getXmlData()

        /// <summary>
        /// Checks all portal connection parameters for valid format.
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            // Stops at the first bad end point, and an empty list passes. Each address goes
            // through a DNS lookup, which can block on the network for host names.
            int port;
            string address;
            foreach (EndPoint endPoint in getEndPoints())
            {
                port = endPoint.getSslPort();
                // Only 1..65535 is accepted, so 0 fails and so does 70000.
                if (port < 1 || port > 65535)
                {
                    return false;
                }
                address = endPoint.getAddress();
                IPAddress[] addresses;
                try
                {
                    // Any exception from the lookup, such as an unresolvable name or a null
                    // address, counts as invalid rather than propagating.
                    addresses = Dns.GetHostAddresses(address);
                }
                catch
                {
                    return false;
                }
                if (addresses.Length == 0)
                {
                    // Empty array returned by method GetHostAddresses(), when host name cannot be resolved.
                    return false;
                }
            }
            return true;

        } // end of method Validate()

        /// <summary>
        /// Opens the specified file and reads XML data from it. The data is parsed and the receiver is initialized.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Parse(string fileName)
        {
            // Recorded before the read. A failed read clears it again through Reset().
            mValueConfigFile = fileName;

            string xmlData;

            // Read and parse the XML string. The file's own encoding declaration is honoured and
            // no external DTD or entity is fetched.
            try
            {
                XmlDocument fileXml = new XmlDocument();
                fileXml.XmlResolver = null;
                fileXml.Load(mValueConfigFile);
                xmlData = fileXml.OuterXml;
            }
            catch (Exception exp)
            {
                GuiCommon.LogMessage("Error reading XML file: " + exp.Message);
                Reset();
                return false;
            }
            return ParseXmlData(xmlData);
        } // end of method Parse()

        /// <summary>
        /// Parses a connect URL and initializes the receiver.
        /// </summary>
        /// <param name="url">a URL</param>
        /// <returns>true on success, false on failure</returns>
        public bool ParseUrl(string url)
        {
            try
            {
                // Find the query part of the URL.
                int separatorPos = url.IndexOf('?');
                if (separatorPos < 0)
                {
                    throw new FormatException("Missing '?' in URL");
                }

                // the action in front of the query must be "connect"
                string action = url.Substring(0, separatorPos);
                int schemePos = action.IndexOf("://");
                if (schemePos >= 0)
                {
                    action = action.Substring(schemePos + 3);
                }
                action = action.TrimEnd('/');
                if (!string.Equals(action, "connect", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException("action is not connect: " + action);
                }

                // drop any fragment from the query
                string query = url.Substring(separatorPos + 1);
                int fragmentPos = query.IndexOf('#');
                if (fragmentPos >= 0)
                {
                    query = query.Substring(0, fragmentPos);
                }

                // extract gateway, session ID, and end points from the query in any order
                string gateway = "";
                string sessionId = "";
                var endPoints = new List<string>();
                // Parameters without '=' and unknown keys are skipped. Keys compare case
                // sensitively after unescaping. A repeated gw or sid keeps the last value, while
                // every peer is kept.
                foreach (var parameter in query.Split('&'))
                {
                    if (parameter.Length == 0)
                        continue;

                    var equalsPos = parameter.IndexOf('=');
                    if (equalsPos < 0)
                        continue;

                    var key = Uri.UnescapeDataString(parameter.Substring(0, equalsPos));
                    var value = parameter.Substring(equalsPos + 1);
                    switch (key)
                    {
                        case "gw":
                            gateway = Uri.UnescapeDataString(value);
                            break;

                        case "sid":
                            sessionId = Uri.UnescapeDataString(value);
                            break;

                        case "peer":
                            // Kept escaped so that ';' and ':' are split first. An escaped %3A or
                            // %3B inside a host or id then does not act as a separator.
                            endPoints.Add(value);
                            break;
                    }

                }

                // All three are required, and an empty value counts as missing.
                if (gateway == "" || sessionId == "" || endPoints.Count == 0)
                    throw new FormatException("URL is missing gw, sid or peer parameter.");

                // create the XML document
                var xmlData = new XmlDocument();

                // <tunnel-launcher>
                XmlElement tunnelLauncher = xmlData.CreateElement(mElementTunnelLauncher);
                xmlData.AppendChild(tunnelLauncher);

                // gateway name
                XmlElement gw = xmlData.CreateElement(mElementGateway);
                // ParseXmlData reads the gateway from this name attribute.
                gw.SetAttribute(mAttrName, gateway);
                tunnelLauncher.AppendChild(gw);

                // data
                XmlElement data = xmlData.CreateElement(mElementData);
                gw.AppendChild(data);

                // end points
                foreach (string peer in endPoints)
                {
                    string[] parts = peer.Split(';');
                    // Accepted forms are "host:443" and "host:443;type;id". Two fields, or four or
                    // more, are rejected.
                    if (parts.Length != 1 && parts.Length != 3)
                        throw new FormatException("Peer '" + peer + "' must be host:port or host:port;id-type;id.");

                    // split address:port into parts
                    string addressPort = parts[0];
                    // The last colon splits host from port, so "a:b:8443" gives host "a:b" and
                    // port "8443". A colon at the start (empty host) or at the end (empty port) is
                    // rejected. The port is not checked for digits here; Convert.ToInt32 in
                    // ParseXmlData rejects it.
                    int colonPos = addressPort.LastIndexOf(':');
                    if (colonPos <= 0 || colonPos == (addressPort.Length - 1))
                        throw new FormatException("Peer '" + peer + "' is not in host:port form.");

                    XmlElement endPoint = xmlData.CreateElement(mElementSslPeer);
                    endPoint.SetAttribute(mAttrPort, Uri.UnescapeDataString(addressPort.Substring(colonPos + 1)));
                    if (parts.Length == 3)
                    {
                        var idType = Uri.UnescapeDataString(parts[1]);
                        var id = Uri.UnescapeDataString(parts[2]);
                        if (idType == "" || id == "")
                            throw new FormatException("Peer '" + peer + "' has an incomplete id-type/id pair.");
                        endPoint.SetAttribute(mAttrIdType, idType);
                        endPoint.SetAttribute(mAttrId, id);
                    }

                    endPoint.InnerText = Uri.UnescapeDataString(addressPort.Substring(0, colonPos));
                    data.AppendChild(endPoint);
                }

                // Session ID
                XmlElement otSessionId = xmlData.CreateElement(mElementOtSessionId);
                otSessionId.InnerText = sessionId;
                tunnelLauncher.AppendChild(otSessionId);

                // The built document is serialized and reparsed, so URL input passes the same
                // checks and the same state update as a file.
                return ParseXmlData(xmlData.OuterXml);
            }
            catch (Exception exp)
            {
                GuiCommon.LogMessage("URL parsing error: " + exp.Message);
                Reset();
                return false;
            }
        }

        /// <summary>
        /// Reads XML data from the given string. The data is parsed and the receiver is initialized.
        /// </summary>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        private bool ParseXmlData(string xmlData)
        {
            // Stored before parsing and not cleared by Reset(), so getXmlData() also returns
            // rejected text.
            mValueXmlData = xmlData;
            mValueEndPoints.Clear();

            // Parse the XML string.
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(xmlData);
                XmlElement root = xml.DocumentElement;

                // Get all data from the XML file document and put them into structured memory.
                XmlNode gatewayNode = root.SelectSingleNode("/tunnel-launcher/gateway");
                // The session ID is read before the peers because each EndPoint is built with it.
                XmlNode otIdNode = root.SelectSingleNode("/tunnel-launcher/ot-session-id");
                if (otIdNode != null)
                {
                    // An element with no child nodes makes LastChild null. The resulting exception
                    // is caught below, and the parse fails as it does for an empty ID.
                    mValueOtSessionId = otIdNode.LastChild.InnerText;
                    // Check that node element contains data.
                    if (mValueOtSessionId == "")
                    {
                        throw new XmlException("OTS ID element empty.");
                    }
                }
                else
                {
                    throw new XmlException("OTS ID element undefined.");
                }
                if (gatewayNode != null && gatewayNode.Attributes != null)
                {
                    XmlAttribute nameAttribute = gatewayNode.Attributes[mAttrName];
                    if (nameAttribute != null)
                    {
                        mValueGateway = nameAttribute.Value;
                    }
                    else
                    {
                        throw new XmlException("Gateway name attribute undefined.");
                    }

                    XmlNodeList sslPeerNodes = gatewayNode.SelectNodes("data/ssl-peer");
                    if (sslPeerNodes.Count > 0)
                    {
                        string host = "";
                        string port = "";
                        foreach (XmlNode node in sslPeerNodes)
                        {
                            XmlAttribute portAttribute = node.Attributes[mAttrPort];
                            if (portAttribute != null)
                            {
                                // Any nonempty text is accepted here. Convert.ToInt32 below throws
                                // on non-digits or values beyond int, and the 1..65535 range is
                                // only checked by Validate().
                                port = portAttribute.Value;
                                if (port == "")
                                {
                                    throw new XmlException("Ssl-peer element port attribute empty.");
                                }
                                host = node.LastChild.InnerText;
                                if (host == "")
                                {
                                    throw new XmlException("Ssl-peer element empty.");
                                }
                            }
                            else
                            {
                                throw new XmlException("Ssl-peer element port attribute undefined.");
                            }
                            // Add this access object to the list.
                            mValueEndPoints.Add(new EndPoint(host, Convert.ToInt32(port), mValueOtSessionId));
                        }
                    }
                    else
                    {
                        throw new XmlException("Ssl-peer elements undefined.");
                    }
                }
                else
                {
                    throw new XmlException("Gateway element undefined.");
                }
                // Parsed successfully.
            }
            catch (Exception exp)
            {
                // Any failure, including one thrown by a later peer, resets state, so end points
                // already added from this document are discarded.
                GuiCommon.LogMessage("XML parsing error: " + exp.Message);
                Reset();
                return false;
            }
            return true;
        } // end of method ParseXmlData()

    } // end of class PortalConfig
} // end of namespace GUI
