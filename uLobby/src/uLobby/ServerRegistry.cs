/*
 * Keeps a list of game servers on the lobby and a mirror of it on connected peers. A server peer's
 * AddServer, RemoveServer or UpdateServerData sends an RPC to the lobby, whose handlers pass the
 * sender to the Master methods; these change the list, send an RPC to the peers from
 * Lobby.GetPeers() and raise the local event. Each peer applies the same change to its copy, and a
 * newly connected peer first receives the whole list. All state is static and is replaced with a
 * fresh instance on Stop.
 */
using System.Collections;
using System.Collections.Generic;
using uLink;

namespace uLobby
{
	public class ServerRegistry : ILifecycle
	{
		public delegate void OnServerAddedHandler(ServerInfo server);
		public delegate void OnServerRemovedHandler(ServerInfo server);
		public delegate void OnServerDataUpdatedHandler(ServerInfo server);

		/// <summary>
		/// Holds the server list and the counters; Stop swaps in a new instance instead of clearing
		/// it, so statistics also restart from zero.
		/// </summary>
		static RegistryState _state;

		static event OnServerAddedHandler _OnServerAdded;
		static event OnServerRemovedHandler _OnServerRemoved;
		static event OnServerDataUpdatedHandler _OnServerDataUpdated;

		internal ServerRegistry()
		{
		}

		static ServerRegistry()
		{
			_state = new RegistryState();
			// Registers ServerInfo serializers with uLink's codec, so single entries and the
			// arrays sent to new peers can travel in RPCs.
			BitStreamCodec.AddAndMakeArray<ServerInfo>(ServerInfo.Deserialize, ServerInfo.Serialize);
		}

		void ILifecycle.Start()
		{
			Log.Debug(LogFlags.ServerRegistry, "Starting server registry");

			Lobby.OnPeerConnected += OnPeerConnected;
			Lobby.OnPeerDisconnected += OnPeerDisconnected;
		}

		void ILifecycle.Stop()
		{
			Log.Debug(LogFlags.ServerRegistry, "Stopping server registry");

			// Reset static state
			_state = new RegistryState();

			Lobby.OnPeerConnected -= OnPeerConnected;
			Lobby.OnPeerDisconnected -= OnPeerDisconnected;
		}

		public static event OnServerAddedHandler OnServerAdded
		{
			add { _OnServerAdded += value; }
			remove { _OnServerAdded -= value; }
		}

		public static event OnServerRemovedHandler OnServerRemoved
		{
			add { _OnServerRemoved += value; }
			remove { _OnServerRemoved -= value; }
		}

		public static event OnServerDataUpdatedHandler OnServerDataUpdated
		{
			add { _OnServerDataUpdated += value; }
			remove { _OnServerDataUpdated -= value; }
		}

		public static Statistics statistics
		{
			get { return ServerRegistry._state.statistics; }
		}

		//
		// Master server methods
		//
		
		public static class Master
		{
			/// <summary>
			/// Reachable only through isAuthoritative, which demands the lobby role; while true,
			/// EnsureAuthoritative rejects every registry request sent by a server.
			/// </summary>
			static bool _isAuthoritative;
			
			public static bool isAuthoritative
			{
				get { EnsureLobby("use this method"); return _isAuthoritative; }
				set { EnsureLobby("use this method"); _isAuthoritative = value; }
			}
			
			/// <summary>
			/// Master methods run only on the lobby and identify an entry by its peer, never by
			/// host or port, so a peer holds at most one entry there.
			/// </summary>
			public static void AddServer(LobbyPeer peer, string host, int port, byte[] data)
			{
				EnsureLobby("use this method");
                Check.Argument(peer, "peer");
                Check.Argument(host, "host");
                Check.Argument(peer.type == LobbyPeerType.Server, "Only server peers can be added to the server registry");
                Check.Argument(Lobby.IsPeerConnected(peer), "Peer must be connected to lobby to add it to the server registry");

                // Counted only after the argument checks pass; every counted attempt then adds one
                // to either successful or failed.
                ServerRegistry._state.statistics.serverAdds.Increment(1);
                
                if (ServerRegistry._state.servers.Exists(s => s.peer == peer))
				{
					Log.Warning(LogFlags.ServerRegistry, "Ignoring request to add server ", peer, " since it is already in the server registry");

                    ServerRegistry._state.statistics.serverAdds.failed.Increment(1);
                    return;
				}

				Log.Debug(LogFlags.ServerRegistry, "Adding server ", peer, " to server registry");

                ServerRegistry._state.statistics.serverAdds.successful.Increment(1);

                ServerInfo server = new ServerInfo(peer, host, port, data);

				// Appending puts the entry at index Count-1, and peers also append in
				// _RPCOnServerAdded, which keeps the indices aligned for data updates.
				ServerRegistry._state.servers.Add(server);

				// The lobby list already holds the entry when peers are told and handlers run, so
				// a handler calling GetServers sees it.
				Lobby.RPC("_RPCOnServerAdded", Lobby.GetPeers(), server);

				if (ServerRegistry._OnServerAdded != null)
					ServerRegistry._OnServerAdded(server);
			}

