/*
 * Tracks a target's health and life cycle: a hit lowers health and briefly flashes a hit material.
 * At zero health a coroutine disables colliders, reports the defeat to the match manager found in
 * Awake, spawns loot and swaps to the disabled material. It then tips the body over unless a bot
 * visual component is present, and can respawn the target after a delay. Awake stores the
 * renderers, their original shared materials and the spawn pose, and every later material restore
 * or reset reads them, so Awake must run before any damage or reset call. ResetNow is the one path
 * back to life.
 */
using System.Collections;
using UnityEngine;

public sealed class DamageableTarget : MonoBehaviour
{
    public string targetName = "Target";
    public int maxHealth = 100;
    public int scoreValue = 100;
    public Material hitMaterial;
    public Material disabledMaterial;
    public float respawnDelay = 2.5f;
    public bool autoRespawn = true;
    /// <summary>
    /// When this hook is set and returns true for a target and amount, ApplyDamage returns before
    /// changing health, so the hook decides instead. Returning false lets the hit proceed as usual.
    /// </summary>
    public static System.Func<DamageableTarget, int, bool> NetDamageInterceptor;

    public int CurrentHealth { get; private set; }
    public bool IsAlive { get; private set; } = true;

    private Renderer[] renderers;
    /// <summary>
    /// Holds one array per renderer, with the same index as renderers, filled in Awake;
    /// RestoreMaterials writes these back after a flash or a defeat.
    /// </summary>
    private Material[][] originalMaterials;
    private Collider[] colliders;
    private Vector3 spawnPosition;
    private Quaternion spawnRotation;
    private SunstoneMatchManager matchManager;
    private Coroutine flashRoutine;
    /// <summary>
    /// Set by each applied hit and passed to the loot spawn when the target is defeated.
    /// </summary>
    private GameObject lastDamageSource;

    private void Awake()
    {
        CurrentHealth = maxHealth;
        renderers = GetComponentsInChildren<Renderer>();
        colliders = GetComponentsInChildren<Collider>();
        originalMaterials = new Material[renderers.Length][];
        for (int i = 0; i < renderers.Length; i++)
        {
            originalMaterials[i] = renderers[i].sharedMaterials;
        }
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
    }

    public void ApplyDamage(int amount, Vector3 point, Vector3 normal, GameObject source)
    {
        if (!IsAlive)
        {
            return;
        }

        // The interceptor runs after the alive check, so it never sees hits on a dead target.
        if (NetDamageInterceptor != null && NetDamageInterceptor(this, amount))
        {
            return;
        }

        lastDamageSource = source;
        // Health is clamped at zero: a target on 30 health hit for 50 ends at 0, not -20.
        CurrentHealth = Mathf.Max(0, CurrentHealth - amount);
        // Stopping the previous flash first means only one flash runs at a time, so an older flash
        // cannot restore materials partway through a newer one.
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
        }
        flashRoutine = StartCoroutine(FlashRoutine());

