/*
 * Runs one side of a connection over datagrams sent through its node: a handshake of System
 * packets, user data in 32 delivery modes, acknowledgements with resends, and the close sequence.
 * Receive, Update and FlushAcknowledgements are the node's internal entry points, while Send
 * queues and fragments payloads and Flush sends them within a 128-packet window per mode, keeping
 * reliable ones in unacknowledged until an Acknowledge packet removes them. Incoming reliable
 * packets are recorded in Acknowledgements and passed to node.RaiseEvent once, in order where the
 * mode needs it, with fragments rebuilt through FragmentAssembly. State goes from Connecting to
 * Connected, then through Disconnecting or directly to Disconnected, and ending always removes the
 * connection from its node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// One end of a connection between a ClientSocket and a ServerSocket. Reliable modes are
/// acknowledged and resent until acknowledged, delivered once, and the InOrder ones in order per
/// channel; UnreliableInOrder modes drop what is older than the newest seen. Packets start with their
/// PacketType; User packets carry the mode, a per-mode ushort sequence number and the payload,
/// UserFragmented ones also a group, an index and a count.
/// </summary>
internal sealed class NetConnection {
    /// <summary>
    /// The arrays below are indexed by DeliveryMode value, so modes must be below 32; the uint
    /// bitmask in ReceiveAcknowledgements relies on exactly this many bits.
    /// </summary>
    const int ModeCount = 32;
    /// <summary>
    /// Largest sequence gap that Flush lets a reliable sender run ahead of its oldest
    /// unacknowledged packet, and that the receiver accepts ahead of its expected sequence.
    /// </summary>
    const int WindowSize = 128;
    /// <summary>
    /// User header: type byte, mode byte, little-endian ushort sequence. Fragments add ushort
    /// group, index and count at offsets 4, 6 and 8, making 10 bytes.
    /// </summary>
    const int UserHeaderSize = 4;
    const int FragmentHeaderSize = 10;
    internal const int SystemHeaderSize = 2;
    /// <summary>
    /// Floor under the configured MTU; at 64 a fragment carries 54 payload bytes and an Acknowledge
    /// packet holds 20 entries.
    /// </summary>
    const int MinimumTransmissionUnit = 64;
    const int NotificationCopies = 3;

    public readonly Queue<OutgoingPacket>[] OutgoingQueues = new Queue<OutgoingPacket>[ModeCount];
    public readonly AcknowledgementSet Acknowledgements = new AcknowledgementSet();
    /// <summary>
    /// Reliable in-order packets that arrived ahead of the expected sequence; only modes above
    /// ReliableUnordered get a dictionary, the others stay null.
    /// </summary>
    public readonly Dictionary<ushort, byte[]>[] PendingReceives = new Dictionary<ushort, byte[]>[ModeCount];
    public readonly ConnectionStatistics Statistics;

    readonly NetworkNode node;
    readonly uLink.NetworkEndPoint remoteEndPoint;
    readonly bool isClient;
    readonly byte[] hailData;
    /// <summary>
    /// Reliable packets sent but not yet acknowledged, per mode and in send order, so the first
    /// entry is the oldest still waiting.
    /// </summary>
    readonly List<OutgoingPacket>[] unacknowledged = new List<OutgoingPacket>[ModeCount];
    readonly ushort[] nextSendSequence = new ushort[ModeCount];
    readonly ushort[] nextReceiveSequence = new ushort[ModeCount];
    /// <summary>
    /// Lets an UnreliableInOrder mode accept its first packet whatever its sequence, since
    /// nextReceiveSequence starts at 0.
    /// </summary>
    readonly bool[] hasReceived = new bool[ModeCount];
    /// <summary>
    /// ReliableUnordered sequences already delivered ahead of nextReceiveSequence; it stops
    /// duplicates being delivered twice until the gap closes.
    /// </summary>
    readonly HashSet<ushort> receivedUnordered = new HashSet<ushort>();
    /// <summary>
    /// Keyed by mode &lt;&lt; 16 | group, so equal group numbers in different modes do not mix.
    /// </summary>
    readonly Dictionary<int, FragmentAssembly> assemblies = new Dictionary<int, FragmentAssembly>();
    ConnectionState state = ConnectionState.Connecting;
    bool approved;
    ushort nextFragmentGroup;
    double lastReceiveTime;
    double lastPingTime;
    /// <summary>
    /// -1 means no Pong has been measured yet; Resend then uses a fixed 0.2 second delay.
    /// </summary>
    double roundTripTime = -1;
    int handshakeCount;
    double nextHandshakeTime;
    /// <summary>
    /// Reason, deadline and owed Disconnect notification saved by Close, used later by Finish or
    /// Abandon.
    /// </summary>
    string closeReason;
    double closeDeadline;
    bool closeNotification;

    internal NetConnection(NetworkNode node, uLink.NetworkEndPoint remoteEndPoint, bool isClient, byte[] hailData, double now) {
        this.node = node;
        this.remoteEndPoint = remoteEndPoint;
        this.isClient = isClient;
        this.hailData = hailData;
        Statistics = new ConnectionStatistics(this);
        lastReceiveTime = now;
        lastPingTime = now;
        for(int i = 0; i < ModeCount; i++) {
            OutgoingQueues[i] = new Queue<OutgoingPacket>();
            unacknowledged[i] = new List<OutgoingPacket>();
            if(i > (int)DeliveryMode.ReliableUnordered) {
                PendingReceives[i] = new Dictionary<ushort, byte[]>();
            }
        }
    }

    public ConnectionState GetState() {
        return state;
    }

    public byte[] GetHailData() {
        return hailData;
    }

    public uLink.NetworkEndPoint GetRemoteEndPoint() {
        return remoteEndPoint;
    }

    /// <summary>
    /// On a server connection waiting for approval: the client gets a ConnectResponse.
    /// </summary>
    public void Approve() {
        // Client connections, repeated calls and connections past the handshake are left alone.
        if(isClient || approved || state != ConnectionState.Connecting) {
            return;
        }
        approved = true;
        // The state stays Connecting; Establish makes it Connected when the next packet from the
        // client arrives, and a repeated Connect gets this response again.
        SendSystem(ConnectionMessageType.ConnectResponse, null);
    }

    /// <summary>
    /// On a server connection waiting for approval: the client gets the reason, and the connection
    /// goes without a status event.
    /// </summary>
    public void Deny(string reason) {
        if(isClient || approved || state != ConnectionState.Connecting) {
            return;
        }
        // The rejection goes out once; setting Disconnected without calling RaiseStatus is what
        // leaves out the status event.
        SendSystem(ConnectionMessageType.ConnectionRejected, writer => writer.Write(reason ?? string.Empty));
        state = ConnectionState.Disconnected;
        node.RemoveConnection(this);
    }

    public void Send(NetworkBuffer buffer, DeliveryMode mode) {
        int index = (int)mode;
        if(index < 0 || index >= ModeCount) {
            throw new ArgumentOutOfRangeException("mode");
        }
        byte[] payload = buffer.Data ?? new byte[0];
        // Sends are also dropped while Connecting or Disconnecting; nothing is kept for later.
        if(state != ConnectionState.Connected) {
            node.RaiseDebug("Dropping " + payload.Length + " bytes to " + remoteEndPoint + " since the connection is " + state);
            return;
        }
        int unit = GetTransmissionUnit();
        // Only reliable payloads are split, since the receiver rejects fragments in unreliable
        // modes. With a unit of 1400, a 3000-byte payload exceeds 1396, so chunk is 1390 and count
        // is (3000 + 1389) / 1390 = 3, of 1390, 1390 and 220 bytes.
        if(IsReliable(index) && payload.Length > unit - UserHeaderSize) {
            int chunk = unit - FragmentHeaderSize;
            int count = (payload.Length + chunk - 1) / chunk;
            // Index and count are ushort fields, so no more parts can be described.
            if(count > ushort.MaxValue) {
                throw new ArgumentException("A message of " + payload.Length + " bytes is too large", "buffer");
            }
            // The group number wraps after 65535; the receiver tells messages apart by mode and
            // group.
            ushort group = nextFragmentGroup++;
            for(int i = 0; i < count; i++) {
                int offset = i * chunk;
                int size = Math.Min(chunk, payload.Length - offset);
                byte[] data = new byte[FragmentHeaderSize + size];
                data[0] = (byte)PacketType.UserFragmented;
                WriteUInt16(data, 4, group);
                WriteUInt16(data, 6, (ushort)i);
                WriteUInt16(data, 8, (ushort)count);
                Buffer.BlockCopy(payload, offset, data, FragmentHeaderSize, size);
                // Enqueue gives each fragment its own sequence number, so fragments are
                // acknowledged and resent one by one.
                Enqueue(data, index, size);
            }
        } else {
            byte[] data = new byte[UserHeaderSize + payload.Length];
            data[0] = (byte)PacketType.User;
            Buffer.BlockCopy(payload, 0, data, UserHeaderSize, payload.Length);
            Enqueue(data, index, payload.Length);
        }
        // Sends at once what the window allows; the rest waits in the queue until acknowledgements
        // make room.
        Flush(index, NetworkNode.GetTime());
    }

    /// <summary>
    /// Ends the connection: at once when it is still in its handshake, otherwise it is Disconnecting
    /// until the next ReadEvent finds what was sent reliably acknowledged, or timeoutSeconds have
    /// passed. With sendNotification the other side gets a Disconnect with the reason, once nothing
    /// reliable waits or timeoutSeconds have passed (or when the node is disposed first).
    /// </summary>
    public void Close(string reason, float timeoutSeconds, bool sendNotification, bool unused) {
        if(state == ConnectionState.Disconnected || state == ConnectionState.Disconnecting) {
            return;
        }
        reason = reason ?? string.Empty;
        // Still in the handshake means Connecting on a client and not yet approved on a server. An
        // approved server connection that is still Connecting takes the Disconnecting path below.
        if(isClient ? state == ConnectionState.Connecting : !approved) {
            if(sendNotification) {
                SendDisconnect(reason);
            }
            End(reason);
            return;
        }
        state = ConnectionState.Disconnecting;
        closeReason = reason;
        closeNotification = sendNotification;
        // A negative timeout counts as zero, so the next Update finishes the close.
        closeDeadline = NetworkNode.GetTime() + Math.Max(0f, timeoutSeconds);
        // Only the server reports Disconnecting here; End later sees wasDisconnecting and does not
        // report it again.
        if(!isClient) {
            node.RaiseStatus(this, ConnectionState.Disconnecting, reason);
        }
        // The Disconnect goes out now only if nothing reliable is queued or unacknowledged;
        // otherwise Finish sends it.
        if(closeNotification && !HasUnacknowledged()) {
            closeNotification = false;
            SendDisconnect(reason);
        }
    }

    public override string ToString() {
        return "NetConnection " + remoteEndPoint;
    }

    /// <summary>
    /// Layout: System type byte, message type byte, then the text as a length-prefixed UTF-8 string
    /// from BinaryWriter.
    /// </summary>
    internal static byte[] CreateSystemPacket(ConnectionMessageType type, string text) {
        return CreateSystemPacket(type, writer => writer.Write(text ?? string.Empty));
    }

    static byte[] CreateSystemPacket(ConnectionMessageType type, Action<BinaryWriter> write) {
        MemoryStream stream = new MemoryStream();
        using(BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
            writer.Write((byte)PacketType.System);
            writer.Write((byte)type);
            if(write != null) {
                write(writer);
            }
        }
        // MemoryStream.ToArray still works after the writer has closed the stream, and closing
        // flushed every byte.
        return stream.ToArray();
    }

    internal void StartHandshake(double now) {
        SendConnect(now);
    }

    internal void Receive(byte[] data, int length, double now) {
        // Statistics and lastReceiveTime are updated before any check, so even a malformed packet
        // keeps the connection from timing out.
        Statistics.RecordTransfer(length, now);
        lastReceiveTime = now;
        // Truncated packets throw EndOfStreamException, an IOException; these and FormatException
        // or ArgumentException become bad-message reports.
        try {
            if(length == 0) {
                throw new EndOfStreamException();
            }
            switch((PacketType)data[0]) {
                case PacketType.System:
                    ReceiveSystem(data, length, now);
                    break;
                case PacketType.User:
                case PacketType.UserFragmented:
                    ReceiveUser(data, length, now);
                    break;
                case PacketType.Acknowledge:
                    ReceiveAcknowledgements(data, length, now);
                    break;
                default:
                    node.RaiseBadMessage("Unknown packet type " + data[0] + " from " + remoteEndPoint);
                    break;
            }
        } catch(Exception e) when(e is IOException || e is FormatException || e is ArgumentException) {
            node.RaiseBadMessage("Malformed packet of " + length + " bytes from " + remoteEndPoint + ": " + e.Message);
        }
    }

    internal void Update(double now) {
        Statistics.RecordTick();
        NetworkSettings settings = node.GetSettings();
        if(state == ConnectionState.Connecting) {
            if(isClient) {
                // With a retry maximum of 3, Connect goes out at counts 1 to 4 and the check after
                // the fourth ends the handshake: maximum plus one attempts.
                if(now >= nextHandshakeTime) {
                    if(handshakeCount > settings.GetHandshakeRetriesMaxCount()) {
                        End("Failed to establish connection");
                    } else {
                        SendConnect(now);
                    }
                }
            } else if(now - lastReceiveTime > settings.GetTimeoutDelay()) {
                End("Connection timed out");
            }
            return;
        }
        if(state == ConnectionState.Disconnecting) {
            // Resends continue so the remaining reliable data can still be acknowledged before
            // Finish.
            Resend(now);
            if(now >= closeDeadline || !HasUnacknowledged()) {
                Finish();
            }
            return;
        }
        if(state == ConnectionState.Connected) {
            if(now - lastReceiveTime > settings.GetTimeoutDelay()) {
                End("Connection timed out");
                return;
            }
            Resend(now);
            // A ping interval longer than the timeout would let a live but quiet connection time out.
            double pingInterval = Math.Min(settings.GetTimeBetweenPings(), settings.GetTimeoutDelay() / 3f);
            // With a 10 second timeout and 5 seconds between pings, pings go every 3.33 seconds; a
            // zero interval turns pinging off.
            if(pingInterval > 0 && now - lastPingTime >= pingInterval) {
                lastPingTime = now;
                // The Pong echoes this side's own clock value, so the round trip never compares
                // clocks of two machines.
                SendSystem(ConnectionMessageType.Ping, writer => writer.Write(now));
            }
        }
    }

    internal void FlushAcknowledgements() {
        // With a unit of 1400, (1400 - 3) / 3 = 465 entries fit, so 1000 pending acknowledgements
        // go out as 465, 465 and 70.
        int maximum = (GetTransmissionUnit() - AcknowledgementSet.HeaderSize) / AcknowledgementSet.EntrySize;
        while(Acknowledgements.GetCount() > 0) {
            byte[] packet = Acknowledgements.TakePacket(maximum);
            Statistics.RecordQueued(packet.Length);
            // Acknowledge packets are not acknowledged; when one is lost the sender resends, and
            // the duplicate is acknowledged again.
            Transmit(packet, new PacketInfo(PacketType.Acknowledge, DeliveryMode.Unreliable), packet.Length - AcknowledgementSet.HeaderSize, true);
        }
    }

    /// <summary>
    /// The node is going away: a notification Close still owes goes out, and the connection ends
    /// without events.
    /// </summary>
    internal void Abandon() {
        if(state == ConnectionState.Disconnecting && closeNotification) {
            closeNotification = false;
            SendDisconnect(closeReason);
        }
        state = ConnectionState.Disconnected;
        node.RemoveConnection(this);
    }

    void ReceiveSystem(byte[] data, int length, double now) {
        if(length < SystemHeaderSize) {
            throw new EndOfStreamException();
        }
        ConnectionMessageType type = (ConnectionMessageType)data[1];
        Statistics.RecordReceived(PacketType.System, DeliveryMode.Unreliable, length - SystemHeaderSize, now);
        BinaryReader reader = new BinaryReader(new MemoryStream(data, SystemHeaderSize, length - SystemHeaderSize), Encoding.UTF8);
        switch(type) {
            case ConnectionMessageType.Connect:
                // A Connect after approval means the ConnectResponse was lost, so it is repeated;
                // before approval it is ignored here.
                if(!isClient && approved) {
                    SendSystem(ConnectionMessageType.ConnectResponse, null);
                }
                break;
            case ConnectionMessageType.ConnectResponse:
                // Each repeated ConnectResponse is answered with ConnectionEstablished again in
                // case the last one was lost; only the first raises Connected.
                if(isClient && (state == ConnectionState.Connecting || state == ConnectionState.Connected)) {
                    if(state == ConnectionState.Connecting) {
                        state = ConnectionState.Connected;
                        lastPingTime = now;
                        node.RaiseStatus(this, ConnectionState.Connected, "Connected");
                    }
                    SendSystem(ConnectionMessageType.ConnectionEstablished, null);
                }
                break;
            case ConnectionMessageType.ConnectionEstablished:
                if(!isClient) {
                    // Later client packets such as Ping or user data also establish the server
                    // side through Establish.
                    Establish(now);
                }
                break;
            case ConnectionMessageType.ConnectionRejected:
                string rejection = reader.ReadString();
                if(isClient && state == ConnectionState.Connecting) {
                    Reject(rejection);
                }
                break;
            case ConnectionMessageType.Disconnect:
                string reason = reader.ReadString();
                // A Disconnect that arrives during this side's own close finishes it without
                // sending a Disconnect back.
                if(state == ConnectionState.Disconnecting) {
                    closeNotification = false;
                    Finish();
                } else {
                    End(reason);
                }
                break;
            case ConnectionMessageType.Ping:
                double pingTime = reader.ReadDouble();
                // The first Ping from an approved client also establishes the server side.
                if(Establish(now)) {
                    SendSystem(ConnectionMessageType.Pong, writer => writer.Write(pingTime));
                }
                break;
            case ConnectionMessageType.Pong:
                double sentTime = reader.ReadDouble();
                // A sent time later than now cannot give a round trip and is ignored.
                if(Establish(now) && sentTime <= now) {
                    roundTripTime = now - sentTime;
                }
                break;
            default:
                node.RaiseBadMessage("Unexpected connection message " + type + " from " + remoteEndPoint);
                break;
        }
    }

    void ReceiveUser(byte[] data, int length, double now) {
        bool fragment = data[0] == (byte)PacketType.UserFragmented;
        int headerSize = fragment ? FragmentHeaderSize : UserHeaderSize;
        if(length < headerSize) {
            throw new EndOfStreamException();
        }
        int mode = data[1];
        // Rejects modes from 32 up, fragments in unreliable modes, a fragment count of zero and an
        // index not below the count.
        if(mode >= ModeCount || (fragment && !IsReliable(mode)) || (fragment && (ReadUInt16(data, 8) == 0 || ReadUInt16(data, 6) >= ReadUInt16(data, 8)))) {
            node.RaiseBadMessage("Invalid " + (PacketType)data[0] + " packet header from " + remoteEndPoint);
            return;
        }
        Statistics.RecordReceived((PacketType)data[0], (DeliveryMode)mode, length - headerSize, now);
        // Data before establishment or during Disconnecting is dropped here, before any
        // acknowledgement is recorded.
        if(!Establish(now) || state != ConnectionState.Connected) {
            return;
        }
        ushort sequence = ReadUInt16(data, 2);
        // Trimmed to length since data may be longer than the datagram, and Deliver takes the
        // payload size from the array length.
        byte[] packet = new byte[length];
        Buffer.BlockCopy(data, 0, packet, 0, length);
        if(!IsReliable(mode)) {
            // UnreliableInOrder keeps only packets newer than the newest seen: after 10, a late 9
            // gives Difference(9, 11) = -2 and a repeated 10 gives -1, both dropped.
            if(mode != (int)DeliveryMode.Unreliable) {
                if(hasReceived[mode] && Difference(sequence, nextReceiveSequence[mode]) < 0) {
                    return;
                }
                hasReceived[mode] = true;
                nextReceiveSequence[mode] = (ushort)(sequence + 1);
            }
            Deliver(packet);
            return;
        }
        // The gap is read as signed 16 bits, so wraparound works: sequence 2 with 65534 expected
        // gives 4.
        int distance = Difference(sequence, nextReceiveSequence[mode]);
        // Beyond the window and not acknowledged, so the sender keeps resending it.
        if(distance >= WindowSize) {
            return;
        }
        // Repeats with negative distance are acknowledged again, because a repeat means the
        // earlier acknowledgement was lost.
        Acknowledgements.Add(mode, sequence);
        if(distance < 0) {
            return;
        }
        // Delivered at once; when the gap closes the start moves past the early ones: with 5
        // expected and 6, 7 in the set, receiving 5 moves it to 8.
        if(mode == (int)DeliveryMode.ReliableUnordered) {
            if(distance == 0) {
                Deliver(packet);
                nextReceiveSequence[mode]++;
                while(receivedUnordered.Remove(nextReceiveSequence[mode])) {
                    nextReceiveSequence[mode]++;
                }
            } else if(receivedUnordered.Add(sequence)) {
                Deliver(packet);
            }
            return;
        }
        Dictionary<ushort, byte[]> pending = PendingReceives[mode];
        // A repeat overwrites the same entry, so it is still delivered only once.
        if(distance > 0) {
            pending[sequence] = packet;
            return;
        }
        Deliver(packet);
        nextReceiveSequence[mode]++;
        // With 3 expected and 4, 5 waiting, receiving 3 delivers 3, 4 and 5 and then expects 6.
        while(pending.TryGetValue(nextReceiveSequence[mode], out packet)) {
            pending.Remove(nextReceiveSequence[mode]);
            Deliver(packet);
            nextReceiveSequence[mode]++;
        }
    }

    void ReceiveAcknowledgements(byte[] data, int length, double now) {
        if(length < AcknowledgementSet.HeaderSize) {
            throw new EndOfStreamException();
        }
        int count = ReadUInt16(data, 1);
        // On a mismatch the packet is reported as malformed and none of its entries are applied.
        if(length != AcknowledgementSet.HeaderSize + count * AcknowledgementSet.EntrySize) {
            throw new EndOfStreamException("Acknowledgement count does not match the length");
        }
        Statistics.RecordReceived(PacketType.Acknowledge, DeliveryMode.Unreliable, length - AcknowledgementSet.HeaderSize, now);
        if(!Establish(now)) {
            return;
        }
        uint acknowledgedModes = 0;
        for(int i = 0; i < count; i++) {
            int offset = AcknowledgementSet.HeaderSize + i * AcknowledgementSet.EntrySize;
            int mode = data[offset];
            ushort sequence = ReadUInt16(data, offset + 1);
            // Unknown modes are skipped, and entries for packets no longer waiting change nothing.
            if(mode >= ModeCount) {
                continue;
            }
            int index = unacknowledged[mode].FindIndex(packet => packet.Sequence == sequence);
            if(index >= 0) {
                unacknowledged[mode].RemoveAt(index);
                acknowledgedModes |= 1u << mode;
            }
        }
        // Each mode whose window lost packets gets a Flush, since queued packets may now fit.
        for(int mode = 0; mode < ModeCount; mode++) {
            if((acknowledgedModes & 1u << mode) != 0) {
                Flush(mode, now);
            }
        }
    }

    /// <summary>
    /// A server connection that was approved is Connected by the first packet after the handshake.
    /// True when the connection carries traffic.
    /// </summary>
    bool Establish(double now) {
        // Only the server side changes state here; a client becomes Connected on ConnectResponse.
        if(!isClient && approved && state == ConnectionState.Connecting) {
            state = ConnectionState.Connected;
            lastPingTime = now;
            node.RaiseStatus(this, ConnectionState.Connected, "Connected");
        }
        // Disconnecting counts too, so acknowledgements and pings keep working while a close
        // waits.
        return state == ConnectionState.Connected || state == ConnectionState.Disconnecting;
    }

    void Deliver(byte[] packet) {
        DeliveryMode mode = (DeliveryMode)packet[1];
        if(packet[0] == (byte)PacketType.User) {
            byte[] payload = new byte[packet.Length - UserHeaderSize];
            Buffer.BlockCopy(packet, UserHeaderSize, payload, 0, payload.Length);
            node.RaiseEvent(NetworkEvent.Data, this, remoteEndPoint, mode, payload);
            return;
        }
        // In-order modes hand parts over in sequence; ReliableUnordered may hand them over in any
        // order, which FragmentAssembly accepts by index.
        int key = packet[1] << 16 | ReadUInt16(packet, 4);
        int index = ReadUInt16(packet, 6);
        int count = ReadUInt16(packet, 8);
        FragmentAssembly assembly;
        if(!assemblies.TryGetValue(key, out assembly)) {
            assembly = new FragmentAssembly(count);
            assemblies.Add(key, assembly);
        } else if(assembly.GetCount() != count) {
            assemblies.Remove(key);
            node.RaiseBadMessage("Fragment counts of one message differ from " + remoteEndPoint);
            return;
        }
        byte[] part = new byte[packet.Length - FragmentHeaderSize];
        Buffer.BlockCopy(packet, FragmentHeaderSize, part, 0, part.Length);
        if(assembly.Add(index, part)) {
            assemblies.Remove(key);
            node.RaiseEvent(NetworkEvent.Data, this, remoteEndPoint, mode, assembly.Join());
        }
    }

    /// <summary>
    /// Without a ConnectionRejected handler the rejection shows as a Disconnected status carrying
    /// the reason.
    /// </summary>
    void Reject(string reason) {
        state = ConnectionState.Disconnected;
        node.RemoveConnection(this);
        if(node.IsRegistered(NetworkEvent.ConnectionRejected)) {
            node.RaiseEvent(NetworkEvent.ConnectionRejected, this, remoteEndPoint, DeliveryMode.Unreliable, NetworkNode.TextData(reason));
        } else {
            node.RaiseStatus(this, ConnectionState.Disconnected, reason);
        }
    }

    /// <summary>
    /// The connection is over: a server reports Disconnecting (unless Close already did) and then
    /// Disconnected, a client Disconnected.
    /// </summary>
    void End(string reason) {
        bool wasDisconnecting = state == ConnectionState.Disconnecting;
        // The connection is removed from the node before the status events are raised.
        state = ConnectionState.Disconnected;
        node.RemoveConnection(this);
        if(!isClient && !wasDisconnecting) {
            node.RaiseStatus(this, ConnectionState.Disconnecting, reason);
        }
        node.RaiseStatus(this, ConnectionState.Disconnected, reason);
    }

    void Finish() {
        if(closeNotification) {
            closeNotification = false;
            SendDisconnect(closeReason);
        }
        End(closeReason);
    }

    void SendConnect(double now) {
        handshakeCount++;
        // A negative retry delay counts as zero, so every Update retries.
        nextHandshakeTime = now + Math.Max(0f, node.GetSettings().GetHandshakeRetryDelay());
        SendSystem(ConnectionMessageType.Connect, writer => {
            writer.Write(node.GetSettings().GetAppIdentifier());
            // -1 marks missing hail data, keeping it distinct from an empty array.
            writer.Write(hailData == null ? -1 : hailData.Length);
            if(hailData != null) {
                writer.Write(hailData);
            }
        });
    }

    /// <summary>
    /// Sent more than once, since nothing acknowledges it.
    /// </summary>
    void SendDisconnect(string reason) {
        byte[] data = CreateSystemPacket(ConnectionMessageType.Disconnect, reason);
        PacketInfo info = new PacketInfo(PacketType.System, DeliveryMode.Unreliable);
        Statistics.RecordQueued(data.Length);
        for(int i = 0; i < NotificationCopies; i++) {
            // Only the first copy counts as sent in the statistics; the others count as relays.
            Transmit(data, info, data.Length - SystemHeaderSize, i == 0);
        }
    }

    void SendSystem(ConnectionMessageType type, Action<BinaryWriter> write) {
        byte[] data = CreateSystemPacket(type, write);
        Statistics.RecordQueued(data.Length);
        Transmit(data, new PacketInfo(PacketType.System, DeliveryMode.Unreliable), data.Length - SystemHeaderSize, true);
    }

    void Enqueue(byte[] data, int mode, int payloadSize) {
        // Sequences are kept per mode and wrap after 65535; Difference compares them across the
        // wrap.
        ushort sequence = nextSendSequence[mode]++;
        data[1] = (byte)mode;
        WriteUInt16(data, 2, sequence);
        OutgoingQueues[mode].Enqueue(new OutgoingPacket(data, new PacketInfo((PacketType)data[0], (DeliveryMode)mode), sequence, payloadSize));
        Statistics.RecordQueued(data.Length);
    }

    /// <summary>
    /// Sends what waits in the mode's queue; a reliable packet waits while it is a window or more
    /// ahead of the oldest unacknowledged one.
    /// </summary>
    void Flush(int mode, double now) {
        Queue<OutgoingPacket> queue = OutgoingQueues[mode];
        List<OutgoingPacket> waiting = unacknowledged[mode];
        bool reliable = IsReliable(mode);
        while(queue.Count > 0) {
            OutgoingPacket packet = queue.Peek();
            // With 100 as the oldest unacknowledged sequence, 227 is sent (gap 127) and 228 waits
            // until 100 is acknowledged.
            if(reliable && waiting.Count > 0 && Difference(packet.Sequence, waiting[0].Sequence) >= WindowSize) {
                break;
            }
            queue.Dequeue();
            Transmit(packet.Data, packet.Info, packet.PayloadSize, true);
            // Unreliable packets are sent once and forgotten.
            if(reliable) {
                Statistics.RecordReliable(packet.Info.Type);
                packet.LastSent = now;
                waiting.Add(packet);
            }
        }
    }

    void Resend(double now) {
        // Twice the round trip plus 0.05, held between 0.1 and 0.5: a round trip of 0.08 gives
        // 0.21, 0.01 gives 0.1 and 0.3 gives 0.5.
        double delay = roundTripTime < 0 ? 0.2 : Math.Min(0.5, Math.Max(0.1, roundTripTime * 2 + 0.05));
        for(int mode = 0; mode < ModeCount; mode++) {
            foreach(OutgoingPacket packet in unacknowledged[mode]) {
                if(now - packet.LastSent >= delay) {
                    packet.LastSent = now;
                    Transmit(packet.Data, packet.Info, packet.PayloadSize, false);
                }
            }
        }
    }

    /// <summary>
    /// A first sending counts as sent with its header bytes, a repeat as a relay with all its bytes
    /// as overhead.
    /// </summary>
    void Transmit(byte[] data, PacketInfo info, int payloadSize, bool first) {
        node.SendDatagram(data, remoteEndPoint);
        if(first) {
            Statistics.RecordSent(info, payloadSize);
            Statistics.RecordHeader(data.Length - payloadSize);
        } else {
            Statistics.RecordRelay(info);
            Statistics.RecordOverhead(data.Length);
        }
    }

    /// <summary>
    /// Queued packets count too, so a close also waits for data the window has not sent yet.
    /// </summary>
    bool HasUnacknowledged() {
        for(int mode = 0; mode < ModeCount; mode++) {
            if(unacknowledged[mode].Count > 0 || OutgoingQueues[mode].Count > 0) {
                return true;
            }
        }
        return false;
    }

    int GetTransmissionUnit() {
        return Math.Max(MinimumTransmissionUnit, node.GetSettings().GetMaximumTransmissionUnit());
    }

    static bool IsReliable(int mode) {
        return mode >= (int)DeliveryMode.ReliableUnordered;
    }

    /// <summary>
    /// Signed distance from b to a across the 16-bit wrap, from -32768 to 32767.
    /// </summary>
    static int Difference(ushort a, ushort b) {
        return (short)(a - b);
    }

    /// <summary>
    /// Little-endian, matching WriteUInt16 and the entry layout that AcknowledgementSet writes.
    /// </summary>
    static ushort ReadUInt16(byte[] data, int offset) {
        return (ushort)(data[offset] | data[offset + 1] << 8);
    }

    static void WriteUInt16(byte[] data, int offset, ushort value) {
        data[offset] = (byte)value;
        data[offset + 1] = (byte)(value >> 8);
    }
}
