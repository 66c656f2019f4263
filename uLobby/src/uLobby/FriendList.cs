/*
 * Exposes one account's friends and received invitations. When built from a FriendListRecord, it
 * keeps its own copies of that record's entries. When built with only a manager and an account,
 * both lists stay null and every query is forwarded to the FriendManager.
 */
using System;
using System.Collections.Generic;

namespace uLobby
{
public class FriendList
{
    #region Members

    /// <summary>The friend manager that the friend list belongs to.</summary>
    private FriendManager _friendManager;

    /// <summary>The list of friend infos.</summary>
    private List<FriendInfo> _friends;

    /// <summary>The received friend invitations.</summary>
    private List<FriendInvitation> _receivedFriendInvitations;

    private Account _account;
    public  Account account {get{return _account;}}

    #endregion

    #region Constructors

    internal FriendList(FriendManager friendManager, Account account)
    {
        _friendManager = friendManager;

        SetAccount(account);
    }

    internal FriendList(FriendManager friendManager, Account account, FriendListRecord friendListRecord)
    : this(friendManager, account)
    {
        // Copying into new lists takes a snapshot, so later additions to or removals from the
        // record do not show here. Entries the record still holds as null placeholders are copied
        // as nulls.
        _friends                   = new List<FriendInfo>(friendListRecord.GetFriendInfos());
        _receivedFriendInvitations = new List<FriendInvitation>(friendListRecord.GetInvitations());
    }

    #endregion

    #region Initialization

    private void SetAccount(Account value)
    {_account = value;}

    #endregion

    #region Information

    public IEnumerable<FriendInfo> GetFriends()
    {
        // A null list means no record was given, not that there are no friends. A record with no
        // entries yields an empty list and never reaches the manager.
        if (_friends == null)
        {
            return _friendManager.GetFriends();
        }
        else
        {
            return _friends;
        }
    }

    [System.Obsolete("This method has been renamed to GetFriends")]
    public IEnumerable<FriendInfo> GetFriendInfoList()
    {
        return GetFriends();
    }

    public IEnumerable<FriendInvitation> GetReceivedFriendInvitations()
    {
        if (_receivedFriendInvitations == null)
        {
            return _friendManager.GetFriendInvitations();
        }
        else
        {
            return _receivedFriendInvitations;
        }
    }

    #endregion
}
}
