/*
 * Represents one client connection and hides whether it talks over TCP (SocketEngine) or HTTP
 * (HttpClient) behind ISocketLayer. Construction assigns an id, starts a ThreadManager send
 * thread, hooks the socket's connect and event callbacks to the EventDispatcher, and registers the
 * client with NetManager, whose processEvents later calls processEvent. Requests are queued on the
 * send thread, which calls the socket's write. A request's callback is wrapped so that it runs
 * only while its entry in _responseMap survives. killConnection clears listeners and pending
 * responses, stops the thread, disconnects and flags the client for removal.
 */
using System;
using System.Collections.Generic;

using taurus.client.http;

namespace taurus.client
{
	public class TaurusClient
	{
        /// <summary>
        /// A static counter shared by all clients: the first id is 1, and each construction takes
        /// the next one.
        /// </summary>
        static int _getValidID()
        {
            return ++_tempID;
        }

        private int    _id;
		private bool   _connect        = false;
        private string _gameId;
        private string _currentIp;

        private ISocketLayer _socket;

        private ThreadManager _threadManager;

        private EventDispatcher _dispatcher;

        private Dictionary<Message, Action<MessageResponse>> _responseMap;

        private static int _tempID;

        internal bool _kill = false;

        private int _protocolCompression = 100;

        /// <summary>
        /// Web clients count as connected at once. TCP clients count as connected only after the
        /// connect callback reports Connect.
        /// </summary>
        public TaurusClient(string host, string game, ConnectionProtocol protocol = ConnectionProtocol.Tcp )
        {
            ISocketLayer socket = null;
            switch (protocol)
            {
                case ConnectionProtocol.Tcp:
                    socket = new SocketEngine(this);
                    break;
                case ConnectionProtocol.Web:
                    socket = new HttpClient(host);
                    this._connect = true;
                    break;
                // Any other protocol value falls back to TCP.
                default:
                    socket = new SocketEngine(this);
                    break;
            }
            __initialize(host, game, socket);
        }

        /// <summary>
        /// With a supplied socket, _connect starts false whatever the socket's protocol, and it
        /// becomes true only once the connect callback reports Connect.
        /// </summary>
        public TaurusClient(string host, string game, ISocketLayer socket)
        {
            if(socket == null)
                throw new Exception("socket is null!");
            __initialize(host, game, socket);
        }

        /// <summary>
        /// 增加事件监听
        /// </summary>
        public void addEventListener(string eventType, IEventListener listener)
        {
            _dispatcher.addEventListener(eventType, listener);
        }

        /// <summary>
        /// 移除所有监听
        /// </summary>
        public void removeAllEventListener()
        {
            _dispatcher.removeAllEventListener();
        }

        /// <summary>
        /// 移除具体监听
        /// </summary>
        public void removeEventListener(string eventType, IEventListener listener)
        {
            _dispatcher.removeEventListener(eventType, listener);
        }

        private void __initialize(string host, string game, ISocketLayer socket)
        {
            // The id must exist before the final registration step, because NetManager keys its
            // registry by getId and rejects duplicates.
            this._id = _getValidID();
            this._dispatcher = new EventDispatcher();
            _responseMap = new Dictionary<Message, Action<MessageResponse>>();
            this._currentIp = host;
            this._gameId = game;
            this._threadManager = new ThreadManager();
            this._threadManager.start();
            this._socket = socket;
            this._socket.setOnConnect((code) =>
            {
                if (code == SocketCode.Connect)
                {
                    this._connect = true;
                }
                else
                {
                    // Any code other than Connect also sets _kill, so the next
                    // NetManager.processEvents drops this client; listeners still receive the
                    // Connect event with the code either way.
                    this._connect = false;
                    this._kill = true;
                }
                var e = new Event(NetClientEvent.Connect);
                e.setParameter("code", code);
                this._dispatcher.dispatchEvent(e);
            });
            this._socket.setOnEvent((msg) =>
            {
                // Events that arrive while the client is not connected are dropped without
                // reaching listeners or the log.
                if (this._connect)
                {
                    var e = new Event(NetClientEvent.OnEvent);
                    e.setParameter("msg", msg);
                    this._dispatcher.dispatchEvent(e);
                    if (NetManager.debug_print)
                    {
                        string pt = _socket.getProtocol() == ConnectionProtocol.Web ? "WEB" : "TCP";
                        string text = msg.textParam != null ? msg.textParam : msg.param != null ? msg.param.toJson() : "null";
                        Logger.debug("Event [" + pt + "->" + msg.command + "] data:" + text);
                    }
                }
            });
            NetManager.addNetClient(this);
        }

