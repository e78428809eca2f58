/*
 * Drives a NavMeshAgent bot each frame by picking one movement mode in priority order. It stops
 * while dead or in the buy phase, recovers onto the NavMesh, finishes a scripted off-mesh hop,
 * fights a visible target, searches a recently seen one, follows an external objective or a
 * tactical order, and otherwise patrols a fixed route or holds an ambush. Destinations pass
 * through SetDestinationSafe, which snaps them to the NavMesh and adds a per-bot lane offset.
 * After movement, Update derives crouch, hop, facing, stuck recovery and neighbor separation, then
 * packs the result into VirtualInput. Timers compared against Time.time, such as nextDecisionTime,
 * holdUntil and tacticalHoldUntil, throttle how often goals change.
 */
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(NavMeshAgent))]
public sealed class SunstoneBotAgent : MonoBehaviour
{
    /// <summary>
    /// Five hand-placed patrol routes in world space with Y left at zero, since every destination
    /// is later sampled onto the NavMesh. A bot keeps one route for its life, chosen in Awake from
    /// routeGroup or its name-derived seed.
    /// </summary>
    static readonly Vector3[][] Routes =
    {
        new[] { new Vector3(4f, 0f, 36f), new Vector3(9f, 0f, 34f), new Vector3(16f, 0f, 30f), new Vector3(20f, 0f, 26f), new Vector3(15f, 0f, 22f), new Vector3(10f, 0f, 18f), new Vector3(7f, 0f, 12f), new Vector3(2f, 0f, 8f), new Vector3(0f, 0f, -8f) },
        new[] { new Vector3(32f, 0f, -30f), new Vector3(32f, 0f, -18f), new Vector3(32f, 0f, -8f), new Vector3(31f, 0f, 4f), new Vector3(29f, 0f, 14f), new Vector3(26f, 0f, 20f), new Vector3(22f, 0f, 26f) },
        new[] { new Vector3(-26f, 0f, -22f), new Vector3(-26f, 0f, -10f), new Vector3(-26f, 0f, 2f), new Vector3(-24f, 0f, 9f), new Vector3(-18f, 0f, 14f), new Vector3(-10f, 0f, 18f), new Vector3(-4f, 0f, 14f) },
        new[] { new Vector3(-30f, 0f, 10f), new Vector3(-22f, 0f, 12f), new Vector3(-14f, 0f, 18f), new Vector3(-10f, 0f, 24f), new Vector3(-4f, 0f, 32f), new Vector3(4f, 0f, 36f) },
        new[] { new Vector3(18f, 0f, 26f), new Vector3(24f, 0f, 28f), new Vector3(28f, 0f, 24f), new Vector3(26f, 0f, 18f), new Vector3(14f, 0f, 17f), new Vector3(10f, 0f, 18f), new Vector3(14f, 0f, 26f) }
    };

    public float wanderRadius = 3.2f;
    /// <summary>
    /// Upper part of the random delay between patrol decisions. ApplyDifficulty overwrites this and
    /// the push, combat and investigate speeds, turnSpeed, engageDistance and ambushChance, so
    /// inspector values for those do not last past Awake.
    /// </summary>
    public float repathInterval = 2.2f;
    /// <summary>
    /// Read only by the fallback line-of-sight test in PlayerIsVisible, which runs when no shooter
    /// component exists.
    /// </summary>
    public float aggroRange = 34f;
    /// <summary>
    /// Combat stops closing in and starts picking combat points once the target is within
    /// engageDistance + 5 m.
    /// </summary>
    public float engageDistance = 14f;
    public float pushSpeed = 2.55f;
    public float combatSpeed = 2.15f;
    public float investigateSpeed = 2.25f;
    public float groundOffset = 0f;
    public float turnSpeed = 6.5f;
    public float ambushHoldMin = 1.2f;
    public float ambushHoldMax = 4f;
    /// <summary>
    /// Probability, 0 to 1, that a patrol decision becomes an ambush hold instead of a move.
    /// </summary>
    public float ambushChance = 0.16f;
    public float investigateMemory = 5.5f;
    /// <summary>
    /// A negative value means the route is picked from the seed; a non-negative value is taken
    /// modulo the route count.
    /// </summary>
    public int routeGroup = -1;
    public bool csStyleEnabled = true;
    /// <summary>
    /// Once a corner-clearing order's destination is within this plus 1.2 m, the bot stops facing
    /// its travel direction and looks at the order's lookAt point.
    /// </summary>
    public float cornerCheckDistance = 2.4f;
    public float tacticalMemoryRange = 54f;

    NavMeshAgent agent;
    DamageableTarget damageable;
    SunstoneEnemyShooter shooter;
    SunstoneCombatant combatant;
    SunstonePlayerHealth playerHealth;
    NavMeshPath path;
    Vector3 home;
    Vector3 currentGoal;
    Vector3 lastProgressPosition;
    Vector3[] route;
    int routeIndex;
    /// <summary>
    /// Non-negative hash of the GameObject name. It keeps the lane offset, tactical spread side,
    /// avoidance priority and starting route index stable for a given name.
    /// </summary>
    int seed;
    /// <summary>
    /// Earliest time the current mode may choose a new goal, unless the current goal is reached
    /// first.
    /// </summary>
    float nextDecisionTime;
    float nextPlayerRefresh;
    float holdUntil;
    /// <summary>
    /// Time the bot last moved more than 0.08 m on the flat; MonitorStuck repicks a goal after 2.8
    /// s without such movement.
    /// </summary>
    float stuckSince;
    bool holdingAmbush;
    SunstoneDifficultyStats difficultyStats;
    float nextDifficultyRefresh;
    float crouchUntil;
    float hopUntil;
    float nextHopCheck;
    /// <summary>
    /// True while UpdateOffMeshTraversal moves the transform along a link by hand.
    /// </summary>
    bool traversingLink;
    /// <summary>
    /// Progress along the link, from 0 at the start; it is clamped to 1 at landing.
    /// </summary>
    float linkT;
    Vector3 linkStart;
    Vector3 linkEnd;
    /// <summary>
    /// Per-bot offset added to destinations so bots sharing a goal spread apart. SpreadDestination
    /// periodically pulls it back toward the seed-based value.
    /// </summary>
    Vector3 laneSpreadOffset;
    float nextSpreadRefresh;
    /// <summary>
    /// Starting at -999 means the first corner hold never counts as a repeat.
    /// </summary>
    float lastCornerHoldTime = -999f;
    /// <summary>
    /// Starting at -999 keeps TacticalActive false until the first order runs.
    /// </summary>
    float lastTacticalOrderTime = -999f;
    string lastTacticalLabel = "";
    SunstoneBotTacticalOrder tacticalOrder;
    Vector3 tacticalLookPoint;
    float tacticalHoldUntil;
    float tacticalLookUntil;
    Vector3 lastHeldCorner;
    /// <summary>
    /// Time until which the external objective overrides tactical orders and patrol; zero means
    /// none is active.
    /// </summary>
    float externalObjectiveUntil;
    Vector3 externalObjective;
    string externalObjectiveLabel;

