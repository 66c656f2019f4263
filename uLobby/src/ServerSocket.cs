/*
 * Accepts connections as a UDP server. Start binds the listen port, and then the caller polls
 * ReadEvent. A datagram from an unknown end point becomes a connection only when it is a
 * well-formed Connect system packet carrying this app identifier, and a free slot remains. The
 * connection is then approved at once, or handed to the caller as a ConnectionApproval event when
 * that callback is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Listens on the settings' local IP and listen port and takes connections from ClientSockets with
/// the same app identifier, up to the settings' connection count.
/// </summary>
internal sealed class ServerSocket : NetworkNode {
    public ServerSocket(NetworkSettings settings) : base(settings) {
    }

    public void Start() {
        // Dispose clears the socket, so a disposed server can be started again.
        if(socket != null) {
            throw new InvalidOperationException("Server socket is already started");
        }
        OpenSocket(GetSettings().GetListenPort());
    }

    public List<NetConnection> GetConnections() {
        // A snapshot, so the caller may close connections while iterating over it.
        return new List<NetConnection>(connections.Values);
    }

    public bool ReadEvent(NetworkBuffer buffer, out NetworkEvent networkEvent, out NetConnection connection, out uLink.NetworkEndPoint endPoint, out DeliveryMode mode) {
        QueuedEvent queued;
        if(!ReadQueuedEvent(buffer, out queued)) {
            // On false, the outputs hold placeholder defaults and the buffer is left untouched.
            networkEvent = NetworkEvent.Data;
            connection = null;
            endPoint = null;
            mode = DeliveryMode.Unreliable;
            return false;
        }
        networkEvent = queued.Type;
        connection = queued.Connection;
        endPoint = queued.EndPoint;
        mode = queued.Mode;
        return true;
    }

    protected override void HandleUnknownSender(byte[] data, int length, uLink.NetworkEndPoint sender, double now) {
        // Any datagram other than a Connect system packet from an unknown sender is only reported,
        // never answered.
        if(length < NetConnection.SystemHeaderSize || data[0] != (byte)PacketType.System || data[1] != (byte)ConnectionMessageType.Connect) {
            IgnoreUnknownSender(data, length, sender);
            return;
        }
        string appIdentifier;
        byte[] hailData;
        try {
            // After the system header come the app identifier string, an Int32 hail length and
            // that many hail bytes. A negative length means no hail data.
            using(BinaryReader reader = new BinaryReader(new MemoryStream(data, NetConnection.SystemHeaderSize, length - NetConnection.SystemHeaderSize), Encoding.UTF8)) {
                appIdentifier = reader.ReadString();
                int hailLength = reader.ReadInt32();
                hailData = hailLength < 0 ? null : reader.ReadBytes(hailLength);
                // ReadBytes returns fewer bytes at the end of the data, so a short hail is treated
                // as malformed.
                if(hailData != null && hailData.Length != hailLength) {
                    throw new EndOfStreamException();
                }
            }
        } catch(Exception) {
            // Malformed connects get no reply, unlike the rejections below.
            RaiseBadMessage("Malformed connect packet from " + sender);
            return;
        }
        if(appIdentifier != GetSettings().GetAppIdentifier()) {
            Reject(sender, "Wrong application identifier");
            return;
        }
        // With a limit of 32 and 32 connections, a new Connect is rejected. Unapproved connections
        // count as well, since they are added before approval.
        if(connections.Count >= GetSettings().GetMaximumConnections()) {
            Reject(sender, "No free connection slots");
            return;
        }
        NetConnection connection = new NetConnection(this, sender, false, hailData, now);
        AddConnection(connection);
        // Counts the Connect datagram itself toward the new connection's traffic.
        connection.Statistics.RecordTransfer(length, now);
        connection.Statistics.RecordReceived(PacketType.System, DeliveryMode.Unreliable, length, now);
        if(IsRegistered(NetworkEvent.ConnectionApproval)) {
            // Hands the caller a separate copy of the hail bytes and an empty array when there are
            // none, so the event data is never null.
            RaiseEvent(NetworkEvent.ConnectionApproval, connection, sender, DeliveryMode.Unreliable, hailData == null ? new byte[0] : (byte[])hailData.Clone());
        } else {
            connection.Approve();
        }
    }

    void Reject(uLink.NetworkEndPoint sender, string reason) {
        RaiseDebug("Rejecting connection from " + sender + ": " + reason);
        // Sent once with no connection created, so a lost rejection shows up only through the
        // client's own retries or timeout.
        SendDatagram(NetConnection.CreateSystemPacket(ConnectionMessageType.ConnectionRejected, reason), sender);
    }
}
