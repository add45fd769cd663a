/*
 * Checks that EndpointCache returns one open, working channel for each pair of client name and
 * contract at an address, over both http and net.tcp. It also checks that an empty address string
 * is rejected.
 */
using System;
using System.ServiceModel;
using Cyretix.As.Oib.Common.Utilities;
using Xunit;

namespace Backend.Tests
{
    [Collection("wcf")]
    public class Job1Tests : IDisposable
    {
        public void Dispose()
        {
            EndpointCache.ReleaseAllChannels();
        }

        /// <summary>
        /// Runs once for each scheme the fixture hosts.
        /// </summary>
        [Theory]
        [InlineData(ServiceFixture.Http)]
        [InlineData(ServiceFixture.Tcp)]
        public void GetChannelForAddressReusesOpenChannelPerClientAndContract(string address)
        {
            IEchoService channel = EndpointCache.GetChannel<IEchoService>("job1", address);

            Assert.Equal(CommunicationState.Opened, ((IClientChannel)channel).State);
            Assert.Equal("echo:hi", channel.Echo("hi"));
            Assert.Same(channel, EndpointCache.GetChannel<IEchoService>("job1", address));
            // A different client name at the same address must give a separate channel.
            Assert.NotSame(channel, EndpointCache.GetChannel<IEchoService>("job1-other", address));
            // A different contract under the same client name must also give a separate channel.
            Assert.NotSame(channel, EndpointCache.GetChannel<IOtherService>("job1", address));
        }

        [Fact]
        public void EmptyAddressThrowsArgumentNullException()
        {
            // An empty address string is expected to be rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => EndpointCache.GetChannel<IEchoService>("job1", ""));
        }
    }
}
