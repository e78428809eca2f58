/*
 * Runs a bomb-defuse round mode on top of a separate round manager. It subscribes to
 * SunstoneRoundManager's start, live and outcome events, splits the player and the bots into two
 * teams each round, hands the bomb to a carrier, and each frame advances planting, the bomb
 * countdown, defusing, and the elimination and timeout checks. BombState is the central shared
 * state, and most ticks branch on whether it is Planted or Defusing versus a pre-plant state. A
 * round ends through EndFor, which marks it resolved and reports a win or loss from the player's
 * side. LateUpdate steers the bot carrier and the bot defuser, and OnGUI draws a top-centre panel
 * from the same state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public sealed class SunstoneDefuseMatch : MonoBehaviour
{
    private const float PlantSeconds = 3.6f;
    /// <summary>
    /// Bots add only 0.82 of each frame's time to the defuse, so a bot needs about 5 / 0.82 ≈ 6.1 s
    /// against the player's 5 s.
    /// </summary>
    private const float DefuseSeconds = 5.0f;
    private const float BombSeconds = 40f;
    /// <summary>
    /// Checked on the flat XZ plane by IsInSite, and also used as the radius of the trigger spheres
    /// made by EnsureSiteTrigger.
    /// </summary>
    private const float SiteRadius = 5.2f;
    private const string BombResourcePath = "Sunstone/DefuseBomb";
    private static readonly Vector3 SiteA = new Vector3(22f, 1.76f, 26f);
    private static readonly Vector3 SiteB = new Vector3(-25f, 0.18f, 8f);
    /// <summary>
    /// SpawnFor indexes these pools modulo their length, so slot 6 wraps back to slot 0; slot 0 of
    /// each pool is the player's spawn for that team.
    /// </summary>
    private static readonly Vector3[] AttackerSpawns =
    {
        new Vector3(-12f, 0f, -34f), new Vector3(-6f, 0f, -36f), new Vector3(2f, 0f, -35f), new Vector3(8f, 0f, -33f),
        new Vector3(-18f, 0f, -28f), new Vector3(15f, 0f, -30f)
    };
    /// <summary>
    /// Two of these points take SiteA's height, but SpawnFor replaces y with the ground height
    /// whenever its downward raycast hits.
    /// </summary>
    private static readonly Vector3[] DefenderSpawns =
    {
        new Vector3(6f, 0f, 36f), new Vector3(14f, 0f, 35f), new Vector3(20f, SiteA.y, 27f), new Vector3(27f, SiteA.y, 25f),
        new Vector3(-26f, 0f, 12f), new Vector3(-18f, 0f, 14f)
    };

    /// <summary>
    /// combatants holds the player and the bots for the alive counts and carrier searches;
    /// botTargets holds only bots, sorted by name, for team assignment.
    /// </summary>
    private readonly List<SunstoneCombatant> combatants = new List<SunstoneCombatant>();
    private readonly List<DamageableTarget> botTargets = new List<DamageableTarget>();
    private SunstoneRoundManager rounds;
    private SunstoneMatchManager matchManager;
    private SunstonePlayerHealth playerHealth;
    private SunstoneCombatant playerCombatant;
    private GameObject bombObject;
    /// <summary>
    /// bombCarrier is whichever transform holds the bomb, player or bot; botCarrier is set only
    /// when a bot holds it, and it is what LateUpdate steers.
    /// </summary>
    private Transform bombCarrier;
    private SunstoneCombatant botCarrier;
    private SunstoneCombatant botDefuser;
    /// <summary>
    /// Where the bomb lies when dropped or planted; after a plant it is the site centre, and defuse
    /// range, beeps and the bot defuser's destination all measure from it.
    /// </summary>
    private Vector3 droppedBombPosition;
    /// <summary>
    /// Reset to BombSeconds at round start and again on plant; it only counts down while the bomb
    /// is Planted or Defusing.
    /// </summary>
    private float bombTimer = BombSeconds;
    private float plantProgress;
    private float defuseProgress;
    private float nextBombBeep;
    /// <summary>
    /// Shared throttle for the plant and defuse sound loops, so the spacing of one action's sounds
    /// carries into the other.
    /// </summary>
    private float nextBombActionTick;
    private bool roundLive;
    private bool roundResolved;
    /// <summary>
    /// Prevents subscribing to the round events twice, since BindRoundManager is retried from
    /// Update until a manager is found.
    /// </summary>
    private bool subscribed;
    private GUIStyle hudStyle;
    private GUIStyle smallStyle;
    private Texture2D panelTexture;
    private Texture2D barTexture;
    private Texture2D fillTexture;
    private Texture2D dangerTexture;

    public static SunstoneDefuseMatch Instance { get; private set; }
    public static bool Active => Instance != null && Instance.enabled;
    /// <summary>
    /// Moves from Carried to Planting to Planted, then between Planted and Defusing, and ends at
    /// Defused or Exploded; Dropped is used when no alive bot on the attacking team can carry it.
    /// </summary>
    public SunstoneBombState BombState { get; private set; } = SunstoneBombState.Carried;
    public SunstoneTeamId PlayerTeam { get; private set; } = SunstoneTeamId.Attackers;
    public SunstoneTeamId AttackingTeam => SunstoneTeamId.Attackers;
    public SunstoneTeamId DefendingTeam => SunstoneTeamId.Defenders;
    public string StatusText { get; private set; } = "DEFUSE";
    public string SiteName { get; private set; } = "";
    /// <summary>
    /// Fraction of the fuse left: with 20 s left this is 20 / 40 = 0.5.
    /// </summary>
    public float BombTimer01 => Mathf.Clamp01(bombTimer / BombSeconds);
    public float BombSecondsRemaining => Mathf.Max(0f, bombTimer);
    /// <summary>
    /// Shows whichever action is further along. Plant progress is cleared once the bomb is planted,
    /// so a defuse that follows shows its own progress.
    /// </summary>
    public float ActionProgress01 => Mathf.Clamp01(Mathf.Max(plantProgress / PlantSeconds, defuseProgress / DefuseSeconds));
    public Vector3 SiteAPosition => SiteA;
    public Vector3 SiteBPosition => SiteB;
    public Vector3 DroppedBombPosition => droppedBombPosition;
    /// <summary>
    /// An odd RoundIndex targets A and an even one targets B; A is used when no round manager is
    /// bound.
    /// </summary>
    public Vector3 CurrentAttackSite => TargetSiteForRound();
    public bool RoundLive => roundLive && !roundResolved;
    /// <summary>
    /// Defusing still counts as planted: the fuse keeps running, and wiping out the attacking side
    /// no longer ends the round.
    /// </summary>
    public bool BombIsPlanted => BombState == SunstoneBombState.Planted || BombState == SunstoneBombState.Defusing;

    private void Awake()
    {
        // The most recently awakened instance wins; OnDestroy clears the static only if it still
        // points here.
        Instance = this;
    }

    private void Start()
    {
        // Binding can fail here if the round manager does not exist yet; Update keeps retrying.
        BindRoundManager();
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        EnsureBombObject();
        // Creates each site trigger only if no object with that name is already in the scene.
        EnsureSites();
        EnsureCombatants();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        // Removes only the handlers that BindRoundManager added, as recorded by the subscribed
        // flag.
        if (subscribed && rounds != null)
        {
            rounds.RoundStarted -= OnRoundStarted;
            rounds.RoundWentLive -= OnRoundWentLive;
            rounds.RoundOutcome -= OnRoundOutcome;
        }

        foreach (Texture2D texture in new[] { panelTexture, barTexture, fillTexture, dangerTexture })
        {
            Destroy(texture);
        }
    }

    private void Update()
    {
        if (rounds == null)
        {
            BindRoundManager();
        }

        // Nothing below runs until a round manager is bound and the match has started.
        if (rounds == null || !SunstoneGameState.MatchStarted)
        {
            return;
        }

        // Rebuilt every frame, so bots added to or removed from the scene are counted by the alive
        // checks below.
        EnsureCombatants();
        // Runs even before the round goes live, so the bomb follows its carrier during the
        // pre-live phase.
        UpdateBombVisual();
        if (!roundLive || roundResolved || rounds.State != SunstoneRoundState.Live)
        {
            return;
        }

        // Win checks run first, so an elimination ends the round before this frame's plant or
        // defuse progress is added.
        TickWinConditions();
        if (roundResolved)
        {
            return;
        }

        if (BombState == SunstoneBombState.Planted || BombState == SunstoneBombState.Defusing)
        {
            // The fuse is checked before TickDefuse, so on the frame it reaches zero the explosion
            // wins even if the defuse would have completed.
            bombTimer -= Time.deltaTime;
            if (bombTimer <= 0f)
            {
                BombState = SunstoneBombState.Exploded;
                SunstoneAudio.Play("explosion", droppedBombPosition, 1f, 0.9f, 0.02f);
                EndFor(SunstoneTeamId.Attackers, "BOMB EXPLODED");
                return;
            }

            TickBombBeep();
            TickDefuse();
        }
        else
        {
            // Every pre-plant state, Dropped included, goes through TickPlant, which also passes
            // the bomb on when its carrier is gone.
            TickPlant();
        }
    }

    private void LateUpdate()
    {
        if (!roundLive || roundResolved)
        {
            return;
        }

        // Re-issues the round's site objective to the bot carrier every frame until the plant;
        // after it, the chosen bot defuser is sent to the bomb instead.
        if (botCarrier != null && botCarrier.IsAlive && BombState != SunstoneBombState.Planted && BombState != SunstoneBombState.Defusing)
        {
            OrderBot(botCarrier, TargetSiteForRound());
        }

        if (botDefuser != null && botDefuser.IsAlive && (BombState == SunstoneBombState.Planted || BombState == SunstoneBombState.Defusing))
        {
            OrderBot(botDefuser, droppedBombPosition);
        }
    }

    /// <summary>
    /// Neutral combatants, and targets without a SunstoneCombatant, are never enemies.
    /// </summary>
    public bool IsPlayerEnemy(DamageableTarget target)
    {
        SunstoneCombatant otherCombatant = target != null ? target.GetComponent<SunstoneCombatant>() : null;
        return otherCombatant != null && otherCombatant.team != SunstoneTeamId.Neutral && otherCombatant.team != PlayerTeam;
    }

    /// <summary>
    /// Only decides rounds in which the bomb is not planted; once it is planted, the fuse or a
    /// defuse settles the round.
    /// </summary>
    public void HandleRoundTimeout()
    {
        if (roundResolved || !roundLive)
        {
            return;
        }

        if (BombState != SunstoneBombState.Planted && BombState != SunstoneBombState.Defusing)
        {
            EndFor(SunstoneTeamId.Defenders, "TIME EXPIRED BEFORE PLANT");
        }
    }

    private void BindRoundManager()
    {
        if (rounds == null)
        {
            rounds = FindAnyObjectByType<SunstoneRoundManager>();
        }

        if (rounds == null || subscribed)
        {
            return;
        }

        rounds.RoundStarted += OnRoundStarted;
        rounds.RoundWentLive += OnRoundWentLive;
        rounds.RoundOutcome += OnRoundOutcome;
        subscribed = true;
    }

    /// <summary>
    /// Clears all per-round bomb state first. Teams must be assigned before AssignBombCarrier,
    /// because the carrier choice reads PlayerTeam and each combatant's team.
    /// </summary>
    private void OnRoundStarted()
    {
        roundLive = false;
        roundResolved = false;
        BombState = SunstoneBombState.Carried;
        SiteName = "";
        plantProgress = 0f;
        defuseProgress = 0f;
        bombTimer = BombSeconds;
        nextBombBeep = 0f;
        nextBombActionTick = 0f;
        botCarrier = null;
        botDefuser = null;
        EnsureCombatants();
        AssignTeamsAndSpawns();
        AssignBombCarrier();
        StatusText = PlayerTeam == SunstoneTeamId.Attackers ? "ATTACK: PLANT THE BOMB" : "DEFEND: STOP THE PLANT";
        UpdateBombVisual();
    }

    private void OnRoundWentLive()
    {
        roundLive = true;
        StatusText = PlayerTeam == SunstoneTeamId.Attackers ? "ATTACK: PLANT AT A OR B" : "DEFEND: HOLD A AND B";
    }

    private void OnRoundOutcome(bool won, string reason)
    {
        // Mirrors the round manager's result, so Update and LateUpdate stop even when the round
        // was ended outside EndFor.
        roundLive = false;
        roundResolved = true;
        StatusText = reason;
    }

    /// <summary>
    /// Bots are scene DamageableTargets that also carry a SunstoneEnemyShooter. A SunstoneCombatant
    /// is added wherever one is missing, on the player as well.
    /// </summary>
    private void EnsureCombatants()
    {
        combatants.Clear();
        botTargets.Clear();

        // The player lookup is cached once found, while bots are rediscovered on every call.
        playerHealth = playerHealth != null ? playerHealth : FindAnyObjectByType<SunstonePlayerHealth>();
        if (playerHealth != null)
        {
            playerCombatant = playerHealth.GetComponent<SunstoneCombatant>();
            if (playerCombatant == null)
            {
                playerCombatant = playerHealth.gameObject.AddComponent<SunstoneCombatant>();
            }

            playerCombatant.playerControlled = true;
            playerCombatant.callSign = "Player";
            combatants.Add(playerCombatant);
        }

        DamageableTarget[] targets = FindObjectsByType<DamageableTarget>(FindObjectsInactive.Exclude);
        for (int i = 0; i < targets.Length; i++)
        {
            DamageableTarget target = targets[i];
            if (target == null || target.GetComponent<SunstoneEnemyShooter>() == null)
            {
                continue;
            }

            SunstoneCombatant combatant = target.GetComponent<SunstoneCombatant>();
            if (combatant == null)
            {
                combatant = target.gameObject.AddComponent<SunstoneCombatant>();
            }

            combatant.playerControlled = false;
            // Only an empty call sign or the default "Operator" is replaced, so the names set by
            // AssignTeamsAndSpawns survive the per-frame rebuilds.
            if (string.IsNullOrEmpty(combatant.callSign) || combatant.callSign == "Operator")
            {
                combatant.callSign = target.targetName;
            }

            combatants.Add(combatant);
            botTargets.Add(target);
        }

        // An ordinal name sort keeps bot order stable across frames and rounds, so the same bots
        // end up as the player's teammates.
        botTargets.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
    }

    private void AssignTeamsAndSpawns()
    {
        // The player attacks in the first half and defends after it: maxRounds 12 gives halfTime
        // 6, so RoundIndex 1–6 attacks and 7 onward defends; maxRounds 5 gives ceil(2.5) = 3.
        int halfTime = Mathf.Max(1, Mathf.CeilToInt(rounds.maxRounds * 0.5f));
        PlayerTeam = rounds.RoundIndex <= halfTime ? SunstoneTeamId.Attackers : SunstoneTeamId.Defenders;

        if (playerCombatant != null)
        {
            playerCombatant.team = PlayerTeam;
        }

        MovePlayerToSpawn(SpawnFor(PlayerTeam, 0), LookAtCenter(SpawnFor(PlayerTeam, 0)));

        SunstoneTeamId enemyTeam = SunstoneCombatant.Opposite(PlayerTeam);
        // One teammate per five bots, clamped to 2–4: 9 bots gives 9 / 5 = 1, raised to 2; 20
        // gives 4; 25 gives 5, capped at 4. The first entries of the sorted list join the player.
        int teammateBots = Mathf.Min(4, Mathf.Max(2, botTargets.Count / 5));
        // Teammate slots start at 1 because slot 0 of the player's pool is the player's own spawn;
        // enemies start at slot 0 of the other pool.
        int teammateSlot = 1;
        int enemySlot = 0;
        for (int i = 0; i < botTargets.Count; i++)
        {
            DamageableTarget target = botTargets[i];
            SunstoneCombatant combatant = target.GetComponent<SunstoneCombatant>();
            bool teammate = i < teammateBots;
            combatant.team = teammate ? PlayerTeam : enemyTeam;
            combatant.callSign = teammate ? $"Teammate {teammateSlot}" : $"Enemy {enemySlot + 1}";
            Vector3 spawn = SpawnFor(combatant.team, teammate ? teammateSlot : enemySlot);
            Quaternion rotation = LookAtCenter(spawn);
            target.SetSpawnPoint(spawn, rotation, true);

            if (teammate)
            {
                teammateSlot++;
            }
            else
            {
                enemySlot++;
            }
        }
    }

    private void AssignBombCarrier()
    {
        // The player gets the bomb only when alive and on the attacking team. Otherwise the first
        // alive bot of that team takes it, and if there is none the bomb starts Dropped near the
        // first attacking spawn.
        if (PlayerTeam == SunstoneTeamId.Attackers && playerHealth != null && playerHealth.IsAlive)
        {
            botCarrier = null;
            bombCarrier = playerHealth.transform;
            BombState = SunstoneBombState.Carried;
            return;
        }

        botCarrier = FirstAlive(SunstoneTeamId.Attackers, false);
        bombCarrier = botCarrier != null ? botCarrier.transform : null;
        BombState = botCarrier != null ? SunstoneBombState.Carried : SunstoneBombState.Dropped;
        if (botCarrier == null)
        {
            droppedBombPosition = SpawnFor(SunstoneTeamId.Attackers, 0);
        }
    }

    private void TickPlant()
    {
        // Also covers the dropped case: with no carrier, DropOrReassignBomb runs every frame until
        // an alive bot on the attacking team can take the bomb.
        SunstoneCombatant carrier = CurrentCarrierCombatant();
        if (carrier == null || !carrier.IsAlive)
        {
            DropOrReassignBomb();
            return;
        }

        Vector3 carrierPosition = carrier.transform.position;
        bool inA = IsInSite(carrierPosition, SiteA);
        bool inB = IsInSite(carrierPosition, SiteB);
        if (!inA && !inB)
        {
            // Leaving the sites drains progress at 1.8 per second, so a full 3.6 s plant is lost
            // in 2 s; standing in a site without holding E drains it at 1.4.
            plantProgress = Mathf.MoveTowards(plantProgress, 0f, Time.deltaTime * 1.8f);
            BombState = SunstoneBombState.Carried;
            return;
        }

        // A is tested first, so a point inside both radii plants at A.
        Vector3 site = inA ? SiteA : SiteB;
        string label = inA ? "A" : "B";
        // Bots always count as holding, so a bot carrier starts planting as soon as it enters a
        // site.
        bool holding = !carrier.playerControlled || SunstoneInput.GetKey(KeyCode.E);
        if (!holding)
        {
            plantProgress = Mathf.MoveTowards(plantProgress, 0f, Time.deltaTime * 1.4f);
            BombState = SunstoneBombState.Carried;
            StatusText = "BOMB AT SITE " + label + ": HOLD E TO PLANT";
            return;
        }

        BombState = SunstoneBombState.Planting;
        SiteName = label;
        if (Time.time >= nextBombActionTick)
        {
            SunstoneAudio.Play("bomb_plant", carrierPosition, 0.36f, 1f, 0.03f);
            nextBombActionTick = Time.time + 0.55f;
        }
        // Progress accumulates while E is held inside a site, and PlantBomb fires on the first
        // frame it reaches 3.6.
        plantProgress += Time.deltaTime;
        StatusText = "PLANTING SITE " + label;
        if (plantProgress >= PlantSeconds)
        {
            PlantBomb(site, label);
        }
    }

    private void TickDefuse()
    {
        SunstoneBombState previousState = BombState;
        // The player can defuse only when on the defending team, alive, within 3.2 flat units of
        // the bomb and holding E. That path takes precedence and clears any bot defuser.
        bool playerDefenderNearBomb = PlayerTeam == SunstoneTeamId.Defenders &&
            playerHealth != null && playerHealth.IsAlive &&
            Vector3.Distance(playerHealth.transform.position.WithY(0f), droppedBombPosition.WithY(0f)) <= 3.2f;
        bool defuserIsPlayer = playerDefenderNearBomb && SunstoneInput.GetKey(KeyCode.E);
        if (defuserIsPlayer)
        {
            botDefuser = null;
            BombState = SunstoneBombState.Defusing;
            // The sound plays on entering Defusing and then every 0.48 s while defusing continues.
            if (previousState != SunstoneBombState.Defusing || Time.time >= nextBombActionTick)
            {
                SunstoneAudio.Play("bomb_defuse", droppedBombPosition, 0.36f, 1.02f, 0.03f);
                nextBombActionTick = Time.time + 0.48f;
            }
            defuseProgress += Time.deltaTime;
            StatusText = $"DEFUSING BOMB {Mathf.CeilToInt(bombTimer)}s";
        }
        else
        {
            // Picks the defender bot with the smallest squared 3D distance to the bomb, though the
            // range check below uses flat distance. The player defuses only by holding E above.
            botDefuser = FindNearestAlive(SunstoneTeamId.Defenders, droppedBombPosition);
            // A bot defuses only within 2.8 flat units and at 82% of real time.
            if (botDefuser != null && Vector3.Distance(botDefuser.transform.position.WithY(0f), droppedBombPosition.WithY(0f)) <= 2.8f)
            {
                BombState = SunstoneBombState.Defusing;
                if (previousState != SunstoneBombState.Defusing || Time.time >= nextBombActionTick)
                {
                    SunstoneAudio.Play("bomb_defuse", droppedBombPosition, 0.28f, 0.96f, 0.03f);
                    nextBombActionTick = Time.time + 0.58f;
                }
                defuseProgress += Time.deltaTime * 0.82f;
                StatusText = $"DEFENDERS DEFUSING {Mathf.CeilToInt(bombTimer)}s";
            }
            else
            {
                BombState = SunstoneBombState.Planted;
                // With nobody defusing, progress decays at 1.35 per second instead of resetting,
                // so a defuse that resumes quickly keeps part of its work.
                defuseProgress = Mathf.MoveTowards(defuseProgress, 0f, Time.deltaTime * 1.35f);
                StatusText = $"BOMB PLANTED {SiteName}  {Mathf.CeilToInt(bombTimer)}s";
            }
        }

        // Checked after either branch, so a player or bot defuse ends the round on the frame
        // progress reaches 5.
        if (defuseProgress >= DefuseSeconds)
        {
            BombState = SunstoneBombState.Defused;
            EndFor(SunstoneTeamId.Defenders, "BOMB DEFUSED");
        }
    }

    private void TickWinConditions()
    {
        int attackersAlive = AliveCount(SunstoneTeamId.Attackers);
        int defendersAlive = AliveCount(SunstoneTeamId.Defenders);

        // Before the plant, either side being wiped out or the match clock reaching zero decides
        // the round; after it, only losing every defender does.
        if (BombState != SunstoneBombState.Planted && BombState != SunstoneBombState.Defusing)
        {
            if (attackersAlive <= 0)
            {
                EndFor(SunstoneTeamId.Defenders, "ATTACKERS ELIMINATED BEFORE PLANT");
                return;
            }

            if (defendersAlive <= 0)
            {
                EndFor(SunstoneTeamId.Attackers, "DEFENDERS ELIMINATED");
                return;
            }

            if (matchManager == null)
            {
                matchManager = FindAnyObjectByType<SunstoneMatchManager>();
            }

            if (matchManager != null && matchManager.RoundTimeRemaining <= 0f)
            {
                EndFor(SunstoneTeamId.Defenders, "TIME EXPIRED BEFORE PLANT");
            }
        }
        else if (defendersAlive <= 0)
        {
            EndFor(SunstoneTeamId.Attackers, "DEFENDERS ELIMINATED");
        }
    }

    private void DropOrReassignBomb()
    {
        // The drop point is taken from the last carrier's position before it is replaced; when
        // nothing was carrying the bomb, the previous drop point stays.
        Transform previousCarrier = bombCarrier;
        if (previousCarrier != null)
        {
            droppedBombPosition = previousCarrier.position;
        }

        // The bomb passes straight to the first alive bot on the attacking team, wherever that bot
        // stands; the player is never chosen here.
        botCarrier = FirstAlive(SunstoneTeamId.Attackers, false);
        if (botCarrier != null)
        {
            bombCarrier = botCarrier.transform;
            BombState = SunstoneBombState.Carried;
            StatusText = "BOMB PICKED UP";
            return;
        }

        bombCarrier = null;
        BombState = SunstoneBombState.Dropped;
        StatusText = "BOMB DROPPED";
    }

    private void PlantBomb(Vector3 site, string siteName)
    {
        BombState = SunstoneBombState.Planted;
        SiteName = siteName;
        // The bomb is placed at the site centre, raised 0.08, rather than at the carrier's
        // position, and the fuse restarts at the full 40 s.
        droppedBombPosition = site + Vector3.up * 0.08f;
        bombCarrier = null;
        botCarrier = null;
        plantProgress = 0f;
        defuseProgress = 0f;
        bombTimer = BombSeconds;
        StatusText = "BOMB PLANTED " + siteName;
        nextBombBeep = 0f;
        SunstoneAudio.Play("bomb_plant", droppedBombPosition, 0.78f, 0.82f, 0.02f);
        SunstoneAudio.Play2D("round_live", 0.62f, 1f);
    }

    private void TickBombBeep()
    {
        if (Time.time < nextBombBeep)
        {
            return;
        }

        // Beep spacing shrinks with the square of the elapsed fuse fraction: with 20 s left
        // urgency is 0.5, squared 0.25, so the interval is 1.05 − 0.89 × 0.25 ≈ 0.83 s. The fast
        // beep takes over once urgency passes 0.65, which is under 14 s left.
        float urgency = 1f - BombTimer01;
        float interval = Mathf.Lerp(1.05f, 0.16f, urgency * urgency);
        nextBombBeep = Time.time + interval;
        SunstoneAudio.Play(urgency > 0.65f ? "bomb_beep_fast" : "bomb_beep", droppedBombPosition + Vector3.up * 0.45f,
            Mathf.Lerp(0.42f, 0.82f, urgency), Mathf.Lerp(0.86f, 1.28f, urgency), 0.015f);
    }

    private void EndFor(SunstoneTeamId winner, string reason)
    {
        // Only the first call in a round has effect; later calls are ignored. The manager learns
        // only whether the player's team won.
        if (roundResolved)
        {
            return;
        }

        roundResolved = true;
        roundLive = false;
        bool won = winner == PlayerTeam;
        rounds?.EndRoundFromMode(won, reason);
    }

    private void UpdateBombVisual()
    {
        if (bombObject == null)
        {
            return;
        }

        // Hidden while the player carries it, so it shows only when lying on the ground or held by
        // a bot.
        bool visible = BombState == SunstoneBombState.Planted ||
            BombState == SunstoneBombState.Defusing ||
            BombState == SunstoneBombState.Dropped ||
            (bombCarrier != null && bombCarrier.GetComponent<SunstonePlayerHealth>() == null);
        bombObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        if (BombState == SunstoneBombState.Planted || BombState == SunstoneBombState.Defusing || BombState == SunstoneBombState.Dropped)
        {
            bombObject.transform.position = droppedBombPosition + Vector3.up * 0.04f;
            // A grounded bomb spins at 80 degrees per second.
            bombObject.transform.rotation = Quaternion.Euler(0f, Time.time * 80f, 0f);
        }
        else if (bombCarrier != null)
        {
            // A held bomb sits 0.25 ahead of and 0.9 above the carrier's origin and copies the
            // carrier's rotation.
            bombObject.transform.position = bombCarrier.position + bombCarrier.forward * 0.25f + Vector3.up * 0.9f;
            bombObject.transform.rotation = bombCarrier.rotation;
        }
    }

    private void EnsureBombObject()
    {
        if (bombObject != null)
        {
            return;
        }

        GameObject prefab = Resources.Load<GameObject>(BombResourcePath);
        if (prefab != null)
        {
            bombObject = Instantiate(prefab);
            bombObject.name = "Defuse Bomb (Fab Radiostation_001)";
            bombObject.transform.localScale = Vector3.one * 0.42f;
        }
        else
        {
            Debug.LogWarning("[Defuse] missing bomb fab: Resources/Sunstone/DefuseBomb.prefab");
            // Without the prefab an empty GameObject is used, so later code can still move and
            // toggle it.
            bombObject = new GameObject("Defuse Bomb Missing Fab");
        }

        bombObject.SetActive(false);
    }

    private void EnsureSites()
    {
        EnsureSiteTrigger("BombSite A", SiteA, SiteRadius);
        EnsureSiteTrigger("BombSite B", SiteB, SiteRadius);
    }

    private static void EnsureSiteTrigger(string name, Vector3 position, float radius)
    {
        // Skips creation when any object with this name exists. IsInSite does not read these
        // spheres; it uses its own distance check.
        if (GameObject.Find(name) != null)
        {
            return;
        }

        GameObject go = new GameObject(name);
        go.transform.position = position;
        SphereCollider collider = go.AddComponent<SphereCollider>();
        collider.isTrigger = true;
        collider.radius = radius;
    }

    private static bool IsInSite(Vector3 position, Vector3 site)
    {
        // Height is ignored, so a carrier on a floor above or below a site still counts as inside
        // it.
        return Vector3.Distance(position.WithY(0f), site.WithY(0f)) <= SiteRadius;
    }

    private SunstoneCombatant CurrentCarrierCombatant()
    {
        return bombCarrier != null ? bombCarrier.GetComponent<SunstoneCombatant>() : null;
    }

    /// <summary>
    /// Returns the first alive member of the team in list order; with includePlayer false,
    /// player-controlled combatants are skipped.
    /// </summary>
    private SunstoneCombatant FirstAlive(SunstoneTeamId team, bool includePlayer)
    {
        for (int i = 0; i < combatants.Count; i++)
        {
            SunstoneCombatant combatant = combatants[i];
            if (combatant == null || combatant.team != team || !combatant.IsAlive)
            {
                continue;
            }

            if (includePlayer || !combatant.playerControlled)
            {
                return combatant;
            }
        }

        return null;
    }

    /// <summary>
    /// Considers bots only. Squared distance is enough because only the ordering of distances
    /// matters.
    /// </summary>
    private SunstoneCombatant FindNearestAlive(SunstoneTeamId team, Vector3 point)
    {
        SunstoneCombatant best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < combatants.Count; i++)
        {
            SunstoneCombatant combatant = combatants[i];
            if (combatant == null || combatant.team != team || !combatant.IsAlive || combatant.playerControlled)
            {
                continue;
            }

            float distance = (combatant.transform.position - point).sqrMagnitude;
            if (distance < bestDistance)
            {
                best = combatant;
                bestDistance = distance;
            }
        }

        return best;
    }

    private int AliveCount(SunstoneTeamId team)
    {
        int count = 0;
        for (int i = 0; i < combatants.Count; i++)
        {
            SunstoneCombatant combatant = combatants[i];
            if (combatant != null && combatant.team == team && combatant.IsAlive)
            {
                count++;
            }
        }

        return count;
    }

    public int AliveAttackers => AliveCount(SunstoneTeamId.Attackers);
    public int AliveDefenders => AliveCount(SunstoneTeamId.Defenders);

    private static Vector3 SpawnFor(SunstoneTeamId team, int index)
    {
        Vector3[] pool = team == SunstoneTeamId.Attackers ? AttackerSpawns : DefenderSpawns;
        // The index wraps with Abs and modulo, and a random horizontal offset of up to 0.45
        // spreads out bots sharing a slot.
        Vector3 point = pool[Mathf.Abs(index) % pool.Length] + Random.insideUnitSphere.WithY(0f) * 0.45f;
        // The ray starts 8 units up and reaches 25 units down, ignoring triggers so the site
        // spheres are not hit; on a miss the table height is kept.
        if (Physics.Raycast(point + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 25f, ~0, QueryTriggerInteraction.Ignore))
        {
            point.y = hit.point.y + 0.16f;
        }

        return point;
    }

    private static Quaternion LookAtCenter(Vector3 position)
    {
        // Faces the flat direction toward map point (0, 6); identity when standing on that point.
        Vector3 dir = (new Vector3(0f, position.y, 6f) - position).WithY(0f);
        return dir.sqrMagnitude > 0.001f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : Quaternion.identity;
    }

    private void MovePlayerToSpawn(Vector3 position, Quaternion rotation)
    {
        if (playerHealth == null)
        {
            return;
        }

        // The controller is disabled around the teleport because an enabled CharacterController
        // can override a direct transform change.
        CharacterController cc = playerHealth.GetComponent<CharacterController>();
        if (cc != null)
        {
            cc.enabled = false;
        }

        playerHealth.transform.SetPositionAndRotation(position + Vector3.up * 0.2f, rotation);
        if (cc != null)
        {
            cc.enabled = true;
        }
    }

    private Vector3 TargetSiteForRound()
    {
        return rounds != null && rounds.RoundIndex % 2 == 0 ? SiteB : SiteA;
    }

    private static void OrderBot(SunstoneCombatant combatant, Vector3 destination)
    {
        // An enabled SunstoneBotAgent gets the objective. Otherwise a NavMeshAgent already on the
        // mesh is sent to the nearest NavMesh point within 8 units, and nothing happens if neither
        // is usable.
        SunstoneBotAgent agent = combatant != null ? combatant.GetComponent<SunstoneBotAgent>() : null;
        if (agent != null && agent.enabled)
        {
            agent.SetExternalObjective(destination, 0.7f, "bomb-objective");
            return;
        }

        NavMeshAgent navAgent = combatant != null ? combatant.GetComponent<NavMeshAgent>() : null;
        if (navAgent == null || !navAgent.enabled || !navAgent.isOnNavMesh)
        {
            return;
        }

        if (NavMesh.SamplePosition(destination, out NavMeshHit hit, 8f, ~0))
        {
            navAgent.isStopped = false;
            navAgent.SetDestination(hit.position);
        }
    }

    public bool IsBombCarrier(SunstoneCombatant combatant)
    {
        return combatant != null && bombCarrier != null && combatant.transform == bombCarrier;
    }

    public bool IsBombDefuser(SunstoneCombatant combatant)
    {
        return combatant != null && botDefuser == combatant;
    }

    private void OnGUI()
    {
        if (!SunstoneGameState.MatchStarted || SunstoneGameState.UiOpen || rounds == null)
        {
            return;
        }

        EnsureGui();
        // Scales the panel with screen height relative to 900 px, clamped: 1080 px gives 1.2, cut
        // to 1.15, and 720 px gives exactly 0.8.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.15f);
        float width = 430f * scale;
        float height = 74f * scale;
        float x = Screen.width * 0.5f - width * 0.5f;
        float y = 18f;
        GUI.DrawTexture(new Rect(x, y, width, height), panelTexture);
        string sideLabel = PlayerTeam == SunstoneTeamId.Attackers ? "ATTACKERS" : "DEFENDERS";
        // While planted the label uses the enum name unchanged plus the site and seconds; other
        // states are shown upper-cased.
        string bombLabel = BombState == SunstoneBombState.Planted || BombState == SunstoneBombState.Defusing
            ? $"{BombState} {SiteName} {Mathf.CeilToInt(bombTimer)}s"
            : BombState.ToString().ToUpperInvariant();
        GUI.Label(new Rect(x + 14f, y + 8f, width - 28f, 24f * scale), $"{sideLabel}   A:{AliveAttackers} D:{AliveDefenders}   BOMB: {bombLabel}", hudStyle);
        GUI.Label(new Rect(x + 14f, y + 33f * scale, width - 28f, 20f * scale), StatusText, smallStyle);
        float actionP = ActionProgress01;
        if (actionP > 0.01f || BombState == SunstoneBombState.Planted || BombState == SunstoneBombState.Defusing)
        {
            Rect bar = new Rect(x + 14f, y + 57f * scale, width - 28f, 6f * scale);
            GUI.DrawTexture(bar, barTexture);
            Rect fill = bar;
            // Planted shows the remaining fuse in the danger colour; every other state, Defusing
            // included, shows ActionProgress01.
            fill.width *= BombState == SunstoneBombState.Planted ? BombTimer01 : actionP;
            GUI.DrawTexture(fill, BombState == SunstoneBombState.Planted ? dangerTexture : fillTexture);
        }
    }

    private void EnsureGui()
    {
        // Built lazily from OnGUI because GUI.skin can only be read during OnGUI calls.
        if (hudStyle != null)
        {
            return;
        }

        panelTexture = MakeTexture(new Color(0.015f, 0.018f, 0.022f, 0.76f));
        barTexture = MakeTexture(new Color(0f, 0f, 0f, 0.42f));
        fillTexture = MakeTexture(new Color(0.18f, 0.85f, 1f, 0.88f));
        dangerTexture = MakeTexture(new Color(1f, 0.32f, 0.16f, 0.9f));
        hudStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.9f, 0.96f, 1f) }
        };
        smallStyle = new GUIStyle(hudStyle)
        {
            fontSize = 13,
            normal = { textColor = new Color(0.78f, 0.88f, 0.92f) }
        };
    }

    private static Texture2D MakeTexture(Color color)
    {
        // A 1×1 solid-colour texture that DrawTexture stretches; these textures are destroyed in
        // OnDestroy.
        Texture2D tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, color);
        tex.Apply();
        return tex;
    }
}
