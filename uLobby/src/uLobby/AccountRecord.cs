/*
 * Holds one stored account (its name, salted password hash, ID and raw data bytes) and converts it
 * to and from a uGameDB bit stream. Serialize and Deserialize handle the four fields in the same
 * fixed order, so a change to one must be matched in the other.
 */
using uGameDB;

namespace uLobby
{
public class AccountRecord
{
    #region Members

    public string              name;

    public SaltedPasswordHash passwordHash;

    public AccountID           id;

    public byte[]              data;

    #endregion

    #region Constructors

    internal AccountRecord(string name, SaltedPasswordHash passwordHash, AccountID id, byte[] data)
    {
        this.name         = name;
        this.passwordHash = passwordHash;
        this.id           = id;
        this.data         = data;
    }

    #endregion

    #region (De)Serialization

    /// <summary>
    /// Reads the fields in exactly the order Serialize writes them. If the order differs on either
    /// side, this record and every value read after it from the same stream come out wrong.
    /// </summary>
    internal static object Deserialize(BitStream stream, params object[] context)
    {
        var name         = stream.ReadString();
        var passwordHash = stream.Read<SaltedPasswordHash>();
        var id           = stream.Read<AccountID>();
        var data         = stream.Read<byte[]>();

        return new AccountRecord(name, passwordHash, id, data);
    }

    internal static void Serialize(BitStream stream, object instance, params object[] context)
    {
        var accountRecord = (AccountRecord) instance;

        stream.Write(accountRecord.name);
        stream.Write(accountRecord.passwordHash);
        stream.Write(accountRecord.id);
        stream.Write(accountRecord.data);
    }

    #endregion

    #region Object explicit implementation

    public override string ToString()
    {
        // Leaves out the data bytes, so the text shows identity and hash only.
        return "Name: " + name + ", password hash: [" + passwordHash + "], ID: " + id;
    }

    #endregion
}
}
