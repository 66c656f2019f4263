using System.Collections.Generic;

/// <summary>
/// Hands out the lowest free peer ID, starting from 0; released IDs are given out again.
/// </summary>
internal sealed class PeerIdPool {
    readonly SortedSet<uint> released = new SortedSet<uint>();
    uint next;

    public uint Acquire() {
        if(released.Count > 0) {
            uint id = released.Min;
            released.Remove(id);
            return id;
        }
        return next++;
    }

    public void Release(uint id) {
        if(id < next) {
            released.Add(id);
        }
    }
}
