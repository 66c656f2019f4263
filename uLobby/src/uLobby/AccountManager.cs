using System;
using System.Collections;
using System.Collections.Generic;
using uLink;

namespace uLobby
{
    /// <summary>
    /// Account manager that registers accounts and keeps track of which peer is logged in to which account
    /// </summary>
    public class AccountManager : ILifecycle
    {
        /// <summary>
        /// Invoked when an account has been registered
        /// </summary>
        public delegate void OnAccountRegisteredHandler(Account account);

        /// <summary>
        /// Invoked when an account has logged in
        /// </summary>
        public delegate void OnAccountLoggedInHandler(Account account);

        /// <summary>
        /// Invoked when an account has logged out
        /// </summary>
        public delegate void OnAccountLoggedOutHandler(Account account);

        /// <summary>
        /// Invoked when the logged in account has been updated
        /// </summary>
        public delegate void OnAccountUpdatedHandler(Account account);

        /// <summary>
        /// Invoked when registering an account failed
        /// </summary>
        public delegate void OnRegisterFailedHandler(string accountName, AccountError error);

        /// <summary>
        /// Invoked when logging in failed
        /// </summary>
        public delegate void OnLogInFailedHandler(string accountName, AccountError error);

        /// <summary>
        /// Invoked when logging out failed
        /// </summary>
        public delegate void OnLogOutFailedHandler(AccountError error);

        /// <summary>
        /// Invoked when updating the logged in account failed
        /// </summary>
        public delegate void OnUpdateFailedHandler(AccountError error);

        static AccountManager()
        {
            _state = new AccountState();

            uLink.BitStreamCodec.AddAndMakeArray<Account>(new uLink.BitStreamCodec.Deserializer(Account.ReadAccount), new uLink.BitStreamCodec.Serializer(Account.WriteAccount), uLink.BitStreamTypeCode.Undefined, false);
            uLink.BitStreamCodec.AddAndMakeArray<AccountID>(new uLink.BitStreamCodec.Deserializer(AccountID.ReadAccountId), new uLink.BitStreamCodec.Serializer(AccountID.WriteAccountId), uLink.BitStreamTypeCode.Undefined, false);

            uGameDB.BitStreamCodec.AddAndMakeArray<Account>(new uGameDB.BitStreamCodec.Deserializer(Account.ReadAccountForGameDB), new uGameDB.BitStreamCodec.Serializer(Account.WriteAccountForGameDB), uGameDB.BitStreamTypeCode.Undefined, false);
            uGameDB.BitStreamCodec.AddAndMakeArray<AccountID>(new uGameDB.BitStreamCodec.Deserializer(AccountID.ReadAccountIdForGameDB), new uGameDB.BitStreamCodec.Serializer(AccountID.WriteAccountIdForGameDB), uGameDB.BitStreamTypeCode.Undefined, false);
            uGameDB.BitStreamCodec.AddAndMakeArray<AccountRecord>(new uGameDB.BitStreamCodec.Deserializer(AccountRecord.Deserialize), new uGameDB.BitStreamCodec.Serializer(AccountRecord.Serialize), uGameDB.BitStreamTypeCode.Undefined, false);
        }

        private static AccountState _state;

        internal AccountManager() { }

        /// <summary>
        /// Returns true if this peer is logged in to an account, false otherwise
        /// </summary>
        public static bool isLoggedIn
        {
            get
            {
                VerifyPeer("check if logged in");
                return _state.LoggedInAccount != null;
            }
        }

        /// <summary>
        /// The account this peer is logged in to, or null
        /// </summary>
        public static Account loggedInAccount
        {
            get
            {
                VerifyPeer("get the logged in account");
                return _state.LoggedInAccount;
            }
        }

        void ILifecycle.Start()
        {
            Log.Debug(LogFlags.Account, "Starting account manager");
            Lobby.OnPeerDisconnected += HandlePeerDisconnected;
        }

        void ILifecycle.Stop()
        {
            Log.Debug(LogFlags.Account, "Stopping account manager");
            Lobby.OnPeerDisconnected -= HandlePeerDisconnected;

            _state = new AccountState();
        }

        #region Events

        /// <summary>
        /// Occurs on the peer when an account it asked for has been registered
        /// </summary>
        public static event OnAccountRegisteredHandler OnAccountRegistered;

