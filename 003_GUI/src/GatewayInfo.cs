/*
 * Holds a gateway's name, its endpoints and its CA strings, and tests whether two gateways
 * overlap.
 */
using System.Collections.ObjectModel;


namespace GUI
{
    public class GatewayInfo
    {
        private string mName;
        private Collection<EndPoint> mEndPoints;
        private Collection<string> mCas;

        /// <summary>
        /// The name stays null until setName is called.
        /// </summary>
        public GatewayInfo()
        {
            mEndPoints = new Collection<EndPoint>();
            mCas = new Collection<string>();
        }
 
        public string getName()
        {
            return mName;
        }

        
        public void setName(string pName)
        {
            mName = pName;
        }

        public void addEndPoint(EndPoint pEndPoint)
        {
            mEndPoints.Add(pEndPoint);
        }

        public void addCa(string pCa)
        {
            mCas.Add(pCa);
        }

        /// <summary>
        /// Returns the live collection, so a caller's changes alter this gateway.
        /// </summary>
        public Collection<EndPoint> getEndPoints()
        {
            return mEndPoints;
        }
        public Collection<string> getCas()
        {
            return mCas;
        }

        /// <summary>
        /// Reports a conflict when any address appears in both gateways, ignoring port, so gateways
        /// at a:443 and a:0 conflict. The address comparison is ordinal and case-sensitive.
        /// </summary>
        public static bool isConflict(GatewayInfo gw_a, GatewayInfo gw_b)
        {
            foreach (EndPoint ep_a in gw_a.getEndPoints())
            {
                foreach (EndPoint ep_b in gw_b.getEndPoints())
                {
                    if (ep_a.getAddress() == ep_b.getAddress())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
