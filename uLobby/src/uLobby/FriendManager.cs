/*
 * Keeps friend lists in step between a lobby and the clients or servers connected to it. On a
 * client or server, calls such as AddFriend and SendFriendInvitation only send the target account
 * ID to the lobby by RPC. The lobby's _RPC handlers find the sender's logged-in account and run
 * the matching Master request, which loads the database record, edits it, saves it, reads it back
 * and notifies affected peers by RPC. Those notifications update the receiver's copy of its record
 * and raise the public events. All mutable data sits in one FriendState that ResetFriendManager
 * replaces whole.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using uLink;
using uGameDB;
using uLobby;

namespace uLobby
{
    /// <summary>
    /// Friend manager that keeps track of groups of friends
    /// </summary>
    public class FriendManager : ILifecycle
    {
        /// <summary>
        /// Invoked when a friend has been added
        /// </summary>
        public delegate void OnFriendAddedHandler(Account friend);

        /// <summary>
        /// Invoked when a friend invitation has been accepted
        /// </summary>
        public delegate void OnFriendInvitationAcceptedHandler(FriendInvitation invitation);

        /// <summary>
        /// Invoked when a friend invitation has been declined
        /// </summary>
        public delegate void OnFriendInvitationDeclinedHandler(FriendInvitation invitation);

        /// <summary>
        /// Invoked when receiving a friend invitation
        /// </summary>
        public delegate void OnFriendInvitationReceivedHandler(FriendInvitation invitation);

        /// <summary>
        /// Invoked when the friend list is loaded, only once per game session
        /// </summary>
        public delegate void OnFriendListLoadedHandler(FriendList friendList);

        /// <summary>
        /// Invoked when a friend logs in, only while the friend is online
        /// </summary>
        public delegate void OnFriendLoggedInHandler(Account friend);

        /// <summary>
        /// Invoked when a friend logs out, only while the friend is offline
        /// </summary>
        public delegate void OnFriendLoggedOutHandler(Account friend);

        /// <summary>
        /// Invoked when a friend has been removed
        /// </summary>
        public delegate void OnFriendRemovedHandler(Account friend);

        /// <summary>
        /// Runs once before FriendManager is first used. It creates the single manager instance
        /// that is handed to FriendList objects and the first FriendState. It then registers
        /// serializers so the three friend types can travel as RPC arguments and be stored through
        /// uGameDB.
        /// </summary>
        static FriendManager()
        {
            _instance = new FriendManager();
            _state = new FriendState();

            // The uLink registrations use Serialize and Deserialize for network RPC arguments,
            // such as the FriendInfo sent to _RPCOnFriendAdded.
            uLink.BitStreamCodec.AddAndMakeArray<FriendListRecord>(new uLink.BitStreamCodec.Deserializer(FriendListRecord.Deserialize), new uLink.BitStreamCodec.Serializer(FriendListRecord.Serialize), uLink.BitStreamTypeCode.Undefined, false);
            uLink.BitStreamCodec.AddAndMakeArray<FriendInfo>(new uLink.BitStreamCodec.Deserializer(FriendInfo.Deserialize), new uLink.BitStreamCodec.Serializer(FriendInfo.Serialize), uLink.BitStreamTypeCode.Undefined, false);
            uLink.BitStreamCodec.AddAndMakeArray<FriendInvitation>(new uLink.BitStreamCodec.Deserializer(FriendInvitation.Deserialize), new uLink.BitStreamCodec.Serializer(FriendInvitation.Serialize), uLink.BitStreamTypeCode.Undefined, false);

            // The uGameDB registrations use the separate ForGameDB methods, so the database format
            // of these types is independent of the network format.
            uGameDB.BitStreamCodec.AddAndMakeArray<FriendListRecord>(new uGameDB.BitStreamCodec.Deserializer(FriendListRecord.DeserializeForGameDB), new uGameDB.BitStreamCodec.Serializer(FriendListRecord.SerializeForGameDB), uGameDB.BitStreamTypeCode.Undefined, false);
            uGameDB.BitStreamCodec.AddAndMakeArray<FriendInfo>(new uGameDB.BitStreamCodec.Deserializer(FriendInfo.DeserializeForGameDB), new uGameDB.BitStreamCodec.Serializer(FriendInfo.SerializeForGameDB), uGameDB.BitStreamTypeCode.Undefined, false);
            uGameDB.BitStreamCodec.AddAndMakeArray<FriendInvitation>(new uGameDB.BitStreamCodec.Deserializer(FriendInvitation.DeserializeForGameDB), new uGameDB.BitStreamCodec.Serializer(FriendInvitation.SerializeForGameDB), uGameDB.BitStreamTypeCode.Undefined, false);
        }

        /// <summary>
        /// The one instance made in the static constructor; it is passed to every FriendList
        /// created here.
        /// </summary>
        private static FriendManager _instance;

        /// <summary>
        /// Holds every piece of mutable manager data, including statistics; ResetFriendManager
        /// swaps in a new object instead of clearing fields one by one.
        /// </summary>
        private static FriendState _state;

        /// <summary>
        /// Internal, so outside code cannot create further managers; the static constructor makes
        /// the only one used.
        /// </summary>
        internal FriendManager() { }

        /// <summary>
        /// Returns true if friend list is loaded from master server, false otherwise
        /// </summary>
        public static bool isFriendListLoaded
        {
            get
            {
                // Unlike VerifyCorrectFriendsContext this does not need a logged-in account, so it
                // can be polled before login; it stays false until _RPCOnFriendListUpdated first
                // runs after a reset.
                Check.Verify(Lobby.isConnected && (Lobby.isServer || Lobby.isClient), "Must be connected as server or client to check if friend list is loaded");
                return _state.IsLoaded;
            }
        }

        /// <summary>
        /// Hooks account login and logout; both handlers branch on Lobby.isLobby, so the same
        /// manager serves the lobby as well as its clients or servers.
        /// </summary>
        void ILifecycle.Start()
        {
            Log.Debug(LogFlags.Friend, "Starting friend manager");
            AccountManager.OnAccountLoggedIn += HandleOnAccountLoggedIn;
            AccountManager.OnAccountLoggedOut += HandleOnAccountLoggedOut;
        }

        void ILifecycle.Stop()
        {
            Log.Debug(LogFlags.Friend, "Stopping friend manager");
            AccountManager.OnAccountLoggedIn -= HandleOnAccountLoggedIn;
            AccountManager.OnAccountLoggedOut -= HandleOnAccountLoggedOut;

            // Discards loaded lists, cached records and statistics together by replacing the whole
            // FriendState.
            ResetFriendManager();
        }

        #region Events

        /// <summary>
        /// Occurs when this friend manager has loaded a logged in accounts friend list
        /// </summary>
        public static event OnFriendListLoadedHandler OnFriendListLoaded;

        /// <summary>
        /// Occurs when a new friend has been added
        /// </summary>
        public static event OnFriendAddedHandler OnFriendAdded;

        /// <summary>
        /// Occurs when a friend has been removed
        /// </summary>
        public static event OnFriendRemovedHandler OnFriendRemoved;

        /// <summary>
        /// Occurs when a friend has logged in
        /// </summary>
        public static event OnFriendLoggedInHandler OnFriendLoggedIn;

        /// <summary>
        /// Occurs when a friend has logged out
        /// </summary>
        public static event OnFriendLoggedOutHandler OnFriendLoggedOut;

        /// <summary>
        /// Occurs when a friend invitation has been received
        /// </summary>
        public static event OnFriendInvitationReceivedHandler OnFriendInvitationReceived;

        /// <summary>
        /// Occurs when a friend invitation has been accepted
        /// </summary>
        public static event OnFriendInvitationAcceptedHandler OnFriendInvitationAccepted;

        /// <summary>
        /// Occurs when a friend invitation has been declined
        /// </summary>
        public static event OnFriendInvitationDeclinedHandler OnFriendInvitationDeclined;

        #endregion

        /// <summary>
        /// Returns statistics instance containing usage statistics, such as number of
        /// successful requests
        /// </summary>
        public static Statistics statistics
        {
            get
            {
                // Returns the counters of the current FriendState; after a reset this is a new
                // Statistics object, so a reference kept from before stops reflecting later
                // requests.
                return _state.Stats;
            }
        }

        private static void ResetFriendManager()
        {
            Log.Debug(LogFlags.Friend, "Resetting friend manager");

            // Leaves IsLoaded false, so every client-side friend operation fails its context check
            // until the lobby sends a record again.
            _state = new FriendState();
        }

        /// <summary>
        /// Gets the friend list for the logged in account
        /// Must be connected as server or client and the friend list must be fully loaded from master server
        /// </summary>
        public static FriendList GetFriendList()
        {
            // On clients and servers this is the FriendList built by HandleOnAccountLoggedIn; the
            // loaded check ensures the record behind it has already arrived from the lobby.
            VerifyCorrectFriendsContext("get friend list");
            return _state.FriendList;
        }

        internal IEnumerable<FriendInfo> GetFriends()
        {
            // Reads straight from the record last received from the lobby, so the result reflects
            // every notification applied so far.
            VerifyCorrectFriendsContext("get friends");
            return _state.FriendListRecord.GetFriendInfos();
        }

        internal IEnumerable<FriendInvitation> GetFriendInvitations()
        {
            VerifyCorrectFriendsContext("get friend invitations");
            return _state.FriendListRecord.GetInvitations();
        }

        /// <summary>
        /// Adds the specified account as a friend of the logged in account
        /// The necessary database updates are applied on the friend list database on the master server
        /// Must be connected as server or client and the logged in client account friend list must be fully loaded before
        /// calling this method
        /// </summary>
        public static void AddFriend(IAccount friend)
        {
            VerifyCorrectFriendsContext("add friends");
            Check.Argument(friend, "friend");

            // Only the friend's ID is sent; the lobby takes the requesting account from the RPC
            // sender, never from the message.
            Lobby.RPC("_RPCAddFriend", Lobby.lobby, friend.id);
        }

        [RPC]
        protected static void _RPCOnFriendAdded(FriendInfo friendInfo)
        {
            Log.Info(LogFlags.Friend, "Account ", ToString(friendInfo.account), " added as a friend");
            // Runs on the client or server after the lobby saved the new friend; the FriendInfo
            // was taken from the record as re-read after saving.
            _state.FriendListRecord.AddFriend(friendInfo);

            if (OnFriendAdded != null)
                OnFriendAdded(friendInfo.account);
        }

        /// <summary>
        /// Remove the specified friend in this account
        /// The necessary database updates are applied on the recipients and inviters friend list databases on the master server
        /// Must be connected as server or client and the logged in client account friend list must be fully loaded before
        /// calling this method
        /// </summary>
        public static void RemoveFriend(IAccount friend)
        {
            VerifyCorrectFriendsContext("remove friends");
            Check.Argument(friend, "friend");

            Lobby.RPC("_RPCRemoveFriend", Lobby.lobby, friend.id);
        }

        [RPC]
        protected static void _RPCOnFriendRemoved(AccountID friendID)
        {
            Log.Info(LogFlags.Friend, "Account with ID ", friendID, " removed as a friend");
            // The account is looked up before the entry is removed, because afterwards the record
            // no longer holds it and the event handlers need the Account rather than just the ID.
            Account friend = _state.FriendListRecord.GetFriend(friendID).account;
            _state.FriendListRecord.RemoveFriend(friendID);

            if (OnFriendRemoved != null)
                OnFriendRemoved(friend);
        }

        /// <summary>
        /// Send a friend invitation to the specified friend request recipient
        /// The recipient must accept the request through AcceptFriendInvitation
        /// The necessary database updates are applied on the recipients and inviters friend list databases on the master server
        /// Must be connected as server or client and the logged in client account friend list must be fully loaded before
        /// calling this method
        /// </summary>
        public static void SendFriendInvitation(IAccount recipient)
        {
            VerifyCorrectFriendsContext("send friend invitation");
            Check.Argument(recipient, "recipient");
            // loggedInAccount can be read here because VerifyCorrectFriendsContext has already
            // required a login; the lobby repeats this self check in VerifyValidFriendTargets.
            Check.VerifyArgument(recipient.id != AccountManager.loggedInAccount.id, "Cannot send friend invitation from account to itself");

            Lobby.RPC("_RPCSendFriendInvitation", Lobby.lobby, recipient.id);
        }

        [RPC]
        protected static void _RPCOnFriendInvitationReceived(FriendInvitation invitation)
        {
            Log.Info(LogFlags.Friend, "Received friend invitation from account ", ToString(invitation.inviter));
            // The invitation is stored locally before the event fires, so handlers already see it
            // through GetFriendInvitations.
            _state.FriendListRecord.AddInvitation(invitation);

            if (OnFriendInvitationReceived != null)
                OnFriendInvitationReceived(invitation);
        }

        /// <summary>
        /// No argument check here; the lobby accepts the request only if the sending peer is logged
        /// in as the invitation's recipient and the recipient's stored record still contains the
        /// invitation.
        /// </summary>
        internal static void SendAcceptInvitation(FriendInvitation invitation)
        {
            VerifyCorrectFriendsContext("accept friend invitation");

            Lobby.RPC("_RPCAcceptFriendInvitation", Lobby.lobby, invitation);
        }

        [RPC]
        protected static void _RPCOnFriendInvitationAccepted(FriendInvitation invitation)
        {
            // Received by the inviter, not the recipient; the friendship entries themselves arrive
            // separately, through _RPCOnFriendAdded sent to each side.
            Log.Info(LogFlags.Friend, "Friend invitation accepted: ", invitation);

            if (OnFriendInvitationAccepted != null)
                OnFriendInvitationAccepted(invitation);
        }

        internal static void SendDeclineInvitation(FriendInvitation invitation)
        {
            VerifyCorrectFriendsContext("decline friend invitation");

            Lobby.RPC("_RPCDeclineFriendInvitation", Lobby.lobby, invitation);
        }

        [RPC]
        protected static void _RPCOnFriendInvitationDeclined(FriendInvitation invitation)
        {
            // Received by the inviter; its record is not touched, since the invitation was only
            // ever stored on the recipient's record.
            Log.Info(LogFlags.Friend, "Friend invitation declined: ", invitation);

            if (OnFriendInvitationDeclined != null)
                OnFriendInvitationDeclined(invitation);
        }

        [RPC]
        protected static void _RPCOnFriendInvitationRemoved(FriendInvitation invitation)
        {
            Log.Info(LogFlags.Friend, "Friend invitation removed: ", invitation);
            // Received by the recipient after either accept or decline, keeping its local
            // invitation list in step with the saved record; no event is raised.
            _state.FriendListRecord.RemoveInvitation(invitation);
        }

        [RPC]
        protected static void _RPCOnFriendStatusChanged(FriendInfo friendInfo)
        {
            // The stored entry is replaced before the events fire, so handlers see the new online
            // state through GetFriends.
            _state.FriendListRecord.UpdateFriend(friendInfo);

            if (friendInfo.isOnline)
            {
                Log.Info(LogFlags.Friend, "Friend logged in: ", ToString(friendInfo.account));

                if (OnFriendLoggedIn != null)
                    OnFriendLoggedIn(friendInfo.account);
            }
            else
            {
                Log.Info(LogFlags.Friend, "Friend logged out: ", ToString(friendInfo.account));

                if (OnFriendLoggedOut != null)
                    OnFriendLoggedOut(friendInfo.account);
            }
        }

        /// <summary>
        /// Friend manager with master authority, implements friend management functionality
        /// </summary>
        public static class Master
        {

            /// <summary>
            /// Static and outside FriendState, so it defaults to false and keeps its value across
            /// ResetFriendManager.
            /// </summary>
            private static bool _isAuthoritative;

            /// <summary>
            /// Must be set to true before using the functionality in the Master class, and false elsewhere
            /// 
            /// Use the ServerTrigger.Listener component in your lobby server scene to do this automatically
            /// </summary>
            public static bool isAuthoritative
            {
                get
                {
                    // Both reading and writing require a lobby connection with a database, so the
                    // flag can only be used once the lobby is fully connected.
                    VerifyUsage("use this method");
                    return _isAuthoritative;
                }

                set
                {
                    VerifyUsage("use this method");
                    _isAuthoritative = value;
                }
            }

            /// <summary>
            /// Returns a request encapsulating the friend list of the specified account
            /// 
            /// The account must exist on the master server
            /// 
            /// When finished, returns a FriendList instance, or throws an FriendException exception
            /// </summary>
            public static Request<FriendList> GetFriendList(IAccount account, bool verifyAccountExists = true)
            {
                VerifyUsage("use this method");
                Check.Argument(account, "account");

                // The lambda defers the work to GetFriendListImpl; friendListGets records the
                // request in the statistics.
                return Request.Create<Request<FriendList>>(request => GetFriendListImpl(account, verifyAccountExists, request), _state.Stats.friendListGets);
            }

            private static IEnumerator GetFriendListImpl(IAccount account, bool verifyAccountExists, Request<FriendList> request)
            {
                // The record load starts before the account lookup so the two database reads
                // overlap; its result is awaited only after the account is known.
                Request<FriendListRecord> listRequest = LoadFriendListRecordCoroutine(account);

                Account loadedAccount = null;

                // With verification off, a concrete Account is used as it is; any other IAccount,
                // such as a bare AccountID, is still fetched so FriendList receives a full
                // Account.
                if (!verifyAccountExists && account is Account)
                    loadedAccount = (Account)account;
                else
                {
                    Request<Account> accountRequest = AccountManager.Master.GetAccount(account.id);
                    yield return accountRequest.WaitUntilDone();
                    // A failed lookup fails the outer request; the record load started above keeps
                    // running and its result is ignored.
                    if (accountRequest.Fail(request))
                        yield break;
                    loadedAccount = accountRequest.result;
                }

                yield return listRequest.WaitUntilDone();
                // The FriendList is built only if the record load also succeeded; otherwise its
                // failure is passed to the outer request.
                if (!listRequest.Fail(request))
                    request.Complete(new FriendList(_instance, loadedAccount, listRequest.result));
            }

            /// <summary>
            /// Returns a request that overrides every friend in the specified account with the specified friends
            /// 
            /// The friends must be a collection containing one or more accounts
            /// The account must exist on the master server
            /// 
            /// When finished, returns null, or throws an FriendException exception
            /// </summary>
            public static Request SetFriends<TAccount>(IAccount account, IEnumerable<TAccount> friends, bool verifyFriendsExist = true) where TAccount : IAccount
            {
                // Arguments are checked at once, so a null friend or the account itself throws at
                // the call instead of through the returned request.
                VerifyUsage("use this method");
                Check.Argument(account, "account");
                Check.Argument(friends, "friends");
                VerifyValidFriendTargets<TAccount>(account, friends);

                return Request.Create<Request>(request => SetFriendsImpl(account, friends, verifyFriendsExist, request), _state.Stats.friendSets);
            }

            private static IEnumerator SetFriendsImpl<TAccount>(IAccount account, IEnumerable<TAccount> friends, bool verifyFriendsExist, Request request) where TAccount : IAccount
            {
                // Filter duplicate friends
                friends = friends.Distinct();

                // The friends were de-duplicated just above with TAccount's default equality, so
                // equal entries are checked and written once; with verification off, existence is
                // not checked at all.
                if (verifyFriendsExist)
                {
                    Request existsRequest = VerifyAccountsExistCoroutine(friends, "Failed adding friend");
                    yield return existsRequest.WaitUntilDone();
                    if (existsRequest.Fail(request))
                        yield break;
                }

                // Builds a whole new record from the given friends with an empty AccountID array,
                // so the saved record replaces the stored one instead of merging into it.
                FriendListRecord record = new FriendListRecord(friends.Cast<IAccount>(), new AccountID[0]);

                Request<FriendListRecord> updateRequest = PutFriendListRecordCoroutine(account, record);
                yield return updateRequest.WaitUntilDone();
                if (updateRequest.Fail(request))
                    yield break;

                record = updateRequest.result;
                // Sends the whole re-read record to the account's peer, which replaces its local
                // copy in _RPCOnFriendListUpdated; nothing is sent if the account is offline.
                SendRPC("_RPCOnFriendListUpdated", account, record);
            }

            /// <summary>
            /// Returns a request that adds the specified friend to the specified account
            /// 
            /// Both accounts must exist on the master server
            /// 
            /// When finished, returns null, or throws an FriendException exception
            /// </summary>
            public static Request AddFriend(IAccount account, IAccount friend, bool verifyFriendExists = true)
            {
                VerifyUsage("use this method");
                Check.Argument(account, "account");
                Check.Argument(friend, "friend");
                // Reuses the collection check with a one-element array, which rejects a null
                // friend or the account itself.
                VerifyValidFriendTargets<IAccount>(account, new IAccount[] { friend });

                return Request.Create<Request>(request => AddFriendImpl(account, friend, verifyFriendExists, request), _state.Stats.friendAdds);
            }

            private static IEnumerator AddFriendImpl(IAccount account, IAccount friend, bool verifyFriendExists, Request request)
            {
                if (verifyFriendExists)
                {
                    Request existsRequest = VerifyAccountExistsCoroutine(friend, "Failed adding friend");
                    yield return existsRequest.WaitUntilDone();
                    if (existsRequest.Fail(request))
                        yield break;
                }

                Request<FriendListRecord> listRequest = LoadFriendListRecordCoroutine(account);
                yield return listRequest.WaitUntilDone();
                if (listRequest.Fail(request))
                    yield break;

                // Membership is by ID. An already listed friend fails with
                // FriendError.AlreadyFriends, the one error HandleFriendInvitationImpl tolerates.
                if (System.Linq.Enumerable.Contains(listRequest.result.GetFriendIds(), friend.id))
                {
                    string errorMessage = string.Format("Failed adding account with ID {0} as a friend of account with ID {1}, since they are already friends", friend.id, account.id);
                    Log.Warning(LogFlags.Friend, errorMessage);
                    request.Complete(new FriendException(errorMessage, FriendError.AlreadyFriends));
                }
                else
                {
                    Log.Debug(LogFlags.Friend, "Adding friend with ID ", friend.id, " as a friend of account with ID ", account.id);

                    FriendListRecord record = listRequest.result;
                    // Only a placeholder is added here; the FriendInfo that is sent comes from the
                    // record read back after saving, not from this object.
                    record.AddFriendPlaceholder(friend);

                    Request<FriendListRecord> updateRequest = PutFriendListRecordCoroutine(account, record);
                    yield return updateRequest.WaitUntilDone();
                    if (updateRequest.Fail(request))
                        yield break;

                    record = updateRequest.result;
                    // Only the account's own peer is told, and the friend's record is left
                    // untouched, so a friendship is one-directional unless AddFriend runs for both
                    // accounts.
                    SendRPC("_RPCOnFriendAdded", account, record.GetFriend(friend));
                }
            }

            /// <summary>
            /// Returns a request that removes the specified friend from the specified account
            /// 
            /// Both accounts must exist on the master server
            /// 
            /// When finished, returns null, or throws an FriendException exception
            /// </summary>
            public static Request RemoveFriend(IAccount account, IAccount friend)
            {
                VerifyUsage("use this method");
                Check.Argument(account, "account");
                Check.Argument(friend, "friend");
                // Self removal is checked inline here rather than through
                // VerifyValidFriendTargets.
                Check.VerifyArgument(account.id != friend.id, "Account cannot be removed as a friend of itself");

                return Request.Create<Request>(request => RemoveFriendImpl(account, friend, request), _state.Stats.friendRemoves);
            }

            private static IEnumerator RemoveFriendImpl(IAccount account, IAccount friend, Request request)
            {
                // Unlike add, existence is always checked here; removing a friend whose account no
                // longer exists fails before the list is even loaded.
                Request existsRequest = VerifyAccountExistsCoroutine(friend, "Failed removing friend");
                yield return existsRequest.WaitUntilDone();
                if (existsRequest.Fail(request))
                    yield break;

                Request<FriendListRecord> listRequest = LoadFriendListRecordCoroutine(account);
                yield return listRequest.WaitUntilDone();
                if (listRequest.Fail(request))
                    yield break;

                if (!System.Linq.Enumerable.Contains(listRequest.result.GetFriendIds(), friend.id))
                {
                    string errorMessage = string.Format("Failed removing account with ID {0} as a friend of account with ID {1}, since they are not friends", friend.id, account.id);
                    Log.Warning(LogFlags.Friend, errorMessage);
                    // No FriendError code is given, unlike the AlreadyFriends case in
                    // AddFriendImpl.
                    request.Complete(new FriendException(errorMessage));
                }
                else
                {
                    Log.Debug(LogFlags.Friend, "Removing friend with ID ", friend.id, " as a friend of account with ID ", account.id);

                    FriendListRecord record = listRequest.result;
                    record.RemoveFriend(friend);

                    Request<FriendListRecord> updateRequest = PutFriendListRecordCoroutine(account, record);
                    yield return updateRequest.WaitUntilDone();
                    if (updateRequest.Fail(request))
                        yield break;

                    // Sends only the ID; the receiving _RPCOnFriendRemoved finds the Account in
                    // its own record.
                    SendRPC("_RPCOnFriendRemoved", account, friend.id);
                }
            }

            /// <summary>
            /// Returns a request that adds a friend invitation between the specified friend inviter account and the
            /// specified friend request recipient account
            /// 
            /// Both accounts must exist on the master server
            /// 
            /// When finished, returns null, or throws an FriendException exception
            /// </summary>
            public static Request SendFriendInvitation(IAccount inviter, IAccount recipient, bool verifyRecipientExists = true)
            {
                VerifyUsage("use this method");
                Check.Argument(inviter, "inviter");
                Check.Argument(recipient, "recipient");
                VerifyValidFriendTargets<IAccount>(inviter, new IAccount[] { recipient });

                return Request.Create<Request>(request => SendFriendInvitationImpl(inviter, recipient, verifyRecipientExists, request), _state.Stats.friendInvitationSends);
            }

            private static IEnumerator SendFriendInvitationImpl(IAccount inviter, IAccount recipient, bool verifyRecipientExists, Request request)
            {
                if (verifyRecipientExists)
                {
                    Request existsRequest = VerifyAccountExistsCoroutine(recipient, "Failed to send friend invitation");
                    yield return existsRequest.WaitUntilDone();
                    if (existsRequest.Fail(request))
                        yield break;
                }

                // Invitations are stored on the recipient's record only; sending never loads or
                // changes the inviter's record.
                Request<FriendListRecord> listRequest = LoadFriendListRecordCoroutine(recipient);
                yield return listRequest.WaitUntilDone();
                if (listRequest.Fail(request))
                    yield break;

                FriendListRecord recipientRecord = listRequest.result;
                // Example: if the recipient's record already holds an invitation whose inviter ID
                // equals this inviter's ID, a second send completes with a FriendException and
                // saves nothing. Existing friendship is not checked here.
                if (recipientRecord.GetInvitations().Any(i => i.inviter.id == inviter.id))
                {
                    string errorMessage = string.Format("Failed to send friend invitation from account with ID {0} to account with ID {1}, since an invitation has already been sent", inviter.id, recipient.id);
                    Log.Warning(LogFlags.Friend, errorMessage);
                    request.Complete(new FriendException(errorMessage));
                }
                else
                {
                    Log.Info(LogFlags.Friend, "Inviting account with ID ", recipient.id, " to become friends with account with ID ", inviter.id);
                    // A placeholder is added; the stored form is read back after the save and used
                    // below.
                    recipientRecord.AddInvitationPlaceholder(inviter);

                    Request<FriendListRecord> updateRequest = PutFriendListRecordCoroutine(recipient, recipientRecord);
                    yield return updateRequest.WaitUntilDone();
                    if (updateRequest.Fail(request))
                        yield break;

                    recipientRecord = updateRequest.result;
                    // The invitation sent comes from the saved record, so the recipient gets the
                    // stored form that later accept or decline requests must match.
                    SendRPC("_RPCOnFriendInvitationReceived", recipient, recipientRecord.GetInvitation(inviter));
                }
            }

            /// <summary>
            /// Returns a request that accepts the specified friend invitation
            /// 
            /// Both accounts must exist on the master server
            /// 
            /// When finished, returns null, or throws an FriendException exception
            /// </summary>
            public static Request AcceptFriendInvitation(FriendInvitation invitation)
            {
                VerifyUsage("use this method");

                // Counts into friendInvitationAccepts; the invitation is not checked here, so
                // validation rests on the lookup in the recipient's record.
                return Request.Create<Request>(request => HandleFriendInvitationImpl(invitation, true, request), _state.Stats.friendInvitationAccepts);
            }

            /// <summary>
            /// Returns a request that declines the specified friend invitation
            /// 
            /// The recipient account must exist on the master server
            /// 
            /// When finished, returns null, or throws an FriendException exception
            /// </summary>
            public static Request DeclineFriendInvitation(FriendInvitation invitation)
            {
                VerifyUsage("use this method");

                // Counts into friendInvitationDeclines and shares the same implementation, with
                // accept set to false.
                return Request.Create<Request>(request => HandleFriendInvitationImpl(invitation, false, request), _state.Stats.friendInvitationDeclines);
            }

            private static IEnumerator HandleFriendInvitationImpl(FriendInvitation invitation, bool accept, Request request)
            {
                Request<FriendListRecord> recipientListRequest = LoadFriendListRecordCoroutine(invitation.recipient);
                yield return recipientListRequest.WaitUntilDone();
                if (recipientListRequest.Fail(request))
                    yield break;

                FriendListRecord recipientRecord = recipientListRequest.result;
                // The invitation must equal one in the recipient's stored record by
                // FriendInvitation equality; otherwise nothing is saved and the request fails.
                if (!recipientRecord.GetInvitations().Contains(invitation))
                {
                    string errorMessage = string.Format("Failed to {0} non-existing invitation {1}", accept ? "accept" : "decline", invitation);
                    Log.Warning(LogFlags.Friend, errorMessage);
                    request.Complete(new FriendException(errorMessage));
                }
                else
                {
                    Log.Info(LogFlags.Friend, (accept ? "Accepting" : "Declining") + " friend invitation ", invitation);
                    // The removal is saved before any friendship is added, so if either add fails
                    // afterwards the invitation is already gone from the database.
                    recipientRecord.RemoveInvitation(invitation);

                    Request<FriendListRecord> updateRequest = PutFriendListRecordCoroutine(invitation.recipient, recipientRecord);
                    yield return updateRequest.WaitUntilDone();
                    if (updateRequest.Fail(request))
                        yield break;

                    if (accept)
                    {
                        // Both requests are created before either is awaited, so the two record
                        // updates run concurrently. Each goes through Master.AddFriend, so each
                        // counts in friendAdds and sends _RPCOnFriendAdded to its own account.
                        Request inviterAddRequest = AddFriend(invitation.inviter, invitation.recipient);
                        Request recipientAddRequest = AddFriend(invitation.recipient, invitation.inviter);
                        yield return inviterAddRequest.WaitUntilDone();
                        yield return recipientAddRequest.WaitUntilDone();

                        foreach (Request friendRequest in new[] { inviterAddRequest, recipientAddRequest })
                        {
                            // An existing friendship is not an error here: if the inviter already
                            // listed the recipient, that add ends with AlreadyFriends and
                            // acceptance still succeeds. Any other failure fails the outer request
                            // and skips every notification below.
                            if (!friendRequest.isSuccessful && ((FriendException)friendRequest.exception).error != FriendError.AlreadyFriends)
                            {
                                friendRequest.Fail(request);
                                yield break;
                            }
                        }

                        // The inviter learns of the acceptance only after both friend entries are
                        // saved.
                        SendRPC("_RPCOnFriendInvitationAccepted", invitation.inviter, invitation);
                    }
                    else
                    {
                        SendRPC("_RPCOnFriendInvitationDeclined", invitation.inviter, invitation);
                    }

                    // Sent on both accept and decline, and only after the outcome RPC to the
                    // inviter.
                    SendRPC("_RPCOnFriendInvitationRemoved", invitation.recipient, invitation);
                }
            }
        }

        [RPC]
        internal static void _RPCOnFriendListUpdated(FriendListRecord record)
        {
            Log.Debug(LogFlags.Friend, "Received friend list record ", record);
            // The whole record is replaced, not merged, so anything applied by earlier
            // notifications is superseded.
            _state.FriendListRecord = record;

            if (!_state.IsLoaded)
            {
                // IsLoaded must be set before the event, because GetFriendList runs
                // VerifyCorrectFriendsContext, which fails while it is false. Later updates, such
                // as from SetFriends, replace the record without raising the event again.
                _state.IsLoaded = true;

                if (OnFriendListLoaded != null)
                    OnFriendListLoaded(GetFriendList());
            }
        }

        private static void HandleOnAccountLoggedIn(Account account)
        {
            // On the lobby the account's own record is loaded by a coroutine and sent to its peer
            // when done. Other accounts' online status is updated at once without waiting for that
            // load. Clients and servers only build their FriendList here and wait for the lobby's
            // record.
            if (Lobby.isLobby)
            {
                // Load friend list from the database
                Log.Debug(LogFlags.Friend, "Account ", ToString(account), " logged in, loading friend list");
                CoroutineRunner.Run(LoadFriendListCoroutine(account));

                UpdateLoginStatusInMemory(account, true);
            }
            else
                _state.FriendList = new FriendList(_instance, account);
        }

        private static void HandleOnAccountLoggedOut(Account account)
        {
            // Runs on every side before the branch; on the lobby it tells each cached record owner
            // who lists this account that it went offline.
            UpdateLoginStatusInMemory(account, false);

            if (Lobby.isLobby)
            {
                // The lobby drops the logged-out account's own record, so later status updates no
                // longer scan it; clients and servers discard their whole state instead.
                _state.FriendListRecords.Remove(account.id);
            }
            else
                ResetFriendManager();
        }

        private static void VerifyCorrectFriendsContext(string action)
        {
            // The checks run in order: connection role, then login, then loaded list. The first
            // failing Check.Verify reports its message with the action appended.
            Check.Verify(Lobby.isConnected && (Lobby.isServer || Lobby.isClient), "Must be connected as server or client to " + action);
            Check.Verify(AccountManager.isLoggedIn, "Must be logged in to an account to " + action);
            Check.Verify(_state.IsLoaded, "Friend list must be loaded before attempting to " + action);
        }

        private static string ToString(Account account)
        {
            return "[" + account + "]";
        }

        /// <summary>
        /// Accessors to the lobby's in-memory record map keyed by account ID; saving and logout
        /// remove entries from the same map.
        /// </summary>
        internal static bool TryGetFriendListRecord(AccountID accountID, out FriendListRecord record)
        {
            return _state.FriendListRecords.TryGetValue(accountID, out record);
        }

        internal static void SetFriendListRecord(AccountID accountID, FriendListRecord record)
        {
            // Overwrites any existing entry for the ID.
            _state.FriendListRecords[accountID] = record;
        }

        [RPC]
        protected static void _RPCAddFriend(AccountID friendID, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Friend, "Received add friend request from ", info.sender);
            // Rejects the request unless this is a database-connected lobby whose
            // Master.isAuthoritative flag is false.
            VerifyAddFriendRequest();

            // The acting account comes from the sending peer, so a peer can only add friends to
            // its own logged-in account.
            Account account = AccountManager.Master.GetLoggedInAccount(info.sender);
            Check.Verify(account != null, "Received add friend request from peer that is not logged in");

            // friendID is passed as the friend IAccount, so Master.AddFriend checks its existence
            // by ID.
            Request.RequireSuccess(Master.AddFriend(account, friendID));
        }

        [RPC]
        protected static void _RPCRemoveFriend(AccountID friendID, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Friend, "Received remove friend request from ", info.sender);
            // Uses the same guard as the add handler.
            VerifyAddFriendRequest();

            Account account = AccountManager.Master.GetLoggedInAccount(info.sender);
            Check.Verify(account != null, "Peer is not logged in");

            Request.RequireSuccess(Master.RemoveFriend(account, friendID));
        }

        [RPC]
        protected static void _RPCSendFriendInvitation(AccountID recipientID, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Friend, "Received send friend invitation request from ", info.sender);
            VerifyAddFriendRequest();

            Account account = AccountManager.Master.GetLoggedInAccount(info.sender);
            Check.Verify(account != null, "Peer is not logged in");

            Request.RequireSuccess(Master.SendFriendInvitation(account, recipientID));
        }

        [RPC]
        protected static void _RPCAcceptFriendInvitation(FriendInvitation invitation, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Friend, "Received accept friend invitation request from ", info.sender);
            VerifyAddFriendRequest();
            // Beyond the shared guard, the sender must be logged in as the invitation's recipient,
            // so only the recipient can accept it.
            VerifyFriendInvitationRequest(invitation, info.sender);

            Request.RequireSuccess(Master.AcceptFriendInvitation(invitation));
        }

        [RPC]
        protected static void _RPCDeclineFriendInvitation(FriendInvitation invitation, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Friend, "Received decline friend invitation request from ", info.sender);
            VerifyAddFriendRequest();
            // Same recipient check as accepting, so an inviter cannot decline its own invitation
            // through this RPC.
            VerifyFriendInvitationRequest(invitation, info.sender);

            Request.RequireSuccess(Master.DeclineFriendInvitation(invitation));
        }

        private static void VerifyFriendInvitationRequest(FriendInvitation invitation, LobbyPeer sender)
        {
            Account account = AccountManager.Master.GetLoggedInAccount(sender);
            Check.Verify(account != null, "Peer is not logged in");
            // Compares the logged-in Account with the invitation's recipient using Account's
            // equality.
            Check.Verify(account == invitation.recipient, "Peer tried to operate on invitation for which it is not the recipient");
        }

        private static void SendRPC(string rpcName, IAccount account, params object[] args)
        {
            // Resolves the target by logged-in peer. If the account is offline the message is
            // dropped with only a debug log; that account receives its full list through
            // LoadFriendListCoroutine at its next login.
            LobbyPeer peer = AccountManager.Master.GetLoggedInPeer(account);
            if (peer == null)
            {
                Log.Debug(LogFlags.Friend, "Ignoring sending RPC \"", rpcName, "\" to peer of account with ID ", account.id, ", since it is not logged in");
                return;
            }
            Log.Debug(LogFlags.Friend, "Sending RPC \"", rpcName, "\" to peer ", peer);
            Lobby.RPC(rpcName, peer, args);
        }

        private static Request<FriendListRecord> PutFriendListRecordCoroutine(IAccount account, FriendListRecord record)
        {
            // Passes null statistics, so internal saves are not counted apart from the public
            // operation they serve.
            return Request.Create<Request<FriendListRecord>>(request => SaveFriendListRecordCoroutine(account.id, record, request), null);
        }

        internal static IEnumerator SaveFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request<FriendListRecord> request)
        {
            // Saves through Lobby.FriendOperations, then reads the record back, so callers get the
            // stored version rather than the object they passed in.
            Request setRequest = Request.Create<Request>(r => Lobby.FriendOperations.SetFriendListRecordCoroutine(accountID, record, r), null);
            yield return setRequest.WaitUntilDone();

            if (setRequest.Fail(request))
                yield break;

            // Evicts this account's entry from the in-memory map before the read-back, so the map
            // keeps no copy from before the save.
            _state.FriendListRecords.Remove(accountID);
            Request<FriendListRecord> getRequest = Request.Create<Request<FriendListRecord>>(r => Lobby.FriendOperations.GetFriendListRecordCoroutine(accountID, r), null);
            yield return getRequest.WaitUntilDone();

            if (!getRequest.Fail(request))
                request.Complete(getRequest.result);
        }

        private static IEnumerator LoadFriendListCoroutine(Account account)
        {
            Request<FriendListRecord> listRequest = LoadFriendListRecordCoroutine(account);
            yield return listRequest.WaitUntilDone();

            // Run by CoroutineRunner with no outer request to fail, so the load result is checked
            // directly before the record is sent to the account's peer.
            listRequest.Check();
            SendRPC("_RPCOnFriendListUpdated", account, listRequest.result);
        }

        private static Request<FriendListRecord> LoadFriendListRecordCoroutine(IAccount account)
        {
            // Reads by account ID only; no statistics counter is attached.
            return Request.Create<Request<FriendListRecord>>(request => Lobby.FriendOperations.GetFriendListRecordCoroutine(account.id, request), null);
        }

        private static void UpdateFriendLoginStatus(FriendInfo friendInfo)
        {
            // Sets the flag from whether the lobby currently has the friend's account logged in.
            friendInfo.SetOnline(AccountManager.Master.IsLoggedIn(friendInfo.account));
        }

        private static void UpdateLoginStatusInMemory(Account account, bool isOnline)
        {
            Log.Info(LogFlags.Friend, "Status of account ", ToString(account), " changed: isOnline: ", isOnline);

            // Go through all friend lists loaded in memory
            // and update the status on the involved accounts
            foreach (KeyValuePair<AccountID, FriendListRecord> item in _state.FriendListRecords)
            {
                // SingleOrDefault allows at most one entry for the account per record; a second
                // matching entry would make it throw.
                FriendInfo friendInfo = item.Value.GetFriendInfos().SingleOrDefault(info => info.account == account);
                if (friendInfo != null)
                {
                    friendInfo.SetOnline(isOnline);
                    // The map key is the owner's account ID, passed as the IAccount target, so the
                    // owner's peer receives the changed FriendInfo.
                    SendRPC("_RPCOnFriendStatusChanged", item.Key, friendInfo);
                }
            }
        }

        internal static FriendInfo CreateFriendInfo(Account account)
        {
            // Starts offline, then takes the real status from the lobby's login table.
            FriendInfo info = new FriendInfo(account, false);

            UpdateFriendLoginStatus(info);
            return info;
        }

        private static void VerifyAddFriendRequest()
        {
            VerifyUsage("use this method");
            // Client-originated requests are refused while Master.isAuthoritative is true.
            Check.Verify(!Master.isAuthoritative, "Ignoring request since friend manager is authoritative");
        }

        private static void VerifyUsage(string action)
        {
            // Every Master operation and lobby-side RPC handler passes through here first.
            Check.Verify(Lobby.isConnected && Lobby.isLobby, "Must be connected as lobby to " + action);
            Check.Verify(Lobby.isConnectedToDatabase, "Must be connected to database to use friend manager");
        }

        private static Request VerifyAccountExistsCoroutine(IAccount friend, string errorMessage)
        {
            // Wraps the single account in an array to share the multi-account check.
            return VerifyAccountsExistCoroutine<IAccount>(new IAccount[] { friend }, errorMessage);
        }

        private static Request VerifyAccountsExistCoroutine<TAccount>(IEnumerable<TAccount> accounts, string errorMessage) where TAccount : IAccount
        {
            // Copies the enumerable into a List, so it is enumerated once and can be indexed
            // alongside the request list.
            return Request.Create<Request>(request => VerifyAccountsExistCoroutine(new List<TAccount>(accounts), errorMessage, request), null);
        }

        private static IEnumerator VerifyAccountsExistCoroutine<TAccount>(List<TAccount> accounts, string errorMessage, Request request) where TAccount : IAccount
        {
            // Go in parallell
            List<Request<bool>> accountExistRequests = new List<Request<bool>>(accounts.Count);
            // All existence requests are started before any is awaited, so the lookups run in
            // parallel.
            foreach (TAccount account in accounts)
                accountExistRequests.Add(AccountManager.Master.AccountExists(account));

            // Awaits in input order and stops at the first problem. Example: for [A, B, C] with B
            // missing, A and B are awaited, the request completes with a FriendException naming B,
            // and C's result is never read.
            for (int index = 0; index < accounts.Count; index++)
            {
                Request<bool> currentExistRequest = accountExistRequests[index];

                yield return currentExistRequest.WaitUntilDone();
                if (currentExistRequest.Fail(request))
                    yield break;

                if (!currentExistRequest.result)
                {
                    request.Complete(new FriendException(errorMessage + ", error: Account with ID " + accounts[index].id + " does not exist"));
                    yield break;
                }
            }
        }

        private static void VerifyValidFriendTargets<TAccount>(IAccount account, IEnumerable<TAccount> friends) where TAccount : IAccount
        {
            // Enumerates the friends once here; SetFriendsImpl enumerates the same sequence again
            // later.
            foreach (IAccount friend in friends)
            {
                Check.VerifyArgument(friend != null, "Friend account was null");
                Check.VerifyArgument(friend.id != account.id, "Account cannot be added as a friend of itself");
            }
        }

        /// <summary>
        /// Forwards unchanged to Master.AcceptFriendInvitation, including its lobby usage checks.
        /// </summary>
        [System.Obsolete("This method has been renamed to Master.AcceptFriendInvitation")]
        public static Request LobbyAcceptInvitation(FriendInvitation invitation)
        {
            return Master.AcceptFriendInvitation(invitation);
        }

        /// <summary>
        /// Forwards unchanged to Master.DeclineFriendInvitation.
        /// </summary>
        [System.Obsolete("This method has been renamed to Master.DeclineFriendInvitation")]
        public static Request LobbyDeclineInvitation(FriendInvitation invitation)
        {
            return Master.DeclineFriendInvitation(invitation);
        }

        /// <summary>
        /// Groups all state that a reset must clear together.
        /// </summary>
        private sealed class FriendState
        {
            /// <summary>
            /// Set only on clients and servers at login; stays null on the lobby and after a reset.
            /// </summary>
            public FriendList FriendList;
            /// <summary>
            /// The logged-in account's record on a client or server, replaced by
            /// _RPCOnFriendListUpdated and edited by the other notification handlers.
            /// </summary>
            public FriendListRecord FriendListRecord;
            /// <summary>
            /// False until the first record arrives; it gates every client-side friend operation.
            /// </summary>
            public bool IsLoaded;
            /// <summary>
            /// Lobby-side records kept in memory and keyed by owner; scanned on every login and
            /// logout to push status changes.
            /// </summary>
            public Dictionary<AccountID, FriendListRecord> FriendListRecords = new Dictionary<AccountID, FriendListRecord>();
            /// <summary>
            /// Lives here, so a reset also zeroes every counter.
            /// </summary>
            public Statistics Stats = new Statistics();
        }

        /// <summary>
        /// Implements friend manager statistics
        /// </summary>
        public class Statistics
        {
            /// <summary>
            /// Each counter is passed to Request.Create by the matching Master method; internal
            /// saves and loads pass null and are not counted.
            /// </summary>
            public readonly OperationStatistic friendListGets = new OperationStatistic();
            public readonly OperationStatistic friendSets = new OperationStatistic();
            public readonly OperationStatistic friendAdds = new OperationStatistic();
            public readonly OperationStatistic friendRemoves = new OperationStatistic();
            public readonly OperationStatistic friendInvitationSends = new OperationStatistic();
            public readonly OperationStatistic friendInvitationAccepts = new OperationStatistic();
            public readonly OperationStatistic friendInvitationDeclines = new OperationStatistic();

            /// <summary>
            /// Internal, so only this manager creates the counters.
            /// </summary>
            internal Statistics() { }
        }
    }
}