			public static void RemoveServer(LobbyPeer peer)
			{
				EnsureLobby("use this method");
                Check.Argument(peer, "peer");
                
                ServerRegistry._state.statistics.serverRemoves.Increment(1);

				// An unknown peer is counted as failed and only logged, so a second removal throws
				// nothing.
				ServerInfo server = ServerRegistry._state.servers.Find(s => s.peer == peer);

				if (server == null)
				{
					Log.Warning(LogFlags.ServerRegistry, "Ignoring request to remove server ", peer, " since it is not in the server registry");
					
					ServerRegistry._state.statistics.serverRemoves.failed.Increment(1);
					return;
				}

				Log.Info(LogFlags.ServerRegistry, "Removing server ", server, " from server registry");
				
				ServerRegistry._state.statistics.serverRemoves.successful.Increment(1);

				// Later entries shift down one index, so indices sent by UpdateServerData after
				// this refer to the shortened list.
				ServerRegistry._state.servers.Remove(server);

				Lobby.RPC("_RPCOnServerRemoved", Lobby.GetPeers(), server);

				if (ServerRegistry._OnServerRemoved != null)
					ServerRegistry._OnServerRemoved(server);
			}

			/// <summary>
			/// Replaces the entry's data. Only the list index and the bytes are sent, so every
			/// mirror must hold the list in the same order as the lobby.
			/// </summary>
			public static void UpdateServerData(LobbyPeer peer, byte[] data)
			{
				EnsureLobby("use this method");
                Check.Argument(peer, "peer");
                Check.Argument(data, "data");

                ServerRegistry._state.statistics.serverDataUpdates.Increment(1);

				// Example: with entries [A, B, C], updating C's peer finds index 2, and each peer
				// then overwrites its own entry 2.
				int index = ServerRegistry._state.servers.FindIndex(s => s.peer == peer);
				if (index != -1)
				{
					Log.Debug(LogFlags.ServerRegistry, "Updating data for server ", ServerRegistry._state.servers[index], " in server registry");

					ServerRegistry._state.statistics.serverDataUpdates.successful.Increment(1);

					// The existing ServerInfo is changed in place, so any reference already handed
					// to event handlers sees the new bytes.
					ServerRegistry._state.servers[index].RawData = data;

					Lobby.RPC("_RPCOnServerDataUpdated", Lobby.GetPeers(), index, data);

					if (ServerRegistry._OnServerDataUpdated != null)
						ServerRegistry._OnServerDataUpdated(ServerRegistry._state.servers[index]);
				}
				else
				{
					Log.Warning(LogFlags.ServerRegistry, "Ignoring data update for unregistered server ", peer);

					ServerRegistry._state.statistics.serverDataUpdates.failed.Increment(1);
				}
			}
		}

		//
		// Client methods
		//

		public static void AddServer(string host, int port, params object[] data)
		{
			EnsureServer("add server to the server registry");
            Check.Argument(host, "host");
            
            AddServerInternal(host, port, data);
		}

		/// <summary>
		/// No host is sent; the lobby uses the IP address of this peer's endpoint as the lobby sees
		/// it.
		/// </summary>
		public static void AddServer(int port, params object[] data)
		{
			EnsureServer("add server to the server registry");

			AddServerInternal(null, port, data);
		}

		static void AddServerInternal(string ipAddress, int port, object[] data)
		{
            Check.Argument(data, "data");

			// Example: AddServer(7777) gets an empty params array, so zero bytes are sent, and
			// because ipAddress is null the default-address RPC is chosen.
			byte[] serializedData = (data != null && data.Length > 0) ? Common.SerializeAccountData(data) : new byte[0];

			if (ipAddress != null)
				Lobby.RPC("_RPCServerRegistryAddServer", Lobby.lobby, ipAddress, port, serializedData);
			else
				Lobby.RPC("_RPCServerRegistryAddServerDefaultAddress", Lobby.lobby, port, serializedData);
		}

		public static void RemoveServer()
		{
			EnsureServer("remove server from the server registry");

			Lobby.RPC("_RPCServerRegistryRemoveServer", Lobby.lobby);
		}

		public static void UpdateServerData(params object[] data)
		{
			EnsureServer("update data");
            Check.Argument(data, "data");
			// Unlike AddServer, an empty data list is refused here, so every update carries at
			// least one serialized value.
			Check.Argument(data.Length > 0, "Data cannot be empty");

			Lobby.RPC("_RPCServerRegistryUpdateServerData", Lobby.lobby, Common.SerializeAccountData(data));
		}
		
		public static IEnumerable<ServerInfo> GetServers()
		{
			Check.Argument(Lobby.isConnected, "Must be connected to lobby to get servers");

			// Returns the live list rather than a copy, so it reflects later RPCs and Master
			// calls.
			if (_state.servers == null)
				return new List<ServerInfo>();
			else
				return _state.servers;
		}

		//
		// Remote procedure calls (from lobby)
		//

		[RPC]
		protected static void _RPCOnServerAdded(ServerInfo server)
		{
			Log.Info(LogFlags.ServerRegistry, "Server ", server.peer, " added to server registry");
			
			// Appends exactly as Master.AddServer does, keeping this mirror's indices equal to the
			// lobby's.
			_state.servers.Add(server);
			
			if (_OnServerAdded != null)
				_OnServerAdded(server);
		}
		
