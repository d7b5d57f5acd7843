/*
 * Keeps one TCP connection to a relay server on a background thread and turns what it reads into
 * events. Start sets isRunning and spawns Run, which connects, raises OnConnectionFailed if that
 * fails, and otherwise hands the stream to beginRead. Stop clears isRunning and blocks on
 * stoppedSignal until Run has finished. beginRead polls a pending read in 100 ms steps, writes a
 * heartbeat about every 5 s, gathers each burst of bytes, splits it into protocol messages and
 * raises OnReceived for relay payloads. Every event is raised with BeginInvoke, so handlers run on
 * thread-pool threads and not on the reading thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace P2PQRelay
{
    public class ReceivedEventArgs : EventArgs
    {
        public string Message
        {
            get;
            set;
        }
    }

    public class ConnectionFailedEventArgs : EventArgs
    {
        public Exception Exception
        {
            get;
            set;
        }
    }

    public class Client
    {
        public event EventHandler<ReceivedEventArgs> OnReceived;
        public event EventHandler OnDisconnected;
        public event EventHandler OnConnected;
        public event EventHandler<ConnectionFailedEventArgs> OnConnectionFailed;
        /// <summary>
        /// Volatile because Start and Stop write it on the caller's thread while Run and beginRead
        /// poll it on the worker thread; clearing it is the only way to ask the worker to end.
        /// </summary>
        private volatile bool isRunning;
        /// <summary>
        /// Set by Run on each of its exits, so Stop returns only after the worker has closed its
        /// socket or stream.
        /// </summary>
        private AutoResetEvent stoppedSignal;
        private Thread thread;
        /// <summary>
        /// Becomes true in beginRead when the first read is posted, and false again only in Start
        /// and Stop; ending the read loop does not clear it.
        /// </summary>
        private bool connected;

        public IPAddress Address
        {
            get;
            set;
        }

        public int Port
        {
            get;
            set;
        }

        public bool IsConnected
        {
            get
            {
                return connected;
            }
        }

        public Client()
        {
            stoppedSignal = new AutoResetEvent(false);
        }

        public void Start()
        {
            // A second Start while the worker runs does nothing; once Run has ended by itself
            // isRunning is false again, and Start spawns a new worker.
            if (isRunning)
            {
                return;
            }

            connected = false;
            // Set before the thread starts, so that a Stop made while it connects is not undone.
            isRunning = true;
            thread = new Thread(Run);
            thread.Start();
        }

        public void Stop()
        {
            isRunning = false;

            // The wait has no timeout. It ends when the worker next sees isRunning false, which is
            // within one 100 ms poll step or the 1 s heartbeat wait; a worker still inside Connect
            // returns only when that call ends.
            if (thread != null && thread.IsAlive)
            {
                stoppedSignal.WaitOne();
                thread = null;
            }

            connected = false;
        }

        /// <summary>
        /// Runs on its own thread: connects once, then reads until stopped or the link is judged
        /// dead. Every exit path reaches stoppedSignal.Set, which Stop waits on.
        /// </summary>
        private void Run()
        {
            var tcp = new TcpClient(AddressFamily.InterNetwork);

            try
            {
                tcp.Connect(Address, Port);
            }
            catch (Exception e)
            {
                if (OnConnectionFailed != null)
                {
                    var args = new ConnectionFailedEventArgs();
                    args.Exception = e;
                    // The handler list is passed as AsyncState so the completion callback can call
                    // EndInvoke on it; the worker goes on at once to close the socket and signal
                    // Stop.
                    OnConnectionFailed.BeginInvoke(this, args, ar => ((EventHandler<ConnectionFailedEventArgs>)ar.AsyncState).EndInvoke(ar), OnConnectionFailed);
                }
                tcp.Close();
                isRunning = false;
                stoppedSignal.Set();
                return;
            }

            var ns = tcp.GetStream();

            try
            {
                // Returns normally after raising OnDisconnected itself or once isRunning is
                // cleared; only an exception, such as one from EndRead on a broken stream, reaches
                // the catch, which raises OnDisconnected instead.
                beginRead(ns);
            }
            catch (Exception)
            {
                if (OnDisconnected != null)
                {
                    OnDisconnected.BeginInvoke(this, null, ar => ((EventHandler)ar.AsyncState).EndInvoke(ar), OnDisconnected);
                }
            }
            finally
            {
                ns.Close();
            }

            isRunning = false;
            stoppedSignal.Set();
        }

        private void beginRead(NetworkStream ns)
        {
            // buff is reused for every read; the MemoryStream made per burst keeps the bytes until
            // the burst is split.
            var buff = new byte[1024];
            var heartbeat = Encoding.UTF8.GetBytes("P2PQRelay/1.0 Heartbeat");
            // Both counters advance once per 100 ms poll step and carry over from burst to burst:
            // idle_count sends a heartbeat at 50 (about 5 s), and wait_count ends the loop at 100
            // (about 10 s) unless a Heartbeat OK reply resets it.
            var idle_count = 0;
            var wait_count = 0;

            while (isRunning)
            {
                using (var ms = new MemoryStream())
                {
                    int bytes;

                    do
                    {
                        var readWaitHandle = new ManualResetEvent(false);
                        // The read is posted asynchronously so that the loop below can keep
                        // checking isRunning and the counters while no data arrives.
                        var ar = ns.BeginRead(buff, 0, buff.Length, new AsyncCallback((IAsyncResult ar2) =>
                        {
                            var evt = ar2.AsyncState as ManualResetEvent;

                            if (ar2.IsCompleted && ar2.CompletedSynchronously)
                            {
                                evt.Set();
                            }
                        }), readWaitHandle);

                        // OnConnected is raised once, when the first read is posted.
                        if (!connected)
                        {
                            connected = true;
                            if (OnConnected != null)
                                OnConnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnConnected);
                        }

                        while (true)
                        {
                            if (!isRunning)
                            {
                                if (OnDisconnected != null)
                                {
                                    OnDisconnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnDisconnected);
                                }

                                return;
                            }
                            // The wait lasts at most 100 ms and its result is ignored; completion
                            // is read from ar.IsCompleted below, so this wait sets the poll
                            // interval.
                            readWaitHandle.WaitOne(100);

                            // Example: with no Heartbeat OK coming back, one heartbeat goes out on
                            // pass 50, and on pass 100, about 10 s after the last reset, this
                            // check ends the loop before a second heartbeat is sent.
                            if (++wait_count >= 100)
                            {
                                if (OnDisconnected != null)
                                {
                                    OnDisconnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnDisconnected);
                                }

                                return;
                            }

                            if (++idle_count >= 50)
                            {
                                var writeWaitHandle = new ManualResetEvent(false);
                                ns.BeginWrite(heartbeat, 0, heartbeat.Length, new AsyncCallback((IAsyncResult ar2) =>
                                {
                                    var evt = ar2.AsyncState as ManualResetEvent;

                                    if (ar2.IsCompleted)
                                    {
                                        try
                                        {
                                            ns.EndWrite(ar2);
                                            evt.Set();
                                        }
                                        catch (Exception)
                                        {
                                            // A failed write leaves the event unset, so the wait
                                            // below treats the link as lost.
                                        }
                                    }
                                }), writeWaitHandle);

                                // If a heartbeat write does not succeed within 1 s, the link is
                                // treated as lost.
                                if (!writeWaitHandle.WaitOne(1000))
                                {
                                    if (OnDisconnected != null)
                                    {
                                        OnDisconnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnDisconnected);
                                    }

                                    return;
                                }

                                writeWaitHandle.Close();
                                // idle_count is not reset by incoming data, so a heartbeat goes
                                // out every 50 passes even while relay messages arrive.
                                idle_count = 0;
                            }

                            // Only a completed read leaves this loop for EndRead; otherwise
                            // another 100 ms step follows.
                            if (ar.IsCompleted)
                            {
                                break;
                            }
                        }

                        readWaitHandle.Close();
                        // An exception from EndRead leaves beginRead and is handled in Run's
                        // catch.
                        bytes = ns.EndRead(ar);

                        if (bytes == 0) // connection close
                        {
                            if (OnDisconnected != null)
                            {
                                OnDisconnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnDisconnected);
                            }

                            return;
                        }

                        ms.Write(buff, 0, bytes);

                        // Messages have no delimiter: a burst of reads ends only when no more
                        // data comes within 100 ms (polled every 10 ms), so that a message split
                        // across segments stays whole.
                    } while (SpinWait.SpinUntil(() => { Thread.Sleep(10); return ns.DataAvailable; }, 100));

                    // Each message starts with the protocol name, so a burst that holds several
                    // (a relay message and a heartbeat reply, say) is cut there.
                    foreach (var part in Encoding.UTF8.GetString(ms.ToArray()).Split(new[] { "P2PQRelay/1.0 " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Split drops the prefix, so it is put back before matching. Example: the
                        // burst "P2PQRelay/1.0 Relay abcP2PQRelay/1.0 Heartbeat OK" gives the
                        // parts "Relay abc" and "Heartbeat OK", that is, a relay message with
                        // payload "abc" and a heartbeat reply.
                        var recv = "P2PQRelay/1.0 " + part;

                        // A part that is neither a relay message nor exactly Heartbeat OK is
                        // ignored.
                        if (recv.StartsWith("P2PQRelay/1.0 Relay "))// Data Relay
                        {
                            if (OnReceived != null)
                            {
                                var e = new ReceivedEventArgs();
                                e.Message = recv.Substring("P2PQRelay/1.0 Relay ".Length);
                                OnReceived.BeginInvoke(this, e, ar => ((EventHandler<ReceivedEventArgs>)ar.AsyncState).EndInvoke(ar), OnReceived);
                            }
                        }
                        else if (recv == "P2PQRelay/1.0 Heartbeat OK") // Heartbeat response
                        {
                            // Only this reply holds off the 100-pass disconnect; relay traffic
                            // alone does not.
                            wait_count = 0;
                        }
                    }
                }
            }
        }
    }
}
