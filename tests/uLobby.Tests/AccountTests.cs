/*
 * Runs the lobby's account flow across separate peers: each test builds a lobby PeerContext and
 * client PeerContexts, and AccountTests calls AccountRemote methods inside them by name.
 * AccountRemote subscribes to AccountManager's events and appends each one as a text line to
 * replies. A test starts an action, pumps every peer with RunUntil until a new line shows up, and
 * compares that line. The lobby stores accounts either through a database node or, when ownStorage
 * is true, through one MemoryStorage object, and both Theory cases must give the same lines. Query
 * and Store run on the lobby and report what AccountManager.Master answers directly.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace uLobby.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Set by Start or by the test itself. Send pumps all and Query sends through lobby, so
        /// Start must come first.
        /// </summary>
        PeerContext lobby;
        PeerContext[] all;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClientRegistersLogsInUpdatesAndLogsOut(bool ownStorage)
        {
            PeerContext client = Start(ownStorage, 1)[0];
            Assert.Equal("Registered alice", Send(client, "Register", "alice", "pw1", 7, "red"));
            // The id is the last word of the "LoggedIn alice <id>" line.
            string id = Send(client, "LogIn", "alice", "pw1").Split(' ').Last();
            Assert.Equal("alice " + id + " 7 red", Account(client));
            // The lobby's own hooks record the log in too.
            Assert.Contains("LoggedIn alice " + id, Replies(lobby));
            // Peer id 1 is the client here, the only one connected. The fields are: the account
            // logged in on that peer, the peer logged in to the account, IsLoggedIn, the account
            // and its data, AccountExists, TryGetAccount of an unknown id succeeding with null,
            // and the exception type GetAccount gives for that id.
            Assert.Equal("Query alice | 1 | True | alice " + id + " 7 red | True | True | AccountException", Query(1, id));

            Assert.Equal("Updated alice", Send(client, "Update", "pw2", 8, "blue"));
            Assert.Equal("alice " + id + " 8 blue", Account(client));
            Assert.Equal("LoggedOut alice", Send(client, "LogOut"));
            Assert.Equal("-", Account(client));
            Assert.Contains("LoggedOut alice", Replies(lobby));
            // After logging out, the account still exists with the data from Update, but neither
            // lookup finds a peer or an account.
            Assert.Equal("Query - | - | False | alice " + id + " 8 blue | True | True | AccountException", Query(1, id));

            // Update changed the password to pw2, so pw1 is refused from now on.
            Assert.Equal("LogInFailed alice InvalidPassword", Send(client, "LogIn", "alice", "pw1"));
            Assert.Equal("LoggedIn alice " + id, Send(client, "LogIn", "alice", "pw2"));
            PeerContext.Quit(all);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EachMistakeReachesTheClientAsItsErrorAndChangesNothing(bool ownStorage)
        {
            PeerContext[] clients = Start(ownStorage, 2);
            PeerContext a = clients[0], b = clients[1];
            Assert.Equal("Registered alice", Send(a, "Register", "alice", "pw1", 7, "red"));
            // The name is taken from another peer, so the second register fails. The later log in
            // with pw1 and data 7 red shows it did not overwrite the first.
            Assert.Equal("RegisterFailed alice NameAlreadyRegistered", Send(b, "Register", "alice", "pw2", 9, "blue"));
            Assert.Equal("LogInFailed nobody NameNotRegistered", Send(a, "LogIn", "nobody", "pw1"));
            Assert.Equal("LogOutFailed NotLoggedIn", Send(a, "LogOut"));
            Assert.Equal("UpdateFailed NotLoggedIn", Send(a, "Update", "pw3", 1, "grey"));
            Assert.Equal("LogInFailed alice InvalidPassword", Send(a, "LogIn", "alice", "pw2"));
            Assert.Equal("LogInFailed alice InvalidPassword", Send(a, "LogIn", "alice", "pw3"));
            // None of the failed calls logged the client in.
            Assert.Equal("-", Account(a));

            string id = Send(a, "LogIn", "alice", "pw1").Split(' ').Last();
            Assert.Equal("alice " + id + " 7 red", Account(a));
            // A second log in is refused both from the same peer and, while the account is in use,
            // from another one.
            Assert.Equal("LogInFailed alice AlreadyLoggedIn", Send(a, "LogIn", "alice", "pw1"));
            Assert.Equal("LogInFailed alice AlreadyLoggedIn", Send(b, "LogIn", "alice", "pw1"));
            Assert.Equal("-", Account(b));
            // Three log in attempts give one LoggedIn event on the lobby.
            Assert.Single(Replies(lobby), "LoggedIn alice " + id);
            // Peer 1 is a, the first client Start connected.
            Assert.Equal("Query alice | 1 | True | alice " + id + " 7 red | True | True | AccountException", Query(1, id));
            PeerContext.Quit(all);
        }

        [Fact]
        public void ClientThatDisconnectsIsLoggedOut()
        {
            PeerContext[] clients = Start(false, 2);
            Send(clients[0], "Register", "alice", "pw1", 7, "red");
            string id = Send(clients[0], "LogIn", "alice", "pw1").Split(' ').Last();
            PeerContext.Quit(clients[0]);
            // Only the lobby is pumped, so it must notice the lost connection by itself and log
            // the account out.
            PeerContext.RunUntil(() => Replies(lobby).Contains("LoggedOut alice"), 5, lobby);
            Assert.Equal("Query - | - | False | alice " + id + " 7 red | True | True | AccountException", Query(1, id));
            // The account is free again, so another client can log in with it.
            Assert.Equal("LoggedIn alice " + id, Send(clients[1], "LogIn", "alice", "pw1"));
            // clients[0] has already quit.
            PeerContext.Quit(lobby, clients[1]);
        }

        [Fact]
        public void StoredPasswordIsASaltedHash()
        {
            lobby = new PeerContext("lobby");
            lobby.Call(typeof(AccountRemote), "StartLobby", false);
            lobby.Call(typeof(AccountRemote), "Store", "alice", "secret");
            lobby.Call(typeof(AccountRemote), "Store", "bob", "secret");
            // The two Store coroutines may finish in any order; sorting the lines puts alice
            // before bob.
            PeerContext.RunUntil(() => Replies(lobby).Length == 2, 5, lobby);
            string[] stored = Replies(lobby).OrderBy(line => line).ToArray(), alice = stored[0].Split(' '), bob = stored[1].Split(' ');
            // Verify accepts the password and rejects another one, and the stored record holds no
            // plain copy of the password.
            Assert.Equal(new[] { "Stored", "alice", "True", "False", "False" }, alice.Take(5));
            Assert.Equal(new[] { "Stored", "bob", "True", "False", "False" }, bob.Take(5));
            // The same password gives different hash text, so the hash is salted per account.
            Assert.NotEqual(alice[5], bob[5]);
            PeerContext.Quit(lobby);
        }

        PeerContext[] Start(bool ownStorage, int clients)
        {
            lobby = new PeerContext("lobby");
            int port = lobby.Call<int>(typeof(AccountRemote), "StartLobby", ownStorage);
            Assert.NotEqual(-1, port);
            PeerContext[] peers = Enumerable.Range(1, clients).Select(i => new PeerContext("client" + i)).ToArray();
            all = new[] { lobby }.Concat(peers).ToArray();
            foreach (PeerContext peer in peers)
            {
                // Clients connect one after another, each waiting until Remote.IsConnected, so the
                // lobby sees them in the order of peers.
                peer.Call(typeof(AccountRemote), "Connect", port);
                PeerContext.RunUntil(() => peer.Call<bool>(typeof(Remote), nameof(Remote.IsConnected)), 5, all);
            }
            return peers;
        }

        static string[] Replies(PeerContext peer)
        {
            return peer.Call<string[]>(typeof(AccountRemote), "Replies");
        }

        /// <summary>Calls an AccountRemote method in the peer and returns the next account event it gets.</summary>
        string Send(PeerContext peer, string method, params object[] args)
        {
            // Counting first makes index count the first line added after this call.
            int count = Replies(peer).Length;
            peer.Call(typeof(AccountRemote), method, args);
            // All peers are pumped, as a client's event depends on the lobby answering it. Only
            // the first new line is returned; any later ones are already counted when the next
            // Send starts.
            PeerContext.RunUntil(() => Replies(peer).Length > count, 5, all);
            return Replies(peer)[count];
        }

        string Query(int peerId, string accountId)
        {
            return Send(lobby, "Query", peerId, accountId);
        }

        static string Account(PeerContext client)
        {
            return client.Call<string>(typeof(AccountRemote), "Account");
        }
    }

    /// <summary>Runs inside a PeerContext: account calls, and the account events as lines.</summary>
    public static class AccountRemote
    {
        static readonly List<string> replies = new List<string>();
        /// <summary>
        /// Filled on the lobby as peers connect. Query looks a peer up here by its id and throws if
        /// no peer has that id.
        /// </summary>
        static readonly Dictionary<uint, LobbyPeer> peers = new Dictionary<uint, LobbyPeer>();

        public static string[] Replies()
        {
            return replies.ToArray();
        }

        /// <summary>
        /// Called once per peer, from StartLobby or Connect. Each call adds the handlers again, so
        /// a second call would record every event twice.
        /// </summary>
        static void Hook()
        {
            AccountManager.OnAccountRegistered += account => replies.Add("Registered " + account.name);
            AccountManager.OnRegisterFailed += (name, error) => replies.Add("RegisterFailed " + name + " " + error);
            AccountManager.OnAccountLoggedIn += account => replies.Add("LoggedIn " + account.name + " " + account.id);
            AccountManager.OnLogInFailed += (name, error) => replies.Add("LogInFailed " + name + " " + error);
            AccountManager.OnAccountLoggedOut += account => replies.Add("LoggedOut " + account.name);
            AccountManager.OnLogOutFailed += error => replies.Add("LogOutFailed " + error);
            AccountManager.OnAccountUpdated += account => replies.Add("Updated " + account.name);
            AccountManager.OnUpdateFailed += error => replies.Add("UpdateFailed " + error);
        }

        /// <summary>Returns the port, or -1 when the lobby is not connected to its storage.</summary>
        public static int StartLobby(bool ownStorage)
        {
            Hook();
            Lobby.OnPeerConnected += peer => peers[peer.GetId()] = peer;
            // One MemoryStorage object serves as all three storages when ownStorage is true.
            MemoryStorage storage = new MemoryStorage();
            if (ownStorage)
                Lobby.InitializeLobby(16, 0, storage, storage, storage);
            else
                Lobby.InitializeLobby(16, 0, "localhost", 8087);
            // Start asserts against -1, so a lobby that could not reach its storage fails at once.
            return Lobby.isConnectedToDatabase ? Lobby.peer.endpoint.port : -1;
        }

        public static void Connect(int port)
        {
            Hook();
            Remote.ConnectClient(port, "");
        }

        public static void Register(string name, string password, int level, string colour)
        {
            AccountManager.RegisterAccount(name, password, level, colour);
        }

        public static void LogIn(string name, string password)
        {
            AccountManager.LogIn(name, password);
        }

        public static void LogOut()
        {
            AccountManager.LogOut();
        }

        public static void Update(string password, int level, string colour)
        {
            AccountUpdate update = new AccountUpdate();
            update.password = password;
            // Same order as Register's level and colour, which Describe reads back as an int and
            // then a string.
            update.data = new object[] { level, colour };
            // The update's text form must not show the password.
            Assert.DoesNotContain(password, update.ToString());
            AccountManager.UpdateAccount(update);
        }

        /// <summary>The client's logged in account, or "-".</summary>
        public static string Account()
        {
            return AccountManager.isLoggedIn ? Describe(AccountManager.loggedInAccount) : "-";
        }

        static string Describe(Account account)
        {
            uLink.BitStream data = account.data;
            return account.name + " " + account.id + " " + data.ReadInt32() + " " + data.ReadString();
        }

        /// <summary>On the lobby: what the Master answers of a peer and an account, as one line.</summary>
        public static void Query(int peerId, string accountId)
        {
            CoroutineRunner.Run(QueryCoroutine(peers[(uint)peerId], new AccountID(accountId)));
        }

        static IEnumerator QueryCoroutine(LobbyPeer peer, AccountID id)
        {
            // All four requests are made before any is waited on; the two lookups after the loop
            // run only once every request has finished.
            Request<Account> account = AccountManager.Master.GetAccount(id);
            Request<bool> exists = AccountManager.Master.AccountExists(id);
            // An id that was never registered: TryGetAccount is expected to succeed with null, and
            // GetAccount to fail.
            Request<Account> tryMissing = AccountManager.Master.TryGetAccount(new AccountID("none"));
            Request<Account> getMissing = AccountManager.Master.GetAccount(new AccountID("none"));
            foreach (Request request in new Request[] { account, exists, tryMissing, getMissing })
                yield return request.WaitUntilDone();
            Account loggedIn = AccountManager.Master.GetLoggedInAccount(peer);
            LobbyPeer loggedInPeer = AccountManager.Master.GetLoggedInPeer(id);
            replies.Add("Query " + (loggedIn == null ? "-" : loggedIn.name) + " | " + (loggedInPeer == null ? "-" : loggedInPeer.GetId().ToString())
                + " | " + AccountManager.Master.IsLoggedIn(id) + " | " + Describe(account.result) + " | " + exists.result
                + " | " + (tryMissing.isSuccessful && tryMissing.result == null) + " | " + getMissing.exception.GetType().Name);
        }

        /// <summary>On the lobby: registers an account; of its stored record: takes the password? another? holds it? the hash.</summary>
        public static void Store(string name, string password)
        {
            CoroutineRunner.Run(StoreCoroutine(name, password));
        }

        static IEnumerator StoreCoroutine(string name, string password)
        {
            // Registers through Master on the lobby itself, with no client involved.
            Request<Account> register = AccountManager.Master.RegisterAccount(name, password);
            yield return register.WaitUntilDone();
            Request<AccountRecord> record = AccountManager.Master.GetRecordCoroutine(register.result.id);
            yield return record.WaitUntilDone();
            // Writes the record with uGameDB.BitStream and reads the bytes as UTF-8 text, so the
            // plain password can be searched for.
            uGameDB.BitStream stored = new uGameDB.BitStream(true);
            stored.Write(record.result);
            string storedText = Encoding.UTF8.GetString(stored.data);
            replies.Add("Stored " + name + " " + record.result.passwordHash.Verify(password) + " " + record.result.passwordHash.Verify(password + "x")
                + " " + storedText.Contains(password) + " " + record.result.passwordHash);
        }
    }
}
