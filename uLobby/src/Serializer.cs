using uLink;

/// <summary>
/// Writes RPC arguments by their runtime types; RpcArgumentReader reads them by the parameter types.
/// </summary>
internal static class Serializer {
    public static void WriteArguments(BitStream stream, object[] args) {
        foreach(object arg in args) {
            stream.WriteObject(arg);
        }
    }
}
