/*
 * Runs a round-based match on top of SunstoneMatchManager. It switches off the manager's own round
 * logic, listens to its kill, death and objective events, and moves through the Buy, Live,
 * RoundOver and MatchOver states on timers. It also keeps the player's cash, with kill, win and
 * loss-streak payouts clamped to a maximum. When a main menu is present, the match waits for
 * StartMatch. With remoteControlled set, Update only counts the timer down, and state changes
 * arrive through the Net methods. An enabled defuse mode handles its own timeout, kills and
 * deaths, and ends rounds through EndRoundFromMode.
 */
using System;
using UnityEngine;

// Матч в стиле counter-strike: раунды до roundsToWinMatch побед.
// Фазы: закупка (3 с) -> бой -> результат раунда (5 с) -> новый раунд.
public sealed class SunstoneRoundManager : MonoBehaviour
{
    [Header("Правила")]
    public int roundsToWinMatch = 5; // первый доберёт этот счёт — выиграл матч
    /// <summary>
    /// Checked after each round-over delay along with the win count: reaching this round index ends
    /// the match even if neither side has reached roundsToWinMatch.
    /// </summary>
    public int maxRounds = 9;        // предохранитель от бесконечного матча при ничьих
    public float firstBuyTime = 4f;
    public float buyTime = 3f;
    public float roundOverTime = 5f;
    /// <summary>
    /// Passed to the match manager's clock at the start of each round and again when the round goes
    /// live.
    /// </summary>
    public float roundTimeLimit = 150f; // 2.5 мин

    [Header("Экономика ($)")]
    public int startCash = 800;
    public int killReward = 300;
    public int headshotBonus = 100;
    public int roundWinReward = 1500;
    public int roundLossBase = 900;
    public int roundLossStreakBonus = 200;
    public int maxCash = 16000;
    public int objectiveCashBonus = 500;

    /// <summary>
    /// A one-time static flag that another component can set; the next kill that happens during
    /// Live reads it, clears it, and pays no kill reward.
    /// </summary>
    public static bool SuppressNextKillReward;

    public SunstoneRoundState State { get; private set; }
    public int RoundIndex { get; private set; }
    public int RoundWins { get; private set; }
    public int RoundLosses { get; private set; }
    public int Cash { get; private set; }
    public float StateTimer { get; private set; }
    public bool PlayerWonMatch { get; private set; }
    public bool MatchFinished => State == SunstoneRoundState.MatchOver;

    public event Action MatchEnded;
    public event Action RoundStarted;
    public event Action<bool, string> RoundOutcome;
    public string RoundBanner { get; private set; } = "";

    private SunstoneMatchManager matchManager;
    private SunstonePlayerHealth playerHealth;
    private SunstonePlayerController playerController;
    private SunstoneWeapon weapon;
    private SunstoneObjective objective;
    private SunstoneDefuseMatch defuseMatch;
    private SunstoneEnemyShooter[] enemyShooters;
    private SunstoneTargetPatrol[] patrols;
    private SunstoneBotAgent[] botAgents;
    private bool matchStarted; // матч ждёт первого входа на тренировочную площадку
    /// <summary>
    /// When set, the host's value replaces the local round tally in FinishMatch.
    /// </summary>
    private bool? forcedMatchOutcome; // исход матча, присланный хостом
    public bool remoteControlled; // матчем управляет сеть: раунды/экономику не трогаем
    private int lossStreak;
    /// <summary>
    /// Records whether the events were subscribed, so OnDestroy unsubscribes only in that case.
    /// </summary>
    private bool subscribed;

    private void Awake()
    {
        // A manager on the same object comes first; otherwise any manager in the scene is used.
        matchManager = GetComponent<SunstoneMatchManager>();

        if (matchManager == null)
        {
            matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        }
    }

