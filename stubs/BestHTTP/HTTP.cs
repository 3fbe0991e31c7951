// Stand-in for BestHTTP's HTTP part (BestHTTP is not served by any registry): only what
// taurus.client.http.HttpClient and NetManager call, under BestHTTP's names. The HTTP work is
// handed on to System.Net.Http.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace BestHTTP
{
    public enum HTTPMethods
    {
        Post
    }

    public enum HTTPRequestStates
    {
        Initial,
        Processing,
        Finished,
        Error,
        Aborted,
        TimedOut
    }

    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

    public class HTTPRequest
    {
        private readonly Uri _uri;
        private readonly OnRequestFinishedDelegate _callback;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private CancellationTokenSource _cancel;
        private bool _aborted;

        public byte[] RawData { get; set; }
        public HTTPRequestStates State { get; private set; }
        public Exception Exception { get; private set; }

        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
        {
            _uri = uri;
            _callback = callback;
        }

        public void AddHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public HTTPRequest Send()
        {
            State = HTTPRequestStates.Processing;
            _cancel = new CancellationTokenSource(HTTPManager.RequestTimeout);
            HTTPUpdateDelegator.Instance.Started(this);
            Process();
            return this;
        }

        private async void Process()
        {
            HTTPResponse response = null;
            try
            {
                var message = new HttpRequestMessage(HttpMethod.Post, _uri);
                message.Content = new ByteArrayContent(RawData ?? new byte[0]);
                foreach (var header in _headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (var answer = await HTTPManager.GetClient().SendAsync(message, _cancel.Token))
                {
                    response = new HTTPResponse((int)answer.StatusCode, await answer.Content.ReadAsByteArrayAsync(_cancel.Token));
                }
                State = HTTPRequestStates.Finished;
            }
            catch (OperationCanceledException e)
            {
                Exception = e;
                State = _aborted ? HTTPRequestStates.Aborted : HTTPRequestStates.TimedOut;
            }
            catch (Exception e)
            {
                Exception = e;
                State = HTTPRequestStates.Error;
            }
            // Finished first: once it is no longer under way, nothing aborts it.
            HTTPUpdateDelegator.Instance.Finished(this, response);
            _cancel.Dispose();
        }

        internal void Abort()
        {
            _aborted = true;
            _cancel.Cancel();
        }

        internal void CallCallback(HTTPResponse response)
        {
            // Here an exception from the callback leaves CallCallback and Update, and the finished
            // requests still queued wait for the next Update; BestHTTP catches and logs exceptions
            // thrown by request callbacks.
            if (_callback != null)
                _callback(this, response);
        }
    }

    public class HTTPResponse
    {
        public int StatusCode { get; private set; }
        public byte[] Data { get; private set; }

        public HTTPResponse(int statusCode, byte[] data)
        {
            StatusCode = statusCode;
            Data = data;
        }

        public bool IsSuccess
        {
            get { return StatusCode >= 200 && StatusCode < 300; }
        }

        public string DataAsText
        {
            get { return Encoding.UTF8.GetString(Data); }
        }
    }

    /// <summary>
    /// The settings apply to requests sent after they change: a change of a connection setting
    /// makes the next request build a new client.
    /// </summary>
    public static class HTTPManager
    {
        private static readonly object _lock = new object();
        private static HttpClient _client;
        private static byte _maxConnectionPerServer = 4;
        private static TimeSpan _maxConnectionIdleTime = TimeSpan.FromSeconds(20);
        private static TimeSpan _connectTimeout = TimeSpan.FromSeconds(20);

        public static TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);

        public static byte MaxConnectionPerServer
        {
            get { return _maxConnectionPerServer; }
            set { lock (_lock) { _maxConnectionPerServer = value; _client = null; } }
        }

        public static TimeSpan MaxConnectionIdleTime
        {
            get { return _maxConnectionIdleTime; }
            set { lock (_lock) { _maxConnectionIdleTime = value; _client = null; } }
        }

        public static TimeSpan ConnectTimeout
        {
            get { return _connectTimeout; }
            set { lock (_lock) { _connectTimeout = value; _client = null; } }
        }

        public static void Setup()
        {
            // Here Setup only builds the shared client, while BestHTTP's Setup also prepares the
            // rest of the library, such as its update delegator.
            GetClient();
        }

        internal static HttpClient GetClient()
        {
            lock (_lock)
            {
                if (_client == null)
                {
                    var handler = new SocketsHttpHandler();
                    handler.MaxConnectionsPerServer = _maxConnectionPerServer;
                    handler.PooledConnectionIdleTimeout = _maxConnectionIdleTime;
                    handler.ConnectTimeout = _connectTimeout;
                    // RequestTimeout is applied to each request instead.
                    _client = new HttpClient(handler);
                    _client.Timeout = Timeout.InfiniteTimeSpan;
                }
                return _client;
            }
        }
    }

    /// <summary>
    /// Update() runs, on the caller's thread, the callbacks of the requests finished since the
    /// last call.
    /// </summary>
    public class HTTPUpdateDelegator
    {
        /// <summary>
        /// In BestHTTP this delegator is a Unity MonoBehaviour whose Update the engine calls every
        /// frame; in this stub it is a plain object, so finished requests stay queued until code
        /// calls Update.
        /// </summary>
        public static HTTPUpdateDelegator Instance { get; } = new HTTPUpdateDelegator();

        private readonly List<HTTPRequest> _running = new List<HTTPRequest>();
        private readonly ConcurrentQueue<KeyValuePair<HTTPRequest, HTTPResponse>> _finished = new ConcurrentQueue<KeyValuePair<HTTPRequest, HTTPResponse>>();

        internal void Started(HTTPRequest request)
        {
            lock (_running)
            {
                _running.Add(request);
            }
        }

        internal void Finished(HTTPRequest request, HTTPResponse response)
        {
            lock (_running)
            {
                _running.Remove(request);
            }
            _finished.Enqueue(new KeyValuePair<HTTPRequest, HTTPResponse>(request, response));
        }

        public void Update()
        {
            KeyValuePair<HTTPRequest, HTTPResponse> done;
            while (_finished.TryDequeue(out done))
            {
                done.Key.CallCallback(done.Value);
            }
        }

        /// <summary>
        /// Aborts the requests under way.
        /// </summary>
        public void OnApplicationQuit()
        {
            lock (_running)
            {
                foreach (var request in _running)
                {
                    request.Abort();
                }
            }
        }
    }
}
