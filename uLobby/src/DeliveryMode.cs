/// <summary>
/// Delivery modes as reliability plus channel: 0 to 15 are unreliable and 16 to 31 reliable, with
/// the low four bits choosing channel 1 to 15 for in-order delivery or 0 for none. Example:
/// ReliableInOrder3 = 16 + 3 = 19.
/// </summary>
internal enum DeliveryMode
{
    Unreliable = 0,
    UnreliableInOrder1 = 1,
    UnreliableInOrder2 = 2,
    UnreliableInOrder3 = 3,
    UnreliableInOrder4 = 4,
    UnreliableInOrder5 = 5,
    UnreliableInOrder6 = 6,
    UnreliableInOrder7 = 7,
    UnreliableInOrder8 = 8,
    UnreliableInOrder9 = 9,
    UnreliableInOrder10 = 10,
    UnreliableInOrder11 = 11,
    UnreliableInOrder12 = 12,
    UnreliableInOrder13 = 13,
    UnreliableInOrder14 = 14,
    UnreliableInOrder15 = 15,
    ReliableUnordered = 16,
    ReliableInOrder1 = 17,
    ReliableInOrder2 = 18,
    ReliableInOrder3 = 19,
    ReliableInOrder4 = 20,
    ReliableInOrder5 = 21,
    ReliableInOrder6 = 22,
    ReliableInOrder7 = 23,
    ReliableInOrder8 = 24,
    ReliableInOrder9 = 25,
    ReliableInOrder10 = 26,
    ReliableInOrder11 = 27,
    ReliableInOrder12 = 28,
    ReliableInOrder13 = 29,
    ReliableInOrder14 = 30,
    ReliableInOrder15 = 31
}
