using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;

namespace GUI {

  [DataContract]
  public sealed class PortalConfig {
    const String mElementTunnelLauncher = "tunnel-launcher";
    const String mElementGateway = "gateway";
    const String mElementSslPeer = "ssl-peer";
    const String mElementData = "data";
    const String mElementEndPoint = "end-point";
    const String mElementOtSessionId = "ot-session-id";
    const String mAttrName = "name";
    const String mAttrPort = "port";

    [DataMember] private String mValueConfigFile = "";
    [DataMember] private String mValueGateway;
    [DataMember] private List<EndPoint> mValueEndPoints;
    [DataMember] private String mValueOtSessionId = "";
    [DataMember] private String mValueXmlData = "";

    /// <summary>
    /// This is double-checked locking. The field is volatile so that other threads do not see a
    /// half-built instance.
    /// </summary>
    private static volatile PortalConfig gInstance = null;
    private static readonly object gLock = new object();

    public static PortalConfig Instance {
      get {
        if (gInstance == null) {
          lock (gLock) {
            if (gInstance == null) {
              gInstance = new PortalConfig();
            }
          }
        }
        return gInstance;
      }
    }


    PortalConfig() {
      this.mValueConfigFile = "";
      this.mValueEndPoints = new List<EndPoint>();
      this.mValueOtSessionId = "";
    }


    /// <summary>
    /// This does not clear mValueXmlData, so after a failed parse getXmlData can still return the
    /// file's text.
    /// </summary>
    public void Reset() {
      this.mValueConfigFile = "";
      this.mValueOtSessionId = "";
      mValueGateway = "";
      mValueEndPoints.Clear();
    }

    public String getSessionId() {
      return mValueOtSessionId;
    }

    /**
     * Get gateway name (FQDN / hostname)
     */
    public String getGateway() {
      return mValueGateway;
    }

    public List<EndPoint> getEndPoints() {
      return mValueEndPoints;
    }

    /**
     * Return the XML data read from the file
     */
    public String getXmlData() {
      return this.mValueXmlData;
    }

    /** 
     * Really simple validate function
     */
    public bool Validate() {
      int port = 0;
      String hostName = "";

      IPAddress[] ipAddress = null;

      // Every endpoint must have a port from 1 to 65535 and a host that resolves to at least one
      // address. An empty list passes. The DNS lookup blocks the caller.
      foreach (EndPoint endPoint in this.getEndPoints()) {
        port = endPoint.getSslPort();
        if (port < 1 || port > 65535) {
          return false;
        }

        hostName = endPoint.getAddress();

        try {
          ipAddress = Dns.GetHostAddresses(hostName);
        } catch {
          return false;
        }

        if (ipAddress.Length == 0) {
          return false;
        }
      }

      return true;
    }

    public bool Parse(String fileName) {
      this.mValueConfigFile = fileName;

      XmlTextReader xtr;
      try {
        xtr = new XmlTextReader(this.mValueConfigFile);
        // The resolver is set to null so that no external DTDs or entities are fetched while
        // parsing.
        xtr.XmlResolver = null;
      } catch (Exception e) {
        GuiCommon.LogMessage("Error reading XML file: " + e.Message);
        Reset();
        return false;
      }

      // The file is read a second time here, outside any try block. A read error throws to the
      // caller instead of returning false.
      mValueXmlData = System.IO.File.ReadAllText(this.mValueConfigFile);

      try {
        XmlDocument xdoc = new XmlDocument();
        xdoc.XmlResolver = null;
        xdoc.Load(xtr);
        XmlElement root = xdoc.DocumentElement;
        XmlNode xNodeGateway = root.SelectSingleNode("/" + mElementTunnelLauncher + "/" + mElementGateway);
        XmlNode xNodeOts = root.SelectSingleNode("/" + mElementTunnelLauncher + "/" + mElementOtSessionId);

        if (xNodeOts != null) {
          // Only the last child node's text is used, so text split around a comment or element is
          // only partly read.
          mValueOtSessionId = xNodeOts.LastChild.InnerText;
          if (mValueOtSessionId == "") {
            throw new XmlException("OTS ID element empty.");
          }
        } else {
          throw new XmlException("OTS ID element undefined.");
        }

        if (xNodeGateway != null && xNodeGateway.Attributes != null) {
          // Gateway
          XmlAttribute xNodeAttrGateway = xNodeGateway.Attributes[mAttrName];
          if (xNodeAttrGateway != null) {
            mValueGateway = xNodeAttrGateway.Value;
          } else {
            throw new XmlException("Gateway name attribute undefined.");
          }
          // Ssl-peer
          XmlNodeList xNodeSslPeers = xNodeGateway.SelectNodes(mElementData + "/" + mElementSslPeer);
          // SelectNodes returns an empty list rather than null when nothing matches, so a gateway
          // with no ssl-peer still parses, with no endpoints.
          if (xNodeSslPeers != null) {
            String peerHostName = "";
            String sslPort = "";
            foreach (XmlNode xNodeSslPeer in xNodeSslPeers) {
              xNodeAttrGateway = xNodeSslPeer.Attributes[mAttrPort];
              if (xNodeAttrGateway != null) {
                sslPort = xNodeAttrGateway.Value;
                if (sslPort == "") {
                  throw new XmlException("Ssl-peer element port attribute empty.");
                }
                peerHostName = xNodeSslPeer.LastChild.InnerText;
                if (peerHostName == "") {
                  throw new XmlException("Ssl-peer element empty.");
                }
              } else {
                throw new XmlException("Ssl-peer element port attribute undefined.");
              }
              // A non-numeric port makes Convert throw a FormatException, which is caught below.
              // That failure resets the state and returns false.
              mValueEndPoints.Add(new EndPoint(peerHostName, Convert.ToInt32(sslPort), mValueOtSessionId));
            }
          } else {
            throw new XmlException("Ssl-peer elements undefined.");
          }
        } else {
          throw new XmlException("Gateway element undefined.");
        }
      } catch (Exception e) {
        GuiCommon.LogMessage("XML parsing error: " + e.Message);
        // The reader is closed only on failure. On success it is left open.
        xtr.Close();
        Reset();
        return false;
      }
      return true;
    }
  }
}
