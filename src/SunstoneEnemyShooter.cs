/*
 * Runs an AI gunman that picks the nearest hostile combatant, or a player outside the teams as a
 * fallback, tests line of sight every frame, turns toward what it sees and fires hitscan bursts
 * with random spread. Update keeps a fixed order: difficulty refresh, own-death check, target
 * refresh, blindness, sight test, then firing gated by reaction time and nextFireTime.
 * PlayerVisible, LastSeenTime and LastKnownPlayerPosition hold the sight state that other code
 * reads and that keeps the shooter facing the last known spot for memorySeconds. ApplyDifficulty
 * overwrites the tuning fields in Awake and every 1.5 seconds after.
 */
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(DamageableTarget))]
public sealed class SunstoneEnemyShooter : MonoBehaviour
{
    public Transform player;
    public Transform muzzle;
    public Material tracerMaterial;
    [Header("Combat")]
    public int damage = 9;
    public float range = 62f;
    public float visionAngle = 82f;
    public float aimHeight = 1.45f;

    public float accuracyDegrees = 2.4f;
    public float movingSpreadPenalty = 1.35f;
    public float burstMiss = 0.18f;

    public float reactionTime = 0.32f;
    public float memorySeconds = 4.5f;

    [Header("Bursts")]
    public float shotSpacing = 0.13f;
    public float burstCooldown = 0.85f;
    public int minBurstShots = 2;
    public int maxBurstShots = 5;

    public bool PlayerVisible { get; private set; }
    /// <summary>
    /// Starting at -999 makes SecondsSinceSeen huge before any sighting, so the memory branch in
    /// Update stays off until the first contact.
    /// </summary>
    public float LastSeenTime { get; private set; } = -999f;
    public Vector3 LastKnownPlayerPosition { get; private set; }
    public float SecondsSinceSeen => Time.time - LastSeenTime;
    public Transform CurrentTargetTransform { get; private set; }
    public SunstoneCombatant CurrentTarget { get; private set; }
    public bool TargetVisible => PlayerVisible;
    public Vector3 LastKnownTargetPosition => LastKnownPlayerPosition;

    DamageableTarget damageable;
    SunstonePlayerHealth playerHealth;
    SunstoneCombatant selfCombatant;
    float nextFireTime;
    /// <summary>
    /// -999 marks "not in sight". It is set only on the frame sight is gained and reset whenever
    /// sight is lost, which restarts both the reaction delay and the aim-hold bonus.
    /// </summary>
    float visibleSince = -999f;
    int burstShotsLeft;
    float blindedUntil;
    SunstoneDifficultyStats difficultyStats;
    float nextDifficultyRefresh;
    float nextTargetRefresh;

    void Awake()
    {
        damageable = GetComponent<DamageableTarget>();
        selfCombatant = GetComponent<SunstoneCombatant>();
        AcquirePlayer();
        ApplyDifficulty();
        nextFireTime = Time.time + Random.Range(0.35f, 1.1f);
    }

    void Update()
    {
        RefreshDifficultyIfNeeded();
        if (damageable != null && !damageable.IsAlive)
        {
            PlayerVisible = false;
            return;
        }

        RefreshTargetIfNeeded();
        if (!HasLivePlayer())
        {
            AcquirePlayer();
            PlayerVisible = false;
            return;
        }

        // While blinded, the shooter neither updates LastSeenTime nor turns toward the last known
        // spot, so memory runs down during the blindness.
        if (Time.time < blindedUntil)
        {
            PlayerVisible = false;
            return;
        }

        Vector3 eye = EyePosition();
        Vector3 playerAim = AimTarget();
        Vector3 toPlayer = playerAim - eye;
        bool wasVisible = PlayerVisible;
        PlayerVisible = CanSeePlayer(eye, playerAim, toPlayer);

        if (PlayerVisible)
        {
            LastKnownPlayerPosition = CurrentTargetTransform != null ? CurrentTargetTransform.position : player.position;
            LastSeenTime = Time.time;
            if (CurrentTarget != null)
                SunstoneBotTactics.ReportContact(selfCombatant, CurrentTarget, LastKnownPlayerPosition);
            if (!wasVisible)
                visibleSince = Time.time;
            FaceToward(playerAim, 8.5f);
        }
        else
        {
            visibleSince = -999f;
            // Example: with memorySeconds 4.5 and the last sighting at t = 10, the shooter keeps
            // turning toward the remembered spot at the slower rate 4.5 until t = 14.5.
            if (SecondsSinceSeen < memorySeconds)
            {
                FaceToward(LastKnownPlayerPosition + Vector3.up * 1.2f, 4.5f);
            }
            return;
        }

        // Both gates must pass. With reactionTime 0.32 and sight gained at t = 5.0, the first shot
        // comes no earlier than t = 5.32, and later if nextFireTime is still ahead.
        if (Time.time - visibleSince < reactionTime || Time.time < nextFireTime)
            return;

        FireBurstShot(eye, toPlayer.normalized);
    }