		[RPC]
		protected static void _RPCOnServerRemoved(ServerInfo server)
		{
			Log.Info(LogFlags.ServerRegistry, "Server ", server.peer, " removed from server registry");
			
			// List.Remove finds the entry through ServerInfo's default equality and leaves the
			// list unchanged when nothing matches.
			_state.servers.Remove(server);
			
			if (_OnServerRemoved != null)
				_OnServerRemoved(server);
		}

		[RPC]
		protected static void _RPCOnServerDataUpdated(int serverIndex, byte[] data)
		{
			// Indexes straight into the mirror, so it depends on matching order; an index outside
			// the list throws ArgumentOutOfRangeException.
			ServerInfo server = _state.servers[serverIndex];

			Log.Debug(LogFlags.ServerRegistry, "Data for server ", server, " updated");

			server.RawData = data;

			if (_OnServerDataUpdated != null)
				_OnServerDataUpdated(server);
		}

		/// <summary>
		/// Replaces the whole mirror with the lobby's list; the bool argument is not read.
		/// </summary>
		[RPC]
		protected static void _RPCOnServerListUpdated(ServerInfo[] servers, bool dummy)
		{
			Log.Debug(LogFlags.ServerRegistry, "Server list updated with ", servers.Length.FormatUnit("server"));

            // Copied into a List because the mirror must grow and shrink later, which the received
            // array cannot do.
            _state.servers = new List<ServerInfo>(servers);
		}

		//
		// Remote procedure calls (to lobby)
		//

		static void EnsureServer(string message)
		{
			Check.Argument(Lobby.isConnected && Lobby.isServer, "Must be connected as server to " + message);
		}

		[RPC]
		protected static void _RPCServerRegistryAddServer(string ipAddress, int port, byte[] data, LobbyMessageInfo info)
		{
			Log.Debug(LogFlags.ServerRegistry, "Handling request from ", info.sender, " to add server with explicit address ", ipAddress, " and port ", port);

			// When the lobby has marked the registry authoritative, server requests stop here and
			// only lobby code calling Master methods changes the list.
			EnsureAuthoritative();

			Master.AddServer(info.sender, ipAddress, port, data);
		}

		[RPC]
		protected static void _RPCServerRegistryAddServerDefaultAddress(int port, byte[] data, LobbyMessageInfo info)
		{
			Log.Debug(LogFlags.ServerRegistry, "Handling request from ", info.sender, " to add server with default address ", info.sender.endpoint.ipAddress, " and port ", port);

			EnsureAuthoritative();

			Master.AddServer(info.sender, info.sender.endpoint.ipAddress.ToString(), port, data);
		}

		[RPC]
		protected static void _RPCServerRegistryRemoveServer(LobbyMessageInfo messageInfo)
		{
			EnsureAuthoritative();

			// The sender is the key, so a server can remove only its own entry.
			Master.RemoveServer(messageInfo.sender);
		}

		[RPC]
		protected static void _RPCServerRegistryUpdateServerData(byte[] data, LobbyMessageInfo info)
		{
			EnsureAuthoritative();
			
			Master.UpdateServerData(info.sender, data);
		}

		//
		// Event handlers
		//

		static void OnPeerConnected(LobbyPeer peer)
		{
			// Send current server list to new peer
			Lobby.RPC("_RPCOnServerListUpdated", peer, _state.servers.ToArray(), false);
		}

		/// <summary>
		/// Clients and unlisted servers are skipped; a listed server goes through
		/// Master.RemoveServer, so peers are told and the removal is counted like a requested one.
		/// </summary>
		static void OnPeerDisconnected(LobbyPeer peer)
		{
			// If the peer which disconnected was a game server, remove it from the server registry
			ServerInfo server = _state.servers.Find(s => s.peer == peer);
			if (server != null)
			{
				Log.Info(LogFlags.ServerRegistry, "Server ", peer, " disconnected, removing from server registry");
				Master.RemoveServer(peer);
			}
		}

		//
		// Helper methods
		//
		
		static void EnsureAuthoritative()
		{
            Check.Argument(!Master.isAuthoritative, "Ignoring request since server registry is authoritative");
		}

        static void EnsureLobby(string message)
        {
            Check.Argument(Lobby.isConnected && Lobby.isLobby, "Must be connected as lobby to " + message);
        }

		//
		// State
		//

		sealed class RegistryState
		{
			/// <summary>
			/// The master list on the lobby and the mirror on a peer; order matters because data
			/// updates address entries by index.
			/// </summary>
			public List<ServerInfo> servers = new List<ServerInfo>();
			public Statistics statistics = new Statistics();
		}

		//
		// Statistics
		//

		public class Statistics
		{
			public readonly OperationStatistic serverAdds = new OperationStatistic();
			public readonly OperationStatistic serverRemoves = new OperationStatistic();
			public readonly OperationStatistic serverDataUpdates = new OperationStatistic();

			internal Statistics()
			{
			}
		}
	}
}
