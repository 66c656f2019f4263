namespace uLobby
{
    /// <summary>
    /// Handed to an RPC whose last parameter asks for it.
    /// </summary>
    public class LobbyMessageInfo
    {
        private LobbyPeer _sender;
        public LobbyPeer sender { get { return _sender; } }

        internal LobbyMessageInfo(LobbyPeer sender)
        {
            _sender = sender;
        }
    }
}
