// Stand-in game server, for the example and the tests: a game's real server is not rebuilt here.
// Over TCP it speaks the library's wire format: a ping is answered with a ping, and a request
// ($c, $p, $gi) with action 1 {$r, $gi, $p}: "echo" gives $r 0 and the same $p, "broadcast" the
// same and also an event (action 2, {$c, $p}) to every client connected, any other command
// $r UNKNOWN_COMMAND. Over HTTP it answers a POST of {$c, $p, $t} with {$r, $p} the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using taurus.client;

namespace taurus.server
{
    public class GameServer
    {
        public const int UNKNOWN_COMMAND = 1;
        private const int COMPRESSION = 100;

        private readonly TcpListener _listener;
        private readonly HttpListener _http = new HttpListener();
        private readonly List<NetworkStream> _clients = new List<NetworkStream>();

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: server TCP_PORT HTTP_PORT");
                Environment.Exit(2);
            }
            var server = new GameServer(int.Parse(args[0]), int.Parse(args[1]));
            server.start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0] + " (TCP) and http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public GameServer(int tcpPort, int httpPort)
        {
            _listener = new TcpListener(IPAddress.Loopback, tcpPort);
            _http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        }

        public void start()
        {
            _listener.Start();
            _http.Start();
            run(acceptTcp);
            run(acceptHttp);
        }

        public void stop()
        {
            _listener.Stop();
            _http.Close();
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
            }
        }

        private static void run(ThreadStart start)
        {
            var thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private void acceptTcp()
        {
            try
            {
                while (true)
                {
                    var stream = _listener.AcceptTcpClient().GetStream();
                    lock (_clients)
                        _clients.Add(stream);
                    run(() => serveTcp(stream));
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private void serveTcp(NetworkStream stream)
        {
            try
            {
                Packet packet;
                while ((packet = readPacket(stream)) != null)
                {
                    if (packet.actionID == SystemController.ACTION_PINGPONG)
                    {
                        send(stream, packet.actionID, null);
                        continue;
                    }
                    var request = packet.parameters;
                    string cmd = request.getString(SystemController.REQUEST_CMD);
                    var param = request.getTObject(SystemController.REQUEST_PARM);
                    Console.WriteLine("TCP request " + cmd + " param: " + (param != null ? param.toJson() : "null"));
                    var reply = answer(cmd, param);
                    reply.putInt(SystemController.REQUEST_GID, request.getInt(SystemController.REQUEST_GID));
                    send(stream, SystemController.ACTION_REQUST_CMD, reply);
                    if (cmd == "broadcast")
                        broadcast(cmd, param);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // the client went away
            }
            lock (_clients)
                _clients.Remove(stream);
            stream.Close();
        }

        /// <summary>
        /// Reads one whole packet; null when the stream has ended.
        /// </summary>
        public static Packet readPacket(Stream stream)
        {
            int header = stream.ReadByte();
            if (header < 0)
                return null;
            var size = new ByteArray(readExactly(stream, 4)).readInt();
            var body = new ByteArray(readExactly(stream, size));
            if ((header & PacketHandler.COMPRESSED) != 0)
                body.uncompress();
            var packet = new Packet();
            packet.actionID = body.readByte();
            if (body.bytesAvailable > 0)
                packet.parameters = TObject.newFromBinary(body);
            return packet;
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            var data = new byte[count];
            stream.ReadExactly(data, 0, count);
            return data;
        }

        private static TObject answer(string cmd, ITObject param)
        {
            var reply = TObject.newInstance();
            bool known = cmd == "echo" || cmd == "broadcast";
            reply.putInt(SystemController.REQUEST_RESULT, known ? 0 : UNKNOWN_COMMAND);
            if (known && param != null)
                reply.putTObject(SystemController.REQUEST_PARM, param);
            return reply;
        }

        private void broadcast(string cmd, ITObject param)
        {
            var evt = TObject.newInstance();
            evt.putString(SystemController.REQUEST_CMD, cmd);
            if (param != null)
                evt.putTObject(SystemController.REQUEST_PARM, param);
            lock (_clients)
            {
                foreach (var client in _clients)
                    send(client, SystemController.ACTION_EVENT_CMD, evt);
            }
        }

        private static void send(NetworkStream stream, int action, ITObject parameters)
        {
            var packet = new Packet();
            packet.actionID = action;
            packet.parameters = parameters;
            var data = PacketHandler.toBytes(packet, COMPRESSION);
            lock (stream)
            {
                try
                {
                    stream.Write(data, 0, data.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // the client went away; its own thread removes it
                }
            }
        }

        private void acceptHttp()
        {
            try
            {
                while (true)
                {
                    var context = _http.GetContext();
                    run(() => serveHttp(context));
                }
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                // stopped
            }
        }

        private static void serveHttp(HttpListenerContext context)
        {
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            var request = TObject.newFromJson(text);
            string cmd = request.getString(SystemController.REQUEST_CMD);
            var param = request.getTObject(SystemController.REQUEST_PARM);
            Console.WriteLine("HTTP request " + cmd + " session: " + request.getString(SystemController.CONNECT_TOKE)
                + " param: " + (param != null ? param.toJson() : "null"));
            var data = Encoding.UTF8.GetBytes(answer(cmd, param).toJson());
            context.Response.ContentType = "application/json";
            try
            {
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                // the client went away
            }
        }
    }
}
