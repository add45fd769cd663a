/*
 * Checks the trace levels EndpointCache logs at by adding a recording listener to the global
 * Trace.Listeners for the length of each test. One call succeeds and one fails against a dead
 * net.tcp port. The recorded entries must then include the creation message at Information and the
 * failure at Warning, with no Error entry.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Cyretix.As.Oib.Common.Utilities;
using Xunit;

namespace Backend.Tests
{
    [Collection("wcf")]
    public class LoggingTests : IDisposable
    {
        /// <summary>Keeps every trace entry with its event type.</summary>
        private class RecordingListener : TraceListener
        {
            public readonly ConcurrentQueue<Tuple<TraceEventType, string>> Entries =
                new ConcurrentQueue<Tuple<TraceEventType, string>>();

            /// <summary>
            /// Trace reaches listeners through either TraceEvent overload, so both are overridden
            /// to record the event type and text.
            /// </summary>
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType,
                int id, string message)
            {
                Entries.Enqueue(Tuple.Create(eventType, message));
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType,
                int id, string format, params object[] args)
            {
                // With args null, the format string is itself the message.
                Entries.Enqueue(Tuple.Create(eventType, args == null ? format : string.Format(format, args)));
            }

            /// <summary>
            /// Plain writes are ignored, so only traced events are recorded.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }
        }

        private readonly RecordingListener _listener = new RecordingListener();

        public LoggingTests()
        {
            // The listener is added in the constructor and removed in Dispose, so listeners do not
            // pile up across tests.
            Trace.Listeners.Add(_listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_listener);
            EndpointCache.ReleaseAllChannels();
        }

        [Fact]
        public void StepsLogAtTheLevelTheyName()
        {
            EndpointCache.GetChannel<IEchoService>("job9", ServiceFixture.Http);
            // Nothing listens on the DeadTcp port, so GetChannel is expected to throw after
            // logging its warning.
            Assert.ThrowsAny<Exception>(() => EndpointCache.GetChannel<IEchoService>("job9", ServiceFixture.DeadTcp));

            Assert.Contains(Tuple.Create(TraceEventType.Information,
                "EndpointCache.GetChannel(): Creating new channel for IEchoService"), _listener.Entries);
            Assert.Contains(_listener.Entries, entry => entry.Item1 == TraceEventType.Warning &&
                entry.Item2.StartsWith("EndpointCache:GetChannel(" + ServiceFixture.DeadTcp + "): Got exception!"));
            Assert.DoesNotContain(_listener.Entries, entry => entry.Item1 == TraceEventType.Error);
        }
    }
}
