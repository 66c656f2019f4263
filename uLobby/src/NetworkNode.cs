/*
 * Runs a single-threaded UDP node. A caller drives it by calling ReadQueuedEvent. Pump drains up
 * to 4096 waiting datagrams, routing each one to its NetConnection by sender or to the subclass's
 * HandleUnknownSender. It then updates every connection and flushes acknowledgements. Connections
 * and handlers report back through RaiseEvent, which queues an event only when its type's callback
 * flag is set. Each call to ReadQueuedEvent hands out one event by pointing the caller's buffer at
 * that event's byte array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

/// <summary>
/// The UDP socket and connections shared by ServerSocket and ClientSocket. Everything is polled:
/// ReadEvent pumps the socket and the connections' timers, then hands out one queued event.
/// </summary>
internal abstract class NetworkNode : IDisposable {
    const int MaximumDatagramSize = 65536;
    /// <summary>
    /// Limits the datagrams taken in a single Pump, so a steady stream of input cannot keep the
    /// timer updates from running.
    /// </summary>
    const int MaximumDatagramsPerPump = 4096;
    /// <summary>
    /// Five milliseconds.
    /// </summary>
    const double PumpInterval = 0.005;

    /// <summary>
    /// Static, so every node in the process shares one time base.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// Null before OpenSocket and after Dispose. Pump, SendDatagram and NetworkChecker.IsAlive all
    /// test for that.
    /// </summary>
    public uLink.NetworkSocket socket;

    /// <summary>
    /// Keyed by remote end point, so a datagram finds its connection through its sender alone. Two
    /// connections to one end point cannot exist, because Add throws on a duplicate key.
    /// </summary>
    internal readonly Dictionary<uLink.NetworkEndPoint, NetConnection> connections = new Dictionary<uLink.NetworkEndPoint, NetConnection>();

    readonly NetworkSettings settings;
    readonly NodeStatistics statistics;
    readonly NetworkBuffer readBuffer = new NetworkBuffer();
    readonly Queue<QueuedEvent> events = new Queue<QueuedEvent>();
    /// <summary>
    /// Reused for every datagram. A receiver that keeps the bytes must copy them before the next
    /// ReceiveFrom overwrites them.
    /// </summary>
    readonly byte[] receiveBuffer = new byte[MaximumDatagramSize];
    /// <summary>
    /// One flag per NetworkEvent value, indexed by the enum cast to int. The constructor turns on
    /// the four default events.
    /// </summary>
    readonly bool[] callbacks = new bool[7];
    double lastPumpTime;

    protected NetworkNode(NetworkSettings settings) {
        if(settings == null) {
            throw new ArgumentNullException("settings");
        }
        this.settings = settings;
        statistics = new NodeStatistics(this);
        callbacks[(int)NetworkEvent.Data] = true;
        callbacks[(int)NetworkEvent.StatusChanged] = true;
        callbacks[(int)NetworkEvent.DebugMessage] = true;
        callbacks[(int)NetworkEvent.BadMessage] = true;
    }

    /// <summary>
    /// Seconds on a monotonic clock.
    /// </summary>
    internal static double GetTime() {
        return clock.Elapsed.TotalSeconds;
    }

    public NetworkSettings GetSettings() {
        return settings;
    }

    public NodeStatistics GetStatistics() {
        return statistics;
    }

    public NetworkBuffer GetReadBuffer() {
        return readBuffer;
    }

    public int GetListenPort() {
        if(socket == null || socket.listenEndPoint == null) {
            return -1;
        }
        return socket.listenEndPoint.port;
    }

    public void RegisterCallback(NetworkEvent networkEvent, bool enabled) {
        callbacks[(int)networkEvent] = enabled;
    }

    internal bool IsRegistered(NetworkEvent networkEvent) {
        return callbacks[(int)networkEvent];
    }

    /// <summary>
    /// Closes the socket without notifying anyone, except that a Close whose notification is still
    /// waiting sends it first. Queued events are dropped.
    /// </summary>
    public void Dispose() {
        // Iterates over a copy, so the loop is unaffected if Abandon removes connections from the
        // dictionary.
        foreach(NetConnection connection in new List<NetConnection>(connections.Values)) {
            connection.Abandon();
        }
        // Runs after the Abandon calls, so any event they queue is dropped as well.
        events.Clear();
        if(socket != null) {
            socket.Dispose();
            socket = null;
        }
    }

    protected void OpenSocket(int port) {
        // The socket type needs a public parameterless constructor. A null type falls back to
        // IPv4-only UDP.
        uLink.NetworkSocket created = (uLink.NetworkSocket)Activator.CreateInstance(settings.socketType ?? typeof(uLink.NetworkSocket.UDPIPv4Only));
        try {
            // A size of zero or less leaves the socket's own default.
            if(settings.receiveBufferSize > 0) {
                created.receiveBufferSize = settings.receiveBufferSize;
            }
            if(settings.sendBufferSize > 0) {
                created.sendBufferSize = settings.sendBufferSize;
            }
            created.Bind(new uLink.NetworkEndPoint(GetLocalAddress(created), port));
        } catch {
            created.Dispose();
            throw;
        }
        socket = created;
    }

    IPAddress GetLocalAddress(uLink.NetworkSocket target) {
        if(string.IsNullOrEmpty(settings.GetLocalIP())) {
            // A dual-stack socket binds to the IPv6 any-address, and every other socket type to
            // the IPv4 one.
            return target is uLink.NetworkSocket.UDPDual ? IPAddress.IPv6Any : IPAddress.Any;
        }
        return uLink.NetworkUtility.ResolveAddress(settings.GetLocalIP());
    }

    /// <summary>
    /// While events wait, the socket and timers are pumped only every few milliseconds, so a caller
    /// draining many events does not walk every connection for each one.
    /// </summary>
    protected bool ReadQueuedEvent(NetworkBuffer buffer, out QueuedEvent queued) {
        // Pumps when the queue is empty or 5 ms have passed. For example, with a last pump at
        // 1.000 s and events waiting, a read at 1.003 s just dequeues, while a read at 1.006 s
        // pumps first.
        if(events.Count == 0 || GetTime() - lastPumpTime >= PumpInterval) {
            Pump();
        }
        if(events.Count == 0) {
            queued = null;
            return false;
        }
        queued = events.Dequeue();
        // The buffer now refers to the event's own array, with its cursor at 0.
        buffer.Reset(queued.Data);
        return true;
    }

    void Pump() {
        if(socket == null) {
            return;
        }
        double now = GetTime();
        lastPumpTime = now;
        // Also stops once the socket is gone, since a handler may dispose the node partway through
        // the loop.
        for(int i = 0; i < MaximumDatagramsPerPump && socket != null; i++) {
            int length;
            uLink.NetworkEndPoint sender;
            try {
                if(!socket.ReceiveFrom(receiveBuffer, out length, out sender)) {
                    break;
                }
            } catch(Exception e) {
                // Any receive exception ends this pump's receiving, but the connections are still
                // updated below.
                RaiseDebug("Receiving failed: " + e.Message);
                break;
            }
            NetConnection connection;
            if(connections.TryGetValue(sender, out connection)) {
                connection.Receive(receiveBuffer, length, now);
            } else {
                HandleUnknownSender(receiveBuffer, length, sender, now);
            }
        }
        // Copies the connections because Update may close, and so remove, connections.
        foreach(NetConnection connection in new List<NetConnection>(connections.Values)) {
            connection.Update(now);
        }
        // Walks the live dictionary after every Update, so connections removed there are skipped.
        foreach(NetConnection connection in connections.Values) {
            connection.FlushAcknowledgements();
        }
    }

    /// <summary>
    /// A datagram from an end point without a connection.
    /// </summary>
    protected abstract void HandleUnknownSender(byte[] data, int length, uLink.NetworkEndPoint sender, double now);

    protected void IgnoreUnknownSender(byte[] data, int length, uLink.NetworkEndPoint sender) {
        // Empty or unknown-type datagrams count as bad messages. Known types are only noted as
        // verbose debug, which is queued only when registered.
        if(length == 0 || !IsKnownPacketType(data[0])) {
            RaiseBadMessage("Malformed datagram of " + length + " bytes from " + sender);
        } else {
            RaiseEvent(NetworkEvent.VerboseDebugMessage, null, sender, DeliveryMode.Unreliable, TextData("Ignoring " + (PacketType)data[0] + " packet from " + sender + ", which has no connection"));
        }
    }

    static bool IsKnownPacketType(byte type) {
        return type == (byte)PacketType.User || type == (byte)PacketType.UserFragmented || type == (byte)PacketType.Acknowledge || type == (byte)PacketType.System;
    }

    internal void AddConnection(NetConnection connection) {
        connections.Add(connection.GetRemoteEndPoint(), connection);
    }

    internal void RemoveConnection(NetConnection connection) {
        // Adds the statistics only when the end point was present, so removing a connection twice
        // does not count its traffic twice.
        if(connections.Remove(connection.GetRemoteEndPoint())) {
            statistics.AddClosed(connection.Statistics);
        }
    }

    internal void SendDatagram(byte[] data, uLink.NetworkEndPoint target) {
        if(socket == null) {
            // Sends after Dispose are dropped without any event.
            return;
        }
        try {
            socket.SendTo(data, data.Length, target);
        } catch(Exception e) {
            RaiseDebug("Sending " + data.Length + " bytes to " + target + " failed: " + e.Message);
        }
    }

    internal void RaiseEvent(NetworkEvent type, NetConnection connection, uLink.NetworkEndPoint endPoint, DeliveryMode mode, byte[] data) {
        // Events whose flag is off are discarded here, after their payload has already been built.
        if(!callbacks[(int)type]) {
            return;
        }
        QueuedEvent queued = new QueuedEvent();
        queued.Type = type;
        queued.Connection = connection;
        queued.EndPoint = endPoint;
        queued.Mode = mode;
        queued.Data = data;
        events.Enqueue(queued);
    }

    internal void RaiseStatus(NetConnection connection, ConnectionState state, string reason) {
        NetworkBuffer buffer = new NetworkBuffer();
        // A StatusChanged payload holds the reason string first and then the state byte, so
        // readers must use ReadString before ReadByte.
        buffer.Write(reason);
        buffer.Write((byte)state);
        RaiseEvent(NetworkEvent.StatusChanged, connection, connection.GetRemoteEndPoint(), DeliveryMode.Unreliable, buffer.Data);
    }

    internal void RaiseDebug(string text) {
        RaiseEvent(NetworkEvent.DebugMessage, null, null, DeliveryMode.Unreliable, TextData(text));
    }

    internal void RaiseBadMessage(string text) {
        RaiseEvent(NetworkEvent.BadMessage, null, null, DeliveryMode.Unreliable, TextData(text));
    }

    internal static byte[] TextData(string text) {
        NetworkBuffer buffer = new NetworkBuffer();
        buffer.Write(text);
        return buffer.Data;
    }
}
