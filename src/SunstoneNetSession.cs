using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// A two-player match through the match server. Lines from the server are read on a background
/// thread and handled on the main thread. Side 1 runs the rounds and tells side 2, which follows
/// with the outcome and its reason turned round; each side shows the other as a body named after
/// the peer, sends its position, its deaths, chat lines, seats and shells, and sends damage done to
/// the remote body instead of applying it. Nothing here exists in single-player play.
/// </summary>
public sealed class SunstoneNetSession : MonoBehaviour
{
    public static SunstoneNetSession Current { get; private set; }

    public string Status { get; private set; } = "";
    /// <summary>1 for the side that searched or hosted first, 2 for the other; 0 before START.</summary>
    public int Actor { get; private set; }
    public string PeerName { get; private set; } = "";

    private readonly ConcurrentQueue<string> inbox = new ConcurrentQueue<string>();
    private TcpClient client;
    private StreamWriter writer;
    private SunstoneRoundManager rounds;
    private SunstoneMatchManager matchManager;
    private SunstonePlayerHealth playerHealth;
    private SunstoneChat chat;
    private SunstoneVehicleSeat[] seats = new SunstoneVehicleSeat[0];
    private DamageableTarget remoteBody;
    private float nextPositionSend;

    /// <summary>Connects and sends the first line: FIND name, HOST name or JOIN code name.</summary>
    public static SunstoneNetSession Connect(string host, int port, string firstLine)
    {
        if (Current != null) Destroy(Current.gameObject);
        SunstoneNetSession session = new GameObject("Net Session").AddComponent<SunstoneNetSession>();
        Current = session;
        try
        {
            session.client = new TcpClient();
            session.client.Connect(host, port);
            NetworkStream stream = session.client.GetStream();
            session.writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
            new Thread(() => session.ReadLoop(reader)) { IsBackground = true }.Start();
            session.Send(firstLine);
            session.Status = "ожидание соперника...";
        }
        catch (Exception)
        {
            session.Status = "сервер недоступен";
        }
        return session;
    }

