/*
 * Runs TaurusClient end to end against a GameServer that each test starts on two free loopback
 * ports, one for TCP and one for HTTP. xUnit builds a new instance per test, so the constructor
 * starts a server and Dispose stops it. Replies and events only reach the test when
 * NetManager.processEvents runs, so pump calls it in a loop until a condition holds or time runs
 * out. Because NetManager keeps its clients and TIMEOUT_TIME in static state, Dispose kills every
 * connection and resets the timeout. Some tests use a bare TcpListener to act as a silent server
 * or as one that splits its writes.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using taurus.server;
using Xunit;

// NetManager's client list is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace taurus.client.tests
{
    /// <summary>
    /// Through TaurusClient and NetManager.processEvents against the stand-in server.
    /// </summary>
    public class ClientTests : IDisposable
    {
        private readonly int _tcpPort = freePort();
        private readonly int _httpPort = freePort();
        private readonly GameServer _server;

        public ClientTests()
        {
            _server = new GameServer(_tcpPort, _httpPort);
            _server.start();
        }

        public void Dispose()
        {
            NetManager.killAllConnection();
            NetManager.TIMEOUT_TIME = 10;
            _server.stop();
        }

        private static int freePort()
        {
            // Binding port 0 lets the system pick a port. The listener stops at once, so the port
            // is free only at that moment; it serves either the server or, in the failure tests,
            // as a port nobody listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void pump(Func<bool> done, double seconds = 5)
        {
            var watch = Stopwatch.StartNew();
            // pump returns quietly when time runs out, and the caller's assertions then report
            // what did not arrive. The condition is checked before each pump.
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                NetManager.processEvents();
                Thread.Sleep(5);
            }
        }

        private static SocketCode? connect(TaurusClient client)
        {
            SocketCode? code = null;
            // The listener is added before connect so the Connect event cannot be missed; null
            // comes back if no event arrives within 5 seconds.
            client.addEventListener(NetClientEvent.Connect, (evt) => code = (SocketCode)evt.getParameter("code"));
            client.connect();
            pump(() => code != null);
            return code;
        }

        private TaurusClient connected()
        {
            var client = new TaurusClient("127.0.0.1:" + _tcpPort, "game");
            Assert.Equal(SocketCode.Connect, connect(client));
            Assert.True(client.isConnected());
            return client;
        }

        private static MessageResponse call(Func<Action<MessageResponse>, Message> send)
        {
            MessageResponse response = null;
            // send gets the callback to hand to the client, and pump runs until that callback has
            // stored the response.
            send((r) => response = r);
            pump(() => response != null);
            Assert.NotNull(response);
            return response;
        }

        private static TObject param(string text)
        {
            var p = TObject.newInstance();
            p.putString("text", text);
            // An int beside the string checks that a second type survives the round trip.
            p.putInt("n", 7);
            return p;
        }

        [Fact]
        public void tcpRequestsAreAnsweredByTheServer()
        {
            var client = connected();
            var echo = call((cb) => client.send("echo", param("hi"), cb));
            Assert.Equal(0, echo.returnCode);
            Assert.Equal("hi", echo.messageData.param.getString("text"));
            Assert.Equal(7, echo.messageData.param.getInt("n"));

            var text = call((cb) => client.sendText("echo", "{\"a\":[1,\"b\"]}", cb));
            Assert.Equal(0, text.returnCode);
            // textParam is compared as exact text, so the JSON that comes back must match the
            // compact text that was sent, character for character.
            Assert.Equal("{\"a\":[1,\"b\"]}", text.messageData.textParam);

            // The server answers an unknown command with UNKNOWN_COMMAND; the test only asks for a
            // non-zero code.
            Assert.NotEqual(0, call((cb) => client.send("nosuchcommand", param("hi"), cb)).returnCode);

            // Over 100 bytes: compressed both ways.
            string big = new string('x', 300) + "é" + new string('y', 300);
            Assert.Equal(big, call((cb) => client.send("echo", param(big), cb)).messageData.param.getString("text"));
        }

        [Fact]
        public void broadcastReachesEachListenerUntilRemoved()
        {
            var client = connected();
            int first = 0, second = 0;
            // Kept in a variable because removeEventListener needs the same delegate instance that
            // was added.
            IEventListener one = (evt) => first++;
            client.addEventListener(NetClientEvent.OnEvent, one);
            client.addEventListener(NetClientEvent.OnEvent, (evt) =>
            {
                Assert.Equal("broadcast", ((Message)evt.getParameter("msg")).command);
                Assert.Equal("hi", ((Message)evt.getParameter("msg")).param.getString("text"));
                second++;
            });
            call((cb) => client.send("broadcast", param("hi"), cb));
            // The reply callback can run before the event arrives, so this waits for the event
            // itself.
            pump(() => second == 1);
            client.removeEventListener(NetClientEvent.OnEvent, one);
            call((cb) => client.send("broadcast", param("hi"), cb));
            pump(() => second == 2);
            Assert.Equal(1, first);
            Assert.Equal(2, second);
        }

        [Fact]
        public void closedPortReportsExceptionOnConnectAndDropsTheClient()
        {
            // freePort gives a port with no listener, so the connection is refused.
            var client = new TaurusClient("127.0.0.1:" + freePort(), "game");
            Assert.Equal(SocketCode.ExceptionOnConnect, connect(client));
            Assert.False(client.isConnected());
            NetManager.processEvents();
            Assert.Null(NetManager.getNetClient(client.getId()));
        }

        [Fact]
        public void silentServerTimesOutWhileAnsweredPingsKeepAClient()
        {
            // Lowered so the silent connection times out within the 6-second pump below; Dispose
            // sets it back to 10.
            NetManager.TIMEOUT_TIME = 1;
            // The system completes the TCP handshake for this listener, but nothing accepts or
            // answers, so the client connects and then hears nothing.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var live = connected();
                var client = new TaurusClient("127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, "game");
                SocketCode? last = null;
                client.addEventListener(NetClientEvent.Connect, (evt) => last = (SocketCode)evt.getParameter("code"));
                client.connect();
                pump(() => last == SocketCode.TimeoutDisconnect, 6);
                Assert.Equal(SocketCode.TimeoutDisconnect, last);
                // Pumps a full second more with a condition that never holds, giving the live
                // client, whose pings GameServer answers, time in which a timeout would show.
                pump(() => false, 1);
                Assert.True(live.isConnected());
                Assert.Same(live, NetManager.getNetClient(live.getId()));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void everyQueuedSendRunsWhileTheSendThreadIsBusy()
        {
            var threads = new ThreadManager();
            threads.start();
            int sent = 0;
            // 200000 sends are queued from many threads at once. Each callback only counts, using
            // Interlocked because it may run on a thread other than the test's.
            Parallel.For(0, 200000, (i) => threads.enqueueSend((msg) => Interlocked.Increment(ref sent), null));
            pump(() => Volatile.Read(ref sent) == 200000);
            threads.stop();
            Assert.Equal(200000, Volatile.Read(ref sent));
        }

        [Fact]
        public void killConnectionEndsOneClient()
        {
            var first = connected();
            var second = connected();
            NetManager.killConnection(first.getId());
            Assert.Null(NetManager.getNetClient(first.getId()));
            Assert.False(first.isConnected());
            // The other client still gets an answer, so the kill ended only the named client.
            Assert.Equal(0, call((cb) => second.send("echo", param("hi"), cb)).returnCode);
        }

        [Fact]
        public void splitAndJoinedPacketsAreRead()
        {
            var raw = new TcpListener(IPAddress.Loopback, 0);
            raw.Start();
            var serverThread = new Thread(() =>
            {
                using (var stream = raw.AcceptTcpClient().GetStream())
                {
                    Packet request;
                    // Packets other than a request, such as pings, are read and skipped.
                    do
                        request = GameServer.readPacket(stream);
                    while (request.actionID != SystemController.ACTION_REQUST_CMD);
                    var reply = TObject.newInstance();
                    reply.putInt(SystemController.REQUEST_RESULT, 0);
                    // The request's gid is copied into the reply, as GameServer does, so the
                    // client can match the reply to its send.
                    reply.putInt(SystemController.REQUEST_GID, request.parameters.getInt(SystemController.REQUEST_GID));
                    var evt = TObject.newInstance();
                    evt.putString(SystemController.REQUEST_CMD, "joined");
                    var data = new ByteArray();
                    // The reply and the event go into one buffer, so they arrive joined on the
                    // stream.
                    data.writeBytes(packet(SystemController.ACTION_REQUST_CMD, reply));
                    data.writeBytes(packet(SystemController.ACTION_EVENT_CMD, evt));
                    // The size split across two reads, then the rest of one packet and a whole one.
                    stream.Write(data.bytes, 0, 3);
                    // The three bytes are the header byte and half of the four-byte size; the
                    // pause makes them likely to reach the client in a read of their own.
                    Thread.Sleep(200);
                    stream.Write(data.bytes, 3, data.length - 3);
                    // Keeps the connection open long enough for the client to read both packets
                    // before the using block closes it.
                    Thread.Sleep(1000);
                }
            });
            serverThread.Start();
            try
            {
                var client = new TaurusClient("127.0.0.1:" + ((IPEndPoint)raw.LocalEndpoint).Port, "game");
                string evtCommand = null;
                client.addEventListener(NetClientEvent.OnEvent, (evt) => evtCommand = ((Message)evt.getParameter("msg")).command);
                Assert.Equal(SocketCode.Connect, connect(client));
                Assert.Equal(0, call((cb) => client.send("echo", null, cb)).returnCode);
                pump(() => evtCommand != null);
                Assert.Equal("joined", evtCommand);
            }
            finally
            {
                serverThread.Join();
                raw.Stop();
            }
        }

        private static byte[] packet(int action, ITObject parameters)
        {
            var p = new Packet();
            p.actionID = action;
            p.parameters = parameters;
            return PacketHandler.toBytes(p, 100);
        }

        [Fact]
        public void webRequestsAreAnsweredByTheServer()
        {
            var client = new TaurusClient("http://127.0.0.1:" + _httpPort + "/", "game", ConnectionProtocol.Web);
            // Each web request then carries s1 under CONNECT_TOKE, which the server only logs.
            client.setSession("s1");
            var echo = call((cb) => client.send("echo", param("hi"), cb));
            Assert.Equal(0, echo.returnCode);
            Assert.Equal("hi", echo.messageData.param.getString("text"));
            var text = call((cb) => client.sendText("echo", "{\"a\":1}", cb));
            Assert.Equal(0, text.returnCode);
            Assert.Equal("{\"a\":1}", text.messageData.textParam);
            Assert.NotEqual(0, call((cb) => client.send("nosuchcommand", param("hi"), cb)).returnCode);

            // Nothing listens on this port, so HttpClient reports ERROR_CODE, -1.
            var nowhere = new TaurusClient("http://127.0.0.1:" + freePort() + "/", "game", ConnectionProtocol.Web);
            Assert.NotEqual(0, call((cb) => nowhere.send("echo", param("hi"), cb)).returnCode);
        }
    }
}
