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
        private volatile bool isRunning;
        private AutoResetEvent stoppedSignal;
        private Thread thread;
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
            if (isRunning)
            {
                return;
            }

            connected = false;
            thread = new Thread(Run);
            thread.Start();
        }

        public void Stop()
        {
            isRunning = false;

            if (thread != null && thread.IsAlive)
            {
                stoppedSignal.WaitOne();
                thread = null;
            }

            connected = false;
        }

        /// <summary>
        /// Runs on its own thread: connects once, then reads until stopped or the link is judged
        /// dead. Every exit path after a successful connect reaches stoppedSignal.Set, which Stop
        /// waits on.
        /// </summary>
        private void Run()
        {
            var tcp = new TcpClient(AddressFamily.InterNetwork);

            try
            {
                // A failed connect returns without setting stoppedSignal; Stop does not block then
                // only if the thread has already ended.
                tcp.Connect(Address, Port);
            }
            catch (Exception e)
            {
                if (OnConnectionFailed != null)
                {
                    var args = new ConnectionFailedEventArgs();
                    args.Exception = e;
                    // Handlers are started asynchronously so a slow subscriber cannot hold up this
                    // thread; EndInvoke is called in the callback to complete each async call.
                    OnConnectionFailed.BeginInvoke(this, args, ar => ((EventHandler<ConnectionFailedEventArgs>)ar.AsyncState).EndInvoke(ar), OnConnectionFailed);
                }
                return;
            }

            var ns = tcp.GetStream();

            try
            {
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

        /// <summary>
        /// Loop timing is counted in 100 ms polls. A heartbeat goes out after 50 polls (about 5 s),
        /// and the link is dropped after 100 polls (about 10 s) with no "Heartbeat OK".
        /// </summary>
        private void beginRead(NetworkStream ns)
        {
            var buff = new byte[1024];
            var heartbeat = Encoding.UTF8.GetBytes("P2PQRelay/1.0 Heartbeat");
            var idle_count = 0;
            var wait_count = 0;
            // Set here rather than in Start, so isRunning is false until the socket is connected.
            isRunning = true;

            while (isRunning)
            {
                using (var ms = new MemoryStream())
                {
                    int bytes;

                    do
                    {
                        var readWaitHandle = new ManualResetEvent(false);
                        var ar = ns.BeginRead(buff, 0, buff.Length, new AsyncCallback((IAsyncResult ar2) =>
                        {
                            var evt = ar2.AsyncState as ManualResetEvent;

                            // The event is set only for synchronous completion; otherwise the wait
                            // below ends on its 100 ms timeout and the ar.IsCompleted check
                            // detects the read.
                            if (ar2.IsCompleted && ar2.CompletedSynchronously)
                            {
                                evt.Set();
                            }
                        }), readWaitHandle);

                        // OnConnected is raised once, when the first read is posted, and is not
                        // checked for null, so a subscriber must be attached before Start.
                        if (!connected)
                        {
                            connected = true;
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
                            readWaitHandle.WaitOne(100);

                            // wait_count is reset only by a heartbeat reply, not by relay data, so
                            // a server that stops answering heartbeats is dropped even while it
                            // sends data.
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
                                        evt.Set();
                                    }
                                }), writeWaitHandle);

                                // If a heartbeat write does not complete within 1 s, the link is
                                // treated as lost.
                                if (!writeWaitHandle.WaitOne(1000))
                                {
                                    if (OnDisconnected != null)
                                    {
                                        OnDisconnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnDisconnected);
                                    }

                                    return;
                                }

                                idle_count = 0;
                            }

                            // Checked after the heartbeat step, so a heartbeat can still go out in
                            // the same poll that sees the read finish.
                            if (ar.IsCompleted)
                            {
                                break;
                            }
                        }

                        bytes = ns.EndRead(ar);

                        // A read of 0 bytes means the peer closed the stream.
                        if (bytes == 0) // connection close
                        {
                            if (OnDisconnected != null)
                            {
                                OnDisconnected.BeginInvoke(this, null, x => ((EventHandler)x.AsyncState).EndInvoke(x), OnDisconnected);
                            }

                            return;
                        }

                        ms.Write(buff, 0, bytes);

                    } while (ns.DataAvailable);

                    var recv = Encoding.UTF8.GetString(ms.ToArray());

                    // The prefix is removed and the rest is passed on as is. Any text other than a
                    // relay message or an exact heartbeat reply is ignored.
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
                        wait_count = 0;
                    }
                }
            }
        }
    }
}
