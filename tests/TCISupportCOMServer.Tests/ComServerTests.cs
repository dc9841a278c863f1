using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Xunit;

namespace TCISupportCOMServer.Tests
{
    public class ComServerTests
    {
        [Fact]
        public void GetSupportedProtocolsNamesProfinetIO()
        {
            XmlDocument document = new XmlDocument();
            // LoadXml throws on a malformed string, so the test also fails when the result is not
            // well-formed XML.
            document.LoadXml(new ComServer().GetSupportedProtocols());

            Assert.Equal("FDT", document.DocumentElement.LocalName);
            // The namespace declarations are read as plain attributes, so the prefixes must match
            // exactly, not only the namespace URIs.
            Assert.Equal("x-schema:DTMProtocolsSchema.xml", document.DocumentElement.GetAttribute("xmlns"));
            Assert.Equal("x-schema:FDTDataTypesSchema.xml", document.DocumentElement.GetAttribute("xmlns:fdt"));
            // The "*" matches BusCategory in any namespace, and Assert.Single fails on zero
            // matches or on more than one.
            XmlElement busCategory = Assert.Single(document.GetElementsByTagName("BusCategory", "*").Cast<XmlElement>());
            Assert.Equal("Profinet IO", busCategory.GetAttribute("busCategory"));
        }

        [Fact]
        public void ComIdentitiesEqualTheContract()
        {
            Assert.Equal(Contract.ServerClassGuid, typeof(ComServer).GetCustomAttribute<GuidAttribute>().Value);
            Assert.Equal(Contract.ProgId, typeof(ComServer).GetCustomAttribute<ProgIdAttribute>().Value);
            Assert.Equal(Contract.ProgId, Contract.GetProgID());
            Assert.Equal(Contract.ServerInterfaceGuid, typeof(IFdtCommunication).GetCustomAttribute<GuidAttribute>().Value);
            Assert.Equal(Contract.ServerInterfaceEventsGuid, typeof(IFdtCommunicationEvents).GetCustomAttribute<GuidAttribute>().Value);
        }
    }

