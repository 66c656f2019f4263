namespace uLobby
{
    /// <summary>
    /// The lobby initializes the chat manager at start; nothing sends or shows chat.
    /// </summary>
    internal static class ChatManager
    {
        internal static void Initialize()
        {
            Log.Debug(LogFlags.Lobby, "Initializing chat manager");
        }
    }
}
