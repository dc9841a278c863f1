/*
 * Exposes a COM object through which a caller opens, uses and closes a session whose frames are
 * relayed over a local TCP connection. Each request method hands its frame to an
 * InterProcessCommunicationClient, which queues it for a background loop started on the first
 * connect. Replies come back on that loop's thread through HandleMessage and are passed to the
 * caller's event interface. The stored callback and client are shared between the caller's thread
 * and the loop thread: the callback is cleared after a disconnect response, and the client is
 * cleared when the loop ends.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;


namespace TCISupportCOMServer
{
    [ComVisible(true)]
	[Guid("4632B824-566B-4097-A0FD-A666607389C5")]
	[ProgId("ELREVIA.ComTciSupport")]
    [ComDefaultInterface(typeof(IFdtCommunication))]
    public sealed class ComServer: IFdtCommunication
    {
        /// <summary>
        /// Null means no loop is running; the other request methods then throw inside their try
        /// blocks and report failure.
        /// </summary>
        private InterProcessCommunicationClient _ipcClient;
        /// <summary>
        /// Receives every reply; it is replaced on each ConnectRequest and cleared once a
        /// disconnect response has been delivered.
        /// </summary>
        private IFdtCommunicationEvents         _callBack;

        #region IFdtCommunication Members

        /// <summary>
        /// Any exception, including the one raised when no client exists, is swallowed, so the
        /// caller gets no sign that the abort was dropped.
        /// </summary>
        public void Abort(string fieldbusFrame)
        {
            try
            {
                _ipcClient.Abort(fieldbusFrame);
            }
            catch { }
        }

        /// <summary>
        /// The callback is stored before the try, so it is replaced even when the call then fails.
        /// True means only that the request was queued; the actual connect result arrives later
        /// through OnConnectResponse.
        /// </summary>
        public bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame)
        {
            _callBack = callBack;
            try
            {
                // The TCP client and its background loop are created on the first connect and
                // again once the loop has ended; other calls reuse them and only replace the callback.
                if (_ipcClient == null)
                {
                    _ipcClient = new InterProcessCommunicationClient();
                    // The server passes itself as the loop's state so that the loop can deliver
                    // replies and report its own end.
                    ThreadPool.QueueUserWorkItem(_ipcClient.RunTcpClient, this);
                }
                _ipcClient.ConnectRequest(invokeId, fieldbusFrame);
                
                return true;
            }
            catch { }
            return false;
        }

        public bool DisconnectRequest(string invokeId, string fieldbusFrame)
        {
            try
            {
                _ipcClient.DisconnectRequest(invokeId, fieldbusFrame);               
                return true;
            }
            catch { }
            
            return false;
        }

        /// <summary>
        /// Builds a fixed XML description: an FDT root with two schema declarations and a single
        /// bus category entry. It reads no session state, so it can be called before connecting.
        /// </summary>
        public string GetSupportedProtocols()
        {

            XmlDocument xmlDocument = new XmlDocument();

            XmlNode root = xmlDocument.CreateElement("FDT");
            xmlDocument.AppendChild(root);

            // set schema for DTMProtocolsSchema.xml file
            XmlAttribute dtmProtocolsSchema = xmlDocument.CreateAttribute("xmlns");
            dtmProtocolsSchema.Value = "x-schema:DTMProtocolsSchema.xml";
            root.Attributes.Append(dtmProtocolsSchema);

            // set schema for FDTDataTypesSchema.xml file
            XmlAttribute fdtDataTypesSchema = xmlDocument.CreateAttribute("xmlns:fdt");
            fdtDataTypesSchema.Value = "x-schema:FDTDataTypesSchema.xml";
            root.Attributes.Append(fdtDataTypesSchema);

            XmlNode busCategories = xmlDocument.CreateElement("fdt", "BusCategories", "");
            root.AppendChild(busCategories);

            XmlNode busCategory = xmlDocument.CreateElement("fdt", "BusCategory", "");
            XmlAttribute busType = xmlDocument.CreateAttribute("busCategory");
            busType.Value = "Profinet IO";
            busCategory.Attributes.Append(busType);
            busCategories.AppendChild(busCategory);

            return xmlDocument.InnerXml;
        }

        public bool TransactionRequest(string invokeId, string fieldbusFrame)
        {
            try
            {
                _ipcClient.TransactionRequest(invokeId, fieldbusFrame);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The three sequence methods always return false and change no state.
        /// </summary>
        public bool SequenceBegin()
        {
            return false;
        }

        public bool SequenceEnd(string fieldbusFrame)
        {
            return false;
        }

        public bool SequenceStart()
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Called on the loop thread while it holds the outgoing lock, so requests from other
        /// threads wait until the callback returns. Each exchange type maps to one event; Unknown
        /// and any byte value outside the enum are ignored.
        /// </summary>
        internal void HandleMessage(IpcExchangeContainer ipc)
        {
            // After a disconnect there is no callback, and a late message is dropped.
            if (_callBack == null)
            {
                return;
            }
            switch (ipc.ExchangeType)
            {
                case IpcExchangeType.Connection:
                    _callBack.OnConnectResponse(ipc.InvokeID, ipc.FieldbusFrame);
                    break;
                case IpcExchangeType.Abort:
                    _callBack.OnAbort(ipc.FieldbusFrame);
                    break;
                case IpcExchangeType.Transaction:
                    _callBack.OnTransactionResponse(ipc.InvokeID, ipc.FieldbusFrame);
                    break;
                case IpcExchangeType.Disconnection:
                    _callBack.OnDisconnectResponse(ipc.InvokeID, ipc.FieldbusFrame);
                    _callBack = null; // no pending opertations (the session is closed)
                    break;
                case IpcExchangeType.Unknown:
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Runs on the TCP loop thread when the loop has ended.
        /// </summary>
        internal void HandleConnectionClosed()
        {
            _ipcClient = null;
        }
    }
}