        /// <summary>
        /// Occurs on the lobby when any peer has logged in, and on a peer when it has logged in
        /// </summary>
        public static event OnAccountLoggedInHandler OnAccountLoggedIn;

        /// <summary>
        /// Occurs on the lobby when any peer has logged out, and on a peer when it has logged out
        /// </summary>
        public static event OnAccountLoggedOutHandler OnAccountLoggedOut;

        /// <summary>
        /// Occurs on the peer when its logged in account has been updated
        /// </summary>
        public static event OnAccountUpdatedHandler OnAccountUpdated;

        /// <summary>
        /// Occurs on the peer when registering an account failed
        /// </summary>
        public static event OnRegisterFailedHandler OnRegisterFailed;

        /// <summary>
        /// Occurs on the peer when logging in failed
        /// </summary>
        public static event OnLogInFailedHandler OnLogInFailed;

        /// <summary>
        /// Occurs on the peer when logging out failed
        /// </summary>
        public static event OnLogOutFailedHandler OnLogOutFailed;

        /// <summary>
        /// Occurs on the peer when updating its account failed
        /// </summary>
        public static event OnUpdateFailedHandler OnUpdateFailed;

        #endregion

        /// <summary>
        /// Returns statistics instance containing usage statistics, such as number of
        /// successful requests
        /// </summary>
        public static Statistics statistics
        {
            get
            {
                return _state.Stats;
            }
        }

        #region Peer requests

        /// <summary>
        /// Asks the lobby to register a new account with the specified name, password and data
        /// Raises OnAccountRegistered or OnRegisterFailed when the lobby answers
        /// Must be connected as server or client
        /// </summary>
        public static void RegisterAccount(string name, string password, params object[] data)
        {
            VerifyPeer("register account");
            Check.Argument(name, "name");
            Check.Argument(password, "password");

            Lobby.RPC("_RPCRegisterAccount", Lobby.lobby, name, password, Common.SerializeAccountData(data ?? new object[0]));
        }

        /// <summary>
        /// Asks the lobby to log this peer in to the account with the specified name
        /// Raises OnAccountLoggedIn or OnLogInFailed when the lobby answers
        /// Must be connected as server or client
        /// </summary>
        public static void LogIn(string name, string password)
        {
            VerifyPeer("log in");
            Check.Argument(name, "name");
            Check.Argument(password, "password");

            Lobby.RPC("_RPCLogIn", Lobby.lobby, name, password);
        }

        /// <summary>
        /// Asks the lobby to log this peer out of its account
        /// Raises OnAccountLoggedOut or OnLogOutFailed when the lobby answers
        /// Must be connected as server or client
        /// </summary>
        public static void LogOut()
        {
            VerifyPeer("log out");

            Lobby.RPC("_RPCLogOut", Lobby.lobby);
        }

        /// <summary>
        /// Asks the lobby to update the account this peer is logged in to
        /// Raises OnAccountUpdated or OnUpdateFailed when the lobby answers
        /// Must be connected as server or client
        /// </summary>
        public static void UpdateAccount(AccountUpdate update)
        {
            VerifyPeer("update account");
            update.Validate();

            Lobby.RPC("_RPCUpdateAccount", Lobby.lobby, update.hasPassword, update.newPassword ?? string.Empty, update.hasData, update.dataBytes ?? new byte[0]);
        }

        [RPC]
        protected static void _RPCOnAccountRegistered(Account account)
        {
            Log.Info(LogFlags.Account, "Account registered: ", account);

            if (OnAccountRegistered != null)
                OnAccountRegistered(account);
        }

        [RPC]
        protected static void _RPCOnRegisterFailed(string name, AccountError error)
        {
            Log.Info(LogFlags.Account, "Failed registering account ", name, ", error: ", error);

            if (OnRegisterFailed != null)
                OnRegisterFailed(name, error);
        }

        [RPC]
        protected static void _RPCOnAccountLoggedIn(Account account)
        {
            Log.Info(LogFlags.Account, "Logged in to account ", account);
            _state.LoggedInAccount = account;

            if (OnAccountLoggedIn != null)
                OnAccountLoggedIn(account);
        }

        [RPC]
        protected static void _RPCOnLogInFailed(string name, AccountError error)
        {
            Log.Info(LogFlags.Account, "Failed logging in to account ", name, ", error: ", error);

            if (OnLogInFailed != null)
                OnLogInFailed(name, error);
        }

