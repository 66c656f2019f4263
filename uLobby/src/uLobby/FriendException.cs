/*
 * Friend-specific exception that keeps its own FriendError copy. The new error property hides the
 * base one but holds the same code passed to the base constructor, or Unknown when only a message
 * is given.
 */
namespace uLobby
{
public class FriendException : FriendListException
{
	#region Members

	private FriendError _error;
	public new FriendError error {get{return _error;}}

	#endregion

	#region Constructors

	internal FriendException(string message) : base(message)
	{
		Initialize(FriendError.Unknown);
	}

	internal FriendException(string message, FriendError error) : base(message, error)
	{
		Initialize(error);
	}

	#endregion

	#region Initialization

    private void Initialize(FriendError error)
	{
        _error = error;
	}

    #endregion
}
}
