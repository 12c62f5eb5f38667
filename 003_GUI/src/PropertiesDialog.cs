using System;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// The client's properties window. It is created hidden at start and kept for later.
    /// </summary>
    public partial class PropertiesDialog : System.Windows.Forms.Form
    {
        public enum SslVpnStatus
        {
            STATUS_DISCONNECTED = 0,
            STATUS_CONNECTING = 1,
            STATUS_CONNECTED = 2
        };

        public PropertiesDialog()
        {
        }

        public string[] getConfigurations()
        {
            return new string[0];
        }

        public bool configHasGateway(string config, string address, int sslPort, string caller)
        {
            return false;
        }

        public EndPoint getEndPoint()
        {
            return new EndPoint();
        }

        public string getConfiguration()
        {
            return "";
        }

        public void changeConfiguration(string config, bool connect, bool logoff)
        {
        }

        public SslVpnStatus getVpnStatus()
        {
            return SslVpnStatus.STATUS_DISCONNECTED;
        }

        public void showProperties()
        {
        }

        public void disableVpn(bool disabled)
        {
        }

        public void ConnectToNextEndPoint()
        {
        }

        public void ReconnectToCurrentGateway()
        {
        }
    }
}
