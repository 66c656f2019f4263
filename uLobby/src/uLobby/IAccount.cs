/*
 * Anything with an AccountID; the account manager finds logged-in peers by it.
 */
namespace uLobby
{
    public interface IAccount
    {
        AccountID id { get; }
    }
}