        //启动连接 
        public void connect()
        {
            _socket.connect(_currentIp, _gameId);
        }

        //关闭
        public void killConnection()
        {
            // Listeners are removed first so nothing is dispatched during teardown, and clearing
            // _responseMap makes any wrapped callback that still fires return without calling the
            // caller's code. Stopping the thread returns at once, and the thread finishes on its
            // own.
            this.removeAllEventListener();
            _responseMap.Clear();
            _threadManager.stop();
            _socket.disconnect();
            this._connect = false;
            this._kill = true;
        }

        protected void send(Message msg)
        {
            if (msg == null)
            {
                return;
            }
            if (NetManager.debug_print)
            {
                string pt = _socket.getProtocol() == ConnectionProtocol.Web ? "WEB":"TCP";

                string text = msg.textParam != null?msg.textParam : msg.param != null ? msg.param.toJson() : "null";
                pt = "Requst [" + pt + "->"+msg.command+"] ->param:"+text;
                Logger.debug(pt);
            }
            if (msg.callback != null)
            {
                // The caller's callback is stored under the message, and msg.callback is replaced
                // by a wrapper, so the Message returned by send and sendText holds the wrapper,
                // not the original. Example: sending with callback cb stores map[msg] = cb; when a
                // response for msg arrives, the wrapper finds cb, removes the entry and calls it.
                // If clearResponse ran first, the lookup fails and cb is never called.
                _responseMap[msg] = msg.callback;
                msg.callback = (MessageResponse response) =>
                {
                    Action<MessageResponse> call = null;
                    // The lookup uses response.messageData, so the socket layer must hand back the
                    // same Message object that was sent.
                    if (!_responseMap.TryGetValue(response.messageData, out call))
                        return;

                    if (NetManager.debug_print)
                    {
                        string pt = _socket.getProtocol() == ConnectionProtocol.Web ? "WEB" : "TCP";

                        string text = msg.textParam != null ? msg.textParam : msg.param != null ? msg.param.toJson() : "null";
                        pt = "Response [" + pt + "->" + msg.command + "] ->result:"+response.returnCode+" param:" + text;
                        Logger.debug(pt);
                    }

                    _responseMap.Remove(response.messageData);
                    call(response);
                };
            }
            // The write happens on the ThreadManager's background thread rather than the caller's,
            // so send returns before the request is written.
            _threadManager.enqueueSend(sendData, msg);
        }

        public Message send(string cmd, ITObject param, Action<MessageResponse> callback)
        {
            var msg = new Message();
            msg.command = cmd;
            msg.param = param;
            msg.callback = callback;
            // With useText false, SystemController.newRequest uses param rather than textParam;
            // sendText sets it to true so the text is parsed as JSON instead.
            msg.useText = false;
            this.send(msg);
            return msg;
        }
        public Message sendText(string cmd, string text, Action<MessageResponse> callback)
        {
            var msg = new Message();
            msg.useText = true;
            msg.command = cmd;
            msg.textParam = text;
            msg.callback = callback;
            this.send(msg);
            return msg;
        }
        private void sendData(Message msg)
        { 
            _socket.write(msg);
        }
        internal void processEvent()
        {
            _socket.processEvent();
        }
        public void clearResponse()
        { 
            // Wrapped callbacks that fire after this call return without calling the caller's
            // code.
            _responseMap.Clear();
        }
        public int getId()
        {
            return _id;
        }
		public string getCurrentIp() 
		{
			return this._currentIp;
		}

        /// <summary>
        /// 获取 Web连接的 GameID
        /// </summary>
        public string getGameID()
        {
            return this._gameId;
        }
        public bool isConnected()
        {
            return this._connect;
        }

        public ConnectionProtocol getProtocol()
        {
            return _socket.getProtocol();
        }
        public int getAveragePingTime()
        {
            return _socket.getAveragePingTime();
        }
        public string getSession()
        {
            return _socket.getSession();
        }
        public void setSession(string session)
        {
            _socket.setSession(session);
        }
        public void setProtocolCompression(int protocolCompression)
        {
            _protocolCompression = protocolCompression;
        }
        public int getProtocolCompression()
        {
            return _protocolCompression;
        }
	}
}
