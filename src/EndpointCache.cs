using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Cyretix.As.Oib.Common.Proxy.Logging;

namespace Cyretix.As.Oib.Common.Utilities
{
    /// <summary>
    ///     Helper class to assist with the creation of WCF <see cref="ChannelFactory" />, <see cref="IChannelFactory" />,
    ///     <see cref="ClientBase{T}" />, <see cref="IClientChannel" /> objects.  This class supports the https there is no
    ///     support
    ///     for securing http proxy connections at the moment...yet!
    /// </summary>
    public class EndpointCache : EndpointHelper
    {
        #region Public Methods

        #region GetChannel

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points.
        ///     If a channel currently exists which is not faulted and the interface type equals
        ///     typeof(T) then this gets returned.  If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(ChannelFactory<T> factory, Logger.LogLevel level = Logger.LogLevel.Warn)
        {
            // A zero timeout here means the binding's open timeout is used.
            return GetChannel("", factory, TimeSpan.Zero, level);
        }

        public static T GetChannel<T>(string clientIdentifier, ChannelFactory<T> factory,
            Logger.LogLevel level = Logger.LogLevel.Warn)
        {
            return GetChannel(clientIdentifier, factory, TimeSpan.Zero, level);
        }


        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(string strEpa, Logger.LogLevel level = Logger.LogLevel.Warn)
        {
            if (string.IsNullOrEmpty(strEpa))
            {
                throw new ArgumentNullException("strEpa", "Can't get a channel because EndpointAddress is null.");
            }

            // The obsolete path uses fixed timeouts of 30 seconds open, 30 seconds close,
            // unlimited receive and 10 minutes send, with reliable on, and the empty client
            // identifier.
            return GetChannel<T>(GetFactory<T>("", strEpa, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30),
                TimeSpan.MaxValue, TimeSpan.FromMinutes(10), true), level);
        }

