/*
 * Declares the echo contracts and service, and hosts the service on loopback over http and
 * net.tcp. xUnit creates one ServiceFixture for the "wcf" collection and disposes it after the
 * collection's last test. The two Dead addresses use ports that this host does not listen on, so
 * calls to them fail.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);

        [OperationContract]
        string Fail(string text);

        [OperationContract]
        void Split(string text, out string head, out string tail);
    }

    /// <summary>A second contract at the same addresses, to key the cache by contract.</summary>
    [ServiceContract]
    public interface IOtherService
    {
        [OperationContract]
        string Echo(string text);
    }

    public class EchoService : IEchoService
    {
        /// <summary>
        /// Incremented with Interlocked because the host may run calls on several threads at once.
        /// </summary>
        public static int Calls;

        public string Echo(string text)
        {
            Interlocked.Increment(ref Calls);
            return "echo:" + text;
        }

        public string Fail(string text)
        {
            Interlocked.Increment(ref Calls);
            // A FaultException reaches the client as a SOAP fault, not as a communication failure.
            throw new FaultException("refused " + text);
        }

        public void Split(string text, out string head, out string tail)
        {
            Interlocked.Increment(ref Calls);
            // For "left right" the space is at index 4, which gives "left" and "right"; a text
            // with no space makes Substring throw.
            int space = text.IndexOf(' ');
            head = text.Substring(0, space);
            tail = text.Substring(space + 1);
        }
    }

    /// <summary>One ServiceHost on loopback, over http and net.tcp, for every test class.</summary>
    public class ServiceFixture : IDisposable
    {
        public const string Http = "http://localhost:18731/echo";
        public const string Tcp = "net.tcp://localhost:18732/echo";
        public const string DeadHttp = "http://localhost:18739/echo";
        public const string DeadTcp = "net.tcp://localhost:18738/echo";

        private readonly ServiceHost _host;

        public ServiceFixture()
        {
            _host = new ServiceHost(typeof(EchoService));
            // Only IEchoService is hosted, on the Http and Tcp addresses.
            _host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), Http);
            _host.AddServiceEndpoint(typeof(IEchoService), new NetTcpBinding(SecurityMode.None), Tcp);
            _host.Open();
        }

        public void Dispose()
        {
            _host.Close();
        }
    }

    /// <summary>
    /// Ties the "wcf" collection name to one shared ServiceFixture instance.
    /// </summary>
    [CollectionDefinition("wcf")]
    public class WcfCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