        [RPC]
        protected static void _RPCOnAccountLoggedOut(Account account)
        {
            Log.Info(LogFlags.Account, "Logged out of account ", account);
            _state.LoggedInAccount = null;

            if (OnAccountLoggedOut != null)
                OnAccountLoggedOut(account);
        }

        [RPC]
        protected static void _RPCOnLogOutFailed(AccountError error)
        {
            Log.Info(LogFlags.Account, "Failed logging out, error: ", error);

            if (OnLogOutFailed != null)
                OnLogOutFailed(error);
        }

        [RPC]
        protected static void _RPCOnAccountUpdated(Account account)
        {
            Log.Info(LogFlags.Account, "Account updated: ", account);
            if (_state.LoggedInAccount == account)
                _state.LoggedInAccount = account;

            if (OnAccountUpdated != null)
                OnAccountUpdated(account);
        }

        [RPC]
        protected static void _RPCOnUpdateFailed(AccountError error)
        {
            Log.Info(LogFlags.Account, "Failed updating account, error: ", error);

            if (OnUpdateFailed != null)
                OnUpdateFailed(error);
        }

        #endregion

        /// <summary>
        /// Account manager with master authority, implements account management functionality on the lobby
        /// </summary>
        public static class Master
        {
            /// <summary>
            /// Returns a request that registers a new account with the specified name, password and data
            /// 
            /// Only a salted hash of the password is stored
            /// 
            /// When finished, returns the new Account, or throws an AccountException exception
            /// </summary>
            public static Request<Account> RegisterAccount(string name, string password, params object[] data)
            {
                return RegisterAccount(name, password, Common.SerializeAccountData(data ?? new object[0]));
            }

            /// <summary>
            /// Returns a request that registers a new account with the specified name, password and serialized data
            /// 
            /// When finished, returns the new Account, or throws an AccountException exception
            /// </summary>
            public static Request<Account> RegisterAccount(string name, string password, byte[] data)
            {
                VerifyUsage("register account");
                Check.Argument(name, "name");
                Check.Argument(password, "password");

                return Request.Create<Request<Account>>(request => RegisterAccountImpl(name, password, data ?? new byte[0], request), _state.Stats.accountRegistrations);
            }

            private static IEnumerator RegisterAccountImpl(string name, string password, byte[] data, Request<Account> request)
            {
                // A caller's storage can only fail with AccountError.Unknown, so a taken name is found here
                Request<AccountRecord> nameRequest = Request.Create<Request<AccountRecord>>(r => Lobby.AccountOperations.GetAccountRecordCoroutine(name, r), null);
                yield return nameRequest.WaitUntilDone();
                if (!IsMissingAccount(nameRequest) && nameRequest.Fail(request))
                    yield break;

                if (nameRequest.isSuccessful && nameRequest.result != null)
                {
                    Fail(request, AccountError.NameAlreadyRegistered, "Failed registering account, since account name " + name + " is already registered");
                    yield break;
                }

                Request<AccountID> idRequest = Request.Create<Request<AccountID>>(r => Lobby.AccountOperations.GetNewAccountIDCoroutine(r), null);
                yield return idRequest.WaitUntilDone();
                if (idRequest.Fail(request))
                    yield break;

                AccountRecord record = new AccountRecord(name, new SaltedPasswordHash(password), idRequest.result, data);

                Request<AccountRecord> addRequest = Request.Create<Request<AccountRecord>>(r => Lobby.AccountOperations.AddAccountCoroutine(record, r), null);
                yield return addRequest.WaitUntilDone();
                if (addRequest.Fail(request))
                    yield break;

                Account account = new Account(record);
                Log.Info(LogFlags.Account, "Registered account ", account);
                request.Complete(account);
            }

            /// <summary>
            /// Returns a request that logs the specified peer in to the account with the specified name
            /// 
            /// The peer is told before OnAccountLoggedIn is raised on the lobby
            /// 
            /// When finished, returns the Account, or throws an AccountException exception
            /// </summary>
            public static Request<Account> LogIn(LobbyPeer peer, string name, string password)
            {
                VerifyUsage("log in");
                Check.Argument(peer, "peer");
                Check.Argument(peer.type != LobbyPeerType.Lobby, "Only server and client peers can log in");
                Check.Argument(name, "name");
                Check.Argument(password, "password");

                return Request.Create<Request<Account>>(request => LogInImpl(peer, name, password, request), _state.Stats.logIns);
            }

