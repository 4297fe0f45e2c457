/*
 * Starts the real host and calls GetSystemTime through a WCF channel, so the contract, binding and
 * address must agree end to end. Tests run one at a time because other tests change a process-wide
 * environment variable and a shared cache file.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiniWebService.Tests
{
    public class HostTests
    {
        [Fact]
        public void ServesOperationsOverSoap()
        {
            // Port 0 makes the system pick a free port, and the listener is stopped to release
            // that port before the host binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string address = "http://localhost:" + port + "/TSClient.svc";

            ServiceHost host = Program.Open(address);
            try
            {
                ITSClient client = new ChannelFactory<ITSClient>(new BasicHttpBinding(), address).CreateChannel();
                Assert.InRange(client.GetSystemTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
            finally
            {
                host.Close();
            }
        }
    }
}
