/*
 * Grenades are spawned through the static SunstoneGrenade.Throw, which builds a collider-less
 * sphere and sets the fuse and radius for each type. Each frame the grenade integrates gravity
 * itself, raycasts its next step to bounce, and on fuse expiry dispatches to frag damage, to a
 * flash that blinds enemies and whites out the screen through SunstoneFlashEffect, or to a
 * SunstoneSmokeVolume. Smoke volumes register in a static list so that BlocksLine can test sight
 * lines against every live cloud. SunstoneGrenadeThrower keeps per-type counts, consumes one per
 * throw and tops the counts up when the round manager raises RoundStarted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// In-world FRAG, FLASH and SMOKE projectiles with clear arcs, bounces and effects.
/// </summary>
public sealed class SunstoneGrenade : MonoBehaviour
{
    public SunstoneGrenadeType type;
    /// <summary>
    /// World-space metres per second, integrated by hand each frame because the grenade has no
    /// rigidbody or collider.
    /// </summary>
    public Vector3 velocity;
    public float fuseTime = 2.2f;
    public float gravity = 9.5f;
    public int damage = 95;
    public float radius = 7f;
    /// <summary>
    /// The bounce raycast passes through colliders under this transform, and this object is
    /// credited as the damage source.
    /// </summary>
    public GameObject owner;
    private float age;
    /// <summary>
    /// Counts bounces so Update can shrink the restitution factor.
    /// </summary>
    private int bounces;

    public static void Throw(
        SunstoneGrenadeType type,
        Vector3 position,
        Vector3 velocity,
        GameObject owner)
    {
        GameObject grenade = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        grenade.name = "Sunstone " + type + " Grenade";
        grenade.transform.position = position;
        grenade.transform.localScale = Vector3.one * 0.22f;
        // The primitive's collider is removed; all contact comes from the raycasts in Update.
        Destroy(grenade.GetComponent<Collider>());

        // Each grenade owns this material instance, and Detonate destroys it together with the
        // object.
        Material material = new Material(Shader.Find("Standard"));
        material.color = type == SunstoneGrenadeType.Frag
            ? new Color(0.16f, 0.22f, 0.18f)
            : type == SunstoneGrenadeType.Flash
                ? new Color(0.9f, 0.88f, 0.72f)
                : new Color(0.48f, 0.5f, 0.45f);
        grenade.GetComponent<Renderer>().material = material;

        SunstoneGrenade script = grenade.AddComponent<SunstoneGrenade>();
        script.type = type;
        script.velocity = velocity;
        script.owner = owner;
        // Damage stays at its default of 95. The fuse is 1.25 s for smoke and 2 s otherwise; the
        // radius is 13 for flash, 7.5 for frag and 8.5 for smoke.
        script.fuseTime = type == SunstoneGrenadeType.Smoke ? 1.25f : 2f;
        script.radius = type == SunstoneGrenadeType.Flash
            ? 13f
            : type == SunstoneGrenadeType.Frag
                ? 7.5f
                : 8.5f;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The fuse is checked before moving, so a grenade detonates where it sat at the end of the
        // previous frame.
        if (age >= fuseTime)
        {
            Detonate();
            return;
        }

        velocity += Vector3.down * gravity * Time.deltaTime;
        Vector3 move = velocity * Time.deltaTime;
        float distance = move.magnitude;
        // The ray covers the whole step plus 5 cm, on every layer and ignoring triggers, so the
        // grenade stops at the surface instead of stepping past it.
        if (distance > 0.001f &&
            Physics.Raycast(
                transform.position,
                move.normalized,
                out RaycastHit hit,
                distance + 0.05f,
                ~0,
                QueryTriggerInteraction.Ignore))
        {
            // Hits on the thrower's own colliders are ignored, and the grenade then moves its full
            // step.
            if (owner == null || !hit.collider.transform.IsChildOf(owner.transform))
            {
                // Placing the grenade 5 cm off the surface keeps the next frame's ray from
                // starting inside it.
                transform.position = hit.point + hit.normal * 0.05f;
                // A grenade that meets the surface slower than 1 m/s has come to rest: it stays
                // put without another bounce or click.
                if (Vector3.Dot(velocity, hit.normal) > -1f)
                {
                    velocity = Vector3.zero;
                    return;
                }
                // Restitution falls with each bounce: 0.46 on the first, 0.37 on the third and
                // 0.28 from the fifth on. A bounce takes the place of the frame's movement.
                velocity = Vector3.Reflect(velocity, hit.normal) *
                           Mathf.Lerp(0.46f, 0.28f, Mathf.Clamp01(bounces / 4f));
                bounces++;
                SunstoneAudio.Play("click", transform.position, 0.38f, 0.75f, 0.08f);
                return;
            }
        }

        transform.position += move;
        // The spin is only visual and happens only on frames without contact.
        transform.Rotate(new Vector3(480f, 270f, 130f) * Time.deltaTime, Space.Self);
    }

    private void Detonate()
    {
        switch (type)
        {
            case SunstoneGrenadeType.Frag:
                DetonateFrag();
                break;
            case SunstoneGrenadeType.Flash:
                DetonateFlash();
                break;
            case SunstoneGrenadeType.Smoke:
                DetonateSmoke();
                break;
        }

        // Frees the material Throw created before the grenade itself is removed.
        Destroy(GetComponent<Renderer>().sharedMaterial);
        Destroy(gameObject);
    }

    private void DetonateFrag()
    {
        SunstoneProjectile.SpawnExplosionVisual(transform.position);
        // Triggers are ignored, and the HashSets make sure a target with several colliders is
        // processed once.
        Collider[] hits = Physics.OverlapSphere(transform.position, radius, ~0, QueryTriggerInteraction.Ignore);
        var damaged = new HashSet<DamageableTarget>();
        var walls = new HashSet<SunstoneDestructibleWall>();
        var barrels = new HashSet<SunstoneExplosiveBarrel>();
        SunstonePlayerHealth playerHit = null;
        foreach (Collider col in hits)
        {
            DamageableTarget target = col.GetComponentInParent<DamageableTarget>();
            // Each collider is handled by the first kind that claims it: a new living
            // DamageableTarget, then a new wall, then a new barrel, then the player.
            if (target != null && target.IsAlive && damaged.Add(target))
            {
                // Falloff is measured to the target's pivot, not to the collider that was hit.
                int applied = FalloffDamage(target.transform.position, damage);
                if (applied > 0)
                {
                    target.ApplyDamage(applied, transform.position, Vector3.up, owner);
                }

                continue;
            }

            SunstoneDestructibleWall wall = col.GetComponentInParent<SunstoneDestructibleWall>();
            if (wall != null && walls.Add(wall))
            {
                // Walls take a heavier base of damage + 85 (180 by default) with the same falloff,
                // pushed in the direction from grenade to wall.
                wall.ApplyDamage(
                    FalloffDamage(wall.transform.position, damage + 85),
                    transform.position,
                    (wall.transform.position - transform.position).normalized);
                continue;
            }

            SunstoneExplosiveBarrel barrel = col.GetComponentInParent<SunstoneExplosiveBarrel>();
            if (barrel != null && barrels.Add(barrel))
            {
                // Barrels receive full damage with no falloff, so a frag within range sets off a
                // drum that has default health.
                barrel.ApplyDamage(damage, transform.position, Vector3.up, owner);
                continue;
            }

            // At most one player is damaged per blast, at a base of 72. playerHit stays null if
            // the falloff rounds to 0, so another collider can still try.
            if (playerHit == null)
            {
                SunstonePlayerHealth player = col.GetComponentInParent<SunstonePlayerHealth>();
                if (player != null && player.IsAlive)
                {
                    int applied = FalloffDamage(player.transform.position, 72);
                    if (applied > 0)
                    {
                        player.ApplyDamage(applied, transform.position, owner);
                        playerHit = player;
                    }
                }
            }
        }
    }

    private void DetonateFlash()
    {
        SunstoneAudio.Play("explosion", transform.position, 0.35f, 1.7f, 0.03f);
        SpawnFlashVisual();
        // Scans every active enemy in the scene, then filters by radius and by line of sight to a
        // point 1.3 m above each one.
        foreach (SunstoneEnemyShooter enemy in Object.FindObjectsByType<SunstoneEnemyShooter>(FindObjectsInactive.Exclude))
        {
            if (enemy == null)
            {
                continue;
            }

            float distance = Vector3.Distance(transform.position, enemy.transform.position);
            if (distance <= radius && HasLineOfSight(enemy.transform.position + Vector3.up * 1.3f))
            {
                // Blind time falls linearly with distance: 4.4 s at the grenade, 2.75 s at half
                // the 13 m radius and 1.1 s at the edge.
                enemy.Blind(Mathf.Lerp(4.4f, 1.1f, distance / radius));
            }
        }

        // Only the first player found is checked, using an eye point 1.45 m up.
        SunstonePlayerHealth player = Object.FindAnyObjectByType<SunstonePlayerHealth>();
        if (player != null && player.IsAlive)
        {
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance <= radius && HasLineOfSight(player.transform.position + Vector3.up * 1.45f))
            {
                // Up close, the white-out starts fully opaque and lasts 3 s; at the edge it
                // reaches 0.25 opacity for 0.7 s.
                SunstoneFlashEffect.Flash(Mathf.Lerp(1f, 0.25f, distance / radius), Mathf.Lerp(3f, 0.7f, distance / radius));
            }
        }
    }

    private void DetonateSmoke()
    {
        SunstoneAudio.Play("explosion", transform.position, 0.28f, 0.55f, 0.08f);
        // The cloud starts 25 cm above the grenade and lasts 15 s at the grenade's 8.5 m radius.
        SunstoneSmokeVolume.Spawn(transform.position + Vector3.up * 0.25f, radius, 15f);
    }

    /// <summary>
    /// The 1.12 offset gives full damage within 12% of the radius. With radius 7.5 and base 95, 0.9
    /// m gives 95, 3.75 m gives 95 × 0.62 ≈ 59 and 7.5 m gives 95 × 0.12 ≈ 11; beyond 8.4 m the
    /// factor clamps to 0.
    /// </summary>
    private int FalloffDamage(Vector3 targetPosition, int baseDamage)
    {
        float distance = Vector3.Distance(transform.position, targetPosition);
        return Mathf.RoundToInt(baseDamage * Mathf.Clamp01(1.12f - distance / radius));
    }

    /// <summary>
    /// The ray starts 15 cm above the grenade. A clear path counts as sight, and so does a path
    /// whose first blocker belongs to any player or enemy shooter, not necessarily the one being
    /// tested.
    /// </summary>
    private bool HasLineOfSight(Vector3 target)
    {
        Vector3 origin = transform.position + Vector3.up * 0.15f;
        Vector3 delta = target - origin;
        if (!Physics.Raycast(origin, delta.normalized, out RaycastHit hit, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        return hit.collider.GetComponentInParent<SunstonePlayerHealth>() != null ||
               hit.collider.GetComponentInParent<SunstoneEnemyShooter>() != null;
    }

    private void SpawnFlashVisual()
    {
        GameObject flash = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        flash.name = "Flashbang Burst";
        flash.transform.position = transform.position;
        flash.transform.localScale = Vector3.one * 0.4f;
        Destroy(flash.GetComponent<Collider>());

        Material material = new Material(Shader.Find("Standard"));
        material.color = Color.white;
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", Color.white * 5f);
        flash.GetComponent<Renderer>().material = material;
        flash.AddComponent<SunstoneExplosionScaler>();
        Destroy(flash, 0.28f);
        Destroy(material, 0.28f);
    }
}

/// <summary>
/// Smoke cloud made of one sphere plus seven child puffs, each with its own transparent material
/// that this component frees in OnDestroy. It grows over the first third of its lifetime, fades
/// over the last 28% and destroys itself at the end.
/// </summary>
public sealed class SunstoneSmokeVolume : MonoBehaviour
{
    public float radius = 8.5f;
    public float lifetime = 15f;
    private float age;
    private Material material;
    private readonly List<Material> puffMaterials = new List<Material>();
    /// <summary>
    /// Every enabled cloud, shared across instances; BlocksLine reads it.
    /// </summary>
    private static readonly List<SunstoneSmokeVolume> Active = new List<SunstoneSmokeVolume>();

    public static void Spawn(Vector3 position, float radius, float lifetime)
    {
        GameObject smoke = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        smoke.name = "Smoke Cloud";
        smoke.transform.position = position;
        // The starting scale of 0.45 × radius matches where the growth curve in Update begins.
        smoke.transform.localScale = Vector3.one * (radius * 0.45f);
        Destroy(smoke.GetComponent<Collider>());

        SunstoneSmokeVolume script = smoke.AddComponent<SunstoneSmokeVolume>();
        script.radius = radius;
        script.lifetime = lifetime;
        script.material = new Material(Shader.Find("Standard"));
        script.material.color = new Color(0.55f, 0.57f, 0.53f, 0.48f);
        // These properties switch the Standard material to alpha blending with no depth writes,
        // drawn in the transparent queue.
        script.material.SetFloat("_Mode", 3);
        script.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        script.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        script.material.SetInt("_ZWrite", 0);
        script.material.DisableKeyword("_ALPHATEST_ON");
        script.material.EnableKeyword("_ALPHABLEND_ON");
        script.material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        smoke.GetComponent<Renderer>().material = script.material;

        for (int i = 0; i < 7; i++)
        {
            GameObject puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            puff.name = "Smoke Puff";
            puff.transform.SetParent(smoke.transform, false);
            puff.transform.localPosition = Random.insideUnitSphere * 0.34f;
            puff.transform.localScale = Vector3.one * Random.Range(0.42f, 0.76f);
            Destroy(puff.GetComponent<Collider>());
            // Each puff copies the cloud material, then thins its own alpha to 55–85% of the
            // cloud's.
            Material puffMaterial = new Material(script.material);
            Color c = puffMaterial.color;
            c.a *= Random.Range(0.55f, 0.85f);
            puffMaterial.color = c;
            puff.GetComponent<Renderer>().material = puffMaterial;
            script.puffMaterials.Add(puffMaterial);
        }
    }

    /// <summary>
    /// True if the segment passes within 0.62 × radius of the centre of any live cloud.
    /// </summary>
    public static bool BlocksLine(Vector3 a, Vector3 b)
    {
        foreach (SunstoneSmokeVolume smoke in Active)
        {
            if (smoke != null && smoke.IntersectsSegment(a, b))
            {
                return true;
            }
        }

        return false;
    }

    private void OnEnable()
    {
        // Registration here pairs with removal in OnDestroy.
        Active.Add(this);
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        Destroy(material);
        foreach (Material puffMaterial in puffMaterials)
        {
            Destroy(puffMaterial);
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        float normalized = Mathf.Clamp01(age / lifetime);
        // Scale eases from 0.45 to 1 times the radius over the first third of the lifetime: with
        // 15 s, the cloud reaches full size at 5 s.
        float grow = Mathf.Lerp(0.45f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(normalized * 3f)));
        transform.localScale = Vector3.one * radius * grow;

        if (material != null)
        {
            Color c = material.color;
            // Alpha stays at 0.58 until 72% of the lifetime, then drops linearly to 0: with 15 s,
            // it fades from 10.8 s to 15 s.
            c.a = Mathf.Lerp(0.58f, 0f, Mathf.Clamp01((normalized - 0.72f) / 0.28f));
            // Each puff keeps its share of the cloud's alpha, so the puffs fade with it.
            float fade = c.a / Mathf.Max(0.001f, material.color.a);
            foreach (Material puffMaterial in puffMaterials)
            {
                Color p = puffMaterial.color;
                p.a *= fade;
                puffMaterial.color = p;
            }
            material.color = c;
        }

        if (age >= lifetime)
        {
            Destroy(gameObject);
        }
    }

    private bool IntersectsSegment(Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // Projects the centre onto segment ab and clamps t to the segment. The 0.001 floor avoids
        // dividing by zero when a equals b, which leaves t at 0 and tests point a. Example: a =
        // (0,0,0), b = (10,0,0), centre (5,3,0) and radius 8.5 give the closest point (5,0,0), 3 m
        // away and under 5.27, so the line is blocked.
        float t = Vector3.Dot(transform.position - a, ab) / Mathf.Max(0.001f, ab.sqrMagnitude);
        t = Mathf.Clamp01(t);
        return Vector3.Distance(a + ab * t, transform.position) <= radius * 0.62f;
    }
}

/// <summary>
/// Full-screen white overlay driven by two statics. Any call to Flash affects every instance, but
/// drawing happens only in an active instance's OnGUI.
/// </summary>
public sealed class SunstoneFlashEffect : MonoBehaviour
{
    private static float intensity;
    private static float endTime;

    public static void Flash(float amount, float duration)
    {
        // Overlapping flashes keep the strongest intensity and the latest end time.
        intensity = Mathf.Max(intensity, amount);
        endTime = Mathf.Max(endTime, Time.time + duration);
    }

    private void OnGUI()
    {
        if (Time.time >= endTime || intensity <= 0.01f)
        {
            // Resetting intensity when the flash ends lets a later, weaker flash set its own level
            // instead of inheriting the old maximum.
            intensity = 0f;
            return;
        }

        // Opacity ramps down linearly over the final 3 s. Example: intensity 1 draws at alpha 1
        // with 3 s left and at 0.5 with 1.5 s left.
        float remaining = Mathf.Clamp01((endTime - Time.time) / 3f);
        Color old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, intensity * remaining);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = old;
    }
}

/// <summary>
/// Handles separate grenade ammunition per type.
/// </summary>
public sealed class SunstoneGrenadeThrower : MonoBehaviour
{
    public float throwSpeed = 16f;
    public float cooldown = 0.55f;
    public int fragCount = 2;
    public int flashCount = 1;
    public int smokeCount = 1;
    private float nextThrow;
    /// <summary>
    /// Found once in Start; if no round manager exists, grenades are never refilled.
    /// </summary>
    private SunstoneRoundManager rounds;

    private void Start()
    {
        rounds = Object.FindAnyObjectByType<SunstoneRoundManager>();
        if (rounds != null)
        {
            // The subscription is removed again in OnDestroy, so the manager stops calling into a
            // destroyed thrower.
            rounds.RoundStarted += RefillBaseGrenades;
        }
    }

    private void OnDestroy()
    {
        if (rounds != null)
        {
            rounds.RoundStarted -= RefillBaseGrenades;
        }
    }

    public void AddGrenade(SunstoneGrenadeType type, int count)
    {
        // The count is floored at 1, so zero or a negative count still adds one; any type other
        // than Frag or Flash goes to smoke.
        count = Mathf.Max(1, count);
        if (type == SunstoneGrenadeType.Frag)
        {
            fragCount += count;
        }
        else if (type == SunstoneGrenadeType.Flash)
        {
            flashCount += count;
        }
        else
        {
            smokeCount += count;
        }
    }

    private void Update()
    {
        // Input is ignored while gunplay is locked or the cooldown runs. At most one grenade is
        // thrown per frame, with G taking precedence over H and H over J.
        if (SunstoneGameState.GunplayLocked || Time.time < nextThrow)
        {
            return;
        }

        if (SunstoneInput.GetKeyDown(KeyCode.G))
        {
            Throw(SunstoneGrenadeType.Frag);
        }
        else if (SunstoneInput.GetKeyDown(KeyCode.H))
        {
            Throw(SunstoneGrenadeType.Flash);
        }
        else if (SunstoneInput.GetKeyDown(KeyCode.J))
        {
            Throw(SunstoneGrenadeType.Smoke);
        }
    }

    private void Throw(SunstoneGrenadeType type)
    {
        // Ammo is taken before spawning; an empty type plays the empty sound and leaves the
        // cooldown untouched.
        if (!TryConsume(type))
        {
            SunstoneAudio.Play2D("empty", 0.45f, 1f);
            return;
        }

        // Falls back to this transform when there is no main camera.
        Transform eye = Camera.main != null ? Camera.main.transform : transform;
        Vector3 position = eye.position + eye.forward * 0.45f + Vector3.down * 0.15f;
        // 16 m/s along the view, 2.1 m/s of extra lift and a 0.25 m/s sideways nudge along the
        // body's right rather than the camera's.
        Vector3 velocity = eye.forward * throwSpeed + Vector3.up * 2.1f + transform.right * 0.25f;
        SunstoneGrenade.Throw(type, position, velocity, gameObject);
        nextThrow = Time.time + cooldown;
        SunstoneAudio.Play("click", position, 0.45f, 0.85f, 0.04f);
    }

    private bool TryConsume(SunstoneGrenadeType type)
    {
        if (type == SunstoneGrenadeType.Frag && fragCount > 0)
        {
            fragCount--;
            return true;
        }

        if (type == SunstoneGrenadeType.Flash && flashCount > 0)
        {
            flashCount--;
            return true;
        }

        if (type == SunstoneGrenadeType.Smoke && smokeCount > 0)
        {
            smokeCount--;
            return true;
        }

        return false;
    }

    private void RefillBaseGrenades()
    {
        // Tops each count up to its base of 2, 1 and 1 without removing extras picked up earlier.
        fragCount = Mathf.Max(fragCount, 2);
        flashCount = Mathf.Max(flashCount, 1);
        smokeCount = Mathf.Max(smokeCount, 1);
    }
}
