/*
 * Runs the packet protocol over a SocketEngine. Outgoing requests become packets whose parameters
 * hold the command, its parameter object and, when a reply is wanted, a numeric gid. Incoming
 * packets are routed by actionID to ping-pong, response or event handling. Responses and events
 * are decoded on the receiving side, but their handling is queued through the engine's
 * enqueueActionForDispatch, so user callbacks run wherever the engine drains that queue. Messages
 * waiting for a reply stay in _handleList until a response with their gid arrives, and every
 * received packet refreshes the clock that isTimeOut measures.
 */
using System;
using System.Collections.Generic;

namespace taurus.client
{
	/// <summary>
	/// 管理系统包类
	/// </summary>
	public class SystemController
	{
        public const string CONNECT_TOKE = "$t";
        public const string CONNECT_PROT_COMPRESSION = "$pc";
        public const string REQUEST_CMD = "$c";
        public const string REQUEST_GID = "$gi";
        public const string REQUEST_PARM = "$p";
        public const string REQUEST_RESULT = "$r";

        public const int ACTION_PINGPONG = 0;
        public const int ACTION_REQUST_CMD = 1;
        public const int ACTION_EVENT_CMD = 2;

		/// <summary>
		/// Filled with the same three handlers that handlePacket's switch calls, keyed by action
		/// ID.
		/// </summary>
		private Dictionary<int, Action<Packet>> __requestHandlers = null;

        private SocketEngine _engine;

        private readonly List<Message> _handleList = new List<Message>();

        private long _lastTime;
        private int _tempID;

        public SystemController(SocketEngine engine)
        {
            this.__requestHandlers = new Dictionary<int, Action<Packet>>();
            this._engine = engine;
            this._lastTime = DateTime.Now.Ticks;
            this.initRequestHandlers();
        }
        /// <summary>
        /// The pre-increment makes the first gid 1, so a gid of 0 never names a pending request;
        /// handleOperationResponse skips its search for gids of 0 or below.
        /// </summary>
        private int _getValidID()
        {
            return ++_tempID;
        }