            private static IEnumerator LogInImpl(LobbyPeer peer, string name, string password, Request<Account> request)
            {
                Request<AccountRecord> recordRequest = Request.Create<Request<AccountRecord>>(r => Lobby.AccountOperations.GetAccountRecordCoroutine(name, r), null);
                yield return recordRequest.WaitUntilDone();
                if (!IsMissingAccount(recordRequest) && recordRequest.Fail(request))
                    yield break;

                AccountRecord record = recordRequest.isSuccessful ? recordRequest.result : null;
                if (record == null)
                {
                    Fail(request, AccountError.NameNotRegistered, "Failed logging in peer " + peer + ", since account name " + name + " is not registered");
                }
                else if (!record.passwordHash.Verify(password))
                {
                    Fail(request, AccountError.InvalidPassword, "Failed logging in peer " + peer + " to account " + name + ", since the password is invalid");
                }
                else if (_state.PeerAccounts.ContainsKey(peer) || _state.AccountPeers.ContainsKey(record.id))
                {
                    Fail(request, AccountError.AlreadyLoggedIn, "Failed logging in peer " + peer + " to account " + name + ", since the peer or the account is already logged in");
                }
                else if (!Lobby.IsPeerConnected(peer))
                {
                    Fail(request, AccountError.Unknown, "Failed logging in peer " + peer + " to account " + name + ", since the peer is no longer connected");
                }
                else
                {
                    Account account = new Account(record);
                    LogInPeer(peer, account);
                    request.Complete(account);
                }
            }

            /// <summary>
            /// Returns a request that logs the specified peer out of its account
            /// 
            /// When finished, returns the Account, or throws an AccountException exception
            /// </summary>
            public static Request<Account> LogOut(LobbyPeer peer)
            {
                VerifyLobby("log out");
                Check.Argument(peer, "peer");

                return Request.Create<Request<Account>>(request => LogOutImpl(peer, request), _state.Stats.logOuts);
            }

            private static IEnumerator LogOutImpl(LobbyPeer peer, Request<Account> request)
            {
                Account account;
                if (!_state.PeerAccounts.TryGetValue(peer, out account))
                {
                    Fail(request, AccountError.NotLoggedIn, "Failed logging out peer " + peer + ", since it is not logged in");
                }
                else
                {
                    LogOutPeer(peer, account, true);
                    request.Complete(account);
                }
                yield break;
            }

            /// <summary>
            /// Returns a request that applies the specified update to the specified account
            /// 
            /// A peer logged in to the account is told about the updated account
            /// 
            /// When finished, returns the updated Account, or throws an AccountException exception
            /// </summary>
            public static Request<Account> UpdateAccount(IAccount account, AccountUpdate update)
            {
                VerifyUsage("update account");
                Check.Argument(account, "account");
                update.Validate();

                return Request.Create<Request<Account>>(request => UpdateAccountImpl(account, update, request), _state.Stats.accountUpdates);
            }

            private static IEnumerator UpdateAccountImpl(IAccount account, AccountUpdate update, Request<Account> request)
            {
                Request<Account> updateRequest = Request.Create<Request<Account>>(r => Lobby.AccountOperations.UpdateAccountCoroutine(account, update, r), null);
                yield return updateRequest.WaitUntilDone();
                if (updateRequest.Fail(request))
                    yield break;

                Account updated = updateRequest.result;
                Log.Info(LogFlags.Account, "Updated account ", updated);

                LobbyPeer peer = GetLoggedInPeer(updated);
                if (peer != null)
                {
                    _state.PeerAccounts[peer] = updated;
                    Lobby.RPC("_RPCOnAccountUpdated", peer, updated);
                }

                request.Complete(updated);
            }

            /// <summary>
            /// Returns a request encapsulating the account with the specified ID
            /// 
            /// When finished, returns the Account, or throws an AccountException exception (InvalidAccount when it does not exist)
            /// </summary>
            public static Request<Account> GetAccount(AccountID id)
            {
                VerifyUsage("get account");
                Check.Argument(id, "id");

                return Request.Create<Request<Account>>(request => Lobby.AccountOperations.GetAccountCoroutine(id, null, true, request), _state.Stats.accountGets);
            }

