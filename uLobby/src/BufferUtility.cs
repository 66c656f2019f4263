/*
 * Wraps the bytes of a uLink BitStream in a NetworkBuffer.
 */
using uLink;

internal static class BufferUtility {
    public static NetworkBuffer FromBitStream(BitStream stream) {
        return NetworkBuffer.FromBytes(stream.data);
    }
}
