/*
 * Runs a two-team bot skirmish. Initialize takes up to fourteen damageable targets that have a
 * NavMeshAgent, switches off their own brain and shooter components, splits them into alternating
 * teams and warps each one to a spawn lane. Once the nav mesh is ready, Update ticks every bot. A
 * bot that can see an enemy strafes and fires hitscan shots with random spread; one that cannot
 * walks toward a search point between itself and the enemy. After the ticks, a scored pick chooses
 * a bot and a point for a camera to follow through Focus and FocusPoint. A separate marker
 * component keeps a flat object snapped to the floor under its owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Turns active bots into a continuously re-targeting squad battle for the capsule showcase.</summary>
public sealed class SunstoneBotBattleShowcase : MonoBehaviour
{
    /// <summary>
    /// Per-bot state: cached components plus timers compared against Time.time, where nextThink
    /// gates re-pathing and nextShot gates firing.
    /// </summary>
    private sealed class BattleBot
    {
        public DamageableTarget damageable;
        public NavMeshAgent agent;
        public SunstoneEnemyShooter shooter;
        public Transform transform;
        public int team;
        public float nextThink;
        public float nextShot;
        public Vector3 goal;
        public Renderer[] renderers;
        public Color markerColor;
        /// <summary>
        /// -999 is a sentinel meaning no enemy is in sight. TickBot tests it with &lt; -900 and
        /// resets it whenever sight is lost.
        /// </summary>
        public float visibleSince = -999f;
    }

    private readonly List<BattleBot> bots = new List<BattleBot>();
    private Material tracerMaterial;
    private Material teamBlue;
    private Material teamRed;
    /// <summary>
    /// Written only by PickCameraFocus, and null when no living bot was found.
    /// </summary>
    private Transform focus;
    private Vector3 focusPoint;
    private float nextFocusPick;
    private int shotCount;

    public Transform Focus => focus;
    public Vector3 FocusPoint => focusPoint;
    public int ShotCount => shotCount;

    public void Initialize(DamageableTarget[] targets, Material fallbackTracer)
    {
        // With no tracer material passed in, a Sprites/Default material is created and shared by
        // every tracer.
        tracerMaterial = fallbackTracer != null ? fallbackTracer : new Material(Shader.Find("Sprites/Default"));
        teamBlue = MakeMarkerMaterial(new Color(0.12f, 0.38f, 0.78f, 0.34f));
        teamRed = MakeMarkerMaterial(new Color(0.72f, 0.18f, 0.1f, 0.34f));
        // Null entries and targets without a NavMeshAgent are dropped, and at most the first 14
        // remaining ones are used, in input order.
        var navTargets = targets.Where(target => target != null && target.GetComponent<NavMeshAgent>() != null).Take(14).ToArray();
        for (int i = 0; i < navTargets.Length; i++)
        {
            DamageableTarget damageable = navTargets[i];
            NavMeshAgent agent = damageable.GetComponent<NavMeshAgent>();
            SunstoneEnemyShooter shooter = damageable.GetComponent<SunstoneEnemyShooter>();
            SunstoneBotAgent legacyBrain = damageable.GetComponent<SunstoneBotAgent>();
            // Disabling these leaves movement and firing to this class alone. The shooter is still
            // kept, because Muzzle reads its muzzle transform.
            if (legacyBrain != null) legacyBrain.enabled = false;
            if (shooter != null) shooter.enabled = false;
            damageable.SetMaxHealthForDifficulty(120, true);
            agent.enabled = true;
            // Rotation is turned off on the agent because FaceToward turns the transform itself.
            agent.updateRotation = false;
            agent.isStopped = false;
            agent.speed = 2.55f + UnityEngine.Random.Range(-0.18f, 0.18f);
            agent.acceleration = 11f;
            agent.angularSpeed = 230f;
            agent.stoppingDistance = 2.2f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            // Each bot gets a distinct avoidance priority, from 25 for index 0 up to 64 for index
            // 13.
            agent.avoidancePriority = 25 + i * 3;
            // Even indices join team 0 (blue) and odd indices join team 1 (red). Random first
            // think and shot times stagger the bots' opening decisions.
            BattleBot bot = new BattleBot
            {
                damageable = damageable,
                agent = agent,
                shooter = shooter,
                transform = damageable.transform,
                team = i % 2,
                nextThink = Time.time + UnityEngine.Random.Range(0.05f, 0.45f),
                nextShot = Time.time + UnityEngine.Random.Range(0.55f, 1.35f),
                renderers = damageable.GetComponentsInChildren<Renderer>(true),
                markerColor = i % 2 == 0 ? new Color(0.12f, 0.38f, 0.78f, 0.34f) : new Color(0.72f, 0.18f, 0.1f, 0.34f),
            };
            WarpToBattleSpawn(bot, i);
            bots.Add(bot);
        }
        Debug.Log("[BotBattle] Initialized " + bots.Count + " bots for showcase battle.");
    }

    private void Update()
    {
        // Nothing moves or fires until SunstoneNavMesh reports Ready.
        if (bots.Count == 0 || !SunstoneNavMesh.Ready) return;
        foreach (BattleBot bot in bots) TickBot(bot);
        PickCameraFocus();
    }

    private void TickBot(BattleBot bot)
    {
        // Dead or disabled bots are skipped but stay in the list, so every other loop filters them
        // by IsAlive.
        if (bot.damageable == null || !bot.damageable.IsAlive || bot.agent == null || !bot.agent.enabled) return;

        BattleBot enemy = FindBestEnemy(bot, out bool enemyVisible);
        if (enemy == null)
        {
            // With no living enemy left, the bot regroups at its own team's rally point.
            MoveToward(bot, TeamRally(bot.team), 3f);
            return;
        }

        Vector3 enemyCenter = Center(enemy);
        if (enemyVisible)
        {
            // Stamps the first frame of the current sighting, so the reaction delay below counts
            // from it.
            if (bot.visibleSince < -900f) bot.visibleSince = Time.time;
            FaceToward(bot, enemyCenter, 4.8f);
            // A new strafe goal is chosen when the think timer expires or the bot is within 2
            // units of its current goal.
            if (Time.time >= bot.nextThink || Reached(bot, 2f))
            {
                Vector3 flank = PickCombatGoal(bot, enemy);
                MoveToward(bot, flank, 6f);
                bot.nextThink = Time.time + UnityEngine.Random.Range(0.65f, 1.35f);
            }
            // The reaction delay is re-rolled each frame between 0.2 and 0.55 s. No shot comes
            // before 0.2 s of continuous sight, and past 0.55 s only nextShot holds it back.
            if (Time.time - bot.visibleSince > UnityEngine.Random.Range(0.2f, 0.55f) && Time.time >= bot.nextShot)
            {
                Shoot(bot, enemy);
                bot.nextShot = Time.time + UnityEngine.Random.Range(0.18f, 0.38f);
            }
            return;
        }

        bot.visibleSince = -999f;
        if (Time.time >= bot.nextThink || Reached(bot, 1.4f))
        {
            // The search point lies 42% of the way toward the enemy, plus a random horizontal
            // offset of 1.5–4.5 units. For a bot at z -20 and an enemy at z -10, it starts from z
            // -15.8 before the offset.
            Vector3 searchLane = Vector3.Lerp(bot.transform.position, enemy.transform.position, 0.42f) + UnityEngine.Random.insideUnitSphere.WithY(0f) * UnityEngine.Random.Range(1.5f, 4.5f);
            MoveToward(bot, searchLane, 9f);
            bot.nextThink = Time.time + UnityEngine.Random.Range(0.75f, 1.45f);
        }
        Vector3 velocity = bot.agent.velocity;
        // While it moves without sight of an enemy, the bot turns toward its direction of travel.
        if (velocity.WithY(0f).sqrMagnitude > 0.05f) FaceToward(bot, bot.transform.position + velocity, 3.5f);
    }

    /// <summary>
    /// Returns the nearest enemy that is within 52 horizontal units and in line of sight. If there
    /// is none, it returns the nearest living enemy at any range, with visible false. It returns
    /// null only when no living enemy remains.
    /// </summary>
    private BattleBot FindBestEnemy(BattleBot bot, out bool visible)
    {
        BattleBot nearest = null;
        BattleBot visibleBest = null;
        float nearestSqr = float.MaxValue;
        float visibleSqr = float.MaxValue;
        Vector3 eye = Eye(bot);
        foreach (BattleBot candidate in bots)
        {
            if (candidate == bot || candidate.team == bot.team || candidate.damageable == null || !candidate.damageable.IsAlive) continue;
            float sqr = (candidate.transform.position - bot.transform.position).WithY(0f).sqrMagnitude;
            if (sqr < nearestSqr) { nearestSqr = sqr; nearest = candidate; }
            // The range test runs first, so distant candidates never cost a raycast. Squared
            // distances are compared against 52 squared.
            if (sqr < 52f * 52f && HasLineOfSight(bot, candidate, eye, Center(candidate)) && sqr < visibleSqr) { visibleSqr = sqr; visibleBest = candidate; }
        }
        visible = visibleBest != null;
        return visibleBest ?? nearest;
    }

    /// <summary>
    /// After skipping the bot's own colliders, the first remaining hit decides: true only if it
    /// belongs to the enemy's DamageableTarget. If nothing is hit at all, the result is true. The
    /// ray runs 0.2 units past the target point.
    /// </summary>
    private bool HasLineOfSight(BattleBot bot, BattleBot enemy, Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        if (delta.sqrMagnitude < 0.01f) return true;
        RaycastHit[] hits = Physics.RaycastAll(from, delta.normalized, delta.magnitude + 0.2f, ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so sorting by distance is what makes the first
        // loop hit the nearest one.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(bot.transform)) continue;
            DamageableTarget target = hit.collider.GetComponentInParent<DamageableTarget>();
            return target != null && target == enemy.damageable;
        }
        return true;
    }

    private void Shoot(BattleBot bot, BattleBot enemy)
    {
        Vector3 muzzle = Muzzle(bot);
        // The shot deviates from the enemy's center by up to 2.2–5.2 degrees, rolled per shot.
        Vector3 aim = ApplyConeSpread((Center(enemy) - muzzle).normalized, UnityEngine.Random.Range(2.2f, 5.2f));
        Vector3 end = muzzle + aim * 58f;
        RaycastHit[] hits = Physics.RaycastAll(muzzle, aim, 58f, ~0, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(bot.transform)) continue;
            end = hit.point;
            DamageableTarget hitTarget = hit.collider.GetComponentInParent<DamageableTarget>();
            // The hit target is mapped back to a BattleBot, so teammates and non-bot targets take
            // no damage. The shot still stops at the first hit either way.
            BattleBot hitBot = hitTarget != null ? bots.FirstOrDefault(candidate => candidate.damageable == hitTarget) : null;
            // Integer Range excludes its upper bound, so damage is 7–13 per hit; against the 120
            // health set in Initialize, that takes 10 to 18 hits.
            if (hitBot != null && hitBot.team != bot.team) hitTarget.ApplyDamage(UnityEngine.Random.Range(7, 14), hit.point, -aim, bot.transform.gameObject);
            break;
        }
        // Every shot fired is counted, whether it hits or misses.
        shotCount++;
        SpawnTracer(muzzle, end, bot.markerColor);
        SunstoneAudio.Play("shot_enemy", muzzle, 0.42f, 1f, 0.08f);
    }

    /// <summary>
    /// Picks a strafe point 2.2–5.5 units to a random side. Within 7 units of the enemy it also
    /// backs off by 2.5–4.8 units; farther away it closes in by 0.5–2.5 units.
    /// </summary>
    private Vector3 PickCombatGoal(BattleBot bot, BattleBot enemy)
    {
        Vector3 fromEnemy = (bot.transform.position - enemy.transform.position).WithY(0f);
        // When the two bots stand at the same spot, the bot's right vector stands in for the
        // away-from-enemy direction.
        if (fromEnemy.sqrMagnitude < 0.01f) fromEnemy = bot.transform.right;
        fromEnemy.Normalize();
        Vector3 sideways = Vector3.Cross(Vector3.up, fromEnemy) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        float distance = Vector3.Distance(bot.transform.position.WithY(0f), enemy.transform.position.WithY(0f));
        return bot.transform.position + sideways * UnityEngine.Random.Range(2.2f, 5.5f) + (distance < 7f ? fromEnemy * UnityEngine.Random.Range(2.5f, 4.8f) : -fromEnemy * UnityEngine.Random.Range(0.5f, 2.5f));
    }

    private void MoveToward(BattleBot bot, Vector3 desired, float sampleRadius)
    {
        // An agent that has fallen off the mesh is first warped to the nearest mesh point within
        // 15 units.
        if (!bot.agent.isOnNavMesh)
        {
            NavMesh.SamplePosition(bot.transform.position, out NavMeshHit rescue, 15f, NavMesh.AllAreas);
            bot.agent.Warp(rescue.position);
        }
        // If no mesh point lies within sampleRadius of the desired point, the goal and the
        // destination are left unchanged and the bot keeps its old path.
        if (NavMesh.SamplePosition(desired, out NavMeshHit hit, sampleRadius, NavMesh.AllAreas))
        {
            bot.goal = hit.position;
            bot.agent.SetDestination(hit.position);
            bot.agent.isStopped = false;
        }
    }

    /// <summary>
    /// index / 2 pairs bots up, so the k-th blue and the k-th red bot use lane slot k; 14 bots fill
    /// exactly the 7 slots of each array. Each spawn gets up to 0.65 units of horizontal jitter,
    /// and the bot faces the other team's rally point. If sampling fails, the bot stays where it
    /// is.
    /// </summary>
    private void WarpToBattleSpawn(BattleBot bot, int index)
    {
        Vector3[] blue = { new Vector3(-2.6f, 0f, -25f), new Vector3(0.2f, 0f, -24f), new Vector3(2.4f, 0f, -22f), new Vector3(-1.7f, 0f, -20f), new Vector3(1.8f, 0f, -19f), new Vector3(-2.9f, 0f, -17f), new Vector3(2.8f, 0f, -16f) };
        Vector3[] red = { new Vector3(-2.4f, 0f, -6f), new Vector3(0.4f, 0f, -7f), new Vector3(2.7f, 0f, -8.5f), new Vector3(-1.6f, 0f, -10f), new Vector3(1.9f, 0f, -11.5f), new Vector3(-2.8f, 0f, -13f), new Vector3(2.8f, 0f, -14f) };
        Vector3[] lanes = bot.team == 0 ? blue : red;
        Vector3 spawnPoint = lanes[(index / 2) % lanes.Length] + UnityEngine.Random.insideUnitSphere.WithY(0f) * 0.65f;
        if (NavMesh.SamplePosition(spawnPoint, out NavMeshHit hit, 12f, NavMesh.AllAreas))
        {
            bot.agent.Warp(hit.position);
            bot.transform.rotation = Quaternion.LookRotation((TeamRally(1 - bot.team) - hit.position).WithY(0f).normalized, Vector3.up);
        }
    }

    private void AddTeamMarker(BattleBot bot)
    {
        GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        marker.name = bot.team == 0 ? "Blue Team Marker" : "Red Team Marker";
        marker.transform.SetParent(bot.transform, false);
        marker.transform.localPosition = new Vector3(0f, 0.015f, 0f);
        marker.transform.localScale = new Vector3(0.34f, 0.006f, 0.34f);
        marker.GetComponent<Renderer>().sharedMaterial = bot.team == 0 ? teamBlue : teamRed;
        var anchor = marker.AddComponent<SunstoneGroundTeamMarker>();
        anchor.owner = bot.transform;
        Collider collider = marker.GetComponent<Collider>();
        if (collider != null) Destroy(collider);
    }

    /// <summary>
    /// Re-picks every 1.4–2.6 s, or at once when there is no focus. The score adds horizontal
    /// speed, 5 if an enemy is visible, up to 2 for closeness (full at 0 units, none at 32 or more)
    /// and 0–0.5 of random jitter. A bot moving at 2.5 that sees an enemy 16 units away scores 8.5
    /// plus jitter.
    /// </summary>
    private void PickCameraFocus()
    {
        if (Time.time < nextFocusPick && focus != null) return;
        nextFocusPick = Time.time + UnityEngine.Random.Range(1.4f, 2.6f);
        BattleBot best = null;
        float bestScore = float.MinValue;
        foreach (BattleBot candidate in bots)
        {
            if (candidate.damageable == null || !candidate.damageable.IsAlive) continue;
            BattleBot enemy = FindBestEnemy(candidate, out bool visible);
            float score = (candidate.agent != null ? candidate.agent.velocity.WithY(0f).magnitude : 0f) + (visible ? 5f : 0f) + UnityEngine.Random.Range(0f, 0.5f);
            if (enemy != null) score += Mathf.Clamp01(1f - Vector3.Distance(candidate.transform.position, enemy.transform.position) / 32f) * 2f;
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
                // The focus point sits 58% of the way from the chosen bot's center toward its
                // enemy's center.
                focusPoint = enemy != null ? Vector3.Lerp(Center(candidate), Center(enemy), 0.58f) : Center(candidate);
            }
        }
        focus = best != null ? best.transform : null;
    }

    /// <summary>
    /// Team rally points, also used for the regroup target and the facing direction at spawn.
    /// </summary>
    private static Vector3 TeamRally(int team) => team == 0 ? new Vector3(0f, 0f, -20.5f) : new Vector3(0f, 0f, -10f);
    private static Vector3 Eye(BattleBot bot) => bot.transform.position + Vector3.up * 1.42f;
    private static Vector3 Center(BattleBot bot) => bot.transform.position + Vector3.up * 1.18f;
    /// <summary>
    /// Uses the shooter's muzzle transform when there is one, and otherwise a point 0.55 units in
    /// front of the eye.
    /// </summary>
    private static Vector3 Muzzle(BattleBot bot) => bot.shooter != null && bot.shooter.muzzle != null ? bot.shooter.muzzle.position : Eye(bot) + bot.transform.forward * 0.55f;

    private static void FaceToward(BattleBot bot, Vector3 worldPoint, float speed)
    {
        Vector3 direction = (worldPoint - bot.transform.position).WithY(0f);
        if (direction.sqrMagnitude < 0.001f) return;
        Quaternion target = Quaternion.LookRotation(direction.normalized, Vector3.up);
        // Slerping by deltaTime * speed covers a fixed fraction of the remaining angle each frame,
        // so turning eases in rather than running at a constant angular speed.
        bot.transform.rotation = Quaternion.Slerp(bot.transform.rotation, target, Time.deltaTime * speed);
    }

    private static bool Reached(BattleBot bot, float radius)
    {
        if (bot.agent == null) return true;
        // Once a path is computed, the agent's remainingDistance decides. Before that, the
        // horizontal distance to the stored goal does. A bot with no agent counts as having
        // arrived.
        if (bot.agent.hasPath && !bot.agent.pathPending) return bot.agent.remainingDistance <= radius;
        return (bot.transform.position - bot.goal).WithY(0f).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Offsets the direction by a random point in a disc of radius tan(degrees), in the plane
    /// perpendicular to it, so the deviation never exceeds degrees; at 4 degrees the radius is
    /// about 0.07. Vector3.right stands in when the aim is nearly vertical.
    /// </summary>
    private static Vector3 ApplyConeSpread(Vector3 direction, float degrees)
    {
        direction.Normalize();
        Vector2 c = UnityEngine.Random.insideUnitCircle * Mathf.Tan(degrees * Mathf.Deg2Rad);
        Vector3 right = Vector3.Cross(Vector3.up, direction);
        if (right.sqrMagnitude < 0.001f) right = Vector3.right;
        right.Normalize();
        Vector3 up = Vector3.Cross(direction, right).normalized;
        return (direction + right * c.x + up * c.y).normalized;
    }

    private void SpawnTracer(Vector3 start, Vector3 end, Color color)
    {
        GameObject tracer = new GameObject("Bot Battle Tracer");
        LineRenderer line = tracer.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
        line.startWidth = 0.022f;
        line.endWidth = 0.007f;
        line.material = tracerMaterial;
        line.startColor = new Color(color.r, color.g, color.b, 0.98f);
        line.endColor = new Color(1f, 0.92f, 0.45f, 0.18f);
        // Each tracer is destroyed after 0.1 s and fades from the team color toward a pale yellow.
        Destroy(tracer, 0.1f);
    }

    /// <summary>
    /// Turns a Standard-shader material into an alpha-blended transparent one: mode 3, source-alpha
    /// blending, no depth writes, the matching keywords and the transparent render queue.
    /// </summary>
    private static Material MakeMarkerMaterial(Color color)
    {
        Material material = new Material(Shader.Find("Standard"));
        material.name = "Runtime Bot Team Marker";
        material.color = color;
        material.SetFloat("_Mode", 3f);
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        material.DisableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", Color.black);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
        return material;
    }
}

/// <summary>
/// Each LateUpdate, casts a 6-unit ray down from 2.2 units above the owner and places the object
/// 0.012 units above the highest hit that is not part of the owner. If nothing is hit, the last
/// position is kept. The object destroys itself once its owner is gone.
/// </summary>
public sealed class SunstoneGroundTeamMarker : MonoBehaviour
{
    public Transform owner;

    private void LateUpdate()
    {
        if (owner == null)
        {
            Destroy(gameObject);
            return;
        }
        RaycastHit[] downHits = Physics.RaycastAll(owner.position + Vector3.up * 2.2f, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
        float floorY = float.NaN;
        foreach (RaycastHit hit in downHits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(owner)) continue;
            if (float.IsNaN(floorY) || hit.point.y > floorY) floorY = hit.point.y;
        }
        if (!float.IsNaN(floorY)) transform.position = new Vector3(owner.position.x, floorY + 0.012f, owner.position.z);
    }
}
