using System;
using System.Text;

using BestHTTP;

namespace taurus.client.http
{
    /// <summary>
    /// The web layer: each request POSTs JSON {"$c", "$p", "$t"} to the host URL, and the reply is
    /// {"$r", "$p"}. Callbacks run when NetManager.processEvents pumps HTTPUpdateDelegator. HTTP
    /// has no connection to open or close.
    /// </summary>
    public class HttpClient : ISocketLayer
    {
        /// <summary>
        /// returnCode of a request that got no usable answer: no server, an HTTP error status, a
        /// timeout or a reply that is not JSON.
        /// </summary>
        public const int ERROR_CODE = -1;

        private readonly string _host;
        private string _session;
        private long _pingTotal;
        private int _pingCount;

        public HttpClient(string host)
        {
            this._host = host;
        }

        public void connect(String ip, String game)
        {
        }

        public void disconnect()
        {
        }

        public void processEvent()
        {
        }

        public void write(Message msg)
        {
            var obj = SystemController.newRequest(msg);
            if (_session != null)
                obj.putString(SystemController.CONNECT_TOKE, _session);
            long start = DateTime.Now.Ticks;
            var request = new HTTPRequest(new Uri(_host), HTTPMethods.Post, (req, res) =>
            {
                if (req.State == HTTPRequestStates.Finished)
                {
                    _pingTotal += (DateTime.Now.Ticks - start) / TimeSpan.TicksPerMillisecond;
                    _pingCount++;
                }
                if (msg.callback != null)
                    onResponse(msg, req.State == HTTPRequestStates.Finished && res.IsSuccess ? res.DataAsText : null);
            });
            request.RawData = Encoding.UTF8.GetBytes(obj.toJson());
            request.AddHeader("Content-Type", "application/json");
            request.Send();
        }

        /// <summary>
        /// As SystemController.handleOperationResponse does over TCP: only a success puts the
        /// reply's param and its JSON text in the Message.
        /// </summary>
        private void onResponse(Message msg, string text)
        {
            int code = ERROR_CODE;
            ITObject param = null;
            if (text != null)
            {
                try
                {
                    var reply = TObject.newFromJson(text);
                    code = reply.getInt(SystemController.REQUEST_RESULT);
                    param = reply.getTObject(SystemController.REQUEST_PARM);
                }
                catch { }
            }
            if (code == 0)
            {
                msg.param = param;
                msg.textParam = param != null ? param.toJson() : null;
            }
            var response = new MessageResponse();
            response.messageData = msg;
            response.returnCode = code;
            msg.callback(response);
        }

        public ConnectionProtocol getProtocol()
        {
            return ConnectionProtocol.Web;
        }

        public void setOnConnect(Action<SocketCode> onConnect)
        {
        }

        public void setOnEvent(Action<Message> onEvent)
        {
        }

        public int getAveragePingTime()
        {
            return _pingCount == 0 ? 0 : (int)(_pingTotal / _pingCount);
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
