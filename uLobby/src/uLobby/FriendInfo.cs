/*
 * Pairs a friend's account with an online flag and serializes the pair in two ways. The uLink
 * methods write the account and then the flag for transfer. The uGameDB methods write only the
 * account, so an entry read back from the database is always offline.
 */
using uLink;
using uGameDB;

namespace uLobby
{
public class FriendInfo
{
    #region Members

    private Account _account;
    public  Account account {get{return _account;}}

    internal void SetAccount(Account value)
    {_account = value;}

    #endregion

    #region Members

    private bool _isOnline;
    public  bool isOnline {get{return _isOnline;}}

    internal void SetOnline(bool value)
    {_isOnline = value;}

    #endregion

    #region Constructors

    /// <summary>
    /// isOnline defaults to false, and DeserializeForGameDB relies on that default since it has no
    /// flag to pass.
    /// </summary>
    internal FriendInfo(Account account, bool isOnline = false)
    {
        SetAccount(account);
        SetOnline(isOnline);
    }

    #endregion

    #region (De)Serialization

    internal static object Deserialize(uLink.BitStream stream, params object[] context)
    {
        var account = stream.Read<Account>();
        // Read after the account, matching the write order in Serialize, so the two methods must
        // change together.
        var isOnline = stream.ReadBoolean();

        return new FriendInfo(account, isOnline);
    }

    internal static void Serialize(uLink.BitStream stream, object instance, params object[] context)
	{
        var friendStatus = (FriendInfo) instance;

        stream.Write(friendStatus.account);
        stream.Write(friendStatus.isOnline);
    }

    internal static object DeserializeForGameDB(uGameDB.BitStream stream, params object[] context)
    {
        var account = stream.Read<Account>();

        return new FriendInfo(account);
    }

    /// <summary>
    /// Writes only the account; isOnline is dropped, matching DeserializeForGameDB.
    /// </summary>
    internal static void SerializeForGameDB(uGameDB.BitStream stream, object instance, params object[] context)
	{
        var friendInfo = (FriendInfo) instance;

        stream.Write(friendInfo.account);
    }

    #endregion
}
}
