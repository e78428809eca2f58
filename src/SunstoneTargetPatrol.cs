/*
 * Moves a target around the arena without a navigation agent. Each frame it chooses between
 * patrolling a fixed route, holding an ambush, searching where the player was last seen and
 * strafing in combat, based on what the sibling shooter component reports. Update picks or keeps a
 * move target and speed, then MoveToward takes a horizontal step, sets the height from the ground
 * below, and picks a detour when a forward ray or the ground check fails. Ground and obstacle
 * probes share one static hit buffer and ignore the target's own colliders. The last grounded
 * position is stored so a target that falls or leaves the bounds can be put back.
 */
using UnityEngine;

public sealed class SunstoneTargetPatrol : MonoBehaviour
{
    public float patrolRadius = 2.5f;
    public float patrolSpeed = 1.25f;
    public float turnSpeed = 5.5f;
    public float bobAmount = 0.12f;
    public float bobSpeed = 2.2f;

    [Header("Tactical AI")]
    public float pushSpeed = 2.55f;
    public float combatSpeed = 2.15f;
    public float investigateSpeed = 2.25f;
    public float ambushHoldMin = 1.2f;
    public float ambushHoldMax = 4f;
    public float investigateMemory = 5.5f;
    /// <summary>
    /// A negative value lets the name hash choose the route; zero or more selects that route,
    /// wrapping past the last one.
    /// </summary>
    public int routeGroup = -1;

    [Header("Grounding")]
    public float groundProbeUp = 3.2f;
    public float groundProbeDown = 18f;
    public float footOffset = 0.24f;
    public float bodyRadius = 0.35f;

    /// <summary>
    /// Five fixed routes of world-space waypoints at height zero; a ground probe replaces the
    /// height when a point is picked.
    /// </summary>
    private static readonly Vector3[][] Routes =
    {
        new[]
        {
            new Vector3(4f, 0f, 36f), new Vector3(9f, 0f, 34f), new Vector3(16f, 0f, 30f),
            new Vector3(20f, 0f, 26f), new Vector3(15f, 0f, 22f), new Vector3(10f, 0f, 18f),
            new Vector3(7f, 0f, 12f), new Vector3(2f, 0f, 8f), new Vector3(0f, 0f, -8f)
        },
        new[]
        {
            new Vector3(32f, 0f, -30f), new Vector3(32f, 0f, -18f), new Vector3(32f, 0f, -8f),
            new Vector3(31f, 0f, 4f), new Vector3(29f, 0f, 14f), new Vector3(26f, 0f, 20f),
            new Vector3(22f, 0f, 26f)
        },
        new[]
        {
            new Vector3(-26f, 0f, -22f), new Vector3(-26f, 0f, -10f), new Vector3(-26f, 0f, 2f),
            new Vector3(-24f, 0f, 9f), new Vector3(-18f, 0f, 14f), new Vector3(-10f, 0f, 18f),
            new Vector3(-4f, 0f, 14f)
        },
        new[]
        {
            new Vector3(-30f, 0f, 10f), new Vector3(-22f, 0f, 12f), new Vector3(-14f, 0f, 18f),
            new Vector3(-10f, 0f, 24f), new Vector3(-4f, 0f, 32f), new Vector3(4f, 0f, 36f)
        },
        new[]
        {
            new Vector3(18f, 0f, 26f), new Vector3(24f, 0f, 28f), new Vector3(28f, 0f, 24f),
            new Vector3(26f, 0f, 18f), new Vector3(14f, 0f, 17f), new Vector3(10f, 0f, 18f),
            new Vector3(14f, 0f, 26f)
        }
    };

    /// <summary>
    /// Shared by every instance for ground and obstacle rays. Each probe reads its results before
    /// the next cast overwrites them, and only the first 32 hits of a cast are kept.
    /// </summary>
    private static readonly RaycastHit[] ProbeHits = new RaycastHit[32];

    private DamageableTarget damageable;
    private SunstoneEnemyShooter shooter;
    private SunstonePlayerHealth playerHealth;
    /// <summary>
    /// Set in Awake; afterwards only its height is updated, by MoveToward.
    /// </summary>
    private Vector3 center;
    private Vector3 moveTarget;
    /// <summary>
    /// Updated on every successful ground snap or step; Rescue returns the target here.
    /// </summary>
    private Vector3 lastSafePosition;
    private Vector3[] route;
    private int routeIndex;
    private int seed;
    private float nextDecisionTime;
    private float holdUntil;
    private bool holdingAmbush;
    private Collider[] ownColliders;

