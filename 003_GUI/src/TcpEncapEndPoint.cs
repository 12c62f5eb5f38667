using System;

namespace GUI
{
    /// <summary>
    /// A TCP tunnelling (tcpencap) peer of a configuration and the port it is reached on, both as
    /// read from the configuration file.
    /// </summary>
    public class TcpEncapEndPoint
    {
        private String mEndPoint;
        private String mPort;

        public TcpEncapEndPoint(String endPoint, String peerPort)
        {
            mEndPoint = endPoint;
            mPort = peerPort;
        }

        public String getEndPoint()
        {
            return mEndPoint;
        }

        public String getPort()
        {
            return mPort;
        }
    }
}
