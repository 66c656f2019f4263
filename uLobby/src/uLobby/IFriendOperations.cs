/*
 * Storage coroutines that read and write an account's friend list record, reporting through the
 * Request passed in.
 */
using System.Collections;
using System.Collections.Generic;
using uLink;

namespace uLobby
{
    public interface IFriendOperations
    {
        IEnumerator GetFriendListRecordCoroutine(AccountID accountID, Request<FriendListRecord> request);
        IEnumerator SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request request);
    }
}