        // StartCoroutine runs the routine up to its first yield at once, so IsAlive is already
        // false before this method returns and a second hit in the same frame is ignored.
        if (CurrentHealth <= 0)
        {
            StartCoroutine(DisableAndRespawnRoutine());
        }
    }

    /// <summary>
    /// Max health is at least 1, so 0 becomes 1. Current health is refilled on request, when it is
    /// at or below zero, or when it is above the new cap; for example, 150 with a new max of 80
    /// becomes 80.
    /// </summary>
    public void SetMaxHealthForDifficulty(int newMaxHealth, bool refill)
    {
        maxHealth = Mathf.Max(1, newMaxHealth);
        if (refill || CurrentHealth <= 0 || CurrentHealth > maxHealth)
        {
            CurrentHealth = maxHealth;
        }
    }

    /// <summary>
    /// Ignored for dead targets and for amounts of zero or less; capped at max, so 90 plus 25 with
    /// a max of 100 gives 100.
    /// </summary>
    public void Heal(int amount)
    {
        if (!IsAlive || amount <= 0)
        {
            return;
        }
        CurrentHealth = Mathf.Min(maxHealth, CurrentHealth + amount);
    }

    public void SetSpawnPoint(Vector3 position, Quaternion rotation, bool moveNow)
    {
        spawnPosition = position;
        spawnRotation = rotation;
        if (moveNow)
        {
            ResetNow();
        }
    }

    /// <summary>
    /// Drops the target at once without registering a defeat, spawning loot, animating or starting
    /// a respawn timer. Coroutines stop before the alive check, so a pending respawn is cancelled
    /// even when the target is already down.
    /// </summary>
    public void ForceDown()
    {
        StopAllCoroutines();
        flashRoutine = null;
        if (!IsAlive)
        {
            return;
        }

        IsAlive = false;
        CurrentHealth = 0;
        foreach (Collider col in colliders)
        {
            col.enabled = false;
        }
        if (disabledMaterial != null)
        {
            SetSingleMaterial(disabledMaterial);
        }
        // Without a bot visual component the body is lowered 0.22 units and rolled 88 degrees
        // about z while keeping its yaw; with one, the pose is left unchanged.
        if (GetComponent<SunstoneBotVisual>() == null)
        {
            transform.position += Vector3.down * 0.22f;
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 88f);
        }
    }

    /// <summary>
    /// Stopping coroutines first cancels any pending fall or respawn so it cannot run after this
    /// reset. The position is scattered up to 1.2 units horizontally around the spawn point, and
    /// colliders are turned back on last.
    /// </summary>
    public void ResetNow()
    {
        StopAllCoroutines();
        flashRoutine = null;
        transform.position = spawnPosition + Random.insideUnitSphere.WithY(0f) * 1.2f;
        transform.rotation = spawnRotation;
        CurrentHealth = maxHealth;
        IsAlive = true;
        RestoreMaterials();
        // A bot agent handles its own respawn. A patrol component snaps the body to the ground
        // only when no agent is present.
        SunstoneBotAgent npcAgent = GetComponent<SunstoneBotAgent>();
        if (npcAgent != null)
        {
            npcAgent.OnRespawned();
        }
        else
        {
            SunstoneTargetPatrol patrol = GetComponent<SunstoneTargetPatrol>();
            if (patrol != null)
            {
                patrol.SnapToGround(true);
            }
        }
        foreach (Collider col in colliders)
        {
            col.enabled = true;
        }
    }

    private IEnumerator FlashRoutine()
    {
        // With no hit material the flash does nothing; otherwise it lasts 0.07 seconds.
        if (hitMaterial != null)
        {
            SetSingleMaterial(hitMaterial);
            yield return new WaitForSeconds(0.07f);
            // A defeated target keeps its disabled material.
            if (IsAlive || disabledMaterial == null)
            {
                RestoreMaterials();
            }
        }
    }

    private IEnumerator DisableAndRespawnRoutine()
    {
        // IsAlive is cleared before the first yield, so from this point ApplyDamage and Heal
        // ignore the target.
        IsAlive = false;
        matchManager?.RegisterTargetDefeated(this);
        foreach (Collider col in colliders)
        {
            col.enabled = false;
        }
        // The body's colliders are off first, so the loot is grounded on the floor, not on the body.
        SunstoneLootDrop.SpawnFromTarget(this, lastDamageSource);
        if (disabledMaterial != null)
        {
            SetSingleMaterial(disabledMaterial);
        }

        if (GetComponent<SunstoneBotVisual>() == null)
        {
            Vector3 fallenPosition = transform.position + Vector3.down * 0.22f;
            Quaternion fallenRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 88f);
            // Each frame moves from the current pose toward the fallen pose by a growing fraction,
            // which eases out. The last pass has a fraction of 1, because t has reached 0.35, so
            // the body ends exactly on the fallen pose.
            float t = 0f;
            while (t < 0.35f)
            {
                t += Time.deltaTime;
                float a = Mathf.Clamp01(t / 0.35f);
                transform.position = Vector3.Lerp(transform.position, fallenPosition, a);
                transform.rotation = Quaternion.Slerp(transform.rotation, fallenRotation, a);
                yield return null;
            }
        }
        else
        {
            // Bodies with a bot visual skip the tilt but wait the same 0.35 seconds, so respawn
            // timing matches.
            yield return new WaitForSeconds(0.35f);
        }

        // Without auto respawn the target stays down until ResetNow is called.
        if (autoRespawn)
        {
            yield return new WaitForSeconds(respawnDelay);
            ResetNow();
        }
    }

    /// <summary>
    /// Puts one shared material on each renderer; RestoreMaterials undoes this from the arrays
    /// stored in Awake.
    /// </summary>
    private void SetSingleMaterial(Material material)
    {
        foreach (Renderer rend in renderers)
        {
            rend.sharedMaterial = material;
        }
    }

    private void RestoreMaterials()
    {
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].sharedMaterials = originalMaterials[i];
        }
    }
}

internal static class Vector3Extensions
{
    /// <summary>
    /// The vector arrives as a struct copy, so replacing y changes only the returned value; callers
    /// pass 0 to flatten offsets and directions onto the horizontal plane.
    /// </summary>
    public static Vector3 WithY(this Vector3 value, float y)
    {
        value.y = y;
        return value;
    }
}
