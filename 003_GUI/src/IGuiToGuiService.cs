/*
 * Defines a WCF service contract whose three operations clients call: connect with a portal
 * configuration, show properties, and set VPN disablement.
 */
using System.ServiceModel;

namespace GUI
{
    [ServiceContract(Namespace = "https://www.vendor.example", Name = "GuiToGui")]
    public interface IGuiToGuiService
    {
        /// <summary>
        /// WCF must be able to serialize PortalConfig to pass it to this operation.
        /// </summary>
        [OperationContract]
        bool Connect(PortalConfig portalConfig);

        [OperationContract]
        void ShowProperties();

        [OperationContract]
        void DisableVpn(bool disabled);
    }
}
