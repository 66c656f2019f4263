/*
 * Byte-sized account failure codes that the account manager sends to a peer when its request
 * fails.
 */
using uLink;

namespace uLobby
{
    public enum AccountError : byte
    {
        NameAlreadyRegistered = 0,
        NameNotRegistered,
        AlreadyLoggedIn,
        NotLoggedIn,
        InvalidPassword,
        InvalidAccount,

        Unknown,
    }
}
