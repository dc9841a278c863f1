// Stand-in for the TCI server, the program that talks to the fieldbus devices; that side is not
// rebuilt here. It speaks the same framing as the COM server's client and echoes each request's
// frame back in place of a device. A line "abort <frame>" on standard input sends an Abort message
// to every connected client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TciServer
{
    public static class Program
    {
        private static readonly List<NetworkStream> _clients = new List<NetworkStream>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 63551;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("abort "))
                {
                    lock (_clients)
                    {
                        foreach (NetworkStream stream in _clients.ToArray())
                        {
                            Send(stream, 4, Guid.Empty, line.Substring(6));
                        }
                    }
                }
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (BinaryReader reader = new BinaryReader(stream))
            {
                lock (_clients) _clients.Add(stream);
                try
                {
                    while (true)
                    {
                        if (reader.ReadByte() != 1) throw new InvalidDataException("unknown protocol version");
                        byte type = reader.ReadByte();
                        int length = reader.ReadInt32();
                        Guid invokeId = new Guid(reader.ReadBytes(16));
                        byte[] data = reader.ReadBytes(length);
                        if (data.Length < length) throw new EndOfStreamException();
                        string frame = Encoding.UTF8.GetString(data);
                        Print("received", type, invokeId, frame);
                        // Connection, Disconnection and Transaction are answered with their own frame.
                        if (type >= 1 && type <= 3)
                        {
                            lock (_clients) Send(stream, type, invokeId, frame);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("client gone: " + e.Message);
                }
                lock (_clients) _clients.Remove(stream);
            }
        }

        // The whole message goes out in one write.
        private static void Send(NetworkStream stream, byte type, Guid invokeId, string frame)
        {
            byte[] data = Encoding.UTF8.GetBytes(frame);
            MemoryStream message = new MemoryStream();
            message.WriteByte(1);
            message.WriteByte(type);
            message.Write(BitConverter.GetBytes(data.Length), 0, 4);
            message.Write(invokeId.ToByteArray(), 0, 16);
            message.Write(data, 0, data.Length);
            try
            {
                stream.Write(message.ToArray(), 0, (int)message.Length);
                Print("sent", type, invokeId, frame);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Console.WriteLine("send failed: " + e.Message);
            }
        }

        private static void Print(string direction, byte type, Guid invokeId, string frame)
        {
            string[] types = { "Unknown", "Connection", "Disconnection", "Transaction", "Abort" };
            Console.WriteLine(direction + " " + (type < types.Length ? types[type] : type.ToString()) + " " + invokeId + " " + frame);
        }
    }
}
