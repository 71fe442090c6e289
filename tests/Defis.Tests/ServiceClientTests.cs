/*
 * Hosts an in-process WCF service on a free loopback port and saves that address as the local
 * service address. It then checks that the client from DefisServiceClientProvider carries the user
 * name, gets the hosted state back, and delivers a request with all six arguments.
 */
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Defis.Server;
using Defis.ServiceClient;
using Defis.ServiceClient.DefisServiceReference;
using Xunit;

namespace Defis.Tests
{
	public class ServiceClientTests
	{
		/// <summary>
		/// A ServiceHost built around an existing object requires single instance mode, which also
		/// lets the test read Request from that same object.
		/// </summary>
		[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
		private class LocalService : IDefiServerServiceLocal
		{
			public string[] Request;

			public void RequestEvent(string user, string password, string eventType, string message, string parameter, string value)
			{
				Request = new[] { user, password, eventType, message, parameter, value };
			}

			public string GetServerState(string user, string password)
			{
				return "Integrating";
			}
		}

		[Fact]
		public void ProviderClientReachesTheLocalService()
		{
			TestEnvironment.NewSettings();
			// Port 0 makes the system pick a free port, and stopping the listener frees it again
			// for the service host.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			string address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/DefiServerServiceLocal";
			free.Stop();
			new DefisServerConfiguration { LocalServiceAddress = address }.Save();
			LocalService service = new LocalService();
			ServiceHost host = new ServiceHost(service);
			host.AddServiceEndpoint(typeof(IDefiServerServiceLocal), new BasicHttpBinding(), address);
			host.Open();
			try
			{
				using (DefiServerServiceLocalClient client = DefisServiceClientProvider.GetLocalDefisServiceClient("admin", "secret"))
				{
					Assert.Equal("admin", client.ClientCredentials.UserName.UserName);
					Assert.Equal("Integrating", client.GetServerState("admin", "secret"));
					client.RequestEvent("admin", "secret", "SHUTDOWNREQUEST", "Demande d'arrêt de Defis", string.Empty, string.Empty);
				}
				// Checked once the client is disposed, on the instance the host served.
				Assert.Equal(new[] { "admin", "secret", "SHUTDOWNREQUEST", "Demande d'arrêt de Defis", string.Empty, string.Empty }, service.Request);
			}
			finally
			{
				host.Close();
			}
		}
	}
}