    private void Start()
    {
        playerHealth = FindAnyObjectByType<SunstonePlayerHealth>();
        playerController = FindAnyObjectByType<SunstonePlayerController>();
        weapon = FindAnyObjectByType<SunstoneWeapon>();
        objective = FindAnyObjectByType<SunstoneObjective>();
        defuseMatch = FindAnyObjectByType<SunstoneDefuseMatch>();
        enemyShooters = FindObjectsByType<SunstoneEnemyShooter>(FindObjectsInactive.Exclude);
        patrols = FindObjectsByType<SunstoneTargetPatrol>(FindObjectsInactive.Exclude);
        botAgents = FindObjectsByType<SunstoneBotAgent>(FindObjectsInactive.Exclude);

        if (matchManager != null)
        {
            // Makes the match manager skip its own timeout and win checks, so rounds end only
            // here.
            matchManager.externalRoundControl = true;
            matchManager.EnemyKilled += OnEnemyKilled;
            matchManager.PlayerDied += OnPlayerDied;
            matchManager.ObjectiveSecured += OnObjectiveSecured;
            subscribed = true;
        }

        if (playerHealth != null)
        {
            // Turns off automatic respawns so the player and targets come back only when
            // BeginRound calls Respawn and ResetNow.
            playerHealth.autoRespawn = false;
        }

        // The target list is the manager's Awake snapshot, which is already filled because Awake
        // runs before Start.
        var targetsList = matchManager != null ? matchManager.AllTargets() : new DamageableTarget[0];

        foreach (var target in targetsList)
        {
            target.autoRespawn = false;
        }

        // Матч стартует только после первого входа на тренировочную площадку:
        // иначе раунд кончится или пройдёт незаметно, пока игрок ещё в меню.
        SunstoneGameState.MatchStarted = false;

        // Cash and the match inventory are reset once per match; rounds only reset the round
        // inventory.
        Cash = startCash;
        SunstoneMatchInventory.ResetMatch();
        RoundIndex = 0;

        // В главном меню враги не должны стрелять: матч начнётся при первом входе
        // на тренировочную площадку.
        if (FindAnyObjectByType<SunstoneMainMenu>() != null)
        {
            // With a menu present, enemies stay disabled and the match waits for StartMatch.
            SetEnemiesActive(false);
        }
        else
        {
            StartMatch();
        }
    }

    // Запуск матча: вызывается при первом входе на тренировочную площадку.
    public void StartMatch()
    {
        // Later calls do nothing, so the match starts only once.
        if (matchStarted)
        {
            return;
        }

        matchStarted = true;
        SunstoneGameState.MatchStarted = true;
        BeginRound();
    }

    private void OnDestroy()
    {
        if (subscribed && matchManager != null)
        {
            matchManager.EnemyKilled -= OnEnemyKilled;
            matchManager.PlayerDied -= OnPlayerDied;
            matchManager.ObjectiveSecured -= OnObjectiveSecured;
        }
    }

    private void Update()
    {
        if (!matchStarted)
        {
            return; // матч ещё не начался: ждём первого входа на тренировочную площадку
        }

        // The timer counts down even in networked mode, so countdowns on screen keep moving
        // between host packets.
        StateTimer = Mathf.Max(0f, StateTimer - Time.deltaTime);
        if (remoteControlled)
        {
            return; // сетевой режим: переходы вперёд приходят пакетами хоста
        }

        switch (State)
        {
            case SunstoneRoundState.Buy:
                if (StateTimer <= 0f)
                {
                    GoLive();
                }
                break;

            case SunstoneRoundState.Live:
                // В режиме разминирования истечение времени обрабатывает сам режим.
                if (DefuseModeActive)
                {
                    if (matchManager != null && matchManager.RoundTimeRemaining <= 0f)
                    {
                        // In defuse mode the timeout goes to the mode, which decides the outcome
                        // instead of a forced loss.
                        defuseMatch.HandleRoundTimeout();
                    }
                }
                else if (matchManager != null && matchManager.RoundTimeRemaining <= 0f)
                {
                    // In the default mode, running out of time loses the round.
                    EndRound(false, "ВРЕМЯ ВЫШЛО — РАУНД ПРОИГРАН");
                }

                break;

            case SunstoneRoundState.RoundOver:
                if (StateTimer <= 0f)
                {
                    // Example: at 5:2 the match ends because one side reached roundsToWinMatch; at
                    // 4:4 it goes on to round 9, after which maxRounds ends it.
                    if (RoundWins >= roundsToWinMatch || RoundLosses >= roundsToWinMatch || RoundIndex >= maxRounds)
                    {
                        FinishMatch();
                    }
                    else
                    {
                        BeginRound();
                    }
                }
                break;
        }
    }

    private void BeginRound()
    {
        // RoundIndex is 1-based: the first call makes it 1.
        RoundIndex++;
        State = SunstoneRoundState.Buy;
        // The buy times are capped at 4 s and 3 s each round, even if they were set higher in the
        // Inspector.
        firstBuyTime = Mathf.Min(firstBuyTime, 4f);
        buyTime = Mathf.Min(buyTime, 3f);
        // The first round gets the longer buy window; later rounds get buyTime.
        StateTimer = RoundIndex == 1 ? firstBuyTime : buyTime;
        SunstoneGameState.BuyPhase = true;
        RoundBanner = "";
        SunstoneMatchInventory.ResetRound();

        playerHealth?.Respawn();

        if (matchManager != null)
        {
            foreach (var target in matchManager.AllTargets())
            {
                if (target != null)
                {
                    target.ResetNow();
                }
            }

            // The clock is reset here and again in GoLive, so time spent buying does not count
            // against the live limit.
            matchManager.ResetRoundClock(roundTimeLimit);
            matchManager.SetStatus($"РАУНД {RoundIndex} — ЗАКУПКА");
        }

        objective?.ResetObjective();
        // Enemies stay disabled through the buy phase and are turned on in GoLive.
        SetEnemiesActive(false);
        SetEnemyPatrolsActive(false);
        weapon?.RestockAmmo();
        SunstoneAudio.Play2D("round_start", 0.7f, 1f);
        RoundStarted?.Invoke();
    }

