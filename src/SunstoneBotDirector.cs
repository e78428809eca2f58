/*
 * Keeps enemy bots in a usable state, gives them tactical destinations, and adds procedural lean
 * and sway to their models. The director rescans every 1.25 seconds. It reactivates each bot,
 * moves any bot that is out of bounds or has no visible renderer to a fixed spot, and drops its
 * "Bot Visual Root" child onto the ground. The static tactics class holds one shared memory per
 * team: contact and noise reports write into it, and order requests read from it before they fall
 * back to fixed waypoint routes chosen by seed. The animator only rotates that same visual root
 * each frame, so it does not conflict with the director's vertical repositioning.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Keeps bots active, visible and on the ground after spawns/respawns/cover swaps.
/// </summary>
public sealed class SunstoneBotDirector : MonoBehaviour
{
    /// <summary>
    /// Rescue positions are picked by the bot's index in the sorted list, modulo nine. For example,
    /// index 10 uses 10 % 9 = 1, which is (10, 0, 38).
    /// </summary>
    private static readonly Vector3[] RescueSpots =
    {
        new Vector3(2f, 0f, 36f), new Vector3(10f, 0f, 38f),
        new Vector3(20f, 1.70f, 26f), new Vector3(27f, 1.70f, 24f),
        new Vector3(-27f, 0f, 9f), new Vector3(-18f, 0f, 14f),
        new Vector3(0f, 0f, 12f), new Vector3(31f, 0f, -6f), new Vector3(-24f, 0f, -12f)
    };

    /// <summary>
    /// Only targets that also carry a SunstoneEnemyShooter are kept. The list is ordered by name so
    /// each bot tends to keep the same rescue index.
    /// </summary>
    private readonly List<DamageableTarget> bots = new List<DamageableTarget>();
    /// <summary>
    /// Time at which the next repair pass may run.
    /// </summary>
    private float nextScan;

    private void Start()
    {
        RefreshBots();
    }

    private void Update()
    {
        if (Time.time < nextScan) return;
        nextScan = Time.time + 1.25f;
        // The scene is searched only when the list is empty, so bots added later are picked up
        // only after every tracked bot has been destroyed.
        if (bots.Count == 0) RefreshBots();

        // Walking backwards lets RemoveAt drop destroyed bots (Unity's overloaded null check)
        // without skipping the entries still to visit.
        for (int index = bots.Count - 1; index >= 0; index--)
        {
            DamageableTarget bot = bots[index];
            if (bot == null)
            {
                bots.RemoveAt(index);
                continue;
            }
            // Passes the current list index, so removing an entry shifts the rescue spot of every
            // bot that comes after it.
            RepairBot(bot, index);
        }
    }

    private void RefreshBots()
    {
        bots.Clear();
        // Inactive objects are included so that disabled bots can be found and switched back on.
        DamageableTarget[] found = FindObjectsByType<DamageableTarget>(FindObjectsInactive.Include);
        foreach (var target in found)
        {
            if (target == null || target.GetComponent<SunstoneEnemyShooter>() == null) continue;
            bots.Add(target);
        }
        // Ordinal sorting gives an order that does not depend on the culture or on the order in
        // which the objects were found.
        bots.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
    }

    private void RepairBot(DamageableTarget bot, int index)
    {
        if (!bot.gameObject.activeSelf) bot.gameObject.SetActive(true);
        // A bot counts as lost below y = -2, or beyond 58 units on x or 64 units on z from the
        // origin.
        bool invalidPosition = bot.transform.position.y < -2f || Mathf.Abs(bot.transform.position.x) > 58f || Mathf.Abs(bot.transform.position.z) > 64f;
        bool missingVisual = !HasUsableVisual(bot);
        if (invalidPosition || missingVisual)
        {
            // Spreads bots by up to 0.8 units around the spot so that two bots sharing a spot do
            // not stack.
            Vector3 rescue = RescueSpots[index % RescueSpots.Length] + Random.insideUnitSphere.WithY(0f) * 0.8f;
            // Lifting the bot by 0.4 leaves room for the ground snap below to settle it.
            bot.transform.position = rescue + Vector3.up * 0.4f;
            // Faces the bot roughly along -z, with a random yaw of ±35 degrees.
            bot.transform.rotation = Quaternion.Euler(0f, 180f + Random.Range(-35f, 35f), 0f);
        }

        // Grounding runs on every pass, whether or not the bot was rescued.
        SunstoneTargetPatrol patrol = bot.GetComponent<SunstoneTargetPatrol>();
        if (patrol != null) patrol.SnapToGround(true);
        SeatVisualOnGround(bot);
    }

    private bool HasUsableVisual(DamageableTarget bot)
    {
        Renderer[] renderers = bot.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            // Counts a renderer only if it is enabled and its object is active in the hierarchy; a
            // bot with no renderers counts as missing its visual.
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy) return true;
        }
        return false;
    }

    private void SeatVisualOnGround(DamageableTarget bot)
    {
        // Looks for the visual under two child names, checking "Bot Visual Root" first.
        Transform visual = bot.transform.Find("Bot Visual Root");
        if (visual == null) visual = bot.transform.Find("Bot Character Visual");
        if (visual == null) return;

        Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;

        Bounds bounds = renderers[0].bounds;
        // Merges the world bounds of every renderer, so bounds.min.y is the lowest point of the
        // whole model.
        for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
        // If nothing suitable is hit, the ground is taken to be the bot's own pivot height.
        float groundY = bot.transform.position.y + 0.015f;
        // Casts 8 units down from 2.4 units above the pivot against all layers. Raycast reports
        // only the nearest hit, so if the bot's own collider is hit first the fallback height is
        // used.
        if (Physics.Raycast(bot.transform.position + Vector3.up * 2.4f, Vector3.down, out RaycastHit hit, 8f,
                ~0, QueryTriggerInteraction.Ignore)
            && hit.collider != null && !hit.collider.transform.IsChildOf(bot.transform) && !hit.collider.isTrigger)
        {
            groundY = hit.point.y + 0.015f;
        }
        // For example, with ground at 0.015 and the model's lowest point at 0.3, the correction is
        // -0.285 and the visual moves down.
        float correction = groundY - bounds.min.y;
        // Corrections of 0.01 or less are skipped as jitter, and corrections of 1.2 or more are
        // ignored rather than applied.
        if (Mathf.Abs(correction) > 0.01f && Mathf.Abs(correction) < 1.2f) visual.position += Vector3.up * correction;
    }
}

/// <summary>
/// All state is static and shared by every bot, so one bot's report changes the orders given to its
/// whole team.
/// </summary>
public static class SunstoneBotTactics
{
    /// <summary>
    /// How long a sighted enemy position stays usable, in seconds.
    /// </summary>
    private const float ContactMemorySeconds = 8.5f;
    /// <summary>
    /// How long a heard noise stays usable, in seconds.
    /// </summary>
    private const float NoiseMemorySeconds = 5.2f;

    private static readonly Vector3 SiteA = new Vector3(22f, 1.76f, 26f);
    private static readonly Vector3 SiteB = new Vector3(-25f, 0.18f, 8f);
    private static readonly Vector3 MidDoors = new Vector3(0f, 0f, -8f);
    private static readonly Vector3 UpperMid = new Vector3(4f, 0f, 10f);
    private static readonly Vector3 LongDoors = new Vector3(32f, 0f, -14f);
    private static readonly Vector3 ShortStairs = new Vector3(10f, 0f, 18f);
    private static readonly Vector3 BTunnel = new Vector3(-26f, 0f, -8f);
    private static readonly Vector3 BEntry = new Vector3(-24f, 0.18f, 8f);
    private static readonly Vector3 CTSpawn = new Vector3(8f, 0f, 36f);

    /// <summary>
    /// Each route is an ordered list of waypoints; FollowRoute advances along it from the point
    /// nearest the bot.
    /// </summary>
    private static readonly Vector3[] AttackALong = { new Vector3(-10f, 0f, -34f), new Vector3(7f, 0f, -31f), new Vector3(25f, 0f, -25f), LongDoors, new Vector3(32f, 0f, 4f), new Vector3(28f, 0.8f, 17f), SiteA };
    private static readonly Vector3[] AttackAShort = { new Vector3(-9f, 0f, -34f), MidDoors, new Vector3(2f, 0f, 8f), ShortStairs, new Vector3(15f, 1.2f, 23f), SiteA };
    private static readonly Vector3[] AttackB = { new Vector3(-17f, 0f, -29f), new Vector3(-24f, 0f, -20f), BTunnel, new Vector3(-26f, 0.1f, 1f), BEntry, SiteB };
    private static readonly Vector3[] AttackMidSplit = { new Vector3(-7f, 0f, -34f), MidDoors, UpperMid, new Vector3(-5f, 0f, 17f), new Vector3(-16f, 0f, 13f), SiteB };
    private static readonly Vector3[] DefendA = { CTSpawn, new Vector3(14f, 0f, 34f), new Vector3(19f, 1.76f, 29f), SiteA };
    private static readonly Vector3[] DefendLong = { CTSpawn, new Vector3(18f, 0f, 28f), new Vector3(27f, 0.8f, 18f), new Vector3(32f, 0f, 4f), LongDoors };
    private static readonly Vector3[] DefendShort = { CTSpawn, new Vector3(7f, 0f, 31f), new Vector3(6f, 0f, 18f), ShortStairs };
    private static readonly Vector3[] DefendB = { new Vector3(-4f, 0f, 34f), new Vector3(-14f, 0f, 24f), new Vector3(-20f, 0f, 15f), SiteB };
    private static readonly Vector3[] DefendMid = { CTSpawn, new Vector3(4f, 0f, 25f), UpperMid, MidDoors };
    private static TeamMemory attackersMemory;
    private static TeamMemory defendersMemory;
    private static Vector3 globalNoisePosition;
    /// <summary>
    /// Starts far in the past so that no global noise counts until one is reported.
    /// </summary>
    private static float globalNoiseTime = -999f;
    private static float globalNoiseLoudness;
    private static SunstoneTeamId globalNoiseTeam = SunstoneTeamId.Neutral;

    /// <summary>
    /// A default value has both times at zero, and the &gt; 0.01 checks treat that as having
    /// nothing remembered.
    /// </summary>
    private struct TeamMemory
    {
        public Vector3 contactPosition;
        public float contactTime;
        public Vector3 noisePosition;
        public float noiseTime;
        public float noiseLoudness;
    }

    public static void ReportContact(SunstoneCombatant observer, SunstoneCombatant target, Vector3 position)
    {
        // Ignores reports from neutral observers and about teammates; the contact is stored in the
        // observer's team memory.
        if (observer == null || target == null || observer.team == SunstoneTeamId.Neutral || observer.team == target.team) return;
        TeamMemory memory = MemoryFor(observer.team);
        memory.contactPosition = position;
        memory.contactTime = Time.time;
        SetMemory(observer.team, memory);
    }

    public static void ReportNoise(GameObject source, Vector3 position, float loudness)
    {
        SunstoneCombatant combatant = source != null ? source.GetComponentInParent<SunstoneCombatant>() : null;
        SunstoneTeamId team = combatant != null ? combatant.team : SunstoneTeamId.Neutral;
        globalNoisePosition = position;
        globalNoiseTime = Time.time;
        // The clamp bounds the hearing-range multiplier used in TryGetThreatMemory to between 0.35
        // and 2.2.
        globalNoiseLoudness = Mathf.Clamp(loudness, 0.35f, 2.2f);
        globalNoiseTeam = team;

        // A noise goes into the memory of the team opposite the one that made it.
        if (team == SunstoneTeamId.Attackers)
        {
            TeamMemory defender = defendersMemory;
            defender.noisePosition = position;
            defender.noiseTime = Time.time;
            defender.noiseLoudness = globalNoiseLoudness;
            defendersMemory = defender;
        }
        else if (team == SunstoneTeamId.Defenders)
        {
            TeamMemory attacker = attackersMemory;
            attacker.noisePosition = position;
            attacker.noiseTime = Time.time;
            attacker.noiseLoudness = globalNoiseLoudness;
            attackersMemory = attacker;
        }
        else
        {
            // Noise from a neutral or unrecognised source goes into both teams' memories.
            TeamMemory attacker = attackersMemory;
            attacker.noisePosition = position;
            attacker.noiseTime = Time.time;
            attacker.noiseLoudness = globalNoiseLoudness;
            attackersMemory = attacker;
            TeamMemory defender = defendersMemory;
            defender.noisePosition = position;
            defender.noiseTime = Time.time;
            defender.noiseLoudness = globalNoiseLoudness;
            defendersMemory = defender;
        }
    }

    /// <summary>
    /// Checks in priority order: a recent contact, then the team's own noise memory, then the last
    /// global noise. Each check measures horizontal distance only.
    /// </summary>
    public static bool TryGetThreatMemory(SunstoneTeamId listenerTeam, Vector3 listenerPosition, float range, out Vector3 position, out bool hardContact)
    {
        TeamMemory memory = MemoryFor(listenerTeam);
        hardContact = false;
        position = Vector3.zero;
        // A contact reaches 1.25 × range; for example, with range 20 it is kept up to 25 units
        // away.
        if (memory.contactTime > 0.01f && Time.time - memory.contactTime <= ContactMemorySeconds
            && Vector3.Distance(listenerPosition.WithY(0f), memory.contactPosition.WithY(0f)) <= range * 1.25f)
        {
            position = memory.contactPosition;
            hardContact = true;
            return true;
        }
        float noiseAge = Time.time - memory.noiseTime;
        // Louder noises carry further, with a floor of 0.55. With range 20, loudness 0.35 gives 11
        // units and loudness 2.2 gives 44 units.
        float localNoiseRange = range * Mathf.Max(0.55f, memory.noiseLoudness);
        if (memory.noiseTime > 0.01f && noiseAge <= NoiseMemorySeconds
            && Vector3.Distance(listenerPosition.WithY(0f), memory.noisePosition.WithY(0f)) <= localNoiseRange)
        {
            position = memory.noisePosition;
            return true;
        }
        // The global noise still counts if a teammate made it, but only when the team stored with
        // it is Neutral or not the listener's team.
        if (globalNoiseTime > 0.01f && Time.time - globalNoiseTime <= NoiseMemorySeconds
            && (globalNoiseTeam == SunstoneTeamId.Neutral || globalNoiseTeam != listenerTeam)
            && Vector3.Distance(listenerPosition.WithY(0f), globalNoisePosition.WithY(0f)) <= range * Mathf.Max(0.55f, globalNoiseLoudness))
        {
            position = globalNoisePosition;
            return true;
        }
        return false;
    }

    public static bool TryGetOrder(SunstoneBotAgent bot, SunstoneCombatant combatant, int seed, Vector3 position,
        bool seesEnemy, bool remembersEnemy, out SunstoneBotTacticalOrder order)
    {
        order = default;
        // Gives no order while the bot sees or remembers an enemy; returning false leaves movement
        // to the caller's combat logic.
        if (bot == null || combatant == null || combatant.team == SunstoneTeamId.Neutral || seesEnemy || remembersEnemy) return false;

        SunstoneDefuseMatch match = SunstoneDefuseMatch.Instance;
        // Without a match instance, the seed's parity picks site A for even seeds and site B for
        // odd seeds.
        Vector3 site = match != null ? match.CurrentAttackSite : (seed & 1) == 0 ? SiteA : SiteB;
        bool bombPlanted = match != null && match.BombIsPlanted;
        bool carrier = match != null && match.IsBombCarrier(combatant);
        bool defender = combatant.team == SunstoneTeamId.Defenders;

        if (TryGetThreatMemory(combatant.team, position, bot.tacticalMemoryRange, out Vector3 memoryPosition, out bool heardContact))
        {
            // bombPlanted is true only when match is non-null, so the DroppedBombPosition read
            // below cannot fail.
            if (bombPlanted && defender)
            {
                order = BuildDirectOrder(match.DroppedBombPosition, memoryPosition, bot.pushSpeed, 0.75f, 0f, false, true,
                    SunstoneBotTacticalMode.Retake, "retake-contact");
                return true;
            }
            // A remembered contact counts as close within 24 units; a heard noise counts as close
            // within 16.
            bool threatIsClose = Vector3.Distance(position.WithY(0f), memoryPosition.WithY(0f)) < (heardContact ? 24f : 16f);
            // The bomb carrier ignores threats that are far away and keeps heading for the site;
            // everyone else investigates.
            if (defender || threatIsClose || !carrier)
            {
                order = BuildDirectOrder(memoryPosition + Jitter(seed + 31, heardContact ? 1.2f : 2.4f), memoryPosition,
                    bot.investigateSpeed, 1.05f, 0.4f, heardContact, true,
                    heardContact ? SunstoneBotTacticalMode.Rotate : SunstoneBotTacticalMode.InvestigateNoise,
                    heardContact ? "rotate-contact" : "check-noise");
                return true;
            }
        }

        if (bombPlanted)
        {
            Vector3 bomb = match != null ? match.DroppedBombPosition : site;
            if (combatant.team == SunstoneTeamId.Attackers)
            {
                // Attackers guard the planted bomb from one of five fixed offsets and crouch when
                // seed & 3 == 0, one seed in four.
                Vector3 holdPoint = bomb + BombHoldOffset(seed);
                order = BuildDirectOrder(holdPoint, bomb, bot.combatSpeed, 1.15f, 1.2f, (seed & 3) == 0,
                    false, SunstoneBotTacticalMode.HoldAngle, "post-plant-hold");
                return true;
            }
            order = BuildDirectOrder(bomb + Jitter(seed, 1.1f), bomb, bot.pushSpeed, 0.75f, 0f, false,
                true, SunstoneBotTacticalMode.Retake, "retake-bomb");
            return true;
        }

        order = combatant.team == SunstoneTeamId.Attackers
            ? AttackOrder(bot, seed, position, site, carrier)
            : DefenderOrder(bot, seed, position);
        // An empty route yields the default order, so valid stays false.
        return order.valid;
    }

    public static SunstoneBotTacticalOrder BuildExternalObjective(Vector3 destination, Vector3 from, float speed, string label)
    {
        // The bot looks 4 units past the destination along its approach. When destination equals
        // from, the direction is zero and the look target is the destination itself.
        Vector3 direction = (destination - from).WithY(0f).normalized;
        return BuildDirectOrder(destination, destination + direction * 4f, speed, 0.65f, 0f,
            false, true, SunstoneBotTacticalMode.ExecuteSite, label);
    }

    private static SunstoneBotTacticalOrder AttackOrder(SunstoneBotAgent bot, int seed, Vector3 position, Vector3 site, bool carrier)
    {
        // The target is taken to be A whenever the site is nearer to A than to B on the horizontal
        // plane.
        bool siteA = Vector3.Distance(site.WithY(0f), SiteA.WithY(0f)) < Vector3.Distance(site.WithY(0f), SiteB.WithY(0f));
        // Integer division means blocks of 17 consecutive seeds share a band. For example, seed 40
        // gives 40 / 17 = 2, so band 2: a mid lurk toward A, or a fake lurk through A long toward
        // B.
        int personalityBand = Mathf.Abs(seed / 17) % 5;
        Vector3[] route;
        string label;
        SunstoneBotTacticalMode mode = carrier ? SunstoneBotTacticalMode.ExecuteSite : SunstoneBotTacticalMode.Rush;
        if (siteA)
        {
            if (carrier)
            {
                // The carrier takes short for even seeds and long for odd seeds.
                route = (seed & 1) == 0 ? AttackAShort : AttackALong;
                label = "bomb-to-a";
            }
            else if (personalityBand == 0 || personalityBand == 4)
            {
                route = AttackALong;
                label = personalityBand == 0 ? "entry-a-long" : "trade-a-long";
            }
            else if (personalityBand == 1)
            {
                route = AttackAShort;
                label = "entry-a-short";
            }
            else if (personalityBand == 2)
            {
                route = AttackMidSplit;
                label = "mid-lurk";
                mode = SunstoneBotTacticalMode.Lurk;
            }
            else
            {
                route = AttackAShort;
                label = "support-a-short";
            }
        }
        else if (carrier || personalityBand == 0 || personalityBand == 3)
        {
            route = AttackB;
            label = carrier ? "bomb-to-b" : "entry-b-tunnel";
        }
        else if (personalityBand == 1)
        {
            route = AttackMidSplit;
            label = "mid-to-b";
        }
        else if (personalityBand == 2)
        {
            route = AttackALong;
            label = "a-fake-lurk";
            mode = SunstoneBotTacticalMode.Lurk;
        }
        else
        {
            route = AttackB;
            label = "support-b";
        }

        // The carrier moves at 96% of push speed, and lurkers at 82% of investigate speed.
        float speed = carrier ? bot.pushSpeed * 0.96f : mode == SunstoneBotTacticalMode.Lurk ? bot.investigateSpeed * 0.82f : bot.pushSpeed;
        return FollowRoute(route, position, seed, speed, mode, label, true, mode == SunstoneBotTacticalMode.Lurk);
    }

    private static SunstoneBotTacticalOrder DefenderOrder(SunstoneBotAgent bot, int seed, Vector3 position)
    {
        // For example, seed 50 gives 50 / 23 = 2, which selects DefendShort labelled "hold-short".
        int defenderType = Mathf.Abs(seed / 23) % 5;
        Vector3[] route = defenderType == 0 ? DefendA : defenderType == 1 ? DefendLong
            : defenderType == 2 ? DefendShort : defenderType == 3 ? DefendB : DefendMid;
        string label = defenderType == 0 ? "hold-a-site" : defenderType == 1 ? "hold-long"
            : defenderType == 2 ? "hold-short" : defenderType == 3 ? "hold-b-site" : "hold-mid";
        return FollowRoute(route, position, seed, bot.investigateSpeed, SunstoneBotTacticalMode.HoldAngle, label, true, true);
    }

    private static SunstoneBotTacticalOrder FollowRoute(Vector3[] route, Vector3 position, int seed, float speed,
        SunstoneBotTacticalMode mode, string label, bool clearCorners, bool walkFinal)
    {
        if (route == null || route.Length == 0) return default;
        // Starts at the nearest waypoint, then skips forward past any within 2.25 units, so a bot
        // already at a waypoint moves on to the next one; the last index is never passed.
        int nearest = ClosestRouteIndex(route, position);
        while (nearest < route.Length - 1 && DistanceFlat(position, route[nearest]) < 2.25f) nearest++;
        // The jitter seed includes the waypoint index, so a given bot gets a stable offset at each
        // waypoint.
        Vector3 destination = route[Mathf.Clamp(nearest, 0, route.Length - 1)] + Jitter(seed + nearest * 11, 0.55f);
        Vector3 lookAt = route[Mathf.Clamp(nearest + 1, 0, route.Length - 1)];
        bool finalPoint = nearest >= route.Length - 1;
        // && binds tighter than ||, so the final point always counts as a corner. A middle
        // waypoint counts only when it is a real turn and the bot is within 3.4 units of it.
        bool corner = finalPoint || clearCorners && IsCorner(route, nearest) && DistanceFlat(position, destination) < 3.4f;
        if (corner && nearest > 0 && nearest < route.Length - 1)
        {
            lookAt = route[nearest + 1];
        }
        else if (finalPoint)
        {
            // The final point looks toward a likely enemy lane instead of looking back at itself.
            lookAt = LikelyEnemyLane(route, route[nearest], mode, seed);
        }
        return new SunstoneBotTacticalOrder
        {
            valid = true,
            mode = corner && !finalPoint ? SunstoneBotTacticalMode.ClearCorner : mode,
            destination = destination,
            lookAt = lookAt,
            speed = walkFinal && finalPoint ? speed * 0.72f : speed,
            stoppingDistance = finalPoint ? 1.1f : 0.45f,
            holdSeconds = corner ? HoldTimeFor(seed, mode, finalPoint) : 0f,
            crouch = finalPoint && ((seed & 3) == 0 || mode == SunstoneBotTacticalMode.HoldAngle),
            walk = walkFinal && (finalPoint || mode == SunstoneBotTacticalMode.Lurk),
            clearCorner = clearCorners,
            label = label
        };
    }

    private static SunstoneBotTacticalOrder BuildDirectOrder(Vector3 destination, Vector3 lookAt, float speed,
        float stopDistance, float holdSeconds, bool crouch, bool clearCorner, SunstoneBotTacticalMode mode, string label)
    {
        return new SunstoneBotTacticalOrder
        {
            valid = true,
            mode = mode,
            destination = destination,
            lookAt = lookAt,
            speed = speed,
            stoppingDistance = stopDistance,
            holdSeconds = holdSeconds,
            crouch = crouch,
            walk = crouch || mode == SunstoneBotTacticalMode.HoldAngle,
            clearCorner = clearCorner,
            label = label
        };
    }

    private static int ClosestRouteIndex(Vector3[] route, Vector3 position)
    {
        int nearest = 0;
        float best = float.MaxValue;
        for (int index = 0; index < route.Length; index++)
        {
            float distance = DistanceFlat(position, route[index]);
            // Strict comparison means ties keep the earlier waypoint.
            if (distance >= best) continue;
            best = distance;
            nearest = index;
        }
        return nearest;
    }

    private static bool IsCorner(Vector3[] route, int index)
    {
        // The first and last waypoints are never corners.
        if (route == null || index <= 0 || index >= route.Length - 1) return false;
        Vector3 incoming = (route[index] - route[index - 1]).WithY(0f).normalized;
        Vector3 outgoing = (route[index + 1] - route[index]).WithY(0f).normalized;
        if (incoming.sqrMagnitude < 0.01f || outgoing.sqrMagnitude < 0.01f) return false;
        // For example, at LongDoors on AttackALong the path bends from (7, 11) to (0, 18), about
        // 32.5 degrees, which is above 24, so it counts as a corner.
        return Vector3.Angle(incoming, outgoing) > 24f;
    }

    private static Vector3 LikelyEnemyLane(Vector3[] route, Vector3 point, SunstoneBotTacticalMode mode, int seed)
    {
        // Holders and retakers look 8 units toward MidDoors.
        if (mode == SunstoneBotTacticalMode.HoldAngle || mode == SunstoneBotTacticalMode.Retake) return point + (MidDoors - point).WithY(0f).normalized * 8f;
        // Other bots look toward CTSpawn for even seeds and toward UpperMid for odd seeds.
        Vector3 enemyRoot = (seed & 1) == 0 ? CTSpawn : UpperMid;
        Vector3 direction = (enemyRoot - point).WithY(0f);
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        return point + direction.normalized * 8f;
    }

    private static Vector3 BombHoldOffset(int seed)
    {
        Vector3[] offsets = { new Vector3(3.4f, 0f, -2.2f), new Vector3(-3.0f, 0f, 1.8f), new Vector3(1.4f, 0f, 3.2f),
            new Vector3(-1.8f, 0f, -3.5f), new Vector3(4.2f, 0f, 1.1f) };
        return offsets[Mathf.Abs(seed) % offsets.Length];
    }

    private static float HoldTimeFor(int seed, SunstoneBotTacticalMode mode, bool finalPoint)
    {
        switch (mode)
        {
            case SunstoneBotTacticalMode.Lurk: return finalPoint ? 2.2f : 0.8f;
            case SunstoneBotTacticalMode.HoldAngle: return finalPoint ? 3.0f : 1.1f;
            // Non-final corners get 0.55 + (|seed| % 4) × 0.12 seconds, a value from 0.55 to 0.91;
            // seed 7 gives 0.91.
            default: return finalPoint ? 1.35f : 0.55f + Mathf.Abs(seed) % 4 * 0.12f;
        }
    }

    private static Vector3 Jitter(int seed, float radius)
    {
        if (radius <= 0f) return Vector3.zero;
        // The angle comes from the seed alone, so the same seed always gives the same offset.
        float angle = Mathf.Repeat(seed * 53.17f, 360f) * Mathf.Deg2Rad;
        // Scales the radius by 0.35 to about 0.99. For example, seed 14 gives an angle of 744.34
        // mod 360 = 24.34 degrees and a scale of 0.35 + 2 / 155 ≈ 0.363.
        float r = radius * (0.35f + Mathf.Abs(seed / 7) % 100 / 155f);
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * r;
    }

    private static float DistanceFlat(Vector3 a, Vector3 b) => Vector3.Distance(a.WithY(0f), b.WithY(0f));
    /// <summary>
    /// Any team other than Attackers, including Neutral, reads the defenders' memory.
    /// </summary>
    private static TeamMemory MemoryFor(SunstoneTeamId team) => team == SunstoneTeamId.Attackers ? attackersMemory : defendersMemory;

    private static void SetMemory(SunstoneTeamId team, TeamMemory memory)
    {
        // Writes for other teams are dropped.
        if (team == SunstoneTeamId.Attackers) attackersMemory = memory;
        else if (team == SunstoneTeamId.Defenders) defendersMemory = memory;
    }
}

/// <summary>
/// Tilts the bot's visual root from its movement speed and its tactical crouch, hop and strafe
/// state; it never changes the root's position.
/// </summary>
public sealed class SunstoneBotMotionAnimator : MonoBehaviour
{
    public float leanAmount = 3.2f;
    public float swayAmount = 1.4f;
    public float bobAmount = 0.025f;
    public float stepFrequency = 7.2f;

    private DamageableTarget target;
    private NavMeshAgent agent;
    private SunstoneBotAgent tacticalAgent;
    private Transform visualRoot;
    private Quaternion baseLocalRotation = Quaternion.identity;
    private float baseLocalY;
    private float phase;
    private float speedBlend;
    private float crouchBlend;
    private float hopBlend;
    private float phaseJitter;

    private void Awake()
    {
        target = GetComponent<DamageableTarget>();
        agent = GetComponent<NavMeshAgent>();
        tacticalAgent = GetComponent<SunstoneBotAgent>();
        // Offsets the step cycle by the name's hash (0 to about 17 radians), so bots that share a
        // name also share the offset.
        phaseJitter = Mathf.Abs(name.GetHashCode()) % 1000 * 0.017f;
    }

    private void LateUpdate()
    {
        // Dead bots keep whatever pose they last had.
        if (target != null && !target.IsAlive) return;
        if (visualRoot == null)
        {
            TryBindVisualRoot();
            // Binding is retried every frame until the visual root exists.
            if (visualRoot == null) return;
        }

        float currentSpeed = agent != null ? agent.velocity.WithY(0f).magnitude : 0f;
        // Full motion is reached at 2.7 units per second; the lerp smooths sudden changes in
        // speed.
        speedBlend = Mathf.Lerp(speedBlend, Mathf.Clamp01(currentSpeed / 2.7f), Time.deltaTime * 5.5f);
        // The step phase advances at 35% of stepFrequency when idle and 115% at full speed, which
        // is 2.52 to 8.28 radians per second with the default setting.
        phase += Time.deltaTime * stepFrequency * Mathf.Lerp(0.35f, 1.15f, speedBlend);
        float sin = Mathf.Sin(phase + phaseJitter);

        float strafe = tacticalAgent != null ? tacticalAgent.StrafeAmount : 0f;
        float targetCrouch = tacticalAgent != null && tacticalAgent.IsCrouching ? 1f : 0f;
        float targetHop = tacticalAgent != null && tacticalAgent.IsHopping ? 1f : 0f;
        crouchBlend = Mathf.Lerp(crouchBlend, targetCrouch, Time.deltaTime * 8f);
        hopBlend = Mathf.Lerp(hopBlend, targetHop, Time.deltaTime * 12f);

        float sway = sin * swayAmount * speedBlend;
        // Pitch drops by 2.4 degrees when crouching and by 6 when hopping. At full speed, crouched
        // and hopping, the lean is 3.2 − 2.4 − 6 = −5.2 degrees.
        float lean = leanAmount * speedBlend - crouchBlend * 2.4f - hopBlend * 6f;
        float strafeTilt = -strafe * 5f * speedBlend;
        // The idle swing fades out as speed rises.
        float idleSwing = Mathf.Sin(Time.time * 1.35f + phaseJitter) * 0.55f * (1f - speedBlend);
        // Composing onto the stored base rotation stops the tilt from building up over frames.
        visualRoot.localRotation = baseLocalRotation *
            Quaternion.Euler(lean + idleSwing, 0f, sway + strafeTilt);
    }

    private void TryBindVisualRoot()
    {
        Transform found = transform.Find("Bot Visual Root");
        if (found == null) return;
        visualRoot = found;
        // The base pose is captured once, at the moment of binding.
        baseLocalRotation = visualRoot.localRotation;
        baseLocalY = visualRoot.localPosition.y;
    }
}
