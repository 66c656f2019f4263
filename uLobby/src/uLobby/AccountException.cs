using System;

namespace uLobby
{
/// <summary>
/// Exception for account failures, carrying an AccountError code.
/// </summary>
public class AccountException : ApplicationException
{
    #region Members

    private AccountError _error;
    public  AccountError error {get{return _error;}}

    #endregion

    #region Constructors

    /// <summary>
    /// With no error given, the error is AccountError.Unknown.
    /// </summary>
    internal AccountException(string message) : base(message)
    {
        Initialize(AccountError.Unknown);
    }

    internal AccountException(string message, AccountError error) : base(message)
    {
        Initialize(error);
    }

    #endregion

    #region Initialization

    private void Initialize(AccountError error)
    {
        _error = error;
    }

    #endregion
}
}
