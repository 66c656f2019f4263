/*
 * Keeps running traffic counters for one NetConnection. The transport calls the internal Record
 * methods as packets are queued, sent, received, relayed or ticked, and callers read the totals
 * back through the getters. Most counts exist twice: once over all packets, and once over packets
 * whose type is PacketType.User. User packets are also tallied per DeliveryMode in two 32-slot
 * arrays. A few getters skip the counters and walk the owner's live queues instead, so they show
 * current state rather than history, and ResetCounters clears only part of the counters.
 */
using System;

internal sealed class ConnectionStatistics {
    NetConnection connection;
    long sentCount;
    long receivedCount;
    long queuedCount;
    long transferCount;
    long sentBytes;
    long receivedBytes;
    long reliableCount;
    long relayedCount;
    long overheadBytes;
    long headerBytes;
    long userSentCount;
    long userReceivedCount;
    long userSentBytes;
    long userReceivedBytes;
    long userReliableCount;
    long userRelayedCount;
    long tickCount;

    /// <summary>
    /// Indexed by the integer value of a DeliveryMode, so recording or reading a mode whose value
    /// lies outside 0 to 31 throws IndexOutOfRangeException.
    /// </summary>
    long[] sentUserCounts = new long[32];
    long[] receivedUserCounts = new long[32];

    /// <summary>
    /// A null owner throws at once, so the queue-walking getters can rely on connection being set.
    /// </summary>
    public ConnectionStatistics(NetConnection owner) {
        if(owner == null) {
            throw new ArgumentNullException("connection");
        }
        connection = owner;
        ResetCounters();
    }

    public long GetTransferCount() {
        return transferCount;
    }

    public long GetQueuedCount() {
        return queuedCount;
    }

    public long GetOverheadBytes() {
        return overheadBytes;
    }

    public long GetHeaderBytes() {
        return headerBytes;
    }

    public long GetReliableCount() {
        return reliableCount;
    }

    public long GetRelayedCount() {
        return relayedCount;
    }

    public long GetTickCount() {
        return tickCount;
    }

    public long GetSentUserCountByKind(DeliveryMode mode) {
        return sentUserCounts[(int)mode];
    }

    public long GetReceivedUserCountByKind(DeliveryMode mode) {
        return receivedUserCounts[(int)mode];
    }

    /// <summary>
    /// Slot 0 and slot 16 each have their own getter, while the range getters sum slots 1 to 15 and
    /// 17 to 31, so together the four sent getters cover all 32 slots; the received getters below
    /// split the same way.
    /// </summary>
    public long GetSentUserCountKindZero() {
        return sentUserCounts[0];
    }

    public long GetSentUserCountKindSixteen() {
        return sentUserCounts[16];
    }

    public long GetSentUserCountLowRange() {
        return sentUserCounts[1] + sentUserCounts[2] + sentUserCounts[3] + sentUserCounts[4] + sentUserCounts[5] + sentUserCounts[6] + sentUserCounts[7] + sentUserCounts[8] + sentUserCounts[9] + sentUserCounts[10] + sentUserCounts[11] + sentUserCounts[12] + sentUserCounts[13] + sentUserCounts[14] + sentUserCounts[15];
    }

    public long GetSentUserCountHighRange() {
        return sentUserCounts[17] + sentUserCounts[18] + sentUserCounts[19] + sentUserCounts[20] + sentUserCounts[21] + sentUserCounts[22] + sentUserCounts[23] + sentUserCounts[24] + sentUserCounts[25] + sentUserCounts[26] + sentUserCounts[27] + sentUserCounts[28] + sentUserCounts[29] + sentUserCounts[30] + sentUserCounts[31];
    }

    public long GetReceivedUserCountKindZero() {
        return receivedUserCounts[0];
    }

    public long GetReceivedUserCountKindSixteen() {
        return receivedUserCounts[16];
    }

    public long GetReceivedUserCountLowRange() {
        return receivedUserCounts[1] + receivedUserCounts[2] + receivedUserCounts[3] + receivedUserCounts[4] + receivedUserCounts[5] + receivedUserCounts[6] + receivedUserCounts[7] + receivedUserCounts[8] + receivedUserCounts[9] + receivedUserCounts[10] + receivedUserCounts[11] + receivedUserCounts[12] + receivedUserCounts[13] + receivedUserCounts[14] + receivedUserCounts[15];
    }

