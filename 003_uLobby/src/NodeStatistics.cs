/// <summary>
/// A node's traffic: the totals of its connections' ConnectionStatistics, closed connections included.
/// </summary>
internal sealed class NodeStatistics {
    readonly NetworkNode node;
    long closedBytesSent;
    long closedBytesReceived;
    long closedPacketsSent;
    long closedPacketsReceived;

    public NodeStatistics(NetworkNode node) {
        this.node = node;
    }

    public long GetBytesSent() {
        long total = closedBytesSent;
        foreach(NetConnection connection in node.connections.Values) {
            total += connection.Statistics.GetSentBytes(true);
        }
        return total;
    }

    public long GetBytesReceived() {
        long total = closedBytesReceived;
        foreach(NetConnection connection in node.connections.Values) {
            total += connection.Statistics.GetReceivedBytes(true);
        }
        return total;
    }

    public long GetPacketsSent() {
        long total = closedPacketsSent;
        foreach(NetConnection connection in node.connections.Values) {
            total += connection.Statistics.GetSentCount(true);
        }
        return total;
    }

    public long GetPacketsReceived() {
        long total = closedPacketsReceived;
        foreach(NetConnection connection in node.connections.Values) {
            total += connection.Statistics.GetReceivedCount(true);
        }
        return total;
    }

    internal void AddClosed(ConnectionStatistics statistics) {
        closedBytesSent += statistics.GetSentBytes(true);
        closedBytesReceived += statistics.GetReceivedBytes(true);
        closedPacketsSent += statistics.GetSentCount(true);
        closedPacketsReceived += statistics.GetReceivedCount(true);
    }
}
