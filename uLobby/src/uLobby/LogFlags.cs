/*
 * Bit flags that choose which log categories are active, plus log levels ordered from Off to
 * Debug.
 */
using System;
using System.Diagnostics;

namespace uLobby
{
    public enum LogFlags : uint
    {
        None = 0,

        // Protocol
        Lobby = 1 << 0,
        Client = 1 << 1,
        Server = 1 << 2,
        RPC = 1 << 3,
        Network = 1 << 4,
        BadMessage = 1 << 5,
        Encryption = 1 << 6,
        Security = 1 << 7,

        // Services
        ServerRegistry = 1 << 8,
        Account = 1 << 9,
        Friend = 1 << 10,

        /// <summary>
        /// User flags count down from bit 30 to bit 22, so bits 11 to 21 and bit 31 have no name.
        /// </summary>
        UserDefined9 = 1 << 22,
        UserDefined8 = 1 << 23,
        UserDefined7 = 1 << 24,
        UserDefined6 = 1 << 25,
        UserDefined5 = 1 << 26,
        UserDefined4 = 1 << 27,
        UserDefined3 = 1 << 28,
        UserDefined2 = 1 << 29,
        UserDefined1 = 1 << 30,
        /// <summary>
        /// All sets all 32 bits, including the unnamed ones.
        /// </summary>
        All = 0xFFFFFFFF,
    }

    public enum LogLevel : byte
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,

        /// <summary>
        /// Obsolete aliases share their replacement's value, so Informational equals Info (3) and
        /// Full equals Debug (4).
        /// </summary>
        [Obsolete("LogLevel.Informational is deprecated, please use LogLevel.Info instead")]
        Informational = Info,

        [Obsolete("LogLevel.Full is deprecated, please use LogLevel.Debug instead")]
        Full = Debug,
    }
}
