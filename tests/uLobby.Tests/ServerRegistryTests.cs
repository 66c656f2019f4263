/*
 * Tests the server registry with a lobby, game servers and clients, each in its own PeerContext.
 * RegistryRemote runs inside the contexts. It records every add, update and removal as a line,
 * lists the entries, reads the lobby's counters and calls the registry as a server, a client or
 * lobby code would. ServerRegistryTests starts the lobby and joins peers one at a time so their
 * ids are known. After each step it checks that every mirror agrees with the lobby.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace uLobby.Tests
{
    /// <summary>
    /// Runs inside a PeerContext: the server registry as lobby code, a game server or a client uses it.
    /// </summary>
    public static class RegistryRemote
    {
        public static void Hook()
        {
            // Hooked in every context, so the lobby and the peers alike record what their copy of
            // the registry saw.
            ServerRegistry.OnServerAdded += server => Remote.Add("Added " + Format(server));
            ServerRegistry.OnServerDataUpdated += server => Remote.Add("Updated " + Format(server));
            ServerRegistry.OnServerRemoved += server => Remote.Add("Removed " + Format(server));
        }

        static string Format(ServerInfo server)
        {
            uLink.BitStream data = server.data;
            // Gives e.g. "Server 1 host:7000 Arena/8". The name is read before the player count,
            // the order in which Values writes them.
            return server.peer.type + " " + server.peer.GetId() + " " + server.host + ":" + server.port + " "
                + (data == null ? "-" : data.ReadString() + "/" + data.ReadInt32());
        }

        public static string[] Servers()
        {
            return ServerRegistry.GetServers().Select(Format).ToArray();
        }

        public static string Stats()
        {
            ServerRegistry.Statistics s = ServerRegistry.statistics;
            // Three groups, adds then removes then updates, each as total/successful/failed:
            // "2/1/1" means two attempts, one done and one refused.
            return string.Join(" ", new[] { s.serverAdds, s.serverRemoves, s.serverDataUpdates }
                .Select(o => (long)o + "/" + (long)o.successful + "/" + (long)o.failed));
        }

        public static void Add(int port, string name, int players)
        {
            ServerRegistry.AddServer(port, name, players);
        }

        public static void AddAt(string host, int port, string name, int players)
        {
            ServerRegistry.AddServer(host, port, name, players);
        }

        public static void Update(string name, int players)
        {
            ServerRegistry.UpdateServerData(name, players);
        }

        public static void Remove()
        {
            ServerRegistry.RemoveServer();
        }

        public static string Refused(string call)
        {
            try
            {
                if (call == "AddServer")
                    ServerRegistry.AddServer(7000, "Arena", 8);
                else
                    ServerRegistry.UpdateServerData();
                // Reached only if the call did not throw.
                return "not refused";
            }
            catch (ArgumentException e)
            {
                // The exception's message is returned so the test can compare it.
                return e.Message;
            }
        }

        public static void Authoritative(bool value)
        {
            ServerRegistry.Master.isAuthoritative = value;
        }

        static LobbyPeer Peer(uint id)
        {
            // Null when no peer has the id.
            return Lobby.GetPeers().Find(peer => peer.GetId() == id);
        }

        static byte[] Values(string name, int players)
        {
            uLink.BitStream stream = new uLink.BitStream(true);
            stream.Write(name);
            stream.Write(players);
            // The same layout Format reads back: a string, then a 32-bit int.
            return stream.data;
        }

        public static void MasterAdd(uint id, string host, int port, string name, int players)
        {
            // Lobby code adds an entry on a peer's behalf with an explicit host.
            ServerRegistry.Master.AddServer(Peer(id), host, port, Values(name, players));
        }

        public static void MasterUpdate(uint id, string name, int players)
        {
            ServerRegistry.Master.UpdateServerData(Peer(id), Values(name, players));
        }

        public static void MasterRemove(uint id)
        {
            ServerRegistry.Master.RemoveServer(Peer(id));
        }
    }

    public class ServerRegistryTests
    {
        PeerContext lobby;
        /// <summary>
        /// The contexts that are pumped and checked; a peer is added only when it joins.
        /// </summary>
        PeerContext[] all;
        int port;

        /// <summary>
        /// Makes every context first (loading one is slow, and peers kept waiting meanwhile could time
        /// out), then starts the lobby in the first; the others join when told.
        /// </summary>
        PeerContext[] Start(params string[] names)
        {
            // Hooks go in before the lobby starts, so no registry event is missed.
            PeerContext[] contexts = names.Select(name => new PeerContext(name)).ToArray();
            foreach (PeerContext context in contexts)
                Do(context, nameof(RegistryRemote.Hook));
            lobby = contexts[0];
            all = new[] { lobby };
            port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobby));
            return contexts;
        }

        /// <summary>Connects each as a game server ("server…") or a client, one after another, so they get ids 1, 2, ….</summary>
        void Join(params PeerContext[] peers)
        {
            foreach (PeerContext peer in peers)
            {
                string connect = peer.Name.StartsWith("server") ? nameof(Remote.ConnectServer) : nameof(Remote.ConnectClient);
                Assert.Equal("NoError", peer.Call<string>(typeof(Remote), connect, port, ""));
                // Added before the wait, so the new peer's frames run while it connects.
                all = all.Append(peer).ToArray();
                // Each peer is waited for in turn, which keeps the ids in join order.
                PeerContext.RunUntil(() => peer.Call<bool>(typeof(Remote), nameof(Remote.IsConnected)), 5, all);
            }
        }

        static void Do(PeerContext peer, string method, params object[] args)
        {
            peer.Call(typeof(RegistryRemote), method, args);
        }

        static string[] Servers(PeerContext peer)
        {
            return peer.Call<string[]>(typeof(RegistryRemote), nameof(RegistryRemote.Servers));
        }

        string Stats()
        {
            return lobby.Call<string>(typeof(RegistryRemote), nameof(RegistryRemote.Stats));
        }

        void RunUntilAllSaw(string text)
        {
            // Every pumped context must have the line, the lobby included.
            PeerContext.RunUntil(() => all.All(peer => peer.Saw(text)), 5, all);
        }

        void AssertAllList(params string[] servers)
        {
            foreach (PeerContext peer in all)
                Assert.Equal(servers, Servers(peer));
        }

        [Fact]
        public void GameServerRegistersUpdatesAndRemovesItself()
        {
            PeerContext[] peers = Start("lobby", "server", "client", "late client");
            PeerContext server = peers[1], late = peers[3];
            Join(server, peers[2]);

            Do(server, nameof(RegistryRemote.Add), 7000, "Arena", 8);
            RunUntilAllSaw("Added Server 1 127.0.0.1:7000 Arena/8");
            // Without a host, the entry gets the loopback address the server connected from.
            AssertAllList("Server 1 127.0.0.1:7000 Arena/8");

            Do(server, nameof(RegistryRemote.Update), "Arena", 9);
            RunUntilAllSaw("Updated Server 1 127.0.0.1:7000 Arena/9");
            // The late client joins after the update, so its list must come from the lobby's
            // current state and not from the events it saw.
            Join(late);
            PeerContext.RunUntil(() => Servers(late).Length == 1, 5, all);
            AssertAllList("Server 1 127.0.0.1:7000 Arena/9");

            Do(server, nameof(RegistryRemote.Remove));
            RunUntilAllSaw("Removed Server 1 127.0.0.1:7000 Arena/9");
            AssertAllList();

            // A removed server can add itself again, this time with an explicit host; it keeps id
            // 1.
            Do(server, nameof(RegistryRemote.AddAt), "game.example", 7001, "Duel", 2);
            RunUntilAllSaw("Added Server 1 game.example:7001 Duel/2");
            AssertAllList("Server 1 game.example:7001 Duel/2");
            PeerContext.Quit(all);
        }

        [Fact]
        public void MirrorsStayInStepWithTheLobbysList()
        {
            PeerContext[] peers = Start("lobby", "server", "server 2", "client", "late client");
            PeerContext first = peers[1], second = peers[2], late = peers[4];
            Join(first, second, peers[3]);

            Do(first, nameof(RegistryRemote.Add), 7000, "Arena", 8);
            RunUntilAllSaw("Added Server 1 127.0.0.1:7000 Arena/8");
            Do(second, nameof(RegistryRemote.Add), 7001, "Duel", 2);
            RunUntilAllSaw("Added Server 2 127.0.0.1:7001 Duel/2");
            Join(late);
            // Waits for the late client's copy to hold both entries before the updates start.
            PeerContext.RunUntil(() => Servers(late).Length == 2, 5, all);

            // Updates name the entry by its place in the lobby's list, so every mirror, the one made
            // from the snapshot too, must hold the lobby's order, before and after a removal.
            Do(second, nameof(RegistryRemote.Update), "Duel", 3);
            RunUntilAllSaw("Updated Server 2 127.0.0.1:7001 Duel/3");
            Do(first, nameof(RegistryRemote.Remove));
            RunUntilAllSaw("Removed Server 1 127.0.0.1:7000 Arena/8");
            Do(second, nameof(RegistryRemote.Update), "Duel", 4);
            RunUntilAllSaw("Updated Server 2 127.0.0.1:7001 Duel/4");
            AssertAllList("Server 2 127.0.0.1:7001 Duel/4");
            PeerContext.Quit(all);
        }

        [Fact]
        public void ServerThatDisconnectsIsRemovedEverywhere()
        {
            PeerContext[] peers = Start("lobby", "server", "client");
            PeerContext server = peers[1];
            Join(server, peers[2]);
            Do(server, nameof(RegistryRemote.Add), 7000, "Arena", 8);
            RunUntilAllSaw("Added Server 1 127.0.0.1:7000 Arena/8");

            // Quitting the server stops its frames and its connection. It leaves all, so it is no
            // longer pumped or checked.
            PeerContext.Quit(server);
            all = all.Where(peer => peer != server).ToArray();
            RunUntilAllSaw("Removed Server 1 127.0.0.1:7000 Arena/8");
            AssertAllList();
            // The removal on disconnect counts as a successful remove, and no update was made.
            Assert.Equal("1/1/0 1/1/0 0/0/0", Stats());
            PeerContext.Quit(all);
        }

        [Fact]
        public void AuthoritativeLobbyIgnoresPeersAndObeysLobbyCode()
        {
            PeerContext[] peers = Start("lobby", "server", "client");
            PeerContext server = peers[1];
            Join(server, peers[2]);
            Do(lobby, nameof(RegistryRemote.Authoritative), true);

            // Console.Error is shared by all contexts, so the lobby's refusals land in this
            // writer.
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                const string why = "Ignoring request since server registry is authoritative";
                Do(server, nameof(RegistryRemote.Add), 7000, "Arena", 8);
                // The refused add shows only in the log; no context lists it.
                PeerContext.RunUntil(() => log.ToString().Contains(why), 5, all);
                AssertAllList();

                // Lobby code adds for peer 1, the server, with a host of its own choosing.
                Do(lobby, nameof(RegistryRemote.MasterAdd), 1u, "10.0.0.5", 7000, "Arena", 8);
                RunUntilAllSaw("Added Server 1 10.0.0.5:7000 Arena/8");
                Do(server, nameof(RegistryRemote.Update), "Arena", 9);
                Do(server, nameof(RegistryRemote.Remove));
                // Three refusals (the add, the update and the removal) leave four pieces after the
                // split.
                PeerContext.RunUntil(() => log.ToString().Split(why).Length == 4, 5, all);
                AssertAllList("Server 1 10.0.0.5:7000 Arena/8");

                Do(lobby, nameof(RegistryRemote.MasterUpdate), 1u, "Arena", 10);
                RunUntilAllSaw("Updated Server 1 10.0.0.5:7000 Arena/10");
                Do(lobby, nameof(RegistryRemote.MasterRemove), 1u);
                RunUntilAllSaw("Removed Server 1 10.0.0.5:7000 Arena/10");
                AssertAllList();
            }
            finally
            {
                // Restored in finally, so a failure does not keep stderr captured.
                Console.SetError(stderr);
            }
            PeerContext.Quit(all);
        }

        [Fact]
        public void MistakesAreRefusedAndEveryAttemptCounted()
        {
            PeerContext[] peers = Start("lobby", "server", "client");
            PeerContext server = peers[1], client = peers[2];
            Join(server, client);

            // Both calls throw in the caller before anything reaches the lobby, so they never show
            // in the counts.
            Assert.Equal("Must be connected as server to add server to the server registry", client.Call<string>(typeof(RegistryRemote), nameof(RegistryRemote.Refused), "AddServer"));
            Assert.Equal("Data cannot be empty", server.Call<string>(typeof(RegistryRemote), nameof(RegistryRemote.Refused), "UpdateServerData"));

            // Before it is added, the server's update and removal fail; a second add fails too.
            Do(server, nameof(RegistryRemote.Update), "Arena", 9);
            Do(server, nameof(RegistryRemote.Remove));
            Do(server, nameof(RegistryRemote.Add), 7000, "Arena", 8);
            Do(server, nameof(RegistryRemote.Add), 7001, "Duel", 2);
            // Adds 2/1/1, removes 1/0/1 and updates 1/0/1: the first add succeeded, while the
            // second add and the early update and removal were refused.
            PeerContext.RunUntil(() => Stats() == "2/1/1 1/0/1 1/0/1", 5, all);
            RunUntilAllSaw("Added Server 1 127.0.0.1:7000 Arena/8");
            AssertAllList("Server 1 127.0.0.1:7000 Arena/8");

            Do(server, nameof(RegistryRemote.Update), "Arena", 9);
            Do(server, nameof(RegistryRemote.Remove));
            RunUntilAllSaw("Removed Server 1 127.0.0.1:7000 Arena/9");
            // The update and the removal made after the add both succeed.
            Assert.Equal("2/1/1 2/1/1 2/1/1", Stats());
            // The failed second add was never broadcast, so each context saw exactly one Added
            // line.
            Assert.All(all, peer => Assert.Single(peer.Call<string[]>(typeof(Remote), nameof(Remote.Events)), e => e.StartsWith("Added")));
            PeerContext.Quit(all);
        }
    }
}
