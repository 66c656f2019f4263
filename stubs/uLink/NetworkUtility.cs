// NetworkUtility: replacement for the outside networking library's (uLink) address helper.
using System;
using System.Net;
using System.Net.Sockets;

namespace uLink {
    public static class NetworkUtility {
        /// <summary>
        /// An IP literal as it is; otherwise the host's DNS addresses, the first IPv4 one when there is one.
        /// </summary>
        public static IPAddress ResolveAddress(string host) {
            if(string.IsNullOrEmpty(host)) {
                throw new ArgumentException("Host must not be empty", "host");
            }
            IPAddress address;
            if(IPAddress.TryParse(host, out address)) {
                return address;
            }
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            foreach(IPAddress candidate in addresses) {
                if(candidate.AddressFamily == AddressFamily.InterNetwork) {
                    return candidate;
                }
            }
            if(addresses.Length == 0) {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            return addresses[0];
        }
    }
}