    private void GoLive()
    {
        State = SunstoneRoundState.Live;
        SunstoneGameState.BuyPhase = false;
        SunstoneGameState.UiOpen = false;
        SunstonePlayerController.LockCursor(true);
        SetEnemiesActive(true);
        SunstoneAudio.Play2D("round_live", 0.7f, 1f);
        matchManager?.SetStatus($"РАУНД {RoundIndex} — БОЙ");
        matchManager?.ResetRoundClock(roundTimeLimit);
        // RoundWentLive is declared just below.
        RoundWentLive?.Invoke();
    }

    public event Action RoundWentLive;

    private void OnEnemyKilled(DamageableTarget target)
    {
        // Kills outside Live are ignored entirely: no cash, no round end, and the suppress flag is
        // not cleared.
        if (State != SunstoneRoundState.Live)
        {
            return;
        }

        // The flag is read and cleared together, so it covers only one kill.
        var suppressed = SuppressNextKillReward;
        SuppressNextKillReward = false;

        if (DefuseModeActive)
        {
            // In defuse mode only kills of the player's enemies pay, and the mode decides when the
            // round ends.
            if (!suppressed && defuseMatch.IsPlayerEnemy(target))
            {
                // LastHitCritical reflects the most recent RegisterHit; with default values a
                // headshot kill pays 300 + 100 = 400.
                var bonus = killReward + (matchManager != null && matchManager.LastHitCritical ? headshotBonus : 0);
                AddCash(bonus);
            }

            return;
        }

        if (!suppressed)
        {
            var bonus = killReward + (matchManager != null && matchManager.LastHitCritical ? headshotBonus : 0);
            AddCash(bonus);
        }

        // Killing every tracked target wins the round, except in networked mode, where the host
        // decides.
        if (!remoteControlled && matchManager != null && matchManager.AliveTargets() == 0)
        {
            EndRound(true, "КОМАНДА ПРОТИВНИКА УНИЧТОЖЕНА");
        }
    }

    private void OnPlayerDied()
    {
        if (DefuseModeActive)
        {
            // In defuse mode the death is left to the mode.
            return;
        }

        if (!remoteControlled && State == SunstoneRoundState.Live)
        {
            EndRound(false, "ВЫ ПОГИБЛИ — РАУНД ПРОИГРАН");
        }
    }

    private void OnObjectiveSecured(SunstoneObjective securedObjective)
    {
        if (DefuseModeActive)
        {
            return;
        }

        if (State == SunstoneRoundState.Live)
        {
            // The bonus is paid even in networked mode; only the round ending is skipped there.
            AddCash(objectiveCashBonus);

            if (!remoteControlled)
            {
                EndRound(true, "ЯДРО ЗАХВАЧЕНО");
            }
        }
    }

    private void EndRound(bool won, string reason)
    {
        // No state check is made here; callers guard against ending a round twice.
        State = SunstoneRoundState.RoundOver;
        StateTimer = roundOverTime;
        SetEnemiesActive(false);
        SunstoneAudio.Play2D(won ? "round_win" : "round_lose", 0.75f, 1f);

        if (won)
        {
            RoundWins++;
            lossStreak = 0;
            AddCash(roundWinReward);
            RoundBanner = $"РАУНД ВЫИГРАН  ({RoundWins}:{RoundLosses})\n{reason}";
        }
        else
        {
            RoundLosses++;
            lossStreak++;
            // The loss payout grows with the streak and is capped: losses 1, 2 and 3 pay 900, 1100
            // and 1300, and the fifth loss onward pays 1700.
            AddCash(roundLossBase + roundLossStreakBonus * Mathf.Min(lossStreak - 1, 4));
            RoundBanner = $"РАУНД ПРОИГРАН  ({RoundWins}:{RoundLosses})\n{reason}";
        }

        // The newline is replaced so the two-line banner fits the single-line match status.
        matchManager?.SetStatus(RoundBanner.Replace("\n", " — "));
        RoundOutcome?.Invoke(won, reason);
    }

