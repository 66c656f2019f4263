/// <summary>
/// A packet of a connection's outgoing queue, and, on a reliable mode, until it is acknowledged.
/// </summary>
internal sealed class OutgoingPacket {
    public byte[] Data;
    public PacketInfo Info;
    public ushort Sequence;
    public int PayloadSize;
    public double LastSent;

    public OutgoingPacket(byte[] data, PacketInfo info, ushort sequence, int payloadSize) {
        Data = data;
        Info = info;
        Sequence = sequence;
        PayloadSize = payloadSize;
    }
}
