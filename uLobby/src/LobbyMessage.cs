/*
 * Builds outgoing lobby messages and parses incoming ones with one header layout: a flags byte, a
 * message-type byte, and the RPC name only when the type is None. After the header the BitStream
 * is positioned at the arguments. Create and Parse both set isTypeSafe only after the flags byte,
 * so the two sides agree on how that first byte is encoded and on how everything after it is
 * encoded. The flags also choose the delivery channel of a created message.
 */
using uLink;
using uLobby;

/// <summary>
/// One lobby message: a header (flags, message type, RPC name for user RPCs) followed by the
/// arguments, all in one BitStream. The flags byte comes first and is never 64, so a plain message
/// is never taken for an encrypted one.
/// </summary>
internal sealed class LobbyMessage {
    /// <summary>
    /// None marks a user RPC, whose name follows in the header; every other value is an internal
    /// message that carries no name.
    /// </summary>
    internal enum MessageType : byte {
        None,
        ConnectRequest,
        ConnectResponse,
        SecurityRequest,
        SecurityResponse,
        UnsecurityRequest,
        UnsecurityResponse
    }

    readonly LobbyMessageFlags flags;
    readonly MessageType type;
    readonly string rpcName;
    readonly BitStream stream;
    /// <summary>
    /// Null for messages built by Create; set to the receiving connection by Parse.
    /// </summary>
    readonly NetConnection connection;
    readonly DeliveryMode channel;

    LobbyMessage(LobbyMessageFlags flags, MessageType type, string rpcName, BitStream stream, NetConnection connection, DeliveryMode channel) {
        this.flags = flags;
        this.type = type;
        this.rpcName = rpcName;
        this.stream = stream;
        this.connection = connection;
        this.channel = channel;
    }

    public static LobbyMessage Create(LobbyMessageFlags flags, string rpcName, MessageType type) {
        BitStream stream = new BitStream(false);
        stream.Write((byte)flags);
        stream.isTypeSafe = (flags & LobbyMessageFlags.TypeUnsafe) == 0;
        stream.Write((byte)type);
        if(type == MessageType.None) {
            stream.Write(rpcName);
        }
        // The Unreliable flag selects DeliveryMode.Unreliable; any other flags go on
        // ReliableInOrder1.
        DeliveryMode channel = (flags & LobbyMessageFlags.Unreliable) != 0 ? DeliveryMode.Unreliable : DeliveryMode.ReliableInOrder1;
        return new LobbyMessage(flags, type, rpcName, stream, null, channel);
    }

    public static LobbyMessage Parse(NetworkBuffer buffer, NetConnection connection, DeliveryMode channel) {
        BitStream stream = new BitStream(buffer.Data, false);
        LobbyMessageFlags flags = (LobbyMessageFlags)stream.ReadByte();
        stream.isTypeSafe = (flags & LobbyMessageFlags.TypeUnsafe) == 0;
        MessageType type = (MessageType)stream.ReadByte();
        // Internal messages get an empty name rather than null, so ToString and GetRpcName do not
        // see null on parsed messages.
        string rpcName = type == MessageType.None ? stream.ReadString() : string.Empty;
        return new LobbyMessage(flags, type, rpcName, stream, connection, channel);
    }

    public BitStream GetStream() {
        return stream;
    }

    public NetConnection GetConnection() {
        return connection;
    }

    public DeliveryMode GetChannel() {
        return channel;
    }

    public bool IsInternal() {
        return type != MessageType.None;
    }

    /// <summary>
    /// Only a set Unencrypted flag marks a message as plain; without it the message counts as
    /// encrypted.
    /// </summary>
    public bool IsEncrypted() {
        return (flags & LobbyMessageFlags.Unencrypted) == 0;
    }

    public string GetRpcName() {
        return rpcName;
    }

    public MessageType GetMessageType() {
        return type;
    }

    public override string ToString() {
        return IsInternal() ? type.ToString() : "\"" + rpcName + "\"";
    }
}
