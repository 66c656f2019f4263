/*
 * Message options as distinct bits, with Normal as zero meaning none.
 */
namespace uLobby
{
    public enum LobbyMessageFlags
    {
        Normal = 0,
        Unreliable = 1,
        Unencrypted = 2,
        TypeUnsafe = 4,
    }
}
