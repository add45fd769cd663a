/*
 * Checks, against the shared loopback service, how EndpointCache hands out, reuses, replaces and
 * closes channels. Each test uses its own client name, and Dispose releases every cached channel
 * after the test. Together these keep one test's channels out of the next test's lookups. States
 * are read by casting the returned proxy to IClientChannel.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using Cyretix.As.Oib.Common.Utilities;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Tests in the "wcf" collection share one ServiceFixture and do not run in parallel with each
    /// other.
    /// </summary>
    [Collection("wcf")]
    public class CacheJobsTests : IDisposable
    {
        private static CommunicationState StateOf(object channel)
        {
            return ((IClientChannel)channel).State;
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the cache is
        /// emptied after every test.
        /// </summary>
        public void Dispose()
        {
            EndpointCache.ReleaseAllChannels();
        }

        [Fact]
        public void NamedEndpointConfigurationGivesReusedWorkingChannel()
        {
            IEchoService channel = EndpointCache.GetChannel<IEchoService>("echoHttp",
                new EndpointAddress(ServiceFixture.Http));

            Assert.Equal("echo:named", channel.Echo("named"));
            // Two distinct EndpointAddress objects with equal values must give the same channel,
            // so the lookup compares addresses by value.
            Assert.Same(channel, EndpointCache.GetChannel<IEchoService>("echoHttp",
                new EndpointAddress(ServiceFixture.Http)));
        }

        [Fact]
        public void NullEndpointAddressThrowsArgumentNullException()
        {
            // The cast selects the EndpointAddress overload rather than the string one, and that
            // overload is expected to reject null with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => EndpointCache.GetChannel<IEchoService>("echoHttp",
                (EndpointAddress)null));
        }

        [Fact]
        public void CallersFactoryGivesReusedOpenChannelFromIt()
        {
            // The factory is built by the caller, and the test expects the returned channel to
            // come from it already opened and to be cached under "job3".
            ChannelFactory<IEchoService> factory = new ChannelFactory<IEchoService>(
                new NetTcpBinding(SecurityMode.None), ServiceFixture.Tcp);

            IEchoService channel = EndpointCache.GetChannel("job3", factory);

            Assert.Equal(CommunicationState.Opened, StateOf(channel));
            Assert.Equal(factory.Endpoint.Address, ((IClientChannel)channel).RemoteAddress);
            Assert.Equal("echo:own", channel.Echo("own"));
            Assert.Same(channel, EndpointCache.GetChannel("job3", factory));
        }

        [Fact]
        public void ClosedChannelIsReplacedAndForceReplacesHealthyOne()
        {
            // The cached channel is closed by hand, so the next call for the same key is expected
            // to build a new one instead of returning it.
            IEchoService first = EndpointCache.GetChannel<IEchoService>("job4", ServiceFixture.Http);
            ((IClientChannel)first).Close();

            IEchoService second = EndpointCache.GetChannel<IEchoService>("job4", ServiceFixture.Http);
            // With the trailing true, a new channel is expected even though second was healthy,
            // and second is expected to end Closed, not be left open.
            IEchoService forced = EndpointCache.GetChannel<IEchoService>("job4", ServiceFixture.Http,
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), TimeSpan.MaxValue, TimeSpan.FromMinutes(1),
                false, true);

            Assert.NotSame(first, second);
            Assert.NotSame(second, forced);
            Assert.Equal(CommunicationState.Closed, StateOf(second));
            Assert.Equal(CommunicationState.Opened, StateOf(forced));
            Assert.Equal("echo:again", forced.Echo("again"));
        }

        [Fact]
        public async Task ConcurrentCallersWaitForOneOpenedChannel()
        {
            // Six tasks ask for the same key at once and each expects the same instance. Each also
            // expects it already Opened when returned, so no caller gets a channel that is still
            // opening.
            Task<Tuple<IEchoService, CommunicationState>>[] callers = Enumerable.Range(0, 6)
                .Select(i => Task.Run(() =>
                {
                    IEchoService channel = EndpointCache.GetChannel<IEchoService>("job5", ServiceFixture.Tcp);
                    return Tuple.Create(channel, StateOf(channel));
                }))
                .ToArray();
            Tuple<IEchoService, CommunicationState>[] results = await Task.WhenAll(callers);

            IEchoService shared = results[0].Item1;
            Assert.All(results, result => Assert.Same(shared, result.Item1));
            Assert.All(results, result => Assert.Equal(CommunicationState.Opened, result.Item2));
            Assert.Equal("echo:shared", shared.Echo("shared"));
        }

        /// <summary>
        /// The listener on port 18741 accepts the TCP connection but never replies, so the first
        /// caller's open stays in progress.
        /// </summary>
        [Fact]
        public async Task WaiterWhoseWaitTimesOutGetsTimeoutExceptionNotTheOpeningChannel()
        {
            // A listener that accepts and never answers keeps the first caller's open going.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 18741);
            silent.Start();
            Task<TcpClient> accepted = silent.AcceptTcpClientAsync();
            ChannelFactory<IEchoService> factory = new ChannelFactory<IEchoService>(
                new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:18741/echo");
            Task opener = Task.Run(() => EndpointCache.GetChannel("job5-wait", factory, TimeSpan.Zero));
            try
            {
                // Awaiting the accept proves the opener has connected and is mid-open before the
                // second call, and using disposes the accepted client.
                using (await accepted)
                {
                    // A second caller for the same key is expected to get TimeoutException rather
                    // than the channel still being opened.
                    Assert.Throws<TimeoutException>(() => EndpointCache.GetChannel("job5-wait", factory, TimeSpan.Zero));
                }
            }
            finally
            {
                silent.Stop();
                // Waits at most ten seconds for the opener once the listener stops, and any
                // exception it threw is not observed.
                await Task.WhenAny(opener, Task.Delay(10000));
            }
        }

        [Fact]
        public void ReleaseClosesOneClientOrAllAndLaterCallsBuildNewChannels()
        {
            IEchoService first = EndpointCache.GetChannel<IEchoService>("job6-a", ServiceFixture.Http);
            IEchoService other = EndpointCache.GetChannel<IEchoService>("job6-b", ServiceFixture.Tcp);

            // Releasing one client name is expected to close only that client's channels; the
            // parameterless call closes the rest.
            EndpointCache.ReleaseAllChannels("job6-a");
            Assert.Equal(CommunicationState.Closed, StateOf(first));
            Assert.Equal(CommunicationState.Opened, StateOf(other));

            EndpointCache.ReleaseAllChannels();
            Assert.Equal(CommunicationState.Closed, StateOf(other));

            IEchoService renewed = EndpointCache.GetChannel<IEchoService>("job6-a", ServiceFixture.Http);
            Assert.NotSame(first, renewed);
            Assert.Equal("echo:new", renewed.Echo("new"));
        }

        [Fact]
        public void RemoveEndpointsClosesThatAddressForAllOrOneContract()
        {
            // An empty client name keys all three channels, so only address and contract tell them
            // apart.
            IEchoService echoHttp = EndpointCache.GetChannel<IEchoService>("", ServiceFixture.Http);
            IOtherService otherHttp = EndpointCache.GetChannel<IOtherService>("", ServiceFixture.Http);
            IEchoService echoTcp = EndpointCache.GetChannel<IEchoService>("", ServiceFixture.Tcp);

            // Removing by address alone is expected to close the channels of every contract at
            // that address and to leave the net.tcp channel open.
            EndpointCache.RemoveEndpoints(new EndpointAddress(ServiceFixture.Http));
            Assert.Equal(CommunicationState.Closed, StateOf(echoHttp));
            Assert.Equal(CommunicationState.Closed, StateOf(otherHttp));
            Assert.Equal(CommunicationState.Opened, StateOf(echoTcp));

            echoHttp = EndpointCache.GetChannel<IEchoService>("", ServiceFixture.Http);
            otherHttp = EndpointCache.GetChannel<IOtherService>("", ServiceFixture.Http);
            // Passing typeof(IEchoService) is expected to close only that contract's channel at
            // the address.
            EndpointCache.RemoveEndpoints(new EndpointAddress(ServiceFixture.Http), typeof(IEchoService), true);
            Assert.Equal(CommunicationState.Closed, StateOf(echoHttp));
            Assert.Equal(CommunicationState.Opened, StateOf(otherHttp));
            Assert.Equal("echo:kept", echoTcp.Echo("kept"));
        }
    }
}
