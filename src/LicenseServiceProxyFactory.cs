/*
 * Builds license service proxies that talk over an encrypted, signed TCP channel with Windows
 * credentials, and offers a shortcut that creates one from a bare URI.
 */
#region Using directives

using System;
using System.ServiceModel;
using System.Net.Security;

using Sage.ELNETIA.HostingFramework.Proxy.Advanced;
using Sage.ELNETIA.Licensing.Interfaces;

#endregion

namespace Sage.ELNETIA.Licensing.Proxy
{
    /// <summary>
    /// Supplies the service name and the proxy construction to the cataloged factory base class.
    /// </summary>
    public sealed class LicenseServiceProxyFactoryParams : ICatalogedServiceProxyFactoryParams<LicenseServiceProxy>
    {
        public string ServiceName
        {
            get {return "LicenseService";}
        }

        public LicenseServiceProxy Create(EndpointAddress endpointAddress, InstanceContext instanceContext)
        {
            // Transport security with reliable sessions enabled by the second argument. Messages
            // of any size up to int.MaxValue bytes are accepted.
            var netTcpBinding = new NetTcpBinding(SecurityMode.Transport, true);
            netTcpBinding.Security.Transport.ProtectionLevel        = ProtectionLevel.EncryptAndSign;
            netTcpBinding.Security.Transport.ClientCredentialType   = TcpClientCredentialType.Windows;
            netTcpBinding.MaxReceivedMessageSize                    = int.MaxValue;

            // The binding and address are captured, so the base proxy can build a new raw proxy
            // whenever it calls this function.
            LicenseServiceProxy.CreationFunction creationFunction = () => { return new Sage.ELNETIA.Licensing.Proxy.Internal.RawLicenseServiceProxy(netTcpBinding, endpointAddress); };

            return new LicenseServiceProxy(creationFunction);
        }


    }

    public sealed class LicenseServiceProxyFactory : CatalogedServiceProxyFactory<LicenseServiceProxy, LicenseServiceProxyFactoryParams>
    {
        public static LicenseServiceProxy Create(Uri  licenseServiceUri)
        {
            // Wraps the URI in an endpoint address and passes a null instance context.
            return Create(new EndpointAddress(licenseServiceUri), null);
        }
    }
}
