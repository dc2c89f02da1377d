#region Using directives

using System.ServiceModel;

#endregion

namespace Sage.ELNETIA.HostingFramework.Proxy.Advanced
{
    /// <summary>
    /// What a cataloged service's proxy factory needs: the service's name and how to build its
    /// proxy for an endpoint.
    /// </summary>
    public interface ICatalogedServiceProxyFactoryParams<TProxy>
    {
        string ServiceName { get; }

        TProxy Create(EndpointAddress endpointAddress, InstanceContext instanceContext);
    }

    /// <summary>
    /// Builds proxies through a new TParams for each call.
    /// </summary>
    public abstract class CatalogedServiceProxyFactory<TProxy, TParams> where TParams : ICatalogedServiceProxyFactoryParams<TProxy>, new()
    {
        public static TProxy Create(EndpointAddress endpointAddress, InstanceContext instanceContext)
        {
            return new TParams().Create(endpointAddress, instanceContext);
        }
    }
}
