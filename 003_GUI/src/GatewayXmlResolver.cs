/*
 * Redirects the DTD reference "gateway-info.dtd" to the file path given at construction, and
 * leaves every other URI to the standard XmlUrlResolver.
 */
using System;
using System.Xml;

namespace GUI
{
    class GatewayXmlResolver : XmlUrlResolver
    {
        private string mDtdFileName;

        public GatewayXmlResolver(string pDtdFileName)
        {
            mDtdFileName = pDtdFileName;
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            string newUri = relativeUri;

            if (relativeUri != null && relativeUri.CompareTo("gateway-info.dtd") == 0)
            {
                newUri = mDtdFileName;
            }

            return base.ResolveUri(baseUri, newUri);
        }
    }
}
