// Database: replaces an outside database client (uGameDB) whose server can't be had here. The store is
// kept in memory, in this process (see Bucket); connecting only checks that nodes were added and that
// their hosts resolve.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace uGameDB {
    public delegate void OnConnectCallback();
    public delegate void OnConnectFailureCallback(string error);

    public static class Database {
        static readonly object sync = new object();
        static readonly Dictionary<string, KeyValuePair<string, int>> nodes = new Dictionary<string, KeyValuePair<string, int>>();
        static volatile bool connected;

        public static bool isConnected {
            get { return connected; }
        }

        public static void AddNode(string name, string host, int port) {
            if(name == null) {
                throw new ArgumentNullException("name");
            }
            lock(sync) {
                nodes[name] = new KeyValuePair<string, int>(host, port);
            }
        }

        /// <summary>Calls one of the callbacks before it returns.</summary>
        public static void Connect(OnConnectCallback onConnect, OnConnectFailureCallback onFailure) {
            string error = CheckNodes();
            connected = error == null;
            if(error != null) {
                if(onFailure != null) {
                    onFailure(error);
                }
            } else if(onConnect != null) {
                onConnect();
            }
        }

        public static void Disconnect() {
            connected = false;
        }

        static string CheckNodes() {
            List<KeyValuePair<string, KeyValuePair<string, int>>> added;
            lock(sync) {
                added = new List<KeyValuePair<string, KeyValuePair<string, int>>>(nodes);
            }
            if(added.Count == 0) {
                return "No database node was added";
            }
            foreach(KeyValuePair<string, KeyValuePair<string, int>> node in added) {
                string host = node.Value.Key;
                if(string.IsNullOrEmpty(host)) {
                    return "Database node '" + node.Key + "' has no host";
                }
                IPAddress address;
                if(IPAddress.TryParse(host, out address)) {
                    continue;
                }
                try {
                    if(Dns.GetHostAddresses(host).Length == 0) {
                        return "Host '" + host + "' of database node '" + node.Key + "' has no address";
                    }
                } catch(SocketException e) {
                    return "Host '" + host + "' of database node '" + node.Key + "' does not resolve: " + e.Message;
                } catch(ArgumentException e) {
                    return "Host '" + host + "' of database node '" + node.Key + "' is not valid: " + e.Message;
                }
            }
            return null;
        }
    }
}