    public bool IsCrouching { get; private set; }
    public bool IsHopping { get; private set; }
    public float StrafeAmount { get; private set; }
    public SunstoneBotVirtualInput VirtualInput { get; private set; }
    /// <summary>
    /// True for 2.5 s after the last executed tactical or external order.
    /// </summary>
    public bool TacticalActive => csStyleEnabled && Time.time - lastTacticalOrderTime < 2.5f;
    public string TacticalLabel => lastTacticalLabel;

    /// <summary>
    /// Buffer shared by all bots so separation allocates nothing. Each call overwrites it before
    /// reading, and colliders beyond the first 18 are dropped.
    /// </summary>
    static readonly Collider[] NeighborHits = new Collider[18];

    /// <summary>
    /// Caches sibling components and copies tuning from a SunstoneTargetPatrol on the same object,
    /// if there is one. It then derives the seed and route before calling ApplyDifficulty and
    /// ConfigureAgent, because ConfigureAgent uses the seed for avoidance priority.
    /// </summary>
    void Awake()
    {
        agent = GetComponent<NavMeshAgent>();
        damageable = GetComponent<DamageableTarget>();
        shooter = GetComponent<SunstoneEnemyShooter>();
        combatant = GetComponent<SunstoneCombatant>();
        path = new NavMeshPath();
        var localPatrol = GetComponent<SunstoneTargetPatrol>();
        if (localPatrol != null)
        {
            wanderRadius = Mathf.Max(1.2f, localPatrol.patrolRadius);
            pushSpeed = Mathf.Max(1.2f, localPatrol.pushSpeed);
            combatSpeed = Mathf.Max(1.2f, localPatrol.combatSpeed);
            investigateSpeed = Mathf.Max(1.2f, localPatrol.investigateSpeed);
            ambushHoldMin = localPatrol.ambushHoldMin;
            ambushHoldMax = localPatrol.ambushHoldMax;
            investigateMemory = localPatrol.investigateMemory;
            groundOffset = 0f;
            routeGroup = localPatrol.routeGroup;
        }
        // Masking off the sign bit keeps the seed non-negative, so the modulo results below are
        // valid indices. Example: a 9-point route with seed 20 starts at index 2.
        seed = name.GetHashCode() & int.MaxValue;
        // Example: with routeGroup -1 and seed 12 the bot gets route 12 % 5 = 2, and routeGroup 7
        // also gives route 2.
        route = Routes[Mathf.Abs(routeGroup >= 0 ? routeGroup : seed) % Routes.Length];
        routeIndex = seed % route.Length;
        laneSpreadOffset = BuildLaneSpreadOffset();
        ApplyDifficulty(true);
        ConfigureAgent();

        home = transform.position;
        currentGoal = home;
        lastProgressPosition = transform.position;
        stuckSince = Time.time;
    }

    /// <summary>
    /// Snaps the spawn point onto the NavMesh within 16 m and records it as home. It then staggers
    /// the first decision by 0.15 to 1.2 s so bots spawned together do not all choose at the same
    /// moment.
    /// </summary>
    void Start()
    {
        AcquirePlayer();
        ApplyDifficulty(true);
        PlaceOnNavMesh(transform.position, true);
        home = transform.position;
        currentGoal = PickRoutePoint();
        nextDecisionTime = Time.time + Random.Range(0.15f, 1.2f);
    }

    void OnEnable()
    {
        if (agent != null)
            ConfigureAgent();
    }

    void Update()
    {
        // Nothing runs until the NavMesh is ready and the agent is enabled.
        if (!SunstoneNavMesh.Ready || agent == null || !agent.enabled) return;
        RefreshDifficultyIfNeeded();
        if ((damageable != null && !damageable.IsAlive) || SunstoneGameState.BuyPhase)
        {
            StopMoving();
            ResetVirtualInput();
            return;
        }
        // An agent off the NavMesh cannot follow paths, so recovery replaces all other behavior
        // this frame.
        if (!agent.isOnNavMesh)
        {
            RescueToNavMesh();
            return;
        }
        // A hop in progress owns the transform; returning here keeps movement, facing and
        // separation from fighting it.
        if (traversingLink || agent.isOnOffMeshLink)
        {
            UpdateOffMeshTraversal();
            return;
        }

        RefreshPlayerIfNeeded();
        agent.isStopped = false;
        // Uses the shooter's current target first and falls back to the player.
        Transform combatTarget = shooter != null && shooter.CurrentTargetTransform != null ? shooter.CurrentTargetTransform : playerHealth != null ? playerHealth.transform : null;
        bool seesTarget = shooter != null ? shooter.TargetVisible : PlayerIsVisible();
        // Remembering needs LastSeenTime above -900 and a sighting younger than investigateMemory
        // seconds, 5.5 s by default.
        bool remembersTarget = !seesTarget && shooter != null && shooter.LastSeenTime > -900f && shooter.SecondsSinceSeen < investigateMemory;
        if (seesTarget && shooter != null && shooter.CurrentTarget != null)
            SunstoneBotTactics.ReportContact(combatant, shooter.CurrentTarget, shooter.CurrentTargetTransform.position);

        // Priority order is combat, then search, then external objective, then tactical order,
        // then patrol; only the first that applies runs.
        if (seesTarget && combatTarget != null)
            CombatMove(combatTarget.position);
        else if (remembersTarget)
            InvestigateLastSeen();
        else if (!TryExecuteExternalObjective() && !TryExecuteCsTacticalOrder(seesTarget, remembersTarget))
            PatrolOrAmbush();

        // These steps run after the movement choice because they read the agent speed and velocity
        // it just set.
        UpdateTacticalPose(seesTarget, combatTarget);
        FaceIntent(seesTarget, combatTarget);
        MonitorStuck();
        ApplyLocalSeparation();
        UpdateVirtualInput(seesTarget);
    }

