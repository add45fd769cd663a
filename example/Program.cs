/*
 * Hosts GreetingService and then calls it through EndpointCache in three ways. First it gets one
 * cached channel for each endpoint the host describes, keyed by the client name "example". Next it
 * gets a channel for the name "greetingHttp" at the first http address. Last, DoReliableCall
 * re-invokes that channel's Greet for the same client and address. The finally block releases
 * every cached channel before the host closes.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Cyretix.As.Oib.Common.Utilities;

namespace Example
{
    [ServiceContract]
    public interface IGreetingService
    {
        [OperationContract]
        string Greet(string text);
    }

    public class GreetingService : IGreetingService
    {
        public string Greet(string text)
        {
            return "Hello, " + text;
        }
    }

    /// <summary>
    ///     Hosts the greeting service at the addresses in App.config and calls it as a caller of the library
    ///     would: a cached channel for each address, one for the named client endpoint, and one reliable call.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Arguments are joined with single spaces, so the arguments big and world give "Hello,
            // big world"; with no arguments the text is "world".
            string text = args.Length > 0 ? string.Join(" ", args) : "world";
            ServiceHost host = new ServiceHost(typeof(GreetingService));
            host.Open();
            try
            {
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    string address = endpoint.Address.ToString();
                    // Each address string is looked up under the same client name, so each
                    // endpoint gets its own channel.
                    IGreetingService channel = EndpointCache.GetChannel<IGreetingService>("example", address);
                    Console.WriteLine(address + " answers: " + channel.Greet(text));
                }

                // First throws InvalidOperationException if the host describes no endpoint with an
                // http scheme.
                EndpointAddress httpAddress = host.Description.Endpoints
                    .First(endpoint => endpoint.Address.Uri.Scheme == Uri.UriSchemeHttp).Address;
                IGreetingService named = EndpointCache.GetChannel<IGreetingService>("greetingHttp", httpAddress);
                Console.WriteLine("greetingHttp answers: " + named.Greet(text));

                // The method group named.Greet tells DoReliableCall which contract operation to
                // invoke, and text is its argument.
                string answer = EndpointCache.DoReliableCall<string, IGreetingService, string>("example",
                    httpAddress.ToString(), named.Greet, text);
                Console.WriteLine("DoReliableCall answers: " + answer);
            }
            finally
            {
                // Channels are released while the host still listens, so closing them talks to a
                // live service.
                EndpointCache.ReleaseAllChannels();
                host.Close();
            }
        }
    }
}
