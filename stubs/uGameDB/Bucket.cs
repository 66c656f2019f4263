// Bucket: replaces an outside database client's (uGameDB) key/value bucket. The store is kept in memory,
// in this process: one table per bucket name, shared by every Bucket of that name and kept across
// Disconnect/Connect. Values are held as bytes written by a type-safe uGameDB.BitStream.
using System;
using System.Collections.Generic;

namespace uGameDB {
    public class Bucket {
        static readonly Dictionary<string, Dictionary<string, byte[]>> store = new Dictionary<string, Dictionary<string, byte[]>>();

        readonly string name;

        public Bucket(string name) {
            if(name == null) {
                throw new ArgumentNullException("name");
            }
            this.name = name;
        }

        /// <summary>False, and value default, when the key is missing.</summary>
        public bool TryGet<T>(string key, out T value) {
            CheckConnected();
            byte[] bytes;
            lock(store) {
                if(!GetTable().TryGetValue(key, out bytes)) {
                    value = default(T);
                    return false;
                }
            }
            value = new BitStream(bytes, true).Read<T>();
            return true;
        }

        public void Set<T>(string key, T value) {
            CheckConnected();
            if(key == null) {
                throw new ArgumentNullException("key");
            }
            BitStream stream = new BitStream(true);
            stream.Write<T>(value);
            lock(store) {
                GetTable()[key] = stream.data;
            }
        }

        Dictionary<string, byte[]> GetTable() {
            Dictionary<string, byte[]> table;
            if(!store.TryGetValue(name, out table)) {
                table = new Dictionary<string, byte[]>();
                store[name] = table;
            }
            return table;
        }

        static void CheckConnected() {
            if(!Database.isConnected) {
                throw new InvalidOperationException("Not connected to database");
            }
        }
    }
}