    /// <summary>
    /// Reinitializes the bot as Start does, and also clears the ambush, hop, external objective and
    /// tactical hold state, so a respawned bot resumes patrol from its new position.
    /// </summary>
    public void OnRespawned()
    {
        if (agent == null)
            agent = GetComponent<NavMeshAgent>();
        ConfigureAgent();
        ApplyDifficulty(true);
        PlaceOnNavMesh(transform.position, true);
        home = transform.position;
        currentGoal = PickRoutePoint();
        holdingAmbush = false;
        IsCrouching = false;
        IsHopping = false;
        traversingLink = false;
        hopUntil = 0f;
        nextDecisionTime = Time.time + Random.Range(0.2f, 0.8f);
        lastProgressPosition = transform.position;
        stuckSince = Time.time;
        externalObjectiveUntil = 0f;
        tacticalHoldUntil = 0f;
        lastTacticalOrderTime = -999f;
        ResetVirtualInput();
    }

    /// <summary>
    /// Maps the difficulty's aggression, clamped to 0..1, linearly onto movement and decision
    /// tuning. Higher aggression gives faster movement and turning, quicker repaths, a closer
    /// engage distance and fewer ambushes. Example at aggression 0.5: pushSpeed 2.675,
    /// repathInterval 1.525, engageDistance 13.75, ambushChance 0.15.
    /// </summary>
    public void ApplyDifficulty(bool refillHealth)
    {
        difficultyStats = SunstoneDifficulty.ResolveForCurrentPlayer();
        float aggression = Mathf.Clamp01(difficultyStats.aggression);
        pushSpeed = Mathf.Lerp(2.2f, 3.15f, aggression);
        combatSpeed = Mathf.Lerp(1.85f, 2.75f, aggression);
        investigateSpeed = Mathf.Lerp(2.05f, 2.95f, aggression);
        repathInterval = Mathf.Lerp(2.2f, 0.85f, aggression);
        turnSpeed = Mathf.Lerp(4.4f, 7.2f, aggression);
        engageDistance = Mathf.Lerp(16f, 11.5f, aggression);
        ambushChance = Mathf.Lerp(0.22f, 0.08f, aggression);
        // refillHealth is false on the periodic refresh, so only the maximum changes then.
        damageable?.SetMaxHealthForDifficulty(difficultyStats.botHP, refillHealth);
        shooter?.ApplyDifficulty();
        // Update re-reads difficulty about every 1.4 s through RefreshDifficultyIfNeeded.
        nextDifficultyRefresh = Time.time + 1.4f;
        // ConfigureAgent resets the agent speed to the new pushSpeed.
        if (agent != null && agent.enabled)
            ConfigureAgent();
    }

    void RefreshDifficultyIfNeeded()
    {
        if (Time.time >= nextDifficultyRefresh)
            ApplyDifficulty(false);
    }

    /// <summary>
    /// Resets all agent settings; the movement modes then override speed and stoppingDistance every
    /// time they run. Rotation stays manual because FaceToward turns the transform, and
    /// UpdateOffMeshTraversal crosses off-mesh links itself.
    /// </summary>
    void ConfigureAgent()
    {
        agent.speed = pushSpeed;
        agent.angularSpeed = 260f;
        agent.acceleration = 16f;
        agent.stoppingDistance = 0.55f;
        agent.autoBraking = true;
        agent.autoRepath = true;
        agent.autoTraverseOffMeshLink = false;
        // Left off during a scripted hop, which turns it back on when the hop lands.
        agent.updatePosition = !traversingLink;
        agent.updateRotation = false;
        agent.radius = 0.56f;
        agent.height = 1.95f;
        agent.baseOffset = 0f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        // seed % 62 keeps the priority between 18 and 79, so bots differ in which one yields
        // during avoidance.
        agent.avoidancePriority = 18 + (seed % 62);
    }

    void CombatMove(Vector3 playerPosition)
    {
        holdingAmbush = false;
        agent.speed = combatSpeed;
        agent.stoppingDistance = 0.8f;
        float distance = Vector3.Distance(Flat(transform.position), Flat(playerPosition));

        // Between decisions the bot keeps its current path unless it has already arrived.
        if (Time.time < nextDecisionTime && !ReachedCurrentGoal(0.85f)) return;

        // Far targets are approached by closing about 42% of the gap, shifted sideways by
        // TacticalSpread. Example: with engageDistance 14, a target 25 m away exceeds 19 m, so the
        // goal lands about 10.5 m toward it.
        if (distance > engageDistance + 5f)
        {
            currentGoal = Vector3.Lerp(transform.position, playerPosition, 0.42f) + TacticalSpread(playerPosition - transform.position, 2f);
            nextDecisionTime = Time.time + Random.Range(0.55f, 1f);
        }
        else
        {
            currentGoal = PickCombatPoint(playerPosition, distance);
            nextDecisionTime = Time.time + Random.Range(0.45f, 0.95f);
        }
        SetDestinationSafe(currentGoal, 8f);
    }

