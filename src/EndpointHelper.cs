using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyretix.As.Oib.Common.Proxy.Logging;

namespace Cyretix.As.Oib.Common.Utilities
{
    /// <summary>
    ///     Base of <see cref="EndpointCache" />: builds channel factories for an address string and closes
    ///     communication objects.
    /// </summary>
    public class EndpointHelper
    {
        #region Protected Methods

        /// <summary>
        ///     Returns a new <see cref="ChannelFactory{T}" /> for the address, its binding chosen by the address's
        ///     scheme: net.tcp gets a <see cref="NetTcpBinding" /> without security, reliable as asked; https a
        ///     <see cref="BasicHttpBinding" /> with transport security; any other address a plain
        ///     <see cref="BasicHttpBinding" />. The four timeouts are set on the binding. The only caller passes
        ///     an empty name.
        /// </summary>
        protected static ChannelFactory<T> GetChannelFactoryInternal<T>(string name, string epa, bool reliable,
            TimeSpan closeTimeout, TimeSpan openTimeout, TimeSpan receiveTimeout, TimeSpan sendTimeout)
        {
            EndpointAddress address = new EndpointAddress(epa);
            Binding binding;
            if (address.Uri.Scheme == Uri.UriSchemeNetTcp)
            {
                binding = new NetTcpBinding(SecurityMode.None, reliable);
            }
            else if (address.Uri.Scheme == Uri.UriSchemeHttps)
            {
                binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            }
            else
            {
                binding = new BasicHttpBinding();
            }
            binding.CloseTimeout = closeTimeout;
            binding.OpenTimeout = openTimeout;
            binding.ReceiveTimeout = receiveTimeout;
            binding.SendTimeout = sendTimeout;
            return new ChannelFactory<T>(binding, address);
        }

        /// <summary>
        ///     Aborts a Faulted object and closes any other, with closeTimeout, or with its own default when
        ///     closeTimeout is <see cref="TimeSpan.MinValue" />. A close that throws is followed by Abort. Healthy
        ///     objects are closed, not aborted: under Mono, aborting a client channel disposes its factory's inner
        ///     factory, and every later channel from that factory fails.
        /// </summary>
        protected static void CloseCommunicationObject(ICommunicationObject communicationObject, TimeSpan closeTimeout)
        {
            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
                return;
            }
            try
            {
                if (closeTimeout == TimeSpan.MinValue)
                {
                    communicationObject.Close();
                }
                else
                {
                    communicationObject.Close(closeTimeout);
                }
            }
            catch (Exception exception)
            {
                Logger.DoLog("EndpointHelper.CloseCommunicationObject(): close failed, aborting " + communicationObject,
                    Logger.LogLevel.Warn, exception);
                communicationObject.Abort();
            }
        }

        protected static void CloseCommunicationObject(ICommunicationObject communicationObject)
        {
            CloseCommunicationObject(communicationObject, TimeSpan.MinValue);
        }

        #endregion
    }
}
