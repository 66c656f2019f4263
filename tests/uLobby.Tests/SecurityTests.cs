/*
 * Tests uLobby's encryption layer with a lobby, a game server and clients, each in its own
 * PeerContext. Some tests put a Relay between one client and the lobby. The Relay keeps every
 * datagram, so a test can ask whether some plaintext crossed the wire, and it can alter or replace
 * the next new user datagram in one direction. SecureRemote runs inside the contexts to set keys,
 * connect, switch security on or off and send "Said" RPCs, and SecureListener records what arrives
 * as lines the tests wait for. Every step advances only through PeerContext.RunUntil, which pumps
 * the listed contexts' frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace uLobby.Tests
{
    public class SecurityTests
    {
        /// <summary>One lobby key for all tests: making one takes seconds.</summary>
        static readonly Lazy<string> LobbyKey = new Lazy<string>(() => PrivateKey.Generate().ToString());

        [Fact]
        public void SecuredPeersCallEncryptedAndPlainWhenAsked()
        {
            PeerContext lobby = new PeerContext("lobby"), server = new PeerContext("server"), client = new PeerContext("client");
            string key = LobbyKey.Value;
            // Security is optional here, so peers connect plainly and it is switched on
            // afterwards.
            int port = lobby.Call<int>(typeof(SecureRemote), nameof(SecureRemote.StartLobby), key, false);
            using (Relay relay = new Relay(port))
            {
                // The server connects straight to the lobby and only the client goes through the
                // relay, so the relay keeps the client's traffic alone.
                server.Call(typeof(Remote), nameof(Remote.ConnectServer), port, "");
                client.Call(typeof(SecureRemote), nameof(SecureRemote.Connect), relay.Port, SecureRemote.PublicKeyText(key), 128);
                // The server is told to connect first and is expected to get id 1, the client id
                // 2.
                PeerContext.RunUntil(() => server.Saw("Connected 1") && client.Saw("Connected 2"), 10, lobby, server, client);

                // A negative id asks for every peer at once.
                lobby.Call(typeof(SecureRemote), nameof(SecureRemote.InitializeSecurity), -1);
                // The lobby's listener must see both peers. The server's line comes from the Lobby
                // event hooked in Remote, the client's from its listener.
                PeerContext.RunUntil(() => lobby.Saw("uLobby_OnSecurityInitialized 1") && lobby.Saw("uLobby_OnSecurityInitialized 2")
                    && server.Saw("SecurityInitialized 1") && client.Saw("uLobby_OnSecurityInitialized 2"), 10, lobby, server, client);

                client.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "secret up", false);
                lobby.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "secret down", false);
                PeerContext.RunUntil(() => lobby.Saw("Said secret up") && client.Saw("Said secret down"), 10, lobby, server, client);
                // Neither text may appear in any datagram the relay carried, in either direction.
                Assert.False(relay.Carried("secret up") || relay.Carried("secret down"));

                client.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "plain up", true);
                PeerContext.RunUntil(() => lobby.Saw("Said plain up"), 10, lobby, server, client);
                // With the Unencrypted flag this text must be readable on the wire.
                Assert.True(relay.Carried("plain up"));
            }
            PeerContext.Quit(client, server, lobby);
        }

        [Fact]
        public void RequiredSecurityChecksTheLobbyKeyBeforeCountingThePeer()
        {
            PeerContext lobby = new PeerContext("lobby"), stranger = new PeerContext("stranger"), client = new PeerContext("client");
            string key = LobbyKey.Value;
            // Security is required, so a connecting peer must pass the key check before it is
            // counted.
            int port = lobby.Call<int>(typeof(SecureRemote), nameof(SecureRemote.StartLobby), key, true);
            string otherKey;
            // A fresh 1024-bit RSA key, whose public half cannot match the lobby's.
            using (RSA rsa = RSA.Create(1024))
                otherKey = rsa.ExportSubjectPublicKeyInfoPem();

            stranger.Call(typeof(SecureRemote), nameof(SecureRemote.Connect), port, otherKey, 128);
            PeerContext.RunUntil(() => stranger.Saw("FailedToConnect RSAPublicKeyMismatch"), 10, lobby, stranger);
            stranger.Call(typeof(Remote), nameof(Remote.ConnectClient), port, "");   // a retry still checks the key it was given
            PeerContext.RunUntil(() => Lines(stranger).Count(line => line == "FailedToConnect RSAPublicKeyMismatch") == 2, 10, lobby, stranger);

            // A 100-bit session key must end in ArgumentException. PeerContext invokes without
            // wrapping exceptions, so the test sees that type and not a TargetInvocationException.
            Assert.Throws<ArgumentException>(() => client.Call(typeof(SecureRemote), nameof(SecureRemote.Connect), port, SecureRemote.PublicKeyText(key), 100));
            client.Call(typeof(SecureRemote), nameof(SecureRemote.Connect), port, SecureRemote.PublicKeyText(key), 192);
            PeerContext.RunUntil(() => client.Saw("SecurityInitialized 1"), 10, lobby, client);
            // The stranger was never counted, so this client gets id 1 and the lobby shows a
            // single PeerConnected.
            Assert.Equal(new[] { "Connected 1", "SecurityInitialized 1" }, Lines(client));
            Assert.Equal(new[] { "LobbyInitialized", "PeerConnected Client 1", "SecurityInitialized 1" }, Lines(lobby));
            // One enabled session key, whose 24 bytes give the 192 bits the client asked for.
            Assert.Equal(new[] { 192 }, lobby.Call<int[]>(typeof(SecureRemote), nameof(SecureRemote.SessionKeyBits)));
            PeerContext.Quit(client, stranger, lobby);
        }

        [Fact]
        public void ChangedOrForeignCiphertextIsDroppedAndTheConnectionGoesOn()
        {
            PeerContext lobby = new PeerContext("lobby"), client = new PeerContext("client");
            int port = lobby.Call<int>(typeof(SecureRemote), nameof(SecureRemote.StartLobby), LobbyKey.Value, true);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            using (Relay relay = new Relay(port))
            {
                // An empty key text leaves the client nothing to check the lobby's key against;
                // security is still set up because the lobby requires it.
                client.Call(typeof(SecureRemote), nameof(SecureRemote.Connect), relay.Port, "", 128);
                PeerContext.RunUntil(() => client.Saw("SecurityInitialized 1"), 10, lobby, client);
                lobby.Call(typeof(SecureRemote), nameof(SecureRemote.LogDrops));
                client.Call(typeof(SecureRemote), nameof(SecureRemote.LogDrops));
                // Console is shared by all contexts, so both peers' drop messages land in this one
                // writer.
                Console.SetOut(log);
                try
                {
                    // Flips the lowest bit of the last byte of the next new datagram to the lobby,
                    // spoiling its ciphertext.
                    relay.ChangeNext(true, datagram => { datagram[datagram.Length - 1] ^= 1; return datagram; });
                    client.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "changed", false);
                    // Sent right after the altered message, to show the connection still carries
                    // messages once that one is dropped.
                    client.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "after changed", false);
                    // The next new datagram to the client keeps its first four bytes but carries a
                    // message sealed under a key the client does not hold.
                    relay.ChangeNext(false, datagram => SealedUnderAnotherKey(datagram, "foreign"));
                    lobby.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "replaced", false);
                    lobby.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "after foreign", false);
                    PeerContext.RunUntil(() => lobby.Saw("Said after changed") && client.Saw("Said after foreign"), 10, lobby, client);
                }
                finally
                {
                    // Restored in finally, so a failed wait does not leave later tests writing
                    // into this writer.
                    Console.SetOut(console);
                }
            }
            // None of the altered or replaced messages may be delivered, not even the original
            // text whose datagram the relay replaced.
            Assert.False(lobby.Saw("Said changed") || client.Saw("Said foreign") || client.Saw("Said replaced"));
            // Split yields one more piece than there are matches, so two drops, one per tampered
            // datagram, give three pieces.
            Assert.Equal(2, log.ToString().Split("since decryption failed").Length - 1);
            PeerContext.Quit(client, lobby);
        }

        [Fact]
        public void SecurityForOnePeerTurnsOffAgainOnBothSides()
        {
            PeerContext lobby = new PeerContext("lobby"), server = new PeerContext("server"), client = new PeerContext("client");
            int port = lobby.Call<int>(typeof(SecureRemote), nameof(SecureRemote.StartLobby), LobbyKey.Value, false);
            using (Relay relay = new Relay(port))
            {
                server.Call(typeof(Remote), nameof(Remote.ConnectServer), port, "");
                client.Call(typeof(SecureRemote), nameof(SecureRemote.Connect), relay.Port, "", 128);
                PeerContext.RunUntil(() => server.Saw("Connected 1") && client.Saw("Connected 2"), 10, lobby, server, client);

                // Only the client, id 2, gets security; the server stays plain.
                lobby.Call(typeof(SecureRemote), nameof(SecureRemote.InitializeSecurity), 2);
                PeerContext.RunUntil(() => lobby.Saw("SecurityInitialized 2") && client.Saw("SecurityInitialized 2"), 10, lobby, server, client);

                // "open down" and "late up" are both sent before the turn-off reaches the client.
                // The lobby sends plainly at once, while the client still encrypts, and the lobby
                // must still read the client's message.
                lobby.Call(typeof(SecureRemote), nameof(SecureRemote.UninitializeSecurity));
                lobby.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "open down", false);
                client.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "late up", false);
                PeerContext.RunUntil(() => lobby.Saw("SecurityUninitialized 2") && client.Saw("SecurityUninitialized 2"), 10, lobby, server, client);
                client.Call(typeof(SecureRemote), nameof(SecureRemote.Say), "open up", false);
                PeerContext.RunUntil(() => lobby.Saw("Said late up") && lobby.Saw("Said open up") && client.Saw("Said open down"), 10, lobby, server, client);
                // Both directions are plain after the switch, while "late up" must have gone
                // encrypted.
                Assert.True(relay.Carried("open down") && relay.Carried("open up") && !relay.Carried("late up"));
                // The server saw no security event at all.
                Assert.Equal(new[] { "Connected 1" }, Lines(server));
            }
            PeerContext.Quit(client, server, lobby);
        }

        static string[] Lines(PeerContext peer)
        {
            // Drops the lines SecureListener writes, which start with "uLobby_", so the
            // comparisons see only Lobby events.
            return peer.Call<string[]>(typeof(Remote), nameof(Remote.Events)).Where(line => !line.StartsWith("uLobby_")).ToArray();
        }

        /// <summary>The datagram's user header with a message to the listener sealed under a fresh session key.</summary>
        static byte[] SealedUnderAnotherKey(byte[] datagram, string text)
        {
            // Builds a "Said" RPC carrying the text, then encrypts its bytes under a newly made
            // 128-bit key that neither peer has.
            LobbyMessage message = LobbyMessage.Create(LobbyMessageFlags.Normal, "Said", LobbyMessage.MessageType.None);
            Serializer.WriteArguments(message.GetStream(), new object[] { text });
            byte[] sealedMessage = new SecuritySession(SymmetricKey.Generate(128)).Encrypt(BufferUtility.FromBitStream(message.GetStream())).Data;
            // The first four bytes are the type byte and the three bytes the Relay reads as the
            // sequence, so the receiver takes this for the datagram it replaces.
            return datagram.Take(4).Concat(sealedMessage).ToArray();
        }

        /// <summary>
        /// Forwards datagrams between one client and the lobby on loopback and keeps them; can change the next
        /// user datagram (not a resend: one whose mode and sequence number it has not forwarded) in one direction.
        /// </summary>
        sealed class Relay : IDisposable
        {
            /// <summary>
            /// Front faces the client and back is connected to the lobby, each on a free loopback
            /// port.
            /// </summary>
            readonly UdpClient front = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            readonly UdpClient back = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            /// <summary>
            /// Every datagram received in both directions, as it arrived. This list is also the
            /// lock for changes, forwarded and client, which both threads touch.
            /// </summary>
            readonly List<byte[]> datagrams = new List<byte[]>();
            /// <summary>
            /// Index 0 holds the change pending toward the lobby, index 1 the change toward the
            /// client; each is used once and then cleared.
            /// </summary>
            readonly Func<byte[], byte[]>[] changes = new Func<byte[], byte[]>[2];
            /// <summary>
            /// Per direction, the sequence keys already forwarded, so a resend of an altered
            /// datagram passes through unchanged.
            /// </summary>
            readonly HashSet<int>[] forwarded = { new HashSet<int>(), new HashSet<int>() };
            IPEndPoint client;

            public Relay(int lobbyPort)
            {
                back.Connect(IPAddress.Loopback, lobbyPort);
                // One blocking thread per direction, so forwarding needs no pumping; background
                // threads do not keep the test process alive.
                new Thread(() => Forward(front, true)) { IsBackground = true }.Start();
                new Thread(() => Forward(back, false)) { IsBackground = true }.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint)front.Client.LocalEndPoint).Port; }
            }

            public void ChangeNext(bool toLobby, Func<byte[], byte[]> change)
            {
                lock (datagrams) changes[toLobby ? 0 : 1] = change;
            }

            public bool Carried(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // Searches the raw bytes of every kept datagram for the text's UTF-8 bytes.
                lock (datagrams) return datagrams.Any(datagram => datagram.AsSpan().IndexOf(bytes) >= 0);
            }

            void Forward(UdpClient from, bool toLobby)
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint sender = null;
                        byte[] datagram = from.Receive(ref sender);
                        lock (datagrams)
                        {
                            // The client's endpoint is taken from whatever reaches the front
                            // socket, and datagrams from the lobby go back there.
                            if (toLobby) client = sender;
                            datagrams.Add(datagram);
                            int direction = toLobby ? 0 : 1;
                            // The key combines the three bytes after the type: bytes 0x01, 0x02,
                            // 0x03 give 0x010302. Add runs before the change check, so every new
                            // user datagram is recorded even with no change pending. A key already
                            // seen makes Add return false and skips the change.
                            if (datagram.Length >= 4 && datagram[0] == (byte)PacketType.User && forwarded[direction].Add(datagram[1] << 16 | datagram[2] | datagram[3] << 8) && changes[direction] != null)
                            {
                                datagram = changes[direction](datagram);
                                changes[direction] = null;
                            }
                        }
                        // Sent outside the lock, so a slow send does not hold up the other
                        // direction.
                        if (toLobby) back.Send(datagram, datagram.Length);
                        else front.Send(datagram, datagram.Length, client);
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }

            public void Dispose()
            {
                // Closing the sockets makes each thread's blocking Receive throw, and the catch
                // turns that into a quiet end of the thread.
                front.Dispose();
                back.Dispose();
            }
        }
    }

    /// <summary>Runs inside a PeerContext.</summary>
    public static class SecureRemote
    {
        public static string PublicKeyText(string privateKeyText)
        {
            // Derives the public key's text from the private key's text, so a client can be given
            // the lobby's real key.
            return new PublicKey(privateKeyText).ToString();
        }

        /// <summary>Starts a lobby with the key and a listener; returns its port.</summary>
        public static int StartLobby(string privateKeyText, bool requireSecurity)
        {
            // The key and the requirement are set before the lobby starts. The listener receives
            // the "Said" RPCs and the security messages.
            Lobby.privateKey = new PrivateKey(privateKeyText);
            Lobby.requireSecurityForConnecting = requireSecurity;
            Lobby.AddListener(new UnityEngine.GameObject().AddComponent<SecureListener>());
            return Remote.StartLobby();
        }

        /// <summary>Connects a client with a listener, checking the lobby's key unless it is empty.</summary>
        public static void Connect(int port, string publicKeyText, int symmetricKeySize)
        {
            // The session key size the client will ask for.
            Lobby.symmetricKeySize = symmetricKeySize;
            Lobby.publicKey = publicKeyText == "" ? null : new PublicKey(publicKeyText);
            Lobby.AddListener(new UnityEngine.GameObject().AddComponent<SecureListener>());
            // The assert runs inside the context, so a failed connect throws back to the calling
            // test.
            Assert.Equal("NoError", Remote.ConnectClient(port, ""));
        }

        /// <summary>All peers when the id is negative, else the peer with that id.</summary>
        public static void InitializeSecurity(int peerId)
        {
            if (peerId < 0)
                Lobby.InitializeSecurity();
            else
                Lobby.InitializeSecurity(Lobby.GetPeers().Single(peer => peer.GetId() == peerId));
        }

        public static void UninitializeSecurity()
        {
            Lobby.UninitializeSecurity();
        }

        /// <summary>Sends "Said" from the lobby to every client, or from a peer to the lobby.</summary>
        public static void Say(string text, bool unencrypted)
        {
            // When the lobby speaks it reaches clients only, so a connected game server receives
            // nothing.
            IEnumerable<LobbyPeer> targets = Lobby.isLobby ? Lobby.GetClients() : new[] { Lobby.lobby };
            Lobby.RPC(unencrypted ? LobbyMessageFlags.Unencrypted : LobbyMessageFlags.Normal, "Said", targets, text);
        }

        public static void LogDrops()
        {
            Log.level = LogLevel.Debug;
            // Debug level with only the Security flag, so decryption drops are printed and little
            // else.
            Log.flags = LogFlags.Security;
        }

        /// <summary>The size of each session key the lobby holds, in bits.</summary>
        public static int[] SessionKeyBits()
        {
            // Reads the lobby's private static state by reflection to reach its security
            // controllers.
            Lobby.LobbyState state = (Lobby.LobbyState)typeof(Lobby).GetField("activeLobby", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Counts only enabled layers: a 16-byte key gives 128, a 24-byte key 192.
            return state.SecurityControllers.Values.Where(layer => layer.GetStatus() == LobbySecurityStatus.Enabled).Select(layer => layer.GetSessionKey().GetBytes().Length * 8).ToArray();
        }
    }

    public class SecureListener : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Marked as an RPC so "Said" calls reach this method; each adds a line to this context's
        /// Remote.
        /// </summary>
        [uLink.RPC]
        void Said(string text, LobbyMessageInfo info)
        {
            Remote.Add("Said " + text);
        }

        void uLobby_OnSecurityInitialized(LobbyPeer peer)
        {
            // The "uLobby_" prefix lets tests tell these lines apart from Lobby events.
            Remote.Add("uLobby_OnSecurityInitialized " + peer.GetId());
        }
    }
}