    public bool CanSeePlayerNow()
    {
        if (!HasLivePlayer())
            return false;
        Vector3 eye = EyePosition();
        Vector3 target = AimTarget();
        return CanSeePlayer(eye, target, target - eye);
    }

    public bool CanSeeCurrentTargetNow()
    {
        return CanSeePlayerNow();
    }

    public void Blind(float seconds)
    {
        // Max keeps a shorter Blind from cutting a longer one short: blindedUntil 12 at t = 10
        // stays 12 after Blind(1).
        blindedUntil = Mathf.Max(blindedUntil, Time.time + seconds);
        PlayerVisible = false;
        burstShotsLeft = 0;
        nextFireTime = blindedUntil + Random.Range(0.15f, 0.55f);
    }

    /// <summary>Пересчитать характеристики из выбранной сложности.</summary>
    public void ApplyDifficulty()
    {
        difficultyStats = SunstoneDifficulty.ResolveForCurrentPlayer();
        reactionTime = difficultyStats.reactionTime;
        accuracyDegrees = difficultyStats.aimError;
        shotSpacing = difficultyStats.fireInterval;
        // Mathf.Lerp clamps aggression to 0–1. At aggression 0.5 this gives burstCooldown 0.84 s,
        // burstMiss 0.18 and bursts of 2–5 shots; at 0.9 the bursts grow to 3–6.
        burstCooldown = Mathf.Lerp(1.1f, 0.58f, difficultyStats.aggression);
        burstMiss = Mathf.Lerp(0.28f, 0.08f, difficultyStats.aggression);
        minBurstShots = difficultyStats.aggression > 0.75f ? 3 : 2;
        maxBurstShots = difficultyStats.aggression > 0.85f ? 6 : 5;
        nextDifficultyRefresh = Time.time + 1.5f;
    }

    void RefreshDifficultyIfNeeded()
    {
        if (Time.time >= nextDifficultyRefresh)
            ApplyDifficulty();
    }

    bool HasLivePlayer()
    {
        if (CurrentTarget != null)
            return CurrentTarget.IsAlive;
        return player != null && playerHealth != null && playerHealth.IsAlive;
    }

    void AcquirePlayer()
    {
        selfCombatant = selfCombatant != null ? selfCombatant : GetComponent<SunstoneCombatant>();
        CurrentTarget = PickBestCombatantTarget();
        if (CurrentTarget != null)
        {
            CurrentTargetTransform = CurrentTarget.transform;
            player = CurrentTargetTransform;
            playerHealth = CurrentTarget.PlayerHealth;
            LastKnownPlayerPosition = CurrentTargetTransform.position;
            return;
        }
        SunstonePlayerHealth health = FindAnyObjectByType<SunstonePlayerHealth>();
        if (health == null) return;
        // A player who is a combatant has already been weighed by the scan, team rule and all, so
        // the fallback serves only a player outside the teams.
        if (health.GetComponent<SunstoneCombatant>() != null)
        {
            // Clearing these makes HasLivePlayer false, so Update re-acquires every frame until a
            // hostile combatant appears.
            player = null;
            playerHealth = null;
            CurrentTargetTransform = null;
            return;
        }
        playerHealth = health;
        player = health.transform;
        CurrentTargetTransform = player;
        // This is always null here, because a player with SunstoneCombatant returned above. Aiming
        // and sight checks therefore take their no-combatant paths.
        CurrentTarget = player.GetComponent<SunstoneCombatant>();
        LastKnownPlayerPosition = player.position;
    }

    void RefreshTargetIfNeeded()
    {
        if (Time.time < nextTargetRefresh && HasLivePlayer())
            return;
        nextTargetRefresh = Time.time + Random.Range(0.25f, 0.55f);
        AcquirePlayer();
    }