    private void Awake()
    {
        damageable = GetComponent<DamageableTarget>();
        ownColliders = GetComponentsInChildren<Collider>(true);
        shooter = GetComponent<SunstoneEnemyShooter>();
        playerHealth = FindAnyObjectByType<SunstonePlayerHealth>();
        // The name hash is masked to a non-negative value so it can index routes; targets with the
        // same name get the same route and starting waypoint.
        seed = name.GetHashCode() & int.MaxValue;
        // Example: routeGroup 7 selects route 7 % 5 = 2. With routeGroup -1 and a seed of 12,
        // route 2 is chosen as well, and the start index is 12 % 7 = 5.
        route = Routes[Mathf.Abs(routeGroup >= 0 ? routeGroup : seed) % Routes.Length];
        routeIndex = seed % route.Length;
        // Grounding runs first so the center and the safe position start on the floor.
        SnapToGround(true);
        center = transform.position;
        lastSafePosition = transform.position;
        moveTarget = PickRoutePoint();
        // A random delay of 0.15 to 1.2 seconds spreads out the first decisions of targets that
        // spawn together.
        nextDecisionTime = Time.time + Random.Range(0.15f, 1.2f);
    }

    private void Update()
    {
        if (damageable != null && !damageable.IsAlive)
        {
            return;
        }

        if (playerHealth == null)
        {
            playerHealth = FindAnyObjectByType<SunstonePlayerHealth>();
        }

        // Rescue takes the whole frame; no mode logic or movement runs.
        if (NeedsRescue(transform.position))
        {
            Rescue();
            return;
        }

        // The shooter decides the mode: sight first, then a sighting within the last
        // investigateMemory seconds, otherwise patrol. Without a shooter the target only patrols.
        bool visible = shooter != null && shooter.PlayerVisible;
        bool investigating = shooter != null && shooter.SecondsSinceSeen < investigateMemory;
        float speed;

        if (visible && playerHealth != null)
        {
            speed = combatSpeed;
            holdingAmbush = false;
            // A new combat point is picked every 0.45 to 0.95 seconds, or earlier on arriving
            // within 0.8 units.
            if (Time.time >= nextDecisionTime || Reached(moveTarget, 0.8f))
            {
                moveTarget = PickCombatPoint(playerHealth.transform.position);
                nextDecisionTime = Time.time + Random.Range(0.45f, 0.95f);
            }
            // Turns faster than usual toward the player. MoveToward leaves the facing alone while
            // the player is visible.
            Face(playerHealth.transform.position, turnSpeed + 2f);
        }
        else if (investigating)
        {
            speed = investigateSpeed;
            holdingAmbush = false;
            if (Time.time >= nextDecisionTime || Reached(moveTarget, 1f))
            {
                // Searches a random spot up to 4 units horizontally from the player's last known
                // position.
                moveTarget = shooter.LastKnownPlayerPosition +
                             Random.insideUnitSphere.WithY(0f) * Random.Range(1.5f, 4f);
                nextDecisionTime = Time.time + Random.Range(0.8f, 1.6f);
            }
        }
        else
        {
            // An ambush holds on the bot's own spot, so arriving there decides nothing until the
            // hold runs out.
            if (Time.time >= nextDecisionTime || (!holdingAmbush && Reached(moveTarget, 1f)))
            {
                ChoosePatrolDecision();
            }

            // During an active hold, a speed of 0 makes MoveToward only re-ground the target.
            if (holdingAmbush && Time.time < holdUntil)
            {
                speed = 0f;
                FaceLikelyPlayerLane();
            }
            else
            {
                holdingAmbush = false;
                speed = pushSpeed;
            }
        }

        MoveToward(moveTarget, speed);
    }

    /// <summary>
    /// If no ground is found, force drops the target to height 0.08. Without force the target stays
    /// where it is and the safe position is not updated.
    /// </summary>
    public void SnapToGround(bool force = false)
    {
        if (TryFindGround(transform.position, out RaycastHit ground))
        {
            transform.position = new Vector3(transform.position.x, ground.point.y + footOffset, transform.position.z);
            lastSafePosition = transform.position;
        }
        else if (force)
        {
            transform.position = new Vector3(transform.position.x, 0.08f, transform.position.z);
            lastSafePosition = transform.position;
        }
    }

