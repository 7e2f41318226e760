/*
 * Queues tag and connection events from any thread and delivers them in arrival order to the
 * owning reader's On* methods on one background thread, so those handlers never run on the thread
 * that called Raise. Raise, Stop and Clear all feed the private ReceiveChannel queue. Stop and
 * Clear push a null entry only to wake the thread. Clear also sets a flag that makes the thread
 * drop the entry it just took and empty the queue. Events raised before Start stay queued until
 * the thread runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace ReaderLibrary
{
    public class EventMan
    {
        /// <summary>
        /// Target whose OnConnected, OnDisconnected, OnFindTag and OnLostTag raise the public
        /// events; set once by the constructor.
        /// </summary>
        private ReaderBase _reader;

        private bool _eventThreadStop;
        private Thread _eventThread;

        private ReceiveChannel _eventChannel = new ReceiveChannel();
        /// <summary>
        /// Set by Clear on caller threads, then read and reset by the event thread.
        /// </summary>
        volatile bool _clearEvent;

        public EventMan(ReaderBase reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Each call creates a new thread; the stop flag is cleared before it starts so its loop
        /// runs.
        /// </summary>
        public void Start()
        {
            _eventThread = new Thread(new ThreadStart(EventThread));
            _eventThread.IsBackground = true;
            _eventThreadStop = false;
            _eventThread.Start();
        }

        /// <summary>
        /// The null entry wakes a thread blocked in takeRequest so it sees the flag and ends;
        /// events still queued behind the null are never delivered.
        /// </summary>
        public void Stop()
        {
            _eventThreadStop = true;
            _eventChannel.putRequest(null);
        }

        /// <summary>
        /// Does nothing before Start or after Stop. Example: with three events queued, Clear adds a
        /// null; the thread takes the first event, sees the flag, skips it and empties the rest,
        /// null included.
        /// </summary>
        public void Clear()
        {
            if (_eventThread == null) return;
            if (_eventThreadStop) return;
            _clearEvent = true;
            _eventChannel.putRequest(null);
        }

        public void Raise(TagEventArgs evt)
        {
            _eventChannel.putRequest(evt);
        }

        private void EventThread()
        {
            while (!_eventThreadStop)
            {
                TagEventArgs evt = _eventChannel.takeRequest();

                // A null is only a wake-up, and an event taken while a clear is pending is dropped
                // rather than dispatched; unknown types reach the default case and are ignored.
                if (evt != null && _clearEvent == false)
                {
                    switch (evt.EventTypeValue)
                    {
                        case TagEventArgs.EventType.CONNECTED:
                            _reader.OnConnected();
                            break;
                        case TagEventArgs.EventType.DISCONNECTED:
                            _reader.OnDisconnected();
                            break;
                        case TagEventArgs.EventType.FINDTAG:
                            _reader.OnFindTag(evt.TagID, evt.AntennaNo);
                            break;
                        case TagEventArgs.EventType.LOSTTAG:
                            _reader.OnLostTag(evt.TagID);
                            break;
                        default:
                            break;
                    }
                }

                // The flag is reset only after the queue is emptied, so nothing taken between
                // Clear and this point is dispatched.
                if (_clearEvent)
                {
                    _eventChannel.clearRequest();
                    _clearEvent = false;
                }
            }
        }

        /// <summary>
        /// Producers enqueue under lockObject and then signal autoEvent; the single consumer waits
        /// only when the queue looks empty. Several Set calls before one WaitOne leave a single
        /// signal, but the consumer still drains every entry because it skips the wait while Count
        /// is above zero.
        /// </summary>
        private class ReceiveChannel
        {
            readonly System.Collections.Queue requestQueue = new System.Collections.Queue();
            readonly object lockObject = new object();
            AutoResetEvent autoEvent = new AutoResetEvent(false);

            public void putRequest(TagEventArgs request)
            {
                System.Threading.Monitor.Enter(lockObject);
                try
                {
                    requestQueue.Enqueue(request);
                }
                catch { }
                finally
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
                autoEvent.Set();
            }

            public TagEventArgs takeRequest()
            {
                if (requestQueue.Count <= 0)
                {
                    autoEvent.WaitOne();
                }
                System.Threading.Monitor.Enter(lockObject);
                TagEventArgs result = null;
                try
                {
                    // Dequeue on an empty queue throws; the empty catch then returns null, which
                    // the event thread treats like a wake-up.
                    result = requestQueue.Dequeue() as TagEventArgs;
                }
                catch { }
                finally
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
                return result;
            }

            public void clearRequest()
            {
                lock (lockObject)
                {
                    requestQueue.Clear();
                }
            }

        }
    }
}
