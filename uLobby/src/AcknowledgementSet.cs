using System.Collections.Generic;

/// <summary>
/// Reliable packets received and not yet acknowledged, sent back in Acknowledge packets:
/// the type byte, a ushort count, then per packet its mode byte and ushort sequence number.
/// </summary>
internal sealed class AcknowledgementSet {
    public const int HeaderSize = 3;
    public const int EntrySize = 3;

    readonly List<int> entries = new List<int>();

    public int GetCount() {
        return entries.Count;
    }

    public void Add(int mode, ushort sequence) {
        entries.Add(mode << 16 | sequence);
    }

    /// <summary>
    /// Takes up to maximumEntries (at least one) off the set into one packet.
    /// </summary>
    public byte[] TakePacket(int maximumEntries) {
        int count = System.Math.Min(entries.Count, System.Math.Max(1, System.Math.Min(maximumEntries, ushort.MaxValue)));
        byte[] packet = new byte[HeaderSize + count * EntrySize];
        packet[0] = (byte)PacketType.Acknowledge;
        packet[1] = (byte)count;
        packet[2] = (byte)(count >> 8);
        for(int i = 0; i < count; i++) {
            int offset = HeaderSize + i * EntrySize;
            packet[offset] = (byte)(entries[i] >> 16);
            packet[offset + 1] = (byte)entries[i];
            packet[offset + 2] = (byte)(entries[i] >> 8);
        }
        entries.RemoveRange(0, count);
        return packet;
    }
}
