/*
 * Finds a relay server with a UDP query and returns its endpoint, or null. A receive socket is
 * bound to a free port with a receive already posted, then a query carrying that port is sent from
 * a second socket to the configured QueryAddr and QueryPort. Only a reply within 1 s that starts
 * with the DiscoveryServer OK prefix is parsed; a timeout, any other reply or an exception yields
 * null, and both sockets are closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace P2PQRelay
{
    public class Discover
    {
        public static IPEndPoint Query()
        {
            var port = P2PQRelayClient_Net.Properties.Settings.Default.QueryPort;
            IPEndPoint result = null;
            Socket recvsock = null;
            Socket sendsock = null;

            try
            {
                recvsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                recvsock.DontFragment = true;
                recvsock.EnableBroadcast = true;
                recvsock.MulticastLoopback = true;
                EndPoint bind_ep = new IPEndPoint(IPAddress.Any, 0);
                recvsock.Bind(bind_ep);
                // Port 0 let the system choose; the chosen number goes into the query so the
                // server knows where to answer.
                var recvport = ((IPEndPoint)recvsock.LocalEndPoint).Port;

                var recvbuff = new byte[1024];
                EndPoint recv_ep = new IPEndPoint(0, 0);
                var wh = new ManualResetEvent(false);
                // Posted before the query is sent, so that a fast reply cannot arrive before
                // anyone listens. The callback only signals wh; the data is taken by
                // EndReceiveFrom below.
                var ar = recvsock.BeginReceiveFrom(recvbuff, 0, recvbuff.Length, SocketFlags.None, ref recv_ep, new AsyncCallback((IAsyncResult _ar) => {
                    var evt = _ar.AsyncState as ManualResetEvent;
                    evt.Set();
                }), wh);

                var sendbuff = Encoding.UTF8.GetBytes("P2PQRelay/1.0 DiscoveryServer Query " + recvport);
                sendsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sendsock.DontFragment = true;
                sendsock.EnableBroadcast = true;
                sendsock.MulticastLoopback = true;
                EndPoint send_ep = new IPEndPoint(IPAddress.Parse(P2PQRelayClient_Net.Properties.Settings.Default.QueryAddr), port);
                sendsock.SendTo(sendbuff, sendbuff.Length, SocketFlags.None, send_ep);
                sendsock.Close();
                sendsock = null;
                
                if (wh.WaitOne(1000))
                {
                    EndPoint remote = new IPEndPoint(0, 0);
                    var recvlen = recvsock.EndReceiveFrom(ar, ref remote);
                    var recvstr = Encoding.UTF8.GetString(recvbuff, 0, recvlen);

                    if (recvstr.StartsWith("P2PQRelay/1.0 DiscoveryServer OK "))
                    {
                        var param = recvstr.Substring("P2PQRelay/1.0 DiscoveryServer OK ".Length).Split(':');
                        // A malformed address or port throws, and the empty catch leaves result
                        // null.
                        result = new IPEndPoint(IPAddress.Parse(param[0]), int.Parse(param[1]));
                    }
                }

                recvsock.Close();
                recvsock = null;
            }
            catch (Exception)
            {
            }
            finally
            {
                // A socket is still set here only after an exception, because the normal path
                // closes and clears both.
                if (sendsock != null)
                {
                    sendsock.Close();
                }

                if (recvsock != null)
                {
                    recvsock.Close();
                }
            }

            return result;
        }
    }
}