    public long GetReceivedUserCountHighRange() {
        return receivedUserCounts[17] + receivedUserCounts[18] + receivedUserCounts[19] + receivedUserCounts[20] + receivedUserCounts[21] + receivedUserCounts[22] + receivedUserCounts[23] + receivedUserCounts[24] + receivedUserCounts[25] + receivedUserCounts[26] + receivedUserCounts[27] + receivedUserCounts[28] + receivedUserCounts[29] + receivedUserCounts[30] + receivedUserCounts[31];
    }

    /// <summary>
    /// Reads the owner's outgoing queues at call time and skips null slots, returning 0 when every
    /// slot is null or the array is empty; ResetCounters has no effect on it.
    /// </summary>
    public int GetQueuedOutgoingCount() {
        int total = 0;
        for(int i = 0; i < connection.OutgoingQueues.Length; i++) {
            if(connection.OutgoingQueues[i] != null) {
                total += connection.OutgoingQueues[i].Count;
            }
        }
        return total;
    }

    public int GetAckCount() {
        return connection.Acknowledgements.GetCount();
    }

    /// <summary>
    /// Same pattern over the pending receive slots, with null entries counted as empty.
    /// </summary>
    public int GetPendingReceiveCount() {
        int total = 0;
        for(int i = 0; i < connection.PendingReceives.Length; i++) {
            var pending = connection.PendingReceives[i];
            if(pending != null) {
                total += pending.Count;
            }
        }
        return total;
    }

    /// <summary>
    /// Zeroes the byte and packet totals and the queued, transfer and overhead counts. The
    /// reliable, relayed, header and tick counts and both per-mode arrays are left alone, so they
    /// keep accumulating across resets.
    /// </summary>
    public void ResetCounters() {
        sentBytes = 0;
        receivedBytes = 0;
        userSentBytes = 0;
        userReceivedBytes = 0;
        sentCount = 0;
        receivedCount = 0;
        queuedCount = 0;
        transferCount = 0;
        userSentCount = 0;
        userReceivedCount = 0;
        overheadBytes = 0;
    }

    /// <summary>
    /// With includeInternal true this returns the count over every packet type; with false it
    /// returns only the PacketType.User subset.
    /// </summary>
    public long GetSentCount(bool includeInternal) {
        return includeInternal ? sentCount : userSentCount;
    }

    public long GetReceivedCount(bool includeInternal) {
        return includeInternal ? receivedCount : userReceivedCount;
    }

    public long GetReceivedBytes(bool includeInternal) {
        return includeInternal ? receivedBytes : userReceivedBytes;
    }

    public long GetSentBytes(bool includeInternal) {
        return includeInternal ? sentBytes : userSentBytes;
    }

    /// <summary>
    /// Transfers feed receivedBytes, so GetReceivedBytes(true) counts the bytes passed here, which
    /// RecordReceived never adds.
    /// </summary>
    internal void RecordTransfer(int bytes, double time) {
        transferCount++;
        receivedBytes += bytes;
    }

    internal void RecordReceived(PacketType type, DeliveryMode mode, int bytes, double time) {
        receivedCount++;
        if(type == PacketType.User) {
            userReceivedCount++;
            // Each user packet adds four bytes on top of its payload, so a 10-byte payload raises
            // userReceivedBytes by 14, while RecordSent adds its bytes unchanged.
            userReceivedBytes += 4 + bytes;
            receivedUserCounts[(int)mode]++;
        }
    }

    /// <summary>
    /// sentBytes grows only here, so GetSentBytes(true) totals queued bytes, whereas
    /// GetSentBytes(false) totals the bytes passed to RecordSent.
    /// </summary>
    internal void RecordQueued(int bytes) {
        queuedCount++;
        sentBytes += bytes;
    }

    internal void RecordSent(PacketInfo info, int bytes) {
        sentCount++;
        if(info.Type == PacketType.User) {
            userSentCount++;
            userSentBytes += bytes;
            sentUserCounts[(int)info.Mode]++;
        }
    }

    internal void RecordRelay(PacketInfo info) {
        relayedCount++;
        if(info.Type == PacketType.User) {
            userRelayedCount++;
        }
    }

    internal void RecordTick() {
        tickCount++;
    }

    internal void RecordReliable(PacketType type) {
        reliableCount++;
        if(type == PacketType.User) {
            userReliableCount++;
        }
    }

    internal void RecordOverhead(int bytes) {
        overheadBytes += bytes;
    }

    internal void RecordHeader(int bytes) {
        headerBytes += bytes;
    }
}