    SunstoneCombatant PickBestCombatantTarget()
    {
        SunstoneCombatant[] allCombatants = FindObjectsByType<SunstoneCombatant>(FindObjectsInactive.Exclude);
        if (allCombatants == null || allCombatants.Length == 0)
            return null;

        SunstoneTeamId ownTeam = selfCombatant != null ? selfCombatant.team : SunstoneTeamId.Neutral;
        SunstoneCombatant best = null;
        float bestDistance = float.MaxValue;
        Vector3 origin = transform.position;
        foreach (SunstoneCombatant candidate in allCombatants)
        {
            if (candidate == null || candidate == selfCombatant || !candidate.IsAlive)
                continue;
            // A shooter with a team skips its own team and also neutrals; a neutral shooter may
            // target anyone but itself.
            if (ownTeam != SunstoneTeamId.Neutral && candidate.team == ownTeam)
                continue;
            if (candidate.team == SunstoneTeamId.Neutral && ownTeam != SunstoneTeamId.Neutral)
                continue;

            // Squared distances keep the same order as real ones without a square root. The strict
            // comparison keeps the first candidate on ties.
            float d2 = (candidate.transform.position - origin).sqrMagnitude;
            if (d2 < bestDistance)
            {
                best = candidate;
                bestDistance = d2;
            }
        }
        return best;
    }

    Vector3 EyePosition()
    {
        return transform.position + Vector3.up * aimHeight;
    }

    Vector3 AimTarget()
    {
        if (CurrentTarget != null)
            return CurrentTarget.AimPoint;
        return player.position + Vector3.up * 1.25f;
    }

    bool CanSeePlayer(Vector3 eye, Vector3 target, Vector3 toPlayer)
    {
        float sqrDistance = toPlayer.sqrMagnitude;
        // Example: range 62 gives a limit of 3844. A target closer than 0.1 m (squared 0.01) also
        // counts as unseen.
        if (sqrDistance > range * range || sqrDistance < 0.01f) return false;

        Vector3 flat = toPlayer.WithY(0f);
        // The cone is tested on the horizontal plane only, so height differences never fail it,
        // and a target almost straight above or below skips the test. visionAngle 82 means 82° on
        // each side of forward.
        if (flat.sqrMagnitude > 0.001f && Vector3.Angle(transform.forward, flat.normalized) > visionAngle)
            return false;

        if (SunstoneSmokeVolume.BlocksLine(eye, target))
            return false;

        float distance = Mathf.Sqrt(sqrDistance);
        // The extra 0.15 m lets the ray reach the target's own collider. The hits are sorted
        // because RaycastAll returns them in no set order.
        RaycastHit[] hits = Physics.RaycastAll(eye, toPlayer.normalized, distance + 0.15f, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // Only the first hit outside the shooter decides. A combatant counts if it is the current
        // target, or if there is no current target; a player health counts only as the player;
        // anything else blocks sight.
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
                continue;
            SunstoneCombatant combatant = hit.collider.GetComponentInParent<SunstoneCombatant>();
            if (combatant != null)
            {
                return CurrentTarget == null || combatant == CurrentTarget;
            }
            SunstonePlayerHealth health = hit.collider.GetComponentInParent<SunstonePlayerHealth>();
            return health != null && (CurrentTarget == null || health.transform == player);
        }
        return true;
    }

