/*
 * Plays networked matches between the game and a peer that the test drives by hand over TCP,
 * through an in-process MatchServer. StartServer points the multiplayer panel at the server's port
 * before it opens the panel. Peer connects, sends its first line and collects server lines on a
 * background thread. Expect then steps the game until a line with the wanted prefix arrives, so
 * the game keeps running while the test waits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>The game on one side of a duel against the match server stand-in; the test plays the other side over a socket.</summary>
public class NetTests
{
    private sealed class Peer : IDisposable
    {
        private readonly TcpClient client;
        private readonly StreamWriter writer;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Peer(int port, string firstLine)
        {
            client = new TcpClient("127.0.0.1", port);
            NetworkStream stream = client.GetStream();
            // UTF-8 without a byte order mark, "\n" line ends and auto flush, so each Send reaches
            // the server at once as one line.
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
            // Reads until the stream ends. A read error, such as a closed socket, ends the thread
            // quietly, and as a background thread it does not keep the process alive.
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) lines.Add(line);
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            Send(firstLine);
        }

        public void Send(string line) => writer.WriteLine(line);

        /// <summary>Runs game frames until a line starting with prefix arrives; returns it.</summary>
        public string Expect(string prefix)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                // Lines that lack the prefix are taken and dropped, so a later Expect cannot see
                // them.
                while (lines.TryTake(out string line))
                {
                    if (line.StartsWith(prefix)) return line;
                }
                EngineHost.Step();
                Thread.Sleep(1);
            }
            throw new TimeoutException("no line " + prefix);
        }

        public void Dispose() => client.Close();
    }

    private static MatchServer StartServer()
    {
        // Port 0 goes to the server, and its Port is read back for the panel and for the peers.
        MatchServer server = new MatchServer(0);
        Game.Find<SunstoneMultiplayerPanel>().serverPort = server.Port;
        Game.Click("МУЛЬТИПЛЕЕР");
        return server;
    }

    [Fact]
    public void ADuelByCodeTakesHitsAndADeathEndsTheRound()
    {
        Game.Start("Assault");
        using MatchServer server = StartServer();
        Game.Click("СОЗДАТЬ ДУЭЛЬ");
        Game.PumpUntil(() => Game.Shows("код дуэли: "));
        string code = EngineHost.Drawn.First(d => d.text.Contains("код дуэли: ")).text.Split(' ').Last();

        using Peer peer = new Peer(server.Port, "JOIN " + code + " Сокол");
        // START carries the actor number for the peer and the game's display name.
        Assert.Equal("START 2 " + CircleAccount.Service.DisplayName, peer.Expect("START"));
        Assert.Equal("ROUND 1", peer.Expect("ROUND"));
        SunstoneRoundManager rounds = Game.Find<SunstoneRoundManager>();
        Assert.All(Game.FindAll<SunstoneEnemyShooter>(), bot => Assert.False(bot.gameObject.activeInHierarchy));
        peer.Expect("LIVE");
        peer.Expect("POS");

        // POS carries x, y, z and a yaw; the peer's avatar, named after its name, moves to z = -4.
        peer.Send("POS 10 0 -4 180");
        Game.PumpUntil(() => GameObject.Find("Сокол").transform.position.z == -4f);
        peer.Send("HIT 25 0");
        Game.PumpUntil(() => Game.Player().Health == 75);

        // The player goes to z = -10 facing +z, so the peer at (10, 0, -4) stands 6 m straight
        // ahead when the shot is fired.
        Game.Teleport(new Vector3(10f, 0f, -10f), Vector3.forward);
        EngineHost.Press(KeyCode.Mouse0);
        Assert.StartsWith("HIT ", peer.Expect("HIT"));
        Assert.Equal(75, Game.Player().Health);

        int cash = rounds.Cash;
        peer.Send("DIED");
        // The peer's death wins round 1 for the game: OUTCOME 1, one round win and at least 300
        // cash for the kill.
        Assert.StartsWith("OUTCOME 1", peer.Expect("OUTCOME"));
        Assert.Equal(1, rounds.RoundWins);
        Assert.True(rounds.Cash >= cash + 300);
        Assert.True(Game.Shows("▶  Сокол"));

        // The player's own death ends round 2: DIED goes out before OUTCOME, so the other side's
        // round is still live when its kill arrives.
        peer.Expect("ROUND 2");
        peer.Expect("LIVE");
        peer.Send("HIT 500 0");
        peer.Expect("DIED");
        Assert.StartsWith("OUTCOME 0", peer.Expect("OUTCOME"));
    }

    [Fact]
    public void TheJoiningSideFollowsTheHostsRoundsChatsAndReturnsToTheMenuWhenLeft()
    {
        Game.Start("Assault");
        using MatchServer server = StartServer();
        Peer peer = new Peer(server.Port, "HOST Сокол");
        string code = peer.Expect("CODE").Substring(5);
        var codeLabel = EngineHost.Drawn.First(d => d.text == "ВОЙТИ ПО КОДУ");
        // The code field is the last empty drawn control on the join button's row, to its left.
        var field = EngineHost.Drawn.Last(d => d.rect.y == codeLabel.rect.y && d.rect.x < codeLabel.rect.x && d.text == "");
        EngineHost.Click(field.rect.center.x, field.rect.center.y);
        // An unknown code goes first, to check that the error is still shown half a second later.
        EngineHost.Type("x");
        Game.Click("ВОЙТИ ПО КОДУ");
        Game.PumpUntil(() => Game.Shows("ошибка: unknown code x"));
        EngineHost.Run(0.5f);
        Assert.True(Game.Shows("ошибка: unknown code x"));
        EngineHost.Click(field.rect.center.x, field.rect.center.y);
        // One backspace removes the "x" before the real code is typed.
        EngineHost.Press(KeyCode.Backspace);
        EngineHost.Type(code);
        Game.Click("ВОЙТИ ПО КОДУ");
        Assert.Equal("START 1 " + CircleAccount.Service.DisplayName, peer.Expect("START"));
        SunstoneRoundManager rounds = Game.Find<SunstoneRoundManager>();
        Game.PumpUntil(() => rounds.remoteControlled && rounds.RoundIndex == 1);
        Assert.True(Game.Find<SunstoneChat>().suppressBotReplies);

        peer.Send("ROUND 1");
        peer.Send("LIVE");
        Game.PumpUntil(() => rounds.State == SunstoneRoundState.Live);
        int cash = rounds.Cash;
        peer.Send("DIED");
        // OUTCOME 0 is the host's loss, which the joining side records as its own win. It pays 300
        // for the kill plus 1500 for the round and shows the joining side's own banner line.
        peer.Send("OUTCOME 0 ВЫ ПОГИБЛИ — РАУНД ПРОИГРАН");
        Game.PumpUntil(() => rounds.RoundWins == 1);
        Assert.Equal(cash + 300 + 1500, rounds.Cash);
        Assert.EndsWith("\nКОМАНДА ПРОТИВНИКА УНИЧТОЖЕНА", rounds.RoundBanner);
        peer.Send("ROUND 2");
        Game.PumpUntil(() => rounds.RoundIndex == 2 && rounds.State == SunstoneRoundState.Buy);

        peer.Send("CHAT привет");
        Game.PumpUntil(() => Game.Shows("привет"));

        peer.Dispose();
        // Closing the host's connection reloads the scene, so the old manager reads as null and
        // the fresh one is not remote controlled.
        Game.PumpUntil(() => rounds == null);
        EngineHost.Step();
        Assert.True(Game.Shows("ИГРАТЬ"));
        Assert.False(Game.Find<SunstoneRoundManager>().remoteControlled);
    }

    [Fact]
    public void TwoSearchingPlayersArePairedAndFriendsAreAdded()
    {
        Game.Start("Assault");
        using MatchServer server = StartServer();
        var friendLabel = EngineHost.Drawn.First(d => d.text == "ДОБАВИТЬ");
        var field = EngineHost.Drawn.Last(d => d.rect.y == friendLabel.rect.y && d.rect.x < friendLabel.rect.x && d.text == "");
        EngineHost.Click(field.rect.center.x, field.rect.center.y);
        EngineHost.Type("Беркут");
        Game.Click("ДОБАВИТЬ");
        EngineHost.Step();
        Assert.Contains("Беркут", CircleAccount.Service.Friends);
        Assert.True(Game.Shows("• Беркут"));

        // A searcher who quits before pairing is dropped, not paired with the next one.
        new Peer(server.Port, "FIND Гость").Dispose();
        Thread.Sleep(1000);
        Game.Click("НАЙТИ ИГРУ");
        using Peer peer = new Peer(server.Port, "FIND Сокол");
        string start = peer.Expect("START");
        Assert.EndsWith(" " + CircleAccount.Service.DisplayName, start);
        int peerActor = int.Parse(start.Split(' ')[1]);
        // Actors are numbered 1 and 2, so the game's actor is 3 minus the one given to the peer.
        Game.PumpUntil(() => SunstoneNetSession.Current.Actor == 3 - peerActor);
        Assert.Equal("Сокол", SunstoneNetSession.Current.PeerName);
    }
}
