/*
 * Checks DoReliableCall and DoReliableCallVoidOut. A communication failure must be retried once on
 * a fresh channel for the given address, returning that call's results and out values. A
 * FaultException, or a second failure, must reach the caller without any further try. The method
 * passed must belong to the contract or one of its bases.
 */
using System;
using System.ServiceModel;
using Cyretix.As.Oib.Common.Utilities;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A contract that derives the methods it is called through.</summary>
    [ServiceContract]
    public interface IDerivedEchoService : IEchoService
    {
    }

    [Collection("wcf")]
    public class ReliableCallTests : IDisposable
    {
        public void Dispose()
        {
            EndpointCache.ReleaseAllChannels();
        }

        [Fact]
        public void CommunicationFailureIsRetriedOnNewChannelWithItsResults()
        {
            // This channel points at DeadHttp, so invoking its methods directly fails; the retry
            // is expected to invoke the same operation on a channel for Http.
            IEchoService dead = EndpointCache.GetChannel<IEchoService>("job8", ServiceFixture.DeadHttp);
            string head;
            string tail;

            string answer = EndpointCache.DoReliableCall<string, IEchoService, string>("job8", ServiceFixture.Http,
                dead.Echo, "retried");
            // "left right" splits at its one space into "left" and "right", which must come back
            // through the out parameters.
            EndpointCache.DoReliableCallVoidOut<IEchoService, string, string, string>("job8", ServiceFixture.Http,
                dead.Split, "left right", out head, out tail);
            string fromFactory = EndpointCache.DoReliableCall<string, IEchoService, string>("job8",
                ServiceFixture.Http, dead.Echo, "factory",
                new ChannelFactory<IEchoService>(new BasicHttpBinding(), ServiceFixture.Http));

            Assert.Equal("echo:retried", answer);
            Assert.Equal("left", head);
            Assert.Equal("right", tail);
            Assert.Equal("echo:factory", fromFactory);
        }

        [Fact]
        public void FaultOrSecondFailureReachesCallerWithoutFurtherRetry()
        {
            IEchoService live = EndpointCache.GetChannel<IEchoService>("job8", ServiceFixture.Http);
            IEchoService dead = EndpointCache.GetChannel<IEchoService>("job8", ServiceFixture.DeadHttp);
            // The service-side call count is taken before the call, so exactly one more call shows
            // the fault was not retried.
            int callsBefore = EchoService.Calls;

            Assert.Throws<FaultException>(() => EndpointCache.DoReliableCall<string, IEchoService, string>("job8",
                ServiceFixture.Http, live.Fail, "x"));
            Assert.Equal(callsBefore + 1, EchoService.Calls);
            // Both the given channel and the given address are dead, so the second failure is
            // expected to reach the caller.
            Assert.Throws<EndpointNotFoundException>(() => EndpointCache.DoReliableCall<string, IEchoService,
                string>("job8", ServiceFixture.DeadHttp, dead.Echo, "y"));
        }

        [Fact]
        public void OnlyMethodsOfTheContractOrItsBasesAreAccepted()
        {
            IEchoService live = EndpointCache.GetChannel<IEchoService>("job8", ServiceFixture.Http);
            bool ran = false;

            // A lambda is not a method of IEchoService, so it is expected to be rejected before it
            // runs, leaving ran false.
            ArgumentException rejected = Assert.Throws<ArgumentException>(() =>
                EndpointCache.DoReliableCall<string, IEchoService, string>("job8", ServiceFixture.Http, text =>
                {
                    ran = true;
                    return text;
                }, "lambda"));
            // Echo is declared on IEchoService, a base of IDerivedEchoService, and is expected to
            // be accepted.
            string inherited = EndpointCache.DoReliableCall<string, IDerivedEchoService, string>("job8",
                ServiceFixture.Http, live.Echo, "base");

            Assert.False(ran);
            Assert.Contains("IEchoService", rejected.Message);
            Assert.Equal("echo:base", inherited);
        }
    }
}
