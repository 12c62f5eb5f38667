/*
 * Models a gateway endpoint as a serializable address plus SSL port, where port 0 marks an IPsec
 * endpoint, and formats collections of endpoints for display. EpCollection.ToString joins the
 * distinct addresses, and EndPoint also carries an OTS string and optional identity and protocol
 * fields that only their setters fill in.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using System.ServiceModel;
using System.Runtime.Serialization;

namespace GUI
{
    public class EpCollection : Collection<EndPoint>
    {
        /// <summary>
        /// Builds a comma-separated list of unique addresses in collection order, so addresses a,
        /// b, a give "a, b". Duplicates are found by re-splitting the string built so far, so the
        /// cost grows with the square of the count.
        /// </summary>
        public override string ToString()
        {
            string retStr = "";

            foreach (EndPoint ep in this)
            {
                if (!retStr.Split(new string[] { ", " }, StringSplitOptions.None).Contains(ep.getAddress()))
                {
                    if ( retStr.Length > 0 )
                        retStr += ", ";

                    retStr += ep.getAddress();
                }
            }

            return retStr;
        }
    }

    /// <summary>
    /// DataContract serialization reads and writes the private DataMember fields directly, so the
    /// setters and their range check are not applied on deserialization.
    /// </summary>
    [DataContract]
    public class EndPoint
    {
        [DataMember]
        private string mAddress;

        [DataMember]
        private int mSslPort;

        [DataMember]
        private string mOts;

        [DataMember]
        private string mIdType;

        [DataMember]
        private string mId;

        [DataMember]
        private string mProtocol;

        /// <summary>
        /// Every constructor leaves mIdType, mId and mProtocol null until their setters run.
        /// </summary>
        public EndPoint()
        {
            mAddress = "";
            mSslPort = 0;
            mOts = "";
        }

        public EndPoint(string pAddress, int pSslPort)
        {
            mAddress = pAddress;
            mSslPort = pSslPort;
            mOts = "";
        }

        public EndPoint(string pAddress, int pSslPort, string pOts)
        {
            mAddress = pAddress;
            mSslPort = pSslPort;
            mOts = pOts;
        }

        public EndPoint(string pAddress)
        {
            mAddress = pAddress;
            mSslPort = 0;
            mOts = "";
        }

        /// <summary>
        /// This overloads rather than overrides Object.Equals, so hash tables and collection
        /// lookups that use object equality do not call it. It matches on address and port only,
        /// and pEndPoint must not be null.
        /// </summary>
        public bool Equals(EndPoint pEndPoint)
        {
            // Only Address and SSL port will compare.

            if (mAddress.Equals(pEndPoint.getAddress()) == false)
            {
                return false;
            }

            if (mSslPort != pEndPoint.getSslPort())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives "host (IPsec)" when the port is 0, otherwise "host:443 (SSL)".
        /// </summary>
        public override string ToString()
        {
            string retStr = getAddress();

            if (isIpsec())
            {
                retStr += " (IPsec)";
            }
            else
            {
                retStr += ":" + getSslPort().ToString() + " (SSL)";
            }
            return retStr;
        }

        public string getAddress()
        {
            return mAddress;
        }

        public int getSslPort()
        {
            return mSslPort;
        }

        public string getOts()
        {
            return mOts;
        }

        public string getIdType()
        {
            return mIdType;
        }

        public string getId()
        {
            return mId;
        }

        public string getProtocol()
        {
            return mProtocol;
        }

        /// <summary>
        /// A port of 0 means IPsec and any other value means SSL. Constructors without a port set
        /// 0.
        /// </summary>
        public bool isIpsec()
        {
            if (mSslPort != 0)
            {
                return false;
            }

            return true;
        }


        public void setAddress(string pAddress)
        {
            mAddress = pAddress;
        }

        public void setIdType(string pIdType)
        {
            mIdType = pIdType;
        }

        public void setId(string pId)
        {
            mId = pId;
        }

        /// <summary>
        /// Ports outside 0 to 65535 are stored as 0, so setSslPort(70000) turns the endpoint into
        /// an IPsec one.
        /// </summary>
        public void setSslPort(int pSslPort)
        {
            if (pSslPort >= 0 && pSslPort <= 65535)
            {
                mSslPort = pSslPort;
                return;
            }

            mSslPort = 0;
        }

        public void setOts(string pOts)
        {
            // Do not validate OTS, since it could be empty, or "0"
            mOts = pOts;
        }

        public void setProtocol(string pProtocol)
        {
            mProtocol = pProtocol;
        }        
 
    }
}
