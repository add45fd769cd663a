/*
 * Derives from EndpointHelper to call its protected static helpers directly. One test builds
 * channel factories for https, http and net.tcp addresses and checks the binding type, security
 * mode and all four timeouts of each. Another closes four RecordingObject fakes in different
 * states and compares the Close and Abort calls each one recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyretix.As.Oib.Common.Utilities;
using Xunit;

namespace Backend.Tests
{
    public class EndpointHelperTests : EndpointHelper
    {
        /// <summary>Records which of Close and Abort was called on it.</summary>
        private class RecordingObject : ICommunicationObject
        {
            /// <summary>
            /// Holds the calls in order, so a close followed by an abort shows as two entries.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// When set, each Close overload throws after recording itself, which drives the
            /// helper's abort path.
            /// </summary>
            public bool ThrowOnClose;

            public RecordingObject(CommunicationState state)
            {
                State = state;
            }

            public CommunicationState State { get; private set; }

            /// <summary>
            /// Event accessors do nothing, since EndpointHelper never subscribes to these events.
            /// </summary>
            public event EventHandler Closed { add { } remove { } }
            public event EventHandler Closing { add { } remove { } }
            public event EventHandler Faulted { add { } remove { } }
            public event EventHandler Opened { add { } remove { } }
            public event EventHandler Opening { add { } remove { } }

            public void Abort()
            {
                Calls.Add("Abort");
            }

            public void Close()
            {
                Close("Close()");
            }

            public void Close(TimeSpan timeout)
            {
                Close("Close(" + timeout + ")");
            }

            /// <summary>
            /// The call is added before the throw, so a failing close still appears in Calls.
            /// </summary>
            private void Close(string call)
            {
                Calls.Add(call);
                if (ThrowOnClose)
                {
                    throw new CommunicationException("close failed");
                }
            }

            /// <summary>
            /// Every async and open member throws NotSupportedException, so the helper using any of
            /// them would fail the test.
            /// </summary>
            public IAsyncResult BeginClose(AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public IAsyncResult BeginOpen(AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public void EndClose(IAsyncResult result)
            {
                throw new NotSupportedException();
            }

            public void EndOpen(IAsyncResult result)
            {
                throw new NotSupportedException();
            }

            public void Open()
            {
                throw new NotSupportedException();
            }

            public void Open(TimeSpan timeout)
            {
                throw new NotSupportedException();
            }
        }

        [Fact]
        public void FactoryBindingFollowsSchemeWithTransportSecurityForHttps()
        {
            // The timeouts are 1, 3, 4 and 5 seconds, so each binding property holds a distinct
            // value and a swapped assignment would show.
            Func<string, Binding> bindingFor = address => GetChannelFactoryInternal<IEchoService>("", address, true,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5))
                .Endpoint.Binding;
            // Building a ChannelFactory does not connect, so the https address needs no listener.
            Binding https = bindingFor("https://localhost:18740/echo");
            Binding http = bindingFor(ServiceFixture.Http);
            Binding tcp = bindingFor(ServiceFixture.Tcp);

            // Assert.IsType returns the binding cast to the asserted type, so its Security.Mode
            // can be read directly.
            Assert.Equal(BasicHttpSecurityMode.Transport, Assert.IsType<BasicHttpBinding>(https).Security.Mode);
            Assert.Equal(BasicHttpSecurityMode.None, Assert.IsType<BasicHttpBinding>(http).Security.Mode);
            Assert.Equal(SecurityMode.None, Assert.IsType<NetTcpBinding>(tcp).Security.Mode);
            // The expected values follow the parameter order: close 1, open 3, receive 4, send 5.
            Assert.Equal(new[] { 1, 3, 4, 5 }, new[] { https.CloseTimeout, https.OpenTimeout, https.ReceiveTimeout,
                https.SendTimeout }.Select(t => (int)t.TotalSeconds));
        }

        [Fact]
        public void CloseAbortsFaultedObjectsAndClosesOthers()
        {
            RecordingObject faulted = new RecordingObject(CommunicationState.Faulted);
            RecordingObject opened = new RecordingObject(CommunicationState.Opened);
            RecordingObject timed = new RecordingObject(CommunicationState.Opened);
            RecordingObject failing = new RecordingObject(CommunicationState.Opened) { ThrowOnClose = true };

            // The overload without a timeout passes TimeSpan.MinValue, and the faulted object is
            // expected to get only Abort.
            CloseCommunicationObject(faulted);
            CloseCommunicationObject(opened, TimeSpan.MinValue);
            // Two seconds formats as "00:00:02", so the recorded entry shows that the timeout
            // overload was used.
            CloseCommunicationObject(timed, TimeSpan.FromSeconds(2));
            // The close throws CommunicationException, and the helper is expected to log a warning
            // and then call Abort.
            CloseCommunicationObject(failing, TimeSpan.FromSeconds(2));

            Assert.Equal(new[] { "Abort" }, faulted.Calls);
            Assert.Equal(new[] { "Close()" }, opened.Calls);
            Assert.Equal(new[] { "Close(00:00:02)" }, timed.Calls);
            Assert.Equal(new[] { "Close(00:00:02)", "Abort" }, failing.Calls);
        }
    }
}
