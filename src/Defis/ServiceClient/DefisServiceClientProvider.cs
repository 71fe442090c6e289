using System.ServiceModel;
using Defis.Server;
using Defis.ServiceClient.DefisServiceReference;

namespace Defis.ServiceClient
{
	public static class DefisServiceClientProvider
	{
		/// <summary>
		/// A client of the local service at the address of the configuration, carrying the user's
		/// credentials.
		/// </summary>
		public static DefiServerServiceLocalClient GetLocalDefisServiceClient(string user, string password)
		{
			DefisServerConfiguration configuration = new DefisServerConfiguration();
			configuration.Load();
			DefiServerServiceLocalClient client = new DefiServerServiceLocalClient(new BasicHttpBinding(), new EndpointAddress(configuration.LocalServiceAddress));
			client.ClientCredentials.UserName.UserName = user;
			client.ClientCredentials.UserName.Password = password;
			return client;
		}
	}
}
