using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GUI
{
    /// <summary>
    /// A helper class running the communication functions with the SGPM core.
    /// 
    /// The functions calls running the communication with the SGPM core are all static and asynchronous.
    /// </summary>
    public static class PolicyManager
    {
        [DllImport("ipc.dll")]
        public static extern void sg_gui_rpc_finish();
        [DllImport("ipc.dll")]
        public static extern void sg_gui_rpc_init([MarshalAs(UnmanagedType.U1)] bool netcontrol_mode);

        /// <summary>
        /// Strings marked LPStr are marshalled as ANSI in the current code page, so non-ASCII
        /// characters may be replaced. Only cert_subject is sent as UTF-16 (LPWStr), because a
        /// certificate subject may hold characters outside the code page.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_add_config([MarshalAs(UnmanagedType.LPStr)] string gw_address, int ssl_port, 
            [MarshalAs(UnmanagedType.LPStr)] string ssl_ots, [MarshalAs(UnmanagedType.LPStr)] string certificate, [MarshalAs(UnmanagedType.LPWStr)] string cert_subject,
            [MarshalAs(UnmanagedType.LPStr)] string ep_id_type, [MarshalAs(UnmanagedType.LPStr)] string ep_id, [MarshalAs(UnmanagedType.LPStr)] string cas);

        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_change_config([MarshalAs(UnmanagedType.LPStr)] string config, int connect, int logoff);

        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_connect([MarshalAs(UnmanagedType.LPStr)] string gw_address, int ssl_port,
            [MarshalAs(UnmanagedType.LPStr)] string ots);

        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_import_csp_container([MarshalAs(UnmanagedType.LPStr)] string containerName,
                [MarshalAs(UnmanagedType.LPWStr)] string passphrase);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_delete_certificate([MarshalAs(UnmanagedType.LPStr)] string certificate);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_delete_conf_dir([MarshalAs(UnmanagedType.LPStr)] string config);
        [DllImport("ipc.dll")]
        public static extern int sg_disconnect();
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_enable_plap([MarshalAs(UnmanagedType.LPStr)] string config, int enable);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_gui_startup([MarshalAs(UnmanagedType.LPStr)] string config, int disabled);
        [DllImport("ipc.dll")]
        public static extern int sg_gui_running(int running);
        [DllImport("ipc.dll")]
        public static extern int sg_reauthenticate();
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_start_traffic_capture([MarshalAs(UnmanagedType.LPWStr)] string directory);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_stop_traffic_capture();
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_refresh_prv_key([MarshalAs(UnmanagedType.LPStr)] string file_name, [MarshalAs(UnmanagedType.LPWStr)] string old_passphrase, [MarshalAs(UnmanagedType.LPWStr)] string new_passphrase);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_refresh_software_keys_in_pm();
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_set_certificate([MarshalAs(UnmanagedType.LPStr)] string config, [MarshalAs(UnmanagedType.LPStr)] string certificate);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_set_certificate_id_type([MarshalAs(UnmanagedType.LPStr)] string certificate, int id_type);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_set_gateway([MarshalAs(UnmanagedType.LPStr)] string config, [MarshalAs(UnmanagedType.LPStr)] string gw_address, int port);
        [DllImport("ipc.dll")]
        public static extern int sg_set_setting(int setting, long value);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_set_tcp_encaps([MarshalAs(UnmanagedType.LPStr)] string config, int enabled);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_set_external_ca([MarshalAs(UnmanagedType.LPStr)] string config, int enabled);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_set_dtls([MarshalAs(UnmanagedType.LPStr)] string config, int enabled);

        /// <summary>
        /// The message buffer is filled by native code as UTF-16. The caller must size the
        /// StringBuilder's capacity large enough, because no size is passed for it.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_connection_state(ref long state, ref long result, ref long flags, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder message);
        [DllImport("ipc.dll")]
        public static extern int sg_get_csp_container_import_result(ref long result);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_notification(ref long type, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder title,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder message, ref long action);
        /// <summary>
        /// The configuration and gateway buffers have no length arguments, so their capacity must
        /// be at least as large as the native side will write. An undersized StringBuilder can be
        /// overrun.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern void sg_get_pm_status(ref long connected, ref long automated_vpn, ref long traffic_capture, 
                ref long neg_in_progress, ref long reauth_required, StringBuilder configuration,
                StringBuilder gateway, ref int ssl_port, ref ulong reauth_in_s, ref long seq_no);
        [DllImport("ipc.dll")]
        public static extern int sg_get_prv_key_refresh_result(ref long result);
        [DllImport("ipc.dll")]
        public static extern int sg_close_gui();
        [DllImport("ipc.dll")]
        public static extern int sg_disconnected();
        [DllImport("ipc.dll")]
        public static extern void sg_get_general_vpn_stats(ref uint num_p1_done, ref uint num_p1_failed, ref uint num_qm_done, ref uint num_qm_failed, ref uint num_ikes, ref uint num_ipsecs, ref uint numSsls);
        /// <summary>
        /// Each *_size argument receives the matching StringBuilder's Capacity from the wrappers
        /// below. Growing a buffer in a caller therefore automatically raises the limit that the
        /// native side is told about.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern void sg_get_ssl_vpn_stats(StringBuilder gw_addr, int gw_addr_size,
            ref uint ssl_port, StringBuilder cipher, int cipher_size, StringBuilder ssl_version, int ssl_version_size, 
            ref ulong packets_in, ref ulong packets_out, ref ulong bytes_in, ref ulong bytes_out, 
            ref double rate_in, ref double rate_out);
        /// <summary>
        /// The index selects one IKE SA in the range 0 up to, but not including, the count from
        /// sg_get_general_vpn_stats. The int return reports whether that entry was read.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_ike_vpn_stats(uint index, 
		    ref uint id, ref uint version, StringBuilder created_at, int created_at_size, 
		    StringBuilder gw_addr, int gw_addr_size, 
		    StringBuilder auth_method, int auth_method_size, 
		    StringBuilder expires_in, int expires_in_size, 
		    StringBuilder encrypt_alg, int encrypt_alg_size, 
		    StringBuilder mac_alg, int mac_alg_size, 
		    StringBuilder prf_alg, int prf_alg_size, 
            StringBuilder port, int port_size, ref uint port_is_local);
        /// <summary>
        /// Indexed like sg_get_ike_vpn_stats, but over the IPsec SA count from the general
        /// statistics.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_ipsec_vpn_stats(uint index,
		    ref uint id,  
		    StringBuilder local_selector, int local_selector_size, 
		    StringBuilder remote_selector, int remote_selector_size, 
		    StringBuilder expires_sec, int expires_sec_size, 
		    ref ulong expires_bytes, 
		    StringBuilder spi_esp_in, int spi_esp_in_size, 
		    StringBuilder spi_esp_out, int spi_esp_out_size, 
		    ref uint num_rekeys,
            StringBuilder gw_addr, int gw_addr_size, 
		    StringBuilder ipcomp_alg, int ipcomp_alg_size, 
		    StringBuilder encrypt_alg, int encrypt_alg_size, 
		    StringBuilder mac_alg, int mac_alg_size,
            ref ulong in_packets,
            ref ulong out_packets,
            ref ulong drop_packets,
            ref uint pmtu_disabled,
            ref uint pmtu
        );
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_vip_vpn_stats(
            ref uint vipConfigured,
            StringBuilder vipAddress, int vipSize,
		    ref uint mtu,
		    ref uint numDhcp,
		    ref uint numDns,
		    ref uint numWins
        );
        /// <summary>
        /// The index should stay below the numDhcp count returned by sg_get_vip_vpn_stats. The DNS
        /// and WINS variants use numDns and numWins in the same way.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_vip_dhcp(uint index, StringBuilder address, int address_size);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_vip_dns(uint index, StringBuilder address, int address_size);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern int sg_get_vip_wins(uint index, StringBuilder address, int address_size);

        [DllImport("ipc.dll")]
        public static extern int nc_get_auth_notification(ref long success, ref long authId);
        [DllImport("ipc.dll")]
        public static extern int nc_gw_fp_confirmation_requested();
        [DllImport("ipc.dll")]
        public static extern int nc_backup_gw_question_requested();
        [DllImport("ipc.dll")]
        public static extern int nc_passphrase_requested(ref long authenticationId);
        /// <summary>
        /// No buffer sizes are passed here, so every StringBuilder must be pre-sized by the caller
        /// to hold the longest text the native side returns.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern void nc_read_gw_fingerprint(StringBuilder message, StringBuilder subject, StringBuilder sha1, StringBuilder sha256, ref long isWarning);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern void nc_read_backup_gw_info(StringBuilder primaryGw, StringBuilder backupGws);
        [DllImport("ipc.dll")]
        public static extern void nc_send_gw_fp_confirmation_answer(long answer);
        [DllImport("ipc.dll")]
        public static extern void nc_send_backup_gw_answer(long answer);
        /// <summary>
        /// The passphrase and the credentials are sent as ANSI strings. Characters outside the
        /// current code page may not reach the service unchanged.
        /// </summary>
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern void nc_send_passphrase(int result, [MarshalAs(UnmanagedType.LPStr)] string passphrase);
        [DllImport("ipc.dll", CharSet = CharSet.Ansi)]
        public static extern void nc_send_user_pass(int result, [MarshalAs(UnmanagedType.LPStr)] string userName, [MarshalAs(UnmanagedType.LPStr)] string password);
        [DllImport("ipc.dll")]
        public static extern int nc_user_pass_requested(ref long authenticationId);
        /// <summary>
        /// This call, and the other direct P/Invoke wrappers below, runs synchronously on the
        /// caller's thread, unlike the queued commands.
        /// </summary>
        [DllImport("ipc.dll")]
        public static extern int sg_set_system_standby(int in_standby_state);

        /// <summary>
        /// Disables RPC interface from Policy Manager to GUI.
        /// </summary>
        public static void Finish()
        {
            sg_gui_rpc_finish();
        }

        /// <summary>
        /// Makes the GUI log usable without the RPC interface, for a second GUI that only
        /// forwards its command to the running one.
        /// </summary>
        public static void OpenLogFile()
        {
            System.IO.Directory.CreateDirectory(GuiDefs.LOG_PATH);
        }

        /// <summary>
        /// Enables RPC interface from Policy Manager to GUI.
        /// </summary>
        public static void Init(bool netControlMode)
        {
            sg_gui_rpc_init(netControlMode);
        }

        /// <summary>
        /// Attempts to establish a VPN connection using the configuration provided by the caller.
        /// It asynchronously returns the attempt's outcome.
        /// The function returns immediately, without waiting for the operation to complete.
        /// </summary>
        /// <param name="gwAddress">Gateway IP address or domain name.</param>
        /// <param name="sslPort">SSL/TLS port number.</param>
        /// <param name="sslOts">OTS code.</param>
        /// <param name="certificate">Name of the certificate using which the connection attempt should
        /// be performed (the name must not contain the .p12 extension). Used in emergency
        /// connect mode, when the RM server is not reachable.
        /// It has to be an up to 255 bytes ASCII non-empty string.</param>
        /// <param name="certSubject">The subject of certificate using which the connection attempt should
        /// be performed. Used in emergency connect mode, when the RM server is not reachable.</param>
        /// <param name="gwInfo">Gateway information providing the CAs and the endpoint identities.</param>
        public static void AddConfig(string gwAddress, int sslPort, string sslOts, string certificate, string certSubject, GatewayInfo gwInfo)
        {
            // The arguments are packed into one value so they can travel through the single object
            // parameter of WaitCallback. The struct is boxed on the call to execute, so later
            // changes to the caller's variables do not affect the queued command.
            AddConfigArgs args = new AddConfigArgs(gwAddress, sslPort, sslOts, certificate, certSubject, gwInfo);
            execute(addConfig, args);
        }

        /// <summary>
        /// Instructs the SGPM core to make the specified configuration active.
        /// The function may return before or after the actual operation has completed.
        /// </summary>
        /// <remarks>Please do not mix selectConfig and selectAndConnectConfig calls. A newly
        /// selected configuration is committed into SGPM persistency when the next authentication
        /// succeeds. If several consecutive selectConfig calls were performed and commited by a
        /// single successful authentication then the older requests will be lost.</remarks>
        /// <param name="configDir">str: returned by getPreferences; any value not in
        /// the available configurations list is ignored. To cancel a
        /// previously set preference use "YLDH_Disable".</param>
        /// <param name="connect">bool - if enabled then once the selected configuration is
        /// committed to disk the GUI also asks for a connection to the
        /// configured gateway; if disabled then the configuration selection
        /// made before is not committed; no change affecting the GUI is
        /// expected to be broadcasted until the appropriate next connection
        /// attempt (to the configured gateway).</param>
        public static void ChangeConfig(string configDir, bool connect)
        {
            // Convenience overload. It is never a logoff request.
            ChangeConfig(configDir, connect, false);
        }

        /// <summary>
        /// Instructs the SGPM core to make the specified configuration active.
        /// The function may return before or after the actual operation has completed.
        /// </summary>
        /// <remarks>Please do not mix selectConfig and selectAndConnectConfig calls. A newly
        /// selected configuration is committed into SGPM persistency when the next authentication
        /// succeeds. If several consecutive selectConfig calls were performed and commited by a
        /// single successful authentication then the older requests will be lost.</remarks>
        /// <param name="configDir">str: returned by getPreferences; any value not in
        /// the available configurations list is ignored. To cancel a
        /// previously set preference use "YLDH_Disable".</param>
        /// <param name="connect">bool - if enabled then once the selected configuration is
        /// committed to disk the GUI also asks for a connection to the
        /// configured gateway; if disabled then the configuration selection
        /// made before is not committed; no change affecting the GUI is
        /// expected to be broadcasted until the appropriate next connection
        /// attempt (to the configured gateway).</param>
        /// <param name="logoff">True for the logoff command, False otherwise.</param>
        public static void ChangeConfig(string configDir, bool connect, bool logoff)
        {
            ChangeConfigArgs args = new ChangeConfigArgs(configDir, connect, logoff);
            execute(changeConfig, args);
        }

        /// <summary>
        /// Starts an emergency connection, thus no user authentication is required.
        /// It asynchronously returns the connection attempt's outcome.
        /// The function may return before or after the actual operation has completed.
        /// </summary>
        /// <param name="gwAddress">The gateway address.</param>
        /// <param name="port">The gateway port.</param>
        /// <param name="ots">An OTS.</param>
        public static void Connect(string gwAddress, int port, string ots)
        {
            EndPoint endpoint = new EndPoint(gwAddress, port, ots);
            execute(connect, endpoint);
        }

        /// <summary>
        /// Imports a CSP container as a VPN certificate.
        /// </summary>
        /// <param name="containerName">The name of the CSP container.</param>
        /// <param name="passphrase">The passphrase to access the CSP container.</param>
        public static void ImportCSPContainer(string containerName, string passphrase)
        {
            ImportCSPContainerArgs args = new ImportCSPContainerArgs(containerName, passphrase);
            execute(importCSPContainer, args);
        }
        /// <summary>
        /// Deletes the certificate with the given name.
        /// </summary>
        /// <param name="certificate">The certificate's name.</param>
        public static void DeleteCertificate(string certificate)
        {
            execute(deleteCertificate, certificate);
        }
        /// <summary>
        /// Deletes the configuration directory with the given name.
        /// </summary>
        /// <param name="configDir">The configuration directory's name.</param>
        public static void DeleteConfig(string configDir)
        {
            execute(deleteConfig, configDir);
        }
        /// <summary>
        /// Disconnects from the currently selected gateway.
        /// </summary>
        public static void Disconnect()
        {
            // There is no payload, so null is passed as the context. The worker ignores it.
            execute(disconnect, null);
        }
        /// <summary>
        /// Enables PLAP for the given configuration.
        /// </summary>
        /// <param name="config">The configuration's name.</param>
        /// <param name="enable">True to enable, False to disable.</param>
        public static void EnablePlap(string config, bool enable)
        {
            EnablePlapArgs args = new EnablePlapArgs(config, enable);
            execute(enablePlap, args);
        }
        /// <summary>
        /// Enables automated connections for the given configuration.
        /// </summary>
        /// <param name="config">The configuration's name.</param>
        /// <param name="disabled">True to disable, False to enable.</param>
        public static void GuiStartup(string config, bool disabled)
        {
            GuiStartupArgs args = new GuiStartupArgs(config, disabled);
            execute(guiStartup, args);
        }
        /// <summary>
        /// Sets GUI's running state, reserved for future use.
        /// </summary>
        /// <param name="running">True for running, False otherwise.</param>
        public static void GuiRunning(bool running)
        {
            // The bool is boxed here and unboxed with a cast in guiRunning. The context type must
            // stay bool, or that cast throws on the pool thread.
            execute(guiRunning, running);
        }
        /// <summary>
        /// Reauthenticates using the currently selected configuration.
        /// </summary>
        public static void Reauthenticate()
        {
            execute(reauthenticate, null);
        }
        /// <summary>
        /// Starts capturing traffic using PM_Pipe into <paramref name="directory"/>.
        /// </summary>
        /// <param name="directory">The path to directory for traffic capture.</param>
        public static void StartTrafficCapture(string directory)
        {
            execute(startTrafficCapture, directory);
        }
        /// <summary>
        /// Stops PM_Pipe traffic capture.
        /// </summary>
        public static void StopTrafficCapture()
        {
            execute(stopTrafficCapture, null);
        }
        /// <summary>
        /// Sets the configuration's certificate. 
        /// If the <paramref name="certificate"/> is empty or null then the configuration is
        /// updated to use hybrid authentication.
        /// </summary>
        /// <param name="config">The configuration's name.</param>
        /// <param name="certificate">The certificate's name.</param>
        public static void SetCertificate(string config, string certificate)
        {
            SetCertificateArgs args = new SetCertificateArgs(config, certificate);
            execute(setCertificate, args);
        }
        public static void SetCertificateIdType(string certificate, int certIdType)
        {
            SetCertificateIdTypeArgs args = new SetCertificateIdTypeArgs(certificate, certIdType);
            execute(setCertificateIdType, args);
        }
        /// <summary>
        /// Sets the configuration's endpoint.
        /// </summary>
        /// <param name="config">The configuration's name.</param>
        /// <param name="gwAddress">The endpoint's IP/FQDN.</param>
        /// <param name="port">The endpoint's port.</param>
        public static void SetEndPoint(string config, string gwAddress, int port)
        {
            SetGatewayArgs args = new SetGatewayArgs(config, gwAddress, port);
            execute(setGateway, args);
        }
        /// <summary>
        /// Sets the given setting's value.
        /// </summary>
        /// <param name="setting">One of <see cref="GuiDefs.Setting"/>.</param>
        /// <param name="value">The new value.</param>
        public static void SetSetting(GuiDefs.Setting setting, int value)
        {
            // The setting is sent by its enum's integer value. Renumbering GuiDefs.Setting changes
            // what the native service receives. The int value widens to long to match the native
            // signature.
            SetSettingArgs args = new SetSettingArgs((int)setting, value);
            execute(setSetting, args);
        }
        /// <summary>
        /// Sets the TCP encapsulation for the configuration.
        /// </summary>
        public static void SetTcpEncapsulation(string config, bool enabled)
        {
            SetTcpEncapsArgs args = new SetTcpEncapsArgs(config, enabled);
            execute(setTcpEncaps, args);
        }
        /// <summary>
        /// Sets the External CA for the configuration.
        /// </summary>
        public static void SetExternalCA(string config, bool enabled)
        {
            SetExternalCAArgs args = new SetExternalCAArgs(config, enabled);
            execute(setExternalCA, args);
        }
        /// <summary>
        /// Sets the DTLS for the configuration.
        /// </summary>
        public static void SetDTLS(string config, bool enabled)
        {
            SetDTLSArgs args = new SetDTLSArgs(config, enabled);
            execute(setDTLS, args);
        }
        /// <summary>
        /// Enables or disables VPN.
        /// </summary>
        /// <param name="disabled">True to disable the VPN, False to enable.</param>
        public static void SetVpnDisabled(bool disabled)
        {
            // VPN_DISABLED uses 1 for disabled and 0 for enabled.
            SetSetting(GuiDefs.Setting.VPN_DISABLED, disabled ? 1 : 0);
        }

        public static void RefreshPrivateKey(string keyFileName, string oldPassphrase, string newPassphrase)
        {
            RefreshPrivateKeyArgs args = new RefreshPrivateKeyArgs(keyFileName, oldPassphrase, newPassphrase);
            execute(refreshPrivateKey, args);
        }

        public static void RefreshSoftwareKeys()
        {
            execute(refreshSoftwareKeys, null);
        }

        /// <summary>
        /// Returns the connection state at the given time.
        /// </summary>
        /// <param name="state">Current connection state, one of <see cref="GuiDefs.ConnectionState"/>.</param>
        /// <param name="result">Error code of the operation.</param>
        /// <param name="flags">Connection flags.</param>
        /// <param name="message">Informative message.</param>
        public static int GetConnectionState(ref long state, ref long result, ref long flags, StringBuilder message)
        {
            // This is a synchronous poll, not queued, so it is suitable for timers on the UI
            // thread as long as the native call returns quickly.
            return sg_get_connection_state(ref state, ref result, ref flags, message);
        }
        /// <summary>
        /// Checks whether the CSP container import is finished.
        /// </summary>
        /// <param name="result">The result of the import.</param>
        /// <returns>True if the import finished.</returns>
        public static bool GetCSPContainerImportResult(ref long result)
        {
            // A return value of 1 means the import has finished and result is valid. Any other
            // value means it is still pending, and result should be ignored.
            return sg_get_csp_container_import_result(ref result) == 1;
        }

        public static int GetNotification(ref long type, StringBuilder title, StringBuilder message, ref long action)
        {
            return sg_get_notification(ref type, title, message, ref action);
        }

        /// <summary>
        /// Checks whether the refresh procedure is finished
        /// </summary>
        /// <param name="result">The result of the refresh procedure.</param>
        /// <returns>True if the refresh procedure finished.</returns>
        public static bool GetPrivateKeyRefreshResult(ref long result)
        {
            // As with the CSP import, only a return value of 1 means finished.
            return sg_get_prv_key_refresh_result(ref result) == 1;
        }

        /// <summary>
        /// Returns the SGPM status.
        /// </summary>
        /// <param name="connected">True if the SGPM is connected, False otherwise.</param>
        /// <param name="automatedVpn">True if the current connection is automated (initiated by a user),
        /// False otherwise.</param>
        /// <param name="trafficCapture">True if traffic capture is enabled, False otherwise.</param>
        /// <param name="negInProgress">True if a connection attempt is in progress, False otherwise.</param>
        /// <param name="reauthRequired">True if a reathentication is required, False otherwise.</param>
        /// <param name="configuration">Active configuration's name (directory).</param>
        /// <param name="gateway">Active configuration's gateway.</param>
        /// <param name="ssl_port">Gateway's port.</param>
        /// <param name="reauthInSec">Expiration time of authentication in seconds.</param>
        /// <param name="seqNo">Sequence number.</param>
        public static void GetStatus(ref long connected, ref long automatedVpn, ref long trafficCapture,
            ref long negInProgress, ref long reauthRequired, StringBuilder configuration,
            StringBuilder gateway, ref int ssl_port, ref ulong reauthInSec, ref long seqNo)
        {
            sg_get_pm_status(ref connected, ref automatedVpn, ref trafficCapture, 
                ref negInProgress, ref reauthRequired, 
                configuration, gateway, ref ssl_port, ref reauthInSec, ref seqNo);
        }
        /// <summary>
        /// Returns true only when the native side reports exactly 1.
        /// </summary>
        public static bool CloseGui()
        {
            return sg_close_gui() == 1;
        }
        public static bool Disconnected()
        {
            return sg_disconnected() == 1;
        }
        public static void GetGeneralVpnStats(ref uint numP1Done, ref uint numP1Failed, ref uint numQmDone, ref uint numQmFailed, ref uint numIkes, ref uint numIpsecs, ref uint numSsls)
        {
            sg_get_general_vpn_stats(ref numP1Done, ref numP1Failed, ref numQmDone, ref numQmFailed, ref numIkes, ref numIpsecs, ref numSsls);
        }
        public static void GetSslVpnStats(StringBuilder gwAddress, ref uint sslPort, 
            StringBuilder cipher, StringBuilder protocolVersion, 
            ref ulong inPackets, ref ulong outPackets, ref ulong inBytes, ref ulong outBytes, 
            ref double inRate, ref double outRate)
        {
            // The buffer sizes are taken from Capacity, so a null StringBuilder throws a
            // NullReferenceException here before the native call is made. All of the stats
            // wrappers require non-null buffers.
            sg_get_ssl_vpn_stats(gwAddress, gwAddress.Capacity, ref sslPort, cipher, cipher.Capacity, 
                protocolVersion, protocolVersion.Capacity, ref inPackets, ref outPackets, ref inBytes, ref outBytes, ref inRate, ref outRate);
        }
        public static int GetIkeVpnStats(uint index, 
            ref uint id, ref uint version, StringBuilder createdAt, 
            StringBuilder gwAddress, StringBuilder authentication, 
            StringBuilder expiresIn,
            StringBuilder encryptAlgorithm, StringBuilder macAlgorithm, StringBuilder prfAlgorithm,
            StringBuilder port, ref uint portIsLocal)
        {
            return sg_get_ike_vpn_stats(index,
                ref id, ref version, createdAt, createdAt.Capacity, 
                gwAddress, gwAddress.Capacity, 
                authentication, authentication.Capacity, 
                expiresIn, expiresIn.Capacity, 
                encryptAlgorithm, encryptAlgorithm.Capacity,
                macAlgorithm, macAlgorithm.Capacity, prfAlgorithm, prfAlgorithm.Capacity,
                port, port.Capacity, ref portIsLocal);
        }
        public static int GetIpsecVpnStats(uint index,
            ref uint id, StringBuilder localSelector, StringBuilder remoteSelector, 
            StringBuilder expiresSec, ref ulong expiresBytes,
            StringBuilder spiEspIn, StringBuilder spiEspOut, ref uint numRekeys, 
            StringBuilder gwAddress, StringBuilder ipcompAlgorithm,
            StringBuilder encryptAlgorithm, StringBuilder macAlgorithm,
            ref ulong inPackets, ref ulong outPackets, ref ulong dropPackets,
            ref uint pmtuDisabled, ref uint pmtu)
        {
            return sg_get_ipsec_vpn_stats(index,
                ref id, localSelector, localSelector.Capacity, remoteSelector, remoteSelector.Capacity,
                expiresSec, expiresSec.Capacity, ref expiresBytes, 
                spiEspIn, spiEspIn.Capacity, spiEspOut, spiEspOut.Capacity, ref numRekeys,
                gwAddress, gwAddress.Capacity, ipcompAlgorithm, ipcompAlgorithm.Capacity,
                encryptAlgorithm, encryptAlgorithm.Capacity, macAlgorithm, macAlgorithm.Capacity,
                ref inPackets, ref outPackets, ref dropPackets, ref pmtuDisabled, ref pmtu);
        }
        /// <summary>
        /// Returns the counts that bound the indexes valid for GetVipDhcp, GetVipDns and
        /// GetVipWins.
        /// </summary>
        public static int GetVipVpnStats(ref uint vipConfigured, StringBuilder vipAddress, 
            ref uint mtu, ref uint numDhcp, ref uint numDns, ref uint numWins)
        {
            return sg_get_vip_vpn_stats(ref vipConfigured, vipAddress, vipAddress.Capacity, ref mtu, ref numDhcp, ref numDns, ref numWins);
        }
        public static int GetVipDhcp(uint index, StringBuilder address)
        {
            return sg_get_vip_dhcp(index, address, address.Capacity);
        }
        public static int GetVipDns(uint index, StringBuilder address)
        {
            return sg_get_vip_dns(index, address, address.Capacity);
        }
        public static int GetVipWins(uint index, StringBuilder address)
        {
            return sg_get_vip_wins(index, address, address.Capacity);
        }

        public static int NcGetAuthNotification(ref long success, ref long authId)
        {
            return nc_get_auth_notification(ref success, ref authId);
        }
        public static int NcGwFpConfirmationRequested()
        {
            return nc_gw_fp_confirmation_requested();
        }
        public static int NcBackupGwQuestionRequested()
        {
            return nc_backup_gw_question_requested();
        }
        public static int NcPassphraseRequested(ref long authId)
        {
            return nc_passphrase_requested(ref authId);
        }
        public static void NcReadGwFingerprint(StringBuilder message, StringBuilder subject, StringBuilder sha1, StringBuilder sha256, ref long isWarning)
        {
            nc_read_gw_fingerprint(message, subject, sha1, sha256, ref isWarning);
        }
        public static void NcReadBackupGwInfo(StringBuilder primaryGw, StringBuilder backupGws)
        {
            nc_read_backup_gw_info(primaryGw, backupGws);
        }
        public static void NcSendGwFpConfirmationAnswer(long answer)
        {
            nc_send_gw_fp_confirmation_answer(answer);
        }
        public static void NcSendBackupGwAnswer(long answer)
        {
            nc_send_backup_gw_answer(answer);
        }
        public static void NcSendPassphrase(int result, string passphrase)
        {
            nc_send_passphrase(result, passphrase);
        }
        public static void NcSendUserPass(int result, string userName, string password)
        {
            nc_send_user_pass(result, userName, password);
        }
        public static int NcUserPassRequested(ref long authId)
        {
            return nc_user_pass_requested(ref authId);
        }

        /// <summary>
        /// The bool is converted to the 1/0 int the native call expects.
        /// </summary>
        public static void SetSystemStandby(bool systemInStandbyState)
        {
            sg_set_system_standby(systemInStandbyState ? 1 : 0);
        }

        /// <summary>
        /// Fire-and-forget dispatcher behind every asynchronous command. The native return value of
        /// the worker is discarded, so success or failure only becomes visible later through the
        /// status, connection-state or result polling functions.
        /// </summary>
        private static void execute(WaitCallback cb, object context)
        {
            try
            {
                // Each queued command runs on its own thread-pool thread, so two commands queued
                // back to back can reach the native library in either order or at the same time.
                // Callers that need an order, such as selecting a configuration before connecting,
                // must not rely on queueing order alone.
                if (!ThreadPool.QueueUserWorkItem(cb.Invoke, context))
                {
                    // QueueUserWorkItem returning false means the command was dropped, and the
                    // caller is never told. Only this log line records it.
                    GuiCommon.LogMessage("Failed to queue ThreadPool request");
                }
            }
            // Log exceptions raised by ThreadPool.QueueUserWorkItem
            catch (Exception e)
            {
                GuiCommon.LogMessage(e);
            }
        }
        /// <summary>
        /// Worker for AddConfig. It flattens the gateway information into the plain strings the
        /// native call expects. When GwInfo is null, all three strings stay empty rather than null,
        /// so the native side always receives valid pointers for them.
        /// </summary>
        private static void addConfig(object context)
        {
            AddConfigArgs args = (AddConfigArgs)context;
            String ep_id_type = "";
            String ep_id = "";
            String cas = "";
            if (args.GwInfo != null)
            {
                // CA entries are joined with no separator. Each entry must therefore already carry
                // its own delimiting, for example complete PEM blocks, or the native side cannot
                // split them again. For example, cas "A" and "B" arrive as "AB".
                foreach (String ca in args.GwInfo.getCas())
                {
                    cas += ca;
                }
                foreach (EndPoint ep in args.GwInfo.getEndPoints())
                {
                    // Only an endpoint whose address exactly equals the requested gateway address
                    // supplies the identity. The comparison is ordinal and case-sensitive, so
                    // "GW.example" does not match "gw.example". Only the first match is used. With
                    // no match the identity type and id stay empty.
                    if (ep.getAddress() == args.GwAddress)
                    {
                        ep_id_type = ep.getIdType();
                        ep_id = ep.getId();
                        break;
                    }
                }
            }

            // The log names the authentication mode but deliberately leaves out the OTS. A null or
            // empty certificate is reported as hybrid authentication, which matches how
            // SetCertificate treats an empty certificate.
            GuiCommon.LogMessage("Initiating initial connection to GW '" + args.GwAddress + "' using " +
                (String.IsNullOrEmpty(args.Certificate) ? "hybrid authentication" : "certificate '" + args.Certificate + "'"));
            sg_add_config(args.GwAddress, args.SslPort, args.SslOts, args.Certificate, args.CertificateSubject,
                ep_id_type, ep_id, cas);
        }
        private static void changeConfig(object context)
        {
            ChangeConfigArgs args = (ChangeConfigArgs)context;
            sg_change_config(args.Config, args.Connect ? 1 : 0, args.Logoff ? 1 : 0);
        }
        private static void connect(object context)
        {
            // The context must be an EndPoint built by Connect. Any other type makes this cast
            // throw on the pool thread.
            EndPoint endpoint = (EndPoint)context;
            sg_connect(endpoint.getAddress(), endpoint.getSslPort(), endpoint.getOts());
        }
        private static void importCSPContainer(object context)
        {
            ImportCSPContainerArgs args = (ImportCSPContainerArgs)context;
            sg_import_csp_container(args.ContainerName, args.Passphrase);
        }
        private static void deleteCertificate(object context)
        {
            // The context is the string passed to DeleteCertificate.
            sg_delete_certificate((string)context);
        }
        private static void deleteConfig(object context)
        {
            sg_delete_conf_dir((string)context);
        }
        private static void disconnect(object context)
        {
            sg_disconnect();
        }
        private static void enablePlap(object context)
        {
            EnablePlapArgs args = (EnablePlapArgs)context;
            sg_enable_plap(args.Config, args.Enable ? 1 : 0);
        }
        private static void guiStartup(object context)
        {
            GuiStartupArgs args = (GuiStartupArgs)context;
            sg_gui_startup(args.Config, args.Disabled ? 1 : 0);
        }
        private static void guiRunning(object context)
        {
            // Unboxes the bool queued by GuiRunning.
            sg_gui_running((bool)context ? 1 : 0);
        }
        private static void reauthenticate(object context)
        {
            sg_reauthenticate();
        }
        private static void startTrafficCapture(object context)
        {
            sg_start_traffic_capture((string)context);
        }
        private static void stopTrafficCapture(object context)
        {
            sg_stop_traffic_capture();
        }
        private static void refreshPrivateKey(object context)
        {
            RefreshPrivateKeyArgs args = (RefreshPrivateKeyArgs)context;
            sg_refresh_prv_key(args.KeyFile, args.OldPassphrase, args.NewPassphrase);
        }
        private static void refreshSoftwareKeys(object context)
        {
            sg_refresh_software_keys_in_pm();
        }
        private static void setCertificate(object context)
        {
            SetCertificateArgs args = (SetCertificateArgs)context;
            sg_set_certificate(args.Config, args.Certificate);
        }
        private static void setCertificateIdType(object context)
        {
            SetCertificateIdTypeArgs args = (SetCertificateIdTypeArgs)context;
            sg_set_certificate_id_type(args.Certificate, args.IdType);
        }
        private static void setGateway(object context)
        {
            SetGatewayArgs args = (SetGatewayArgs)context;
            sg_set_gateway(args.Config, args.Gateway, args.Port);
        }
        private static void setSetting(object context)
        {
            SetSettingArgs args = (SetSettingArgs)context;
            // Value is a long on the managed side and is passed to the native long parameter.
            sg_set_setting(args.Setting, args.Value);
        }

        private static void setTcpEncaps(object context)
        {
            SetTcpEncapsArgs args = (SetTcpEncapsArgs)context;
            sg_set_tcp_encaps(args.Config, args.Enabled ? 1 : 0);
        }
        private static void setExternalCA(object context)
        {
            SetExternalCAArgs args = (SetExternalCAArgs)context;
            sg_set_external_ca(args.Config, args.Enabled ? 1 : 0);
        }

        private static void setDTLS(object context)
        {
            SetDTLSArgs args = (SetDTLSArgs)context;
            sg_set_dtls(args.Config, args.Enabled ? 1 : 0);
        }

        /// <summary>
        /// These argument structs carry values for one queued call each. They are copied when boxed
        /// into the WaitCallback state, so no struct instance is shared between threads.
        /// </summary>
        struct AddConfigArgs
        {
            public string GwAddress;
            public int SslPort;
            public string SslOts;
            public string Certificate;
            public string CertificateSubject;
            public GatewayInfo GwInfo;

            public AddConfigArgs(string gwAddress, int sslPort, string sslOts, string certificate, string certificateSubject, GatewayInfo gwInfo)
            {
                GwAddress = gwAddress;
                SslPort = sslPort;
                SslOts = sslOts;
                Certificate = certificate;
                CertificateSubject = certificateSubject;
                GwInfo = gwInfo;
            }
        }

        struct ChangeConfigArgs
        {
            public string Config;
            public bool Connect;
            public bool Logoff;

            public ChangeConfigArgs(string config, bool connect, bool logoff)
            {
                Config = config;
                Connect = connect;
                Logoff = logoff;
            }
        }

        struct EnablePlapArgs
        {
            public string Config;
            public bool Enable;

            public EnablePlapArgs(string config, bool enable)
            {
                Config = config;
                Enable = enable;
            }
        }

        struct GuiStartupArgs
        {
            public string Config;
            public bool Disabled;

            public GuiStartupArgs(string config, bool disabled)
            {
                Config = config;
                Disabled = disabled;
            }
        }

        struct ImportCSPContainerArgs
        {
            public string ContainerName;
            public string Passphrase;

            public ImportCSPContainerArgs(string containerName, string passphrase)
            {
                ContainerName = containerName;
                Passphrase = passphrase;
            }
        }

        struct RefreshPrivateKeyArgs
        {
            public string KeyFile;
            public string OldPassphrase;
            public string NewPassphrase;

            public RefreshPrivateKeyArgs(string keyFile, string oldPassphrase, string newPassphrase)
            {
                KeyFile = keyFile;
                OldPassphrase = oldPassphrase;
                NewPassphrase = newPassphrase;
            }
        }

        struct SetCertificateArgs
        {
            public string Config;
            public string Certificate;

            public SetCertificateArgs(string config, string certificate)
            {
                Config = config;
                Certificate = certificate;
            }
        }

        struct SetCertificateIdTypeArgs
        {
            public string Certificate;
            public int IdType;

            public SetCertificateIdTypeArgs(string certificate, int idType)
            {
                Certificate = certificate;
                IdType = idType;
            }
        }

        struct SetGatewayArgs
        {
            public string Config;
            public string Gateway;
            public int Port;

            public SetGatewayArgs(string config, string gateway, int port)
            {
                Config = config;
                Gateway = gateway;
                Port = port;
            }
        }

        struct SetSettingArgs
        {
            public int Setting;
            /// <summary>
            /// Value is declared long even though SetSetting accepts an int, so the full range of
            /// int values always fits.
            /// </summary>
            public long Value;

            public SetSettingArgs(int setting, long value)
            {
                Setting = setting;
                Value = value;
            }
        }

        struct SetTcpEncapsArgs
        {
            public string Config;
            public bool Enabled;

            public SetTcpEncapsArgs(string config, bool enabled)
            {
                Config = config;
                Enabled = enabled;
            }
        }
        struct SetExternalCAArgs
        {
            public string Config;
            public bool Enabled;

            public SetExternalCAArgs(string config, bool enabled)
            {
                Config = config;
                Enabled = enabled;
            }
        }

        struct SetDTLSArgs
        {
            public string Config;
            public bool Enabled;

            public SetDTLSArgs(string config, bool enabled)
            {
                Config = config;
                Enabled = enabled;
            }
        }
    }
}