            /// <summary>
            /// Returns a request encapsulating the account with the specified ID
            /// 
            /// When finished, returns the Account or null when it does not exist
            /// </summary>
            public static Request<Account> TryGetAccount(AccountID id)
            {
                VerifyUsage("get account");
                Check.Argument(id, "id");

                return Request.Create<Request<Account>>(request => Lobby.AccountOperations.GetAccountCoroutine(id, null, false, request), _state.Stats.accountGets);
            }

            /// <summary>
            /// Returns a request encapsulating whether the specified account exists
            /// </summary>
            public static Request<bool> AccountExists(IAccount account)
            {
                VerifyUsage("check if account exists");
                Check.Argument(account, "account");

                return Request.Create<Request<bool>>(request => AccountExistsImpl(account.id, request), null);
            }

            private static IEnumerator AccountExistsImpl(AccountID id, Request<bool> request)
            {
                Request<Account> accountRequest = TryGetAccount(id);
                yield return accountRequest.WaitUntilDone();
                if (accountRequest.Fail(request))
                    yield break;

                request.Complete(accountRequest.result != null);
            }

            /// <summary>
            /// Returns a request encapsulating the stored record of the account with the specified ID
            /// </summary>
            public static Request<AccountRecord> GetRecordCoroutine(AccountID id)
            {
                VerifyUsage("get account record");
                Check.Argument(id, "id");

                return Request.Create<Request<AccountRecord>>(request => Lobby.AccountOperations.GetAccountRecordCoroutine(id, request), null);
            }

            /// <summary>
            /// Returns the account the specified peer is logged in to, or null
            /// </summary>
            public static Account GetLoggedInAccount(LobbyPeer peer)
            {
                VerifyLobby("get logged in account");
                Check.Argument(peer, "peer");

                Account account;
                return _state.PeerAccounts.TryGetValue(peer, out account) ? account : null;
            }

            /// <summary>
            /// Returns the peer logged in to the specified account, or null
            /// </summary>
            public static LobbyPeer GetLoggedInPeer(IAccount account)
            {
                VerifyLobby("get logged in peer");
                Check.Argument(account, "account");

                LobbyPeer peer;
                return _state.AccountPeers.TryGetValue(account.id, out peer) ? peer : null;
            }

            /// <summary>
            /// Returns true if a peer is logged in to the specified account, false otherwise
            /// </summary>
            public static bool IsLoggedIn(IAccount account)
            {
                return GetLoggedInPeer(account) != null;
            }

            private static bool IsMissingAccount(Request request)
            {
                AccountException exception = request.exception as AccountException;
                return exception != null && (exception.error == AccountError.InvalidAccount || exception.error == AccountError.NameNotRegistered);
            }

            private static void Fail(Request request, AccountError error, string message)
            {
                Log.Warning(LogFlags.Account, message);
                request.Complete(new AccountException(message, error));
            }
        }

        #region Lobby handling

        private static void LogInPeer(LobbyPeer peer, Account account)
        {
            Log.Info(LogFlags.Account, "Peer ", peer, " logged in to account ", account);
            _state.PeerAccounts[peer] = account;
            _state.AccountPeers[account.id] = peer;

            // The peer must know it is logged in before anything the lobby's handlers send it
            Lobby.RPC("_RPCOnAccountLoggedIn", peer, account);

            if (OnAccountLoggedIn != null)
                OnAccountLoggedIn(account);
        }

        private static void LogOutPeer(LobbyPeer peer, Account account, bool notifyPeer)
        {
            Log.Info(LogFlags.Account, "Peer ", peer, " logged out of account ", account);
            _state.PeerAccounts.Remove(peer);
            _state.AccountPeers.Remove(account.id);

            if (notifyPeer)
                Lobby.RPC("_RPCOnAccountLoggedOut", peer, account);

            if (OnAccountLoggedOut != null)
                OnAccountLoggedOut(account);
        }

        private static void HandlePeerDisconnected(LobbyPeer peer)
        {
            Account account;
            if (_state.PeerAccounts.TryGetValue(peer, out account))
                LogOutPeer(peer, account, false);
        }

        [RPC]
        protected static void _RPCRegisterAccount(string name, string password, byte[] data, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received register account request from ", info.sender);

            RunPeerRequest(info.sender, () => Master.RegisterAccount(name, password, data), "_RPCOnAccountRegistered", "_RPCOnRegisterFailed", name);
        }