    /// <summary>
    /// Reached only when shooter is non-null, because remembersTarget requires it. Every 0.8 to
    /// 1.55 s it picks a random flat point up to 4 m around the last known position, so the bot
    /// sweeps the area instead of parking on one spot.
    /// </summary>
    void InvestigateLastSeen()
    {
        holdingAmbush = false;
        agent.speed = investigateSpeed;
        agent.stoppingDistance = 0.45f;
        if (Time.time < nextDecisionTime && !ReachedCurrentGoal(0.9f)) return;

        currentGoal = shooter.LastKnownPlayerPosition + Random.insideUnitSphere.WithY(0f) * Random.Range(1.4f, 4f);
        nextDecisionTime = Time.time + Random.Range(0.8f, 1.55f);
        SetDestinationSafe(currentGoal, 8f);
    }

    /// <summary>
    /// Repeated calls can extend the deadline but never shorten it, while the destination and label
    /// are replaced. Durations under 0.1 s are raised to 0.1 s.
    /// </summary>
    public void SetExternalObjective(Vector3 destination, float seconds = 0.75f, string label = "objective")
    {
        externalObjective = destination;
        externalObjectiveUntil = Mathf.Max(externalObjectiveUntil, Time.time + Mathf.Max(0.1f, seconds));
        externalObjectiveLabel = label;
    }

    /// <summary>
    /// While the deadline lasts, the order is rebuilt every frame from the stored objective and the
    /// bot's current position.
    /// </summary>
    bool TryExecuteExternalObjective()
    {
        if (Time.time > externalObjectiveUntil) return false;
        SunstoneBotTacticalOrder order = SunstoneBotTactics.BuildExternalObjective(externalObjective, transform.position, pushSpeed, string.IsNullOrEmpty(externalObjectiveLabel) ? "objective" : externalObjectiveLabel);
        ExecuteTacticalOrder(order);
        return true;
    }

    /// <summary>
    /// Returns false when CS-style tactics are off or SunstoneBotTactics gives no order, which lets
    /// Update fall through to patrol.
    /// </summary>
    bool TryExecuteCsTacticalOrder(bool seesTarget, bool remembersTarget)
    {
        if (!csStyleEnabled) return false;
        combatant = combatant != null ? combatant : GetComponent<SunstoneCombatant>();
        if (!SunstoneBotTactics.TryGetOrder(this, combatant, seed, transform.position, seesTarget, remembersTarget, out SunstoneBotTacticalOrder order)) return false;
        ExecuteTacticalOrder(order);
        return true;
    }

