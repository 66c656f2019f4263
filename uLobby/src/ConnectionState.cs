/// <summary>
/// Names the states of a connection, numbered zero to four.
/// </summary>
internal enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
    Disconnecting = 4
}
