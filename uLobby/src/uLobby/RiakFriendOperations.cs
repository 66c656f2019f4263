using System.Collections;
using uGameDB;

namespace uLobby
{
    /// <summary>
    /// Default friend list storage: one FriendListRecord per account ID in a database bucket, in its
    /// database form (IDs only). Loaded records are kept in the friend manager's in-memory table.
    /// </summary>
    internal class RiakFriendOperations : IFriendOperations
    {
        private readonly Bucket _friendLists = new Bucket("uLobby_FriendLists");

        public IEnumerator GetFriendListRecordCoroutine(AccountID accountID, Request<FriendListRecord> request)
        {
            FriendListRecord record;
            if (FriendManager.TryGetFriendListRecord(accountID, out record))
            {
                request.Complete(record);
                yield break;
            }

            // A missing record is an empty friend list
            if (!_friendLists.TryGet<FriendListRecord>(accountID.value, out record))
                record = new FriendListRecord();

            Request accountsRequest = record.CreateFriendAccountsRequest(accountID);
            yield return accountsRequest.WaitUntilDone();
            if (accountsRequest.Fail(request))
                yield break;

            Log.Debug(LogFlags.Friend, "Loaded friend list record ", record, " of account with ID ", accountID);
            FriendManager.SetFriendListRecord(accountID, record);
            request.Complete(record);
        }

        public IEnumerator SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request request)
        {
            Log.Debug(LogFlags.Friend, "Storing friend list record ", record, " of account with ID ", accountID);
            _friendLists.Set(accountID.value, record);
            yield break;
        }
    }
}
