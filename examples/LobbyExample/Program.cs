using System;
using System.Diagnostics;
using System.Threading;
using uLobby;

// Plays the engine's part for one lobby, game server or client: makes the frames go, then quits.
//   lobby  <port> <databaseHost> <databasePort> [seconds]   a lobby with the default database storage
//   server <host> <port> [seconds]                           a game server that adds itself to the server registry
//   client <host> <port> [seconds]                           a client that shows what it receives
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3 || (args[0] != "lobby" && args[0] != "server" && args[0] != "client"))
        {
            Console.Error.WriteLine("usage: lobby <port> <databaseHost> <databasePort> [seconds] | server|client <host> <port> [seconds]");
            return 2;
        }

        string role = args[0];
        int seconds = int.Parse(args.Length > (role == "lobby" ? 4 : 3) ? args[role == "lobby" ? 4 : 3] : "0");
        bool running = true;
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; running = false; };

        Lobby.OnPeerConnected += peer => Console.WriteLine("peer connected: " + peer);
        Lobby.OnPeerDisconnected += peer => Console.WriteLine("peer disconnected: " + peer);
        Lobby.OnConnected += () => Console.WriteLine("connected to lobby as " + Lobby.peer);
        Lobby.OnFailedToConnect += error => { Console.WriteLine("failed to connect: " + error); running = false; };
        Lobby.OnDisconnected += () => { Console.WriteLine("disconnected"); running = false; };
        ServerRegistry.OnServerAdded += server => Console.WriteLine("server added: " + server.host + ":" + server.port + " " + server.data.ReadString());
        ServerRegistry.OnServerRemoved += server => Console.WriteLine("server removed: " + server.peer);

        LobbyConnectionError error;
        if (role == "lobby")
        {
            error = Lobby.InitializeLobby(64, int.Parse(args[1]), args[2], int.Parse(args[3]));
            Console.WriteLine("lobby on port " + args[1] + ": " + error + ", database connected: " + Lobby.isConnectedToDatabase);
        }
        else if (role == "server")
        {
            Lobby.OnConnected += () => ServerRegistry.AddServer(7000, "example game server");
            error = Lobby.ConnectAsServer(args[1], int.Parse(args[2]));
        }
        else
        {
            error = Lobby.ConnectAsClient(args[1], int.Parse(args[2]));
        }
        if (error != LobbyConnectionError.NoError)
        {
            Console.WriteLine(role + " failed to start: " + error);
            return 1;
        }

        Stopwatch clock = Stopwatch.StartNew();
        while (running && (seconds == 0 || clock.Elapsed.TotalSeconds < seconds))
        {
            UnityEngine.Engine.RunFrame();
            Thread.Sleep(15);
        }
        UnityEngine.Engine.Quit();
        Console.WriteLine("quit");
        return 0;
    }
}
