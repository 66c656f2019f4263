/// <summary>
/// What ServerSocket.ReadEvent and ClientSocket.ReadEvent hand out. Data, StatusChanged, DebugMessage and BadMessage are raised
/// unless turned off; ConnectionApproval, ConnectionRejected and VerboseDebugMessage only when
/// registered with RegisterCallback.
/// </summary>
internal enum NetworkEvent
{
    Data,
    StatusChanged,
    ConnectionApproval,
    ConnectionRejected,
    DebugMessage,
    VerboseDebugMessage,
    BadMessage
}
