/*
 * Lets one GUI instance ask another to connect to a portal, show its properties or disable VPN
 * over a WCF named-pipe or net.tcp channel. GuiToGuiServer hosts the service at an address and
 * GuiToGuiClient opens a channel to it; both take their binding from CreateBinding so the two ends
 * match. ServiceRuns probes a net.tcp address to tell whether a server already listens there.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace GUI
{
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public class GuiToGuiServer : IGuiToGuiService
{
    private ServiceHost mServiceHost;

    private GuiToGuiServer()
    {
    }
    
    public GuiToGuiServer(string serviceAddress)
        : this()
    {
        // The host is given the type rather than this object, so it creates the single instance
        // that serves all calls; this object only holds the open host.
        mServiceHost = new ServiceHost(typeof(GuiToGuiServer));
        mServiceHost.AddServiceEndpoint(typeof(IGuiToGuiService), CreateBinding(serviceAddress), serviceAddress);
        mServiceHost.Open();
    }

    /// <summary>
    /// net.tcp:// addresses (used under Mono, whose WCF cannot open a named-pipe client) get a
    /// NetTcpBinding, anything else the named pipe; both with transport security.
    /// </summary>
    public static Binding CreateBinding(string serviceAddress)
    {
        if (serviceAddress.StartsWith("net.tcp:", StringComparison.OrdinalIgnoreCase))
        {
            return new NetTcpBinding(SecurityMode.Transport);
        }
        return new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
    }
    
    #region IGuiToGuiService members

    /// <summary>
    /// Tries every endpoint against every stored configuration; the first configuration that
    /// already has that gateway is made current and connected, and the method returns. If none
    /// matches, the first endpoint becomes a new configuration and its SSL port the initial
    /// connection setting. The list must hold at least one endpoint, and the result is always true.
    /// </summary>
    public bool Connect(PortalConfig portalConfig)
    {
        List<EndPoint> endPoints = portalConfig.getEndPoints();
        EndPoint endPoint = endPoints[0];

        PropertiesDialog prop = Program.getPropertiesDialog();
        string[] configurations = prop.getConfigurations();

        for (int i = 0; i < endPoints.Count; i++)
        {
            endPoint = endPoints[i];
            string address = endPoint.getAddress();
            int sslPort = endPoint.getSslPort();
            string ots = endPoint.getOts();

            foreach (string config in configurations)
            {
                if (prop.configHasGateway(config, address, sslPort, "GuiToGuiService.Connect()"))
                {
                    EndPoint currentEndPoint = prop.getEndPoint();
                    if (!config.Equals(prop.getConfiguration()))
                    {
                        prop.changeConfiguration(config, true, false);
                    }
                    // Connects only when the VPN is down or the matched endpoint differs from the
                    // one current before the switch, so a live connection to the same gateway is
                    // left alone.
                    if (prop.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_DISCONNECTED)
                        PolicyManager.Connect(address, sslPort, ots);
                    else if (!currentEndPoint.Equals(endPoint))
                        PolicyManager.Connect(address, sslPort, ots);
                    return true;
                }
            }
        }
        
        // use first gateway/cluster
        endPoint = endPoints[0];
        
        PolicyManager.SetSetting(GuiDefs.Setting.INIT_CONN_SSL_PORT, endPoint.getSslPort());
        PolicyManager.SetSetting(GuiDefs.Setting.INIT_CONN_SSL, 1);
        // add new configuration
        PolicyManager.AddConfig(endPoint.getAddress(), endPoint.getSslPort(), portalConfig.getXmlData(),
            "", "", null);
        
        return true;
    }

    public void ShowProperties()
    {
        Program.getPropertiesDialog().showProperties();
    }

    public void DisableVpn(bool disabled)
    {
        Program.getPropertiesDialog().disableVpn(disabled);
    }
    
    #endregion
}

public class GuiToGuiClient
{
    private IGuiToGuiService mChannel;

    public GuiToGuiClient(string serviceAddress)
    {
        mChannel = ChannelFactory<IGuiToGuiService>.CreateChannel(GuiToGuiServer.CreateBinding(serviceAddress),
            new EndpointAddress(serviceAddress));
    }

    /// <summary>
    /// Whether a GUI already serves a net.tcp:// address (its port accepts a connection). Under
    /// Mono a named mutex is not seen by another process, so this decides instead. Always false
    /// for other addresses.
    /// </summary>
    public static bool ServiceRuns(string serviceAddress)
    {
        Uri uri = new Uri(serviceAddress);
        if (uri.Scheme != "net.tcp")
        {
            return false;
        }
        try
        {
            using (TcpClient client = new TcpClient())
            {
                // Waits at most 2000 ms; a timeout or a refused connection both mean no server is
                // running.
                IAsyncResult result = client.BeginConnect(uri.Host, uri.Port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(2000))
                {
                    return false;
                }
                client.EndConnect(result);
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }
    
    public bool Connect(PortalConfig portalConfig)
    {
        return mChannel.Connect(portalConfig);
    }

    public void ShowProperties()
    {
        mChannel.ShowProperties();
    }
    
    public void DisableVpn(bool disabled)
    {
        mChannel.DisableVpn(disabled);
    }
}
}
