/*
 * Tests accounts and friend lists through a lobby started with a database. Every peer joins by
 * connecting, hooking event handlers, optionally registering, and logging in. The tests then
 * invite, accept, decline, add, remove and set friends, and compare the resulting lists.
 * FriendRemote runs inside each context: Hook turns AccountManager and FriendManager events into
 * Remote lines that the tests wait on with RunUntil. Lobby-side calls go through Master, which
 * runs FriendManager.Master requests as coroutines and reports each outcome as a line. Lines
 * renders a list as 'friend name online/offline' and 'invitation name' strings for direct
 * comparison.
 */
using System.Collections;
using System.Linq;
using Xunit;

namespace uLobby.Tests
{
    public class FriendTests
    {
        [Fact]
        public void InvitedFriendIsAddedAndFollowedThroughLogOut()
        {
            PeerContext lobby = new PeerContext("lobby"), a = new PeerContext("a"), b = new PeerContext("b");
            int port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobbyWithDatabase));
            Join(lobby, a, port, "anna");
            // Join returns the logged-in account's id, and invitations are addressed by that id.
            string idB = Join(lobby, b, port, "bert");

            a.Call(typeof(FriendRemote), nameof(FriendRemote.Send), "invite", idB);
            // Bert must receive the invitation before Answer, which acts on the invitation stored
            // by his InvitationReceived handler.
            PeerContext.RunUntil(() => b.Saw("InvitationReceived anna>bert"), 10, lobby, a, b);
            // An unanswered invitation appears only on the recipient's list.
            Assert.Equal(new[] { "invitation anna" }, List(b));
            b.Call(typeof(FriendRemote), nameof(FriendRemote.Answer), true);
            // Accepting notifies the inviter and adds each account to the other's list.
            PeerContext.RunUntil(() => a.Saw("InvitationAccepted anna>bert") && a.Saw("FriendAdded bert") && b.Saw("FriendAdded anna"), 10, lobby, a, b);
            Assert.Equal(new[] { "friend bert online" }, List(a));
            Assert.Equal(new[] { "friend anna online" }, List(b));