        public static T GetChannel<T>(string clientIdentifier, string strEpa,
            Logger.LogLevel level = Logger.LogLevel.Warn)
        {
            if (string.IsNullOrEmpty(strEpa))
            {
                throw new ArgumentNullException("strEpa", "Can't get a channel because EndpointAddress is null.");
            }

            return GetChannel<T>(clientIdentifier, GetFactory<T>(clientIdentifier, strEpa, TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30), TimeSpan.MaxValue, TimeSpan.FromMinutes(10), true), level);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(string strEpa, TimeSpan openTimeout, TimeSpan closeTimeout, TimeSpan receiveTimeout,
            TimeSpan sendTimeout, bool reliable)
        {
            if (string.IsNullOrEmpty(strEpa))
            {
                throw new ArgumentNullException("strEpa", "Can't get a channel because EndpointAddress is null.");
            }

            return GetChannel<T>(GetFactory<T>("", strEpa, openTimeout, closeTimeout, receiveTimeout, sendTimeout,
                reliable));
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        ///     Unless the forceCreateNewChannel parameter is set to true.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(string strEpa, TimeSpan openTimeout, TimeSpan closeTimeout, TimeSpan receiveTimeout,
            TimeSpan sendTimeout, bool reliable, bool forceCreateNewChannel)
        {
            return GetChannel<T>("", strEpa, openTimeout, closeTimeout, receiveTimeout, sendTimeout, reliable,
                forceCreateNewChannel);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        ///     Unless the forceCreateNewChannel parameter is set to true.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        public static T GetChannel<T>(string clientIdentifier, string strEpa, TimeSpan openTimeout, TimeSpan closeTimeout,
            TimeSpan receiveTimeout, TimeSpan sendTimeout, bool reliable, bool forceCreateNewChannel = false)
        {
            // An empty string is rejected as well as null, even though the exception type is
            // ArgumentNullException.
            if (string.IsNullOrEmpty(strEpa))
            {
                throw new ArgumentNullException("strEpa", "Can't get a channel because EndpointAddress is null.");
            }

            return GetChannel<T>(clientIdentifier, GetFactory<T>(clientIdentifier, strEpa, openTimeout, closeTimeout,
                receiveTimeout, sendTimeout, reliable), openTimeout, forceCreateNewChannel);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        public static T GetChannel<T>(string strName, EndpointAddress epa, Logger.LogLevel level = Logger.LogLevel.Warn)
        {
            if (epa == null)
            {
                throw new ArgumentNullException("epa", "Can't get a channel because EndpointAddress is null.");
            }

            // Goes through the overload whose open timeout is zero, so the binding's open timeout
            // is used.
            return GetChannel<T>("", GetFactory<T>("", strName, epa), level);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        ///     Unless forceCreateNewChannel is set to true.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        public static T GetChannel<T>(string strName, EndpointAddress epa, TimeSpan openTimeout,
            Logger.LogLevel level, bool forceCreateNewChannel)
        {
            if (epa == null)
            {
                throw new ArgumentNullException("epa", "Can't get a channel because EndpointAddress is null.");
            }

            return GetChannel<T>("", GetFactory<T>("", strName, epa), openTimeout, forceCreateNewChannel, level);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(string strName, EndpointAddress epa, TimeSpan openTimeout)
        {
            if (epa == null)
            {
                throw new ArgumentNullException("epa", "Can't get a channel because EndpointAddress is null.");
            }

            return GetChannel<T>("", GetFactory<T>("", strName, epa), openTimeout);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the address param is null</exception>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(string strName, EndpointAddress epa, TimeSpan openTimeout,
            Logger.LogLevel level)
        {
            if (epa == null)
            {
                throw new ArgumentNullException("epa", "Can't get a channel because EndpointAddress is null.");
            }

            return GetChannel<T>(GetFactory<T>("", strName, epa), openTimeout, level);
        }


        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        /// </summary>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(ChannelFactory<T> factory, TimeSpan openTimeout,
            Logger.LogLevel level)
        {
            return GetChannel("", factory, openTimeout, false, level);
        }

        public static T GetChannel<T>(string clientIdentifier, ChannelFactory<T> factory, TimeSpan openTimeout,
            bool forceCreateNewChannel)
        {
            return GetChannel(clientIdentifier, factory, openTimeout, forceCreateNewChannel, Logger.LogLevel.Warn);
        }

        /// <summary>
        ///     Gets a <see cref="IClientChannel" /> object which can be used to communicate with the end points identified by the
        ///     address param.
        ///     If a channel currently exists which is not faulted and the interface type equals typeof(T) then this gets returned.
        ///     If such a channel does not exist then one is created, cached, and returned.
        ///     Unless forceCreateNewChannel is set to true.
        /// </summary>
        [Obsolete("Use the one with the ClientIdentifier parameter included.")]
        public static T GetChannel<T>(ChannelFactory<T> factory, TimeSpan openTimeout,
            bool forceCreateNewChannel, Logger.LogLevel level)
        {
            return GetChannel("", factory, openTimeout, forceCreateNewChannel, level);
        }

        /// <summary>
        /// This is the core lookup. Channels are cached per clientIdentifier and then per (address,
        /// contract type). The dictionary is only touched under LockObject, but the channel is
        /// opened outside the lock so that a slow open does not block other callers. When a usable
        /// entry already exists, the caller waits for it to be opened rather than opening it
        /// itself.
        /// </summary>
        public static T GetChannel<T>(string clientIdentifier, ChannelFactory<T> factory, TimeSpan openTimeout,
            bool forceCreateNewChannel, Logger.LogLevel level)
        {
            try
            {
                IClientChannel onChannel;
                Type key = typeof (T);
                ManualResetEvent channelOpenedEvent;
                bool wait = false;
                // Since we don't pass the openTimeout from one place to the next (e.g. from the rest interface into message queue client), we just use the factory.Endpoint.Binding.OpenTimeout
                if (openTimeout == TimeSpan.Zero)
                {
                    openTimeout = factory.Endpoint.Binding.OpenTimeout;
                }
                EndpointIdentifier endPointIdp = new EndpointIdentifier(factory.Endpoint.Address, key);
                lock (LockObject)
                {
                    // The inner dictionary for an unseen client is created on first use. An empty
                    // string is a key like any other, and the obsolete overloads use it.
                    if (!DictChannels.ContainsKey(clientIdentifier))
                    {
                        DictChannels.Add(clientIdentifier, new Dictionary<EndpointIdentifier, CachedObjects>());
                    }
                    if (DictChannels[clientIdentifier].ContainsKey(endPointIdp) &&
                        DictChannels[clientIdentifier][endPointIdp].Channel != null)
                    {
                        onChannel = DictChannels[clientIdentifier][endPointIdp].Channel;
                        CommunicationState channelState = onChannel.State;
                        // A faulted, closed or closing channel cannot be reused. It is aborted and
                        // replaced, and forceCreateNewChannel replaces even a healthy one. The
                        // removal must happen before CreateAndAddChannel so that a fresh entry is
                        // added. Note that the new entry then holds the factory passed in.
                        if ((channelState == CommunicationState.Faulted)
                            || (channelState == CommunicationState.Closed)
                            || (channelState == CommunicationState.Closing)
                            || forceCreateNewChannel)
                        {
                            // Remove Event Handlers
                            RemoveClientChannelEventHandlersAndAbort(onChannel, TimeSpan.Zero);
                            // After this Remove, any other thread still holding the old entry's
                            // event can no longer find it through the dictionary.
                            DictChannels[clientIdentifier].Remove(endPointIdp);

                            onChannel = CreateAndAddChannel(clientIdentifier, factory, "", endPointIdp, out channelOpenedEvent);

                            if (!forceCreateNewChannel)
                            {
                                Logger.DoLog(string.Format(
                                    "EndpointCache.GetChannel(): Recreating channel since it was {0} for {1}",
                                    channelState, typeof(T).Name));
                            }
                        }
                        else
                        {
                            // This is a usable cached channel that another thread may still be
                            // opening. The caller waits on its event instead of opening it a
                            // second time.
                            channelOpenedEvent =
                                DictChannels[clientIdentifier][endPointIdp].Event; // may be null or created event
                            wait = true;
                        }
                    }
                    else
                    {
                        onChannel = CreateAndAddChannel(clientIdentifier, factory, "", endPointIdp, out channelOpenedEvent);
                        Logger.DoLog("EndpointCache.GetChannel(): Creating new channel for " + typeof(T).Name);
                    }
                }
                if (wait)
                {
                    // The event captured under the lock is waited on, so another thread that
                    // replaces or removes the entry in between does not matter here, except that
                    // RemoveEndpoints closes the event and the wait then throws. The wait is
                    // fixed at 30 seconds and does not use openTimeout. A timeout is logged and
                    // thrown, since the cached channel is still not open.
                    if (
                        !channelOpenedEvent.WaitOne(30000))
                    {
                        Logger.DoLog(Logger.LogLevel.Warn,
                            "GetChannel({0}, {1}, {2}, {3}, {4}) wait timed out without getting an open channel",
                            clientIdentifier, factory, openTimeout, forceCreateNewChannel, level);
                        throw new TimeoutException("GetChannel(): the wait for the cached channel to open timed out");
                    }
                }
                else
                {
                    // The channel is opened outside the lock. The event handed back by
                    // CreateAndAddChannel is set when the open finishes.
                    OpenChannel(onChannel, openTimeout, channelOpenedEvent);
                }
                return (T)onChannel;
            }
            catch (Exception exception)
            {
                // The factory or its endpoint may be what failed, so the address is only logged
                // when it can be read without another exception.
                if (factory != null && factory.Endpoint != null && factory.Endpoint.Address != null)
                {
                    Logger.DoLog(level, "EndpointCache:GetChannel({0}): Got exception! : {1}", factory.Endpoint.Address,
                        exception);
                }
                else
                {
                    Logger.DoLog("EndpointCache:GetChannel(): Got exception!", level, exception);
                }
                throw;
            }
        }

        /// <summary>
        /// This always discards any cached channel for the key and opens a new one, unlike
        /// GetChannel, which reuses healthy channels. The open timeout always comes from the
        /// factory's binding.
        /// </summary>
        private static T CreateChannel<T>(string clientIdentifier, ChannelFactory<T> factory, Logger.LogLevel level)
        {
            try
            {
                IClientChannel onChannel;
                Type key = typeof (T);
                ManualResetEvent channelOpenedEvent;
                EndpointIdentifier endPointIdp = new EndpointIdentifier(factory.Endpoint.Address, key);
                lock (LockObject)
                {
                    if (!DictChannels.ContainsKey(clientIdentifier))
                    {
                        DictChannels.Add(clientIdentifier, new Dictionary<EndpointIdentifier, CachedObjects>());
                    }
                    if (DictChannels[clientIdentifier].ContainsKey(endPointIdp) &&
                        DictChannels[clientIdentifier][endPointIdp].Channel != null)
                    {
                        onChannel = DictChannels[clientIdentifier][endPointIdp].Channel;
                        // Remove Event Handlers
                        RemoveClientChannelEventHandlersAndAbort(onChannel, TimeSpan.Zero);
                        DictChannels[clientIdentifier].Remove(endPointIdp);
                        onChannel = CreateAndAddChannel(clientIdentifier, factory, "", endPointIdp, out channelOpenedEvent);
                    }
                    else
                    {
                        onChannel = CreateAndAddChannel(clientIdentifier, factory, "", endPointIdp, out channelOpenedEvent);
                        Logger.DoLog("EndpointCache.CreateChannel(): Creating new channel for " + typeof(T).Name);
                    }
                }
                // Opening happens outside the lock here as well, and the event is set on
                // completion so waiters in GetChannel are released.
                OpenChannel(onChannel, factory.Endpoint.Binding.OpenTimeout, channelOpenedEvent);
                return (T)onChannel;
            }
            catch (Exception exception)
            {
                if (factory != null && factory.Endpoint != null && factory.Endpoint.Address != null)
                {
                    Logger.DoLog(level, "EndpointCache:CreateChannel({0}): Got exception! : {1}",
                        factory.Endpoint.Address, exception);
                }
                else
                {
                    Logger.DoLog("EndpointCache:CreateChannel(): Got exception!", level, exception);
                }
                throw;
            }
        }
        #endregion

        public static T GetChannel<T>(string clientIdentifier, ChannelFactory<T> factory,
            TimeSpan openTimeout, Logger.LogLevel level = Logger.LogLevel.Warn)
        {
            return GetChannel(clientIdentifier, factory, openTimeout, false, level);
        }

        public static void ReleaseAllChannels(string clientIdentifier)
        {
            ReleaseAllChannels(clientIdentifier, TimeSpan.Zero);
        }

        /// <summary>
        /// Releases all channels and channel factories that are open with the closeTimeout specified.
        /// </summary>
        /// <param name="clientIdentifier"></param>
        /// <param name="closeTimeout"></param>
        public static void ReleaseAllChannels(string clientIdentifier, TimeSpan closeTimeout)
        {
            try
            {
                Logger.DoLog(Logger.LogLevel.Info, "EndpointCache:ReleaseAllChannels({0}, {1})", clientIdentifier,
                    closeTimeout);
                lock (LockObject)
                {
                    if (DictChannels.ContainsKey(clientIdentifier))
                    {
                        foreach (
                            KeyValuePair<EndpointIdentifier, CachedObjects> pair in DictChannels[clientIdentifier])
                        {
                            // Remove Event Handlers and close.
                            RemoveClientChannelEventHandlersAndAbort(pair.Value.Channel, closeTimeout);
                            RemoveChannelFactoryEventHandlersAndAbort(pair.Value.ChannelFactory);
                        }
                        DictChannels.Remove(clientIdentifier);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.DoLog("EndpointCache:ReleaseAllChannels(): Got exception!", Logger.LogLevel.Error, exception);
                throw;
            }
        }

        public static void ReleaseAllChannels()
        {
            ReleaseAllChannels(TimeSpan.Zero);
        }

        /// <summary>
        /// This releases every client's channels and factories and then empties the whole cache.
        /// Any exception in the loop is rethrown before Clear, so the cache keeps its entries.
        /// </summary>
        public static void ReleaseAllChannels(TimeSpan closeTimeout)
        {
            try
            {
                Logger.DoLog(Logger.LogLevel.Info, "EndpointCache:ReleaseAllChannels({0})", closeTimeout);
                lock (LockObject)
                {
                    foreach (KeyValuePair<string, Dictionary<EndpointIdentifier, CachedObjects>> kvp in DictChannels)
                        foreach (
                            KeyValuePair<EndpointIdentifier, CachedObjects> pair in kvp.Value)
                        {
                            // Remove Event Handlers and close.
                            RemoveClientChannelEventHandlersAndAbort(pair.Value.Channel, closeTimeout);
                            RemoveChannelFactoryEventHandlersAndAbort(pair.Value.ChannelFactory);
                        }
                    DictChannels.Clear();
                }
            }
            catch (Exception exception)
            {
                Logger.DoLog("EndpointCache:ReleaseAllChannels(): Got exception!", Logger.LogLevel.Error, exception);
                throw;
            }
        }

        /// <summary>
        /// typeof(bool) is the placeholder type, and with useType false it is never compared.
        /// </summary>
        public static void RemoveEndpoints(EndpointAddress address)
        {
            RemoveEndpoints("", address, typeof(bool), false);
        }

        public static void RemoveEndpoints(EndpointAddress address, Type type, bool useType)
        {
            RemoveEndpoints("", address, type, useType);
        }

        public static void RemoveEndpoints(string clientIdenitifier, EndpointAddress address, Type type, bool useType)
        {
            RemoveEndpointChannelsAndFactories(clientIdenitifier, address, type, useType);
        }

        #endregion


        public static R DoReliableCall<R, T>(string endpoint, RMDel<R> method, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            return DoReliableCall<R, T>("", endpoint, method, openTimeout, sendTimeout);
        }

        public static R DoReliableCall<R, T>(string endpoint, RMDel<R> method)
        {
            return DoReliableCall<R, T>("", endpoint, method, null, null);
        }

        /// <summary>
        /// Runs the delegate on the caller's own channel first. On a socket error or a non-fault
        /// CommunicationException it retries exactly once, building a forced new channel and
        /// invoking the delegate's MethodInfo on it through reflection. FaultException and every
        /// other error are rethrown without a retry.
        /// </summary>
        public static void DoReliableCallVoid<T>(string clientIdentifier, string endpoint, RMDelVoid method,
            TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method();
                    }
                    else
                    {
                        // The defaults of 10 seconds to open and 1 minute to send apply only to
                        // the retry. The first call uses whatever channel the delegate is bound
                        // to.
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        // The arguments are open timeout, a 10 second close, an unlimited receive,
                        // the send timeout, reliable off, and forcing a new channel.
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        // Invoke targets the new channel rather than the delegate's original
                        // target. The method must therefore be an interface method of T, and it is
                        // wrapped in TargetInvocationException when it throws.
                        method.Method.Invoke(client, null);
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    // Reflection wraps the real failure, so the inner exception is unwrapped
                    // before it is classified and rethrown.
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    // FaultException derives from CommunicationException, so it has to be excluded
                    // explicitly to reach the rethrow. The retries == 0 check makes a second
                    // failure always propagate.
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        public static R DoReliableCall<R, T>(string clientIdentifier, string endpoint, RMDel<R> method, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method();
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, null);
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCallGetter<R, T>(string clientIdentifier, string endpoint, Func<R> property, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = property();
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)property.Method.Invoke(client, null);
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCall<R, T, P>(string endpoint, RMDel<R, P> method, P p1, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            return DoReliableCall<R, T, P>("", endpoint, method, p1, openTimeout, sendTimeout);
        }

        public static R DoReliableCall<R, T, P>(string endpoint, RMDel<R, P> method, P p1)
        {
            return DoReliableCall<R, T, P>("", endpoint, method, p1, null, null);
        }
        public static R DoReliableCall<R, T, P>(string clientIdentifier, string endpoint, RMDel<R, P> method, P p1, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// The retry goes through CreateChannel on the given factory, which always replaces the
        /// cached channel and uses the factory's binding timeouts. No timeout defaults are applied
        /// here.
        /// </summary>
        public static R DoReliableCall<R, T>(string clientIdentifier, string endpoint, RMDel<R> method,
           ChannelFactory<T> factory)
        {
            int retries = 0;
            R retVal;

            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method();
                    }
                    else
                    {
                        T client = CreateChannel(clientIdentifier, factory, Logger.LogLevel.Warn);
                        retVal = (R)method.Method.Invoke(client, null);
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCall<R, T, P>(string clientIdentifier, string endpoint, RMDel<R, P> method, P p1,
            ChannelFactory<T> factory)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;

            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1);
                    }
                    else
                    {
                        T client = CreateChannel(clientIdentifier, factory, Logger.LogLevel.Warn);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCall<R, T, P1, P2>(string clientIdentifier, string endpoint, RMDel<R, P1, P2> method, P1 p1, P2 p2, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1, p2 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }


        public static R DoReliableCall<R, T, P1, P2, P3>(string clientIdentifier, string endpoint, RMDel<R, P1, P2, P3> method, P1 p1, P2 p2, P3 p3, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2, p3);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1, p2, p3 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCall<R, T, P1, P2, P3, P4>(string clientIdentifier, string endpoint, RMDel<R, P1, P2, P3, P4> method,
            P1 p1, P2 p2, P3 p3, P4 p4, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2, p3, p4);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1, p2, p3, p4 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }



        public static R DoReliableCall<R, T, P1, P2, P3, P4, P5>(string clientIdentifier, string endpoint, RMDel<R, P1, P2, P3, P4, P5> method,
            P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2, p3, p4, p5);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1, p2, p3, p4, p5 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCall<R, T, P1, P2, P3, P4, P5, P6, P7>(string clientIdentifier, string endpoint, RMDel<R, P1, P2, P3, P4, P5, P6, P7> method,
            P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6, P7 p7, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2, p3, p4, p5, p6, p7);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        retVal = (R)method.Method.Invoke(client, new object[] { p1, p2, p3, p4, p5, p6, p7 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }




        public static void DoReliableCallVoidOut<T, P1, P2, P3>(string clientIdentifier, string endpoint, RMDelVoidOut<P1, P2, P3> method, P1 p1,
            out P2 p2, out P3 p3, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            // The out parameters must be assigned before any exit path, so they start at their
            // default values.
            p2 = default(P2);
            p3 = default(P3);
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1, out p2, out p3);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        // Reflection writes out arguments back into the array, so p2 and p3 are
                        // read from slots 1 and 2 after the call.
                        object[] arr = { p1, p2, p3 };
                        method.Method.Invoke(client, arr);
                        p2 = (P2)arr[1];
                        p3 = (P3)arr[2];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        public static R DoReliableCallOut<R, T, P1, P2, P3, P4, P5, P6, P7, P8, P9, P10, P11>(string clientIdentifier, string endpoint, RMDelOut<R, P1, P2, P3, P4, P5, P6, P7, P8, P9, P10, P11> method,
            P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6, P7 p7, P8 p8, P9 p9, out P10 p10, out P11 p11, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            p10 = default(P10);
            p11 = default(P11);
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2, p3, p4, p5, p6, p7, p8, p9, out p10, out p11);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        // The out values come back in array slots 9 and 10, which map to p10 and
                        // p11.
                        object[] arr = { p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11 };
                        retVal = (R)method.Method.Invoke(client, arr);
                        p10 = (P10)arr[9];
                        p11 = (P11)arr[10];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCallRef<R, T, P1, P2>(string clientIdentifier, string endpoint, RMDelRef<R, P1, P2> method, P1 p1,
            ref P2 p2, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, ref p2);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        // The ref value is read back from slot 1 after the reflected call.
                        object[] arr = { p1, p2 };
                        retVal = (R)method.Method.Invoke(client, arr);
                        p2 = (P2)arr[1];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }

        public static R DoReliableCallRef<R, T, P1, P2, P3>(string clientIdentifier, string endpoint, RMDelRef<R, P1, P2, P3> method, P1 p1, P2 p2,
            ref P3 p3, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            R retVal;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        retVal = method(p1, p2, ref p3);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        object[] arr = { p1, p2, p3 };
                        retVal = (R)method.Method.Invoke(client, arr);
                        p3 = (P3)arr[2];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCall(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
            return retVal;
        }




        public static void DoReliableCallVoid<T, P>(string clientIdentifier, string endpoint, RMDelVoid<P> method, P p1, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        method.Method.Invoke(client, new object[] { p1 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCallVoid(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        public static void DoReliableCallVoid<T, P1, P2>(string clientIdentifier, string endpoint, RMDelVoid<P1, P2> method, P1 p1, P2 p2, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1, p2);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        method.Method.Invoke(client, new object[] { p1, p2 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCallVoid(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        public static void DoReliableCallVoidRef<T, P1, P2>(string clientIdentifier, string endpoint, RMDelVoidRef<P1, P2> method, P1 p1, ref P2 p2, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1, ref p2);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        // The ref argument updated by the call is copied back from slot 1.
                        object[] arr = { p1, p2 };
                        method.Method.Invoke(client, arr);
                        p2 = (P2)arr[1];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCallVoid(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        public static void DoReliableCallVoidRef<T, P1, P2, P3>(string clientIdentifier, string endpoint, RMDelVoidRef<P1, P2, P3> method, P1 p1, P2 p2,
            ref P3 p3, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1, p2, ref p3);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        object[] arr = { p1, p2, p3 };
                        method.Method.Invoke(client, arr);
                        p3 = (P3)arr[2];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCallVoid(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        public static void DoReliableCallVoidRef<T, P1, P2, P3, P4>(string clientIdentifier, string endpoint, RMDelVoidRef<P1, P2, P3, P4> method, P1 p1, P2 p2,
            P3 p3, ref P4 p4, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1, p2, p3, ref p4);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        object[] arr = { p1, p2, p3, p4 };
                        method.Method.Invoke(client, arr);
                        p4 = (P4)arr[3];
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCallVoid(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }


        public static void DoReliableCallVoid<T, P1, P2, P3>(string clientIdentifier, string endpoint, RMDelVoid<P1, P2, P3> method, P1 p1, P2 p2, P3 p3, TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null)
        {
            CheckMethodType(method.Method, typeof(T));
            int retries = 0;
            while (true)
            {
                try
                {
                    if (retries == 0)
                    {
                        method(p1, p2, p3);
                    }
                    else
                    {
                        if (!openTimeout.HasValue) openTimeout = TimeSpan.FromSeconds(10);
                        if (!sendTimeout.HasValue) sendTimeout = TimeSpan.FromMinutes(1);
                        T client = GetChannel<T>(clientIdentifier, endpoint, openTimeout.Value, TimeSpan.FromSeconds(10), TimeSpan.MaxValue, sendTimeout.Value, false, true);
                        method.Method.Invoke(client, new object[] { p1, p2, p3 });
                    }
                    break;
                }
                catch (Exception exception)
                {
                    Exception exToCheck = exception;
                    if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
                    {
                        // - includes socket exceptions
                        exToCheck = exception.InnerException;
                    }
                    if ((exToCheck is System.Net.Sockets.SocketException ||
                         (exToCheck is CommunicationException && !(exToCheck is FaultException))) && retries == 0)
                    {
                        // FaultException don't require a retry - we simply want to rethrow the fault exception instead of CommunicationException by not trying and throwing in the else block
                        Logger.DoLog("DoReliableCallVoid(), Retry# {1} got exception: {0}", exception, retries);
                        retries++;
                    }
                    else
                    {
                        //Retrhow
                        throw exToCheck;
                    }
                }
            }
        }

        /// <summary>
        /// The retry invokes the delegate's method on a new channel of interfaceType, so the method
        /// must be declared by that interface or by an interface it derives from.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown if the method is not one of interfaceType</exception>
        private static void CheckMethodType(System.Reflection.MethodInfo mi, Type interfaceType)
        {
            Type declaringType = mi.DeclaringType;
            if (declaringType != interfaceType &&
                !(declaringType != null && declaringType.IsInterface && declaringType.IsAssignableFrom(interfaceType)))
            {
                throw new ArgumentException(string.Format(
                    "The method {0} of {1} is not a method of {2}, so it can't be retried on a new channel.",
                    mi.Name, declaringType, interfaceType), "method");
            }
        }

        #region Private Methods
        /// <summary>
        /// Creates a channel from the factory and stores it under the given key, so callers must
        /// already hold LockObject. The returned event starts unset and is only signalled by
        /// OpenChannel, so every caller must pass it on to OpenChannel or waiters on that entry
        /// block until their timeout.
        /// </summary>
        private static IClientChannel CreateAndAddChannel<T>(string clientIdentifier, ChannelFactory<T> factory, string name,
            EndpointIdentifier key, out ManualResetEvent mEvent)
        {
            IClientChannel clientChannel = (IClientChannel) factory.CreateChannel(factory.Endpoint.Address);
            AddChannelToCache(clientIdentifier, factory, clientChannel, name, key, out mEvent);
            return clientChannel;
        }

        /// <summary>
        /// Attaches logging handlers and creates a fresh unset event for the channel. On an
        /// existing key only the channel and event are replaced; the stored factory and name are
        /// kept.
        /// </summary>
        private static void AddChannelToCache<T>(string clientIdentifier, ChannelFactory<T> factory, IClientChannel clientChannel,
            string name, EndpointIdentifier key, out ManualResetEvent mEvent)
        {
            // Attach event handlers to the new client channel.
            AddClientChannelEventHandlers(clientChannel);
            mEvent = new ManualResetEvent(false);

            if (!DictChannels.ContainsKey(clientIdentifier))
            {
                DictChannels.Add(clientIdentifier, new Dictionary<EndpointIdentifier, CachedObjects>());
            }
            // Update cache
            if (!DictChannels[clientIdentifier].ContainsKey(key))
            {
                DictChannels[clientIdentifier].Add(key, new CachedObjects(factory, clientChannel, mEvent, name));
            }
            else
            {
                DictChannels[clientIdentifier][key].Channel = clientChannel;
                DictChannels[clientIdentifier][key].Event = mEvent;
            }
        }

        /// <summary>
        /// Stores a factory with no channel and no event yet. GetChannel's check that Channel is
        /// not null is what keeps this entry from being treated as a cached channel.
        /// </summary>
        private static void AddChannelFactory<T>(string clientIdentifier, ChannelFactory<T> factory, string name,
            EndpointIdentifier key)
        {
            if (!DictChannels.ContainsKey(clientIdentifier))
            {
                DictChannels.Add(clientIdentifier, new Dictionary<EndpointIdentifier, CachedObjects>());
            }
            // Update cache
            if (!DictChannels[clientIdentifier].ContainsKey(key))
            {
                DictChannels[clientIdentifier].Add(key, new CachedObjects(factory, null, null, name));
            }
            else
            {
                DictChannels[clientIdentifier][key].ChannelFactory = factory;
                DictChannels[clientIdentifier][key].Name = name;
            }
        }

        /// <summary>
        /// Opens the channel, retrying once on TimeoutException with double the timeout. For
        /// example a 30 second timeout becomes 60 seconds on the second try. A zero timeout means
        /// Open() is called without a timeout, and doubling zero stays zero.
        /// </summary>
        private static void OpenChannel(IClientChannel clientChannel, TimeSpan openTimeout,
            ManualResetEvent channelOpenedEvent)
        {
            int iRetryCount = 0;
            try 
            {
                while (iRetryCount <= 1)
                {
                    try
                    {
                        if (openTimeout == TimeSpan.Zero)
                        {
                            clientChannel.Open();
                        }
                        else
                        {
                            clientChannel.Open(openTimeout);
                        }
                        if (iRetryCount == 1) Logger.DoLog("OpenChannel succeeded now after retry");
                        break;
                    }
                    catch (TimeoutException e) 
                    {
                        if (iRetryCount == 0) Logger.DoLog("OpenChannel got TimeoutException, trying once more : " + e);
                        try
                        {
                            // Doubling TimeSpan.MaxValue overflows, so the failure is swallowed
                            // and the retry keeps the old timeout.
                            openTimeout = openTimeout.Add(openTimeout);  // Double open timeout as we retry.
                        }
                        catch (Exception)
                        {}
                        iRetryCount++;
                        // A faulted channel cannot be opened again, so a timeout that left it
                        // faulted is rethrown without a second try.
                        if( (iRetryCount > 1) || (clientChannel.State == CommunicationState.Faulted))
                            throw;
                    }
                } 
            }
            finally 
            {
                // The event is set in finally so that threads waiting on this cache entry are
                // released whether the open succeeded or threw. Those threads then get the channel
                // in whatever state it ended up in.
                channelOpenedEvent.Set();
            }
        }

        /// <summary>
        /// Returns the cached factory for (address, T) when it was created with the same
        /// configuration name and is still Created, Opening or Opened. Otherwise a new factory is
        /// built from the named endpoint configuration and cached.
        /// </summary>
        private static ChannelFactory<T> GetFactory<T>(string clientIdentitifer, string strName, EndpointAddress epa)
        {
            try
            {
                lock (LockObject)
                {
                    if (epa == null)
                    {
                        throw new ArgumentNullException("epa",
                                                        "Can't get a Channel for communicating to client " +
                                                        "because EndpointAddress is invalid");
                    }

                    if (!DictChannels.ContainsKey(clientIdentitifer))
                    {
                        DictChannels.Add(clientIdentitifer, new Dictionary<EndpointIdentifier, CachedObjects>());
                    }
                    // Get any existing Channel Factory
                    EndpointIdentifier endPointIdp = new EndpointIdentifier(epa, typeof(T));

                    if (DictChannels[clientIdentitifer].ContainsKey(endPointIdp))
                    {
                        // If the name differs, the existing entry is neither reused nor removed.
                        // AddChannelFactory then overwrites its factory and name while leaving the
                        // old channel in place.
                        if (DictChannels[clientIdentitifer][endPointIdp].Name == strName)
                        {
                            IChannelFactory onFactory = DictChannels[clientIdentitifer][endPointIdp].ChannelFactory;
                            if (onFactory.State == CommunicationState.Created
                                || onFactory.State == CommunicationState.Opening
                                || onFactory.State == CommunicationState.Opened)
                            {
                                Logger.DoLog("EndpointCache.GetFactory(): returning existing ChannelFactory for <" + strName + "> with epa: " + epa);
                                return (ChannelFactory<T>)onFactory;
                            }
                            else
                            {
                                Logger.DoLog("EndpointCache.GetFactory(): removing because it is in a bad state <" + onFactory.State + " for ChannelFactory for <" + strName + "> with epa: " + epa, Logger.LogLevel.Warn);
                                // Removal rebuilds the key from epa.ToString(), so the address
                                // must convert back into the same key.
                                RemoveDictChannelsEntry<T>(clientIdentitifer, epa.ToString());
                            }
                        }
                    }

                    // ChannelFactory not existent, let's make one & cache it.
                    ChannelFactory<T> factory = new ChannelFactory<T>(strName, epa);
                    AddChannelFactoryEventHandlers(factory);
                    AddChannelFactory(clientIdentitifer, factory, strName, endPointIdp);

                    Logger.DoLog("EndpointCache.GetFactory(): Creating new ChannelFactory for " + strName + " with epa: " + epa);

                    return factory;
                }
            }
            catch (Exception exception)
            {
                Logger.DoLog("EndpointCache:GetFactory(): Got exception!", Logger.LogLevel.Error, exception);
                throw;
            }
        }

        /// <summary>
        /// This is the same as the named overload, but the factory is built with explicit timeouts
        /// and a reliable flag and is stored with an empty name. A cached factory in a usable state
        /// is returned whatever timeouts were requested this time. New timeouts only take effect
        /// after the old factory has faulted or closed.
        /// </summary>
        private static ChannelFactory<T> GetFactory<T>(string clientIdentitifer, string epa, TimeSpan openTimeout,
                                                       TimeSpan closeTimeout, TimeSpan receiveTimeout,
                                                       TimeSpan sendTimeout, bool reliable)
        {
            try
            {
                lock (LockObject)
                {
                    if (epa == null)
                    {
                        throw new ArgumentNullException("epa",
                                                        "Can't get a Channel for communicating to client " +
                                                        "because EndpointAddress is invalid");
                    }

                    if (!DictChannels.ContainsKey(clientIdentitifer))
                    {
                        DictChannels.Add(clientIdentitifer, new Dictionary<EndpointIdentifier, CachedObjects>());
                    }
                    // Get any existing Channel Factory
                    EndpointIdentifier endPointIdp = new EndpointIdentifier(new EndpointAddress(epa), typeof (T));
                    if (DictChannels[clientIdentitifer].ContainsKey(endPointIdp))
                    {
                        if (DictChannels[clientIdentitifer][endPointIdp].ChannelFactory.State ==
                            CommunicationState.Created
                            || DictChannels[clientIdentitifer][endPointIdp].ChannelFactory.State ==
                               CommunicationState.Opening
                            || DictChannels[clientIdentitifer][endPointIdp].ChannelFactory.State ==
                               CommunicationState.Opened)
                        {
                            Logger.DoLog("EndpointCache.GetFactory(): returning existing ChannelFactory with epa: " + epa);
                            return (ChannelFactory<T>)DictChannels[clientIdentitifer][endPointIdp].ChannelFactory;
                        }
                        else
                        {
                            Logger.DoLog("EndpointCache.GetFactory(): removing because it is in a bad state <" + DictChannels[clientIdentitifer][endPointIdp].ChannelFactory.State + " for ChannelFactory with epa: " + epa, Logger.LogLevel.Warn);
                            RemoveDictChannelsEntry<T>(clientIdentitifer, epa);
                        }
                    }
                    // ChannelFactory not existent, let's make one & cache it.
                    ChannelFactory<T> factory = GetChannelFactoryInternal<T>("", epa, reliable, closeTimeout, openTimeout,
                                                                             receiveTimeout, sendTimeout);
                    AddChannelFactoryEventHandlers(factory);
                    AddChannelFactory(clientIdentitifer, factory, "", endPointIdp);
                    Logger.DoLog("EndpointCache.GetFactory(): Creating new ChannelFactory with epa: " + epa);
                    return factory;
                }
            }
            catch (Exception exception)
            {
                Logger.DoLog("EndpointCache:GetFactory(): Got exception!", Logger.LogLevel.Error, exception);
                throw;
            }
        }

        private static void FactoryOnClosed(object sender, EventArgs eventArgs)
        {
            Logger.DoLog("FactoryOnClosed(): {0}", sender);
        }

        private static void FactoryOnFaulted(object sender, EventArgs eventArgs)
        {
            Logger.DoLog("FactoryOnFaulted(): {0}", sender);
        }

        private static void ClientChannelOnClosed(object sender, EventArgs eventArgs)
        {
            Logger.DoLog("ClientChannelOnClosed(): {0}", sender);
        }

        private static void ClientChannelOnFaulted(object sender, EventArgs eventArgs)
        {
            Logger.DoLog("ClientChannelOnFaulted(): {0}", sender);
        }

        private static void ClientChannelOnOpened(object sender, EventArgs eventArgs)
        {
            Logger.DoLog("ClientChannelOnOpened(): {0}", sender);
        }

        /// <summary>
        /// The entry is looked up by indexer, so a missing client or key throws
        /// KeyNotFoundException. The lock is re-entrant and is already held when this is called
        /// from GetFactory.
        /// </summary>
        private static void RemoveDictChannelsEntry<T>(string clientIdentitifer, string epa)
        {
            var endPointIdp = new EndpointIdentifier(new EndpointAddress(epa), typeof(T));
            lock (LockObject)
            {
                RemoveClientChannelEventHandlersAndAbort(DictChannels[clientIdentitifer][endPointIdp].Channel, TimeSpan.Zero);
                RemoveChannelFactoryEventHandlersAndAbort(DictChannels[clientIdentitifer][endPointIdp].ChannelFactory);
                DictChannels[clientIdentitifer].Remove(endPointIdp);
            }
        }

        private static void AddClientChannelEventHandlers(IClientChannel clientChannel)
        {
            clientChannel.Faulted += ClientChannelOnFaulted;
            clientChannel.Closed += ClientChannelOnClosed;
            clientChannel.Opened += ClientChannelOnOpened;
        }

        /// <summary>
        /// A zero or negative close timeout is turned into TimeSpan.MinValue before the call to
        /// CloseCommunicationObject. A null channel is ignored, which covers entries holding only a
        /// factory.
        /// </summary>
        private static void RemoveClientChannelEventHandlersAndAbort(IClientChannel clientChannel, TimeSpan closeTimeout)
        {
            if (clientChannel == null) return;
            clientChannel.Faulted -= ClientChannelOnFaulted;
            clientChannel.Closed -= ClientChannelOnClosed;
            clientChannel.Opened -= ClientChannelOnOpened;
            if (closeTimeout > TimeSpan.Zero)
            {
                CloseCommunicationObject(clientChannel, closeTimeout);
            }
            else
            {
                CloseCommunicationObject(clientChannel, TimeSpan.MinValue);
            }
        }

        private static void AddChannelFactoryEventHandlers(IChannelFactory factory)
        {
            factory.Faulted += FactoryOnFaulted;
            factory.Closed += FactoryOnClosed;
        }

        /// <summary>
        /// Errors while closing a factory are logged and swallowed so that a release loop carries
        /// on with the remaining entries.
        /// </summary>
        private static void RemoveChannelFactoryEventHandlersAndAbort(IChannelFactory factory)
        {
            try
            {
                if (factory == null) return;
                factory.Faulted -= FactoryOnFaulted;
                factory.Closed -= FactoryOnClosed;
                CloseCommunicationObject(factory);
            }
            catch (Exception e)
            {
                Logger.DoLog("RemoveChannelFactoryEventHandlersAndAbort({0}) got exception: {1}", factory, e);
            }
        }

        /// <summary>
        /// Removes all the sockets/connections from the client that are using the same <see cref="EndpointAddress"/>.
        /// <para/>
        /// Use the useType parameter to indicate whether to consider the interface used when removing the channels.
        /// <para/>
        /// There are instances where we have both a type with the same name within a different application that
        /// needs to be removed, but since they both belong to the same client, removing just the ones with the type
        /// and same endpoint will not suffice.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="interfaceType"></param>
        /// <param name="useType"></param>
        private static void RemoveEndpointChannelsAndFactories(string clientIdentitifer, EndpointAddress address,
            Type interfaceType, bool useType)
        {
            try
            {
                lock (LockObject)
                {
                    if (!DictChannels.ContainsKey(clientIdentitifer))
                    {
                        return;
                    }
                    // Keys are gathered first and removed after the loop, because removing from a
                    // Dictionary while enumerating it throws.
                    var channelsToBeRemoved = new List<EndpointIdentifier>();
                    foreach (KeyValuePair<EndpointIdentifier, CachedObjects> pair in DictChannels[clientIdentitifer])
                    {
                        if (pair.Key.EndpointAddress.ToString().ToLowerInvariant() ==
                            address.ToString().ToLowerInvariant())
                        {
                            if (!useType || pair.Key.InterfaceType == interfaceType)
                            {
                                channelsToBeRemoved.Add(pair.Key);
                                // Remove Event Handlers and close.
                                RemoveClientChannelEventHandlersAndAbort(pair.Value.Channel, TimeSpan.Zero);
                                RemoveChannelFactoryEventHandlersAndAbort(pair.Value.ChannelFactory);
                            }
                        }
                    }
                    foreach (EndpointIdentifier channelToBeRemoved in channelsToBeRemoved)
                    {
                        Logger.DoLog(
                            "EndpointCache.RemoveEndpointChannels(): Removing Channel for endpoint '{0}'",
                            channelToBeRemoved.EndpointAddress);
                        if (DictChannels[clientIdentitifer][channelToBeRemoved].Event != null)
                        {
                            // The event is closed only here. Other removal paths drop the entry
                            // without closing its event.
                            DictChannels[clientIdentitifer][channelToBeRemoved].Event.Close();
                        }
                        DictChannels[clientIdentitifer].Remove(channelToBeRemoved);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.DoLog("EndpointCache:RemoveEndpointChannels(): Got exception!", Logger.LogLevel.Error, exception);
                throw;
            }
        }
        #endregion

        #region Private Members
        private static readonly object LockObject = new object();

        /// <summary>
        ///     Cache for Client-specific (or possibly neede for each OfiF-call) Channels.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<EndpointIdentifier, CachedObjects>> DictChannels =
            new Dictionary<string, Dictionary<EndpointIdentifier, CachedObjects>>();

        #region Nested Classes

        /// <summary>
        /// This is the cache key of address plus contract type. Equals compares addresses as
        /// lower-cased strings, but GetHashCode uses EndpointAddress.GetHashCode. Dictionary
        /// lookups therefore depend on both agreeing for equal keys.
        /// </summary>
        internal class EndpointIdentifier : IEquatable<EndpointIdentifier>
        {
            #region Properties

            internal readonly EndpointAddress EndpointAddress;
            internal readonly Type InterfaceType;

            #endregion

            #region Constructors

            internal EndpointIdentifier(EndpointAddress address, Type type)
            {
                EndpointAddress = address;
                InterfaceType = type;
            }
            /// <summary>
            /// Without a type the key uses typeof(bool), which is the same placeholder
            /// RemoveEndpoints passes.
            /// </summary>
            internal EndpointIdentifier(EndpointAddress address)
            {
                EndpointAddress = address;
                InterfaceType = typeof(bool);
            }

            #endregion

            #region Overrided Members

            public override bool Equals(Object obj)
            {
                // If parameter is null return false.
                if (obj == null) return false;
                if (ReferenceEquals(this, obj)) return true;
                // If parameter is not an EndpointIdentifier return false.
                if (obj.GetType() != typeof (EndpointIdentifier)) return false;
                return Equals((EndpointIdentifier) obj);
            }

            public bool Equals(EndpointIdentifier other)
            {
                // If parameter is null return false.
                if (ReferenceEquals(other, null)) return false;

                // Optimization for a common success case.
                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                // Return true if the endpoint and interfaceType fields match:
                return other.EndpointAddress.ToString().ToLowerInvariant() == EndpointAddress.Uri.ToString().ToLowerInvariant() &&
                       other.InterfaceType == InterfaceType;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // 397 is an odd multiplier that spreads the address hash before it is XORed
                    // with the type hash. unchecked lets the multiply wrap instead of throwing.
                    return ((EndpointAddress != null ? EndpointAddress.GetHashCode() : 0)*397) ^
                           (InterfaceType != null ? InterfaceType.GetHashCode() : 0);
                }
            }

            public static bool operator ==(EndpointIdentifier left, EndpointIdentifier right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(EndpointIdentifier left, EndpointIdentifier right)
            {
                return !Equals(left, right);
            }

            #endregion
        }

        /// <summary>
        /// A mutable cache entry. Channel and Event are null while only a factory has been cached.
        /// Event is signalled once the channel's open attempt ends.
        /// </summary>
        internal class CachedObjects
        {
            internal IChannelFactory ChannelFactory;
            internal string Name;
            internal IClientChannel Channel;
            internal ManualResetEvent Event;

            internal CachedObjects(IChannelFactory factory, IClientChannel channel, ManualResetEvent mEvent,
                string name)
            {
                ChannelFactory = factory;
                Channel = channel;
                Event = mEvent;
                Name = name;
            }
        }

        #endregion
        #endregion

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the return type has multiple out params.
        /// </summary>
        public delegate R RMDelOut<R, P1, P2, P3, P4, P5, P6, P7, P8, P9, P10, P11>(P1 p1, P2 p2, P3 p3, P4 p4, P5 p5,
            P6 p6, P7 p7, P8 p8, P9 p9, out P10 p10, out P11 p11);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method takes a ref parameter.
        /// </summary>
        public delegate R RMDelRef<R, P1, P2>(P1 p1, ref P2 p2);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method takes a ref parameter and has a return value.
        /// </summary>
        public delegate R RMDelRef<R, P1, P2, P3>(P1 p1, P2 p2, ref P3 p3);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method has no parameters and has no return value.
        /// </summary>
        public delegate void RMDelVoid();

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method takes one ref parameter and has no return value.
        /// </summary>
        public delegate void RMDelVoidRef<P1, P2>(P1 p1, ref P2 p2);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method takes one ref parameter and has no return value.
        /// </summary>
        public delegate void RMDelVoidRef<P1, P2, P3>(P1 p1, P2 p2, ref P3 p3);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method takes one ref parameter and has no return value.
        /// </summary>
        public delegate void RMDelVoidRef<P1, P2, P3, P4>(P1 p1, P2 p2, P3 p3, ref P4 p4);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method has out parameters and has no return value.
        /// </summary>
        public delegate void RMDelVoidOut<P1, P2, P3>(P1 p1, out P2 p2, out P3 p3);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method has a parameter and has no return value.
        /// </summary>
        public delegate void RMDelVoid<P>(P p);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method has two parameters and has no return value.
        /// </summary>
        public delegate void RMDelVoid<P1, P2>(P1 p1, P2 p2);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if the method has three parameters and has no return value.
        /// </summary>
        public delegate void RMDelVoid<P1, P2, P3>(P1 p1, P2 p2, P3 p3);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has no parameters.
        /// </summary>
        public delegate R RMDel<R>();

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has one parameter.
        /// </summary>
        public delegate R RMDel<R, P>(P p);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has two parameters.
        /// </summary>
        public delegate R RMDel<R, P1, P2>(P1 p1, P2 p2);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has three parameters.
        /// </summary>
        public delegate R RMDel<R, P1, P2, P3>(P1 p1, P2 p2, P3 p3);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has four parameters.
        /// </summary>
        public delegate R RMDel<R, P1, P2, P3, P4>(P1 p1, P2 p2, P3 p3, P4 p4);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has five parameters.
        /// </summary>
        public delegate R RMDel<R, P1, P2, P3, P4, P5>(P1 p1, P2 p2, P3 p3, P4 p4, P5 p5);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has six parameters.
        /// </summary>
        public delegate R RMDel<R, P1, P2, P3, P4, P5, P6>(P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6);

        /// <summary>
        ///     Wrapper Function definition for an WCF proxy call if it has seven parameters.
        /// </summary>
        public delegate R RMDel<R, P1, P2, P3, P4, P5, P6, P7>(P1 p1, P2 p2, P3 p3, P4 p4, P5 p5, P6 p6, P7 p7);
    }
}
