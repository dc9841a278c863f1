/*
 * Relays request frames to a TCP peer on the local machine and hands that peer's replies back to
 * ComServer. Request methods called from the COM side append messages to a locked queue.
 * RunTcpClient runs on a thread-pool thread and loops: it sends at most one queued message, waits
 * briefly for an incoming one, dispatches it, then sleeps. Messages in both directions share one
 * layout: a version byte, a type byte, a 32-bit payload length, a 16-byte invoke GUID and the
 * UTF-8 payload. The port comes from an .ini file beside the assembly, or else a default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;


namespace TCISupportCOMServer
{
    internal class InterProcessCommunicationClient
    {
        private const byte IPC_PROTOCOL_VERSION_1 = 1;
        private const int GUID_LENGTH = 16;
        /// <summary>
        /// When true, the loop writes each sent and dispatched message to a log file.
        /// </summary>
        internal bool _debugLog = false;
        private const int PORT_NUMBER_DEFAULT = 63551;
        private const string INI_SECTION_PORT_NUMBER = "Configuration";
        private const string INI_Key_PORT_NUMBER = "ComPort";

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        static extern private int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);
        /// <summary>
        /// Reused for every received payload, so ReadMessage rejects any message longer than this
        /// array. Only the loop thread reads into it.
        /// </summary>
        private readonly byte[] _buffer = new byte[8092];
        private readonly System.Object _lockOutgoing = new System.Object();
        /// <summary>
        /// First-in, first-out queue: HandleRequest appends to the end and the loop removes from
        /// the front.
        /// </summary>
        private readonly List<IpcExchangeContainer> _outgoingExchanges = new List<IpcExchangeContainer>();

        private readonly int _portNumber = PORT_NUMBER_DEFAULT;

        /// <summary>
        /// Derives the .ini name from the assembly path; for example, Server.dll gives Server.ini
        /// in the same folder. The default port is kept if the path does not end in lowercase .dll,
        /// if the file is missing, or if the key is absent or set to "0".
        /// </summary>
        internal InterProcessCommunicationClient()
        {
            string assemblyPath = Assembly.GetAssembly(typeof(InterProcessCommunicationClient)).Location;
            if (assemblyPath.EndsWith(".dll") == false)
            {
                return;
            }
            string iniFilePath = assemblyPath.Substring(0, assemblyPath.Length - 4) + ".ini";
            if (File.Exists(iniFilePath) == false)
            {
                return;
            }
            StringBuilder temp = new StringBuilder(4096);
            GetPrivateProfileString(INI_SECTION_PORT_NUMBER,INI_Key_PORT_NUMBER, "0", temp, 4096, iniFilePath);
            string value = temp.ToString().Trim();
            if (value != "0")
            {
                // A non-numeric value throws here, so the first ConnectRequest returns false and
                // no loop is started.
                _portNumber = System.Convert.ToInt32(value);
            }
        }
        /// <summary>
        /// Runs once per client, and the state argument must be the ComServer that started it. An
        /// exception other than an IOException ends the loop. This includes a failed connect, a bad
        /// version or length, and an exception thrown by the caller's event handler.
        /// </summary>
        internal void RunTcpClient(object state)
        {
            ComServer comServer = (ComServer)state;
            
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", _portNumber))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                        {
                            using (BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
                            {
                                while (client.Connected)
                                {
                                    lock (_lockOutgoing)
                                    {
                                        // Only one message is sent per pass. With the 50 ms sleep,
                                        // three queued requests therefore need at least three
                                        // passes, about 150 ms, to drain.
                                        if (_outgoingExchanges.Count > 0)
                                        {
                                            IpcExchangeContainer ipc = _outgoingExchanges[0];
                                            _outgoingExchanges.RemoveAt(0);

                                            if (_debugLog) LogToFile(ipc);

                                            SendMessage(writer, ipc);
                                        }
                                    }

                                    try
                                    {
                                        // Reset on every pass because ReadMessage switches to an
                                        // infinite timeout once a message starts. With 10 ms, an
                                        // idle peer makes the first read throw an IOException,
                                        // which the catch below absorbs.
                                        stream.ReadTimeout = 10; 
                                        IpcExchangeContainer ipc = ReadMessage(reader);
                                        // A message with an empty payload is read fully but never
                                        // reaches the callback.
                                        if (string.IsNullOrEmpty(ipc.FieldbusFrame) == false)
                                        {
                                            // Dispatching under the queue lock stops HandleRequest
                                            // from queuing while a callback runs.
                                            lock (_lockOutgoing)
                                            {
                                                if (_debugLog) LogToFile(ipc);

                                                comServer.HandleMessage(ipc);
                                            }
                                            
                                        }
                                    }
                                    catch (System.IO.IOException)
                                    { }
                                    // The pause sets the loop's rate, so each message can wait up
                                    // to an extra 50 ms in either direction.
                                    Thread.Sleep(50);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Only a blank line is written; the exception itself is not recorded.
                if (_debugLog)
                {
                    try
                    {
                        using (StreamWriter w = new StreamWriter(new FileStream(@"C:\Temp\ipc_logger.txt", FileMode.Append)))
                        {
                            w.WriteLine();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The loop has ended: later requests return false and the next connect opens a new one.
            comServer.HandleConnectionClosed();
        }

        /// <summary>
        /// Logging failures are ignored so that they never disturb the loop.
        /// </summary>
        static void LogToFile(IpcExchangeContainer ipc)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(new FileStream(@"C:\Temp\ipc_logger.txt", FileMode.Append)))
                {
                    w.WriteLine("Send Request = " + ipc.InvokeID);
                    w.WriteLine(ipc.FieldbusFrame);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads one message. For example, the bytes 01 03, a length of 5, then 16 GUID bytes and 5
        /// payload bytes give a Transaction with a five-byte UTF-8 frame. A version other than 1,
        /// or a length outside zero to the buffer size, throws InvalidOperationException and ends
        /// the loop.
        /// </summary>
        IpcExchangeContainer ReadMessage(BinaryReader reader)
        {
            IpcExchangeContainer ipc = new IpcExchangeContainer();
            ipc.ProtocolVersion = reader.ReadByte();
            // Once a message has begun, its rest is awaited without the idle timeout.
            reader.BaseStream.ReadTimeout = Timeout.Infinite;
            if (ipc.ProtocolVersion == IPC_PROTOCOL_VERSION_1)
            {
                // The type byte is cast without a range check, so unknown values pass through and
                // HandleMessage ignores them.
                ipc.ExchangeType = (IpcExchangeType)reader.ReadByte();
                int dataLength = reader.ReadInt32();
                if (dataLength < 0 || dataLength > _buffer.Length)
                {
                    throw new InvalidOperationException("Invalid data length for IPC to COM");
                }

                // The GUID is kept in its hyphenated text form, which SendMessage parses back to
                // the same 16 bytes.
                byte[] guid = reader.ReadBytes(GUID_LENGTH);

                var invokeID = new Guid(guid);
                ipc.InvokeID = invokeID.ToString();

                int received = 0;
                // A read may return fewer bytes than requested, so it repeats until the full
                // length has arrived. A return of zero means the stream ended.
                while (received < dataLength)
                {
                    int count = reader.Read(_buffer, received, dataLength - received);
                    if (count <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    received += count;
                }
                ipc.FieldbusFrame = Encoding.UTF8.GetString(_buffer, 0, received);
            }
            else
            {
                throw new InvalidOperationException("Invalid protocol version for IPC to COM");
            }
            return ipc;
        }

        /// <summary>
        /// Writes the layout that ReadMessage expects. BitConverter uses the machine's byte order,
        /// which matches ReadInt32 on little-endian machines. A null frame or an unparsable id
        /// throws here, outside the loop's inner catch, so the loop ends after the message has
        /// already left the queue.
        /// </summary>
        private void SendMessage(BinaryWriter writer, IpcExchangeContainer ipc)
        {
            byte[] data = Encoding.UTF8.GetBytes(ipc.FieldbusFrame);

            writer.Write(ipc.ProtocolVersion);
            if (ipc.ProtocolVersion == IPC_PROTOCOL_VERSION_1)
            {
                writer.Write((byte)ipc.ExchangeType);
                // The length is the UTF-8 byte count, not the character count: "é" is one
                // character but two bytes.
                writer.Write(BitConverter.GetBytes(data.Length), 0, 4);
                // The invoke id must parse as a GUID; an abort carries the empty GUID.
                var invokeId = new Guid(ipc.InvokeID);
                writer.Write(invokeId.ToByteArray(), 0, GUID_LENGTH);
                writer.Write(data, 0, data.Length);
            }
            else
            {
                throw new InvalidOperationException("Invalid protocol version for IPC to COM");
            }
        }

        /// <summary>
        /// These four wrappers only pick the exchange type. Nothing is sent until the loop's next
        /// pass.
        /// </summary>
        internal void ConnectRequest(string invokeId, string fieldbusFrame)
        {
            HandleRequest(invokeId, fieldbusFrame, IpcExchangeType.Connection);
        }

        internal void Abort(string fieldbusFrame)
        {
            HandleRequest(Guid.Empty.ToString(), fieldbusFrame, IpcExchangeType.Abort);
        }

        internal void TransactionRequest(string invokeId, string fieldbusFrame)
        {
            HandleRequest(invokeId, fieldbusFrame, IpcExchangeType.Transaction);
        }

        internal void DisconnectRequest(string invokeId, string fieldbusFrame)
        {            
            HandleRequest(invokeId, fieldbusFrame, IpcExchangeType.Disconnection);
        }

        /// <summary>
        /// Writes a timestamped log entry first and ignores any failure, then queues the message
        /// under the lock. The method returns before anything is sent, so a later send failure
        /// never reaches the caller.
        /// </summary>
        private void HandleRequest(string invokeId, string fieldbusFrame, IpcExchangeType exchangeType)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(new FileStream(@"C:\Temp\ipc_logger.txt", FileMode.Append)))
                {
                    w.WriteLine("HandleRequest ( "+DateTime.Now.TimeOfDay.ToString()+" ) = " + invokeId);
                    w.WriteLine(fieldbusFrame);
                }
            }
            catch (Exception)
            {
            }
            lock (_lockOutgoing)
            {
                IpcExchangeContainer ipc = new IpcExchangeContainer() { ProtocolVersion = IPC_PROTOCOL_VERSION_1, ExchangeType = exchangeType, InvokeID = invokeId, FieldbusFrame = fieldbusFrame };
                _outgoingExchanges.Add(ipc);
            }
        }
    }
}