    /// <summary>
    /// Applies an order in stages: set speed and stopping distance, continue an active hold, start
    /// a hold on arrival, refresh the path on the decision timer, then choose facing. Walking
    /// orders are capped at 82% of investigateSpeed, so 2.25 allows at most 1.845.
    /// </summary>
    void ExecuteTacticalOrder(SunstoneBotTacticalOrder order)
    {
        if (!order.valid || agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        holdingAmbush = false;
        tacticalOrder = order;
        tacticalLookPoint = order.lookAt;
        tacticalLookUntil = Time.time + 0.45f;
        lastTacticalOrderTime = Time.time;
        lastTacticalLabel = order.label ?? "";
        agent.speed = order.walk ? Mathf.Min(order.speed, investigateSpeed * 0.82f) : Mathf.Max(0.8f, order.speed);
        agent.stoppingDistance = Mathf.Max(0.2f, order.stoppingDistance);
        // The arrival tolerance is at least 0.9 m; for example, a stoppingDistance of 0.6 gives
        // 1.05 m.
        bool arrived = DistanceFlat(transform.position, order.destination) <= Mathf.Max(0.9f, order.stoppingDistance + 0.45f);
        if (Time.time < tacticalHoldUntil)
        {
            StopMoving();
            FaceToward(tacticalLookPoint, turnSpeed);
            return;
        }
        // A ClearCorner order aimed within 1.4 m of a corner held in the last 4.5 s starts no new
        // hold, so the bot moves on instead of re-holding the same corner.
        bool repeatedCorner = order.mode == SunstoneBotTacticalMode.ClearCorner && Time.time - lastCornerHoldTime < 4.5f && DistanceFlat(order.destination, lastHeldCorner) < 1.4f;
        if (arrived && order.holdSeconds > 0.01f && !repeatedCorner)
        {
            tacticalHoldUntil = Time.time + order.holdSeconds;
            tacticalLookPoint = order.lookAt;
            tacticalLookUntil = tacticalHoldUntil;
            if (order.mode == SunstoneBotTacticalMode.ClearCorner)
            {
                lastHeldCorner = order.destination;
                lastCornerHoldTime = Time.time;
            }
            StopMoving();
            FaceToward(tacticalLookPoint, turnSpeed + 1.2f);
            return;
        }
        // Repaths on the decision timer, when the path is gone, or on arrival; corner orders
        // sample a wider 8 m radius.
        if (Time.time >= nextDecisionTime || !agent.hasPath || ReachedCurrentGoal(0.95f))
        {
            SetDestinationSafe(order.destination, order.clearCorner ? 8f : 5f);
            nextDecisionTime = Time.time + Random.Range(0.42f, 0.82f);
        }
        if (order.clearCorner && DistanceFlat(transform.position, order.destination) <= cornerCheckDistance + 1.2f)
        {
            FaceToward(order.lookAt, turnSpeed);
            return;
        }
        // 0.04 is 0.2 m/s squared. Below that speed the bot looks at the order's target instead of
        // along a barely moving heading.
        if (agent.velocity.sqrMagnitude > 0.04f)
            FaceToward(transform.position + agent.velocity, turnSpeed);
        else
            FaceToward(order.lookAt, turnSpeed * 0.7f);
    }

    void PatrolOrAmbush()
    {
        agent.speed = pushSpeed;
        agent.stoppingDistance = 0.35f;
        // For as long as an ambush hold lasts, the bot stays stopped and faces the player, or the
        // next route point if there is no player.
        if (holdingAmbush)
        {
            if (Time.time < holdUntil)
            {
                StopMoving();
                FaceLikelyLane();
                return;
            }
            holdingAmbush = false;
        }

        if (Time.time < nextDecisionTime && !ReachedCurrentGoal(0.9f)) return;

        ChoosePatrolDecision();
    }

    /// <summary>
    /// One roll picks among three outcomes: below ambushChance, hold in place; below 0.76, advance
    /// to the next route point; otherwise, jump ahead a random number of steps. With ambushChance
    /// 0.16 that is 16% ambush, 60% advance and 24% jump.
    /// </summary>
    void ChoosePatrolDecision()
    {
        float roll = Random.value;
        if (roll < ambushChance)
        {
            holdingAmbush = true;
            holdUntil = Time.time + Random.Range(ambushHoldMin, ambushHoldMax);
            currentGoal = transform.position;
            nextDecisionTime = holdUntil;
            StopMoving();
            return;
        }

        if (roll < 0.76f)
        {
            routeIndex = (routeIndex + 1) % route.Length;
        }
        else
        {
            // Integer Random.Range excludes the maximum, so the jump is 1 to Length-1 steps and
            // never lands on the same index. Example: index 5 on a 7-point route with step 4 gives
            // 9 % 7 = 2.
            routeIndex = Mathf.Abs(routeIndex + Random.Range(1, route.Length)) % route.Length;
        }

        currentGoal = PickRoutePoint();
        // Example: repathInterval 2.2 gives a wait of 1.7 to 4.3 s before the next patrol
        // decision, unless the goal is reached sooner.
        nextDecisionTime = Time.time + Random.Range(1.7f, repathInterval + 2.1f);
        SetDestinationSafe(currentGoal, 9f);
    }

    /// <summary>
    /// Scatters the route point by a random flat offset scaled by 0.55 to max(1, wanderRadius) m,
    /// then adds the lane offset.
    /// </summary>
    Vector3 PickRoutePoint()
    {
        return route[routeIndex] + Random.insideUnitSphere.WithY(0f) * Random.Range(0.55f, Mathf.Max(1f, wanderRadius)) + laneSpreadOffset;
    }

    /// <summary>
    /// Within engageDistance + 8 m, about 46% of calls try cover first. Otherwise, inside 7 m the
    /// bot backs off 3 to 5 m with a 1 to 2.2 m sidestep. Farther out it strafes 2.4 to 5 m to a
    /// random side and backs off as well 35% of the time.
    /// </summary>
    Vector3 PickCombatPoint(Vector3 playerPosition, float distance)
    {
        if (distance < engageDistance + 8f && Random.value < 0.46f && TryPickCoverPoint(playerPosition, out Vector3 coverPoint))
            return coverPoint;

        Vector3 awayFromPlayer = (transform.position - playerPosition).WithY(0f);
        // If the bot stands on the target position, its right vector is used so the cross product
        // below is not zero.
        if (awayFromPlayer.sqrMagnitude < 0.01f)
            awayFromPlayer = transform.right;
        awayFromPlayer.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, awayFromPlayer) * (Random.value < 0.5f ? -1f : 1f);

        if (distance < 7f)
            return transform.position + awayFromPlayer * Random.Range(3f, 5f) + side * Random.Range(1f, 2.2f);

        return transform.position + side * Random.Range(2.4f, 5f) + TacticalSpread(side, 1.35f) +
               (Random.value < 0.35f ? awayFromPlayer * Random.Range(1f, 2.5f) : Vector3.zero);
    }