    private void FinishMatch()
    {
        State = SunstoneRoundState.MatchOver;
        // The host's forced outcome takes priority. Otherwise a tie in rounds counts as a loss,
        // because the check is a strict greater-than.
        PlayerWonMatch = forcedMatchOutcome ?? RoundWins > RoundLosses;
        SunstoneGameState.BuyPhase = false;
        SetEnemiesActive(false);
        RoundBanner = PlayerWonMatch ? "ПОБЕДА В МАТЧЕ" : "ПОРАЖЕНИЕ В МАТЧЕ";
        SunstoneAudio.Play2D(PlayerWonMatch ? "round_win" : "round_lose", 0.9f, 1f);
        matchManager?.SetStatus(RoundBanner);
        SunstonePlayerController.LockCursor(false);
        MatchEnded?.Invoke();
    }

    public void AddCash(int amount)
    {
        // Clamps the result to 0..maxCash, so a negative amount can take cash away but never below
        // zero.
        Cash = Mathf.Clamp(Cash + amount, 0, maxCash);
    }

    public bool TrySpendCash(int amount)
    {
        // Rejects negative amounts and amounts larger than the cash held; nothing changes on
        // failure.
        if (amount < 0 || Cash < amount)
        {
            return false;
        }

        Cash -= amount;
        return true;
    }

    public bool BuyAllowed => matchStarted && State == SunstoneRoundState.Buy;
    public bool MatchStarted => matchStarted;

    /// <summary>
    /// Looks for the defuse mode again on each read while none has been found, and counts it only
    /// while it is enabled.
    /// </summary>
    public bool DefuseModeActive
    {
        get
        {
            if (defuseMatch == null)
            {
                defuseMatch = FindAnyObjectByType<SunstoneDefuseMatch>();
            }

            return defuseMatch != null && defuseMatch.enabled;
        }
    }

    /// <summary>
    /// Ignored in networked mode; otherwise it ends a round that is in either Buy or Live.
    /// </summary>
    public void EndRoundFromMode(bool won, string reason)
    {
        if (remoteControlled)
        {
            return;
        }

        if (State == SunstoneRoundState.Live || State == SunstoneRoundState.Buy)
        {
            EndRound(won, reason);
        }
    }

    // Сетевые методы: вызываются по пакетам, которые прислал хост.
    // При remoteControlled локальные триггеры состояние раунда не меняют.
    public void NetBeginRound(int roundIndex)
    {
        matchStarted = true;
        SunstoneGameState.MatchStarted = true;
        // BeginRound adds 1, so the host's round 3 becomes 2 here and then 3; values of 1 or less
        // give round 1.
        RoundIndex = Mathf.Max(0, roundIndex - 1); // BeginRound сам прибавит 1
        BeginRound();
    }

    public void NetGoLive()
    {
        // Goes live only from Buy, so a repeated packet does nothing.
        if (State == SunstoneRoundState.Buy)
        {
            GoLive();
        }
    }

    public void NetEndRound(bool won, string reason)
    {
        if (State == SunstoneRoundState.Live || State == SunstoneRoundState.Buy)
        {
            EndRound(won, reason);
        }
    }

    public void NetFinishMatch(bool won)
    {
        // Stored before FinishMatch so the host's result is used; if the match is already over,
        // PlayerWonMatch is not recomputed.
        forcedMatchOutcome = won;

        if (State != SunstoneRoundState.MatchOver)
        {
            FinishMatch();
        }
    }

    private void SetEnemiesActive(bool active)
    {
        // Looks up enemies again if none were found earlier, so ones that appear later can still
        // be toggled.
        if (enemyShooters == null || enemyShooters.Length == 0)
        {
            enemyShooters = FindObjectsByType<SunstoneEnemyShooter>(FindObjectsInactive.Exclude);
        }

        if (enemyShooters != null)
        {
            foreach (var shooter in enemyShooters)
            {
                if (shooter != null)
                {
                    shooter.enabled = active;
                }
            }
        }

        if (botAgents == null || botAgents.Length == 0)
        {
            botAgents = FindObjectsByType<SunstoneBotAgent>(FindObjectsInactive.Exclude);
        }

        if (botAgents != null)
        {
            foreach (var bot in botAgents)
            {
                if (bot != null)
                {
                    bot.enabled = active;
                }
            }
        }

        // Patrols are always disabled, whatever the active value.
        if (patrols != null)
        {
            foreach (var patrol in patrols)
            {
                if (patrol != null)
                {
                    patrol.enabled = false; // враги не патрулируют
                }
            }
        }
    }

    /// <summary>
    /// Disables every patrol found in Start, whatever the active value.
    /// </summary>
    private void SetEnemyPatrolsActive(bool active)
    {
        if (patrols == null)
        {
            return;
        }

        foreach (var patrol in patrols)
        {
            if (patrol != null)
            {
                patrol.enabled = false; // враги не патрулируют
            }
        }
    }
}
