namespace uLobby
{
/// <summary>
/// An invitation from one account to another to become friends. Two invitations are equal when
/// their inviter and recipient IDs are.
/// </summary>
public class FriendInvitation
{
    #region Members

    private Account _inviter;
    public  Account inviter {get{return _inviter;}}

    private Account _recipient;
    public  Account recipient {get{return _recipient;}}

    #endregion

    #region Constructors

    internal FriendInvitation(Account inviter, Account recipient)
    {
        _inviter   = inviter;
        _recipient = recipient;
    }

    #endregion

    #region Actions

    /// <summary>
    /// Accepts this invitation; must be called by the recipient's peer
    /// </summary>
    public void Accept()
    {
        FriendManager.SendAcceptInvitation(this);
    }

    /// <summary>
    /// Declines this invitation; must be called by the recipient's peer
    /// </summary>
    public void Decline()
    {
        FriendManager.SendDeclineInvitation(this);
    }

    #endregion

    #region (De)Serialization

    /// <summary>
    /// Network form: inviter, then recipient, matching Serialize.
    /// </summary>
    internal static object Deserialize(uLink.BitStream stream, params object[] context)
    {
        var inviter   = stream.Read<Account>();
        var recipient = stream.Read<Account>();

        return new FriendInvitation(inviter, recipient);
    }

    internal static void Serialize(uLink.BitStream stream, object instance, params object[] context)
    {
        var invitation = (FriendInvitation) instance;

        stream.Write(invitation.inviter);
        stream.Write(invitation.recipient);
    }

    /// <summary>
    /// Database form, in the same order as the network form.
    /// </summary>
    internal static object DeserializeForGameDB(uGameDB.BitStream stream, params object[] context)
    {
        var inviter   = stream.Read<Account>();
        var recipient = stream.Read<Account>();

        return new FriendInvitation(inviter, recipient);
    }

    internal static void SerializeForGameDB(uGameDB.BitStream stream, object instance, params object[] context)
    {
        var invitation = (FriendInvitation) instance;

        stream.Write(invitation.inviter);
        stream.Write(invitation.recipient);
    }

    #endregion

    #region Object explicit implementation

    public static bool operator ==(FriendInvitation invitation1, FriendInvitation invitation2)
    {
        if (object.ReferenceEquals(invitation1, null))
        {
            return object.ReferenceEquals(invitation2, null);
        }
        return invitation1.Equals(invitation2);
    }

    public static bool operator !=(FriendInvitation invitation1, FriendInvitation invitation2)
    {
        return !(invitation1 == invitation2);
    }

    public override bool Equals(object o)
    {
        var other = o as FriendInvitation;
        return !object.ReferenceEquals(other, null) &&
               _inviter.id == other._inviter.id &&
               _recipient.id == other._recipient.id;
    }

    public override int GetHashCode()
    {
        return _inviter.id.GetHashCode() * 397 ^ _recipient.id.GetHashCode();
    }

    public override string ToString()
    {
        return "Inviter: " + _inviter.name + " (ID " + _inviter.id + "), recipient: " + _recipient.name + " (ID " + _recipient.id + ")";
    }

    #endregion
}
}
