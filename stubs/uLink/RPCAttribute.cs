// RPCAttribute: replacement for the outside networking library's (uLink) RPC marker. Marks a method
// the lobby may call by name from a remote peer.
using System;

namespace uLink {
    [AttributeUsage(AttributeTargets.Method)]
    public class RPCAttribute : Attribute {
    }
}