    /// <summary>
    /// The TCI stand-in from stubs/, started as a process on the port that the .ini beside the
    /// library names.
    /// </summary>
    public sealed class TciServerFixture : IDisposable
    {
        public const int Port = 63552;
        /// <summary>
        /// The path is the server assembly's path with its extension swapped, so
        /// TCISupportCOMServer.dll becomes TCISupportCOMServer.ini in the same folder.
        /// </summary>
        public static readonly string IniPath = Path.ChangeExtension(typeof(ComServer).Assembly.Location, ".ini");
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public TciServerFixture()
        {
            WriteIni(Port.ToString());
            _process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TciServer.exe") + "\" " + Port) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true } };
            // Each output line is stored under the lock and waiters are pulsed. At end of output
            // e.Data is null, which is why WaitForLine skips null entries.
            _process.OutputDataReceived += (sender, e) => { lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.Start();
            _process.BeginOutputReadLine();
            // The constructor blocks until the listener is up, so no test can connect too early.
            WaitForLine("listening on");
        }

        public static void WriteIni(string comPort)
        {
            // The value is written exactly as given, padded with spaces, so a non-numeric port
            // such as "abc" can be stored too.
            File.WriteAllText(IniPath, "[configuration]\n  comport = " + comPort + "  \n");
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void WaitForLine(string text)
        {
            lock (_lines)
            {
                // The search covers every line seen since the process started, so a line printed
                // during an earlier test also counts. Monitor.Wait releases the lock while it
                // waits and returns false after 10 seconds, which fails the test.
                while (_lines.Any(line => line != null && line.Contains(text)) == false)
                {
                    Assert.True(Monitor.Wait(_lines, 10000), "stand-in never printed: " + text);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            File.Delete(IniPath);
        }
    }

    [CollectionDefinition("TciServer")]
    public class TciServerCollection : ICollectionFixture<TciServerFixture> { }

    /// <summary>
    /// Records the callbacks, as a frame receives them.
    /// </summary>
    public class Recorder : IFdtCommunicationEvents
    {
        private readonly List<string> _calls = new List<string>();

        public void OnAbort(string communicationReference) { Add("Abort " + communicationReference); }
        public void OnConnectResponse(string invokeId, string response) { Add("Connect " + invokeId + " " + response); }
        public void OnDisconnectResponse(string invokeId, string response) { Add("Disconnect " + invokeId + " " + response); }
        public void OnTransactionResponse(string invokeId, string response) { Add("Transaction " + invokeId + " " + response); }

        private void Add(string call)
        {
            // Pulsing under the lock wakes any WaitFor call that is blocked until enough calls
            // arrive.
            lock (_calls) { _calls.Add(call); Monitor.PulseAll(_calls); }
        }

        /// <summary>
        /// Returns a copy once at least count calls exist, and the copy may hold more than count.
        /// That lets a second call with the same count detect callbacks that arrived late.
        /// </summary>
        public List<string> WaitFor(int count)
        {
            lock (_calls)
            {
                while (_calls.Count < count)
                {
                    Assert.True(Monitor.Wait(_calls, 10000), "callbacks so far: " + string.Join("; ", _calls));
                }
                return _calls.ToList();
            }
        }
    }

    [Collection("TciServer")]
    public class TciServerTests
    {
        private readonly TciServerFixture _tciServer;
        private readonly ComServer _server = new ComServer();
        private readonly Recorder _recorder = new Recorder();

        public TciServerTests(TciServerFixture tciServer)
        {
            _tciServer = tciServer;
        }

        private string Connect()
        {
            string id = Guid.NewGuid().ToString();
            Assert.True(_server.ConnectRequest(_recorder, id, "", "connect-frame"));
            Assert.Equal("Connect " + id + " connect-frame", _recorder.WaitFor(1)[0]);
            return id;
        }

        [Fact]
        public void RequestsGetTheirResponsesInOrder()
        {
            string connectId = Connect();
            string[] ids = { Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };

            Assert.True(_server.TransactionRequest(ids[0], "first"));
            // The "ä" checks that text outside ASCII survives the UTF-8 framing in both
            // directions.
            Assert.True(_server.TransactionRequest(ids[1], "second ä"));
            Assert.True(_server.DisconnectRequest(ids[2], "bye"));

            Assert.Equal(new[] { "Connect " + connectId + " connect-frame", "Transaction " + ids[0] + " first", "Transaction " + ids[1] + " second ä", "Disconnect " + ids[2] + " bye" }, _recorder.WaitFor(4));
        }

        [Fact]
        public void ServerAbortReachesOnAbort()
        {
            Connect();
            _tciServer.Send("abort device lost");

            Assert.Contains("Abort device lost", _recorder.WaitFor(2));
        }

        [Fact]
        public void AbortFromTheFrameReachesTheServerAndKeepsTheLink()
        {
            Connect();
            _server.Abort("stop now");
            _tciServer.WaitForLine("received Abort " + Guid.Empty + " stop now");

            string id = Guid.NewGuid().ToString();
            Assert.True(_server.TransactionRequest(id, "after abort"));
            Assert.Equal("Transaction " + id + " after abort", _recorder.WaitFor(2)[1]);
        }

        [Fact]
        public void ServerAbortAfterDisconnectIsDroppedAndKeepsTheLink()
        {
            Connect();
            Assert.True(_server.DisconnectRequest(Guid.NewGuid().ToString(), "bye"));
            _recorder.WaitFor(2);
            _tciServer.Send("abort after disconnect");
            _tciServer.WaitForLine("sent Abort " + Guid.Empty + " after disconnect");
            Thread.Sleep(300);

            string id = Guid.NewGuid().ToString();
            Assert.True(_server.TransactionRequest(id, "still linked"));
            _tciServer.WaitForLine("received Transaction " + id + " still linked");
        }

        [Fact]
        public void RequestsWithoutConnectionFailAndEmptyFramesAreDropped()
        {
            // Before any connect, requests return false. Abort has no return value and is called
            // only to see that it neither throws nor produces a callback.
            Assert.False(_server.TransactionRequest(Guid.NewGuid().ToString(), "too early"));
            Assert.False(_server.DisconnectRequest(Guid.NewGuid().ToString(), "too early"));
            _server.Abort("too early");

            Connect();
            Assert.True(_server.TransactionRequest(Guid.NewGuid().ToString(), ""));
            string id = Guid.NewGuid().ToString();
            Assert.True(_server.TransactionRequest(id, "next"));

            List<string> calls = _recorder.WaitFor(2);
            // After the pause, WaitFor(2) returns every callback so far, so the test fails if the
            // empty frame, or anything else, produced an extra one.
            Thread.Sleep(300);
            Assert.Equal(new[] { calls[0], "Transaction " + id + " next" }, _recorder.WaitFor(2));
        }

        [Fact]
        public void PortComesFromTheIniBesideTheLibrary()
        {
            try
            {
                TciServerFixture.WriteIni("abc");
                // A non-numeric port makes ConnectRequest return false.
                Assert.False(_server.ConnectRequest(_recorder, Guid.NewGuid().ToString(), "", "x"));
                // Nothing listens there: the loop ends, and requests fail until the next connect.
                TciServerFixture.WriteIni((TciServerFixture.Port + 1).ToString());
                // Connecting to a port with no listener still returns true. The loop then retries
                // for at most 100 × 100 ms, about 10 seconds, until requests start to fail.
                Assert.True(_server.ConnectRequest(_recorder, Guid.NewGuid().ToString(), "", "x"));
                for (int i = 0; i < 100 && _server.TransactionRequest(Guid.NewGuid().ToString(), "lost"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.False(_server.TransactionRequest(Guid.NewGuid().ToString(), "lost"));
            }
            finally
            {
                TciServerFixture.WriteIni(TciServerFixture.Port.ToString());
            }
            // The stand-in listens only on the port the .ini names, not on 63551.
            Connect();
        }
    }
}
