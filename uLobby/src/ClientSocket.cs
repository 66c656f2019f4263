using System;

/// <summary>
/// One connection to a ServerSocket, from a socket bound to the settings' local IP and any free port.
/// </summary>
internal sealed class ClientSocket : NetworkNode {
    NetConnection serverConnection;

    public ClientSocket(NetworkSettings settings) : base(settings) {
    }

    /// <summary>
    /// Binds the socket and starts the handshake; the outcome comes as events.
    /// </summary>
    public void Connect(uLink.NetworkEndPoint endPoint, byte[] hailData) {
        if(endPoint == null) {
            throw new ArgumentNullException("endPoint");
        }
        if(socket != null || serverConnection != null) {
            throw new InvalidOperationException("Client socket has already connected");
        }
        OpenSocket(0);
        double now = GetTime();
        serverConnection = new NetConnection(this, endPoint, true, hailData, now);
        AddConnection(serverConnection);
        serverConnection.StartHandshake(now);
    }

    /// <summary>
    /// The connection made by Connect, also after it has ended; null before.
    /// </summary>
    public NetConnection GetServerConnection() {
        return serverConnection;
    }

    public bool ReadEvent(NetworkBuffer buffer, out NetworkEvent networkEvent, out uLink.NetworkEndPoint endPoint, out DeliveryMode mode) {
        QueuedEvent queued;
        if(!ReadQueuedEvent(buffer, out queued)) {
            networkEvent = NetworkEvent.Data;
            endPoint = null;
            mode = DeliveryMode.Unreliable;
            return false;
        }
        networkEvent = queued.Type;
        endPoint = queued.EndPoint;
        mode = queued.Mode;
        return true;
    }

    protected override void HandleUnknownSender(byte[] data, int length, uLink.NetworkEndPoint sender, double now) {
        IgnoreUnknownSender(data, length, sender);
    }
}