        [RPC]
        protected static void _RPCLogIn(string name, string password, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received log in request from ", info.sender);

            // On success Master.LogIn tells the peer itself
            RunPeerRequest(info.sender, () => Master.LogIn(info.sender, name, password), null, "_RPCOnLogInFailed", name);
        }

        [RPC]
        protected static void _RPCLogOut(LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received log out request from ", info.sender);

            RunPeerRequest(info.sender, () => Master.LogOut(info.sender), null, "_RPCOnLogOutFailed");
        }

        [RPC]
        protected static void _RPCUpdateAccount(bool hasPassword, string password, bool hasData, byte[] data, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received update account request from ", info.sender);

            AccountUpdate update = new AccountUpdate();
            update.hasPassword = hasPassword;
            update.newPassword = hasPassword ? password : null;
            update.hasData = hasData;
            update.dataBytes = hasData ? data : null;

            RunPeerRequest(info.sender, () => UpdateLoggedInAccount(info.sender, update), null, "_RPCOnUpdateFailed");
        }

        private static Request<Account> UpdateLoggedInAccount(LobbyPeer peer, AccountUpdate update)
        {
            Account account = Master.GetLoggedInAccount(peer);
            if (account == null)
                throw new AccountException("Peer " + peer + " tried updating its account while not logged in", AccountError.NotLoggedIn);

            return Master.UpdateAccount(account, update);
        }

        /// <summary>
        /// Runs a peer's request on the lobby and sends the peer the result: the account through
        /// successRPC (when given), or the error through failureRPC after failureArgs.
        /// </summary>
        private static void RunPeerRequest(LobbyPeer peer, Func<Request<Account>> startRequest, string successRPC, string failureRPC, params object[] failureArgs)
        {
            Request<Account> request;
            try
            {
                request = startRequest();
            }
            catch (Exception e)
            {
                Log.Warning(LogFlags.Account, "Refused request from peer ", peer, ": ", e.Message);
                SendFailure(peer, failureRPC, failureArgs, e);
                return;
            }

            CoroutineRunner.Run(PeerRequestCoroutine(peer, request, successRPC, failureRPC, failureArgs));
        }

        private static IEnumerator PeerRequestCoroutine(LobbyPeer peer, Request<Account> request, string successRPC, string failureRPC, object[] failureArgs)
        {
            yield return request.WaitUntilDone();

            if (!request.isSuccessful)
                SendFailure(peer, failureRPC, failureArgs, request.exception);
            else if (successRPC != null)
                Lobby.RPC(successRPC, peer, request.result);
        }

        private static void SendFailure(LobbyPeer peer, string failureRPC, object[] failureArgs, Exception exception)
        {
            AccountException accountException = exception as AccountException;
            AccountError error = accountException != null ? accountException.error : AccountError.Unknown;

            object[] args = new object[failureArgs.Length + 1];
            failureArgs.CopyTo(args, 0);
            args[failureArgs.Length] = error;
            Lobby.RPC(failureRPC, peer, args);
        }

        #endregion

        private static void VerifyPeer(string action)
        {
            Check.Verify(Lobby.isConnected && (Lobby.isServer || Lobby.isClient), "Must be connected as server or client to " + action);
        }

        private static void VerifyLobby(string action)
        {
            Check.Verify(Lobby.isConnected && Lobby.isLobby, "Must be connected as lobby to " + action);
        }

        private static void VerifyUsage(string action)
        {
            VerifyLobby(action);
            Check.Verify(Lobby.isConnectedToDatabase, "Must be connected to database to use account manager");
        }

        private sealed class AccountState
        {
            public Account LoggedInAccount;
            public Dictionary<LobbyPeer, Account> PeerAccounts = new Dictionary<LobbyPeer, Account>();
            public Dictionary<AccountID, LobbyPeer> AccountPeers = new Dictionary<AccountID, LobbyPeer>();
            public Statistics Stats = new Statistics();
        }

        /// <summary>
        /// Implements account manager statistics
        /// </summary>
        public class Statistics
        {
            public readonly OperationStatistic accountRegistrations = new OperationStatistic();
            public readonly OperationStatistic logIns = new OperationStatistic();
            public readonly OperationStatistic logOuts = new OperationStatistic();
            public readonly OperationStatistic accountUpdates = new OperationStatistic();
            public readonly OperationStatistic accountGets = new OperationStatistic();

            internal Statistics() { }
        }
    }
}
