using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace taurus.client
{
    /// <summary>
    /// Sends a ping at half of NetManager.TIMEOUT_TIME, so a live server's answers keep the
    /// connection from timing out, and averages the last round trips.
    /// </summary>
    public class LagMonitor
    {
        private const int MAX_VALUES = 10;

        private readonly SocketEngine _engine;
        private readonly Queue<int> _values = new Queue<int>();
        private Timer _timer;
        private long _lastPingTime;

        public LagMonitor(SocketEngine engine)
        {
            this._engine = engine;
        }

        public void start()
        {
            lock (_values)
            {
                _timer = new Timer(onTimer, null, 0, Timeout.Infinite);
            }
        }

        public void stop()
        {
            lock (_values)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void onTimer(object state)
        {
            lock (_values)
            {
                if (_timer == null)
                    return;
                _lastPingTime = DateTime.Now.Ticks;
                // Read on every ping, so a change of TIMEOUT_TIME applies from the next one.
                _timer.Change(Math.Max(1, NetManager.TIMEOUT_TIME) * 500, Timeout.Infinite);
            }
            _engine._controller.sendPingPong();
        }

        /// <summary>
        /// Takes the round trip of the ping just answered.
        /// </summary>
        public void fnPingPong()
        {
            lock (_values)
            {
                _values.Enqueue((int)((DateTime.Now.Ticks - _lastPingTime) / TimeSpan.TicksPerMillisecond));
                if (_values.Count > MAX_VALUES)
                    _values.Dequeue();
            }
        }

        public int getAveragePingTime()
        {
            lock (_values)
            {
                return _values.Count == 0 ? 0 : (int)_values.Average();
            }
        }
    }
}
