using System.Linq;
using Xunit;

namespace uLobby.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void PeersConnectCallAndDisconnect()
        {
            PeerContext lobby = new PeerContext("lobby"), server = new PeerContext("server"), client = new PeerContext("client");
            int port = lobby.Call<int>(typeof(Remote), nameof(Remote.StartLobby));
            Assert.True(lobby.Saw("LobbyInitialized"));
            Assert.Equal("NoError", server.Call<string>(typeof(Remote), nameof(Remote.ConnectServer), port, ""));
            Assert.Equal("NoError", client.Call<string>(typeof(Remote), nameof(Remote.ConnectClient), port, ""));
            PeerContext.RunUntil(() => server.Saw("Connected 1") && client.Saw("Connected 2"), 5, lobby, server, client);
            Assert.True(lobby.Saw("PeerConnected Server 1") && lobby.Saw("PeerConnected Client 2"));
            PeerContext.Quit(client, server);
            PeerContext.RunUntil(() => lobby.Saw("PeerDisconnected Client 2") && lobby.Saw("PeerDisconnected Server 1"), 5, lobby);
            PeerContext.Quit(lobby);
        }
    }
}
