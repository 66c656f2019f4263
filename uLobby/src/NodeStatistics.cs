/*
 * Reports a node's total traffic. Each total is the sum over the node's live connections plus
 * counters that keep the traffic of connections already removed. NetworkNode.RemoveConnection
 * takes a connection out of the dictionary before calling AddClosed, so no connection is counted
 * in both places.
 */
using System;

/// <summary>
/// A node's traffic: the totals of its connections' ConnectionStatistics, closed connections included.
/// </summary>
internal sealed class NodeStatistics {
    readonly NetworkNode node;
    /// <summary>
    /// Accumulated by AddClosed, and never reset.
    /// </summary>
    long closedBytesSent;
    long closedBytesReceived;
    long closedPacketsSent;
    long closedPacketsReceived;

    public NodeStatistics(NetworkNode node) {
        this.node = node;
    }

    public long GetBytesSent() {
        // For example, a removed connection that sent 100 bytes plus a live one that sent 50 gives
        // 150.
        return closedBytesSent + Sum(statistics => statistics.GetSentBytes(true));
    }

    public long GetBytesReceived() {
        return closedBytesReceived + Sum(statistics => statistics.GetReceivedBytes(true));
    }

    public long GetPacketsSent() {
        return closedPacketsSent + Sum(statistics => statistics.GetSentCount(true));
    }

    public long GetPacketsReceived() {
        return closedPacketsReceived + Sum(statistics => statistics.GetReceivedCount(true));
    }

    long Sum(Func<ConnectionStatistics, long> count) {
        long total = 0;
        // Reads the node's dictionary directly, so each call reflects the connections present at
        // that moment.
        foreach(NetConnection connection in node.connections.Values) {
            total += count(connection.Statistics);
        }
        return total;
    }

    internal void AddClosed(ConnectionStatistics statistics) {
        // Uses the same getters, with the same true argument, as the totals above, so a
        // connection's figures carry over unchanged.
        closedBytesSent += statistics.GetSentBytes(true);
        closedBytesReceived += statistics.GetReceivedBytes(true);
        closedPacketsSent += statistics.GetSentCount(true);
        closedPacketsReceived += statistics.GetReceivedCount(true);
    }
}
