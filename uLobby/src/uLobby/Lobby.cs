/*
 * Runs this process either as the lobby host or as a server or client connected to one, through
 * one static facade over a shared LobbyState. The host path is InitializeLobby, which starts a
 * ServerSocket. The peer path is ConnectAsServer or ConnectAsClient, which start a ClientSocket
 * and finish when the lobby answers a ConnectRequest with a ConnectResponse carrying the peer id.
 * UpdateNetwork drains socket events into HandleRead and HandleStatusChanged, which route named
 * RPCs to registered listeners and internal messages to the connect and security handshakes.
 * ResetLobby replaces the state after every disconnect or failed connect but keeps settings,
 * listeners, systems and keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using uGameDB;
using UnityEngine;

namespace uLobby
{
	/// <summary>
	/// Static-only entry point: the private constructor prevents instances, and all session state
	/// lives in the activeLobby LobbyState.
	/// </summary>
	public class Lobby
	{
		private Lobby()
		{
		}

		#region Config

		/// <summary>
		/// Network settings for whichever socket is active. Each setter stores its value and pushes
		/// the whole set through ApplyToNetwork. A change made while connected reaches the live
		/// socket at once. A change made while disconnected takes effect when InitializeLobby or
		/// InternalConnect creates the socket and calls ApplyToNetwork.
		/// </summary>
		public class Config
		{
			/// <summary>
			/// State whose ActiveNetwork receives the settings; ResetLobby repoints it at the
			/// replacement state, so a Config reference held by callers keeps working.
			/// </summary>
			internal LobbyState owner;

			internal Config(LobbyState owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Null or empty means no fixed address; InternalConnect then binds to the any-address
			/// of the endpoint's family for the duration of the connect call.
			/// </summary>
			private string localIP_ = null;

			public string localIP
			{
				get { return localIP_; }
				set
				{
					localIP_ = value;
					ApplyToNetwork();
				}
			}

			/// <summary>
			/// IPv4-only by default; InternalConnect switches it to UDPDual when connecting to an
			/// IPv6 endpoint, and that switch stays in this setting afterwards.
			/// </summary>
			private Type socketType_ = typeof(uLink.NetworkSocket.UDPIPv4Only);

			public Type SocketType
			{
				get { return socketType_; }
				set
				{
					socketType_ = value;
					ApplyToNetwork();
				}
			}

			private int maximumTransmissionUnit_ = 1400;

			public int maximumTransmissionUnit
			{
				get { return maximumTransmissionUnit_; }
				set
				{
					maximumTransmissionUnit_ = value;
					ApplyToNetwork();
				}
			}

			private float timeBetweenPings_ = 10f;

			public float timeBetweenPings
			{
				get { return timeBetweenPings_; }
				set
				{
					timeBetweenPings_ = value;
					ApplyToNetwork();
				}
			}

			private float timeoutDelay_ = 60f;

			public float timeoutDelay
			{
				get { return timeoutDelay_; }
				set
				{
					timeoutDelay_ = value;
					ApplyToNetwork();
				}
			}

			private int handshakeRetriesMaxCount_ = 5;

			public int handshakeRetriesMaxCount
			{
				get { return handshakeRetriesMaxCount_; }
				set
				{
					handshakeRetriesMaxCount_ = value;
					ApplyToNetwork();
				}
			}

			private float handshakeRetryDelay_ = 2.5f;

			public float handshakeRetryDelay
			{
				get { return handshakeRetryDelay_; }
				set
				{
					handshakeRetryDelay_ = value;
					ApplyToNetwork();
				}
			}

			private int receiveBufferSize_ = 131071;

			public int receiveBufferSize
			{
				get { return receiveBufferSize_; }
				set
				{
					receiveBufferSize_ = value;
					ApplyToNetwork();
				}
			}

			private int sendBufferSize_ = 131071;

			public int sendBufferSize
			{
				get { return sendBufferSize_; }
				set
				{
					sendBufferSize_ = value;
					ApplyToNetwork();
				}
			}

			/// <summary>
			/// Copies every setting onto the active network, not only the one that changed. It does
			/// nothing while neither a server nor a client socket exists, as is the case for
			/// setters called before a connect or right after ResetLobby.
			/// </summary>
			internal void ApplyToNetwork()
			{
				if (owner.ActiveNetwork() == null)
				{
					return;
				}
				owner.ActiveNetwork().GetSettings().SetLocalIP(localIP_);
				owner.ActiveNetwork().GetSettings().SetMaximumTransmissionUnit(maximumTransmissionUnit_);
				owner.ActiveNetwork().GetSettings().SetTimeBetweenPings(timeBetweenPings_);
				owner.ActiveNetwork().GetSettings().SetTimeoutDelay(timeoutDelay_);
				owner.ActiveNetwork().GetSettings().SetHandshakeRetriesMaxCount(handshakeRetriesMaxCount_);
				owner.ActiveNetwork().GetSettings().SetHandshakeRetryDelay(handshakeRetryDelay_);
				owner.ActiveNetwork().GetSettings().receiveBufferSize = receiveBufferSize_;
				owner.ActiveNetwork().GetSettings().sendBufferSize = sendBufferSize_;
				owner.ActiveNetwork().GetSettings().socketType = socketType_;
			}
		}

		#endregion

		#region Statistics

		/// <summary>
		/// Counters for the current session; ResetLobby builds a new LobbyState and with it a new
		/// Statistics, so counts start over after each disconnect or failed connect.
		/// </summary>
		public class Statistics
		{
			private LobbyState internalLobby;

			internal Statistics(LobbyState internalLobby)
			{
				this.internalLobby = internalLobby;
			}

			/// <summary>
			/// peers, servers and clients rise in HandlePeerConnected and fall in
			/// HandleConnectionDisconnected, so on the lobby they track remote peers that completed
			/// ConnectRequest; the lobby's own peer is never counted.
			/// </summary>
			public readonly Statistic peers = new Statistic();

			public readonly Statistic servers = new Statistic();

			public readonly Statistic clients = new Statistic();

			public readonly OperationStatistic peerConnects = new OperationStatistic();

			public readonly OperationStatistic peerDisconnects = new OperationStatistic();

			private Statistic bytesSent_ = new Statistic();

			public Statistic bytesSent
			{
				get
				{
					// total is overwritten from the socket on every read and is 0 while not
					// Connected. The same Statistic instance is returned each time, so a held
					// reference only changes when this getter runs again.
					bytesSent_.total = internalLobby.IsConnected() ? internalLobby.ActiveNetwork().GetStatistics().GetBytesSent() : 0L;
					return bytesSent_;
				}
			}

			private Statistic bytesReceived_ = new Statistic();

			public Statistic bytesReceived
			{
				get
				{
					bytesReceived_.total = internalLobby.IsConnected() ? internalLobby.ActiveNetwork().GetStatistics().GetBytesReceived() : 0L;
					return bytesReceived_;
				}
			}

			private Statistic packetsSent_ = new Statistic();

			public Statistic packetsSent
			{
				get
				{
					packetsSent_.total = internalLobby.IsConnected() ? internalLobby.ActiveNetwork().GetStatistics().GetPacketsSent() : 0L;
					return packetsSent_;
				}
			}

			private Statistic packetsReceived_ = new Statistic();

			public Statistic packetsReceived
			{
				get
				{
					packetsReceived_.total = internalLobby.IsConnected() ? internalLobby.ActiveNetwork().GetStatistics().GetPacketsReceived() : 0L;
					return packetsReceived_;
				}
			}

			/// <summary>
			/// Incremented, together with successful, in SendRPC before the message reaches
			/// SendMessage, so a message that SendMessage later drops still counts as sent.
			/// </summary>
			public readonly OperationStatistic rpcsSent = new OperationStatistic();

			/// <summary>
			/// Incremented in HandleMessage for every named RPC with a known sender; failed covers
			/// unnamed RPCs, a false InvokeRpc result and thrown exceptions, successful the rest.
			/// </summary>
			public readonly OperationStatistic rpcsReceived = new OperationStatistic();
		}

		#endregion

		#region Delegates

		public delegate void OnConnectedHandler();

		public delegate void OnDisconnectedHandler();

		/// <summary>
		/// Raised with InvalidPassword when the lobby denies the hail data, RSAPublicKeyMismatch
		/// when the pinned key differs, ConnectionTimeout when the socket disconnects while still
		/// Connecting, and ConnectionFailed for any other rejection.
		/// </summary>
		public delegate void OnFailedToConnectHandler(LobbyConnectionError error);

		public delegate void OnLobbyInitializedHandler();

		public delegate void OnPeerConnectedHandler(LobbyPeer peer);

		public delegate void OnPeerDisconnectedHandler(LobbyPeer peer);

		/// <summary>
		/// On the lobby this carries the remote peer whose connection became encrypted; on a server
		/// or client it carries its own LocalPeer.
		/// </summary>
		public delegate void OnSecurityInitializedHandler(LobbyPeer peer);

		public delegate void OnSecurityUninitializedHandler(LobbyPeer peer);

		#endregion

		#region Static fields and methods

		/// <summary>
		/// Backing delegates for the public events; being static, they are untouched by ResetLobby,
		/// so subscriptions last across sessions.
		/// </summary>
		private static OnLobbyInitializedHandler onLobbyInitialized;

		private static OnPeerConnectedHandler onPeerConnected;

		private static OnPeerDisconnectedHandler onPeerDisconnected;

		/// <summary>
		/// Backends chosen by InitializeLobby, either RiakAccountOperations, RiakFriendOperations
		/// and RiakDatabaseManager or caller-supplied ones; ResetLobby leaves them in place.
		/// </summary>
		internal static IAccountOperations AccountOperations;

		internal static IFriendOperations FriendOperations;

		internal static IStorageManager StorageManager;

		/// <summary>
		/// The only mutable session state; every static member reads through this field, and
		/// ResetLobby swaps in a fresh instance rather than clearing this one.
		/// </summary>
		private static LobbyState activeLobby = new LobbyState();

		private static OnConnectedHandler onConnected;

		private static OnFailedToConnectHandler onFailedToConnect;

		private static OnDisconnectedHandler onDisconnected;

		private static OnSecurityInitializedHandler onSecurityInitialized;

		private static OnSecurityUninitializedHandler onSecurityUninitialized;

		/// <summary>
		/// Runs on first use of Lobby. The three systems are registered before any session exists,
		/// so each lands in both Systems and Listeners; StartSystems starts them later, once a
		/// lobby is initialized or a connect completes.
		/// </summary>
		static Lobby()
		{
			AssemblyInformationalVersionAttribute version =
				(AssemblyInformationalVersionAttribute) Attribute.GetCustomAttribute(typeof(Lobby).Assembly,
					typeof(AssemblyInformationalVersionAttribute));
			Log.Info(LogFlags.All, "Initializing uLobby ", version.InformationalVersion);

			InternalHelper.EnsureInstance();
			RegisterSystem(new ServerRegistry());
			RegisterSystem(new AccountManager());
			RegisterSystem(new FriendManager());
			SaltedPasswordHash.EnsureInitialized();
			ChatManager.Initialize();
		}

		/// <summary>
		/// True once a storage manager exists and reports ready, whatever the backend.
		/// IsDatabaseReady differs: it requires the database to be enabled and asks the uGameDB
		/// Database connection directly.
		/// </summary>
		public static bool isConnectedToDatabase
		{
			get { return StorageManager != null && StorageManager.isReadyToUse; }
		}

		internal static bool IsDatabaseReady()
		{
			return activeLobby.IsDatabaseAvailable();
		}

		#endregion

		#region Lobby server

		/// <summary>
		/// Key for every SecurityController created on the lobby side; ResetLobby carries it over.
		/// </summary>
		public static PrivateKey privateKey
		{
			get { return activeLobby.LobbyPrivateKey; }
			set { activeLobby.LobbyPrivateKey = value; }
		}

		/// <summary>
		/// When true, ApproveLobbyConnection starts the security handshake on each new connection,
		/// and HandleConnectRequest refuses requests from connections without a controller.
		/// </summary>
		public static bool requireSecurityForConnecting
		{
			get { return activeLobby.RequiresSecurity; }
			set { activeLobby.RequiresSecurity = value; }
		}

		/// <summary>
		/// The setter also stores the hash that ApproveConnection compares with the hash of each
		/// connection's hail data; while that hash reports empty, no password check runs.
		/// </summary>
		public static string incomingPassword
		{
			get { return activeLobby.Password; }
			set
			{
				activeLobby.Password = value;
				activeLobby.PasswordHash = new PasswordHash(value);
			}
		}

		public static event OnLobbyInitializedHandler OnLobbyInitialized
		{
			add
			{
				onLobbyInitialized += value;
			}
			remove
			{
				onLobbyInitialized -= value;
			}
		}

		public static event OnPeerConnectedHandler OnPeerConnected
		{
			add
			{
				onPeerConnected += value;
			}
			remove
			{
				onPeerConnected -= value;
			}
		}

		public static event OnPeerDisconnectedHandler OnPeerDisconnected
		{
			add
			{
				onPeerDisconnected += value;
			}
			remove
			{
				onPeerDisconnected -= value;
			}
		}

		/// <summary>
		/// Starts this process as the lobby host. The order matters: backends are chosen, the
		/// socket is built, configured and started, and only then is the state marked Connected and
		/// the local peer created, because LocalEndPoint needs a listening socket. A start failure
		/// resets the state and returns CreateSocketOrThreadFailure instead of throwing.
		/// </summary>
		public static LobbyConnectionError InitializeLobby(int maximumConnections, int listenPort)
		{
			Check.Argument(maximumConnections >= 0, "Maximum number of connections must be a non-negative number");
			Check.Verify(activeLobby.ConnectionStatus == LobbyConnectionStatus.Disconnected, "Must be disconnected when initializing lobby");

			bool isDefaultDatabase = false;
			// The Riak implementations are used when the database is enabled and either no backend
			// was supplied or the current one is already a RiakDatabaseManager. The custom-backend
			// overload sets StorageManager first, so this branch is skipped for it.
			if (activeLobby.IsDatabaseEnabled && (StorageManager == null || StorageManager is RiakDatabaseManager))
			{
				isDefaultDatabase = true;
				FriendOperations = new RiakFriendOperations();
				AccountOperations = new RiakAccountOperations();
				StorageManager = new RiakDatabaseManager();
			}

			Log.Info(LogFlags.Lobby, "Initializing lobby with ", maximumConnections, " maximum connections listening to port ", listenPort);

			NetworkSettings config = new NetworkSettings("uLobby");
			config.SetListenPort(listenPort);
			config.SetPeerListenPort(listenPort);
			config.SetMaximumConnections(maximumConnections);
			// One port serves as both listen port and peer listen port; a maximumConnections of 0
			// passes the check above.
			activeLobby.Server = new ServerSocket(config);
			// ConnectionApproval events are what drive ApproveConnection and its password check
			// from ProcessNetworkEvents.
			activeLobby.Server.RegisterCallback(NetworkEvent.ConnectionApproval, true);

			// Applied before Start so that the socket starts with the Config values.
			activeLobby.Settings.ApplyToNetwork();

			try
			{
				activeLobby.Server.Start();
			}
			catch (Exception e)
			{
				Log.Error(LogFlags.Lobby, "Failed initializing lobby, error: ", e);
				ResetLobby();
				return LobbyConnectionError.CreateSocketOrThreadFailure;
			}

			Log.Info(LogFlags.Lobby, "Lobby initialized on port ", listenPort);

			activeLobby.PeerType = LobbyPeerType.Lobby;
			activeLobby.ConnectionStatus = LobbyConnectionStatus.Connected;
			// The lobby takes an id from PeerIds like any peer and is its own ConnectedLobby, but
			// it is never added to the peer maps, so GetPeers leaves it out.
			activeLobby.LocalPeer = CreatePeer(LobbyPeerType.Lobby, activeLobby.LocalEndPoint());
			activeLobby.ConnectedLobby = activeLobby.LocalPeer;

			if (activeLobby.IsDatabaseEnabled)
			{
				StorageManager.Initialize();
			}

			// With the default database, systems are not started here; OnConnectToDatabaseComplete
			// starts them once Database.Connect succeeds. Custom backends get their systems
			// started right away.
			if (!isDefaultDatabase)
			{
				StartSystems();
			}

			if (onLobbyInitialized != null)
			{
				onLobbyInitialized.Invoke();
			}
			// Listeners hear of initialization both through the event and through Unity
			// SendMessage as uLobby_OnLobbyInitialized.
			SendMessages("OnLobbyInitialized");

			return LobbyConnectionError.NoError;
		}

		/// <summary>
		/// Enables the database and records its address, then runs the main overload, which picks
		/// the Riak implementations unless a non-Riak StorageManager was set earlier.
		/// </summary>
		public static LobbyConnectionError InitializeLobby(int maximumConnections, int listenPort, string databaseURL, int databasePort)
		{
			Check.Argument(databaseURL, "databaseURL");

			activeLobby.IsDatabaseEnabled = true;
			activeLobby.DatabaseUrl = databaseURL;
			activeLobby.DatabasePort = databasePort;

			return InitializeLobby(maximumConnections, listenPort);
		}

		/// <summary>
		/// Installs caller-supplied backends. Since StorageManager is then not a
		/// RiakDatabaseManager, the main overload keeps them and starts systems right after
		/// initializing storage.
		/// </summary>
		public static LobbyConnectionError InitializeLobby(int maximumConnection, int listenPort, IStorageManager storageManager, IAccountOperations accountOperations, IFriendOperations friendOperations)
		{
			Check.Argument(storageManager, "storageManager");
			Check.Argument(accountOperations, "accountOperations");
			Check.Argument(friendOperations, "friendOperations");

			activeLobby.IsDatabaseEnabled = true;
			FriendOperations = friendOperations;
			AccountOperations = accountOperations;
			StorageManager = storageManager;

			return InitializeLobby(maximumConnection, listenPort);
		}

		/// <summary>
		/// Sets RequiresSecurity so future connections get the handshake. With includeCurrentPeers
		/// it also starts the handshake for every peer that completed ConnectRequest and has no
		/// controller yet. Connections still waiting for their ConnectRequest are not in
		/// ConnectionToPeer, so the loop skips them.
		/// </summary>
		public static void InitializeSecurity(bool includeCurrentPeers = true)
		{
			RequireIsLobby("initialize security");

			Log.Info(LogFlags.Security, "Initializing security");

			activeLobby.RequiresSecurity = true;

			if (includeCurrentPeers)
			{
				foreach (NetConnection connection in activeLobby.ConnectionToPeer.Keys)
				{
					if (!activeLobby.SecurityControllers.ContainsKey(connection))
					{
						InitializePeerSecurity(connection);
					}
				}
			}
		}

		/// <summary>
		/// Starts the handshake for one remote peer without changing RequiresSecurity; the lobby's
		/// own peer is rejected, and InitializePeerSecurity fails its check if the peer already has
		/// a controller.
		/// </summary>
		public static void InitializeSecurity(LobbyPeer peer)
		{
			RequireIsLobby("initialize security");
			Check.Argument(peer != activeLobby.ConnectedLobby, "Cannot initialize security for lobby peer");
			Check.Verify(IsPeerConnected(peer), "Peer must be connected to initialize security");

			InitializePeerSecurity(activeLobby.PeerToConnection[peer]);
		}

		/// <summary>
		/// Clears RequiresSecurity and, with includeCurrentPeers, asks every fully Enabled
		/// connection to drop security. Connections still Enabling get only a warning and keep
		/// their layer; any other status is passed over silently.
		/// </summary>
		public static void UninitializeSecurity(bool includeCurrentPeers = true)
		{
			RequireIsLobby("uninitialize security");

			Log.Info(LogFlags.Security, "Uninitializing security");

			activeLobby.RequiresSecurity = false;

			if (includeCurrentPeers)
			{
				foreach (NetConnection connection in activeLobby.SecurityControllers.Keys)
				{
					LobbySecurityStatus status = activeLobby.SecurityControllers[connection].GetStatus();
					if (status == LobbySecurityStatus.Enabled)
					{
						UninitializePeerSecurity(connection);
					}
					else if (status == LobbySecurityStatus.Enabling)
					{
						Log.Warning(LogFlags.Security, "Cannot uninitialize security for connection ", connection,
							" until it has been fully initialized");
					}
				}
			}
		}

		public static void UninitializeSecurity(LobbyPeer peer)
		{
			RequireIsLobby("uninitialize security");
			Check.Argument(peer != activeLobby.ConnectedLobby, "Cannot uninitialize security for lobby peer");
			Check.Verify(IsPeerConnected(peer), "Peer must be connected to uninitialize security");

			UninitializePeerSecurity(activeLobby.PeerToConnection[peer]);
		}

		/// <summary>
		/// Lobby side of the handshake: builds a controller from the private key, stores it under
		/// the connection, and sends the public key in a SecurityRequest. If the controller cannot
		/// be built, the error is logged and nothing is stored. Until the peer's SecurityResponse
		/// enables it, HandleConnectRequest ignores connect requests on this connection.
		/// </summary>
		private static void InitializePeerSecurity(NetConnection connection)
		{
			Check.Verify(!activeLobby.SecurityControllers.ContainsKey(connection), "Cannot initialize security since peer already has security");

			Log.Info(LogFlags.Security, "Initializing security for connection ", connection);

			SecurityController layer = null;
			try
			{
				layer = new SecurityController(activeLobby.LobbyPrivateKey);
			}
			catch (Exception e)
			{
				Log.Error(LogFlags.Security, "Exception throws during make securitylayer for ", connection, " message:", e.Message);
				return;
			}
			activeLobby.SecurityControllers[connection] = layer;

			SendInternalRpc(LobbyMessage.MessageType.SecurityRequest, connection, new object[] { layer.GetPublicKey() });
		}

		/// <summary>
		/// Requires an Enabled controller. The UnsecurityRequest is sent first and the controller
		/// is then marked as disabling; it stays in SecurityControllers until
		/// HandleUnsecurityResponse removes it.
		/// </summary>
		private static void UninitializePeerSecurity(NetConnection connection)
		{
			Check.Verify(activeLobby.SecurityControllers.ContainsKey(connection),
				"Cannot uninitialize security since peer does not have security");
			Check.Verify(activeLobby.SecurityControllers[connection].GetStatus() == LobbySecurityStatus.Enabled,
				"Cannot uninitialize security while it is being initialized or uninitialized");

			Log.Info(LogFlags.Security, "Uninitializing security for connection ", connection);

			SendInternalRpc(LobbyMessage.MessageType.UnsecurityRequest, connection, new object[0]);
			activeLobby.SecurityControllers[connection].BeginDisabling();
		}

		/// <summary>
		/// Does nothing for a connection without a controller; used both when an unsecurity
		/// response arrives and when a connection disconnects.
		/// </summary>
		private static void RemovePeerSecurity(NetConnection connection)
		{
			if (activeLobby.SecurityControllers.ContainsKey(connection))
			{
				Log.Info(LogFlags.Security, "Removing security layer for connection ", connection);
				activeLobby.SecurityControllers.Remove(connection);
			}
		}

		/// <summary>
		/// Second lobby step: the peer's symmetric key enables the controller made by
		/// InitializePeerSecurity, and responses on connections without a controller are dropped.
		/// The security event fires here only if the peer has already connected; otherwise
		/// HandlePeerConnected fires it once a later ConnectRequest is accepted.
		/// </summary>
		internal static void HandleSecurityResponse(SymmetricKey key, LobbyMessage info)
		{
			if (!activeLobby.SecurityControllers.ContainsKey(info.GetConnection()))
			{
				Log.Warning(LogFlags.BadMessage | LogFlags.Security, "Dropping security response from connection ", info.GetConnection(), " since it was not requested");
				return;
			}

			Log.Info(LogFlags.Security, "Enabling security layer for connection ", info.GetConnection());
			activeLobby.SecurityControllers[info.GetConnection()].EnableWithKey(key);

			if (activeLobby.ConnectionToPeer.ContainsKey(info.GetConnection()))
			{
				SendPeerSecurityInitialized(activeLobby.ConnectionToPeer[info.GetConnection()]);
			}
		}

		/// <summary>
		/// Last lobby step of removing security: drops the controller, then notifies listeners if
		/// the connection still belongs to a peer.
		/// </summary>
		internal static void HandleUnsecurityResponse(LobbyMessage info)
		{
			if (!activeLobby.SecurityControllers.ContainsKey(info.GetConnection()))
			{
				Log.Warning(LogFlags.BadMessage | LogFlags.Security, "Dropping security uninitialization response from connection ", info.GetConnection(), " since it was not requested");
				return;
			}

			RemovePeerSecurity(info.GetConnection());
			LobbyPeer peer;
			if (TryGetPeer(info.GetConnection(), out peer))
			{
				SendPeerSecurityUninitialized(peer);
			}
		}

		/// <summary>
		/// Password gate for incoming connections; missing hail data is hashed as an empty byte
		/// array. The denial text "Invalid Password" is matched by HandleRejected on the connecting
		/// side, which reports InvalidPassword.
		/// </summary>
		private static void ApproveConnection(NetConnection connection, uLink.NetworkEndPoint remoteEndPoint, NetworkBuffer buffer)
		{
			if (!activeLobby.PasswordHash.IsEmpty())
			{
				PasswordHash passwordHash = new PasswordHash(connection.GetHailData() ?? new byte[0]);
				if (!activeLobby.PasswordHash.Equals(passwordHash))
				{
					Log.Debug(LogFlags.Lobby, connection, " was disapproved because of invalid password");
					connection.Deny("Invalid Password");
					return;
				}
			}
			connection.Approve();
		}

		/// <summary>
		/// Runs when a lobby-side connection reaches Connected, before the peer has sent its
		/// ConnectRequest.
		/// </summary>
		private static void ApproveLobbyConnection(NetConnection connection)
		{
			// Initialize security if require is true
			if (activeLobby.RequiresSecurity)
			{
				InitializePeerSecurity(connection);
			}
		}

		/// <summary>
		/// Lobby handler for a peer's ConnectRequest. Checks run in order: peer type, an already
		/// connected connection, a handshake still in progress, then security that is required but
		/// absent. Any failed check drops the request without a reply. The peer's type comes from
		/// the request and its end point from the connection.
		/// </summary>
		internal static void HandleConnectRequest(LobbyPeerType type, LobbyMessage info)
		{
			if (type != LobbyPeerType.Server && type != LobbyPeerType.Client)
			{
				Log.Warning(LogFlags.BadMessage | LogFlags.Lobby, "Dropping connect request on connection ", info.GetConnection(), " since peerType is invalid: ", type);
				return;
			}

			Log.Debug(LogFlags.Lobby, type, " requesting to connect");

			if (activeLobby.ConnectionToPeer.ContainsKey(info.GetConnection()))
			{
				Log.Warning(LogFlags.BadMessage | LogFlags.Lobby, "Dropping connect request on connection ", info.GetConnection(),
					" since peer is already connected");
				return;
			}

			SecurityController securityLayer;
			// A controller that exists but is not Enabled means the handshake is mid-way; the
			// peer's HandleSecurityRequest sends another ConnectRequest after its
			// SecurityResponse.
			if (activeLobby.SecurityControllers.TryGetValue(info.GetConnection(), out securityLayer) && securityLayer.GetStatus() != LobbySecurityStatus.Enabled)
			{
				Log.Warning(LogFlags.Security | LogFlags.Lobby, "Ignoring connect request until security has been initialized");
				return;
			}

			if (activeLobby.RequiresSecurity && securityLayer == null)
			{
				Log.Warning(LogFlags.Security | LogFlags.Lobby,
					"Ignoring connect request because security is required but has not been initialized");
				return;
			}

			// The id comes from the lobby's PeerIds pool and goes back to it in RemovePeer.
			LobbyPeer peer = CreatePeer(type, info.GetConnection().GetRemoteEndPoint());
			AddPeer(peer, info.GetConnection());

			// We send the peer ID to the peer so the peer can identify itself when new peers connect.
			SendInternalRpc(LobbyMessage.MessageType.ConnectResponse, info.GetConnection(), new object[] { peer.GetId() });

			// Runs after the peer is in both maps, so event handlers can already send RPCs to it.
			HandlePeerConnected(peer, info.GetConnection());
		}

		/// <summary>
		/// Updates connect metrics, counts the peer as a server or otherwise as a client, and
		/// notifies listeners. If the connection has a controller, the security event is raised
		/// too; HandleConnectRequest only accepts a peer whose controller is Enabled.
		/// </summary>
		private static void HandlePeerConnected(LobbyPeer peer, NetConnection connection)
		{
			Log.Info(LogFlags.Lobby, "Peer ", peer, " connected");
			activeLobby.Metrics.peerConnects.Increment(1);
			activeLobby.Metrics.peerConnects.successful.Increment(1);
			activeLobby.Metrics.peers.Increment(1);
			if (peer.type == LobbyPeerType.Server)
			{
				activeLobby.Metrics.servers.Increment(1);
			}
			else
			{
				activeLobby.Metrics.clients.Increment(1);
			}

			if (onPeerConnected != null)
			{
				onPeerConnected.Invoke(peer);
			}
			SendMessages("OnPeerConnected", peer);

			if (activeLobby.SecurityControllers.ContainsKey(connection))
			{
				SendPeerSecurityInitialized(peer);
			}
		}

		/// <summary>
		/// Lobby handler for a connection entering Disconnecting. Any connection loses its
		/// controller, but metrics, map removal and events apply only if it had completed
		/// ConnectRequest. The peer id is released before the event fires, so handlers see a peer
		/// that is no longer in GetPeers.
		/// </summary>
		private static void HandleConnectionDisconnected(NetConnection connection)
		{
			RemovePeerSecurity(connection);

			if (activeLobby.ConnectionToPeer.ContainsKey(connection))
			{
				LobbyPeer peer = activeLobby.ConnectionToPeer[connection];

				activeLobby.Metrics.peerDisconnects.Increment(1);
				activeLobby.Metrics.peerDisconnects.successful.Increment(1);
				activeLobby.Metrics.peers.Decrement(1);
				if (peer.type == LobbyPeerType.Server)
				{
					activeLobby.Metrics.servers.Decrement(1);
				}
				else
				{
					activeLobby.Metrics.clients.Decrement(1);
				}

				RemovePeer(peer);

				if (onPeerDisconnected != null)
				{
					onPeerDisconnected.Invoke(peer);
				}
				SendMessages("OnPeerDisconnected", peer);
			}
		}

		/// <summary>
		/// Returns a copy, so callers may change it or disconnect peers while iterating; the
		/// lobby's own peer is not included.
		/// </summary>
		public static List<LobbyPeer> GetPeers()
		{
			RequireIsLobby("get peers");
			return new List<LobbyPeer>(activeLobby.ConnectionToPeer.Values);
		}

		public static List<LobbyPeer> GetServers()
		{
			RequireIsLobby("get servers");
			return GetPeers().FindAll(candidate => candidate.type == LobbyPeerType.Server);
		}

		public static List<LobbyPeer> GetClients()
		{
			RequireIsLobby("get clients");
			return GetPeers().FindAll(candidate => candidate.type == LobbyPeerType.Client);
		}

		/// <summary>
		/// ConnectedLobby is checked separately because the lobby peer is never in the peer maps.
		/// </summary>
		public static bool IsPeerConnected(LobbyPeer peer)
		{
			RequireIsLobby("check if peer is connected");
			return peer == activeLobby.ConnectedLobby || GetPeers().Contains(peer);
		}

		/// <summary>
		/// Used on the lobby for its own peer and for remote peers; servers and clients build their
		/// peers directly in HandleConnectResponse.
		/// </summary>
		private static LobbyPeer CreatePeer(LobbyPeerType type, uLink.NetworkEndPoint endPoint)
		{
			uint peerId = activeLobby.PeerIds.Acquire();
			LobbyPeer peer = new LobbyPeer(type, peerId, endPoint);
			return peer;
		}

		/// <summary>
		/// The peer must be in PeerToConnection, since the indexer throws otherwise. Both maps and
		/// the id pool are updated, so the id can go to a later peer.
		/// </summary>
		private static void RemovePeer(LobbyPeer peer)
		{
			activeLobby.ConnectionToPeer.Remove(activeLobby.PeerToConnection[peer]);
			activeLobby.PeerToConnection.Remove(peer);
			activeLobby.PeerIds.Release(peer.GetId());
		}

		#endregion

		#region Storage responsibility

		/// <summary>
		/// The node is added only once per process because ResetLobby carries IsDatabaseNodeAdded
		/// over; later calls only reconnect. Success starts the systems, while failure is only
		/// logged and leaves them stopped.
		/// </summary>
		internal static void ConnectToDatabase()
		{
			Log.Info(LogFlags.Lobby, "Connecting to database on URL ", activeLobby.DatabaseUrl, " and port ", activeLobby.DatabasePort);

			if (!activeLobby.IsDatabaseNodeAdded)
			{
				Database.AddNode("uLobbyNode", activeLobby.DatabaseUrl, activeLobby.DatabasePort);
				activeLobby.IsDatabaseNodeAdded = true;
			}

			Database.Connect(new OnConnectCallback(OnConnectToDatabaseComplete), new OnConnectFailureCallback(OnConnectToDatabaseFail));
		}

		private static void OnConnectToDatabaseComplete()
		{
			Log.Info(LogFlags.Lobby, "Connected to database");
			StartSystems();
		}

		private static void OnConnectToDatabaseFail(string error)
		{
			Log.Error(LogFlags.Lobby, "Failed to connect to database, error: ", error);
		}

		/// <summary>
		/// Throws through Check.Verify unless the status is Connected and this process is the lobby
		/// host.
		/// </summary>
		private static void RequireIsLobby(string action)
		{
			Check.Verify(isConnected && isLobby, "Must be connected as lobby to " + action);
		}

		#endregion

		#region Obsolete methods

		/// <summary>
		/// Both obsolete overloads fix the connection limit at 1024.
		/// </summary>
		[Obsolete("Use InitializeLobby(int, int) instead")]
		public static LobbyConnectionError InitializeLobby(int listenPort)
		{
			return InitializeLobby(1024, listenPort);
		}

		[Obsolete("Use InitializeLobby(int, int, string, int) instead")]
		public static LobbyConnectionError InitializeLobby(int listenPort, string databaseURL, int databasePort)
		{
			return InitializeLobby(1024, listenPort, databaseURL, databasePort);
		}

		/// <summary>
		/// Records database settings without starting anything, so the next InitializeLobby(int,
		/// int) uses the Riak implementations. ResetLobby clears IsDatabaseEnabled and the address,
		/// so this must be called again after a disconnect.
		/// </summary>
		internal static void SetDatabase(string URL, int port)
		{
			Check.Argument(URL, "databaseURL");
			activeLobby.IsDatabaseEnabled = true;
			activeLobby.DatabaseUrl = URL;
			activeLobby.DatabasePort = port;
		}

		#endregion

		#region Client interface

		/// <summary>
		/// On a server or client this is set when ConnectResponse arrives; on the lobby it is the
		/// lobby's own peer. It is null after ResetLobby until the next session sets it.
		/// </summary>
		public static LobbyPeer peer
		{
			get { return activeLobby.LocalPeer; }
		}

		/// <summary>
		/// On a server or client this is a peer with id 0 built from the server connection; on the
		/// lobby it is the same object as peer.
		/// </summary>
		public static LobbyPeer lobby
		{
			get { return activeLobby.ConnectedLobby; }
		}

		public static LobbyPeerType peerType
		{
			get { return activeLobby.PeerType; }
		}

		public static LobbyConnectionStatus connectionStatus
		{
			get { return activeLobby.ConnectionStatus; }
		}

		public static bool isConnected
		{
			get { return activeLobby.IsConnected(); }
		}

		public static bool isLobby
		{
			get { return activeLobby.IsLobbyPeer(); }
		}

		public static bool isServer
		{
			get { return activeLobby.IsServerPeer(); }
		}

		public static bool isClient
		{
			get { return activeLobby.IsClientPeer(); }
		}

		/// <summary>
		/// Pinned lobby key for servers and clients. When set, HandleSecurityRequest fails the
		/// connect with RSAPublicKeyMismatch if the lobby offers a different key; when null, any
		/// key is accepted.
		/// </summary>
		public static PublicKey publicKey
		{
			get { return activeLobby.LobbyPublicKey; }
			set { activeLobby.LobbyPublicKey = value; }
		}

		/// <summary>
		/// Size in bits of the symmetric key generated in HandleSecurityRequest; 128 by default,
		/// and carried over by ResetLobby.
		/// </summary>
		public static int symmetricKeySize
		{
			get { return activeLobby.SymmetricKeySize; }
			set
			{
				Check.Argument(KeySizes.IsValidSymmetricKeySize(value), "Invalid symmetric key size specified");
				activeLobby.SymmetricKeySize = value;
			}
		}

		public static event OnConnectedHandler OnConnected
		{
			add
			{
				onConnected += value;
			}
			remove
			{
				onConnected -= value;
			}
		}

		public static event OnFailedToConnectHandler OnFailedToConnect
		{
			add
			{
				onFailedToConnect += value;
			}
			remove
			{
				onFailedToConnect -= value;
			}
		}

		public static event OnDisconnectedHandler OnDisconnected
		{
			add
			{
				onDisconnected += value;
			}
			remove
			{
				onDisconnected -= value;
			}
		}

		public static event OnSecurityInitializedHandler OnSecurityInitialized
		{
			add
			{
				onSecurityInitialized += value;
			}
			remove
			{
				onSecurityInitialized -= value;
			}
		}

		public static event OnSecurityUninitializedHandler OnSecurityUninitialized
		{
			add
			{
				onSecurityUninitialized += value;
			}
			remove
			{
				onSecurityUninitialized -= value;
			}
		}

		/// <summary>
		/// ResetLobby carries this Config instance over, so a reference stays valid across
		/// sessions.
		/// </summary>
		public static Config config
		{
			get { return activeLobby.Settings; }
		}

		/// <summary>
		/// A new Statistics object comes with every ResetLobby, so a reference held from before a
		/// disconnect no longer reflects the current session.
		/// </summary>
		public static Statistics statistics
		{
			get { return activeLobby.Metrics; }
		}

		/// <summary>
		/// Shared body of the ConnectAs methods. NoError only means the socket started connecting;
		/// the outcome arrives later as OnConnected or OnFailedToConnect. peerType must be Server
		/// or Client, and the state must be fully Disconnected, not merely Disconnecting.
		/// </summary>
		private static LobbyConnectionError InternalConnect(uLink.NetworkEndPoint endPoint, string password, LobbyPeerType peerType)
		{
			// Make sure we're disconnected
			Check.Verify(activeLobby.ConnectionStatus == LobbyConnectionStatus.Disconnected, "Must be disconnected when attempting to connect");
			Check.Argument(peerType == LobbyPeerType.Server || peerType == LobbyPeerType.Client, "");

			// Report to logger whether we're connecting as server or client
			if (peerType == LobbyPeerType.Server)
			{
				Log.Info(LogFlags.Server, "Connecting as server to lobby on ", endPoint);
			}
			else
			{
				Log.Info(LogFlags.Client, "Connecting as client to lobby on ", endPoint);
			}

			// IPv6 lobbies need a dual-stack socket; the switch goes through the setter and is not
			// reverted afterwards.
			if (config.SocketType == typeof(uLink.NetworkSocket.UDPIPv4Only) && endPoint.addressFamily == AddressFamily.InterNetworkV6)
			{
				config.SocketType = typeof(uLink.NetworkSocket.UDPDual);
			}

			// localIP is overridden only for this connect: with localIP null and an IPv6 endpoint,
			// the socket binds to IPv6Any, then localIP returns to null. No socket exists yet, so
			// these setter calls reach no network; the ApplyToNetwork call after the client is
			// created applies them.
			string oldLocalIP = config.localIP;
			if (string.IsNullOrEmpty(config.localIP) && endPoint.addressFamily == AddressFamily.InterNetworkV6)
			{
				config.localIP = IPAddress.IPv6Any.ToString();
			}
			else if (string.IsNullOrEmpty(config.localIP) && endPoint.addressFamily == AddressFamily.InterNetwork)
			{
				config.localIP = IPAddress.Any.ToString();
			}

			// Create client
			activeLobby.Client = new ClientSocket(new NetworkSettings("uLobby"));
			// Applies the Config, including any temporary localIP, to the new client before
			// Connect.
			config.ApplyToNetwork();

			// Connect
			try
			{
				// The password travels as its hash in the hail data, which ApproveConnection on
				// the lobby compares with its own hash.
				activeLobby.Client.Connect(endPoint, new PasswordHash(password).bytes);
			}
			catch (Exception)
			{
				// The old localIP is restored before ResetLobby, whose new state keeps this same
				// Config.
				config.localIP = oldLocalIP;
				ResetLobby();
				return LobbyConnectionError.CreateSocketOrThreadFailure;
			}

			// Restore old value
			config.localIP = oldLocalIP;

			// Get notified when the lobby rejects the connection
			activeLobby.Client.RegisterCallback(NetworkEvent.ConnectionRejected, true);

			// HandleConnectResponse later moves the status to Connected; a Disconnected status
			// change while still Connecting is reported as ConnectionTimeout.
			activeLobby.PeerType = peerType;
			activeLobby.ConnectionStatus = LobbyConnectionStatus.Connecting;
			return LobbyConnectionError.NoError;
		}

		/// <summary>Connects to a lobby server as a server.</summary>
		/// <param name="lobby">End point of the lobby server to connect to.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsServer(uLink.NetworkEndPoint lobby)
		{
			return ConnectAsServer(lobby, string.Empty);
		}

		/// <summary>
		/// Resolves host through uLink, then connects as a server with an empty password.
		/// </summary>
		public static LobbyConnectionError ConnectAsServer(string host, int remotePort)
		{
			return ConnectAsServer(host, remotePort, string.Empty);
		}

		/// <summary>Connects to a lobby server as a server using a password.</summary>
		/// <param name="lobby">End point of the lobby server to connect to.</param>
		/// <param name="password">Password to use when connecting to the lobby server.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsServer(uLink.NetworkEndPoint lobby, string password)
		{
			return InternalConnect(lobby, password, LobbyPeerType.Server);
		}

		/// <summary>Connects to a lobby server as a server using a password.</summary>
		/// <param name="host">The host of the lobby server to connect to.</param>
		/// <param name="remotePort">The port of the lobby server to connect to.</param>
		/// <param name="password">Password to use when connecting to the lobby server.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsServer(string host, int remotePort, string password)
		{
			return InternalConnect(new uLink.NetworkEndPoint(uLink.NetworkUtility.ResolveAddress(host), remotePort), password, LobbyPeerType.Server);
		}

		/// <summary>Connects to a lobby server as a client.</summary>
		/// <param name="lobby">End point of the lobby server to connect to.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsClient(uLink.NetworkEndPoint lobby)
		{
			return ConnectAsClient(lobby, string.Empty);
		}

		/// <summary>Connects to a lobby server as a client.</summary>
		/// <param name="host">The host of the lobby server to connect to.</param>
		/// <param name="remotePort">The port of the lobby server to connect to.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsClient(string host, int remotePort)
		{
			return ConnectAsClient(host, remotePort, string.Empty);
		}

		/// <summary>Connects to a lobby server as a client using a password.</summary>
		/// <param name="lobby">End point of the lobby server to connect to.</param>
		/// <param name="password">Password to use when connecting to the lobby server.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsClient(uLink.NetworkEndPoint lobby, string password)
		{
			return InternalConnect(lobby, password, LobbyPeerType.Client);
		}

		/// <summary>Connects to a lobby server as a client using a password.</summary>
		/// <param name="host">The host of the lobby server to connect to.</param>
		/// <param name="remotePort">The port of the lobby server to connect to.</param>
		/// <param name="password">Password to use when connecting to the lobby server.</param>
		/// <returns>The error code.</returns>
		public static LobbyConnectionError ConnectAsClient(string host, int remotePort, string password)
		{
			return InternalConnect(new uLink.NetworkEndPoint(uLink.NetworkUtility.ResolveAddress(host), remotePort), password, LobbyPeerType.Client);
		}

		/// <summary>
		/// Graceful disconnect: closes connections with a notification and moves to Disconnecting.
		/// Final teardown happens when UpdateNetwork calls DisconnectImmediate after
		/// DisconnectDeadline, unless a client-side Disconnected status change resets the state
		/// first. A second call while Disconnecting neither closes more connections nor moves the
		/// deadline.
		/// </summary>
		public static void Disconnect(int timeout = 200)
		{
			if (activeLobby.ConnectionStatus == LobbyConnectionStatus.Disconnecting || activeLobby.ConnectionStatus == LobbyConnectionStatus.Disconnected)
			{
				return;
			}

			if (activeLobby.IsLobbyPeer())
			{
				Log.Info(LogFlags.Lobby, "Disconnecting all connected peers with a timeout of ", timeout, " milliseconds");
				foreach (NetConnection connection in activeLobby.Server.GetConnections())
				{
					CloseConnection(connection, true, timeout);
				}
			}
			else if (activeLobby.IsServerPeer() || activeLobby.IsClientPeer())
			{
				Log.Info(activeLobby.CurrentLogFlags(),
				   "Disconnecting from lobby with a timeout of ", timeout, " milliseconds");
				if (activeLobby.Client.GetServerConnection() != null)
				{
					CloseConnection(activeLobby.Client.GetServerConnection(), true, timeout);
				}
			}
			activeLobby.ConnectionStatus = LobbyConnectionStatus.Disconnecting;
			// The deadline is now plus timeout as a TimeStamp; UpdateNetwork compares the current
			// time against it on every call.
			activeLobby.DisconnectDeadline = TimeStamp.Now() + new TimeStamp((ulong)timeout);
		}

		/// <summary>
		/// Disposes the active socket at once, marks the state Disconnected and runs
		/// HandleDisconnected, which resets the state and raises OnDisconnected. It works from
		/// Connecting and Disconnecting as well; only an already Disconnected state returns early.
		/// </summary>
		public static void DisconnectImmediate()
		{
			if (activeLobby.ConnectionStatus == LobbyConnectionStatus.Disconnected)
			{
				return;
			}

			if (activeLobby.IsLobbyPeer())
			{
				Log.Info(LogFlags.Lobby, "Lobby disconnecting immediately");
			}
			else
			{
				Log.Info(activeLobby.CurrentLogFlags(),
				   "Disconnecting immediately from lobby");
			}
			activeLobby.ActiveNetwork().Dispose();
			activeLobby.ConnectionStatus = LobbyConnectionStatus.Disconnected;
			// IsLobbyPeer is read before HandleDisconnected resets the state, so it still reflects
			// this session; both strings are ones HandleDisconnected logs specially.
			HandleDisconnected(activeLobby.IsLobbyPeer() ? "Net server disconnect" : "Net client disconnect");
		}

		/// <summary>
		/// On the lobby this closes that peer's connection and ignores an unknown peer. On a server
		/// or client the only allowed target is the lobby, and closing it means leaving: gracefully
		/// with a notification, immediately without.
		/// </summary>
		public static void CloseConnection(LobbyPeer peer, bool sendDisconnectionNotification, int timeout = 200)
		{
			Check.Argument(peer, "peer");
			Check.Verify(activeLobby.ConnectionStatus != LobbyConnectionStatus.Disconnected, "Cannot close connection when disconnected");
			Check.Verify(activeLobby.IsLobbyPeer() || peer == activeLobby.ConnectedLobby, "Servers and clients can only close the connection to the lobby");
			Check.Verify(peer != activeLobby.LocalPeer, "Peer cannot close connection to itself");

			if (activeLobby.IsLobbyPeer())
			{
				if (activeLobby.PeerToConnection.ContainsKey(peer))
				{
					CloseConnection(activeLobby.PeerToConnection[peer], sendDisconnectionNotification, timeout);
				}
			}
			else
			{
				if (sendDisconnectionNotification)
				{
					Disconnect(timeout);
				}
				else
				{
					DisconnectImmediate();
				}
			}
		}

		/// <summary>
		/// A connection already Disconnecting is skipped. timeout is in milliseconds and is
		/// converted to seconds for Close, so 200 becomes 0.2.
		/// </summary>
		private static void CloseConnection(NetConnection connection, bool sendDisconnectionNotification, int timeout)
		{
			if (connection.GetState() == ConnectionState.Disconnecting)
			{
				return;
			}

			Log.Debug(LogFlags.Lobby, "Closing connection " + connection + " with a timeout of ", timeout,
				" milliseconds" + (sendDisconnectionNotification ? ", sending a disconnection notification" : ""));
			connection.Close("Net server disconnect", timeout / 1000f, sendDisconnectionNotification, true);
		}

		#endregion

		#region Messaging

		/// <summary>
		/// Listeners serve two roles: HandleMessage hands them to RpcReceiver for named RPCs, and
		/// the GameObjects of MonoBehaviour listeners receive the uLobby_ SendMessage callbacks.
		/// The list survives ResetLobby and holds each component at most once.
		/// </summary>
		public static void AddListener(MonoBehaviour component)
		{
			if (!activeLobby.Listeners.Contains(component))
			{
				activeLobby.Listeners.Add(component);
			}
		}

		/// <summary>
		/// Returns false if the component was not registered.
		/// </summary>
		public static bool RemoveListener(MonoBehaviour component)
		{
			return activeLobby.Listeners.Remove(component);
		}

		/// <summary>Calls rpcName on targets.</summary>
		/// <param name="rpcName">The name of the method call locally and on remote peers.</param>
		/// <param name="targets">The peers targeted for the rpc.</param>
		/// <param name="args">The arguments to send and pass to the RPC.</param>
		public static void RPC(LobbyMessageFlags flags, string rpcName, IEnumerable<LobbyPeer> targets, params object[] args)
		{
			SendRPC(flags, rpcName, targets, args);
		}

		/// <summary>Calls rpcName on target.</summary>
		/// <param name="rpcName">The name of the method call locally and on a remote peer.</param>
		/// <param name="target">The peer targeted for the rpc.</param>
		/// <param name="args">The arguments to send and pass to the RPC.</param>
		public static void RPC(LobbyMessageFlags flags, string rpcName, LobbyPeer target, params object[] args)
		{
			// The single target is wrapped in an array so it goes through the same empty,
			// connected and duplicate checks as a target list.
			RPC(flags, rpcName, (IEnumerable<LobbyPeer>) new[] { target }, args);
		}

		/// <summary>Calls rpcName on targets.</summary>
		/// <param name="rpcName">The name of the method call locally and on remote peers.</param>
		/// <param name="targets">The peers targeted for the rpc.</param>
		/// <param name="args">The arguments to send and pass to the RPC.</param>
		public static void RPC(string rpcName, IEnumerable<LobbyPeer> targets, params object[] args)
		{
			RPC(LobbyMessageFlags.Normal, rpcName, targets, args);
		}

		/// <summary>Calls rpcName on target.</summary>
		/// <param name="rpcName">The name of the method call locally and on a remote peer.</param>
		/// <param name="target">The peer targeted for the rpc.</param>
		/// <param name="args">The arguments to send and pass to the RPC.</param>
		public static void RPC(string rpcName, LobbyPeer target, params object[] args)
		{
			RPC(LobbyMessageFlags.Normal, rpcName, (IEnumerable<LobbyPeer>) new[] { target }, args);
		}

		/// <summary>
		/// Internal messages carry an empty RPC name and a MessageType, with args serialized in the
		/// order the matching case in HandleInternalRPC reads them. They go straight to a
		/// connection and bypass the target and Connected-status checks of SendRPC.
		/// </summary>
		internal static void SendInternalRpc(LobbyMessage.MessageType type, NetConnection connection, object[] args)
		{
			LobbyMessage message = LobbyMessage.Create(LobbyMessageFlags.Normal, string.Empty, type);
			Serializer.WriteArguments(message.GetStream(), args);
			SendMessage(message, connection);
		}

		/// <summary>
		/// Nothing is sent when there are no targets or the state is not Connected, so RPCs during
		/// Connecting or Disconnecting are dropped with a debug log. Distinct removes repeated
		/// targets, so a peer listed twice gets one copy.
		/// </summary>
		private static void SendRPC(LobbyMessageFlags options, string rpcName, IEnumerable<LobbyPeer> targets, object[] args)
		{
			if (!targets.Any())
			{
				Log.Debug(LogFlags.RPC, "Ignoring sending RPC ", PrintRPC(rpcName), " since no targets were specified");
				return;
			}
			if (!activeLobby.IsConnected())
			{
				Log.Debug(LogFlags.RPC, "Ignoring sending RPC ", PrintRPC(rpcName), " since connection status is not Connected but ", activeLobby.ConnectionStatus);
				return;
			}

			foreach (LobbyPeer target in targets.Distinct())
			{
				SendRPC(options, rpcName, target, args);
			}
		}

		/// <summary>
		/// Servers and clients may target only the lobby, and violating that throws; a target that
		/// has since disconnected is skipped with a warning. Each target gets its own serialized
		/// message.
		/// </summary>
		private static void SendRPC(LobbyMessageFlags options, string rpcName, LobbyPeer target, object[] args)
		{
			Check.Argument(activeLobby.IsLobbyPeer() || target == activeLobby.ConnectedLobby, "Invalid RPC target: " + target + ", servers and clients can only send RPCs to the lobby");
			if (target != activeLobby.LocalPeer && !activeLobby.PeerToConnection.ContainsKey(target))
			{
				Log.Warning(LogFlags.RPC, "Ignoring sending RPC ", PrintRPC(rpcName), " since peer ", target, " is no longer connected");
				return;
			}

			activeLobby.Metrics.rpcsSent.Increment(1);
			activeLobby.Metrics.rpcsSent.successful.Increment(1);

			LobbyMessage message = LobbyMessage.Create(options, rpcName, LobbyMessage.MessageType.None);
			Serializer.WriteArguments(message.GetStream(), args);
			SendMessage(message, target);
		}

		/// <summary>
		/// A message to the local peer never touches the network: its bytes go straight back
		/// through HandleRead with isLocal set, without the encryption step of the connection path,
		/// and HandleMessage then uses LocalPeer as the sender.
		/// </summary>
		private static void SendMessage(LobbyMessage message, LobbyPeer target)
		{
			if (target == activeLobby.LocalPeer)
			{
				HandleRead(NetworkBuffer.FromBytes(message.GetStream().data), null, activeLobby.LocalEndPoint(), message.GetChannel(), true);
			}
			else
			{
				SendMessage(message, activeLobby.PeerToConnection[target]);
			}
		}

		/// <summary>
		/// Encryption applies only to messages flagged as encrypted on connections that have a
		/// controller; everything else is sent as is. The lobby uses TryEncryptIfEnabled and peers
		/// use TryEncryptPacket, and a failed encryption drops the message. The connection state is
		/// checked after encryption, so a message to a closing connection is dropped either way.
		/// </summary>
		private static void SendMessage(LobbyMessage message, NetConnection connection)
		{
			NetworkBuffer buffer = BufferUtility.FromBitStream(message.GetStream());

			// Try to encrypt outgoing messages if security has been initialized
			if (message.IsEncrypted() && activeLobby.SecurityControllers.ContainsKey(connection))
			{
				SecurityController securityLayer = activeLobby.SecurityControllers[connection];
				if ((activeLobby.IsLobbyPeer() && !securityLayer.TryEncryptIfEnabled(ref buffer)) ||
					(!activeLobby.IsLobbyPeer() && !securityLayer.TryEncryptPacket(ref buffer)))
				{
					Log.Error(LogFlags.BadMessage | LogFlags.Security, "Dropping outgoing message on connection ", connection, " since encryption failed");
					return;
				}
			}
			if (connection.GetState() != ConnectionState.Connected)
			{
				Log.Debug(LogFlags.RPC, "Ignoring sending ", message.IsInternal() ? "internal RPC " : "RPC ", PrintRPC(message.GetRpcName()), " since connection ", connection, " is not connected");
				return;
			}
			Log.Info(LogFlags.RPC, "Sending ", message.IsInternal() ? "internal RPC " : "RPC ", PrintRPC(message), " on connection ", connection);
			connection.Send(buffer, message.GetChannel());
		}

		/// <summary>
		/// Systems are also added as listeners, so HandleMessage includes them when dispatching
		/// named RPCs; a system registered twice is ignored.
		/// </summary>
		internal static void RegisterSystem(ILifecycle system)
		{
			if (!activeLobby.Systems.Contains(system))
			{
				activeLobby.Systems.Add(system);
				activeLobby.Listeners.Add(system);
			}
		}

		/// <summary>
		/// Stops the system as it is removed; unknown systems are ignored.
		/// </summary>
		internal static void UnregisterSystem(ILifecycle system)
		{
			if (activeLobby.Systems.Contains(system))
			{
				activeLobby.Systems.Remove(system);
				activeLobby.Listeners.Remove(system);
				system.Stop();
			}
		}

		/// <summary>
		/// Iterates over a copy so a system may register or unregister systems from Start. It runs
		/// again for each new session, after a lobby starts or a connect completes.
		/// </summary>
		internal static void StartSystems()
		{
			Log.Debug(LogFlags.Lobby, "Starting ", activeLobby.Systems.Count.FormatUnit("system"));
			foreach (ILifecycle system in new List<ILifecycle>(activeLobby.Systems))
			{
				system.Start();
			}
		}

		/// <summary>
		/// Called by ResetLobby on every reset, including failed connects where StartSystems never
		/// ran.
		/// </summary>
		internal static void StopSystems()
		{
			foreach (ILifecycle system in new List<ILifecycle>(activeLobby.Systems))
			{
				system.Stop();
			}
		}

		#endregion

		#region Processing incoming messages

		/// <summary>
		/// Each call first enforces a pending disconnect deadline, then tears down a socket that
		/// NetworkChecker reports as dead, and otherwise drains queued network events. After a
		/// deadline teardown the status is Disconnected, so the rest is skipped.
		/// </summary>
		internal static void UpdateNetwork()
		{
			if (activeLobby.DisconnectDeadline != TimeStamp.Zero && TimeStamp.Now() > activeLobby.DisconnectDeadline)
			{
				DisconnectImmediate();
			}

			if (activeLobby.ConnectionStatus != LobbyConnectionStatus.Disconnected)
			{
				if (!NetworkChecker.IsAlive(activeLobby.ActiveNetwork()))
				{
					DisconnectImmediate();
					return;
				}
				ProcessNetworkEvents();
			}
		}

		/// <summary>
		/// Reads events until the socket reports none left. One read buffer is reused for all
		/// events, and each handler consumes its event's payload from it. The loop stops once a
		/// handler leaves the state Disconnected, since the socket has then been disposed.
		/// </summary>
		private static void ProcessNetworkEvents()
		{
			NetworkBuffer buffer = activeLobby.ActiveNetwork().GetReadBuffer();
			NetworkEvent networkEvent;
			uLink.NetworkEndPoint endPoint;
			NetConnection connection;
			DeliveryMode channel;

			while (ReadNetworkEvent(buffer, out networkEvent, out connection, out endPoint, out channel))
			{
				switch (networkEvent)
				{
					case NetworkEvent.Data:
						HandleRead(buffer, connection, endPoint, channel, false);
						break;
					case NetworkEvent.StatusChanged:
						// The StatusChanged payload is the reason string followed by the state
						// byte, so these reads must stay in this order.
						string reason = buffer.ReadString();
						ConnectionState state = (ConnectionState) buffer.ReadByte();
						HandleStatusChanged(connection, endPoint, state, reason);
						break;
					case NetworkEvent.ConnectionApproval:
						ApproveConnection(connection, endPoint, buffer);
						break;
					case NetworkEvent.ConnectionRejected:
						HandleRejected(connection, endPoint, buffer.ReadString());
						break;
					case NetworkEvent.DebugMessage:
					case NetworkEvent.VerboseDebugMessage:
						Log.Debug(LogFlags.Network, "Network debug message: ", buffer.ReadString());
						break;
					case NetworkEvent.BadMessage:
						Log.Warning(LogFlags.BadMessage, "Network received bad message: ", buffer.ReadString());
						break;
				}

				if (activeLobby.ConnectionStatus == LobbyConnectionStatus.Disconnected)
				{
					return;
				}
			}
		}

		/// <summary>
		/// A client has one connection, so every event is tied to its server connection; the
		/// lobby's server socket reports the connection per event.
		/// </summary>
		private static bool ReadNetworkEvent(NetworkBuffer buffer, out NetworkEvent networkEvent, out NetConnection connection, out uLink.NetworkEndPoint endPoint, out DeliveryMode channel)
		{
			Check.Verify(activeLobby.ConnectionStatus != LobbyConnectionStatus.Disconnected, "Cannot read messages when disconnected");
			if (activeLobby.IsLobbyPeer())
			{
				return activeLobby.Server.ReadEvent(buffer, out networkEvent, out connection, out endPoint, out channel);
			}
			connection = activeLobby.Client.GetServerConnection();
			return activeLobby.Client.ReadEvent(buffer, out networkEvent, out endPoint, out channel);
		}

		/// <summary>
		/// Incoming pipeline: drop messages on connections that are not Connected (unless local),
		/// decrypt when the buffer has a security header, parse, then dispatch. An encrypted
		/// message without a controller, a failed decryption or a parse error drops only that
		/// message. The lobby decrypts with TryDecryptPacket and peers with TryDecryptWithSession.
		/// </summary>
		private static void HandleRead(NetworkBuffer buffer, NetConnection connection, uLink.NetworkEndPoint sender, DeliveryMode channel, bool isLocal)
		{
			if (!isLocal && connection.GetState() != ConnectionState.Connected)
			{
				Log.Debug(LogFlags.BadMessage | LogFlags.Network, "Dropping incoming message on connection ", connection, " since the connection is not connected");
				return;
			}

			Log.Info(LogFlags.Network, "Received message from ", sender, " on channel ", channel);

			bool isEncrypted = SecurityController.HasSecurityHeader(buffer);
			SecurityController securityLayer;
			if (isEncrypted)
			{
				if (activeLobby.SecurityControllers.TryGetValue(connection, out securityLayer))
				{
					if ((activeLobby.IsLobbyPeer() && !securityLayer.TryDecryptPacket(ref buffer)) ||
						(!activeLobby.IsLobbyPeer() && !securityLayer.TryDecryptWithSession(ref buffer)))
					{
						Log.Debug(LogFlags.BadMessage | LogFlags.Security, "Dropping encrypted incoming message on connection ", connection, " since decryption failed");
						return;
					}
				}
				else
				{
					Log.Debug(LogFlags.BadMessage | LogFlags.Security, "Dropping encrypted incoming message on connection ", connection, " since security has not been initialized");
					return;
				}
			}

			LobbyMessage message;
			try
			{
				message = LobbyMessage.Parse(buffer, connection, channel);
			}
			catch (Exception e)
			{
				Log.Error(LogFlags.BadMessage, "Failed parsing an incoming message on connection ", connection, ", error: ", e.Message);
				return;
			}
			HandleMessage(message, isLocal);
		}

		/// <summary>
		/// On the lobby, Connected starts optional security and Disconnecting cleans up the peer.
		/// On a server or client, Connected sends the ConnectRequest, and Disconnected is a timeout
		/// while still Connecting and a plain disconnect otherwise. Other states are only logged.
		/// </summary>
		private static void HandleStatusChanged(NetConnection connection, uLink.NetworkEndPoint endPoint, ConnectionState status, string reason)
		{
			Log.Info(LogFlags.Network, "Status of connection ", connection, " changed to ", status, ", reason: ", reason);
			if (activeLobby.IsLobbyPeer())
			{
				if (status == ConnectionState.Connected)
				{
					ApproveLobbyConnection(connection);
				}
				else if (status == ConnectionState.Disconnecting)
				{
					HandleConnectionDisconnected(connection);
				}
			}
			else
			{
				if (status == ConnectionState.Connected)
				{
					SendConnectRequest();
				}
				else if (status == ConnectionState.Disconnected)
				{
					if (activeLobby.ConnectionStatus == LobbyConnectionStatus.Connecting)
						HandleFailedToConnect(LobbyConnectionError.ConnectionTimeout);
					else
						HandleDisconnected(reason);
				}
			}
		}

		/// <summary>
		/// Sends the peer type; with security required, the lobby ignores this request and the peer
		/// sends another from HandleSecurityRequest.
		/// </summary>
		private static void SendConnectRequest()
		{
			SendInternalRpc(LobbyMessage.MessageType.ConnectRequest, activeLobby.Client.GetServerConnection(), new object[] { activeLobby.PeerType });
		}

		/// <summary>
		/// Completes a connect on a server or client. The lobby peer gets id 0 and is the only
		/// entry in the peer maps; the local peer gets the id the lobby assigned. Systems start
		/// before OnConnected fires, and if security was set up before this response, the security
		/// event follows.
		/// </summary>
		internal static void HandleConnectResponse(uint id, LobbyMessage info)
		{
			if (activeLobby.ConnectionStatus != LobbyConnectionStatus.Connecting)
			{
				Log.Warning(LogFlags.BadMessage | activeLobby.CurrentLogFlags(), "Dropping connect response from lobby since already connected");
				return;
			}

			activeLobby.ConnectedLobby = new LobbyPeer(LobbyPeerType.Lobby, 0, activeLobby.Client.GetServerConnection().GetRemoteEndPoint());
			AddPeer(activeLobby.ConnectedLobby, activeLobby.Client.GetServerConnection());
			activeLobby.ConnectionStatus = LobbyConnectionStatus.Connected;
			activeLobby.LocalPeer = new LobbyPeer(activeLobby.PeerType, id, activeLobby.LocalEndPoint());
			StartSystems();
			Log.Info(activeLobby.CurrentLogFlags(), "Connected to lobby");

			if (onConnected != null)
			{
				onConnected.Invoke();
			}
			SendMessages("OnConnected");

			if (activeLobby.SecurityControllers.ContainsKey(activeLobby.Client.GetServerConnection()))
			{
				SendPeerSecurityInitialized(activeLobby.LocalPeer);
			}
		}

		/// <summary>
		/// Exact text match with the denial reason in ApproveConnection; any other text maps to
		/// ConnectionFailed.
		/// </summary>
		private static void HandleRejected(NetConnection connection, uLink.NetworkEndPoint endPoint, string error)
		{
			Log.Info(LogFlags.Network, "Rejected by server, reason: ", error);

			HandleFailedToConnect(error == "Invalid Password"
				? LobbyConnectionError.InvalidPassword
				: LobbyConnectionError.ConnectionFailed);
		}

		/// <summary>
		/// The state is reset before handlers run, so they see Disconnected and may call ConnectAs
		/// again.
		/// </summary>
		private static void HandleFailedToConnect(LobbyConnectionError error)
		{
			Log.Info(LogFlags.Network, "Failed to connect to the lobby, error: ", error);
			ResetLobby();
			if (onFailedToConnect != null)
			{
				onFailedToConnect.Invoke(error);
			}
			SendMessages("OnFailedToConnect", error);
		}

		/// <summary>
		/// Peer side of the handshake. The controller is registered before the SecurityResponse is
		/// sent, so SendMessage finds it for this connection; the symmetric key is enabled locally
		/// only after sending. While Connecting, the ConnectRequest is sent again because the lobby
		/// ignores requests until security is Enabled; when already Connected, only the event is
		/// raised.
		/// </summary>
		internal static void HandleSecurityRequest(PublicKey key)
		{
			// Check to see if public key from lobby server is same as what we have
			if (activeLobby.LobbyPublicKey != null && !activeLobby.LobbyPublicKey.Equals(key))
			{
				// A mismatch fails the whole connect and resets the state.
				HandleFailedToConnect(LobbyConnectionError.RSAPublicKeyMismatch);
				return;
			}

			// Initialize and enable security on the client side right away
			Log.Info(LogFlags.Security, "Received security request from lobby, adding security layer");
			SecurityController layer = new SecurityController(key);
			activeLobby.SecurityControllers[activeLobby.Client.GetServerConnection()] = layer;

			Log.Info(LogFlags.Security, "Generating symmetric key of size ", activeLobby.SymmetricKeySize, " bits");
			SymmetricKey symmetricKey = SymmetricKey.Generate(activeLobby.SymmetricKeySize);
			SendInternalRpc(LobbyMessage.MessageType.SecurityResponse, activeLobby.Client.GetServerConnection(), new object[] { symmetricKey });

			layer.EnableWithKey(symmetricKey);
			if (activeLobby.ConnectionStatus == LobbyConnectionStatus.Connecting)
			{
				SendInternalRpc(LobbyMessage.MessageType.ConnectRequest, activeLobby.Client.GetServerConnection(), new object[] { activeLobby.PeerType });
			}
			else if (activeLobby.ConnectionStatus == LobbyConnectionStatus.Connected)
			{
				SendPeerSecurityInitialized(activeLobby.LocalPeer);
			}
		}

		/// <summary>
		/// Peer side of removing security. The controller is removed before the UnsecurityResponse
		/// is sent, so SendMessage finds no controller and sends the response unencrypted.
		/// </summary>
		internal static void HandleUnsecurityRequest()
		{
			if (activeLobby.Client == null)
			{
				Log.Warning(LogFlags.BadMessage, "NetClient is null.");
				return;
			}
			if (activeLobby.Client.GetServerConnection() == null)
			{
				Log.Warning(LogFlags.BadMessage, "ServerConnection is null.");
				return;
			}
			if (!activeLobby.SecurityControllers.ContainsKey(activeLobby.Client.GetServerConnection()))
			{
				Log.Warning(LogFlags.BadMessage | activeLobby.CurrentLogFlags(), "Dropping security uninitialization request from lobby since security is not initialized");
				return;
			}
			Log.Info(LogFlags.Security, "Received security uninitialization request from lobby, removing security layer");
			activeLobby.SecurityControllers.Remove(activeLobby.Client.GetServerConnection());
			SendInternalRpc(LobbyMessage.MessageType.UnsecurityResponse, activeLobby.Client.GetServerConnection(), new object[0]);
			SendPeerSecurityUninitialized(activeLobby.LocalPeer);
		}

		/// <summary>
		/// Only the two reason strings set by DisconnectImmediate and CloseConnection get a
		/// specific log line. Any reason still resets the state and then raises OnDisconnected.
		/// </summary>
		private static void HandleDisconnected(string reason)
		{
			if (reason == "Net server disconnect")
			{
				Log.Info(activeLobby.CurrentLogFlags(), "Lobby disconnected");
			}
			else if (reason == "Net client disconnect")
			{
				Log.Info(activeLobby.CurrentLogFlags(), "Disconnected from lobby");
			}
			ResetLobby();
			if (onDisconnected != null)
			{
				onDisconnected.Invoke();
			}
			SendMessages("OnDisconnected");
		}

		/// <summary>
		/// A named RPC needs a sender: LocalPeer for loopback, otherwise the peer mapped to the
		/// connection, so messages from connections that have not completed ConnectRequest are
		/// dropped. An exception from the invoked method is counted as failed and rethrown to the
		/// caller of HandleRead.
		/// </summary>
		private static void HandleMessage(LobbyMessage message, bool isLocal)
		{
			if (!message.IsInternal())
			{
				LobbyPeer sender;
				if (isLocal)
				{
					sender = activeLobby.LocalPeer;
				}
				else if (!TryGetPeer(message.GetConnection(), out sender))
				{
					Log.Warning(LogFlags.BadMessage | LogFlags.Lobby, " Can not found LobbyPeer on connection ", message.GetConnection());
					return;
				}

				LobbyMessageInfo info = new LobbyMessageInfo(sender);
				Log.Debug(LogFlags.RPC, "Executing RPC ", PrintRPC(message));
				activeLobby.Metrics.rpcsReceived.Increment(1);
				if (string.IsNullOrEmpty(message.GetRpcName()))
				{
					Log.Debug(LogFlags.BadMessage | LogFlags.RPC, "Dropped unnamed RPC ", message);
					activeLobby.Metrics.rpcsReceived.failed.Increment(1);
					return;
				}

				// The receiver gets an array snapshot of the listeners, the RPC name and the
				// LobbyMessageInfo type handle; handlers that change Listeners do not affect this
				// dispatch.
				RpcReceiver invoker = new RpcReceiver(activeLobby.Listeners.ToArray(), message.GetRpcName(), typeof(LobbyMessageInfo).TypeHandle);
				try
				{
					if (!invoker.InvokeRpc(message.GetStream(), info))
					{
						activeLobby.Metrics.rpcsReceived.failed.Increment(1);
						return;
					}
				}
				catch (Exception)
				{
					activeLobby.Metrics.rpcsReceived.failed.Increment(1);
					throw;
				}
				activeLobby.Metrics.rpcsReceived.successful.Increment(1);
				return;
			}

			HandleInternalRPC(message);
		}

		/// <summary>
		/// Each case reads exactly the payload its sender wrote: a LobbyPeerType for
		/// ConnectRequest, a SymmetricKey for SecurityResponse, a uint id for ConnectResponse, a
		/// PublicKey for SecurityRequest, and nothing for the two unsecurity messages.
		/// </summary>
		private static void HandleInternalRPC(LobbyMessage message)
		{
			Log.Debug(LogFlags.RPC, "Executing internal RPC ", PrintRPC(message));
			LobbyMessage.MessageType type = message.GetMessageType();
			switch (type)
			{
				case LobbyMessage.MessageType.ConnectRequest:
					HandleConnectRequest(message.GetStream().Read<LobbyPeerType>(), message);
					break;
				case LobbyMessage.MessageType.SecurityResponse:
					HandleSecurityResponse(message.GetStream().Read<SymmetricKey>(), message);
					break;
				case LobbyMessage.MessageType.UnsecurityResponse:
					HandleUnsecurityResponse(message);
					break;
				case LobbyMessage.MessageType.ConnectResponse:
					HandleConnectResponse(message.GetStream().ReadUInt32(), message);
					break;
				case LobbyMessage.MessageType.SecurityRequest:
					HandleSecurityRequest(message.GetStream().Read<PublicKey>());
					break;
				case LobbyMessage.MessageType.UnsecurityRequest:
					HandleUnsecurityRequest();
					break;
				default:
					Log.Error(LogFlags.RPC, "Unknown internal RPC: ", message.GetMessageType());
					break;
			}
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Ends a session and installs a fresh LobbyState. Carried over: listeners, systems, the
		/// Config, the database-node flag, password and hash, both keys, RequiresSecurity and the
		/// symmetric key size. Everything else starts over, including peers, both maps,
		/// controllers, peer ids, statistics, peer type, status, the disconnect deadline, and the
		/// database flag and address.
		/// </summary>
		private static void ResetLobby()
		{
			StopSystems();
			if (activeLobby.ActiveNetwork() != null)
				activeLobby.ActiveNetwork().Dispose();
			if (activeLobby.IsDatabaseEnabled && Database.isConnected)
				Database.Disconnect();
			bool hadDefaultDatabase = activeLobby.IsDatabaseNodeAdded;
			List<object> messageReceivers = activeLobby.Listeners;
			List<ILifecycle> lobbySystems = activeLobby.Systems;
			Config config = activeLobby.Settings;
			LobbyState previous = activeLobby;
			activeLobby = new LobbyState();
			activeLobby.Listeners = messageReceivers;
			activeLobby.Systems = lobbySystems;
			activeLobby.Settings = config;
			// Rebinds the kept Config so that its setters push values to the new state's network,
			// not to the discarded one.
			config.owner = activeLobby;
			activeLobby.IsDatabaseNodeAdded = hadDefaultDatabase;
			activeLobby.Password = previous.Password;
			activeLobby.PasswordHash = previous.PasswordHash;
			activeLobby.LobbyPrivateKey = previous.LobbyPrivateKey;
			activeLobby.RequiresSecurity = previous.RequiresSecurity;
			activeLobby.LobbyPublicKey = previous.LobbyPublicKey;
			activeLobby.SymmetricKeySize = previous.SymmetricKeySize;
		}

		private static bool TryGetPeer(NetConnection connection, out LobbyPeer peer)
		{
			return activeLobby.ConnectionToPeer.TryGetValue(connection, out peer);
		}

		/// <summary>
		/// Keeps PeerToConnection and ConnectionToPeer as exact inverses; adding the same peer or
		/// connection twice fails the assertion.
		/// </summary>
		private static void AddPeer(LobbyPeer peer, NetConnection connection)
		{
			Check.Assertion(!activeLobby.PeerToConnection.ContainsKey(peer), "");
			Check.Assertion(!activeLobby.ConnectionToPeer.ContainsKey(connection), "");
			activeLobby.PeerToConnection[peer] = connection;
			activeLobby.ConnectionToPeer[connection] = peer;
		}

		/// <summary>
		/// Calls uLobby_ plus methodName on each distinct listener GameObject, so "OnConnected"
		/// becomes uLobby_OnConnected; DontRequireReceiver skips objects without that method.
		/// </summary>
		private static void SendMessages(string methodName)
		{
			List<GameObject> gameObjects = GetMessageReceivers(activeLobby.Listeners);
			foreach (GameObject go in gameObjects)
			{
				go.SendMessage("uLobby_" + methodName, SendMessageOptions.DontRequireReceiver);
			}
		}

		private static void SendMessages(string methodName, object arg)
		{
			List<GameObject> gameObjects = GetMessageReceivers(activeLobby.Listeners);
			foreach (GameObject go in gameObjects)
			{
				go.SendMessage("uLobby_" + methodName, arg, SendMessageOptions.DontRequireReceiver);
			}
		}

		private static void SendPeerSecurityInitialized(LobbyPeer peer)
		{
			if (onSecurityInitialized != null)
			{
				onSecurityInitialized.Invoke(peer);
			}
			SendMessages("OnSecurityInitialized", peer);
		}

		private static void SendPeerSecurityUninitialized(LobbyPeer peer)
		{
			if (onSecurityUninitialized != null)
			{
				onSecurityUninitialized.Invoke(peer);
			}
			SendMessages("OnSecurityUninitialized", peer);
		}

		/// <summary>
		/// Non-MonoBehaviour listeners such as systems are skipped, and several listener components
		/// on one GameObject yield it only once, since Unity's SendMessage already reaches every
		/// component on that object.
		/// </summary>
		private static List<GameObject> GetMessageReceivers(List<object> objects)
		{
			List<object> components = objects.FindAll(candidate => candidate is MonoBehaviour);
			return new List<GameObject>(components.Select(component => ((MonoBehaviour) component).gameObject).Distinct());
		}

		/// <summary>
		/// Quotes the bare name for logs, so Chat becomes "Chat".
		/// </summary>
		private static string PrintRPC(string rpcName)
		{
			return '\"' + rpcName + '\"';
		}

		private static string PrintRPC(LobbyMessage message)
		{
			return "[" + message + "]";
		}

		#endregion

		#region State

		/// <summary>
		/// Everything that belongs to one session. It is created by the activeLobby initializer and
		/// by each ResetLobby. Server is set on the lobby host and Client on a server or client.
		/// </summary>
		internal sealed class LobbyState
		{
			public bool IsDatabaseEnabled;

			public bool IsDatabaseNodeAdded;

			public string DatabaseUrl;

			public int DatabasePort;

			public PrivateKey LobbyPrivateKey;

			public bool RequiresSecurity;

			public ServerSocket Server;

			public ClientSocket Client;

			public LobbyPeer LocalPeer;

			public LobbyPeer ConnectedLobby;

			/// <summary>
			/// Set by Disconnect; UpdateNetwork acts on it only when it differs from
			/// TimeStamp.Zero.
			/// </summary>
			public TimeStamp DisconnectDeadline;

			public Config Settings;

			public Statistics Metrics;

			public PublicKey LobbyPublicKey;

			/// <summary>
			/// Source of remote peer ids on the lobby; RemovePeer releases them.
			/// </summary>
			public PeerIdPool PeerIds = new PeerIdPool();

			public string Password = string.Empty;

			public PasswordHash PasswordHash = PasswordHash.Empty;

			public LobbyPeerType PeerType = LobbyPeerType.Disconnected;

			public LobbyConnectionStatus ConnectionStatus = LobbyConnectionStatus.Disconnected;

			/// <summary>
			/// The two maps mirror each other and change only together, in AddPeer and RemovePeer.
			/// On the lobby they hold every remote peer that completed ConnectRequest; on a server
			/// or client they hold only the lobby.
			/// </summary>
			public Dictionary<LobbyPeer, NetConnection> PeerToConnection = new Dictionary<LobbyPeer, NetConnection>();

			public Dictionary<NetConnection, LobbyPeer> ConnectionToPeer = new Dictionary<NetConnection, LobbyPeer>();

			/// <summary>
			/// Keyed by connection rather than peer, because the handshake can start before the
			/// connection has a peer.
			/// </summary>
			public Dictionary<NetConnection, SecurityController> SecurityControllers = new Dictionary<NetConnection, SecurityController>();

			/// <summary>
			/// Holds both MonoBehaviours added through AddListener and systems added through
			/// RegisterSystem.
			/// </summary>
			public List<object> Listeners = new List<object>();

			public List<ILifecycle> Systems = new List<ILifecycle>();

			public int SymmetricKeySize = 128;

			/// <summary>
			/// Config and Statistics are bound to this instance; ResetLobby then replaces Settings
			/// with the previous Config.
			/// </summary>
			public LobbyState()
			{
				Settings = new Config(this);
				Metrics = new Statistics(this);
			}

			public bool IsDatabaseAvailable()
			{
				return IsDatabaseEnabled && Database.isConnected;
			}

			/// <summary>
			/// Server wins if set, otherwise Client; null before any socket is created.
			/// </summary>
			public NetworkNode ActiveNetwork()
			{
				NetworkNode network = Server;
				if (network == null)
				{
					network = Client;
				}
				return network;
			}

			public bool IsLobbyPeer()
			{
				return PeerType == LobbyPeerType.Lobby;
			}

			public bool IsServerPeer()
			{
				return PeerType == LobbyPeerType.Server;
			}

			public bool IsClientPeer()
			{
				return PeerType == LobbyPeerType.Client;
			}

			public bool IsConnected()
			{
				return ConnectionStatus == LobbyConnectionStatus.Connected;
			}

			/// <summary>
			/// Picks the log category for the current role, with Network while no role is set.
			/// </summary>
			public LogFlags CurrentLogFlags()
			{
				switch (PeerType)
				{
					case LobbyPeerType.Lobby:
						return LogFlags.Lobby;
					case LobbyPeerType.Server:
						return LogFlags.Server;
					case LobbyPeerType.Client:
						return LogFlags.Client;
					default:
						return LogFlags.Network;
				}
			}

			/// <summary>
			/// Throws through Check.Verify unless a socket exists and reports a listen port other
			/// than -1.
			/// </summary>
			public uLink.NetworkEndPoint LocalEndPoint()
			{
				Check.Verify(ActiveNetwork() != null && ActiveNetwork().GetListenPort() != -1, "Must be listening to get local endpoint");
				return ActiveNetwork().socket.listenEndPoint;
			}
		}

		#endregion
	}
}
