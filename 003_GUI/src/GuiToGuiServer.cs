using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace GUI
{
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public class GuiToGuiServer : IGuiToGuiService
{
    private ServiceHost mServiceHost;
    private NetNamedPipeBinding mPipeBinding;

    private GuiToGuiServer()
    {
        mPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
    }
    
    public GuiToGuiServer(string serviceAddress)
        : this()
    {
        mServiceHost = new ServiceHost(typeof(GuiToGuiServer));
        mServiceHost.AddServiceEndpoint(typeof(IGuiToGuiService), mPipeBinding, serviceAddress);
        mServiceHost.Open();
    }
    
    #region IGuiToGuiService members

    public bool Connect(PortalConfig portalConfig)
    {
        List<EndPoint> endPoints = portalConfig.getEndPoints();
        EndPoint endPoint = endPoints[0];
        portalConfig.getGateway();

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
                    EndPoint ep = prop.getEndPoint();
                    if (!config.Equals(prop.getConfiguration()))
                    {
                        prop.changeConfiguration(config, true, false);
                    }
                    if (prop.getVpnStatus() == PropertiesDialog.SslVpnStatus.STATUS_DISCONNECTED)
                        PolicyManager.Connect(address, sslPort, ots);
                    else if (!ep.Equals(endPoint))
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
    private NetNamedPipeBinding mPipeBinding;
    private IGuiToGuiService mChannel;

    public GuiToGuiClient(string serviceAddress)
    {
        mPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        mChannel = ChannelFactory<IGuiToGuiService>.CreateChannel(mPipeBinding, new EndpointAddress(serviceAddress));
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
