/*
 * Drives TelnetClient and TelnetServer over real loopback sockets. ConnectedEvent states and
 * DataReceivedEvent text are collected in concurrent queues, since the events are raised off the
 * test thread. WaitFor polls until a condition holds, and Read pulls an exact byte count from the
 * far end. The assembly attribute runs every test in the project one at a time, so the static
 * AppLifeSign fields and the shared Config.xml are never used by two tests at once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ARAS.TioTestTool
{
    public class ConnectionTests
    {
        /// <summary>
        /// Checks the condition every 20 ms and fails the test through Assert once 10 seconds have
        /// passed without it becoming true.
        /// </summary>
        internal static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Loops because one stream Read may return fewer bytes than asked for. The 5000 ms
        /// ReadTimeout makes a stalled read throw instead of blocking the test.
        /// </summary>
        static string Read(TcpClient peer, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            peer.GetStream().ReadTimeout = 5000;
            while (read < count)
            {
                read += peer.GetStream().Read(buffer, read, count - read);
            }
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public void ClientConnectsReceivesSendsAndDisconnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 0 lets the filler below occupy the pending queue.
            listener.Start(0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // A connection nobody accepts fills the queue, so the client's connect waits in Connecting.
            using var filler = new TcpClient("127.0.0.1", port);
            var states = new ConcurrentQueue<ConnectionState>();
            var received = new ConcurrentQueue<string>();
            var client = new TelnetClient("127.0.0.1", port);
            client.ConnectedEvent += s => states.Enqueue(s);
            client.DataReceivedEvent += m => received.Enqueue(m);
            try
            {
                client.Connect();
                WaitFor(() => states.Contains(ConnectionState.Connecting));
                // The first accept takes and drops the filler's connection, so the second accept
                // receives the client's.
                listener.AcceptTcpClient().Dispose();
                using var peer = listener.AcceptTcpClient();
                WaitFor(() => states.Contains(ConnectionState.Connected));
                // Requires exactly Connecting then Connected, with no repeats or other states
                // between them.
                Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected }, states.ToArray());

                peer.GetStream().Write(Encoding.ASCII.GetBytes("ping"));
                // Concat joins chunks, so "pi" then "ng" still matches "ping".
                WaitFor(() => string.Concat(received) == "ping");
                client.Send("pong");
                Assert.Equal("pong", Read(peer, 4));

                client.DisConnect();
                // Checked without waiting, so DisConnect must raise Disconnected before it
                // returns.
                Assert.Equal(ConnectionState.Disconnected, states.Last());
                Assert.False(client.IsConnected);
            }
            finally
            {
                // This runs even after the DisConnect above, so a second call must not throw for
                // the test to pass.
                client.DisConnect();
                listener.Stop();
            }
        }

        [Fact]
        public void ControlSymbolsGoOutAsControlBytes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TelnetClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                client.Connect();
                using var peer = listener.AcceptTcpClient();
                WaitFor(() => client.IsConnected);
                // ReplaceAsciiSymbols turns the [STX] and [ETX] names into bytes 2 and 3, so the
                // 13-character text goes out as 5 bytes.
                client.Send(Helper.ReplaceAsciiSymbols("[STX]abc[ETX]"));
                string got = Read(peer, 5);
                Assert.Equal("\u0002abc\u0003", got);
                // GetTextWithAscii turns the received bytes back into the bracket names.
                Assert.Equal("[STX]abc[ETX]", Helper.GetTextWithAscii(got));
            }
            finally
            {
                client.DisConnect();
                listener.Stop();
            }
        }

        /// <summary>
        /// Binding port 0 lets the operating system pick a free port, which is released again so
        /// TelnetServer can bind it.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ServerListensServesClientAndStops()
        {
            int port = FreePort();
            var server = new TelnetServer(port);
            var states = new ConcurrentQueue<ConnectionState>();
            var received = new ConcurrentQueue<string>();
            server.ConnectedEvent += s => states.Enqueue(s);
            server.DataReceivedEvent += m => received.Enqueue(m);
            try
            {
                server.StartListening();
                WaitFor(() => states.Contains(ConnectionState.Listening));
                using (var peer = new TcpClient("127.0.0.1", port))
                {
                    WaitFor(() => server.IsConnected);
                    peer.GetStream().Write(Encoding.ASCII.GetBytes("ping"));
                    WaitFor(() => string.Concat(received) == "ping");
                    server.Send("pong");
                    Assert.Equal("pong", Read(peer, 4));
                }
                // Leaving the using block closes the peer. The server must then report
                // Disconnected on its own while it keeps listening.
                WaitFor(() => states.Last() == ConnectionState.Disconnected);
                Assert.False(server.IsConnected);

                server.DisConnect();
                // Stopping the listener is reported separately, as StopedListening.
                WaitFor(() => states.Last() == ConnectionState.StopedListening);
            }
            finally
            {
                server.DisConnect();
            }
        }

        [Fact]
        public void ServerDisconnectsManyClients()
        {
            int port = FreePort();
            var server = new TelnetServer(port);
            var states = new ConcurrentQueue<ConnectionState>();
            server.ConnectedEvent += s => states.Enqueue(s);
            var peers = new TcpClient[40];
            try
            {
                server.StartListening();
                WaitFor(() => states.Contains(ConnectionState.Listening));
                for (int i = 0; i < peers.Length; i++) peers[i] = new TcpClient("127.0.0.1", port);
                // All 40 peers must be counted before DisConnect runs.
                WaitFor(() => server.ConnectedCount == peers.Length);
                // Each client that DisConnect closes removes itself on its own thread while the list is walked.
                server.DisConnect();
                WaitFor(() => server.ConnectedCount == 0);
            }
            finally
            {
                server.DisConnect();
                foreach (var peer in peers) peer?.Dispose();
            }
        }

        [Fact]
        public void ServerLogsWhyItCannotListen()
        {
            // The holder already occupies the port on all addresses, so the server's bind must
            // fail.
            var holder = new TcpListener(IPAddress.Any, 0);
            holder.Start();
            var server = new TelnetServer(((IPEndPoint)holder.LocalEndpoint).Port);
            var states = new ConcurrentQueue<ConnectionState>();
            var log = new ConcurrentQueue<string>();
            server.ConnectedEvent += s => states.Enqueue(s);
            server.LogEvent += m => log.Enqueue(m);
            try
            {
                server.StartListening();
                WaitFor(() => !log.IsEmpty);
                // A failed bind must log a reason and never report Listening.
                Assert.DoesNotContain(ConnectionState.Listening, states);
            }
            finally
            {
                server.DisConnect();
                holder.Stop();
            }
        }
    }
}
