/*
 * Runs one TCP connection: connect splits "host:port" and starts a background thread that
 * connects, marks the state Connected, starts the LagMonitor's pings and feeds each read into the
 * PacketHandler. Status codes from that thread are queued as actions, and processEvent, called on
 * the game's thread, first checks the SystemController's timeout and then runs everything queued,
 * so onConnect fires there. _writeLock is shared by writes, the end of connecting and closing, so
 * a close can't interleave with a write or with the switch to Connected. Requests go out through
 * the SystemController, which the engine owns together with the packet handler and the lag
 * monitor.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security;
using System.Threading;

namespace taurus.client
{
    /// <summary>
    /// The TCP layer. Connecting and receiving run on a background thread; what they report is
    /// queued and runs on the game's thread in processEvent.
    /// </summary>
    public class SocketEngine : ISocketLayer
    {
        internal readonly TaurusClient _client;
        internal readonly SystemController _controller;
        internal readonly PacketHandler _packetHandler;
        internal readonly LagMonitor _lagMonitor;
        internal Action<Message> _onEvent;

        private Action<SocketCode> _onConnect;
        /// <summary>
        /// Work from the background thread waiting for processEvent; every access locks on the
        /// queue itself.
        /// </summary>
        private readonly Queue<Action> _dispatchQueue = new Queue<Action>();
        private readonly object _writeLock = new object();
        /// <summary>
        /// Volatile because the background thread writes it and processEvent reads it on the game's
        /// thread.
        /// </summary>
        private volatile SocketState _state = SocketState.Disconnected;
        private TcpClient _socket;
        private NetworkStream _stream;
        private string _session;

        public SocketEngine(TaurusClient client)
        {
            this._client = client;
            this._controller = new SystemController(this);
            this._packetHandler = new PacketHandler(this);
            this._lagMonitor = new LagMonitor(this);
        }

        /// <summary>
        /// ip is "host:port". Returns at once; Connect, or the reason it failed, is reported
        /// through processEvent.
        /// </summary>
        public void connect(String ip, String game)
        {
            int colon = ip.LastIndexOf(':');
            string host = ip.Substring(0, colon);
            int port = int.Parse(ip.Substring(colon + 1));
            // Set before the thread starts, so run can tell that disconnect() was called while
            // connecting.
            _state = SocketState.Connecting;
            _socket = new TcpClient();
            // Turns off Nagle's algorithm, so small packets such as pings go out at once.
            _socket.NoDelay = true;
            var thread = new Thread(() => run(host, port));
            // A background thread does not keep the process alive after Main returns.
            thread.IsBackground = true;
            thread.Start();
        }

        private void run(string host, int port)
        {
            try
            {
                _socket.Connect(host, port);
                _stream = _socket.GetStream();
            }
            catch (Exception e)
            {
                _state = SocketState.Disconnected;
                // A failed connect is queued and the method returns, so no read loop or ping
                // starts.
                enqueueStatusCallback(e is SecurityException ? SocketCode.SecurityExceptionOnConnect : SocketCode.ExceptionOnConnect);
                return;
            }
            lock (_writeLock)
            {
                // disconnect() may have been called while connecting.
                if (_state != SocketState.Connecting)
                {
                    _socket.Close();
                    return;
                }
                // Done under the lock and before the state becomes Connected, so processEvent's
                // timeout check never sees Connected ahead of this call.
                _controller.refreshTime();
                _state = SocketState.Connected;
            }
            // Queued before reading starts; the listener sees it on the next processEvent.
            enqueueStatusCallback(SocketCode.Connect);
            _lagMonitor.start();
            // A read may hold part of a packet or several; PacketHandler keeps the partial state
            // between reads.
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    _packetHandler.onDataRead(buffer, count);
                }
                // Read returns 0 only when the server has closed its side.
                lost(SocketCode.DisconnectByServer);
            }
            catch (Exception)
            {
                // Also reached when close() shuts the socket under the loop; lost then finds the
                // state already Disconnected and reports nothing.
                lost(SocketCode.ExceptionOnReceive);
            }
        }

        /// <summary>
        /// Closes and reports code, unless the connection was already closed.
        /// </summary>
        private void lost(SocketCode code)
        {
            // The check and the close share one lock, so when several losses race, only the first
            // reports a code.
            lock (_writeLock)
            {
                if (_state != SocketState.Connected)
                    return;
                // Every caller shown holds _writeLock here.
                close();
            }
            enqueueStatusCallback(code);
        }

        private void close()
        {
            _state = SocketState.Disconnected;
            _lagMonitor.stop();
            if (_socket != null)
                _socket.Close();
        }

        internal void writeBytes(byte[] data)
        {
            // One lock for the send thread and the ping, so their packets don't interleave.
            lock (_writeLock)
            {
                try
                {
                    _stream.Write(data, 0, data.Length);
                }
                catch (Exception)
                {
                    // lost takes _writeLock again; Monitor lets the thread that already holds it
                    // enter.
                    lost(SocketCode.SendError);
                }
            }
        }

        internal void enqueueActionForDispatch(Action action)
        {
            lock (_dispatchQueue)
            {
                _dispatchQueue.Enqueue(action);
            }
        }

        internal void enqueueStatusCallback(SocketCode code)
        {
            enqueueActionForDispatch(() =>
            {
                if (_onConnect != null)
                    _onConnect(code);
            });
        }

        public void disconnect()
        {
            lock (_writeLock)
            {
                close();
            }
        }

        public void processEvent()
        {
            // Checked only while Connected and before the queue is drained, so a TimeoutDisconnect
            // reaches the listener in this same call.
            if (_state == SocketState.Connected && _controller.isTimeOut())
                lost(SocketCode.TimeoutDisconnect);
            Action[] actions;
            lock (_dispatchQueue)
            {
                // Copies and clears under the lock, so actions run without holding it and anything
                // they queue waits for the next call.
                actions = _dispatchQueue.ToArray();
                _dispatchQueue.Clear();
            }
            foreach (var action in actions)
            {
                action();
            }
        }

        public void write(Message msg)
        {
            _controller.sendRequest(msg);
        }

        public ConnectionProtocol getProtocol()
        {
            return ConnectionProtocol.Tcp;
        }

        public void setOnConnect(Action<SocketCode> onConnect)
        {
            _onConnect = onConnect;
        }

        public void setOnEvent(Action<Message> onEvent)
        {
            _onEvent = onEvent;
        }

        public int getAveragePingTime()
        {
            return _lagMonitor.getAveragePingTime();
        }

        public string getSession()
        {
            return _session;
        }

        public void setSession(string session)
        {
            _session = session;
        }
    }
}
