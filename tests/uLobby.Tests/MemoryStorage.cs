/*
 * Implements in-memory account and friend-list storage behind IStorageManager. Accounts are
 * indexed twice, by id value and by name, and both dictionaries point to the same AccountRecord,
 * so a change made through one lookup shows through the other. Friend lists are kept per
 * AccountID. No coroutine yields a value, so each finishes in its first step; most report through
 * RequestUtility on the request they were given.
 */
using System.Collections;
using System.Collections.Generic;
using static uLobby.StorageLayerUtility;

namespace uLobby.Tests
{
    /// <summary>
    /// A caller's own storage, kept in memory and written only with the public surface and
    /// StorageLayerUtility, as code outside the library would be.
    /// </summary>
    public class MemoryStorage : IStorageManager, IAccountOperations, IFriendOperations
    {
        readonly Dictionary<string, AccountRecord> records = new Dictionary<string, AccountRecord>();
        readonly Dictionary<string, AccountRecord> names = new Dictionary<string, AccountRecord>();
        readonly Dictionary<AccountID, FriendListRecord> friendLists = new Dictionary<AccountID, FriendListRecord>();
        int lastID;

        public bool isReadyToUse { get; private set; }

        public void Initialize()
        {
            // Nothing needs setting up; the storage is ready once Initialize is called.
            isReadyToUse = true;
        }

        public IEnumerator AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request)
        {
            // Names are unique: a taken name fails the request with an account exception and
            // stores nothing.
            if (names.ContainsKey(account.name))
            {
                RequestUtility.ThrowException(request, Exceptions.CreateAccountException("Name taken: " + account.name));
                yield break;
            }
            records[account.id.value] = names[account.name] = account;
            RequestUtility.SetResult(request, account);
        }

        public IEnumerator GetAccountCoroutine(AccountID accountID, string accountName, bool exceptionIfInvalid, Request<Account> request)
        {
            AccountRecord record = Find(accountID, accountName);
            // A missing account fails the request only when exceptionIfInvalid is set; otherwise
            // the result is null.
            if (record == null && exceptionIfInvalid)
                RequestUtility.ThrowException(request, Exceptions.CreateAccountException("No account " + accountID));
            else
                RequestUtility.SetResult(request, record == null ? null : CreateAccount(record));
            yield break;
        }

        public IEnumerator GetAccountRecordCoroutine(AccountID accountID, Request<AccountRecord> request)
        {
            RequestUtility.SetResult(request, Find(accountID, null));
            yield break;
        }

        public IEnumerator GetAccountRecordCoroutine(string name, Request<AccountRecord> request)
        {
            RequestUtility.SetResult(request, Find(null, name));
            yield break;
        }

        public IEnumerator UpdateAccountCoroutine(IAccount account, AccountUpdate update, Request<Account> request)
        {
            AccountRecord record = Find(account.id, null);
            // A changed password gets a new SaltedPasswordHash, and data is replaced only when the
            // update marks it changed.
            if (AccountUpdateUtility.isPasswordChanged(update))
                record.passwordHash = new SaltedPasswordHash(AccountUpdateUtility.GetPassword(update));
            if (AccountUpdateUtility.IsDataChanged(update))
                record.data = AccountUpdateUtility.GetData(update);
            RequestUtility.SetResult(request, CreateAccount(record));
            yield break;
        }

        public IEnumerator GetNewAccountIDCoroutine(Request<AccountID> request)
        {
            // Prefix increment: the first id is 'm1', the next 'm2'.
            RequestUtility.SetResult(request, new AccountID("m" + ++lastID));
            yield break;
        }

        public IEnumerator GetFriendListRecordCoroutine(AccountID accountID, Request<FriendListRecord> request)
        {
            FriendListRecord record;
            // An account with no stored list gets a new empty record, which is not kept until
            // SetFriendListRecordCoroutine stores it.
            if (!friendLists.TryGetValue(accountID, out record))
                record = FriendListRecordUtility.CreateFriendListRecord();
            RequestUtility.SetResult(request, record);
            yield break;
        }

        public IEnumerator SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request request)
        {
            // Replaces any earlier list for this account.
            friendLists[accountID] = record;
            yield break;
        }

        AccountRecord Find(AccountID id, string name)
        {
            AccountRecord record;
            // A given id takes precedence; the name is looked up only when id is null.
            return (id != null ? records.TryGetValue(id.value, out record) : names.TryGetValue(name, out record)) ? record : null;
        }
    }
}
