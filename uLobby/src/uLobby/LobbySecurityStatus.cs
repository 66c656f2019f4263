/*
 * Byte-sized security states, including the steps between enabled and disabled.
 */
namespace uLobby
{
    public enum LobbySecurityStatus : byte
    {
        Disabled = 0,
        Enabling = 1,
        Enabled = 2,
        Disabling = 3,
    }
}
