/*
 * Tests the transport by itself, with a LossyRelay between a ServerSocket and a ClientSocket that
 * drops and duplicates datagrams. Everything runs on the test's thread: nothing moves unless
 * pumpUntil drains both sockets' events and then pumps the relay. The test sends 300 rounds of
 * reliable messages in three delivery modes. It checks that each message arrives exactly once, in
 * send order where the mode is ordered, and that the relay really did lose traffic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace uLobby.Tests
{
    /// <summary>The network layer on its own: a ServerSocket and a ClientSocket on loopback, pumped by the test.</summary>
    public class NetworkTests
    {
        [Fact]
        public void ReliableModesDeliverEachMessageOnceAndInOrderThroughALossyRelay()
        {
            NetworkSettings settings = new NetworkSettings("test");
            settings.SetLocalIP("127.0.0.1");
            // Many quick handshake retries, so the connection can still come up while the relay
            // drops a quarter of the handshake datagrams.
            settings.SetHandshakeRetriesMaxCount(30);
            settings.SetHandshakeRetryDelay(0.1f);
            settings.SetMaximumTransmissionUnit(1000);
            using (ServerSocket server = new ServerSocket(settings))
            using (ClientSocket client = new ClientSocket(settings))
            {
                server.Start();
                // The relay needs the server's listen port, so the server starts first; the client
                // only ever talks to the relay's port.
                using (LossyRelay relay = new LossyRelay(server.GetListenPort()))
                {
                    List<string> received = new List<string>();
                    // Both sockets share one buffer and one set of out variables. The || reads the
                    // server until it has nothing left, then the client, and every Data event's
                    // string goes into received whatever its direction. The relay is pumped only
                    // after both sockets are drained, and the 20 s check fails the test instead of
                    // letting it hang.
                    Action<Func<bool>> pumpUntil = condition =>
                    {
                        NetworkBuffer buffer = new NetworkBuffer();
                        NetworkEvent type;
                        NetConnection connection;
                        uLink.NetworkEndPoint endPoint;
                        DeliveryMode mode;
                        for (Stopwatch clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(1))
                        {
                            Assert.True(clock.Elapsed.TotalSeconds < 20, "condition not met");
                            while (server.ReadEvent(buffer, out type, out connection, out endPoint, out mode) || client.ReadEvent(buffer, out type, out endPoint, out mode))
                                if (type == NetworkEvent.Data) received.Add(buffer.ReadString());
                            relay.Pump();
                        }
                    };
                    client.Connect(new uLink.NetworkEndPoint(IPAddress.Loopback, relay.Port), null);
                    // Waits until the server counts a connection as Connected, which through the
                    // relay needs the handshake to survive loss.
                    pumpUntil(() => server.GetConnections().Any(connection => connection.GetState() == ConnectionState.Connected));

                    string big = new string('x', 5000); // sent in fragments at this MTU
                    Action<NetConnection, DeliveryMode, string> send = (connection, mode, text) =>
                    {
                        NetworkBuffer buffer = new NetworkBuffer();
                        // The mode's enum name prefixes the text, e.g. "ReliableUnordered 7", so
                        // the checks below can split received by mode.
                        buffer.Write(mode + " " + text);
                        connection.Send(buffer, mode);
                    };
                    // Each round sends two messages from client to server and one from server to
                    // client, 900 in all. Rounds 0, 50, …, 250 add the long tail, so six of the
                    // server's messages need fragments.
                    for (int i = 0; i < 300; i++)
                    {
                        send(client.GetServerConnection(), DeliveryMode.ReliableInOrder1, "" + i);
                        send(client.GetServerConnection(), DeliveryMode.ReliableUnordered, "" + i);
                        send(server.GetConnections().Single(), DeliveryMode.ReliableInOrder2, i + (i % 50 == 0 ? big : ""));
                    }
                    pumpUntil(() => received.Count >= 900);
                    Stopwatch resends = Stopwatch.StartNew();
                    // Once all 900 have arrived, half a second more of pumping lets any duplicated
                    // or resent datagram show up, so the count check below would catch a second
                    // delivery.
                    pumpUntil(() => resends.Elapsed.TotalSeconds > 0.5);

                    IEnumerable<int> sent = Enumerable.Range(0, 300);
                    Func<string, IEnumerable<string>> on = mode => received.Where(text => text.StartsWith(mode + " "));
                    Assert.Equal(sent.Select(i => "ReliableInOrder1 " + i), on("ReliableInOrder1"));
                    // Unordered delivery only has to deliver each number once, so both sides are
                    // sorted before the comparison.
                    Assert.Equal(sent.Select(i => "ReliableUnordered " + i).OrderBy(text => text), on("ReliableUnordered").OrderBy(text => text));
                    Assert.Equal(sent.Select(i => "ReliableInOrder2 " + i + (i % 50 == 0 ? big : "")), on("ReliableInOrder2"));
                    Assert.Equal(900, received.Count);
                    // Shows that resends were exercised and the run was not a clean one.
                    Assert.True(relay.Dropped > 100, "dropped " + relay.Dropped);
                }
            }
        }

        /// <summary>
        /// Forwards datagrams between one client and a server when pumped: drops one in four and sends one in
        /// eight twice, at random from a fixed seed.
        /// </summary>
        sealed class LossyRelay : IDisposable
        {
            /// <summary>
            /// Front faces the client and back is connected to the server, each on its own free
            /// loopback port, so the server sees the relay as its only peer.
            /// </summary>
            readonly UdpClient front = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            readonly UdpClient back = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            readonly Random random = new Random(7);
            /// <summary>
            /// Set from whoever last sent to the front socket; datagrams from the server go back
            /// there.
            /// </summary>
            IPEndPoint client;
            public int Dropped;

            public LossyRelay(int serverPort)
            {
                back.Connect(IPAddress.Loopback, serverPort);
                Port = ((IPEndPoint)front.Client.LocalEndPoint).Port;
            }

            public int Port { get; }

            public void Pump()
            {
                IPEndPoint sender = null;
                // Checking Available keeps Receive from blocking, so Pump returns once both
                // directions are drained.
                while (front.Available > 0)
                {
                    byte[] datagram = front.Receive(ref client);
                    Forward(() => back.Send(datagram, datagram.Length));
                }
                while (back.Available > 0)
                {
                    byte[] datagram = back.Receive(ref sender);
                    Forward(() => front.Send(datagram, datagram.Length, client));
                }
            }

            void Forward(Action send)
            {
                // The two ranges do not overlap. A roll below 0.25 drops the datagram and counts
                // it; a roll above 0.875 sends a second copy. A dropped datagram is therefore
                // never duplicated: 0.9 sends twice, 0.1 sends nothing.
                double roll = random.NextDouble();
                if (roll < 0.25)
                    Dropped++;
                else
                    send();
                if (roll > 0.875)
                    send();
            }

            public void Dispose()
            {
                front.Dispose();
                back.Dispose();
            }
        }
    }
}
