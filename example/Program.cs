// Drives the library the way a game does, against the stand-in server (stubs/server): one client
// over TCP and one over HTTP, pumped by NetManager.processEvents() until every answer is in.
using System;
using System.Diagnostics;
using System.Threading;

using taurus.client;

namespace taurus.example
{
    /// <summary>
    /// The lambdas below capture c and name, so each client's listeners print and send for that
    /// client.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Answers and events still expected: answer() and the TCP broadcast raise it, each answer
        /// callback and each OnEvent lowers it, and the wait loop below runs until it reaches zero.
        /// </summary>
        private static int _pending;
        /// <summary>
        /// Set by the Connect listener of either client whatever the code, so the loop stops
        /// waiting for a connection report once any arrives.
        /// </summary>
        private static bool _tcpAnswered;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: example HOST:TCP_PORT HTTP_URL");
                // Exit codes: 2 for wrong arguments, 1 when answers are missing or TCP is not
                // connected, 0 otherwise.
                return 2;
            }
            NetManager.debug_print = false;
            var tcp = new TaurusClient(args[0], "example", ConnectionProtocol.Tcp);
            var web = new TaurusClient(args[1], "example", ConnectionProtocol.Web);
            web.setSession("example-session");
            foreach (var client in new[] { tcp, web })
            {
                var c = client;
                string name = c.getProtocol().ToString();
                c.addEventListener(NetClientEvent.Connect, (evt) =>
                {
                    var code = (SocketCode)evt.getParameter("code");
                    Console.WriteLine(name + " connect: " + code);
                    _tcpAnswered = true;
                    // Only a successful connect sends; a failure code is printed and nothing else
                    // happens.
                    if (code == SocketCode.Connect)
                        sendAll(c, name);
                });
                c.addEventListener(NetClientEvent.OnEvent, (evt) =>
                {
                    var msg = (Message)evt.getParameter("msg");
                    Console.WriteLine(name + " event " + msg.command + ": " + msg.textParam);
                    // Lowers the count raised for the broadcast's event in sendAll.
                    _pending--;
                });
                c.connect();
            }
            // A web client counts as connected at once; the TCP client sends once it has connected.
            sendAll(web, "Web");

            var watch = Stopwatch.StartNew();
            // Listeners and answer callbacks run only inside processEvents on this thread, so the
            // counters need no lock; for example TCP expects echo, echo (text), broadcast, its
            // event and nosuchcommand (5) and Web expects 3, so _pending peaks at 8 and the loop
            // ends at zero or after 10 seconds.
            while ((!_tcpAnswered || _pending > 0) && watch.Elapsed.TotalSeconds < 10)
            {
                NetManager.processEvents();
                Thread.Sleep(10);
            }
            Console.WriteLine("Tcp average ping: " + tcp.getAveragePingTime() + " ms, Web average round trip: " + web.getAveragePingTime() + " ms");
            // Read before killAllConnection, which closes both clients.
            bool ok = _pending == 0 && tcp.isConnected();
            NetManager.killAllConnection();
            if (_pending > 0)
                Console.WriteLine(_pending + " answers did not come in time");
            return ok ? 0 : 1;
        }

        private static void sendAll(TaurusClient client, string name)
        {
            var param = TObject.newInstance();
            param.putString("name", "player1");
            param.putInt("level", 7);
            param.putDouble("score", 98.5);
            param.putBool("ready", true);
            // Each answer() call raises _pending before its request goes out.
            client.send("echo", param, answer(name, "echo"));
            client.sendText("echo", "{\"text\":\"hello\",\"count\":3}", answer(name, "echo (text)"));
            if (client.getProtocol() == ConnectionProtocol.Tcp)
            {
                client.send("broadcast", param, answer(name, "broadcast"));
                _pending++; // the broadcast's event
            }
            // A command the server lacks; only the nonzero returnCode is printed for it.
            client.send("nosuchcommand", param, answer(name, "nosuchcommand"));
        }

        private static Action<MessageResponse> answer(string name, string what)
        {
            _pending++;
            return (response) =>
            {
                Console.WriteLine(name + " " + what + " -> returnCode " + response.returnCode
                    + (response.returnCode == 0 ? ", param " + response.messageData.textParam : ""));
                _pending--;
            };
        }
    }
}
