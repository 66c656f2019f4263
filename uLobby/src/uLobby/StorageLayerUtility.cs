/*
 * Public wrappers through which storage back-end code builds accounts, records, invitations and
 * exceptions and finishes the Requests its coroutines receive. Each method forwards to a single
 * constructor or member of another type, so these calls act exactly like their targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using uLink;

namespace uLobby
{
    public static class StorageLayerUtility
    {
        public static FriendInfo CreateFriendInfo(Account account)
        {
            return FriendManager.CreateFriendInfo(account);
        }

        public static Account CreateAccount(AccountRecord record)
        {
            return new Account(record);
        }

        public static Request<AccountRecord> GetAccountRecord(AccountID accountID)
        {
            // Runs through the account manager, so it needs the lobby role and a database
            // connection, and it updates no statistic.
            return AccountManager.Master.GetRecordCoroutine(accountID);
        }

        public static AccountRecord CreateAccountRecord(string name, SaltedPasswordHash passwordHash, AccountID id, byte[] data)
        {
            // Takes a finished hash; the account manager's registration builds one from the plain
            // password with new SaltedPasswordHash(password).
            return new AccountRecord(name, passwordHash, id, data);
        }

        public static FriendInvitation CreateFriendInvitation(Account inviter, Account recipient)
        {
            return new FriendInvitation(inviter, recipient);
        }

        public static class Exceptions
        {
            /// <summary>
            /// Only the message is given here, so the error code is whatever that constructor sets;
            /// the account manager sends a peer the error field of an AccountException and Unknown
            /// for any other exception.
            /// </summary>
            public static AccountException CreateAccountException(string message)
            {
                return new AccountException(message);
            }

            public static FriendException CreateFriendException(string message)
            {
                return new FriendException(message);
            }
        }

        public static class RequestUtility
        {
            /// <summary>
            /// SetResult and ThrowException both end a request through Request.Complete, one with a
            /// value and the other with an exception.
            /// </summary>
            public static void SetResult<T>(Request<T> request, T result)
            {
                request.Complete(result);
            }

            public static void ThrowException(Request request, Exception exception)
            {
                request.Complete(exception);
            }

            /// <summary>
            /// Forwards an error from otherRequest into thisRequest. The returned bool comes
            /// straight from Request.Fail.
            /// </summary>
            public static bool PropagateException(Request thisRequest, Request otherRequest)
            {
                // The account manager stops its coroutine when this returns true and otherwise
                // goes on to read the other request's result.
                return otherRequest.Fail(thisRequest);
            }
        }

        public static class FriendListRecordUtility
        {
            public static FriendListRecord CreateFriendListRecord()
            {
                return new FriendListRecord();
            }

            public static IEnumerable<AccountID> GetFriendIDs(FriendListRecord record)
            {
                return record.GetFriendAccountIds();
            }

            public static IEnumerable<AccountID> GetInviterIDs(FriendListRecord record)
            {
                return record.GetInvitationIds();
            }

            public static void AddFriend(FriendListRecord record, FriendInfo info)
            {
                record.AddFriend(info);
            }

            public static void AddFriendInvitation(FriendListRecord record, FriendInvitation invitation)
            {
                record.AddInvitation(invitation);
            }
        }

        public static class AccountUpdateUtility
        {
            /// <summary>
            /// For updates built by the account manager's _RPCUpdateAccount, newPassword and
            /// dataBytes are null whenever their flag is false, so check the flag before reading
            /// them.
            /// </summary>
            public static bool isPasswordChanged(AccountUpdate update)
            {
                return update.hasPassword;
            }

            public static string GetPassword(AccountUpdate update)
            {
                return update.newPassword;
            }

            public static bool IsDataChanged(AccountUpdate update)
            {
                return update.hasData;
            }

            public static byte[] GetData(AccountUpdate update)
            {
                return update.dataBytes;
            }
        }
    }
}
