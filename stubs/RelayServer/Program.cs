// Stand-in for the P2PQRelay server, which can't be had here. On 127.0.0.1 only, it answers discovery
// queries over UDP, keeps TCP links with heartbeats, and relays each line typed on its standard input
// to every connected client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RelayServer
{
    internal static class Program
    {
        private const string QueryPrefix = "P2PQRelay/1.0 DiscoveryServer Query ";
        private static readonly List<TcpClient> clients = new List<TcpClient>();
        private static int port;

        private static void Main(string[] args)
        {
            port = args.Length > 0 ? int.Parse(args[0]) : 6502;
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("relay server on 127.0.0.1:" + port + "; each line typed here is relayed");
            new Thread(() => AnswerQueries(udp)) { IsBackground = true }.Start();
            new Thread(() => AcceptClients(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var bytes = Encoding.UTF8.GetBytes("P2PQRelay/1.0 Relay " + line);
                TcpClient[] targets;
                lock (clients)
                {
                    targets = clients.ToArray();
                }
                foreach (var client in targets)
                {
                    try
                    {
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception)
                    {
                        // Its reading thread reports the disconnection.
                    }
                }
                Console.WriteLine("relayed to " + targets.Length + " client(s): " + line);
            }
        }

        private static void AnswerQueries(UdpClient udp)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var query = Encoding.UTF8.GetString(udp.Receive(ref from));
                int replyPort;
                if (!query.StartsWith(QueryPrefix) || !int.TryParse(query.Substring(QueryPrefix.Length), out replyPort))
                {
                    continue;
                }
                Console.WriteLine("query from " + from.Address + ", answered at port " + replyPort);
                var reply = Encoding.UTF8.GetBytes("P2PQRelay/1.0 DiscoveryServer OK 127.0.0.1:" + port);
                udp.Send(reply, reply.Length, new IPEndPoint(from.Address, replyPort));
            }
        }

        private static void AcceptClients(TcpListener listener)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                lock (clients)
                {
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            var peer = client.Client.RemoteEndPoint.ToString();
            Console.WriteLine("connected: " + peer);
            var stream = client.GetStream();
            var buffer = new byte[1024];
            var heartbeatOk = Encoding.UTF8.GetBytes("P2PQRelay/1.0 Heartbeat OK");
            try
            {
                int bytes;
                while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (Encoding.UTF8.GetString(buffer, 0, bytes) == "P2PQRelay/1.0 Heartbeat")
                    {
                        Console.WriteLine("heartbeat: " + peer);
                        stream.Write(heartbeatOk, 0, heartbeatOk.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (clients)
            {
                clients.Remove(client);
            }
            client.Close();
            Console.WriteLine("disconnected: " + peer);
        }
    }
}