    /// <summary>
    /// One roll picks the outcome: below 0.14 an ambush hold in place, from 0.14 to 0.68 the next
    /// waypoint, otherwise a jump of 1 to length minus 1 waypoints ahead. Example: with 7
    /// waypoints, index 5 and a jump of 4 gives (5 + 4) % 7 = 2.
    /// </summary>
    private void ChoosePatrolDecision()
    {
        float roll = Random.value;
        if (roll < 0.14f)
        {
            holdingAmbush = true;
            holdUntil = Time.time + Random.Range(ambushHoldMin, ambushHoldMax);
            moveTarget = transform.position;
            // The next decision falls due when the hold ends, so Update chooses again then.
            nextDecisionTime = holdUntil;
            return;
        }

        holdingAmbush = false;
        if (roll < 0.68f)
        {
            routeIndex = (routeIndex + 1) % route.Length;
        }
        else
        {
            routeIndex = Mathf.Abs(routeIndex + Random.Range(1, route.Length)) % route.Length;
        }

        moveTarget = PickRoutePoint();
        nextDecisionTime = Time.time + Random.Range(2.2f, 4.2f);
    }

    /// <summary>
    /// Scatters the waypoint horizontally by up to patrolRadius units (at least 1) and sets the
    /// height to the ground plus footOffset. If no ground is found, the height stays at the
    /// waypoint's zero.
    /// </summary>
    private Vector3 PickRoutePoint()
    {
        Vector3 point = route[routeIndex];
        point += Random.insideUnitSphere.WithY(0f) * Random.Range(0.6f, Mathf.Max(1f, patrolRadius));
        if (TryFindGround(point, out RaycastHit ground))
        {
            point.y = ground.point.y + footOffset;
        }
        return point;
    }

    private Vector3 PickCombatPoint(Vector3 playerPosition)
    {
        // Points away from the player on the flat plane; side is a random perpendicular to it.
        Vector3 direction = (transform.position - playerPosition).WithY(0f);
        if (direction.sqrMagnitude < 0.01f)
        {
            // A target standing on the player's spot has no direction, so its right vector is
            // used.
            direction = transform.right;
        }

        direction.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, direction) * (Random.value < 0.5f ? -1f : 1f);
        float distance = Vector3.Distance(transform.position.WithY(0f), playerPosition.WithY(0f));
        Vector3 point;

        // Beyond 18 units the target closes 35% of the gap, so from 20 units away it aims for a
        // point 7 units nearer. Under 7 units it backs off 3 to 5 units and moves 1 to 2.4
        // sideways. Between those ranges it strafes 2.4 to 4.8 units and, 35% of the time, also
        // backs off 1 to 2.5.
        if (distance > 18f)
        {
            point = Vector3.Lerp(transform.position, playerPosition, 0.35f);
        }
        else if (distance < 7f)
        {
            point = transform.position + direction * Random.Range(3f, 5f) + side * Random.Range(1f, 2.4f);
        }
        else
        {
            point = transform.position + side * Random.Range(2.4f, 4.8f) +
                    (Random.value < 0.35f ? direction * Random.Range(1f, 2.5f) : Vector3.zero);
        }

