internal static class NetworkChecker {
    /// <summary>
    /// A node is alive until it is disposed, which drops its socket.
    /// </summary>
    public static bool IsAlive(NetworkNode node) {
        return node != null && node.socket != null;
    }
}
