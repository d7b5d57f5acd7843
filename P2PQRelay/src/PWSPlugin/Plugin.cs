/*
 * Plugin entry that keeps one relay Client alive and forwards each received relay message to every
 * registered plugin instance. The constructor carries the settings over and starts ClientThread,
 * which in roughly 100 ms passes gets the server endpoint (by discovery or from the configured
 * address), starts a Client, and after any failure stops it and backs off exponentially before
 * retrying. Client events reach that loop only through clientFailed and Notify. The settings
 * dialog runs on its own STA thread and, when saved, restarts the client with StopClient followed
 * by StartClient.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using P2PQRelay;

namespace PWSPlugin
{
    public class Plugin : PWSPlugin2Net.IPlugin
    {
        /// <summary>
        /// Keyed by each instance's Guid and guarded by locking the dictionary itself, since the
        /// host's calls and the client's event threads both use it.
        /// </summary>
        private Dictionary<Guid, PluginInstance> instances;
        private Thread uiThread;
        /// <summary>
        /// Stops a second dialog from opening; cleared on the dialog thread once Application.Run
        /// returns after the form closes.
        /// </summary>
        private volatile bool isOpeningSettingDialog;
        private Thread clientThread;
        private volatile bool isClientRunning;
        /// <summary>
        /// Created anew by each StartClient; ClientThread sets it after its loop ends and its
        /// Client is stopped, and StopClient waits on it.
        /// </summary>
        private AutoResetEvent clientStopped;
        /// <summary>
        /// Set from Client events and from GetServerEndPoint; the loop in ClientThread polls it
        /// without blocking and resets it.
        /// </summary>
        private ManualResetEvent clientFailed;
        private P2PQRelay.Client client;

        public Plugin()
        {
            instances = new Dictionary<Guid, PluginInstance>();

            // A new version starts with IsUpgraded false: its settings are taken over from the
            // previous version once.
            if (!P2PQRelayClient_Net.Properties.Settings.Default.IsUpgraded)
            {
                P2PQRelayClient_Net.Properties.Settings.Default.Upgrade();
                P2PQRelayClient_Net.Properties.Settings.Default.IsUpgraded = true;
                P2PQRelayClient_Net.Properties.Settings.Default.Save();
            }

            StartClient();
        }

        public PWSPlugin2Net.IPluginInstance CreateNewInstance()
        {
            var inst = new PluginInstance(this);
            // instances is also read by Notify, on the client's threads.
            lock (instances)
            {
                instances.Add(inst.Guid, inst);
            }
            return inst;
        }

        public void DestroyInstance(PluginInstance inst)
        {
            lock (instances)
            {
                instances.Remove(inst.Guid);
            }
        }

        public void Destroy()
        {
            lock (instances)
            {
                instances.Clear();
            }
            StopClient();
        }

        public void ShowSettingDialog()
        {
            if (!isOpeningSettingDialog)
            {
                isOpeningSettingDialog = true;

                uiThread = new Thread(() => {
                    var save = new Action(OnSettingApplying);
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new P2PQRelayClient_Net.SettingForm() { SettingSaved = save });
                    isOpeningSettingDialog = false;
                });

                // WinForms needs a single-threaded apartment, and the state must be set before
                // Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
        }

        private void OnSettingApplying()
        {
            // Runs on the dialog thread and may block it for up to 10 s while the old loop ends;
            // the new loop reads the settings afresh through GetServerEndPoint.
            StopClient();
            StartClient();
        }

        private void Notify(string msg)
        {
            // A copy is taken under the lock, so that the host's thread, which adds and removes
            // instances, is not held up while the host is asked to synchronize.
            List<PluginInstance> targets;
            lock (instances)
            {
                targets = new List<PluginInstance>(instances.Values);
            }

            foreach (var inst in targets)
            {
                inst.Notify(msg);
            }
        }

        private void StartClient()
        {
            clientStopped = new AutoResetEvent(false);
            // Set before the thread starts, so that a StopClient made before it runs is not undone.
            isClientRunning = true;
            clientThread = new Thread(ClientThread);
            clientThread.Start();
        }

        private void StopClient()
        {
            isClientRunning = false;

            if (clientThread != null && clientThread.IsAlive)
            {
                // Waits at most 10 s. clientThread is cleared only if the loop signalled in time.
                var stopped = clientStopped.WaitOne(10000);

                if (stopped)
                {
                    clientThread = null;
                }
            }
        }

        /// <summary>
        /// Each pass of the loop takes about 100 ms when sleeping. Failures raise clientFailed from
        /// Client events or a bad configured address, and the next pass drops the client and the
        /// address and then backs off.
        /// </summary>
        private void ClientThread()
        {
            clientFailed = new ManualResetEvent(false);

            var retry_cool_time = 0;
            var retry_count = 0;
            IPEndPoint serverAddress = null;
            client = null;

            while (isClientRunning)
            {
                // 通信エラー
                if (clientFailed.WaitOne(0))
                {
                    ++retry_count;

                    if (retry_count > 10)
                    {
                        retry_count = 10;
                    }

                    // Client.Stop waits for that Client's worker to exit before a new Client can
                    // be made.
                    if (client != null)
                    {
                        client.Stop();
                    }

                    client = null;
                    serverAddress = null;
                    // Counted in 100 ms passes: after the first failure 2^1*10 = 20 passes, about
                    // 2 s; at the cap of 10, 2^10*10 = 10240 passes, about 1024 s.
                    retry_cool_time = (int)Math.Pow(2, retry_count) * 10;
                    clientFailed.Reset();
                }

                // リトライクールタイム
                if (retry_cool_time > 0)
                {
                    --retry_cool_time;
                    Thread.Sleep(100);
                }
                // サーバアドレスを未取得
                else if (serverAddress == null)
                {
                    // Can block for long while discovery retries. It returns null once
                    // isClientRunning is cleared, and also after setting clientFailed when the
                    // configured address does not parse.
                    serverAddress = GetServerEndPoint();
                }
                // サーバに接続中
                else if (client != null)
                {
                    // A Client that has connected resets the back-off, so the next failure after a
                    // connection waits only about 2 s.
                    if (client.IsConnected)
                    {
                        // リトライカウンターをクリア
                        retry_count = 0;
                    }

                    Thread.Sleep(100);
                }
                else
                {
                    try
                    {
                        // The handlers only signal the loop or forward messages, so stopping and
                        // dropping the Client always happens on this thread, in the failure branch
                        // above.
                        client = new P2PQRelay.Client();
                        client.Address = serverAddress.Address;
                        client.Port = serverAddress.Port;
                        client.OnConnectionFailed += (obj, e) => clientFailed.Set();
                        client.OnReceived += (obj, e) => Notify(e.Message);
                        client.OnConnected += (obj, e) => {};
                        client.OnDisconnected += (obj, e) => clientFailed.Set();
                        client.Start();
                    }
                    catch (Exception)
                    {
                        clientFailed.Set();
                    }
                }
            }

            // The Client is stopped before clientStopped is set, so StopClient's wait also covers
            // the Client's worker.
            if (client != null)
            {
                client.Stop();
            }

            clientStopped.Set();
        }

        private IPEndPoint GetServerEndPoint()
        {
            IPEndPoint result = null;
            // Counted in 100 ms passes, like the loop's retry cool time.
            var discovery_cool_time = 0;

            if (P2PQRelayClient_Net.Properties.Settings.Default.EnableAutoDetect)
            {
                while (isClientRunning)
                {
                    if (discovery_cool_time > 0)
                    {
                        --discovery_cool_time;
                        Thread.Sleep(100);
                    }
                    else
                    {
                        try
                        {
                            result = Discover.Query();

                            if (result == null)
                            {
                                // No reply waits 300 passes (about 30 s) before the next query; an
                                // exception waits 600 (about 60 s).
                                discovery_cool_time = 300;
                                continue;
                            }

                            // The found endpoint is copied into the CommIpAddr and CommPort
                            // settings; nothing here saves them.
                            P2PQRelayClient_Net.Properties.Settings.Default.CommIpAddr = result.Address.ToString();
                            P2PQRelayClient_Net.Properties.Settings.Default.CommPort = result.Port;
                        }
                        catch (Exception)
                        {
                            discovery_cool_time = 600;
                            continue;
                        }

                        break;
                    }
                }
            }
            else
            {
                result = new IPEndPoint(0, 0);
                IPAddress address;

                // With auto-detect off, a configured address that is empty or invalid counts as a
                // failure: the loop retries after its cool time.
                if (!IPAddress.TryParse(P2PQRelayClient_Net.Properties.Settings.Default.CommIpAddr, out address))
                {
                    clientFailed.Set();
                    return null;
                }

                result.Address = address;
                // CommPort is used as stored; only the address is checked.
                result.Port = P2PQRelayClient_Net.Properties.Settings.Default.CommPort;
            }

            return result;
        }
    }
}
