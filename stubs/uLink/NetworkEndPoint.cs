// NetworkEndPoint: replacement for the outside networking library's (uLink) end point. An IP address
// and a port; equal when both are (an IPv4-mapped IPv6 address counts as its IPv4 address).
using System;
using System.Net;
using System.Net.Sockets;

namespace uLink {
    public class NetworkEndPoint {
        readonly IPAddress address;
        readonly int portNumber;

        public NetworkEndPoint(IPAddress ipAddress, int port) {
            if(ipAddress == null) {
                throw new ArgumentNullException("ipAddress");
            }
            if(port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort) {
                throw new ArgumentOutOfRangeException("port", port, "Port must be between 0 and 65535");
            }
            address = ipAddress;
            portNumber = port;
        }

        public IPAddress ipAddress {
            get { return address; }
        }

        public int port {
            get { return portNumber; }
        }

        public AddressFamily addressFamily {
            get { return address.AddressFamily; }
        }

        public override bool Equals(object obj) {
            NetworkEndPoint other = obj as NetworkEndPoint;
            return !ReferenceEquals(other, null) && portNumber == other.portNumber && Normalized(address).Equals(Normalized(other.address));
        }

        public override int GetHashCode() {
            return Normalized(address).GetHashCode() * 31 + portNumber;
        }

        public static bool operator ==(NetworkEndPoint a, NetworkEndPoint b) {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(NetworkEndPoint a, NetworkEndPoint b) {
            return !(a == b);
        }

        public override string ToString() {
            return new IPEndPoint(address, portNumber).ToString();
        }

        static IPAddress Normalized(IPAddress value) {
            return value.IsIPv4MappedToIPv6 ? value.MapToIPv4() : value;
        }
    }
}
