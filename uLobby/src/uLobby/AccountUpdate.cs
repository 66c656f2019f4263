/*
 * Collects an optional password change and an optional data change for an account. Each value is
 * paired with a flag that records whether it was set. The public setters store the value and raise
 * its flag, Validate rejects a flagged null value, and IsUnchanged reports when neither flag is
 * raised.
 */
using System;

namespace uLobby
{
public struct AccountUpdate
{
    #region Members

    internal string   newPassword;
    internal bool     hasPassword;

    internal byte[]   dataBytes;
    internal bool     hasData;

    internal bool IsUnchanged()
    {
        // True for a freshly constructed update where neither setter has been called.
        return (!hasPassword && !hasData);
    }

    #endregion

    #region Public properties

    /// <summary>Update account password</summary>
    public string password
    {
        set
        {
            newPassword = value;
            hasPassword = true;
        }
    }

    /// <summary>Update account data</summary>
    public object[] data
    {
        set
        {
            Check.Argument(value != null, "data");

            // Account data is stored already serialized, so ToString has to decode it again for
            // display.
            dataBytes = Common.SerializeAccountData(value);
            hasData   = true;
        }
    }

    #endregion

    #region Validation

    internal void Validate()
    {
        // Assigning null through the password setter still raises the flag, so the null is
        // rejected here rather than in the setter.
        if (hasPassword && newPassword == null)
        {
            throw new InvalidOperationException("Password cannot be null in account update");
        }

        if (hasData && dataBytes == null)
        {
            throw new InvalidOperationException("Data cannot be null in account update");
        }
    }

    #endregion

    #region Object explicit implementation

    public override string ToString()
    {
        return "AccountUpdate {password: " + (hasPassword ? "<changed>" : "<unchanged>") +
               ", data: " + (hasData ? Common.DeserializeAccountData(dataBytes).FormatEnumeration() : "<unchanged>") + "}";
    }

    #endregion
}
}
