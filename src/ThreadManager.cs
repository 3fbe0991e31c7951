/*
 * Runs queued sends on one background thread. enqueueSend places a delegate and its message on a
 * locked queue, and the thread wakes every 5 ms to drain the whole queue, calling each delegate in
 * order. Queue items are recycled through a small pool. start does nothing while the thread is
 * already running, and stop hands the shutdown to a separate thread so the caller never waits for
 * the join.
 */
using System.Collections.Generic;
using System.Threading;
using System;

namespace taurus.client
{
    public class ThreadManager
    {
        Stack<OutItem> pool = new Stack<OutItem>();
        // out thread
        Queue<OutItem> _outThreadQueue = new Queue<OutItem>();
        object _outQueueLocker = new object();
        private bool _running = false;
        private Thread _outThread = null;
        private bool _outHasQueuedItems = false;

        OutItem OutItemGet()
        {
            lock (pool)
            {
                if (pool.Count > 0) return pool.Pop();
            }
            return new OutItem();
        }
        void OutItemReturn(OutItem value)
        {
            value._dataDelegate = null;
            value._message = null;
            lock (pool) pool.Push(value);
        }

        private static void Sleep(int ms)
        {
            Thread.Sleep(ms);
        }
        /// <summary>
        /// net send 队列执行
        /// </summary>
        private void OutThread()
        {
            while (this._running)
            {
                Sleep(5);
                // The flag is checked without the lock so idle polls cost nothing; the whole queue
                // is then drained while the lock is held, so enqueueSend blocks until the current
                // batch of sends has run.
                if (this._outHasQueuedItems)
                {
                    lock (this._outQueueLocker)
                    {
                        while (this._outThreadQueue.Count > 0)
                        {
                            OutItem item = this._outThreadQueue.Dequeue();
                            this.ProcessOutItem(item);
                        }
                        this._outHasQueuedItems = false;
                    }
                }
            }
        }
        /// <summary>
        /// 执行队列项数据
        /// </summary>
        /// <param name="item"></param>
        private void ProcessOutItem(OutItem item)
        {
            Action<Message> info = item._dataDelegate;
            Message message = item._message;
            // The fields are copied out before the item goes back to the pool, because returning
            // it clears both of them.
            OutItemReturn(item);
            if (info != null)
            {
                info(message);
            }
        }

        /// <summary>
        /// 启动线程
        /// </summary>
        public void start()
        {
            if (this._running)
                return;

            this._running = true;
            if (this._outThread == null)
            {
                this._outThread = new Thread(this.OutThread);
                this._outThread.IsBackground = true;
                this._outThread.Start();
            }
        }


        public void stop()
        {
            // Returns at once; the sender may still drain one batch after its current sleep, and
            // anything enqueued after it exits is never sent.
            Thread thr = new Thread(this.stopThread);
            thr.IsBackground = true;
            thr.Start();
        }

        private void stopThread()
        {
            this._running = false;
            if (this._outThread != null)
            {
                this._outThread.Join();
            }
            this._outThread = null;

        }

        public void enqueueSend(Action<Message> callback, Message message)
        {
            OutItem item = OutItemGet();
            item._dataDelegate = callback;
            item._message = message;

            lock (_outQueueLocker)
            {
                _outThreadQueue.Enqueue(item);
                _outHasQueuedItems = true;
            }
        }

        class OutItem
        {
            public Action<Message> _dataDelegate;
            public Message _message;
        }
    }
}
