/*
 * Tests the P2PQRelay client plugin against a RelayPeer on loopback, both through the bridge's
 * TestHost and by calling its Client, Discover and SettingForm directly. Settings.Default is
 * static state shared by all tests: some tests change it only in memory, others save it. A test
 * sets it before NewInstance because the plugin reads it when it starts. Threaded events are
 * collected in BlockingCollections and taken with timeouts, so a missing event fails the test
 * instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using P2PQRelay;
using P2PQRelayClient_Net;
using P2PQRelayClient_Net.Properties;
using Xunit;

namespace Tests
{
    public class P2PQRelayTests
    {
        /// <summary>
        /// Set in memory only; IsUpgraded keeps a plugin from reloading the settings on its start.
        /// </summary>
        private static void QueryOnLoopback(RelayPeer peer)
        {
            // Discovery queries go to loopback at the peer's UDP port.
            Settings.Default["QueryAddr"] = "127.0.0.1";
            Settings.Default.QueryPort = peer.UdpPort;
            Settings.Default.IsUpgraded = true;
        }

        [Fact]
        public void PluginPassesEachRelayedMessageToTheHost()
        {
            using (var peer = new RelayPeer())
            {
                QueryOnLoopback(peer);
                // With auto-detect on and one query answered, the plugin finds the peer by
                // discovery rather than from CommIpAddr.
                Settings.Default.EnableAutoDetect = true;
                peer.AnswerQuery();
                TcpClient link;
                using (var host = new TestHost(1))
                {
                    Assert.Equal(1, host.NewInstance("P2PQRelayClient_Net"));
                    // The plugin adds one item, labeled as the settings form's title, under the
                    // host's setup menu name.
                    Assert.Equal(new[] { TestHost.SetupMenuName + "\nP2P地震情報連携プラグインの設定" }, host.Menus);
                    // Waits for the link that the plugin opens to the discovered endpoint.
                    link = peer.Accept();
                    foreach (var text in new[] { "震度3 東京都", "震度1 大阪府" })
                    {
                        RelayPeer.Send(link, "P2PQRelay/1.0 Relay " + text);
                        // The text after the "P2PQRelay/1.0 Relay " prefix reaches the host as the
                        // one argument of an NH_P2PQUAKE_Notify call of type "eV(S)".
                        var call = host.WaitForInvocation();
                        Assert.Equal("NH_P2PQUAKE_Notify", call.Fname);
                        Assert.Equal("eV(S)", call.Type);
                        Assert.Equal(new[] { text }, call.Args);
                    }
                }
                // Destroying the instance stops the plugin's client, which closes its link.
                Assert.Equal("", RelayPeer.Receive(link, 5000));
            }
        }

        [Fact]
        public void PluginRetriesAnEmptyConfiguredAddress()
        {
            using (var peer = new RelayPeer())
            {
                // Saved, as the plugin reloads the settings when it upgrades them.
                Settings.Default.EnableAutoDetect = false;
                Settings.Default.CommIpAddr = "";
                Settings.Default.IsUpgraded = false;
                Settings.Default.Save();
                using (var host = new TestHost(1))
                {
                    host.NewInstance("P2PQRelayClient_Net");
                    // Starting the instance upgraded the settings, which also reloaded the empty
                    // address saved above.
                    Assert.True(Settings.Default.IsUpgraded);
                    // The first connect fails on the empty address; the real address is set in
                    // memory only and is read on the retry.
                    Thread.Sleep(500);
                    Settings.Default.CommIpAddr = "127.0.0.1";
                    Settings.Default.CommPort = peer.TcpPort;
                    // The retry comes after the first cool time, about 2 s.
                    peer.Accept().Close();
                }
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task DiscoverGivesThePeersEndPointOrNull()
        {
            using (var peer = new RelayPeer())
            {
                QueryOnLoopback(peer);
                var answer = peer.AnswerQuery();
                // An OK answer gives the TCP endpoint that it names.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, peer.TcpPort), Discover.Query());
                await answer;

                // An answer without OK gives null even though it names an endpoint.
                answer = peer.AnswerQuery("P2PQRelay/1.0 DiscoveryServer NG 127.0.0.1:1");
                Assert.Null(Discover.Query());
                await answer;

                // Nobody answers the last query.
                var clock = Stopwatch.StartNew();
                Assert.Null(Discover.Query());
                // With no answer, Query gives up and returns null; the range allows a timeout of
                // about one second.
                Assert.InRange(clock.ElapsedMilliseconds, 900, 3000);
            }
        }

        private static Client NewClient(int port, BlockingCollection<string> events)
        {
            // A fixed address and port, so the client does no discovery.
            var client = new Client { Address = IPAddress.Loopback, Port = port };
            // All three event kinds go into one collection, so a test sees what arrived and in
            // what order.
            client.OnReceived += (s, e) => events.Add("received " + e.Message);
            client.OnDisconnected += (s, e) => events.Add("disconnected");
            client.OnConnectionFailed += (s, e) => events.Add("failed");
            return client;
        }

        [Fact]
        public void ClientPassesRelayTextAndKeepsAnAnsweredLinkUntilThePeerCloses()
        {
            using (var peer = new RelayPeer())
            {
                var events = new BlockingCollection<string>();
                var client = NewClient(peer.TcpPort, events);
                client.Start();
                using (var link = peer.Accept())
                {
                    // A message of another kind raises no event; the three events taken below come
                    // only from Relay messages.
                    RelayPeer.Send(link, "P2PQRelay/1.0 Other text");
                    Thread.Sleep(500);
                    // One message split across writes, then two in one write.
                    RelayPeer.Send(link, "P2PQRelay/1.0 Relay 震");
                    Thread.Sleep(20);
                    RelayPeer.Send(link, "度3");
                    RelayPeer.Send(link, "P2PQRelay/1.0 Relay 震度1P2PQRelay/1.0 Relay 震度2");
                    var seen = new string[3];
                    for (var i = 0; i < seen.Length; i++)
                        Assert.True(events.TryTake(out seen[i], 5000));
                    // Sorted, so the check does not depend on the order in which the three events
                    // arrive.
                    Array.Sort(seen, StringComparer.Ordinal);
                    Assert.Equal(new[] { "received 震度1", "received 震度2", "received 震度3" }, seen);

                    // Unanswered, the link would be dropped after about 10 s.
                    var heartbeats = 0;
                    var clock = Stopwatch.StartNew();
                    // Within 12 s, the client must send two or three heartbeats, which puts its
                    // period roughly between 3 and 6 s.
                    while (clock.ElapsedMilliseconds < 12000)
                    {
                        if (RelayPeer.Receive(link, 100) == "P2PQRelay/1.0 Heartbeat")
                        {
                            heartbeats++;
                            // Each answer joins a heartbeat reply and a relay message numbered by
                            // the heartbeat count, so the client must split them.
                            RelayPeer.Send(link, "P2PQRelay/1.0 Heartbeat OKP2PQRelay/1.0 Relay " + heartbeats);
                        }
                    }
                    Assert.InRange(heartbeats, 2, 3);
                    Assert.True(client.IsConnected);
                    // Each reply carried a relay message too, and the link was kept.
                    var replies = new List<string>();
                    string item;
                    while (events.TryTake(out item))
                        replies.Add(item);
                    // Exactly one received event per reply, in order 1..n, and no disconnected
                    // event while the peer answered.
                    Assert.Equal(Enumerable.Range(1, heartbeats).Select(n => "received " + n), replies);
                }
                string closed;
                // Disposing the link closes it on the peer's side, and the client reports that as
                // disconnected.
                Assert.True(events.TryTake(out closed, 5000));
                Assert.Equal("disconnected", closed);
                client.Stop();
            }
        }

        [Fact]
        public void ClientReportsARefusedConnect()
        {
            // Takes a free port and stops listening on it, so the client's connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var events = new BlockingCollection<string>();
            var client = NewClient(port, events);
            client.Start();
            // Stopped while it connects, it waits for the connect to fail and no longer.
            Assert.True(System.Threading.Tasks.Task.Run(() => client.Stop()).Wait(5000));
            string seen;
            Assert.True(events.TryTake(out seen, 5000));
            // A refused connect is reported as failed, not as disconnected.
            Assert.Equal("failed", seen);
        }

        [Fact]
        public void SettingFormSavesAValidAddressAndRefusesABadOne()
        {
            var saved = 0;
            try
            {
                // SettingSaved counts the saves; the form is shown so that Visible reflects Close.
                using (var form = new SettingForm { SettingSaved = () => saved++ })
                {
                    form.Show();
                    form.autoDetectCheckBox.Checked = false;
                    form.portUpDown.Value = 6600;
                    // 300 is out of range for an octet, so TryParse rejects the address: nothing
                    // is saved, the form stays open and the error text is set.
                    form.addressTextBox.Text = "127.0.0.300";
                    form.okButton.PerformClick();
                    Assert.Equal(0, saved);
                    Assert.NotEqual("127.0.0.300", Settings.Default.CommIpAddr);
                    Assert.NotEqual("", form.errorLabel.Text);
                    Assert.True(form.Visible);

                    form.addressTextBox.Text = "127.0.0.1";
                    // A valid address is saved once and the form closes.
                    form.okButton.PerformClick();
                    Assert.Equal(1, saved);
                    Assert.False(form.Visible);
                }
                // Reload reads the stored values back, which proves that Save persisted them.
                Settings.Default.Reload();
                Assert.False(Settings.Default.EnableAutoDetect);
                Assert.Equal("127.0.0.1", Settings.Default.CommIpAddr);
                Assert.Equal(6600, Settings.Default.CommPort);
            }
            finally
            {
                // Resets the settings to their defaults, so later tests don't start with this
                // form's values.
                Settings.Default.Reset();
            }
        }
    }
}
