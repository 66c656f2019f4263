/*
 * Holds one packet's bytes as a growing array with a read cursor. Reads walk forward from the
 * start, and writes append at the end. Strings use the BinaryReader/BinaryWriter format: a 7-bit
 * encoded byte-length prefix followed by UTF-8 bytes.
 */
using System.IO;
using System.Text;

/// <summary>
/// The bytes of one packet or network event. Data holds exactly the content; reads advance a
/// position, writes append.
/// </summary>
internal sealed class NetworkBuffer {
    public byte[] Data;
    /// <summary>
    /// Index of the next unread byte. Reset sets it back to 0, and appending never moves it.
    /// </summary>
    int position;

    public NetworkBuffer() : this(new byte[0]) {
    }

    public NetworkBuffer(byte[] data) {
        Reset(data);
    }

    public static NetworkBuffer FromBytes(byte[] data) {
        return new NetworkBuffer(data);
    }

    public void Reset(byte[] data) {
        Data = data;
        position = 0;
    }

    public byte ReadByte() {
        // Reading past the end throws IndexOutOfRangeException, and the cursor is still advanced.
        return Data[position++];
    }

    public string ReadString() {
        using(BinaryReader reader = new BinaryReader(new MemoryStream(Data, position, Data.Length - position), Encoding.UTF8)) {
            string value = reader.ReadString();
            // The stream's Position counts from the slice start, so it equals the bytes consumed.
            // For "ab" that is 3: a prefix byte of 2 plus two UTF-8 bytes. If the string is
            // truncated, ReadString throws first and the cursor does not move.
            position += (int)reader.BaseStream.Position;
            return value;
        }
    }

    public void Write(byte value) {
        Append(new byte[] { value });
    }

    public void Write(string value) {
        MemoryStream stream = new MemoryStream();
        using(BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
            // A null string is written as the empty string: one prefix byte of 0.
            writer.Write(value ?? string.Empty);
        }
        Append(stream.ToArray());
    }

    void Append(byte[] bytes) {
        // Each append builds a new array of the combined length, so a write costs the whole buffer
        // size.
        byte[] joined = new byte[Data.Length + bytes.Length];
        Data.CopyTo(joined, 0);
        bytes.CopyTo(joined, Data.Length);
        Data = joined;
    }
}