            b.Call(typeof(FriendRemote), nameof(FriendRemote.LogOut));
            // The list text inside the event line shows bert already marked offline when the event
            // fires.
            PeerContext.RunUntil(() => a.Saw("FriendLoggedOut bert, list: friend bert offline"), 10, lobby, a, b);
            Assert.Equal(new[] { "friend bert offline" }, List(a));
            b.Call(typeof(FriendRemote), nameof(FriendRemote.LogIn), "bert");
            // After logging back in, anna sees bert online again, and bert's reloaded list holds 1
            // friend and 0 invitations.
            PeerContext.RunUntil(() => a.Saw("FriendLoggedIn bert, list: friend bert online") && b.Saw("FriendListLoaded 1 0"), 10, lobby, a, b);
            Assert.Equal(new[] { "friend bert online" }, List(a));
            Assert.Equal(new[] { "friend anna online" }, List(b));
            PeerContext.Quit(a, b, lobby);
        }

        [Fact]
        public void DeclinedInvitationIsGoneAndNoListChanges()
        {
            PeerContext lobby = new PeerContext("lobby"), a = new PeerContext("a"), b = new PeerContext("b");
            int port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobbyWithDatabase));
            Join(lobby, a, port, "anna");
            string idB = Join(lobby, b, port, "bert");

            a.Call(typeof(FriendRemote), nameof(FriendRemote.Send), "invite", idB);
            PeerContext.RunUntil(() => b.Saw("InvitationReceived anna>bert"), 10, lobby, a, b);
            // The invitation must outlive a log-out and log-in, so the reloaded list holds 0
            // friends and 1 invitation.
            b.Call(typeof(FriendRemote), nameof(FriendRemote.LogOut));
            PeerContext.RunUntil(() => b.Saw("LoggedOut bert"), 10, lobby, a, b);
            b.Call(typeof(FriendRemote), nameof(FriendRemote.LogIn), "bert");
            PeerContext.RunUntil(() => b.Saw("FriendListLoaded 0 1"), 10, lobby, a, b);
            Assert.Equal(new[] { "invitation anna" }, List(b));

            // Answer still uses the invitation object stored when InvitationReceived fired before
            // the relog.
            b.Call(typeof(FriendRemote), nameof(FriendRemote.Answer), false);
            PeerContext.RunUntil(() => a.Saw("InvitationDeclined anna>bert"), 10, lobby, a, b);
            // Bert's stored list is read on the lobby; 'stored id: ' with nothing after it means
            // no friends and no invitations.
            lobby.Call(typeof(FriendRemote), nameof(FriendRemote.Master), "list", idB, null);
            PeerContext.RunUntil(() => lobby.Saw("stored " + idB + ": "), 10, lobby, a, b);
            Assert.Empty(List(a));
            Assert.Empty(List(b));
            Assert.False(b.Saw("FriendAdded anna"));
            PeerContext.Quit(a, b, lobby);
        }

        [Fact]
        public void FriendIsOnlineWhileLoggedInAndOfflineAfterDisconnect()
        {
            PeerContext lobby = new PeerContext("lobby"), a = new PeerContext("a"), b = new PeerContext("b");
            int port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobbyWithDatabase));
            Join(lobby, a, port, "anna");
            string idB = Join(lobby, b, port, "bert");

            // 'add' makes a friend directly, with no invitation.
            a.Call(typeof(FriendRemote), nameof(FriendRemote.Send), "add", idB);
            PeerContext.RunUntil(() => a.Saw("FriendAdded bert"), 10, lobby, a, b);
            Assert.Equal(new[] { "friend bert online" }, List(a));
            // Quitting bert's context without a log-out still shows him offline to anna.
            PeerContext.Quit(b);
            PeerContext.RunUntil(() => a.Saw("FriendLoggedOut bert, list: friend bert offline"), 10, lobby, a);
            Assert.Equal(new[] { "friend bert offline" }, List(a));

            a.Call(typeof(FriendRemote), nameof(FriendRemote.LogOut));
            PeerContext.RunUntil(() => a.Saw("LoggedOut anna"), 10, lobby, a);
            a.Call(typeof(FriendRemote), nameof(FriendRemote.LogIn), "anna");
            // Anna's reloaded list keeps bert, marked offline.
            PeerContext.RunUntil(() => a.Saw("FriendListLoaded 1 0"), 10, lobby, a);
            Assert.Equal(new[] { "friend bert offline" }, List(a));
            PeerContext b2 = new PeerContext("b2");
            // b2 logs in to the existing 'bert' account and skips Register. Anna follows the
            // account, not the context.
            Join(lobby, b2, port, "bert", false);
            PeerContext.RunUntil(() => a.Saw("FriendLoggedIn bert, list: friend bert online"), 10, lobby, a, b2);
            Assert.Equal(new[] { "friend bert online" }, List(a));
            PeerContext.Quit(a, b2, lobby);
        }

        [Fact]
        public void LobbySetsFriendsAndWhenAuthoritativeIgnoresPeers()
        {
            PeerContext lobby = new PeerContext("lobby"), a = new PeerContext("a"), b = new PeerContext("b");
            int port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobbyWithDatabase));
            string idA = Join(lobby, a, port, "anna"), idB = Join(lobby, b, port, "bert");

            // The lobby sets anna's friends to [bert]; waiting on anna's list too shows the change
            // reached the logged-in peer.
            lobby.Call(typeof(FriendRemote), nameof(FriendRemote.Master), "set", idA, idB);
            PeerContext.RunUntil(() => lobby.Saw("set done") && List(a).Length == 1, 10, lobby, a, b);
            Assert.Equal(new[] { "friend bert online" }, List(a));

            // Once the lobby is authoritative, anna's own remove request must leave the stored
            // list unchanged.
            lobby.Call(typeof(FriendRemote), nameof(FriendRemote.Authoritative), true);
            a.Call(typeof(FriendRemote), nameof(FriendRemote.Send), "remove", idB);
            // Anna logs out first, and the check then reads the lobby's stored list instead of her
            // local one.
            a.Call(typeof(FriendRemote), nameof(FriendRemote.LogOut));
            PeerContext.RunUntil(() => a.Saw("LoggedOut anna"), 10, lobby, a, b);
            lobby.Call(typeof(FriendRemote), nameof(FriendRemote.Master), "list", idA, null);
            PeerContext.RunUntil(() => lobby.Saw("stored " + idA + ": friend bert online"), 10, lobby, a, b);
            Assert.False(a.Saw("FriendRemoved bert"));
            PeerContext.Quit(a, b, lobby);
        }

        [Fact]
        public void MistakesFailOnTheLobbyAndChangeNothing()
        {
            PeerContext lobby = new PeerContext("lobby"), a = new PeerContext("a"), b = new PeerContext("b");
            int port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobbyWithDatabase));
            string idA = Join(lobby, a, port, "anna"), idB = Join(lobby, b, port, "bert");
            // Inviting oneself throws ArgumentException at the peer's call.
            Assert.Equal("ArgumentException", a.Call<string>(typeof(FriendRemote), nameof(FriendRemote.Send), "invite", idA));

            // Run in order on the lobby: the first invite succeeds, a repeat invite fails with
            // error Unknown, removing a non-friend fails the same way, add succeeds, and a second
            // add fails with AlreadyFriends.
            string[][] calls = { new[] { "invite", "invite done" }, new[] { "invite", "invite failed FriendException Unknown" },
                new[] { "remove", "remove failed FriendException Unknown" }, new[] { "add", "add done" }, new[] { "add", "add failed FriendException AlreadyFriends" } };
            foreach (string[] call in calls)
            {
                lobby.Call(typeof(FriendRemote), nameof(FriendRemote.Master), call[0], idA, idB);
                // Each call is awaited before the next, so the outcomes arrive in this order.
                PeerContext.RunUntil(() => lobby.Saw(call[1]), 10, lobby, a, b);
            }
            PeerContext.RunUntil(() => a.Saw("FriendAdded bert"), 10, lobby, a, b);
            Assert.Equal(new[] { "friend bert online" }, List(a));
            // Adding bert directly left anna's pending invitation on his list.
            Assert.Equal(new[] { "invitation anna" }, List(b));
            // Exactly one InvitationReceived and one FriendAdded each: the failed calls raised no
            // events.
            Assert.Single(b.Call<string[]>(typeof(Remote), nameof(Remote.Events)), line => line.StartsWith("InvitationReceived"));
            Assert.Single(a.Call<string[]>(typeof(Remote), nameof(Remote.Events)), line => line.StartsWith("FriendAdded"));
            PeerContext.Quit(a, b, lobby);
        }

        static string[] List(PeerContext peer)
        {
            return peer.Call<string[]>(typeof(FriendRemote), nameof(FriendRemote.List));
        }

        static string Join(PeerContext lobby, PeerContext peer, int port, string name, bool register = true)
        {
            peer.Call(typeof(Remote), nameof(Remote.ConnectClient), port, "");
            PeerContext.RunUntil(() => peer.Call<bool>(typeof(Remote), nameof(Remote.IsConnected)), 10, lobby, peer);
            // Handlers are hooked before Register and LogIn so the 'Registered' and
            // 'FriendListLoaded' lines are caught.
            peer.Call(typeof(FriendRemote), nameof(FriendRemote.Hook));
            if (register)
            {
                peer.Call(typeof(FriendRemote), nameof(FriendRemote.Register), name);
                PeerContext.RunUntil(() => peer.Saw("Registered " + name), 10, lobby, peer);
            }
            peer.Call(typeof(FriendRemote), nameof(FriendRemote.LogIn), name);
            // Each join waits for a loaded list with no friends and no invitations.
            PeerContext.RunUntil(() => peer.Saw("FriendListLoaded 0 0"), 10, lobby, peer);
            return peer.Call<string>(typeof(FriendRemote), nameof(FriendRemote.Id));
        }
    }

    /// <summary>Runs inside a peer or the lobby: account and friend calls, friend events as Remote lines.</summary>
    public static class FriendRemote
    {
        /// <summary>
        /// Holds the invitation from this context's last InvitationReceived; Answer throws
        /// NullReferenceException if none has arrived.
        /// </summary>
        static FriendInvitation lastInvitation;

        /// <summary>
        /// Meant to run once per context, from Join; a second call would subscribe every handler
        /// again and duplicate each line.
        /// </summary>
        public static void Hook()
        {
            AccountManager.OnAccountRegistered += account => Remote.Add("Registered " + account.name);
            AccountManager.OnAccountLoggedOut += account => Remote.Add("LoggedOut " + account.name);
            FriendManager.OnFriendListLoaded += list => Remote.Add("FriendListLoaded " + list.GetFriends().Count() + " " + list.GetReceivedFriendInvitations().Count());
            FriendManager.OnFriendAdded += friend => Remote.Add("FriendAdded " + friend.name);
            FriendManager.OnFriendRemoved += friend => Remote.Add("FriendRemoved " + friend.name);
            // The list is read inside the handler, so the line shows its state when the event
            // fires.
            FriendManager.OnFriendLoggedIn += friend => Remote.Add("FriendLoggedIn " + friend.name + ", list: " + string.Join(", ", List()));
            FriendManager.OnFriendLoggedOut += friend => Remote.Add("FriendLoggedOut " + friend.name + ", list: " + string.Join(", ", List()));
            FriendManager.OnFriendInvitationReceived += i => { lastInvitation = i; Remote.Add("InvitationReceived " + Names(i)); };
            FriendManager.OnFriendInvitationAccepted += i => Remote.Add("InvitationAccepted " + Names(i));
            FriendManager.OnFriendInvitationDeclined += i => Remote.Add("InvitationDeclined " + Names(i));
        }

        static string Names(FriendInvitation i)
        {
            return i.inviter.name + ">" + i.recipient.name;
        }

        public static void Register(string name)
        {
            AccountManager.RegisterAccount(name, "pw");
        }

        public static void LogIn(string name)
        {
            AccountManager.LogIn(name, "pw");
        }

        public static void LogOut()
        {
            AccountManager.LogOut();
        }

        public static string Id()
        {
            return AccountManager.loggedInAccount.id.value;
        }

        public static void Answer(bool accept)
        {
            if (accept)
                lastInvitation.Accept();
            else
                lastInvitation.Decline();
        }

        /// <summary>A FriendManager call from a peer; an exception thrown at the call is returned by its type name.</summary>
        public static string Send(string call, string id)
        {
            // The call names are exclusive; an unknown name sends nothing and still returns
            // 'sent'.
            try
            {
                if (call == "invite") FriendManager.SendFriendInvitation(new AccountID(id));
                if (call == "add") FriendManager.AddFriend(new AccountID(id));
                if (call == "remove") FriendManager.RemoveFriend(new AccountID(id));
                return "sent";
            }
            catch (System.Exception e)
            {
                return e.GetType().Name;
            }
        }

        /// <summary>Runs a FriendManager.Master call on the lobby; its outcome comes as a Remote line.</summary>
        public static void Master(string call, string id, string other)
        {
            // other is null for 'list', which takes one account.
            CoroutineRunner.Run(MasterCoroutine(call, new AccountID(id), other == null ? null : new AccountID(other)));
        }

        /// <summary>
        /// call must be list, set, add, remove or invite; any other value leaves request null.
        /// </summary>
        static IEnumerator MasterCoroutine(string call, AccountID id, AccountID other)
        {
            Request request = null;
            if (call == "list") request = FriendManager.Master.GetFriendList(id);
            if (call == "set") request = FriendManager.Master.SetFriends(id, new[] { other });
            if (call == "add") request = FriendManager.Master.AddFriend(id, other);
            if (call == "remove") request = FriendManager.Master.RemoveFriend(id, other);
            if (call == "invite") request = FriendManager.Master.SendFriendInvitation(id, other);
            // The request is awaited before isSuccessful or result is read.
            yield return request.WaitUntilDone();
            if (!request.isSuccessful)
                Remote.Add(call + " failed " + request.exception.GetType().Name + " " + (request.exception as FriendException)?.error);
            else if (call == "list")
                Remote.Add("stored " + id + ": " + string.Join(", ", Lines(((Request<FriendList>)request).result)));
            else
                Remote.Add(call + " done");
        }

        public static void Authoritative(bool value)
        {
            // Static on the lobby; FriendTests shows that peers' own changes are ignored while it
            // is set.
            FriendManager.Master.isAuthoritative = value;
        }

        public static string[] List()
        {
            return Lines(FriendManager.GetFriendList());
        }

        static string[] Lines(FriendList list)
        {
            // Friends come first, then received invitations, one string each.
            return list.GetFriends().Select(f => "friend " + f.account.name + (f.isOnline ? " online" : " offline"))
                .Concat(list.GetReceivedFriendInvitations().Select(i => "invitation " + i.inviter.name)).ToArray();
        }
    }
}
