// NetworkSocket: replacement for the outside networking library's (uLink) sockets. Real UDP through
// System.Net.Sockets, never blocking: UDPIPv4Only is an IPv4 socket, UDPDual an IPv6 socket in dual
// mode (IPv4 addresses are mapped on the way out and back on the way in).
using System;
using System.Net;
using System.Net.Sockets;

namespace uLink {
    public abstract class NetworkSocket : IDisposable {
        public sealed class UDPIPv4Only : NetworkSocket {
            public UDPIPv4Only() : base(AddressFamily.InterNetwork) {
            }
        }

        public sealed class UDPDual : NetworkSocket {
            public UDPDual() : base(AddressFamily.InterNetworkV6) {
            }
        }

        // SIO_UDP_CONNRESET: stops Windows from reporting ICMP port unreachable as a receive error.
        const int UdpConnectionReset = -1744830452;

        Socket socket;
        readonly AddressFamily family;
        NetworkEndPoint boundEndPoint;

        NetworkSocket(AddressFamily family) {
            this.family = family;
            socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            if(family == AddressFamily.InterNetworkV6) {
                socket.DualMode = true;
            }
            socket.Blocking = false;
            if(OperatingSystem.IsWindows()) {
                socket.IOControl(UdpConnectionReset, new byte[] { 0, 0, 0, 0 }, null);
            }
        }

        public NetworkEndPoint listenEndPoint {
            get { return boundEndPoint; }
        }

        public int receiveBufferSize {
            get { return Open().ReceiveBufferSize; }
            set { Open().ReceiveBufferSize = value; }
        }

        public int sendBufferSize {
            get { return Open().SendBufferSize; }
            set { Open().SendBufferSize = value; }
        }

        public void Bind(NetworkEndPoint localEndPoint) {
            if(localEndPoint == null) {
                throw new ArgumentNullException("localEndPoint");
            }
            Open().Bind(ToSystem(localEndPoint));
            boundEndPoint = FromSystem((IPEndPoint)socket.LocalEndPoint);
        }

        public void SendTo(byte[] buffer, int length, NetworkEndPoint target) {
            if(target == null) {
                throw new ArgumentNullException("target");
            }
            try {
                Open().SendTo(buffer, 0, length, SocketFlags.None, ToSystem(target));
            } catch(SocketException e) {
                // A full send buffer or an ICMP error loses the datagram, as the network may.
                if(e.SocketErrorCode != SocketError.WouldBlock && e.SocketErrorCode != SocketError.NoBufferSpaceAvailable && e.SocketErrorCode != SocketError.ConnectionReset && e.SocketErrorCode != SocketError.ConnectionRefused) {
                    throw;
                }
            }
        }

        public bool ReceiveFrom(byte[] buffer, out int length, out NetworkEndPoint sender) {
            length = 0;
            sender = null;
            while(socket != null && socket.Poll(0, SelectMode.SelectRead)) {
                EndPoint remote = new IPEndPoint(family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                try {
                    length = socket.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remote);
                } catch(SocketException e) {
                    if(e.SocketErrorCode == SocketError.WouldBlock) {
                        return false;
                    }
                    if(e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.ConnectionRefused || e.SocketErrorCode == SocketError.MessageSize) {
                        continue;
                    }
                    throw;
                }
                sender = FromSystem((IPEndPoint)remote);
                return true;
            }
            return false;
        }

        public void Close() {
            if(socket != null) {
                socket.Close();
                socket = null;
            }
        }

        public void Dispose() {
            Close();
        }

        Socket Open() {
            if(socket == null) {
                throw new ObjectDisposedException(GetType().Name);
            }
            return socket;
        }

        IPEndPoint ToSystem(NetworkEndPoint endPoint) {
            IPAddress address = endPoint.ipAddress;
            if(family == AddressFamily.InterNetworkV6 && address.AddressFamily == AddressFamily.InterNetwork) {
                address = address.Equals(IPAddress.Any) ? IPAddress.IPv6Any : address.MapToIPv6();
            }
            return new IPEndPoint(address, endPoint.port);
        }

        static NetworkEndPoint FromSystem(IPEndPoint endPoint) {
            IPAddress address = endPoint.Address;
            if(address.IsIPv4MappedToIPv6) {
                address = address.MapToIPv4();
            }
            return new NetworkEndPoint(address, endPoint.Port);
        }
    }
}
