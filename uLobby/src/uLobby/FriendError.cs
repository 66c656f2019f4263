/*
 * Byte-sized friend failure codes, implicitly numbered zero and one.
 */
using uLink;

namespace uLobby
{
    public enum FriendError : byte
    {
        AlreadyFriends,

        Unknown
    }
}
