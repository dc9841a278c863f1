// Does the FDT frame's part: creates the COM server from its ProgId, drives it through
// IFdtCommunication with commands read from standard input, and prints every callback.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TCISupportCOMServer;

namespace FdtFrame
{
    public class Program : IFdtCommunicationEvents
    {
        public static void Main()
        {
            // As COM would: the class whose ProgId attribute names the server.
            Type serverType = typeof(Contract).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == Contract.GetProgID()));
            IFdtCommunication server = (IFdtCommunication)Activator.CreateInstance(serverType);
            Program events = new Program();

            string line;
            // The loop runs until standard input ends and ReadLine returns null, so commands can
            // come from a redirected file as well as from the keyboard.
            while ((line = Console.ReadLine()) != null)
            {
                // The count of 2 keeps every space after the first one in the frame. For example,
                // "transaction a b" gives the command "transaction" and the frame "a b". An empty
                // line gives the command "", which falls through to the help text.
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string frame = words.Length > 1 ? words[1] : "";
                // A new GUID is made for every line, even for commands that do not use it. Each
                // request therefore carries its own ID, and the matching callback prints that same
                // ID so reply and request can be paired.
                string invokeId = Guid.NewGuid().ToString();
                switch (words[0])
                {
                    case "protocols":
                        Console.WriteLine(server.GetSupportedProtocols());
                        break;
                    case "connect":
                        // The printed value is only what ConnectRequest returns right away. The
                        // device's answer arrives later through OnConnectResponse on the events
                        // object passed here.
                        Console.WriteLine("ConnectRequest " + invokeId + " returned " + server.ConnectRequest(events, invokeId, "", frame));
                        break;
                    case "transaction":
                        Console.WriteLine("TransactionRequest " + invokeId + " returned " + server.TransactionRequest(invokeId, frame));
                        break;
                    case "disconnect":
                        Console.WriteLine("DisconnectRequest " + invokeId + " returned " + server.DisconnectRequest(invokeId, frame));
                        break;
                    case "abort":
                        server.Abort(frame);
                        Console.WriteLine("Abort sent");
                        break;
                    case "sequence":
                        // The three sequence calls are made in this fixed order, and only
                        // SequenceEnd receives the frame typed after the command.
                        Console.WriteLine("SequenceBegin returned " + server.SequenceBegin());
                        Console.WriteLine("SequenceStart returned " + server.SequenceStart());
                        Console.WriteLine("SequenceEnd returned " + server.SequenceEnd(frame));
                        break;
                    default:
                        Console.WriteLine("commands: protocols, connect <frame>, transaction <frame>, disconnect <frame>, abort <frame>, sequence");
                        break;
                }
            }
            // Responses still on their way.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Each callback line starts with the callback's name, so callback output can be told apart
        /// from the "returned" lines that Main prints.
        /// </summary>
        public void OnAbort(string communicationReference)
        {
            Console.WriteLine("OnAbort " + communicationReference);
        }

        public void OnConnectResponse(string invokeId, string response)
        {
            Console.WriteLine("OnConnectResponse " + invokeId + " " + response);
        }

        public void OnDisconnectResponse(string invokeId, string response)
        {
            Console.WriteLine("OnDisconnectResponse " + invokeId + " " + response);
        }

        public void OnTransactionResponse(string invokeId, string response)
        {
            Console.WriteLine("OnTransactionResponse " + invokeId + " " + response);
        }
    }
}
