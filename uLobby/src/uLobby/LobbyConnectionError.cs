/*
 * Reasons a lobby connection attempt can fail, with NoError as zero.
 */
namespace uLobby
{
    public enum LobbyConnectionError
    {
        NoError = 0,
        CreateSocketOrThreadFailure = 1,
        ConnectionTimeout = 2,
        ConnectionFailed = 3,
        RSAPublicKeyMismatch = 4,
        InvalidPassword = 5
    }
}
