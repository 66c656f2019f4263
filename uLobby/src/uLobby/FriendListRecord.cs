/*
 * Stores one account's friends and received invitations in two dictionaries keyed by the other
 * account's ID. A value may be a null placeholder: the uGameDB methods store only the ID keys, so
 * a record read from the database holds placeholders until the coroutine from
 * CreateFriendAccountsRequest fetches those accounts and fills them in. The uLink methods write
 * the values rather than the keys. The Add methods assert that the key is new, while UpdateFriend
 * asserts that it already exists.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace uLobby
{
public class FriendListRecord
{
    #region Members

    /// <summary>
    /// Keyed by friend account ID; a null value marks a friend whose account has not been loaded
    /// yet.
    /// </summary>
    private Dictionary<AccountID, FriendInfo>        _friends                   = new Dictionary<AccountID, FriendInfo>();
    /// <summary>
    /// Keyed by the inviter's account ID, so at most one invitation per inviter is kept.
    /// </summary>
    private Dictionary<AccountID, FriendInvitation>  _receivedFriendInvitations = new Dictionary<AccountID, FriendInvitation>();

    #endregion

    #region Constructors

    internal FriendListRecord()
    {
    }

    /// <summary>
    /// Builds from full entries. A repeated account ID in either sequence trips the assertion in
    /// AddFriend or AddInvitation.
    /// </summary>
    internal FriendListRecord(IEnumerable<FriendInfo> friendInfos, IEnumerable<FriendInvitation> receivedFriendInvitations)
    {
        // Configure
        foreach (var friendInfo in friendInfos)
        {
            AddFriend(friendInfo);
        }
        foreach (var receivedFriendInvitation in receivedFriendInvitations)
        {
            AddInvitation(receivedFriendInvitation);
        }
    }

    /// <summary>
    /// Builds from IDs only, turning each into a null placeholder that LoadFriendAccounts later
    /// fills.
    /// </summary>
    internal FriendListRecord(IEnumerable<IAccount> accounts, IEnumerable<AccountID> inviterAccounts)
    {
        // Configure
        foreach (var account in accounts)
        {
            AddFriendPlaceholder(account);
        }
        foreach (var inviterAccount in inviterAccounts)
        {
            AddInvitationPlaceholder(inviterAccount);
        }
    }

    #endregion

    #region (De)Serialization

    internal static void Serialize(uLink.BitStream stream, object instance, params object[] context)
    {
        var friendListRecord = (FriendListRecord)instance;
        // Writes the friend values and then the invitation values; Deserialize reads the two
        // arrays back in this same order.
        stream.Write(friendListRecord._friends      .Values.ToArray());
        stream.Write(friendListRecord._receivedFriendInvitations.Values.ToArray());
    }

    internal static object Deserialize(uLink.BitStream stream, params object[] context)
    {
        return new FriendListRecord(
            stream.Read<FriendInfo[]>()      ,
            stream.Read<FriendInvitation[]>() );
    }

    internal static void SerializeForGameDB(uGameDB.BitStream stream, object instance, params object[] context)
    {
        var friendListRecord = (FriendListRecord)instance;
        // Only the ID keys are stored, so a database round trip drops every FriendInfo and
        // invitation body and comes back as placeholders.
        stream.Write(friendListRecord._friends      .Keys.ToArray());
        stream.Write(friendListRecord._receivedFriendInvitations.Keys.ToArray());
    }

    internal static object DeserializeForGameDB(uGameDB.BitStream stream, params object[] context)
    {
        return new FriendListRecord(
            stream.Read<AccountID[]>() ,
            stream.Read<AccountID[]>() );
    }

    #endregion

    #region Object explicit implementation

    public override string ToString()
    {
        // Uses the dictionary size, so placeholders are counted as friends too.
        return "[" + _friends.Count.FormatUnit("friend") + "]";
    }

    #endregion

    #region Friends management

    internal void AddFriend(FriendInfo friendInfo)
    {
        Check.Assertion(!_friends.ContainsKey(friendInfo.account.id), "Tried adding already existing friend");
        // Checked first because the indexer would otherwise silently replace the existing entry.
        _friends[friendInfo.account.id] = friendInfo;
    }

    internal void AddFriendPlaceholder(IAccount account)
    {
        Check.Assertion(!_friends.ContainsKey(account.id), "Tried adding already existing friend");
        // The null value marks the friend for LoadFriendAccounts to fetch.
        _friends[account.id] = null;
    }

    internal void RemoveFriend(IAccount account)
    {
        // Removing an ID that is not present does nothing.
        _friends.Remove(account.id);
    }

    internal void UpdateFriend(FriendInfo friendInfo)
    {
        Check.Assertion(_friends.ContainsKey(friendInfo.account.id), "Tried updating non-existing friend");
        // Replaces the existing entry, including a null placeholder.
        _friends[friendInfo.account.id] = friendInfo;
    }

    internal IEnumerable<AccountID> GetFriendIds()
    {
        return _friends.Keys;
    }

    internal FriendInfo GetFriend(IAccount account)
    {
        // Throws KeyNotFoundException for an unknown ID and returns null for a placeholder.
        return _friends[account.id];
    }

    internal IEnumerable<FriendInfo> GetFriendInfos()
    {
        // A live view of the dictionary values, null placeholders included.
        return _friends.Values;
    }

    #endregion

    #region Received friend invitations management

    internal IEnumerable<AccountID> GetInvitationIds()
    {
        return _receivedFriendInvitations.Keys;
    }

    internal IEnumerable<AccountID> GetFriendAccountIds()
    {
        // Returns the same keys as GetFriendIds.
        return _friends.Keys;
    }

    internal void AddInvitation(FriendInvitation receivedFriendInvitation)
    {
        Check.Assertion(!_receivedFriendInvitations.ContainsKey(receivedFriendInvitation.inviter.id), "Tried adding already existing invitation");
        _receivedFriendInvitations[receivedFriendInvitation.inviter.id] = receivedFriendInvitation;
    }

    internal void AddInvitationPlaceholder(IAccount account)
    {
        Check.Assertion(!_receivedFriendInvitations.ContainsKey(account.id), "Tried adding already existing invitation");
        _receivedFriendInvitations[account.id] = null;
    }

    internal void RemoveInvitation(FriendInvitation receivedFriendInvitation)
    {
        _receivedFriendInvitations.Remove((AccountID) receivedFriendInvitation.inviter);
    }

    internal FriendInvitation GetInvitation(IAccount account)
    {
        // Throws KeyNotFoundException for an unknown inviter and returns null for a placeholder.
        return _receivedFriendInvitations[account.id];
    }

    internal IEnumerable<FriendInvitation> GetInvitations()
    {
        return _receivedFriendInvitations.Values;
    }

    #endregion

    #region Friend info population

    internal Request CreateFriendAccountsRequest(IAccount ownerAccount)
    {
        // Wraps LoadFriendAccounts as a request; the record's placeholders are filled in place as
        // that coroutine runs.
        return Request.Create<Request>((request) => (LoadFriendAccounts(ownerAccount, request)));
    }

    /// <summary>
    /// Starts every account lookup before waiting on any: the owner, then one per placeholder
    /// friend and one per placeholder invitation. It then waits on them in that order. Entries that
    /// already have values are not fetched again. Any failed lookup fails the outer request and
    /// stops the coroutine, leaving the entries not yet reached as placeholders.
    /// </summary>
    private IEnumerator LoadFriendAccounts(IAccount ownerAccount, Request request)
    {
        // Get owner account
        var ownerRequest = AccountManager.Master.TryGetAccount(ownerAccount.id);

        // Get friend accounts
        var friendRequests     = new List<Request<Account>>();
        var invitationRequests = new List<Request<Account>>();
        // All requests are collected before the first wait, so neither dictionary is written while
        // these queries enumerate it.
        foreach (var friend in from pair in _friends where pair.Value == null select pair)
        {
            friendRequests.Add(AccountManager.Master.TryGetAccount(friend.Key));
        }
        foreach (var receivedFriendInvitation in from pair in _receivedFriendInvitations where pair.Value == null select pair)
        {
            invitationRequests.Add(AccountManager.Master.TryGetAccount(receivedFriendInvitation.Key));
        }

        // Wait
        Log.Debug(LogFlags.Friend, "Getting ", (1 + friendRequests.Count + invitationRequests.Count).FormatUnit("account"),
                  " from account manager");
        // The owner is awaited first because every invitation built below needs it. The count
        // logged above is one for the owner plus each placeholder; for example, two friends and
        // one invitation give four accounts.
        yield return ownerRequest.WaitUntilDone();
        if (ownerRequest.Fail(request))
        {
            yield break;
        }
        foreach (var friendRequest in friendRequests)
        {
            yield return friendRequest.WaitUntilDone();
            if (friendRequest.Fail(request))
            {
                yield break;
            }
            var friendAccount = friendRequest.result;
            // Each friend placeholder is replaced by a FriendInfo built through
            // FriendManager.CreateFriendInfo.
            _friends[friendAccount.id] = FriendManager.CreateFriendInfo(friendAccount);
        }
        foreach (var invitationRequest in invitationRequests)
        {
            yield return invitationRequest.WaitUntilDone();
            if (invitationRequest.Fail(request))
            {
                yield break;
            }
            var invitationAccount = invitationRequest.result;
            // Each invitation is built from the inviter's account and the owner account fetched
            // first.
            _receivedFriendInvitations[invitationAccount.id] = new FriendInvitation(invitationAccount, ownerRequest.result);
        }
    }

    #endregion
}
}