    void FaceToward(Vector3 worldPoint, float speed)
    {
        // Turns on yaw only. Slerp with deltaTime × speed closes a share of the remaining gap each
        // frame.
        Vector3 toTarget = (worldPoint - transform.position).WithY(0f);
        if (toTarget.sqrMagnitude < 0.001f) return;
        Quaternion targetRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * speed);
    }

    void FireBurstShot(Vector3 origin, Vector3 direction)
    {
        Vector3 aimTarget = AimTarget();
        Vector3 muzzlePoint = muzzle != null ? muzzle.position : origin;
        Vector3 toAim = aimTarget - muzzlePoint;
        // The muzzle can be blocked where the eye is not, so sight is rechecked from the muzzle.
        // On failure the burst ends and the next try comes 0.18–0.42 s later.
        if (!CanSeePlayer(muzzlePoint, aimTarget, toAim))
        {
            PlayerVisible = false;
            burstShotsLeft = 0;
            nextFireTime = Time.time + Random.Range(0.18f, 0.42f);
            return;
        }

        if (burstShotsLeft <= 0)
            burstShotsLeft = Random.Range(minBurstShots, maxBurstShots + 1);

        burstShotsLeft--;

        // Spread tightens over 2.2 s of unbroken sight. With accuracyDegrees 2.4 it is 4.44° on
        // first sight and 2.064° after 2.2 s, or 2.79° while moving at full speed (×1.35).
        float holdInAimBonus = Mathf.Clamp01((Time.time - visibleSince) / 2.2f);
        float spread = Mathf.Lerp(accuracyDegrees * 1.85f, accuracyDegrees * 0.86f, holdInAimBonus);
        spread *= MovementSpreadMultiplier();

        // The distance factor is 0 at 10 m or closer and 1 at range. Example: burstMiss 0.18 at 36
        // m of 62 gives 0.09, plus 0.049 at full speed, so 0.139.
        float distFactor = Mathf.InverseLerp(10f, range, toAim.magnitude);
        float missChance = Mathf.Clamp01(burstMiss * distFactor + Mathf.Max(0f, MovementSpreadMultiplier() - 1f) * 0.14f);
        if (Random.value < missChance)
            spread *= Random.Range(2.4f, 4.1f);

        SunstoneAudio.Play("shot_enemy", muzzlePoint, 0.56f, 1f, 0.07f);
        SunstoneBotTactics.ReportNoise(gameObject, muzzlePoint, 1f);
        FireAtPlayer(muzzlePoint, toAim.normalized, spread);

        // Inside a burst the next shot follows after shotSpacing plus 0.02–0.08 s, for example
        // 0.15–0.21 s with 0.13. After the last shot it waits burstCooldown plus 0.25–0.7 s.
        nextFireTime = Time.time + (burstShotsLeft > 0 ? shotSpacing + Random.Range(0.02f, 0.08f) : burstCooldown + Random.Range(0.25f, 0.7f));
    }

    void FireAtPlayer(Vector3 origin, Vector3 direction, float spread)
    {
        direction = ApplyConeSpread(direction, spread);
        Vector3 end = origin + direction * range;

        RaycastHit[] hits = Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // The first hit outside the shooter ends the ray. A combatant takes damage at the hit
        // point, a player health takes damage with the muzzle as origin, and anything else only
        // stops the tracer; with no hit the tracer spans the full range.
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            end = hit.point;
            SunstoneCombatant combatant = hit.collider.GetComponentInParent<SunstoneCombatant>();
            if (combatant != null)
            {
                combatant.ApplyDamage(damage, hit.point, -direction, gameObject);
                break;
            }
            SunstonePlayerHealth health = hit.collider.GetComponentInParent<SunstonePlayerHealth>();
            if (health == null) break;
            health.ApplyDamage(damage, origin, gameObject);
            break;
        }

        SpawnTracer(origin, end);
    }

    float MovementSpreadMultiplier()
    {
        NavMeshAgent agent = GetComponent<NavMeshAgent>();
        if (agent == null) return 1f;
        // Example: agent speed 3.5 and horizontal velocity 1.75 give 0.5, so the multiplier is
        // 1.175 with movingSpreadPenalty 1.35.
        float speedNormalized = Mathf.Clamp01(agent.velocity.WithY(0f).magnitude / Mathf.Max(0.01f, agent.speed));
        return Mathf.Lerp(1f, movingSpreadPenalty, speedNormalized);
    }

    static Vector3 ApplyConeSpread(Vector3 direction, float degrees)
    {
        if (degrees <= 0.01f) return direction.normalized;
        direction.Normalize();
        // A random point in a disc of radius tan(degrees), placed one unit along the direction,
        // tilts the ray by at most the given angle.
        Vector2 circle = Random.insideUnitCircle * Mathf.Tan(degrees * Mathf.Deg2Rad);
        Vector3 tangent = Vector3.Cross(Vector3.up, direction);
        // For a straight up or down direction the cross product with up is zero, so another axis
        // stands in.
        if (tangent.sqrMagnitude < 0.001f) tangent = Vector3.right;
        tangent.Normalize();
        Vector3 bitangent = Vector3.Cross(direction, tangent).normalized;
        return (direction + tangent * circle.x + bitangent * circle.y).normalized;
    }

    void SpawnTracer(Vector3 start, Vector3 end)
    {
        GameObject tracer = new GameObject("Enemy Tracer");
        LineRenderer line = tracer.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
        line.startWidth = 0.018f;
        line.endWidth = 0.006f;
        // Without a set material every tracer creates a new Material, which goes with the tracer.
        line.material = tracerMaterial != null ? tracerMaterial : new Material(Shader.Find("Sprites/Default"));
        line.startColor = new Color(1f, 0.36f, 0.16f, 0.95f);
        line.endColor = new Color(1f, 0.9f, 0.4f, 0.2f);
        Destroy(tracer, 0.08f);
        if (tracerMaterial == null) Destroy(line.sharedMaterial, 0.08f);
    }
}
