namespace uLobby
{
    /// <summary>
    /// Chat placeholder: the lobby initializes it, and nothing sends or shows chat.
    /// </summary>
    internal static class ChatManager
    {
        internal static void Initialize()
        {
            Log.Debug(LogFlags.Lobby, "Initializing chat manager");
        }
    }
}
