/*
 * Keeps, per configuration name, the certificate chosen for authentication and the chosen
 * end-point, and stores them as an XML file in the startup folder. ReadConfig fills the shared
 * dictionary at start. The Get methods read it, each Set method changes one entry and rewrites the
 * whole file, and SendSettingsToPolicyManager replays every entry. All dictionary access goes
 * through mLock, and writeConfig relies on its callers already holding it.
 * ResolveAuthMethodForConfig is separate: it reads the registry, not the stored choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace GUI
{
    /// <summary>
    /// The GUI's own choices per configuration: the certificate used to authenticate ("" for user
    /// name) and the selected end-point. They are kept in the startup folder, read at start and
    /// sent to the policy manager once it answers.
    /// </summary>
    public static class StartupConfig
    {
        /// <summary>
        /// With these names the file reads &lt;startup-config&gt;&lt;configuration id="..."
        /// certificate="..." address="..." ssl-port="..."/&gt;&lt;/startup-config&gt;, where
        /// address and ssl-port appear only when an end-point was chosen.
        /// </summary>
        private const string STARTUP_FILE = "gui_startup.xml";
        private const string mElementRoot = "startup-config";
        private const string mElementConfiguration = "configuration";
        private const string mAttrId = "id";
        private const string mAttrCertificate = "certificate";
        private const string mAttrAddress = "address";
        private const string mAttrSslPort = "ssl-port";

        /// <summary>
        /// One configuration's choices. An empty Certificate means user name authentication, and a
        /// null EndPoint means no choice, so the configuration's first end-point applies.
        /// </summary>
        private class Selection
        {
            public string Certificate = "";
            public EndPoint EndPoint = null;
        }

        private static readonly object mLock = new object();
        /// <summary>
        /// Keyed by configuration name and guarded by mLock.
        /// </summary>
        private static Dictionary<string, Selection> mSelections = new Dictionary<string, Selection>();

        /// <summary>
        /// Reads the stored choices. A missing or unreadable file leaves no choices, which means
        /// user name authentication and each configuration's first end-point.
        /// </summary>
        public static void ReadConfig()
        {
            lock (mLock)
            {
                // Cleared first, so a failed read leaves no stale choices; entries added before an
                // exception are kept.
                mSelections.Clear();
                try
                {
                    XmlDocument xml = new XmlDocument();
                    // With no resolver, the loader does not fetch external DTDs or entities that
                    // the file may name.
                    xml.XmlResolver = null;
                    xml.Load(GuiDefs.STARTUP_PATH + STARTUP_FILE);
                    foreach (XmlElement element in xml.DocumentElement.SelectNodes(mElementConfiguration))
                    {
                        Selection selection = new Selection();
                        selection.Certificate = element.GetAttribute(mAttrCertificate);
                        // An end-point is built only when address is present; a missing or
                        // non-numeric ssl-port then throws in Int32.Parse and ends the whole read
                        // at this element.
                        if (element.HasAttribute(mAttrAddress))
                        {
                            selection.EndPoint = new EndPoint(element.GetAttribute(mAttrAddress),
                                Int32.Parse(element.GetAttribute(mAttrSslPort)));
                        }
                        // A duplicate id overwrites the earlier element, and a missing id
                        // attribute gives the key "".
                        mSelections[element.GetAttribute(mAttrId)] = selection;
                    }
                }
                catch (Exception e)
                {
                    GuiCommon.LogMessage("Startup configuration not read: " + e.Message);
                }
            }
        }

        public static string GetSelectedCertificate(string config)
        {
            lock (mLock)
            {
                Selection selection;
                return mSelections.TryGetValue(config, out selection) ? selection.Certificate : "";
            }
        }

        public static void SetSelectedCertificate(string config, string cert)
        {
            lock (mLock)
            {
                // A null certificate is stored as "", the user name value, so readers never get
                // null back.
                getSelection(config).Certificate = cert == null ? "" : cert;
                writeConfig();
            }
        }

        /// <summary>
        /// The stored end-point, or else the configuration's first end-point; an empty end-point
        /// when the configuration has none.
        /// </summary>
        public static EndPoint GetSelectedEndPoint(string config)
        {
            lock (mLock)
            {
                Selection selection;
                // A stored entry whose EndPoint is null, such as one created only by
                // SetSelectedCertificate, falls through to the configuration's own list.
                if (mSelections.TryGetValue(config, out selection) && selection.EndPoint != null)
                {
                    return selection.EndPoint;
                }
                EndPoint endPoint = new EndPoint();
                // Example: with nothing stored and end-points A and B in the configuration, the
                // result is A. With no end-points or a failed parse, the empty EndPoint is
                // returned. The fallback is never stored.
                if (ConfigFileParser.Parse(config) && ConfigFileParser.EndPoints().Count > 0)
                {
                    endPoint = ConfigFileParser.EndPoints()[0];
                }
                // Reset runs after either outcome, so the statically used parser is left for its
                // next caller.
                ConfigFileParser.Reset();
                return endPoint;
            }
        }

        public static void SetSelectedEndPoint(string config, string address, int sslPort)
        {
            lock (mLock)
            {
                getSelection(config).EndPoint = new EndPoint(address, sslPort);
                writeConfig();
            }
        }

        /// <summary>
        /// The certificate that the policy manager recorded for the configuration when it was
        /// added, or "" for user name authentication.
        /// </summary>
        public static string ResolveAuthMethodForConfig(string config)
        {
            string cert = "";
            // The key is named after the configuration; if it is missing, or has no Certificate
            // value, the result stays "".
            RegistryKey key = GuiCommon.OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Gateways\" + config);
            if (key != null)
            {
                cert = (string)key.GetValue("Certificate", "");
                key.Close();
            }
            return cert;
        }

        /// <summary>
        /// Tells the policy manager each configuration's certificate and end-point.
        /// </summary>
        public static void SendSettingsToPolicyManager()
        {
            lock (mLock)
            {
                foreach (KeyValuePair<string, Selection> pair in mSelections)
                {
                    PolicyManager.SetCertificate(pair.Key, pair.Value.Certificate);
                    // Configurations without a chosen end-point send only their certificate;
                    // configurations never read or set are not sent at all.
                    if (pair.Value.EndPoint != null)
                    {
                        PolicyManager.SetEndPoint(pair.Key, pair.Value.EndPoint.getAddress(), pair.Value.EndPoint.getSslPort());
                    }
                }
            }
        }

        /// <summary>
        /// Creates and stores an empty Selection for an unseen configuration, so every Set call
        /// adds an entry that writeConfig will persist. The caller must hold mLock.
        /// </summary>
        private static Selection getSelection(string config)
        {
            Selection selection;
            if (!mSelections.TryGetValue(config, out selection))
            {
                selection = new Selection();
                mSelections[config] = selection;
            }
            return selection;
        }

        /// <summary>
        /// Rebuilds the file from the whole dictionary on every change, so after a successful save
        /// the file matches memory. The caller must hold mLock, because another thread changing the
        /// dictionary would break the enumeration.
        /// </summary>
        private static void writeConfig()
        {
            XmlDocument xml = new XmlDocument();
            XmlElement root = xml.CreateElement(mElementRoot);
            xml.AppendChild(root);
            foreach (KeyValuePair<string, Selection> pair in mSelections)
            {
                XmlElement element = xml.CreateElement(mElementConfiguration);
                element.SetAttribute(mAttrId, pair.Key);
                element.SetAttribute(mAttrCertificate, pair.Value.Certificate);
                if (pair.Value.EndPoint != null)
                {
                    element.SetAttribute(mAttrAddress, pair.Value.EndPoint.getAddress());
                    element.SetAttribute(mAttrSslPort, pair.Value.EndPoint.getSslPort().ToString());
                }
                root.AppendChild(element);
            }
            try
            {
                // The startup folder may not exist before the first save; CreateDirectory does
                // nothing when it already exists.
                Directory.CreateDirectory(GuiDefs.STARTUP_PATH);
                xml.Save(GuiDefs.STARTUP_PATH + STARTUP_FILE);
            }
            catch (Exception e)
            {
                // A failed save is only logged, and the in-memory choice still holds until the
                // next ReadConfig.
                GuiCommon.LogMessage("Startup configuration not saved: " + e.Message);
            }
        }
    }
}
