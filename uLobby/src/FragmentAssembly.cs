using System.Collections.Generic;

/// <summary>
/// The parts of one fragmented message as they are delivered, put together once all are in.
/// </summary>
internal sealed class FragmentAssembly {
    readonly Dictionary<int, byte[]> parts = new Dictionary<int, byte[]>();
    readonly int count;
    int length;

    public FragmentAssembly(int count) {
        this.count = count;
    }

    public int GetCount() {
        return count;
    }

    /// <summary>
    /// True when this part completes the message.
    /// </summary>
    public bool Add(int index, byte[] part) {
        if(parts.ContainsKey(index)) {
            return false;
        }
        parts.Add(index, part);
        length += part.Length;
        return parts.Count == count;
    }

    public byte[] Join() {
        byte[] message = new byte[length];
        int offset = 0;
        for(int i = 0; i < count; i++) {
            parts[i].CopyTo(message, offset);
            offset += parts[i].Length;
        }
        return message;
    }
}
