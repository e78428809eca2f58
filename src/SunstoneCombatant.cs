/*
 * Gives each player or enemy a team and one damage entry point. ApplyDamage checks liveness and
 * the team rule in CanDamage, then forwards to SunstonePlayerHealth when present, otherwise to
 * DamageableTarget. Both components are looked up once in Awake, so they must be on this same
 * GameObject. SunstoneHitbox resolves a weak zone to its owning DamageableTarget lazily.
 */
using UnityEngine;

/// <summary>
/// Shared combat metadata for players and enemies, including anti-fratricide checks.
/// </summary>
public sealed class SunstoneCombatant : MonoBehaviour
{
    public SunstoneTeamId team;
    public string callSign = "Operator";
    public bool playerControlled;
    private DamageableTarget damageable;
    private SunstonePlayerHealth playerHealth;

    public bool IsAlive
    {
        // Player health takes priority over DamageableTarget, and an object with neither counts as
        // alive.
        get
        {
            if (playerHealth != null)
            {
                return playerHealth.IsAlive;
            }

            return damageable == null || damageable.IsAlive;
        }
    }

    public Vector3 AimPoint
    {
        get
        {
            // Player-controlled combatants aim 1.25 m above the pivot, others 1.18 m.
            float height = playerControlled ? 1.25f : 1.18f;
            return transform.position + Vector3.up * height;
        }
    }

    public DamageableTarget Damageable
    {
        get { return damageable; }
    }

    public SunstonePlayerHealth PlayerHealth
    {
        get { return playerHealth; }
    }

    private void Awake()
    {
        damageable = GetComponent<DamageableTarget>();
        playerHealth = GetComponent<SunstonePlayerHealth>();
        // Awake only ever turns this flag on: a true set in the inspector stays, and any
        // SunstonePlayerHealth forces it.
        playerControlled = playerControlled || playerHealth != null;
    }

    public void ApplyDamage(int amount, Vector3 point, Vector3 normal, GameObject source)
    {
        if (!IsAlive || amount <= 0)
        {
            return;
        }

        if (!CanDamage(source, gameObject))
        {
            return;
        }

        // Player health wins when both components are present, and it receives no surface normal.
        if (playerHealth != null)
        {
            playerHealth.ApplyDamage(amount, point, source);
        }
        else if (damageable != null)
        {
            damageable.ApplyDamage(amount, point, normal, source);
        }
    }

    /// <summary>
    /// Missing objects, missing combatants or a Neutral side all allow damage, so only two
    /// combatants on the same non-Neutral team are blocked. Example: Attackers hitting Defenders
    /// returns true, Defenders hitting Defenders returns false.
    /// </summary>
    public static bool CanDamage(GameObject source, GameObject target)
    {
        if (source == null || target == null)
        {
            return true;
        }

        SunstoneCombatant attacker = source.GetComponentInParent<SunstoneCombatant>();
        SunstoneCombatant victim = target.GetComponentInParent<SunstoneCombatant>();
        if (attacker == null || victim == null)
        {
            return true;
        }

        if (attacker.team == SunstoneTeamId.Neutral || victim.team == SunstoneTeamId.Neutral)
        {
            return true;
        }

        return attacker.team != victim.team;
    }

    public static SunstoneTeamId Opposite(SunstoneTeamId team)
    {
        // Neutral and any other value map to Neutral.
        return team switch
        {
            SunstoneTeamId.Defenders => SunstoneTeamId.Attackers,
            SunstoneTeamId.Attackers => SunstoneTeamId.Defenders,
            _ => SunstoneTeamId.Neutral
        };
    }
}

/// <summary>
/// Explicit weak zone metadata that resolves its owning target.
/// </summary>
public sealed class SunstoneHitbox : MonoBehaviour
{
    public DamageableTarget target;
    public float damageMultiplier = 1f;
    public bool isCritical;
    public string zoneName = "Body";

    public DamageableTarget Target
    {
        // Caches the first DamageableTarget found on this object or a parent; while none exists,
        // the lookup repeats on every read.
        get
        {
            if (target == null)
            {
                target = GetComponentInParent<DamageableTarget>();
            }

            return target;
        }
    }
}
