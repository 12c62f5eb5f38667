/*
 * Static helpers shared by the GUI. A static list of backup gateway addresses is filled by the
 * setBackupEp methods and taken one address at a time from the front by getBackupIP, while
 * setBackupInfo stores the port, certificate and gateway details that go with it. It also
 * validates and normalizes certificate subject and alternative-subject input typed in the UI, and
 * turns registry DWORD values into flags, falling back to defaults when a key or value is absent.
 * It also loads gateway definitions from XML files and writes event-log and SetupApi-log extracts
 * limited to GuiDefs.LOG_DAY_LIMIT days. All logging goes through the native sg_log_message
 * export, and the static state has no locking.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.Collections.ObjectModel;
using GUI;
using System.Collections.Generic;
using System.Linq;

namespace GUI
{
    public static class GuiCommon
    {
        /// <summary>
        /// Root key names used only to build log messages, alongside the matching handles declared
        /// below.
        /// </summary>
        private const string HKEY_CLASSES_ROOT_STR = "HKEY_CLASSES_ROOT";
        private const string HKEY_LOCAL_MACHINE_STR = "HKEY_LOCAL_MACHINE";
        /// <summary>
        /// Access mask for RegOpenKeyEx: query rights only, plus KEY_WOW64_64KEY so a 32-bit
        /// process opens the 64-bit registry view instead of the redirected one.
        /// </summary>
        private const int KEY_QUERY_VALUE = 0x1;
        private const int KEY_WOW64_64KEY = 0x100;
        /// <summary>
        /// Win32 error codes that logError compares against RegOpenKeyEx results; OpenRegistryKey
        /// also passes ERROR_FILE_NOT_FOUND when OpenSubKey returns null.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// Used as a first-in, first-out queue: setBackupEpFQDN appends, setBackupEpPreConf
        /// replaces the whole list, getBackupIP removes from the front.
        /// </summary>
        private static List<string> backupIpList = new List<string>();
        /// <summary>
        /// These four values stay null until setBackupInfo runs and are returned unchanged by their
        /// getters.
        /// </summary>
        private static string backupsslPort = null;
        private static string backupCertificate = null;
        private static string backupCertSubject = null;
        private static GatewayInfo backupGwInfo = null;

        /// <summary>
        /// Returns a Win32 error code instead of throwing; a handle it opens must be released with
        /// RegCloseKey. Only IsPlapEnabled() calls it, using it as an existence check.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern Int32 RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            UInt32 options,
            Int32 sam,
            out UIntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern Int32 RegCloseKey(
            UIntPtr hKey);

        /// <summary>
        /// Returns the same message id for the same string across the whole system, or 0 if
        /// registration fails.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        extern static IntPtr RegisterWindowMessage(string message);

        /// <summary>
        /// Predefined Win32 root key handles, passed as hKey to RegOpenKeyEx.
        /// </summary>
        private static UIntPtr
            HKEY_CLASSES_ROOT   = (UIntPtr) 0x80000000u,
            HKEY_LOCAL_MACHINE  = (UIntPtr) 0x80000002u;

        /// <summary>
        /// Buckets produced by GetWindowsVersion from the OS major and minor version.
        /// </summary>
        public enum WindowsVersion { Win2000, XP, VistaOrLater };

        /// <summary>
        /// Directory remembered by SetLastUsedDir; while empty or no longer on disk, SetInitialDir
        /// uses GuiDefs.INITIAL_DIR.
        /// </summary>
        private static string mFileDialogDir = "";

        /// <summary>
        /// BestFitMapping = false stops characters with no ANSI equivalent from being swapped for
        /// look-alike characters when the message is marshalled as LPStr.
        /// </summary>
        [DllImport("ipc.dll", BestFitMapping = false)]
        public static extern void sg_log_message([MarshalAs(UnmanagedType.LPStr)] string message);

        public static void setBackupEpFQDN(System.Net.IPAddress[] ipList)
        {
            // Appends the text form of each address and keeps anything already queued, so two
            // calls queue both sets.
            backupIpList.AddRange(Array.ConvertAll(ipList, new Converter<System.Net.IPAddress, string>(delegate(System.Net.IPAddress ip) { return ip.ToString(); })));
        }

        public static void setBackupEpPreConf(System.Collections.ObjectModel.Collection<EndPoint> ipList)
        {
            // Replaces the queue with each endpoint's getAddress value in collection order,
            // dropping any earlier entries.
            backupIpList = ipList.Select(endpoint => endpoint.getAddress()).ToList();
        }

        public static void setBackupInfo(String sslPort, String certificate, String certSubject, GatewayInfo gwInfo)
        {
            // Overwrites all four values together without checking them; the getters below simply
            // return them.
            backupsslPort = sslPort;
            backupCertificate = certificate;
            backupCertSubject = certSubject;
            backupGwInfo = gwInfo;
        }

        public static int getBackupCount()
        {
            // Callers check this before getBackupIP, which cannot handle an empty queue.
            return backupIpList.Count;
        }

        public static string getBackupIP()
        {
            // On an empty list this indexer throws ArgumentOutOfRangeException; otherwise the
            // oldest address is removed and returned, so repeated calls walk the list in insertion
            // order.
            string ip = backupIpList[0];
            backupIpList.RemoveAt(0);
            return ip;
        }

        public static String getBackupsslPort()
        {
            return backupsslPort;
        }

        public static String getBackupCertificate()
        {
            return backupCertificate;
        }

        public static string getBackupCertSubject()
        {
            return backupCertSubject;
        }

        public static GatewayInfo getBackupGwInfo()
        {
            return backupGwInfo;
        }

        public static bool ValidateAndParseAltSubjectValue(CertRequest.AltSubjectType type, ref string value)
        {
            string uiParameter = value;
            // All spaces are removed and the result is written back through value, even when
            // validation then fails.
            value = uiParameter.Replace(" ", "");
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            if (type == CertRequest.AltSubjectType.EMAIL)
            {
                // Counts the non-empty pieces between '@' signs: "a@b" and "a@@b" pass, while "@b"
                // and "a@b@c" fail.
                return value.Split(new string[] { "@" }, StringSplitOptions.RemoveEmptyEntries).Length == 2;
            }
            // Types other than EMAIL and IP are rejected here, so the IP rules below apply only to
            // IP.
            if (type != CertRequest.AltSubjectType.IP)
            {
                return false;
            }
            uiParameter = value;
            string[] split = uiParameter.Split(new string[] { ":" }, StringSplitOptions.None);
            // Two to eight colon-separated groups go through the IPv6 checks; a value with no
            // colon skips straight to the IPv4 check on the whole string.
            if ((split.Length > 1) && (split.Length <= 8))
            {
                bool isIpv6 = true;
                bool wasEmpty = false;
                bool isLast = true;
                foreach (string s in split)
                {
                    // An embedded dotted group must be the final group; any group after it rejects
                    // the value.
                    if (!isLast)
                    {
                        return false;
                    }
                    try
                    {
                        // Any group that parses as a hexadecimal Int32 is accepted; its size is
                        // not checked further. An empty group or one too large for Int32 throws
                        // other exceptions than FormatException, which are handled the same way.
                        Convert.ToInt32(s, 16);
                        continue;
                    }
                    catch (SystemException ex)
                    {
                        ex.ToString();
                        if (s.Equals(""))
                        {
                            // Only one empty group is allowed, which covers a single "::" in the
                            // middle: "fe80::1" splits into "fe80", "", "1" and passes.
                            if (wasEmpty)
                            {
                                return false;
                            }
                            wasEmpty = true;
                            continue;
                        }
                        if (s.Contains(".") && (split.Length <= 7))
                        {
                            uiParameter = s;
                            isIpv6 = false;
                            isLast = false;
                            continue;
                        }
                        return false;
                    }
                    catch (Exception ex2)
                    {
                        LogMessage(ex2);
                        continue;
                    }
                }
                // Pure IPv6 input returns here; input with an embedded IPv4 part falls through to
                // the octet check.
                if (isIpv6)
                {
                    return true;
                }
            }
            string[] ipv4 = uiParameter.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            if (ipv4.Length != 4)
            {
                return false;
            }
            foreach (string octet in ipv4)
            {
                int octetValue = 0;
                if ((!Int32.TryParse(octet, out octetValue) || (octetValue < 0)) || (octetValue > 0xff))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ValidateAndParseSubjectName(ref string name, CertRequest.AltSubjectType altType, string altValue)
        {
            // Normalizes name in place to "attr=value, attr=value" with commas inside values
            // escaped, returning false when no valid form can be built.
            name = name.Trim();
            if (string.IsNullOrEmpty(name))
            {
                // With no subject entered, only a DNS alternative name can supply one, and it
                // becomes the CN without further checks.
                if (altType == CertRequest.AltSubjectType.DNS)
                {
                    name = "CN=" + altValue;
                    return true;
                }
                return false;
            }
            string[] split = name.Split(new char[] { '=' });
            if (split.Length == 1)
            {
                // Without any '=' the whole text becomes the CN value. The second Replace turns a
                // doubled escape back into one, so an already escaped "a\,b" stays "a\,b" instead
                // of growing another backslash.
                name = "CN=" + name.Replace(",", @"\,").Replace(@"\\,", @"\,");
                return true;
            }
            // Splitting on '=' yields one more piece than there are attributes. Each middle piece
            // holds the previous value, then its last comma, then the next attribute name. For
            // example "CN=host, O=org" splits into "CN", "host, O", "org".
            int attribCount = split.Length - 1;
            string[,] pairs = new string[attribCount, 2];
            pairs[0, 0] = split[0].Trim();
            // The last value is the whole final piece, so commas in it are kept as part of the
            // value.
            pairs[attribCount - 1, 1] = split[split.Length - 1];
            for (int i = 1; i < (split.Length - 1); i++)
            {
                // The last comma is the split point, so "O=a,b, OU=c" gives O the value "a,b". A
                // middle piece with no comma yields an empty previous value, so "CN=a=b" is
                // rejected below.
                int index = split[i].LastIndexOf(',');
                pairs[i, 0] = split[i].Substring(index + 1).Trim();
                pairs[i - 1, 1] = split[i].Substring(0, Math.Max(index, 0)).Trim();
            }
            string result = "";
            for (int j = 0; j < attribCount; j++)
            {
                // Any empty attribute name or value makes the whole subject invalid, and name is
                // left trimmed but not rebuilt.
                if (pairs[j, 0].Equals("") || pairs[j, 1].Equals(""))
                {
                    return false;
                }
                // Commas in values are escaped the same way as in the single-value case above.
                pairs[j, 1] = pairs[j, 1].Replace(",", @"\,");
                pairs[j, 1] = pairs[j, 1].Replace(@"\\,", @"\,");
                result = result + pairs[j, 0] + "=" + pairs[j, 1] + ", ";
            }
            // Drops the trailing ", " left by the loop.
            name = result.Substring(0, result.Length - 2);
            return true;
        }
       
        public static bool MatchSubjectNames(string first, string second)
        {
            // Compares two subjects regardless of attribute order or spacing around '=' and ','.
            // Each comma-separated part must split into exactly one key and one value, so a value
            // that contains '=' or a comma, even an escaped one, makes the match fail.
            string[] firstSubjectParts = first.Split(new char[] { ',' });
            string[] secondSubjectParts = second.Split(new char[] { ',' });
            if (firstSubjectParts.Length != secondSubjectParts.Length)
            {
                return false;
            }
            for (int index = 0; index < firstSubjectParts.Length; index++)
            {
                string[] firstKeyValue = firstSubjectParts[index].Split(new char[] { '=' });
                string[] secondKeyValue = secondSubjectParts[index].Split(new char[] { '=' });
                if ((firstKeyValue.Length != 2) || (secondKeyValue.Length != 2))
                {
                    return false;
                }
                // Trimming both sides lets "CN = a" and "CN=a" compare as equal.
                firstSubjectParts[index] = firstKeyValue[0].Trim() + "=" + firstKeyValue[1].Trim();
                secondSubjectParts[index] = secondKeyValue[0].Trim() + "=" + secondKeyValue[1].Trim();
            }
            // After sorting, the parts are compared with ordinal, case-sensitive equality, so
            // "CN=a, O=b" matches "O=b,CN=a" but not "cn=a, O=b".
            Array.Sort<string>(firstSubjectParts);
            Array.Sort<string>(secondSubjectParts);
            for (int i = 0; i < firstSubjectParts.Length; i++)
            {
                if (firstSubjectParts[i] != secondSubjectParts[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool MatchPassphrases(string newPass, string confirmedPass)
        {
            // Ordinal and case-sensitive; newPass must not be null, while a null confirmedPass
            // just yields false.
            return newPass.Equals(confirmedPass, StringComparison.Ordinal);
        }

        public static void LogMessage(Exception e)
        {
            // Writes "ExceptionTypeName: message" to the native log; the overloads below use the
            // same layout, optionally prefixed with the caller's message.
            sg_log_message(e.GetType().ToString() + ": " + e.Message);
        }

        public static void LogMessage(string message)
        {
            sg_log_message(message);
        }

        public static void LogMessage(string message, Exception e)
        {
            sg_log_message(message + ": " + e.GetType().ToString() + ": " + e.Message);
        }

        public static void MakeFileWritableForAll(string path)
        {
            // Grants the built-in Users group full control over the file, adding to its existing
            // access rules instead of replacing them.
            FileSystemAccessRule rule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.FullControl, AccessControlType.Allow);
            if (!File.Exists(path))
            {
                LogMessage("Creating file " + path);
                // A failed create is only logged, and the GetAccessControl call below then throws
                // for the missing file, which reaches the caller.
                try
                {
                    File.Create(path).Close();
                }
                catch (UnauthorizedAccessException e)
                {
                    LogMessage(e);
                }
            }
            FileSecurity sec = File.GetAccessControl(path);
            sec.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            sec.AddAccessRule(rule);
            // Writes the changed security back; failures here are not caught and reach the caller.
            File.SetAccessControl(path, sec);
        }

        public static void SetInitialDir(FileDialog dialog)
        {
            // The remembered directory is used only while it still exists, so a deleted folder
            // falls back to the default.
            if (!string.IsNullOrEmpty(mFileDialogDir) && Directory.Exists(mFileDialogDir))
            {
                dialog.InitialDirectory = mFileDialogDir;
            }
            else
            {
                dialog.InitialDirectory = GuiDefs.INITIAL_DIR;
            }
        }

        public static void SetInitialDir(FolderBrowserDialog dialog, string path)
        {
            // Same fallback rule as above, but for a path supplied by the caller instead of the
            // remembered one.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                dialog.SelectedPath = path;
            }
            else
            {
                dialog.SelectedPath = GuiDefs.INITIAL_DIR;
            }
        }

        public static void SetLastUsedDir(string filePath)
        {
            // FileInfo does not need the file to exist. DirectoryName is null for a drive root,
            // which SetInitialDir then treats as unset.
            FileInfo info = new FileInfo(filePath);
            mFileDialogDir = info.DirectoryName;
        }


        /// <summary>
        /// Returns true only for ERROR_SUCCESS and logs every other code, with a separate message
        /// for a missing key.
        /// </summary>
        private static bool logError(int errorCode, string keyPath, string subKeyName)
        {
            if (errorCode == ERROR_FILE_NOT_FOUND)
            {
                LogMessage("Registry key " + keyPath + "\\" + subKeyName + " doesn't exist");
            }
            else if (errorCode != ERROR_SUCCESS)
            {
                LogMessage("Failed to open registry key " + keyPath + "\\" + subKeyName + ": " + errorCode.ToString());
            }
            return (errorCode == ERROR_SUCCESS);
        }

        /// <summary>
        /// Opens a read-only subkey of HKEY_LOCAL_MACHINE through the process's default registry
        /// view. It returns null when the key is missing or access is denied, lets other exceptions
        /// through, and leaves closing the key to the caller.
        /// </summary>
        public static RegistryKey OpenRegistryKey(string keyPath)
        {
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(keyPath);
                if (key == null)
                {
                    logError(ERROR_FILE_NOT_FOUND, HKEY_LOCAL_MACHINE_STR, keyPath);
                }
            }
            catch (System.Security.SecurityException e)
            {
                LogMessage("Failed to open registry key HKEY_LOCAL_MACHINE\\" + keyPath, e);
            }
            return key;
        }


        /// <summary>
        /// Same contract as the overload above, relative to an already open key that must not be
        /// null.
        /// </summary>
        public static RegistryKey OpenRegistryKey(RegistryKey key, string subKeyName)
        {
            RegistryKey result = null;
            try
            {
                result = key.OpenSubKey(subKeyName);
                if (result == null)
                {
                    logError(ERROR_FILE_NOT_FOUND, key.Name, subKeyName);
                }
            }
            catch (System.Security.SecurityException e)
            {
                LogMessage("Failed to open registry key " + key.Name + "\\" + subKeyName + ":");
                LogMessage(e);
            }
            return result;
        }

#region Access to Registry Keys

        /// <summary>
        /// Returns true only when the CLSID key and its InprocServer32 subkey exist under
        /// HKEY_CLASSES_ROOT and a provider entry exists under either of two HKEY_LOCAL_MACHINE
        /// paths. Every key is opened only to test that it exists and is closed again.
        /// </summary>
        public static bool IsPlapEnabled()
        {
            UIntPtr CLSIDKey, InprocServerKey, PlapKey;
            string subKeyName = "CLSID\\{96946518-3595-4458-B371-A07ED83AB7DB}";
            int result = RegOpenKeyEx(HKEY_CLASSES_ROOT, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out CLSIDKey);
            if (!logError(result, HKEY_CLASSES_ROOT_STR, subKeyName))
            {
                return false;
            }
            result = RegOpenKeyEx(CLSIDKey, "InprocServer32", 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out InprocServerKey);
            if (!logError(result, HKEY_CLASSES_ROOT_STR + "\\" + subKeyName, "InprocServer32"))
            {
                // Releases the CLSID handle opened above before the early return.
                RegCloseKey(CLSIDKey);
                return false;
            }
            RegCloseKey(InprocServerKey);
            RegCloseKey(CLSIDKey);
            subKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{96946518-3595-4458-B371-A07ED83AB7DB}";
            result = RegOpenKeyEx(HKEY_LOCAL_MACHINE, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out PlapKey);
            if (!logError(result, HKEY_LOCAL_MACHINE_STR, subKeyName))
            {
                // When the first provider location is missing, its failure has already been
                // logged; the second location is tried and decides the result alone.
                subKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\PLAP Providers\{96946518-3595-4458-B371-A07ED83AB7DB}";
                result = RegOpenKeyEx(HKEY_LOCAL_MACHINE, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out PlapKey);
                if (!logError(result, HKEY_LOCAL_MACHINE_STR, subKeyName))
                {
                    return false;
                }
            }
            RegCloseKey(PlapKey);
            return true;
        }

        public static bool IsCrlCheckEnabled()
        {
            // Reads the CrlCheck DWORD from the client's Startup key; a missing key or value means
            // false, and any non-zero value means true. A value stored as a non-integer type makes
            // the int cast throw InvalidCastException, which reaches the caller; the other flag
            // readers below behave the same way.
            RegistryKey startupKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Startup\");
            if (startupKey == null)
            {
                return false;
            }
            int crlCheck = (int)startupKey.GetValue("CrlCheck", 0);
            startupKey.Close();
            return (crlCheck != 0);
        }

        public static bool IsPlapEnabled(string config)
        {
            // Uses the per-gateway key named by config. The stored value is inverted: an absent or
            // zero PlapDisabled means enabled. A missing gateway key still returns false.
            RegistryKey gatewaysKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Gateways\" + config);
            if (gatewaysKey == null)
            {
                return false;
            }
            int plapDisabled = (int)gatewaysKey.GetValue("PlapDisabled", 0);
            gatewaysKey.Close();
            return (plapDisabled == 0);
        }

        public static bool IsExternalCAEnabled(string config)
        {
            // A missing gateway key or ExternalCA value gives false; any non-zero value enables
            // it.
            RegistryKey gatewaysKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Gateways\" + config);
            if (gatewaysKey == null)
            {
                return false;
            }
            int externalCA = (int)gatewaysKey.GetValue("ExternalCA", 0);
            gatewaysKey.Close();
            return (externalCA != 0);
        }

        public static bool IsDTLSEnabled(string config)
        {
            // A missing gateway key or DTLS value gives false; any non-zero value enables it.
            RegistryKey gatewaysKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Gateways\" + config);
            if (gatewaysKey == null)
            {
                return false;
            }
            int DTLS = (int)gatewaysKey.GetValue("DTLS", 0);
            gatewaysKey.Close();
            return (DTLS != 0);
        }

        public static int MtuInitialValue()
        {
            // Default used both when the service key is missing and when VirtualAdapterMTU is
            // absent; a stored value is returned without range checks.
            int mtuValue = 1390;
            RegistryKey vnicKey = OpenRegistryKey(@"SYSTEM\CurrentControlSet\Services\sgravnic");
            if (vnicKey == null)
            {
                return mtuValue;
            }
            int mtu = (int)vnicKey.GetValue("VirtualAdapterMTU", mtuValue);
            vnicKey.Close();
            return mtu;
        }

        public static bool RandomLocalIkePorts()
        {
            // A missing Startup key or RandomLocalIkePorts value gives false.
            RegistryKey startupKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Startup\");
            if (startupKey == null)
            {
                return false;
            }
            int randomIkePorts = (int)startupKey.GetValue("RandomLocalIkePorts", 0);
            startupKey.Close();
            return (randomIkePorts != 0);
        }

        public static bool RememberUserNames()
        {
            // Unlike the other flags, this defaults to true both when the key is missing and when
            // the value is absent; only an explicit 0 turns it off.
            RegistryKey startupKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Startup\");
            if (startupKey == null)
            {
                return true;
            }
            int remember = (int)startupKey.GetValue("RememberUserNames", 1);
            startupKey.Close();
            return (remember != 0);
        }

        public static bool AutomaticIkeRetry()
        {
            // A missing Startup key or AutoIkeRetry value gives false.
            RegistryKey startupKey = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Startup\");
            if (startupKey == null)
            {
                return false;
            }
            int autoIkeRetry = (int)startupKey.GetValue("AutoIkeRetry", 0);
            startupKey.Close();
            return (autoIkeRetry != 0);
        }

        public static int GetSelectedCertIDType(string certificate)
        {
            int type;
            // A trailing ".crt" is removed case-insensitively ("Client.CRT" becomes "Client") so
            // the name matches its key under Certificates.
            if (certificate.EndsWith(".crt", true, null))
            {
                certificate = certificate.Remove(certificate.LastIndexOf(".crt", StringComparison.OrdinalIgnoreCase));
            }
            RegistryKey key = OpenRegistryKey(@"SOFTWARE\Melteto\VPN Client\Certificates\" + certificate);
            if (key == null)
            {
                // A missing certificate key or Id value both give type 0.
                return 0;
            }
            type = (int)key.GetValue("Id", 0);
            key.Close();
            return type;
        }

        public static WindowsVersion GetWindowsVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            // Versions below 5 and 5.0 map to Win2000 and 5.1 maps to XP; every other version,
            // including 5.2, maps to VistaOrLater.
            if ((os.Version.Major < 5) || ((os.Version.Major == 5) && (os.Version.Minor == 0)))
            {
                return WindowsVersion.Win2000;
            }
            if ((os.Version.Major == 5) && (os.Version.Minor == 1))
            {
                return WindowsVersion.XP;
            }
            return WindowsVersion.VistaOrLater;
        }

        public static void ReadGatewayInfos(Collection<GatewayInfo> pGatewayInfos)
        {
            // A missing directory adds nothing. Files that cannot be read or parsed are logged and
            // skipped, so the collection keeps whatever was already loaded.
            if (Directory.Exists(GuiDefs.GATEWAY_INFO_PATH))
            {
                try
                {
                    foreach (string fileName in Directory.GetFiles(GuiDefs.GATEWAY_INFO_PATH))
                    {
                        // The ".xml" suffix test is case-sensitive, so files ending in ".XML" are
                        // ignored.
                        if (fileName.EndsWith(".xml"))
                        {
                            string resolverFileName = null;
                            XmlReader reader = null;
                            try
                            {
                                // GetTempFileName creates an empty file, which is why
                                // FileMode.Open works on the next line. The embedded DTD text is
                                // written into it as UTF-8.
                                resolverFileName = Path.GetTempFileName();
                                FileStream fs = File.Open(resolverFileName, FileMode.Open, FileAccess.Write, FileShare.None);
                                byte[] dtd = new UTF8Encoding(true).GetBytes(MainResources.gateway_info_dtd);
                                fs.Write(dtd, 0, dtd.Length);
                                fs.Close();
                                // The resolver is built with the temp DTD path, and DTD processing
                                // is turned on so the document's DTD is parsed through it.
                                GatewayXmlResolver resolver = new GatewayXmlResolver(resolverFileName);
                                XmlReaderSettings settings = new XmlReaderSettings();
                                settings.DtdProcessing = DtdProcessing.Parse;
                                settings.XmlResolver = resolver;
                                reader = XmlReader.Create(fileName, settings);
                                GatewayInfo info = new GatewayInfo();
                                while (reader.Read())
                                {
                                    // process gateway info
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        switch (reader.Name)
                                        {
                                            case "gateway-info":
                                                // Attribute walks must end with MoveToElement so the
                                                // next Read continues from the element and not from
                                                // inside its attributes.
                                                while (reader.MoveToNextAttribute())
                                                {
                                                    if (reader.Name == "name")
                                                    {
                                                        info.setName(reader.Value);
                                                    }
                                                }
                                                reader.MoveToElement();
                                                break;
                                            case "end-point":
                                                EndPoint endPoint = new EndPoint();
                                                while (reader.MoveToNextAttribute())
                                                {
                                                    switch (reader.Name)
                                                    {
                                                        case "address":
                                                            endPoint.setAddress(reader.Value);
                                                            break;
                                                        case "port":
                                                            Int16 port;
                                                            // A port that is not numeric or lies outside the
                                                            // Int16 range is ignored, and the endpoint keeps
                                                            // whatever port it had.
                                                            if (Int16.TryParse(reader.Value, out port))
                                                                endPoint.setSslPort(port);
                                                            break;
                                                        case "id-type":
                                                            endPoint.setIdType(reader.Value);
                                                            break;
                                                        case "id":
                                                            endPoint.setId(reader.Value);
                                                            break;
                                                        case "protocol":
                                                            endPoint.setProtocol(reader.Value);
                                                            break;
                                                    }
                                                }
                                                reader.MoveToElement();
                                                info.addEndPoint(endPoint);
                                                break;
                                            case "ca-cert":
                                                // ReadString returns the element's text content and
                                                // advances the reader past it.
                                                info.addCa(reader.ReadString());
                                                break;
                                        }
                                    }
                                }
                                bool conflict = false;
                                // The new entry is compared with every entry already in the
                                // collection, including ones added from earlier files in this
                                // call; the first loaded of two conflicting definitions wins, and
                                // the later one is dropped without logging.
                                foreach (GatewayInfo knownInfo in pGatewayInfos)
                                {
                                    if (GatewayInfo.isConflict(knownInfo, info))
                                    {
                                        conflict = true;
                                    }
                                }
                                if (!conflict)
                                {
                                    pGatewayInfos.Add(info);
                                }
                            }
                            catch (DirectoryNotFoundException dex)
                            {
                                dex.ToString();
                            }
                            catch (Exception e)
                            {
                                LogMessage(e);
                            }
                            // Runs after any handled failure too, so each file's reader is closed
                            // and its temporary DTD file removed before the next file is read.
                            if (reader != null)
                            {
                                reader.Close();
                            }
                            if (resolverFileName != null)
                            {
                                try
                                {
                                    File.Delete(resolverFileName);
                                }
                                catch (Exception e)
                                {
                                    e.ToString();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessage(e);
                }
            }
        }
#endregion

        public static string GetSystemDir()
        {
            // Plain concatenation, so GuiDefs.SYSTEM_PATH must end with a path separator.
            return GuiDefs.SYSTEM_PATH + "System32\\";
        }

        public static string GetPowerShellDir()
        {
            return GetSystemDir() + @"WindowsPowerShell\v1.0\";
        }

        public static bool CollectEventLogEntryToFile(EventLogEntry entry, StreamWriter outputFile)
        {
            try
            {
                DateTime now = DateTime.Now;
                // span.Days counts whole days only: with a limit of 3, an entry 3 days and 23
                // hours old gives 3, which is not greater than 3, so it is kept.
                TimeSpan span = now.Subtract(entry.TimeGenerated);
                int days = span.Days;
                if (days > GuiDefs.LOG_DAY_LIMIT)
                {
                    outputFile.WriteLine("Discarded entries more than " + GuiDefs.LOG_DAY_LIMIT.ToString() + " days old.");
                    // False tells the caller the entry is past the age limit; the notice line is
                    // written on every such call.
                    return false;
                }
                // Column widths 19, 11 and 10, left-aligned, line up with the header written by
                // WriteEventLogHeaderRow.
                outputFile.WriteLine(string.Format("{0,-19} {1,-11} {2,-10} {3}",
                    new object[] { entry.TimeGenerated.ToString(), entry.EntryType.ToString(), entry.Source, entry.Message }));
            }
            catch (Exception e)
            {
                // An entry that cannot be read is replaced by the exception message and true is
                // still returned, so collection goes on.
                outputFile.WriteLine(e.Message);
            }
            return true;
        }

        public static void WriteEventLogHeaderRow(StreamWriter outputFile)
        {
            outputFile.WriteLine("Time Generated      Type        Source     Message");
        }

        /// <summary>
        /// Keeps only log sections that started within GuiDefs.LOG_DAY_LIMIT days. It scans lines
        /// from the end backwards, so recent sections are emitted newest first, each in its
        /// original line order. Text before the first marker is kept as a header.
        /// </summary>
        private static string filterSetupApiLog(string input, bool runningVistaOrLater)
        {
            StringBuilder result = new StringBuilder(input.Length);
            // Newer-format logs mark sections with ">>>" and a "Section start" prefix before the
            // date; the older format puts the date straight after "[".
            string startMarker = runningVistaOrLater ? ">>>" : "[";
            string sectionStartMarker = runningVistaOrLater ? ">>>  Section start " : "[";
            string dateEndMarker = " ";

            // Only CRLF is treated as a line break.
            string[] lines = input.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            int startIndex = 0;
            if ((startIndex = input.IndexOf(startMarker)) == -1)
            {
                LogMessage("SetupApi collection: couldn't find first entry");
                // With no marker anywhere, the input is returned unfiltered.
                return input;
            }
            result.AppendLine(input.Substring(0, startIndex));
            
            int sectionStartIndex;
            int dateEndMarkerIndex;
            // endIndex is the exclusive end of the lines not yet copied; each accepted section
            // copies from its start line up to here and then moves endIndex down to that start.
            int endIndex = lines.Length;
            bool conversionFailed = false;  // only log 1st error
            for (int i = endIndex -1; i >= 0; i--)
            {
                if (lines[i].StartsWith(startMarker))
                {
                    if ((sectionStartIndex = lines[i].IndexOf(sectionStartMarker)) != -1)
                    {
                        sectionStartIndex += sectionStartMarker.Length;
                        if ((dateEndMarkerIndex = lines[i].IndexOf(dateEndMarker, sectionStartIndex)) != -1)
                        {
                            // The date runs from the end of the marker up to the next space and
                            // must be three '/'-separated numbers in year/month/day order.
                            string dateString = lines[i].Substring(sectionStartIndex, dateEndMarkerIndex - sectionStartIndex);
                            string[] dateParts = dateString.Split(new char[] { '/' });
                            if (dateParts.Length == 3)
                            {
                                try
                                {
                                    int year = Convert.ToInt32(dateParts[0]);
                                    int mon = Convert.ToInt32(dateParts[1]);
                                    int day = Convert.ToInt32(dateParts[2]);
                                    TimeSpan span = DateTime.Now.Subtract(new DateTime(year, mon, day));
                                    if (span.Days > GuiDefs.LOG_DAY_LIMIT)
                                    {
                                        result.AppendLine("Discarded entries more than " + GuiDefs.LOG_DAY_LIMIT.ToString() + " days old.");
                                        // The first section past the limit stops the scan, since
                                        // everything earlier in the file is older still.
                                        break;
                                    }
                                    if ((i > 0) && lines[i-1].StartsWith(startMarker))
                                    {
                                        // copy comment that often preceeds 
                                        // a section start marker
                                        --i;
                                    }
                                    for (int j = i; j < endIndex; ++j)
                                    {
                                        result.AppendLine(lines[j]);
                                    }
                                    // A section whose date fails to parse leaves endIndex
                                    // unchanged, so its lines are copied together with the next
                                    // older section that parses.
                                    endIndex = i;
                                }
                                catch (Exception e)
                                {
                                    // Only the first parse failure is logged, to keep the log
                                    // short when many dates are malformed.
                                    if (!conversionFailed)
                                    {
                                        LogMessage("Parsing SetupApi log entry date " + dateString + " failed: " + e.Message);
                                    }
                                    conversionFailed = true;
                                }
                            }
                        }
                    }
                }
            }
            // No section was copied; this also happens when the newest section is already too old,
            // in which case both notices appear.
            if (endIndex == lines.Length)
            {
                result.AppendLine("No recent entries found.");
            }
            return result.ToString();
        }

        public static void CopyAndFilterSetupApiLog(string srcPath, string dstPath, bool runningVistaOrLater)
        {
            FileStream input = null;
            StreamWriter output = null;
            try
            {
                // FileShare.ReadWrite lets the source be read while another process still has it
                // open for writing.
                input = File.Open(srcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The destination is created or truncated; if reading or filtering then fails, the
                // failure is logged and the file may be left empty.
                output = new StreamWriter(File.Open(dstPath, FileMode.Create, FileAccess.Write, FileShare.Read));
                StreamReader sr = new StreamReader(input);
                string data = sr.ReadToEnd();
                // Closing the reader also closes input; the later input.Close call is then
                // harmless.
                sr.Close();
                data = filterSetupApiLog(data, runningVistaOrLater);
                output.WriteLine(data);
            }
            catch (Exception e)
            {
                LogMessage(e);
            }
            if (input != null)
            {
                input.Close();
            }
            if (output != null)
            {
                output.Close();
            }
        }

        public static string GetTimeString(uint seconds)
        {
            // Splits seconds into hours, minutes and seconds, e.g. 3725 gives "01:02:05". Hours
            // are not wrapped at 24, so 90000 gives "25:00:00", and the "00" format only pads to
            // at least two digits.
            uint hours = seconds / 3600;
            seconds -= hours * 3600;
            uint mins = seconds / 60;
            seconds -= mins * 60;
            return hours.ToString("00") + ":" + mins.ToString("00") + ":" + seconds.ToString("00");
        }

        public static int GetSystemTrayIconRefreshMessage()
        {
            // Top-level windows receive the registered "TaskbarCreated" message when the taskbar
            // is re-created, so callers can re-add their tray icon; the returned id is what they
            // compare incoming messages against.
            return RegisterWindowMessage("TaskbarCreated").ToInt32();
        }
    }
}
