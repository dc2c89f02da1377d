#region Using directives

using System;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;

#endregion

namespace Sage.ServiceModel
{
    /// <summary>
    /// Base of the service proxies. It makes its raw proxy through the creation function when
    /// first needed, and a call that fails for a communication failure or a time-out is tried
    /// again on a new raw proxy, up to _maxAttempts times in all.
    /// </summary>
    public abstract class RetryClientBase<TChannel> where TChannel : class
    {
        public delegate TChannel CreationFunction();
        public delegate object   RetvalMethodInvoker();
        public delegate void     VoidMethodInvoker();

        private const           int                 _maxAttempts                = 3;
        private readonly        CreationFunction    _rawProxyCreationFunction;
        private                 TChannel            _rawProxy;

        protected RetryClientBase(CreationFunction rawProxyCreationFunction)
        {
            _rawProxyCreationFunction = rawProxyCreationFunction;
        }

        protected TChannel RawProxy
        {
            get { return _rawProxy ?? (_rawProxy = _rawProxyCreationFunction()); }
        }

        protected object RetvalCallRawProxy(RetvalMethodInvoker invoker)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return invoker();
                }
                catch (Exception ex) when (attempt < _maxAttempts && IsCommunicationFailure(ex))
                {
                    Sage.Diagnostics.VerboseTrace.WriteLine(this, "attempt {0} failed, retrying on a new raw proxy: {1}", attempt, ex.Message);
                    Abort();
                }
            }
        }

        protected void VoidCallRawProxy(VoidMethodInvoker invoker)
        {
            RetvalCallRawProxy(() => { invoker(); return null; });
        }

        public void Close()
        {
            (_rawProxy as ICommunicationObject)?.Close();
        }

        /// <summary>
        /// Aborts the raw proxy and drops it, so the next call makes a new one. Under Mono, aborting
        /// a raw proxy whose channel never opened tries to open it, and that failure is dropped.
        /// </summary>
        public void Abort()
        {
            ICommunicationObject rawProxy = _rawProxy as ICommunicationObject;
            _rawProxy = null;
            try
            {
                rawProxy?.Abort();
            }
            catch (Exception ex) when (IsCommunicationFailure(ex))
            {
            }
        }

        /// <summary>
        /// A FaultException is the service's own answer and is not retried. Under Mono a failed
        /// connection shows as a SocketException or IOException rather than a CommunicationException.
        /// </summary>
        private static bool IsCommunicationFailure(Exception ex)
        {
            return (ex is CommunicationException && !(ex is FaultException)) || ex is TimeoutException || ex is SocketException || ex is IOException;
        }
    }
}
