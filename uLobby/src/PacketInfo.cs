/// <summary>
/// The kind and delivery mode of a packet, as ConnectionStatistics records it.
/// </summary>
internal struct PacketInfo {
    public PacketType Type;
    public DeliveryMode Mode;

    public PacketInfo(PacketType type, DeliveryMode mode) {
        Type = type;
        Mode = mode;
    }
}
