// Stand-in for the game's match server: pairs players by search or by duel code over TCP on 127.0.0.1 and passes every line of one to the other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public sealed class MatchServer : IDisposable
{
    private sealed class Player
    {
        public TcpClient client;
        public StreamWriter writer;
        public string name;
        public Player peer;
        public readonly TaskCompletionSource<bool> paired = new TaskCompletionSource<bool>();

        public void Send(string line)
        {
            lock (this)
            {
                try { writer.WriteLine(line); }
                catch (Exception) { }
            }
        }
    }

    private readonly TcpListener listener;
    private readonly object gate = new object();
    private readonly Dictionary<string, Player> hosts = new Dictionary<string, Player>();
    private readonly Random random = new Random();
    private Player searching;

    public MatchServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task.Run(AcceptLoop);
    }

    public int Port { get; }

    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5072;
        using MatchServer server = new MatchServer(port);
        Console.WriteLine("Match server on 127.0.0.1:" + server.Port);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        NetworkStream stream = client.GetStream();
        StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
        Player player = new Player { client = client, writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
        try
        {
            if (!Join(player, await reader.ReadLineAsync()))
            {
                client.Close();
                return;
            }
            string line;
            // Read while waiting too, so a player who closes before pairing is dropped by Leave.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                await player.paired.Task;
                player.peer.Send(line);
            }
        }
        catch (Exception)
        {
        }
        Leave(player);
        client.Close();
    }

    /// <summary>Handles the first line: FIND name, HOST name or JOIN code name.</summary>
    private bool Join(Player player, string first)
    {
        string[] words = (first ?? "").Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string command = words.Length > 0 ? words[0] : "";
        lock (gate)
        {
            switch (command)
            {
                case "FIND" when words.Length >= 2:
                    player.name = string.Join(" ", words, 1, words.Length - 1);
                    if (searching == null)
                    {
                        searching = player;
                    }
                    else
                    {
                        Pair(searching, player);
                        searching = null;
                    }
                    return true;
                case "HOST" when words.Length >= 2:
                    player.name = string.Join(" ", words, 1, words.Length - 1);
                    string code;
                    do { code = random.Next(0, 1000000).ToString("000000"); } while (hosts.ContainsKey(code));
                    hosts[code] = player;
                    player.Send("CODE " + code);
                    return true;
                case "JOIN" when words.Length >= 3:
                    if (!hosts.Remove(words[1], out Player host))
                    {
                        player.Send("ERROR unknown code " + words[1]);
                        return false;
                    }
                    player.name = words[2];
                    Pair(host, player);
                    return true;
                default:
                    player.Send("ERROR expected FIND name, HOST name or JOIN code name");
                    return false;
            }
        }
    }

    private static void Pair(Player first, Player second)
    {
        first.peer = second;
        second.peer = first;
        first.Send("START 1 " + second.name);
        second.Send("START 2 " + first.name);
        first.paired.TrySetResult(true);
        second.paired.TrySetResult(true);
    }

    private void Leave(Player player)
    {
        lock (gate)
        {
            if (searching == player) searching = null;
            foreach (var pair in new List<KeyValuePair<string, Player>>(hosts))
            {
                if (pair.Value == player) hosts.Remove(pair.Key);
            }
        }
        player.paired.TrySetResult(false);
        if (player.peer != null)
        {
            player.peer.Send("LEFT");
            player.peer.client.Close();
        }
    }

    public void Dispose() => listener.Stop();
}