    /// <summary>
    /// Scans colliders within 12 m whose lowercase name matches a cover word and proposes a point
    /// beyond each collider's center, on the side away from the threat. The point is snapped to the
    /// NavMesh and must lie 1.2 to 11.5 m from the bot. The score favors cover far from the threat
    /// and near the bot, plus up to 1.3 of noise; a threat 15 m away and a bot 5 m away gives 12.9
    /// plus noise.
    /// </summary>
    bool TryPickCoverPoint(Vector3 threatPosition, out Vector3 coverPoint)
    {
        coverPoint = Vector3.zero;
        Collider[] hits = Physics.OverlapSphere(transform.position, 12f, ~0, QueryTriggerInteraction.Ignore);
        float bestScore = float.MinValue;
        for (int i = 0; i < hits.Length; i++)
        {
            Collider candidate = hits[i];
            if (candidate == null || candidate.transform.IsChildOf(transform)) continue;
            string name = candidate.name.ToLowerInvariant();
            if (!ContainsCoverName(name)) continue;
            Bounds bounds = candidate.bounds;
            Vector3 edge = bounds.center.WithY(transform.position.y);
            Vector3 away = edge - threatPosition;
            Vector3 flatAway = away.WithY(0f);
            if (flatAway.sqrMagnitude < 0.01f) continue;
            flatAway.Normalize();
            // The distance past the center grows with collider size and is clamped to 1.1 to 2.2
            // m; extents of length 1 give 1.35 m.
            Vector3 candidatePoint = edge + flatAway * Mathf.Clamp(bounds.extents.magnitude * 0.45f + 0.9f, 1.1f, 2.2f);
            if (!NavMesh.SamplePosition(candidatePoint, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
            float botDistance = Vector3.Distance(transform.position.WithY(0f), hit.position.WithY(0f));
            if (botDistance < 1.2f || botDistance > 11.5f) continue;
            float threatDistance = Vector3.Distance(threatPosition.WithY(0f), edge.WithY(0f));
            float score = threatDistance - botDistance * 0.42f + Random.Range(0f, 1.3f);
            if (score <= bestScore) continue;
            bestScore = score;
            coverPoint = hit.position;
        }
        // An accepted candidate lifts bestScore far above float.MinValue, so this is true only
        // when at least one passed the filters.
        return bestScore > float.MinValue * 0.5f;
    }

    /// <summary>
    /// Snaps the desired point within sampleRadius, shifts it by the lane offset, and commits only
    /// when a path is calculated whose status is not PathInvalid, so partial paths are accepted. On
    /// success currentGoal becomes the shifted point, and ReachedCurrentGoal then measures against
    /// where the bot is actually heading.
    /// </summary>
    bool SetDestinationSafe(Vector3 desired, float sampleRadius)
    {
        if (!agent.isOnNavMesh) return false;
        if (!NavMesh.SamplePosition(desired, out NavMeshHit hit, sampleRadius, NavMesh.AllAreas))
            return false;
        Vector3 spread = SpreadDestination(hit.position, sampleRadius);
        if (agent.CalculatePath(spread, path) && path.status != NavMeshPathStatus.PathInvalid)
        {
            currentGoal = spread;
            agent.SetPath(path);
            return true;
        }
        return false;
    }

    Vector3 SpreadDestination(Vector3 destination, float sampleRadius)
    {
        if (Time.time >= nextSpreadRefresh)
        {
            laneSpreadOffset = Vector3.Lerp(laneSpreadOffset, BuildLaneSpreadOffset(), 0.55f);
            nextSpreadRefresh = Time.time + Random.Range(1.8f, 3.4f);
        }
        Vector3 offset = laneSpreadOffset;
        // The shifted point is sampled within 35% of sampleRadius, clamped to 0.6 to 2 m; if
        // sampling fails, the unshifted point is used.
        if (NavMesh.SamplePosition(destination + offset, out NavMeshHit hit, Mathf.Clamp(sampleRadius * 0.35f, 0.6f, 2f), NavMesh.AllAreas))
            return hit.position;
        return destination;
    }

    /// <summary>
    /// Deterministic per seed: the direction is (seed*37) % 360 degrees and the length is 0.75 to
    /// 1.65 m. Example: seed 10 gives 10 degrees and 0.75 + 1 * 0.18 = 0.93 m.
    /// </summary>
    Vector3 BuildLaneSpreadOffset()
    {
        float angle = ((seed * 37) % 360) * Mathf.Deg2Rad;
        float magnitude = 0.75f + ((seed / 7) % 6) * 0.18f;
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * magnitude;
    }

    /// <summary>
    /// Returns an offset perpendicular to referenceDirection, with the side taken from seed parity
    /// and a depth of 0.55 to 1.21. Example: seed 10 is even, so the side is positive, with depth
    /// 0.55 + 2 * 0.22 = 0.99; at strength 2 that is 1.98 m.
    /// </summary>
    Vector3 TacticalSpread(Vector3 referenceDirection, float strength)
    {
        Vector3 flat = referenceDirection.WithY(0f);
        if (flat.sqrMagnitude < 0.01f) flat = transform.forward.WithY(0f);
        if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, flat.normalized);
        float sign = (seed & 1) == 0 ? 1f : -1f;
        float depth = 0.55f + ((seed >> 2) % 4) * 0.22f;
        return side * sign * depth * strength;
    }

    /// <summary>
    /// Nudges the agent away from damageable objects within 2.05 m, weighting each by how much
    /// closer than 2.05 m it is, so a neighbor at 1.05 m adds weight 1. The summed push is capped
    /// at 0.8 and scaled by 2.15, so the nudge never exceeds 1.72 m/s. It is skipped while the
    /// agent is stopped, which leaves holds undisturbed.
    /// </summary>
    void ApplyLocalSeparation()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.isStopped) return;
        int count = Physics.OverlapSphereNonAlloc(transform.position + Vector3.up * 0.8f, 2.05f, NeighborHits, ~0, QueryTriggerInteraction.Ignore);
        Vector3 push = Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            Collider c = NeighborHits[i];
            if (c == null || c.transform.IsChildOf(transform)) continue;
            DamageableTarget other = c.GetComponentInParent<DamageableTarget>();
            if (other == null || other.gameObject == gameObject) continue;
            Vector3 away = (transform.position - other.transform.position).WithY(0f);
            float distance = away.magnitude;
            // Below 5 cm the direction away is undefined, so such overlaps are ignored.
            if (distance < 0.05f || distance > 2.05f) continue;
            push += away.normalized * (2.05f - distance);
        }
        if (push.sqrMagnitude > 0.0001f)
            agent.Move(push.normalized * Mathf.Min(0.8f, push.magnitude) * Time.deltaTime * 2.15f);
    }

    /// <summary>
    /// Moves the bot across an off-mesh link by hand over several frames. The first call records
    /// the start and end points and detaches the agent from the transform. Each frame then advances
    /// linkT, eases it with smoothstep and adds a sine arc that peaks 0.46 m up at the midpoint. At
    /// agent speed 3.1 or more the hop takes about 0.47 s; at zero it takes about 0.74 s.
    /// </summary>
    void UpdateOffMeshTraversal()
    {
        // If the agent is off the mesh, the hop is abandoned and Update's rescue path takes over
        // on a later frame.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            traversingLink = false;
            IsHopping = false;
            return;
        }

        if (!traversingLink)
        {
            OffMeshLinkData data = agent.currentOffMeshLinkData;
            linkStart = transform.position;
            linkEnd = data.endPos + Vector3.up * agent.baseOffset;
            linkT = 0f;
            traversingLink = true;
            IsHopping = true;
            agent.isStopped = true;
            agent.updatePosition = false;
        }

        linkT += Time.deltaTime * Mathf.Lerp(1.35f, 2.15f, Mathf.Clamp01(agent.speed / 3.1f));
        float t = Mathf.Clamp01(linkT);
        float smooth = t * t * (3f - 2f * t);
        Vector3 position = Vector3.Lerp(linkStart, linkEnd, smooth);
        position.y += Mathf.Sin(t * Mathf.PI) * 0.46f;
        transform.position = position;
        FaceToward(linkEnd, turnSpeed + 2f);

        // On landing, the agent is re-synced to the transform before CompleteOffMeshLink, and a
        // new decision is forced 0.1 s later.
        if (t >= 1f)
        {
            transform.position = linkEnd;
            agent.updatePosition = true;
            agent.nextPosition = transform.position;
            agent.CompleteOffMeshLink();
            agent.isStopped = false;
            traversingLink = false;
            IsHopping = false;
            nextDecisionTime = Time.time + 0.1f;
        }
    }

    /// <summary>
    /// Searches within 16 m; on failure nothing changes and false is returned. Success also resets
    /// the stuck timer and sets currentGoal to the placed point.
    /// </summary>
    bool PlaceOnNavMesh(Vector3 near, bool clearPath)
    {
        if (!NavMesh.SamplePosition(near, out NavMeshHit hit, 16f, NavMesh.AllAreas)) return false;
        if (agent.isActiveAndEnabled)
        {
            agent.Warp(hit.position);
            if (clearPath) agent.ResetPath();
        }
        else
        {
            transform.position = hit.position;
        }
        currentGoal = hit.position;
        lastProgressPosition = transform.position;
        stuckSince = Time.time;
        return true;
    }

    /// <summary>
    /// Tries the current spot first, then the current route point. If both fail, the transform is
    /// moved just above that route point for the next frame's attempt.
    /// </summary>
    void RescueToNavMesh()
    {
        if (PlaceOnNavMesh(transform.position, true)) return;
        Vector3 rescue = route[routeIndex % route.Length];
        if (!PlaceOnNavMesh(rescue, true))
            transform.position = rescue + Vector3.up * 0.05f;
    }

    bool PlayerIsVisible()
    {
        if (playerHealth == null || !playerHealth.IsAlive) return false;
        if (shooter != null)
            return shooter.PlayerVisible || shooter.CanSeePlayerNow();

        // Uses eye and chest heights of 1.45 m and 1.2 m. The line counts as clear if it hits
        // nothing or first hits something under the player.
        Vector3 eye = transform.position + Vector3.up * 1.45f;
        Vector3 target = playerHealth.transform.position + Vector3.up * 1.2f;
        if (Vector3.Distance(eye, target) > aggroRange) return false;
        if (SunstoneSmokeVolume.BlocksLine(eye, target)) return false;
        return !Physics.Linecast(eye, target, out RaycastHit hit, ~0, QueryTriggerInteraction.Ignore) ||
               hit.collider.GetComponentInParent<SunstonePlayerHealth>() != null;
    }

    /// <summary>
    /// While the cached player is alive, the scene is searched at most once a second; a missing or
    /// dead player triggers a search on every call.
    /// </summary>
    void RefreshPlayerIfNeeded()
    {
        if (playerHealth != null && playerHealth.IsAlive && Time.time < nextPlayerRefresh)
            return;
        nextPlayerRefresh = Time.time + 1f;
        AcquirePlayer();
    }

    /// <summary>
    /// If no player is found, the previous reference is kept.
    /// </summary>
    void AcquirePlayer()
    {
        SunstonePlayerHealth found = FindAnyObjectByType<SunstonePlayerHealth>();
        if (found == null) return;
        playerHealth = found;
    }

    /// <summary>
    /// Counts the bot as stuck after 2.8 s of moving less than 0.08 m on the flat while following a
    /// path. It then advances to the next route point and samples with a wide 12 m radius. Holding,
    /// stopped, pathless or pending states reset the timer, so deliberate pauses are not mistaken
    /// for being stuck.
    /// </summary>
    void MonitorStuck()
    {
        if (holdingAmbush || agent.isStopped || !agent.hasPath || agent.pathPending)
        {
            lastProgressPosition = transform.position;
            stuckSince = Time.time;
            return;
        }

        if (Vector3.Distance(Flat(transform.position), Flat(lastProgressPosition)) > 0.08f)
        {
            lastProgressPosition = transform.position;
            stuckSince = Time.time;
            return;
        }

        if (Time.time - stuckSince < 2.8f) return;
        routeIndex = (routeIndex + 1) % route.Length;
        currentGoal = PickRoutePoint();
        SetDestinationSafe(currentGoal, 12f);
        stuckSince = Time.time;
    }

    /// <summary>
    /// ResetPath clears hasPath, which MonitorStuck and ReachedCurrentGoal both read.
    /// </summary>
    void StopMoving()
    {
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }
    }

    /// <summary>
    /// StrafeAmount is the sideways share of velocity from -1 to 1, so moving straight right gives
    /// 1. In combat near cover, a crouch starts with a 3.5% chance per frame once the last one is
    /// nearly over, and lasts 1 to 2.2 s. Out of combat, crouching follows the active tactical
    /// hold's crouch flag.
    /// </summary>
    void UpdateTacticalPose(bool seesTarget, Transform combatTarget)
    {
        Vector3 velocity = agent != null ? agent.velocity.WithY(0f) : Vector3.zero;
        float speed = velocity.magnitude;
        StrafeAmount = speed > 0.05f ? Mathf.Clamp(Vector3.Dot(transform.right, velocity.normalized), -1f, 1f) : 0f;

        bool tacticalCrouch = Time.time < tacticalHoldUntil && tacticalOrder.crouch;
        if (seesTarget && combatTarget != null)
        {
            if (IsNearCover() && Time.time > crouchUntil - 0.3f && Random.value < 0.035f)
                crouchUntil = Time.time + Random.Range(1f, 2.2f);
            IsCrouching = Time.time < crouchUntil;
        }
        else
        {
            IsCrouching = tacticalCrouch;
        }
        // Scales the speed the movement step set this frame; for example, a combatSpeed of 2.15
        // becomes about 1.55.
        if (IsCrouching && agent != null)
            agent.speed *= 0.72f;

        // Hops are checked every 1.2 to 2.8 s, only while uncrouched and moving faster than 1.15
        // m/s, and each hop keeps IsHopping set for about 0.3 s.
        if (Time.time >= nextHopCheck)
        {
            nextHopCheck = Time.time + Random.Range(1.2f, 2.8f);
            if (!IsCrouching && speed > 1.15f && LowObstacleAhead(velocity.normalized))
                hopUntil = Time.time + Random.Range(0.24f, 0.36f);
        }

        IsHopping = traversingLink || Time.time < hopUntil;
    }

    /// <summary>
    /// True only for a cover-named collider hit within 0.8 m by a ray at 0.62 m height, whose top
    /// is 0.22 to 1.18 m above the bot's feet, and only if a ray at 1.52 m hits nothing within 0.85
    /// m.
    /// </summary>
    bool LowObstacleAhead(Vector3 direction)
    {
        if (direction.sqrMagnitude < 0.01f) return false;
        if (!Physics.Raycast(transform.position + Vector3.up * 0.62f, direction, out RaycastHit hit, 0.8f, ~0, QueryTriggerInteraction.Ignore))
            return false;
        if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform))
            return false;
        Bounds bounds = hit.collider.bounds;
        float obstacleHeight = bounds.max.y - transform.position.y;
        if (obstacleHeight < 0.22f || obstacleHeight > 1.18f)
            return false;
        if (Physics.Raycast(transform.position + Vector3.up * 1.52f, direction, 0.85f, ~0, QueryTriggerInteraction.Ignore))
            return false;
        string obstacleName = hit.collider.name.ToLowerInvariant();
        return ContainsCoverName(obstacleName);
    }

    bool IsNearCover()
    {
        Collider[] hits = Physics.OverlapSphere(transform.position + Vector3.up * 0.7f, 2.2f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider hit = hits[i];
            if (hit == null || hit.transform.IsChildOf(transform)) continue;
            string name = hit.name.ToLowerInvariant();
            if (ContainsCoverName(name)) return true;
        }
        return false;
    }

    /// <summary>
    /// Cover is recognized only by substrings of the object name, so renaming scene objects changes
    /// cover seeking, crouching and hopping. Callers pass a name that is already lowercase.
    /// </summary>
    static bool ContainsCoverName(string lowerName)
    {
        return lowerName.Contains("crate") || lowerName.Contains("box") || lowerName.Contains("barrel") ||
               lowerName.Contains("cover") || lowerName.Contains("barrier") || lowerName.Contains("pillar") ||
               lowerName.Contains("generator") || lowerName.Contains("door");
    }

    /// <summary>
    /// Priority: a visible target, then an active tactical look point, then the travel direction;
    /// when none applies, the rotation is left unchanged.
    /// </summary>
    void FaceIntent(bool seesPlayer, Transform combatTarget)
    {
        if (seesPlayer && combatTarget != null)
        {
            FaceToward(combatTarget.position, turnSpeed + 2f);
            return;
        }

        if (Time.time < tacticalLookUntil)
        {
            FaceToward(tacticalLookPoint, turnSpeed);
            return;
        }

        if (agent.velocity.sqrMagnitude > 0.04f)
            FaceToward(transform.position + agent.velocity, turnSpeed);
    }

    void FaceLikelyLane()
    {
        if (playerHealth != null)
        {
            FaceToward(playerHealth.transform.position, turnSpeed * 0.65f);
            return;
        }
        FaceToward(route[(routeIndex + 1) % route.Length], turnSpeed * 0.5f);
    }

    /// <summary>
    /// Turns at speed * 55 degrees per second, so turnSpeed 6.5 gives 357.5 degrees per second.
    /// Only yaw changes, because the direction is flattened.
    /// </summary>
    void FaceToward(Vector3 worldPoint, float speed)
    {
        Vector3 flat = (worldPoint - transform.position).WithY(0f);
        if (flat.sqrMagnitude < 0.001f) return;
        Quaternion target = Quaternion.LookRotation(flat.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, speed * 55f * Time.deltaTime);
    }

    /// <summary>
    /// With a computed path, it uses the remaining path distance, with a floor of stoppingDistance
    /// + 0.2; for example, radius 0.85 with stoppingDistance 0.8 gives 1.0 m. Without a path, it
    /// falls back to flat straight-line distance to currentGoal.
    /// </summary>
    bool ReachedCurrentGoal(float radius)
    {
        if (agent.hasPath && !agent.pathPending)
            return agent.remainingDistance <= Mathf.Max(radius, agent.stoppingDistance + 0.2f);
        return (transform.position - currentGoal).WithY(0f).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Expresses agent velocity on local forward and side axes, so moving straight backward gives
    /// forward -1 and side 0; below 0.05 m/s both are zero. walk is set when the agent speed is
    /// under 90% of pushSpeed; for example, combat at aggression 0, 1.85 against 2.2, counts as
    /// walking.
    /// </summary>
    void UpdateVirtualInput(bool firing)
    {
        Vector3 velocity = agent != null ? agent.velocity.WithY(0f) : Vector3.zero;
        Vector3 local = velocity.sqrMagnitude > 0.0025f
            ? transform.InverseTransformDirection(velocity.normalized)
            : Vector3.zero;
        VirtualInput = new SunstoneBotVirtualInput
        {
            forward = Mathf.Clamp(local.z, -1f, 1f),
            side = Mathf.Clamp(local.x, -1f, 1f),
            walk = agent != null && agent.speed < pushSpeed * 0.9f,
            duck = IsCrouching,
            jump = IsHopping,
            fire = firing,
            lookAt = Time.time < tacticalLookUntil ? tacticalLookPoint : transform.position + transform.forward * 12f
        };
    }

    /// <summary>
    /// default clears every axis and flag and sets lookAt to the zero vector.
    /// </summary>
    void ResetVirtualInput()
    {
        VirtualInput = default;
    }

    static float DistanceFlat(Vector3 a, Vector3 b)
    {
        return Vector3.Distance(a.WithY(0f), b.WithY(0f));
    }

    static Vector3 Flat(Vector3 value)
    {
        value.y = 0f;
        return value;
    }
}
