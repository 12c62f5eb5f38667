/*
 * Holds the GUI's shared constants: log, diagnostics and key file names, folder paths, registry
 * key and value names, size limits, bit flags and enums that mirror native types. The path fields
 * are static fields rather than constants because they are built when the class is first used,
 * from environment variables and the startup folder. Later paths are concatenated from earlier
 * ones. KeyTool starts keytool.exe from APP_PATH and runs it in TEMP_PATH. KeyTool also casts the
 * long result it polls from PolicyManager to PrvKeyRefreshResult, so the numbers 0 to 3 map to
 * SUCCESS, INVALID_PASSPHRASE, CSP_UPDATE_ERROR and UNKNOWN_ERROR in declaration order.
 */
using System;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// Static field initializers run once, in textual order, before any member is first used. A
    /// static field that reads another static field declared below it sees null, not the final
    /// string.
    /// </summary>
    public static class GuiDefs
    {
        // version number with full precision
        public static string SG_PRODUCT_VERSION = "6.12.0.2006";

        // Log
        // Log file names
        public const string LOG_FILE_GUI_CURRENT = "vpn_gui_current.log";         // VPN GUI current logfile
        public const string LOG_FILE_CRYPTO_CURRENT = "crypto_current.log";       // Crypto library current logfile
        public const string LOG_FILE_CURRENT = "policy_manager_current.log";      // Policy manager current logfile
        public const string LOG_FILE_OLD = "policy_manager_old.log";              // Policy manager old logfile
        /// <summary>
        /// Unlike the other log names, this one contains a '*' wildcard, so it is a search pattern
        /// that can match several installer logs rather than a single file name.
        /// </summary>
        public const string LOG_FILE_INSTALLER = "Melteto_VPN_Client*.log";    // Silent installer current logfiles
        // Log files
        public const string DIAGNOSTICS_FILE = "SgVpnDiagnostics";
        public const string DIAGNOSTICS_COLLECTION = "collection.txt";
        public const string DIAGNOSTICS_EVENTLOG = "eventlog.txt";
        public const string DIAGNOSTICS_IPCONFIG = "ipconfig.txt";
        public const string DIAGNOSTICS_NETSTAT = "netstat.txt";
        public const string DIAGNOSTICS_PROCESSES = "processes.txt";
        public const string DIAGNOSTICS_ROUTE = "route.txt";
        public const string DIAGNOSTICS_SYSTEM = "system.txt";
        public const string DIAGNOSTICS_CSPLIST = "csplist.txt";
        public const string DIAGNOSTICS_INSTALL = "installdir.txt";
        public const string DIAGNOSTICS_DRIVERS = "drivers.txt";
        public const string DIAGNOSTICS_POWERCFG = "powercfg.txt";
        // Registry
        public const string DIAGNOSTICS_REG_AUTHENTICATION = "authentication.reg";
        public const string DIAGNOSTICS_REG_INTERCEPTOR = "interceptor.reg";
        public const string DIAGNOSTICS_REG_PLAP = "plap.reg";
        public const string DIAGNOSTICS_REG_SERVICE = "service.reg";
        public const string DIAGNOSTICS_REG_USER_MODE = "ipsec_vpn.reg";
        public const string DIAGNOSTICS_REG_VNIC = "virtual_adapter.reg";
        public const string DIAGNOSTICS_REG_ADAPTERS = "adapters.reg";
        public const string DIAGNOSTICS_REG_NETWORK = "network.reg";
        public const string DIAGNOSTICS_REG_ENUM_INTERCEPTOR = "enum_interceptor.reg";
        public const string DIAGNOSTICS_REG_ENUM_VNIC = "enum_virtual_adapter.reg";
        public const string DIAGNOSTICS_REG_TCP_IP = "tcp_ip.reg";
        public const string DIAGNOSTICS_REG_GROUP_POLICY = "group_policy.reg";


        /// <summary>
        /// Each suffix includes its leading dot, so it is appended straight to a base name; for
        /// example "user" + PRIVATE_KEY_SUFFIX gives "user.prv".
        /// </summary>
        public const string PRIVATE_KEY_SUFFIX = ".prv";
        public const string CERTIFICATE_SUFFIX = ".crt";
        public const string CERT_REQUEST_SUFFIX = ".csr";
        public const string CA_FILE_SUFFIX = ".ca";
        public const string CONFIGURATION_NAME = "config.xml";
        public const string EMPTY_VPN_CONFIGURATION = "";

        /// <summary>
        /// Application.StartupPath has no trailing separator, so one is added here. KeyTool appends
        /// "keytool.exe" directly to this value to get the tool's full path.
        /// </summary>
        public static string APP_PATH = Application.StartupPath + "\\";

        /// <summary>
        /// GetEnvironmentVariable returns null when the variable is not set, and string
        /// concatenation treats null as empty. A missing ProgramData therefore gives a path that
        /// starts with a backslash instead of a drive.
        /// </summary>
        public static string ROOT_PATH = System.Environment.GetEnvironmentVariable("ProgramData") + "\\Melteto\\VPN Client\\";

        /// <summary>
        /// KeyTool uses this as the keytool working directory after replacing each backslash with
        /// Path.DirectorySeparatorChar.
        /// </summary>
        public static string TEMP_PATH = System.Environment.GetEnvironmentVariable("TEMP") + "\\";

        /// <summary>
        /// This path and the ones below it depend on ROOT_PATH being declared first. If ROOT_PATH
        /// were moved below them, it would still be null here and CONFIGURATION_PATH would become
        /// just "config\\".
        /// </summary>
        public static string CONFIGURATION_PATH = ROOT_PATH + "config\\";

        public static string GATEWAY_INFO_PATH = ROOT_PATH + "gateway_info\\";

        public static string CERTIFICATE_PATH = ROOT_PATH + "certificates\\";

        public static string CERT_REQUEST_PATH = ROOT_PATH + "certificate_requests\\";

        public static string STARTUP_PATH = ROOT_PATH + "startup\\";

        public static string LOG_PATH = ROOT_PATH + "log\\";

        public static string TEMP_CONFIG_PATH = ROOT_PATH + "temp\\config\\";
        
        /// <summary>
        /// Diagnostics are gathered under the user's TEMP folder rather than under ROOT_PATH.
        /// INSTALLER_PATH and REGISTRY_PATH below are subfolders of this path.
        /// </summary>
        public static string DIAGNOSTICS_PATH = TEMP_PATH + "\\Melteto\\VPN Client\\Diagnostics\\";

        public static string INSTALLER_LOG_PATH =TEMP_PATH;

        // Diagnostic paths

        public static string INSTALLER_PATH = DIAGNOSTICS_PATH + "installer\\";

        /// <summary>
        /// Like INSTALLER_PATH, this ends with a backslash, so a file name such as one of the
        /// DIAGNOSTICS_REG_* names can be appended directly.
        /// </summary>
        public static string REGISTRY_PATH = DIAGNOSTICS_PATH + "registry\\";

        /// <summary>
        /// SYSTEM_PATH reads SystemRoot while MSINFO_PATH reads windir. Both get a trailing
        /// backslash, and MSINFO_PATH also adds System32.
        /// </summary>
        public static string SYSTEM_PATH = System.Environment.GetEnvironmentVariable("SystemRoot") + "\\";

        public const int LOG_DAY_LIMIT = 7;

        public static string MSINFO_PATH = System.Environment.GetEnvironmentVariable("windir") + "\\System32\\";

        /// <summary>
        /// Each \\\\ in this literal yields two backslash characters in the value, unlike the
        /// single separators in the other paths. The drive and Windows folder are fixed here rather
        /// than read from SystemRoot.
        /// </summary>
        public static string DRIVER_PATH = "C:\\\\Windows\\\\System32\\\\drivers";

        /// <summary>
        /// Both driver paths extend DRIVER_PATH with the same doubled separator, so DRIVER_VNIC
        /// ends in two backslashes followed by sgravnic.sys.
        /// </summary>
        public static string DRIVER_VNIC = DRIVER_PATH + "\\\\sgravnic.sys";
        public static string DRIVER_FILTER = DRIVER_PATH + "\\\\sgravpn.sys";

        /// <summary>
        /// The current user's desktop folder, resolved once when the class initialises.
        /// </summary>
        public static string INITIAL_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

        // Setup installer
        public const string SETUP_API_ENTRY_START_NT6 = ">>>";
        /// <summary>
        /// For NT5 both the entry marker and the date marker are "[", so the two prefixes are
        /// identical. For NT6 the date prefix "&gt;&gt;&gt;  Section start " begins with the
        /// shorter entry prefix "&gt;&gt;&gt;".
        /// </summary>
        public const string SETUP_API_ENTRY_START_NT5 = "[";

        public const string SETUP_API_DATE_START_NT6 = ">>>  Section start ";
        public const string SETUP_API_DATE_START_NT5 = "[";
        public const string SETUP_API_DATE_END = " ";

        // PLAP
        public const string PLAP_GUID = "{96946518-3595-4458-B371-A07ED83AB7DB}";


        // Config
        public enum Setting : int { INIT_CONN_SSL, INIT_CONN_SSL_PORT, INIT_CONN_EXTERNAL_CA, INIT_CONN_DTLS, 
            /// <summary>
            /// Setting members number from 0 in declaration order: INIT_CONN_SSL is 0, VIP_MTU is 7
            /// and CRL_CHECK is 13. Inserting or reordering a member shifts the value of every
            /// member after it.
            /// </summary>
            INIT_CONN_LIMITED_CRYPTO, INIT_CONN_GW_AUTH, RANDOM_LOCAL_IKE_PORTS, VIP_MTU,
            VPN_DISABLED, DISCONNECT_ON_SC_REMOVAL, SC_USE_DN, AUTO_IKE_RETRY, REMEMBER_USER_NAMES, CRL_CHECK};

        // Registry Keys
        public const string REG_KEY_CLSID = "CLSID\\";

        public const string REG_KEY_INPROCSERVER32 = "InprocServer32";

        public const string REG_KEY_AUTHENTICATION = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication";

        public const string REG_KEY_NETWORK_ADAPTERS = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}";

        public const string REG_KEY_NETWORK = "SYSTEM\\CurrentControlSet\\Control\\Network";

        public const string REG_KEY_ENUM_VNIC = "SYSTEM\\CurrentControlSet\\Enum\\Root\\SGRA_VNIC";

        /// <summary>
        /// The interceptor's enumeration key has one name for XP and another for Vista; callers
        /// pick one of the two constants.
        /// </summary>
        public const string REG_KEY_ENUM_INTERCEPTOR_XP = "SYSTEM\\CurrentControlSet\\Enum\\Root\\SGRA_VPN_DEVICE";

        public const string REG_KEY_ENUM_INTERCEPTOR_VISTA = "SYSTEM\\CurrentControlSet\\Enum\\Root\\LEGACY_SGRAVPN";

        public const string REG_KEY_TCP_IP = "SYSTEM\\CurrentControlSet\\Services\\Tcpip";

        // Registry values
        public const string REG_VALUE_ADDRESS = "Address";

        public const string REG_VALUE_PORT = "Port";

        public const string REG_VALUE_AUTO_IKE_RETRY = "AutoIkeRetry";

        public const string REG_VALUE_CERTIFICATE = "Certificate";

        public const string REG_VALUE_CONFIG = "Config";

        public const string REG_VALUE_CONFIG_PREV = "ConfigPrevious";

        public const string REG_VALUE_CRL_CHECK = "CrlCheck";

        public const string REG_VALUE_DISCONNECT_ON_SC_REMOVAL = "DisconnectOnSCRemoval";

        public const string REG_VALUE_EXTERNAL_CA = "ExternalCA";

        public const string REG_VALUE_DTLS = "DTLS";

        public const string REG_VALUE_ID = "Id";

        public const string REG_VALUE_INIT_CONN_LIMITED_CRYPTO = "InitConnLimitedCrypto";

        public const string REG_VALUE_INIT_CONN_CLIENT_AUTH = "InitConnClientAuth";

        public const string REG_VALUE_INIT_CONN_EXTERNAL_CA = "InitConnExternalCA";

        public const string REG_VALUE_INIT_CONN_DTLS = "InitConnDTLS";

        public const string REG_VALUE_INIT_CONN_GW_AUTH = "InitConnGwAuth";

        public const string REG_VALUE_INIT_CONN_SSL = "InitConnSsl";

        public const string REG_VALUE_INIT_CONN_SSL_PORT = "InitConnSslPort";

        public const string REG_VALUE_CAPTURE_DIRECTORY = "CaptureDirectory";

        public const string REG_VALUE_PLAP_DISABLED = "PlapDisabled";

        public const string REG_VALUE_RANDOM_LOCAL_IKE_PORTS = "RandomLocalIkePorts";

        public const string REG_VALUE_REMEMBER_USER_NAMES = "RememberUserNames";

        public const string REG_VALUE_SC_USE_DN = "UseDNWithSC";

        public const string REG_VALUE_SERIAL = "Serial";

        public const string REG_VALUE_SUBJECT = "Subject";

        public const string REG_VALUE_INTERNAL = "Internal";

        public const string REG_VALUE_VIP_MTU = "VirtualAdapterMTU";

        public const string REG_VALUE_VPN_DISABLED = "VpnDisabled";

        // Registry sub keys
        public const string REG_KEY_PLAP_PROVIDERS = "PLAP Providers\\";

        /// <summary>
        /// Both provider sub keys end in a backslash, so a CLSID string can be appended directly
        /// once they are joined to a parent key.
        /// </summary>
        public const string REG_KEY_CRED_PROVIDERS = "Credential Providers\\";


        /// <summary>
        /// REG_KEY_ROOT has no trailing backslash, while the sub keys below start and end with one.
        /// For example, REG_KEY_ROOT + REG_KEY_GATEWAYS ends in "\\Gateways\\" and an entry name
        /// can follow; REG_KEY_SERVICE + REG_KEY_PARAMETERS joins the same way.
        /// </summary>
        public const string REG_KEY_ROOT = "SOFTWARE\\Melteto\\VPN Client";

        public const string REG_KEY_CERTIFICATES = "\\Certificates\\";

        public const string REG_KEY_GATEWAYS = "\\Gateways\\";

        public const string REG_KEY_INTERCEPTOR = "SYSTEM\\CurrentControlSet\\Services\\sgravpn";

        public const string REG_KEY_PARAMETERS = "\\Parameters\\";

        public const string REG_KEY_SERVICE = "SYSTEM\\CurrentControlSet\\Services\\sgipsecvpn";

        public const string REG_KEY_STARTUP = "\\Startup\\";

        public const string REG_KEY_VNIC = "SYSTEM\\CurrentControlSet\\Services\\sgravnic";

        public const string REG_KEY_GROUP_POLICY = "SOFTWARE\\Policies\\Microsoft\\Windows\\WcmSvc\\GroupPolicy";

        // Windows-specific
        public const string EVENT_LOG_SYSTEM_SOURCE = "sgravpn";

        public const int ICON_SIZE = 16;

        // DTD
        public const string GATEWAY_INFO_DTD_FILE = "gateway-info.dtd";
        public const string CERTIFICATE_XAUTH = "";

        // Key tool
        public enum PrvKeyRefreshResult {SUCCESS, INVALID_PASSPHRASE, CSP_UPDATE_ERROR, UNKNOWN_ERROR};

        // Status
        public enum VpnConnectionStatus { NO_VPN, CONNECTED, DEAD_PEER_DETECTED, RECONNECTING };

        // Connection flags (see sg_vpn_types.h)
        public const long SG_CONN_FLAG_BUFFERED = 0x1;
        /// <summary>
        /// Each flag is a single bit, so a value can carry several flags, tested with (flags &amp;
        /// flag) != 0. For example, 0x26 means VIP, SUCCESS and IKEV2. The value 0x8 is not
        /// assigned here.
        /// </summary>
        public const long SG_CONN_FLAG_VIP = 0x2;
        public const long SG_CONN_FLAG_SUCCESS = 0x4;
        public const long SG_CONN_FLAG_IKEV1 = 0x10;
        public const long SG_CONN_FLAG_IKEV2 = 0x20;

        // Certificate ID types
        public const string CERT_ID_DN = "Subject Name";
        public const string CERT_ID_EMAIL = "E-mail";
        public const string CERT_ID_IP = "IP Address";
        public const string CERT_ID_FQDN = "DNS Name";

        // Types
        public const int SG_MAX_CONF_ID_LENGTH = 128;
        public const int SG_MAX_ADDRESS_LENGTH = 46;
        public const int MAX_NOTIFICATION_TITLE_LENGTH = 128;
        public const int MAX_NOTIFICATION_MESSAGE_LENGTH = 255; //from sg_notification_types.h
        public const int MESSAGE_LENGTH = 512;
        public const int SUBJECT_NAME_LENGTH = 256;
        /// <summary>
        /// Each length is three characters per digest byte: SHA-1's 20 bytes give 60, MD5's 16 give
        /// 48, and SHA-256's 32 give 96.
        /// </summary>
        public const int FINGERPRINT_LENGTH_SHA1_FORMATTED = 60;
        public const int FINGERPRINT_LENGTH_MD5_FORMATTED = 48;
        public const int FINGERPRINT_LENGTH_SHA256_FORMATTED = 96;
        public const int MAX_NUM_BACKUP_GW = 8;

        // Counters/stats
        public const int STATS_16 = 16;
        public const int STATS_20 = 20;
        public const int STATS_32 = 32;
        public const int STATS_64 = 64;
        public const int STATS_128 = 128;
        
        public const int INPUT_PARSE_DELAY = 100; // millis after text change to begin validation of text box
        /// <summary>
        /// Together with SG_VIP_MIN_MTU, this gives the bounds for a virtual adapter MTU; the
        /// minimum must stay below the maximum.
        /// </summary>
        public const int SG_VIP_MAX_MTU = 1390; /* This should matech the SG_VIP_MAX_MTU in sg_commonio.h */
        public const int SG_VIP_MIN_MTU = 600; /* This should match the SG_VIP_MIN_MTU in sg_commonio.h */

        // Extensions to the generated types

        public enum NotificationType {
            /// <summary>
            /// Only NONE has an explicit value, so the rest count up from it: INFO is 1, WARNING 2,
            /// ERROR 3, FIRST 4 and LAST 5.
            /// </summary>
            SG_NOTIF_L_NONE = 0,                     //!< Not in use
            SG_NOTIF_L_INFO,                         //!< Informational message
            SG_NOTIF_L_WARNING,                      //!< Warning message
            SG_NOTIF_L_ERROR,                        //!< Error message
            SG_NOTIF_L_FIRST,                        //!< First notification type
            SG_NOTIF_L_LAST                          //!< Last notification type
        };

        public enum NotificationAction {
            /// <summary>
            /// Values run from NONE at 0 to RANDOM_PORTS_DISABLED at 7. Appending a member keeps
            /// the existing numbers, while inserting one shifts every member after it.
            /// </summary>
            SG_NOTIF_A_NONE = 0,                     //!< Not in use
            SG_NOTIF_A_CONNECTIVITY,                 //!< Gateway connectivity test
            SG_NOTIF_A_NEW_SITE,                     //!< New gateway site configuration is ready to use
            SG_NOTIF_A_CONFIG_LOAD_FAIL,             //!< Loading site configuration failed
            SG_NOTIF_A_PLAP_ENABLE_FAIL,             //!< Enabling PLAP component failed.
            SG_NOTIF_A_PLAP_DISABLE_FAIL,            //!< Disabling PLAP component failed.
            SG_NOTIF_A_RANDOM_PORTS_ENABLED,         //!< Random Local IKE ports are enabled.
            SG_NOTIF_A_RANDOM_PORTS_DISABLED         //!< Random Local IKE ports are disabled.
        };

        public enum VpnConnectionStateResult {
            /// <summary>
            /// No member has an explicit value, so INIT is 0, STARTED 4, OK 5, FAIL 6 and SKIPPED
            /// 9; the numbering depends entirely on declaration order.
            /// </summary>
            SG_CONN_RESULT_INIT,
            SG_CONN_RESULT_INIT_IKEV1,
            SG_CONN_RESULT_INIT_IKEV2,
            SG_CONN_RESULT_INIT_SSL,
            SG_CONN_RESULT_STARTED,
            SG_CONN_RESULT_OK,
            SG_CONN_RESULT_FAIL,
            SG_CONN_RESULT_FAIL_BALLOON,
            SG_CONN_RESULT_FAIL_TIMEOUT,
            SG_CONN_RESULT_SKIPPED
        }

        public enum ConnectionType {
            /// <summary>
            /// IKEV1 is 0, IKEV2 is 1 and SSL is 2. These are not the same numbers as
            /// SG_CONN_FLAG_IKEV1 (0x10) and SG_CONN_FLAG_IKEV2 (0x20), so the two cannot be
            /// converted by a cast.
            /// </summary>
            IKEV1,
            IKEV2,
            SSL
        };

        public enum GwAuthMethod {
            /// <summary>
            /// RSA_SIGNATURES has no explicit value and takes 3 from DSS_SIGNATURES = 2, while
            /// ECDSA_SIGNATURES jumps to 9. Values 0, 1 and 4 to 8 have no name, and casting one of
            /// them yields an unnamed enum value rather than an error.
            /// </summary>
            DSS_SIGNATURES = 2,
            RSA_SIGNATURES,
            ECDSA_SIGNATURES = 9
        };

        // Certificate ID types in Gateway Info
        public enum CertificateIDType
        {
            /// <summary>
            /// The codes are explicit and not contiguous: 4 to 8 are unused and DN is 9, so
            /// changing the order of the members does not change their values.
            /// </summary>
            NONE = 0,
            IP = 1,
            FQDN = 2,
            EMAIL = 3,
            DN = 9
        };
    }
}