    private void ReadLoop(StreamReader reader)
    {
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null) inbox.Enqueue(line);
        }
        catch (Exception)
        {
        }
        inbox.Enqueue("LEFT");
    }

    private void Send(string line)
    {
        try
        {
            writer?.WriteLine(line);
        }
        catch (Exception)
        {
        }
    }

    private static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private void Update()
    {
        while (inbox.TryDequeue(out string line)) Handle(line);

        if (Actor != 0 && playerHealth != null && Time.time >= nextPositionSend)
        {
            // About ten times a second.
            nextPositionSend = Time.time + 0.1f;
            Vector3 p = playerHealth.transform.position;
            Send($"POS {Number(p.x)} {Number(p.y)} {Number(p.z)} {Number(playerHealth.transform.eulerAngles.y)}");
        }
    }

    private void Handle(string line)
    {
        string[] words = line.Split(' ');
        string rest = line.Length > words[0].Length ? line.Substring(words[0].Length + 1) : "";
        switch (words[0])
        {
            case "CODE":
                Status = "код дуэли: " + rest;
                break;
            case "ERROR":
                Status = "ошибка: " + rest;
                break;
            case "START":
                Begin(int.Parse(words[1]), string.Join(" ", words, 2, words.Length - 2));
                break;
            case "LEFT":
                Left();
                break;
            case "ROUND":
                if (Actor == 2) rounds?.NetBeginRound(int.Parse(words[1]));
                break;
            case "LIVE":
                if (Actor == 2) rounds?.NetGoLive();
                break;
            case "OUTCOME":
                if (Actor == 2) rounds?.NetEndRound(words[1] != "1", TurnReason(string.Join(" ", words, 2, words.Length - 2)));
                break;
            case "MATCHEND":
                if (Actor == 2) rounds?.NetFinishMatch(words[1] != "1");
                break;
            case "POS":
                remoteBody?.transform.SetPositionAndRotation(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])), Quaternion.Euler(0f, Number(words[4]), 0f));
                break;
            case "HIT":
                playerHealth?.ApplyDamage(int.Parse(words[1]), playerHealth.transform.position + Vector3.up, remoteBody != null ? remoteBody.gameObject : null);
                break;
            case "DIED":
                // The other player fell: the body goes down and counts as this side's kill.
                if (remoteBody != null && remoteBody.IsAlive)
                {
                    remoteBody.ForceDown();
                    matchManager?.RegisterTargetDefeated(remoteBody);
                }
                break;
            case "CHAT":
                chat?.AddNetworkMessage(PeerName, rest);
                break;
            case "SEAT":
                int seat = int.Parse(words[1]);
                if (seat >= 0 && seat < seats.Length) seats[seat].remoteOccupantActor = words[2] == "1" ? 3 - Actor : 0;
                break;
            case "SHELL":
                // Shown only: no damage on this side.
                SunstoneProjectile.Launch(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])),
                    new Vector3(Number(words[4]), Number(words[5]), Number(words[6])), Number(words[7]), 0, 0f,
                    remoteBody != null ? remoteBody.gameObject : null, null, null);
                break;
        }
    }

    /// <summary>Both sides begin the match through the main menu's own start; bots are switched off.</summary>
    private void Begin(int actor, string peer)
    {
        Actor = actor;
        PeerName = peer;
        Status = "соперник: " + peer;
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        playerHealth = FindAnyObjectByType<SunstonePlayerHealth>();
        chat = FindAnyObjectByType<SunstoneChat>();
        seats = FindObjectsByType<SunstoneVehicleSeat>(FindObjectsSortMode.None);
        Array.Sort(seats, (a, b) => string.CompareOrdinal(a.name, b.name));

        // The director would bring the bots back, and the robot director would send one in.
        foreach (MonoBehaviour director in new MonoBehaviour[] { FindAnyObjectByType<SunstoneBotDirector>(), FindAnyObjectByType<SunstoneEnemyKamikazeDirector>() })
        {
            if (director != null) director.enabled = false;
        }
        foreach (SunstoneEnemyShooter bot in FindObjectsByType<SunstoneEnemyShooter>(FindObjectsSortMode.None)) bot.gameObject.SetActive(false);
        BuildRemoteBody();

        DamageableTarget.NetDamageInterceptor = Intercept;
        SunstoneVehicleSeat.ProjectileFired += OnShell;
        for (int i = 0; i < seats.Length; i++)
        {
            int index = i;
            seats[i].OccupancyChanged += occupied => Send($"SEAT {index} {(occupied ? 1 : 0)}");
        }
        if (matchManager != null) matchManager.PlayerDied += OnLocalDeath;
        if (chat != null)
        {
            chat.MessageSent += OnChat;
            // There is no bot ally in a duel to answer.
            chat.suppressBotReplies = true;
        }
        if (rounds != null)
        {
            rounds.RoundStarted += OnRoundStarted;
            if (actor == 1)
            {
                rounds.RoundWentLive += OnRoundLive;
                rounds.RoundOutcome += OnRoundOutcome;
                rounds.MatchEnded += OnMatchEnded;
            }
            else
            {
                rounds.remoteControlled = true;
            }
        }

        FindAnyObjectByType<SunstoneMultiplayerPanel>()?.SetOpen(false);
        FindAnyObjectByType<SunstoneMainMenu>()?.StartGame();
    }

    private void BuildRemoteBody()
    {
        GameObject body = new GameObject(PeerName);
        body.SetActive(false);
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        GameObject look = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        look.name = "Remote Player Visual";
        Destroy(look.GetComponent<Collider>());
        look.transform.SetParent(body.transform, false);
        look.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        look.transform.localScale = new Vector3(0.7f, 0.9f, 0.7f);
        remoteBody = body.AddComponent<DamageableTarget>();
        remoteBody.targetName = PeerName;
        remoteBody.autoRespawn = false;
        body.AddComponent<SunstoneNetHitReceiver>();
        body.SetActive(true);
    }

    /// <summary>Damage that explosions, grenades or vehicles do to the remote body goes to the other side.</summary>
    private bool Intercept(DamageableTarget target, int amount)
    {
        if (target != remoteBody) return false;
        SendHit(amount, false);
        return true;
    }

    public void SendHit(int damage, bool critical)
    {
        Send($"HIT {damage} {(critical ? 1 : 0)}");
    }

    private void OnLocalDeath() => Send("DIED");

    private void OnChat(string text) => Send("CHAT " + text);

    private void OnShell(SunstoneVehicleSeat seat, Vector3 start, Vector3 velocity, float gravity) =>
        Send($"SHELL {Number(start.x)} {Number(start.y)} {Number(start.z)} {Number(velocity.x)} {Number(velocity.y)} {Number(velocity.z)} {Number(gravity)}");

    private void OnRoundStarted()
    {
        remoteBody?.ResetNow();
        if (Actor == 1) Send("ROUND " + rounds.RoundIndex);
    }

    private void OnRoundLive() => Send("LIVE");

    private void OnRoundOutcome(bool won, string reason)
    {
        // A death that ends the round gets here before OnLocalDeath (the round manager subscribed to
        // PlayerDied first), so DIED is sent first and the other side's kill counts while its round
        // is still live; the later DIED finds the body already down there.
        if (playerHealth != null && !playerHealth.IsAlive) Send("DIED");
        Send($"OUTCOME {(won ? 1 : 0)} {reason.Replace('\n', ' ')}");
    }

    /// <summary>
    /// Side 1's reason as side 2 reads it: a kill and a death change places, and a time-out that side
    /// 1 lost is only a time-out. A captured core reads the same on both sides.
    /// </summary>
    private static string TurnReason(string reason)
    {
        switch (reason)
        {
            case "КОМАНДА ПРОТИВНИКА УНИЧТОЖЕНА": return "ВЫ ПОГИБЛИ — РАУНД ПРОИГРАН";
            case "ВЫ ПОГИБЛИ — РАУНД ПРОИГРАН": return "КОМАНДА ПРОТИВНИКА УНИЧТОЖЕНА";
            case "ВРЕМЯ ВЫШЛО — РАУНД ПРОИГРАН": return "ВРЕМЯ ВЫШЛО";
            default: return reason;
        }
    }

    private void OnMatchEnded() => Send($"MATCHEND {(rounds.PlayerWonMatch ? 1 : 0)}");

    /// <summary>The other player is gone: the networked match ends and the main menu comes back.</summary>
    private void Left()
    {
        bool inMatch = Actor != 0;
        // A server's error stays on the status line: the server closes right after it.
        if (inMatch || !Status.StartsWith("ошибка")) Status = inMatch ? "соперник вышел" : "соединение закрыто";
        Close();
        if (inMatch)
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
    }

    private void Close()
    {
        Actor = 0;
        if (DamageableTarget.NetDamageInterceptor == Intercept) DamageableTarget.NetDamageInterceptor = null;
        SunstoneVehicleSeat.ProjectileFired -= OnShell;
        client?.Close();
        client = null;
        writer = null;
    }

    private void OnDestroy()
    {
        Close();
        if (Current == this) Current = null;
    }
}
