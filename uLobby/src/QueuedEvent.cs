/// <summary>
/// One event waiting in a node until ReadEvent hands it out; Data is what goes into the read buffer.
/// </summary>
internal sealed class QueuedEvent {
    public NetworkEvent Type;
    public NetConnection Connection;
    public uLink.NetworkEndPoint EndPoint;
    public DeliveryMode Mode;
    public byte[] Data;
}
