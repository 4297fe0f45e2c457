/*
 * Runs the TSClient service in its own process: Main turns on log4net's basic logging and opens a
 * host at the first argument or a default address, and Open serves ITSClient over SOAP on basic
 * HTTP with metadata published by HTTP GET.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace MiniWebService
{
    /// <summary>
    /// Hosts the service where IIS is not there to load it.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            ServiceHost host = Open(args.Length > 0 ? args[0] : "http://localhost:8080/TSClient.svc");
            Console.WriteLine("Serving " + host.BaseAddresses[0]);
            // The host answers requests on its own threads, so parking this thread keeps the
            // process serving.
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(TSClient), new Uri(address));
            host.AddServiceEndpoint(typeof(ITSClient), new BasicHttpBinding(), "");
            host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
            host.Open();
            return host;
        }
    }
}
