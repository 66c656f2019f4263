/*
 * Identifies a lobby participant by its type and numeric ID, and also carries its network
 * endpoint, which may be null. A static constructor registers a bit-stream codec that writes the
 * type, the ID, the address as text and the port. Equality and hashing use only the type and the
 * ID, so two peers match even when their endpoints differ.
 */
using System.Net;
using uLink;

namespace uLobby
{
    /// <summary>
    /// A lobby, game server or client as the lobby knows it. Peers are equal when type and ID are.
    /// </summary>
    public class LobbyPeer
    {
        private LobbyPeerType _type;
        public LobbyPeerType type { get { return _type; } }

        /// <summary>
        /// Stays null when the peer's address is not known. Serialize and Deserialize carry this
        /// null through.
        /// </summary>
        private NetworkEndPoint _endpoint;
        public NetworkEndPoint endpoint { get { return _endpoint; } }

        private uint _id;

        /// <summary>
        /// Runs on the type's first use and registers the codec for single peers and for arrays of
        /// peers.
        /// </summary>
        static LobbyPeer()
        {
            BitStreamCodec.AddAndMakeArray<LobbyPeer>(Deserialize, Serialize);
        }

        internal LobbyPeer(LobbyPeerType type, uint id, NetworkEndPoint endpoint)
        {
            _type = type;
            _id = id;
            _endpoint = endpoint;
        }

        public uint GetId()
        {
            return _id;
        }

        #region (De)Serialization

        private static object Deserialize(BitStream stream, params object[] codecOptions)
        {
            // Reads fields in the order Serialize writes them: type, ID, address, port. Changing
            // one side alone breaks the other.
            LobbyPeerType type = stream.Read<LobbyPeerType>();
            uint id = stream.ReadUInt32();
            string address = stream.ReadString();
            int port = stream.ReadInt32();
            // A null address means no endpoint, and the port read with it is ignored. Otherwise
            // the text is parsed back into an IP address, which throws if the text is not a valid
            // address.
            return new LobbyPeer(type, id, address == null ? null : new NetworkEndPoint(IPAddress.Parse(address), port));
        }

        private static void Serialize(BitStream stream, object value, params object[] codecOptions)
        {
            LobbyPeer peer = (LobbyPeer)value;
            stream.Write(peer._type);
            stream.Write(peer._id);
            // With no endpoint, a null string and port 0 are still written, so the reader always
            // finds four fields.
            stream.Write(peer._endpoint == null ? null : peer._endpoint.ipAddress.ToString());
            stream.Write(peer._endpoint == null ? 0 : peer._endpoint.port);
        }

        #endregion

        #region Object explicit implementation

        public static bool operator ==(LobbyPeer peer1, LobbyPeer peer2)
        {
            // Handles a null left side, so two null peers are equal and null never equals a peer.
            if (object.ReferenceEquals(peer1, null))
                return object.ReferenceEquals(peer2, null);
            return peer1.Equals(peer2);
        }

        public static bool operator !=(LobbyPeer peer1, LobbyPeer peer2)
        {
            return !(peer1 == peer2);
        }

        public override bool Equals(object o)
        {
            LobbyPeer other = o as LobbyPeer;
            // The endpoint is left out of the comparison.
            return !object.ReferenceEquals(other, null) && _type == other._type && _id == other._id;
        }

        public override int GetHashCode()
        {
            // For a type whose value is 2 and ID 5, this gives 794 ^ 5 = 799.
            return (int)_type * 397 ^ (int)_id;
        }

        public override string ToString()
        {
            return _type + " " + _id + " (" + _endpoint + ")";
        }

        #endregion
    }
}
