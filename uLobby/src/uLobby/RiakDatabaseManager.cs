using uGameDB;

namespace uLobby
{
    /// <summary>
    /// Default storage manager, used when the lobby is initialized with a database URL and port.
    /// Ready once the database client is connected.
    /// </summary>
    internal class RiakDatabaseManager : IStorageManager
    {
        public bool isReadyToUse
        {
            get { return Database.isConnected; }
        }

        public void Initialize()
        {
            // Adds the node and connects; the lobby starts its systems once connected.
            Lobby.ConnectToDatabase();
        }
    }
}
