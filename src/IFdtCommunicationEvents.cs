/*
 * Declares the callback interface that the caller passes to ConnectRequest;
 * ComServer.HandleMessage invokes one of these members for each reply read from the socket.
 */
using System.Runtime.InteropServices;

namespace TCISupportCOMServer
{
	[ComVisible(true)]
	[Guid(Contract.ServerInterfaceEventsGuid)]
	public interface IFdtCommunicationEvents
	{
		void OnAbort(string communicationReference);

		void OnConnectResponse(string invokeId, string response);

		void OnDisconnectResponse(string invokeId, string response);

		void OnTransactionResponse(string invokeId, string response);
	}
}
