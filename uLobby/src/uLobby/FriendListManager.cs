/*
 * Adds nothing of its own; all behaviour comes from FriendManager.
 */
namespace uLobby
{
public class FriendListManager : FriendManager
{
}
}
