/*
 * Declares the COM interface the server class implements: connect, transaction, disconnect and
 * abort requests that carry a frame string, a protocol query and three sequence calls. Replies to
 * requests arrive through IFdtCommunicationEvents rather than as return values.
 */
using System.Runtime.InteropServices;

namespace TCISupportCOMServer
{
    [ComVisible(true)]
    [Guid(Contract.ServerInterfaceGuid)]
    public interface IFdtCommunication
    {
        void Abort(string fieldbusFrame);

        bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame);

        bool DisconnectRequest(string invokeId, string fieldbusFrame);

        bool TransactionRequest(string invokeId, string fieldbusFrame);
        string GetSupportedProtocols();

        bool SequenceBegin();

        bool SequenceStart();

        bool SequenceEnd(string fieldbusFrame);
  }
}