        if (TryFindGround(point, out RaycastHit ground))
        {
            point.y = ground.point.y + footOffset;
        }
        return point;
    }

    private void MoveToward(Vector3 target, float speed)
    {
        // Re-grounds on every call, even when not moving. A horizontal distance under 0.2 units
        // (0.04 squared) counts as arrived.
        SnapToGround(false);
        if (speed <= 0.01f)
        {
            return;
        }

        Vector3 toTarget = (target - transform.position).WithY(0f);
        if (toTarget.sqrMagnitude < 0.04f)
        {
            return;
        }

        Vector3 direction = toTarget.normalized;
        Vector3 candidate = transform.position + direction * speed * Time.deltaTime;
        // The step is refused when something is ahead, when there is no ground under the next
        // position, or when that ground is more than 1.4 below the current height, so the target
        // does not step off a drop. A new target is then picked, and the next decision comes 0.4
        // to 1.2 seconds later.
        if (BlockedAhead(direction) || !TryFindGround(candidate, out RaycastHit ground) ||
            transform.position.y - ground.point.y > 1.4f)
        {
            moveTarget = PickDetourOrNext(direction);
            nextDecisionTime = Time.time + Random.Range(0.4f, 1.2f);
            return;
        }

        transform.position = new Vector3(candidate.x, ground.point.y + footOffset, candidate.z);
        center.y = transform.position.y;
        lastSafePosition = transform.position;
        // Faces the direction of travel only when the player is not visible; combat facing is
        // handled in Update.
        if (shooter == null || !shooter.PlayerVisible)
        {
            Face(transform.position + direction, turnSpeed);
        }
    }

    /// <summary>
    /// Tries one point 1.4 to 3.2 units to a random side and 0.6 to 1.4 forward. It is used only if
    /// ground exists there and the straight path to it is clear; otherwise the route advances one
    /// waypoint and a point near it is returned.
    /// </summary>
    private Vector3 PickDetourOrNext(Vector3 blockedDirection)
    {
        Vector3 right = Vector3.Cross(Vector3.up, blockedDirection).normalized;
        Vector3 side = right * (Random.value < 0.5f ? -1f : 1f);
        Vector3 detour = transform.position + side * Random.Range(1.4f, 3.2f) +
                         blockedDirection * Random.Range(0.6f, 1.4f);
        if (TryFindGround(detour, out RaycastHit ground))
        {
            detour.y = ground.point.y + footOffset;
            if (!BlockedAhead((detour - transform.position).WithY(0f).normalized))
            {
                return detour;
            }
        }

        routeIndex = (routeIndex + 1) % route.Length;
        return PickRoutePoint();
    }

    /// <summary>
    /// Casts from groundProbeUp above the point down a total of groundProbeUp + groundProbeDown
    /// (3.2 above to 18 below by default) and keeps the nearest hit not on this target. The query
    /// already excludes triggers. Returns false when nothing qualifies.
    /// </summary>
    private bool TryFindGround(Vector3 point, out RaycastHit bestHit)
    {
        bestHit = default;
        int count = Physics.RaycastNonAlloc(point + Vector3.up * groundProbeUp, Vector3.down,
            ProbeHits, groundProbeUp + groundProbeDown, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = ProbeHits[i];
            if (IsOwnCollider(hit.collider) || hit.distance >= best)
            {
                continue;
            }

            best = hit.distance;
            bestHit = hit;
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// A single ray at height 0.85 reaching bodyRadius + 0.85 (1.2 by default). Any hit on another
    /// collider counts as blocked, so anything lower than that ray is not treated as an obstacle.
    /// </summary>
    private bool BlockedAhead(Vector3 direction)
    {
        int count = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.85f, direction, ProbeHits,
            bodyRadius + 0.85f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            if (!IsOwnCollider(ProbeHits[i].collider))
            {
                return true;
            }
        }
        return false;
    }

    private bool IsOwnCollider(Collider collider)
    {
        // Null counts as own. Anything under this transform is own; the cached list was gathered
        // from this hierarchy, including inactive objects.
        if (collider == null || collider.transform.IsChildOf(transform))
        {
            return true;
        }
        if (ownColliders == null)
        {
            return false;
        }
        for (int i = 0; i < ownColliders.Length; i++)
        {
            if (ownColliders[i] == collider)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Turns only around the vertical axis. The slerp fraction is speed times frame time, so a
    /// speed of 5.5 at 60 frames per second covers about 9% of the remaining angle each frame.
    /// </summary>
    private void Face(Vector3 worldPoint, float speed)
    {
        Vector3 lookDirection = (worldPoint - transform.position).WithY(0f);
        if (lookDirection.sqrMagnitude < 0.001f)
        {
            return;
        }

        Quaternion target = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
        transform.rotation = Quaternion.Slerp(transform.rotation, target, Time.deltaTime * speed);
    }

    /// <summary>
    /// During an ambush, turns more slowly toward the player, or toward the next waypoint when no
    /// player health component was found.
    /// </summary>
    private void FaceLikelyPlayerLane()
    {
        if (playerHealth != null)
        {
            Face(playerHealth.transform.position, turnSpeed * 0.65f);
        }
        else
        {
            Face(route[(routeIndex + 1) % route.Length], turnSpeed * 0.5f);
        }
    }

    private bool Reached(Vector3 point, float radius)
    {
        // Compares horizontal distances only, so height differences never stop an arrival.
        return (transform.position - point).WithY(0f).sqrMagnitude <= radius * radius;
    }

    private bool NeedsRescue(Vector3 position)
    {
        // Out of bounds means below height -2, or beyond 58 in x or 64 in z from the world origin.
        return position.y < -2f || Mathf.Abs(position.x) > 58f || Mathf.Abs(position.z) > 64f;
    }

    /// <summary>
    /// Returns to the last safe position, or to the current waypoint if that position is itself out
    /// of bounds. The target is lifted 0.2 and force-snapped, so it lands at height 0.08 when no
    /// ground is found.
    /// </summary>
    private void Rescue()
    {
        Vector3 rescuePoint = lastSafePosition;
        if (NeedsRescue(rescuePoint))
        {
            rescuePoint = route[routeIndex % route.Length];
        }
        transform.position = rescuePoint + Vector3.up * 0.2f;
        SnapToGround(true);
        moveTarget = PickRoutePoint();
        nextDecisionTime = Time.time + Random.Range(0.3f, 1f);
    }
}