        internal void handlePacket(Packet packet)
        {
            this._lastTime = DateTime.Now.Ticks;
            // Action IDs other than the three constants are ignored, but they still refresh
            // _lastTime.
            switch (packet.actionID)
            {
                case ACTION_PINGPONG:
                    this.fnPingPong(packet);
                    break;
                case ACTION_REQUST_CMD:
                    this.fnOperationResponse(packet);
                    break;
                case ACTION_EVENT_CMD:
                    this.fnOperationEvent(packet);
                    break;
            }
        
        }
        internal void sendRequest(Message msg)
        {
            Packet packet = new Packet();
            packet.actionID = ACTION_REQUST_CMD;

            var obj = newRequest(msg);

            // Only requests with a callback get a gid and a pending entry; a request without one
            // is sent with no $gi.
            if (msg.callback != null)
            {
                int gid = _getValidID();
                obj.putInt(REQUEST_GID, gid);
                msg.lastTime = DateTime.Now.Ticks;
                msg.gid = gid;
                lock (_handleList)
                {
                    _handleList.Add(msg);
                }
            }
            packet.parameters = obj;

            _engine._packetHandler.onDataWrite(packet);
        }
        /// <summary>
        /// The request's $c and, when there is one, its $p: the web layer sends these too.
        /// </summary>
        internal static TObject newRequest(Message msg)
        {
            var obj = TObject.newInstance();
            obj.putString(REQUEST_CMD, msg.command);
            // A text parameter is parsed as JSON, and a parse failure is swallowed, so the request
            // goes out with no $p. If useText is set but textParam is empty, the object param is
            // used instead when it is present.
            if (msg.useText && !string.IsNullOrEmpty(msg.textParam))
            {
                try
                {
                    obj.putTObject(REQUEST_PARM, TObject.newFromJson(msg.textParam));
                }
                catch { }
            }
            else if(msg.param != null)
                obj.putTObject(REQUEST_PARM, msg.param);
            return obj;
        }
        internal void sendPingPong()
        {
            Packet packet = new Packet();
            packet.actionID = ACTION_PINGPONG;

            _engine._packetHandler.onDataWrite(packet);
        }
        private void fnOperationResponse(Packet packet)
        {
            ITObject param = null;
            string text = null;
            if (packet.parameters.containsKey(REQUEST_PARM))
            {
                param = packet.parameters.getTObject(REQUEST_PARM);
                text = param.toJson();
            }

            // These fields are read as the packet arrives, and the JSON text is built here too, so
            // the queued action captures only finished values.
            int code = packet.parameters.getInt(REQUEST_RESULT);
            int gid = packet.parameters.getInt(REQUEST_GID);
            _engine.enqueueActionForDispatch(() =>
            {
                this.handleOperationResponse(code, gid, param, text);
            });
        }
        private void handleOperationResponse(int result, int gid, ITObject param, string text)
        {
            Message request = null;
            int index = 0;
            // The lookup is a linear scan by gid; the first match wins, and its index is used for
            // the removal below.
            int len = _handleList.Count;
            if(gid > 0)
            for (int i = 0; i < len; i++)
            {
                if (gid == _handleList[i].gid)
                {
                    request = _handleList[i];
                    index = i;
                    break;
                }
            }
            if (request != null)
            {
                if (request.callback != null)
                {
                    var res = new MessageResponse();
                    // Only a result of 0 copies the returned parameter onto the original request;
                    // for any other code, the request keeps the parameters it was sent with.
                    if (result == 0)
                    {
                        request.param = param;
                        request.textParam = text;
                    }
                    res.messageData = request;
                    res.returnCode = result;
                    request.callback(res);
                }

                // The entry is removed after the callback runs, so a callback that throws leaves
                // its entry in the list.
                lock (_handleList)
                {
                    _handleList.RemoveAt(index);
                }
            }
        }
        private void fnOperationEvent(Packet packet)
        {

            string cmd = packet.parameters.getString(REQUEST_CMD);
            ITObject param = null;
            string text = null;
            if (packet.parameters.containsKey(REQUEST_PARM))
            {
                param = packet.parameters.getTObject(REQUEST_PARM);
                text = param.toJson();
            }
            _engine.enqueueActionForDispatch(() =>
            {
                this.handleEvent(cmd, param, text);
            });
        }

        private void handleEvent(string cmd, ITObject param, string text)
        {
            Message msg = new Message();
            msg.command = cmd;
            msg.param = param;
            msg.textParam = text;
            // Each event becomes a fresh Message with no callback or gid, and it is dropped when
            // no event handler is set.
            if (_engine._onEvent != null)
            {
                _engine._onEvent(msg);
            }
        }
        private void fnPingPong(Packet packet)
        {
            _engine._lagMonitor.fnPingPong();
        }
        private void fnTimeOut(Packet packet)
        {
            _engine.enqueueStatusCallback(SocketCode.TimeoutDisconnect);
        }

		public bool isTimeOut()
		{
			// Dividing by TicksPerSecond gives whole seconds. Integer division
			// truncates: 10.9 s elapsed counts as 10 and does not exceed a limit of 10.
			return (DateTime.Now.Ticks - this._lastTime) / TimeSpan.TicksPerSecond > NetManager.TIMEOUT_TIME;
		}

        /// <summary>
        /// Resets the same idle clock that each received packet resets.
        /// </summary>
        public void refreshTime()
        { 
            _lastTime = DateTime.Now.Ticks;
        }

        private void initRequestHandlers()
        {
            this.__requestHandlers[ACTION_PINGPONG] = fnPingPong;
            this.__requestHandlers[ACTION_REQUST_CMD] = fnOperationResponse;
            this.__requestHandlers[ACTION_EVENT_CMD] = fnOperationEvent;
        }

	}
}
