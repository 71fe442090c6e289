/*
 * WCF contract and client for the server program's local service. Each client method passes its
 * arguments unchanged to the channel that ClientBase builds from the binding and address given to
 * the constructor. Every operation takes the user and password as plain parameters.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Defis.ServiceClient.DefisServiceReference
{
	/// <summary>
	/// The server program's local service.
	/// </summary>
	[ServiceContract(ConfigurationName = "DefisServiceReference.IDefiServerServiceLocal")]
	public interface IDefiServerServiceLocal
	{
		[OperationContract]
		void RequestEvent(string user, string password, string eventType, string message, string parameter, string value);

		[OperationContract]
		string GetServerState(string user, string password);
	}

	public class DefiServerServiceLocalClient : ClientBase<IDefiServerServiceLocal>, IDefiServerServiceLocal
	{
		/// <summary>
		/// DefisServiceClientProvider calls this with a BasicHttpBinding and the configured
		/// LocalServiceAddress, so no endpoint entry from a configuration file is needed.
		/// </summary>
		public DefiServerServiceLocalClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
		{
		}

		public void RequestEvent(string user, string password, string eventType, string message, string parameter, string value)
		{
			Channel.RequestEvent(user, password, eventType, message, parameter, value);
		}

		public string GetServerState(string user, string password)
		{
			return Channel.GetServerState(user, password);
		}
	}
}
