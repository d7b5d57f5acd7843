/*
 * Stands in for the relay server in tests. It binds a UDP socket and a TCP listener to free
 * loopback ports, which tests read back through UdpPort and TcpPort. AnswerQuery replies to one
 * discovery datagram with the TCP endpoint. The peer under test can then connect, and Accept hands
 * back that link for the static Send and Receive. Dispose closes both sockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// Answers as the relay server does, on loopback sockets only: discovery over UDP and the
    /// relay link over TCP.
    /// </summary>
    public sealed class RelayPeer : IDisposable
    {
        /// <summary>
        /// The text that comes before the reply port in a discovery datagram. AnswerQuery strips
        /// exactly this many characters and parses the rest as a port number.
        /// </summary>
        public const string QueryPrefix = "P2PQRelay/1.0 DiscoveryServer Query ";

        /// <summary>
        /// Port 0 lets the operating system pick a free port, which UdpPort reports.
        /// </summary>
        public readonly UdpClient Discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Port 0 here too; TcpPort reports the chosen port once the listener has started.
        /// </summary>
        public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);

        public RelayPeer()
        {
            // Starting in the constructor queues incoming connections, so a client may connect
            // before Accept is called.
            Listener.Start();
        }

        public int UdpPort { get { return ((IPEndPoint)Discovery.Client.LocalEndPoint).Port; } }
        public int TcpPort { get { return ((IPEndPoint)Listener.LocalEndpoint).Port; } }

        /// <summary>Answers the next query with reply, by default this peer's TCP endpoint.</summary>
        public Task AnswerQuery(string reply = null)
        {
            return Task.Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var query = Encoding.UTF8.GetString(Discovery.Receive(ref from));
                // A query ending "Query 50000" gives port 50000. The reply goes to that loopback
                // port, not to the datagram's source endpoint. A tail that is not a number throws
                // inside the task and faults the returned Task.
                var port = int.Parse(query.Substring(QueryPrefix.Length));
                var bytes = Encoding.UTF8.GetBytes(reply ?? "P2PQRelay/1.0 DiscoveryServer OK 127.0.0.1:" + TcpPort);
                Discovery.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            });
        }

        public TcpClient Accept()
        {
            var accept = Listener.AcceptTcpClientAsync();
            // Waits at most ten seconds for a connection.
            if (!accept.Wait(10000))
                throw new TimeoutException("nobody connected");
            return accept.Result;
        }

        public static void Send(TcpClient link, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            link.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>What arrives within the timeout: null for nothing, "" when the other side closed.</summary>
        public static string Receive(TcpClient link, int milliseconds)
        {
            // Poll takes microseconds, hence the factor of 1000. After a close, Read returns 0
            // bytes, which decodes to "". At most 1024 bytes are read per call.
            if (!link.Client.Poll(milliseconds * 1000, SelectMode.SelectRead))
                return null;
            var buffer = new byte[1024];
            return Encoding.UTF8.GetString(buffer, 0, link.GetStream().Read(buffer, 0, buffer.Length));
        }

        public void Dispose()
        {
            Discovery.Close();
            Listener.Stop();
        }
    }
}
