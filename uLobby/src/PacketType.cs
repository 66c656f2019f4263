/// <summary>
/// Names the kinds of packet, numbered zero to seven.
/// </summary>
internal enum PacketType
{
    None = 0,
    User = 1,
    UserFragmented = 2,
    Acknowledge = 3,
    AckBitVector = 4,
    OutOfBand = 5,
    Unused = 6,
    System = 7
}
