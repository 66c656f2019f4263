/*
 * Implements account storage on three database buckets: full records keyed by ID value, a
 * name-to-ID index, and a counter for new IDs. Each interface coroutine runs its operation at once
 * through Complete and never yields. The request is therefore finished before the coroutine's
 * first step returns. A failure reaches the request as an AccountException. One raised on purpose
 * keeps its error code, and any other failure is logged and wrapped with the error set to Unknown.
 */
using System;
using System.Collections;
using uGameDB;

namespace uLobby
{
    /// <summary>
    /// Default account storage: records by ID value, a name to ID index and an ID counter, each in
    /// its own database bucket. Failures complete the request with an AccountException.
    /// </summary>
    internal class RiakAccountOperations : IAccountOperations
    {
        /// <summary>
        /// The key in the counters bucket under which the last issued account ID is kept.
        /// </summary>
        private const string CounterKey = "accountID";

        private readonly Bucket _records = new Bucket("uLobby_Accounts");
        /// <summary>
        /// Maps an account name to its AccountID, which lets a lookup by name reach the record
        /// stored under that ID.
        /// </summary>
        private readonly Bucket _names = new Bucket("uLobby_AccountNames");
        private readonly Bucket _counters = new Bucket("uLobby_Counters");

        #region IAccountOperations

        public IEnumerator AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request)
        {
            // The lambda delays the work until Complete can run it inside its try, so storage
            // errors reach the request and do not escape the coroutine.
            Complete(request, () => AddAccount(account));
            yield break;
        }

        public IEnumerator GetAccountCoroutine(AccountID accountID, string accountName, bool exceptionIfInvalid, Request<Account> request)
        {
            Complete(request, () => GetAccount(accountID, accountName, exceptionIfInvalid));
            yield break;
        }

        public IEnumerator GetAccountRecordCoroutine(AccountID accountID, Request<AccountRecord> request)
        {
            Complete(request, () => FindRecord(accountID));
            yield break;
        }

        public IEnumerator GetAccountRecordCoroutine(string name, Request<AccountRecord> request)
        {
            Complete(request, () => FindRecord(name));
            yield break;
        }

        public IEnumerator UpdateAccountCoroutine(IAccount account, AccountUpdate update, Request<Account> request)
        {
            Complete(request, () => UpdateAccount(account, update));
            yield break;
        }

        public IEnumerator GetNewAccountIDCoroutine(Request<AccountID> request)
        {
            Complete(request, () => GetNewAccountID());
            yield break;
        }

        #endregion

        private AccountRecord AddAccount(AccountRecord record)
        {
            AccountID existingID;
            // Only the name index is checked. A record stored under a name that has no index entry
            // would not be detected.
            if (_names.TryGet<AccountID>(record.name, out existingID))
                throw new AccountException("Account name " + record.name + " is already registered", AccountError.NameAlreadyRegistered);

            Log.Debug(LogFlags.Account, "Storing new account ", record);
            // Stores the record under its ID value, then indexes its name, so FindRecord(string)
            // can resolve the name to the ID and then to the record.
            _records.Set(record.id.value, record);
            _names.Set(record.name, record.id);
            return record;
        }

        private Account GetAccount(AccountID accountID, string accountName, bool exceptionIfInvalid)
        {
            // A non-null ID wins, and the name is used only when the ID is null.
            AccountRecord record = accountID != null ? FindRecord(accountID) : FindRecord(accountName);
            if (record != null)
                return new Account(record);

            // With exceptionIfInvalid false, an account that is not found gives a successful
            // request whose result is null.
            if (exceptionIfInvalid)
                throw new AccountException("Account " + (accountID != null ? "with ID " + accountID : "named " + accountName) + " does not exist", AccountError.InvalidAccount);
            return null;
        }

        private Account UpdateAccount(IAccount account, AccountUpdate update)
        {
            AccountRecord record = FindRecord(account.id);
            if (record == null)
                throw new AccountException("Failed updating account with ID " + account.id + ", since it does not exist", AccountError.InvalidAccount);

            // A password change stores a new salted hash built from the new password. A data
            // change replaces the data as a whole. Fields not marked as changed keep their stored
            // values.
            if (StorageLayerUtility.AccountUpdateUtility.isPasswordChanged(update))
                record.passwordHash = new SaltedPasswordHash(StorageLayerUtility.AccountUpdateUtility.GetPassword(update));
            if (StorageLayerUtility.AccountUpdateUtility.IsDataChanged(update))
                record.data = StorageLayerUtility.AccountUpdateUtility.GetData(update);

            Log.Debug(LogFlags.Account, "Updating account ", record);
            // Writes the whole record back under the same ID. The name index is not touched, since
            // the name is not changed here.
            _records.Set(record.id.value, record);
            return new Account(record);
        }

        private AccountID GetNewAccountID()
        {
            long lastID;
            // With no stored counter, counting starts at 0, so the first ID issued is "1". For
            // example, a stored 41 writes 42 and returns ID "42".
            if (!_counters.TryGet<long>(CounterKey, out lastID))
                lastID = 0;

            long newID = lastID + 1;
            _counters.Set(CounterKey, newID);
            return new AccountID(newID.ToString());
        }

        private AccountRecord FindRecord(AccountID accountID)
        {
            AccountRecord record;
            return _records.TryGet<AccountRecord>(accountID.value, out record) ? record : null;
        }

        private AccountRecord FindRecord(string name)
        {
            AccountID accountID;
            // Makes two lookups, one in the name index and one for the record, and gives null if
            // either one misses.
            return _names.TryGet<AccountID>(name, out accountID) ? FindRecord(accountID) : null;
        }

        /// <summary>
        /// Completes the request with the operation's result, or with its failure as an
        /// AccountException (Unknown when the database failed).
        /// </summary>
        private static void Complete<T>(Request<T> request, Func<T> operation)
        {
            T result;
            try
            {
                result = operation();
            }
            catch (AccountException e)
            {
                // An AccountException is passed on as it is, so its error code (for example
                // NameAlreadyRegistered) reaches the caller.
                request.Complete(e);
                return;
            }
            catch (Exception e)
            {
                Log.Error(LogFlags.Account, "Account storage failed, error: ", e.Message);
                // The one-argument constructor sets the error to AccountError.Unknown and keeps
                // only the original message.
                request.Complete(new AccountException(e.Message));
                return;
            }
            // Runs outside the try, so only failures from the operation itself are turned into a
            // failed request.
            request.Complete(result);
        }
    }
}
