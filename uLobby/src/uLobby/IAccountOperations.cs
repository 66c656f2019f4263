/*
 * Storage operations that the account manager runs as coroutines, each reporting its result or
 * failure through the Request passed in. Registration calls GetAccountRecordCoroutine by name,
 * then GetNewAccountIDCoroutine, then AddAccountCoroutine.
 */
using System.Collections;
using System.Collections.Generic;

namespace uLobby
{
    public interface IAccountOperations
    {
        IEnumerator AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request);
        IEnumerator GetAccountCoroutine(AccountID accountID, string accountName, bool exceptionIfInvalid, Request<Account> request);
        IEnumerator GetAccountRecordCoroutine(AccountID accountID, Request<AccountRecord> request);
        IEnumerator GetAccountRecordCoroutine(string name, Request<AccountRecord> request);
        IEnumerator UpdateAccountCoroutine(IAccount account, AccountUpdate update, Request<Account> request);
        IEnumerator GetNewAccountIDCoroutine(Request<AccountID> request);
    }
}
