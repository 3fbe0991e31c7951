/*
 * Keeps a process-wide registry of clients and drives them. processEvents pumps BestHTTP's update
 * step, then calls processEvent on each live client and drops clients flagged as killed. Clients
 * register themselves when constructed, and the kill methods remove them and shut their
 * connections down. The timeout setting feeds both BestHTTP's connection limits and
 * SystemController's idle check.
 */
using System;
using System.Collections.Generic;

using BestHTTP;
namespace taurus.client
{
    public static class NetManager
    {
        /// <summary>
        /// The list gives the iteration order and the map gives the duplicate-id check; every add
        /// and remove updates both while holding a lock on the list.
        /// </summary>
        private static List<TaurusClient> _clientList;//TcpClient and HttpClient
        private static Dictionary<int, TaurusClient> _clientMap;

        private static int _timeout;
        private static int _version;

        public static bool debug_print;

        public static int TIMEOUT_TIME
        {
            get { return _timeout; }
            set
            {
                // Only a changed value is applied, and the static constructor assigns _timeout
                // directly, so BestHTTP keeps its own timeouts until this property is set to a
                // value other than 10.
                if (value != _timeout)
                {
                    _timeout = value;

                    HTTPManager.MaxConnectionIdleTime = TimeSpan.FromSeconds(_timeout);
                    HTTPManager.ConnectTimeout = TimeSpan.FromSeconds(_timeout);
                    HTTPManager.RequestTimeout = TimeSpan.FromSeconds(_timeout);
                }
            }
        }

        public static int VERSION
        {
            get { return _version; }
            set { _version = value; }
        }
        static NetManager()
        {
            _clientList = new List<TaurusClient>();
            _clientMap = new Dictionary<int, TaurusClient>();

            _timeout = 10;
            _version = 10;

            debug_print = true;

            HTTPManager.MaxConnectionPerServer = 4;
            HTTPManager.Setup();
        }
        internal static void addNetClient(TaurusClient net)
        {
            if (net == null)
                throw new ArgumentException("Controller is null, it can't be added.");

            // A client whose id is already present makes this throw before either collection
            // changes.
            if (_clientMap.ContainsKey(net.getId()))
                throw new ArgumentException("A controller with id: " + net.getId() + " already exists! Controller can't be added: " + net);

            lock (_clientList)
            {
                _clientMap.Add(net.getId(), net);
                _clientList.Add(net);
            }
        }
        public static void processEvents()
        {
            HTTPUpdateDelegator.Instance.Update();
            for (int i = 0; i < _clientList.Count; i++)
            {
                var c = _clientList[i];
                if (c._kill)
                {
                    lock (_clientList)
                    {
                        _clientMap.Remove(c.getId());
                        _clientList.Remove(c);
                    }
                    // Stepping back after a removal keeps the next client from being skipped: with
                    // A, B and C in the list and A killed at index 0, B moves to index 0 and is
                    // processed on the next pass.
                    i--;
                }
                else
                {
                    c.processEvent();
                }
            }
        }
        public static TaurusClient getNetClient(int id)
        {
            for (int i = 0; i < _clientList.Count; i++)
            {
                var c = _clientList[i];
                if (c.getId() == id)
                {
                    return c;
                }
            }
            return null;
        }
        public static void killConnection(int id)
        {
            for (int i = 0; i < _clientList.Count; i++)
            {
                var c = _clientList[i];
                if (c.getId() == id)
                {
                    // The client's own killConnection also sets its _kill flag, and removing it
                    // here means processEvents no longer sees it. Ids are unique, so the loop
                    // stops at the first match.
                    c.killConnection();
                    lock (_clientList)
                    {
                        _clientMap.Remove(id);
                        _clientList.Remove(c);
                    }
                    break;
                }
            }
        }
        public static void killAllConnection()
        {
            lock (_clientList)
            {
                foreach (var c in _clientList)
                {
                    c.killConnection();
                }
                _clientList.Clear();
                _clientMap.Clear();
            }
            // After all clients are killed, BestHTTP's update delegator also receives its
            // application-quit call.
            HTTPUpdateDelegator.Instance.OnApplicationQuit();
        }
    }
}
