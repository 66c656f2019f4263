using System;

/// <summary>
/// Read by the node whenever it needs a value, so changes made after the node is created take effect;
/// the socket's (type, buffer sizes, local IP, listen port) only until Start or Connect opens it.
/// Times are in seconds.
/// </summary>
internal sealed class NetworkSettings {
    public int receiveBufferSize = 131071;
    public int sendBufferSize = 131071;
    public Type socketType = typeof(uLink.NetworkSocket.UDPIPv4Only);

    readonly string appIdentifier;
    int listenPort;
    int peerListenPort;
    int maximumConnections = 32;
    string localIP;
    int maximumTransmissionUnit = 1400;
    float timeBetweenPings = 10f;
    float timeoutDelay = 60f;
    int handshakeRetriesMaxCount = 5;
    float handshakeRetryDelay = 2.5f;

    public NetworkSettings(string appIdentifier) {
        this.appIdentifier = appIdentifier ?? string.Empty;
    }

    public string GetAppIdentifier() {
        return appIdentifier;
    }

    public void SetListenPort(int port) {
        listenPort = port;
    }

    public int GetListenPort() {
        return listenPort;
    }

    public void SetPeerListenPort(int port) {
        peerListenPort = port;
    }

    /// <summary>
    /// The number of connections a server keeps at once; a Connect beyond it is rejected.
    /// </summary>
    public void SetMaximumConnections(int count) {
        maximumConnections = count;
    }

    public int GetMaximumConnections() {
        return maximumConnections;
    }

    /// <summary>
    /// Null or empty binds to the socket's any-address.
    /// </summary>
    public void SetLocalIP(string address) {
        localIP = address;
    }

    public string GetLocalIP() {
        return localIP;
    }

    public void SetMaximumTransmissionUnit(int bytes) {
        maximumTransmissionUnit = bytes;
    }

    public int GetMaximumTransmissionUnit() {
        return maximumTransmissionUnit;
    }

    public void SetTimeBetweenPings(float seconds) {
        timeBetweenPings = seconds;
    }

    public float GetTimeBetweenPings() {
        return timeBetweenPings;
    }

    public void SetTimeoutDelay(float seconds) {
        timeoutDelay = seconds;
    }

    public float GetTimeoutDelay() {
        return timeoutDelay;
    }

    public void SetHandshakeRetriesMaxCount(int count) {
        handshakeRetriesMaxCount = count;
    }

    public int GetHandshakeRetriesMaxCount() {
        return handshakeRetriesMaxCount;
    }

    public void SetHandshakeRetryDelay(float seconds) {
        handshakeRetryDelay = seconds;
    }

    public float GetHandshakeRetryDelay() {
        return handshakeRetryDelay;
    }
}
