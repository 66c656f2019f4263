/*
 * Exception for friend list operations that carries a FriendError code, which is Unknown when only
 * a message is given. FriendException derives from it and passes its code up through the
 * two-argument constructor.
 */
using System;

namespace uLobby
{
public class FriendListException : ApplicationException
{
    #region Members

    private FriendError _error;
    public  FriendError error {get{return _error;}}

    #endregion

    #region Constructors

    internal FriendListException(string message) : base (message)
    {
        Initialize(FriendError.Unknown);
    }

    internal FriendListException(string message, FriendError error) : base (message)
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
