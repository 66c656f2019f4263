/// <summary>
/// Connection-level message kinds, numbered in spaced groups from 0 to 200 rather than
/// consecutively.
/// </summary>
internal enum ConnectionMessageType
{
    Error = 0,
    Connect = 1,
    ConnectResponse = 2,
    ConnectionEstablished = 3,
    ConnectionRejected = 4,
    Disconnect = 5,
    Discovery = 50,
    DiscoveryResponse = 51,
    NatIntroduction = 75,
    Ping = 100,
    Pong = 101,
    StringTableAck = 200
}
