/*
 * Describes one server listed by the lobby: its LobbyPeer, host, port and an opaque byte payload
 * of custom data. Values are set only through the internal constructor, via private setters, so
 * instances stay fixed once built. Serialize writes peer, host, port and raw bytes in that order,
 * and Deserialize reads them back in the same order. Equality and hashing use only the peer, so
 * two entries with the same peer but different host, port or data count as equal.
 */
using System;
using uLink;
using System.Net;

namespace uLobby
{
    public class ServerInfo
    {
        /// <summary>
        /// An empty array means there is no custom data. Both data and ToString read this array
        /// directly.
        /// </summary>
        internal byte[] RawData;
        private LobbyPeer peerValue;
        private string hostValue;
        private int portValue;
        public LobbyPeer peer
        {
            get
            {
                return this.peerValue;
            }
        }

        private void SetPeer(LobbyPeer value)
        {
            this.peerValue = value;
        }

        public string host
        {
            get
            {
                return this.hostValue;
            }
        }

        private void SetHost(string value)
        {
            this.hostValue = value;
        }

        public int port
        {
            get
            {
                return this.portValue;
            }
        }

        private void SetPort(int value)
        {
            this.portValue = value;
        }

        [Obsolete("Use the \"host\" and \"port\" properties instead")]
        public NetworkEndPoint endpoint
        {
            get
            {
                // IPAddress.Parse accepts only a numeric address, so a host given as a DNS name
                // makes this getter throw.
                return new NetworkEndPoint(IPAddress.Parse(this.host), this.port);
            }
        }

        public BitStream data
        {
            get
            {
                if (this.RawData.Length == 0)
                {
                    return null;
                }

                // Each access builds a new BitStream over the same bytes.
                return new BitStream(this.RawData, true);
            }
        }

        internal static object Deserialize(BitStream stream, object[] codecOptions)
        {
            // C# evaluates arguments left to right, so these reads happen in the order Serialize
            // writes the fields.
            return new ServerInfo(stream.Read<LobbyPeer>(), stream.ReadString(), stream.ReadInt32(), stream.Read<byte[]>());
        }

        internal static void Serialize(BitStream stream, object value, object[] codecOptions)
        {
            ServerInfo serverInfo = (ServerInfo)value;
            stream.Write(serverInfo.peer);
            stream.Write(serverInfo.host);
            stream.Write(serverInfo.port);
            // Keep this write order in step with Deserialize.
            stream.Write(serverInfo.RawData);
        }

        internal ServerInfo(LobbyPeer peer, string host, int port, byte[] rawData)
        {
            this.SetPeer(peer);
            this.SetHost(host);
            this.SetPort(port);
            this.RawData = rawData;
        }

        public static bool operator ==(ServerInfo server1, ServerInfo server2)
        {
            if (object.ReferenceEquals(server1, null))
            {
                return object.ReferenceEquals(server2, null);
            }
            else
            {
                return server1.Equals(server2);
            }
        }

        public static bool operator !=(ServerInfo server1, ServerInfo server2)
        {
            return !(server1 == server2);
        }

        public override bool Equals(object o)
        {
            // Comparing exact runtime types means a subclass instance never equals a base
            // instance.
            if (object.ReferenceEquals(o, null) || o.GetType() != this.GetType())
            {
                return false;
            }
            else
            {
                return this.peer == ((ServerInfo)o).peer;
            }
        }

        public override int GetHashCode()
        {
            // Hashing only the peer matches Equals.
            return this.peer.GetHashCode();
        }

        public override string ToString()
        {
            // BitConverter gives hyphenated hex, for example bytes 1 and 255 become "01-FF".
            return "Peer: " + this.peer + ", host: " + this.host + ", port: " + this.port + ", data: " + BitConverter.ToString(this.RawData);
        }
    }
}
