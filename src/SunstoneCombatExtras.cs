/*
 * Adds melee attacks, respawning pickups, arcing explosive projectiles and repeatable per-weapon
 * recoil offsets. The melee component reads input each frame and starts an attack, which sets a
 * shared cooldown and stores pending hit values. A delayed Invoke then sphere-casts from the
 * camera and routes the damage to a network receiver, a damageable target or a barrel, while
 * UpdateSwing moves knife or fist models built from cubes. Projectiles are created by Launch, add
 * gravity and raycast ahead each frame, and Explode deals distance-scaled damage, with hash sets
 * keeping each target, barrel and wall to one hit. Recoil patterns come from a seeded
 * System.Random and are cached by weapon name.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ближний бой: нож, кулаки и удар ногой.
/// </summary>
public sealed class SunstoneMelee : MonoBehaviour
{
    /// <summary>Нож экипирован в текущем сеансе.</summary>
    public static bool KnifeEquipped { get; private set; }

    [Header("Нож")]
    public int knifeLightDamage = 30;
    public int knifeHeavyDamage = 70;
    public float knifeLightCooldown = 0.42f;
    public float knifeHeavyCooldown = 1.05f;
    /// <summary>
    /// Applies only to knife hits on a target facing away from the attacker, e.g. heavy knife 70 *
    /// 2.6 = 182 after rounding.
    /// </summary>
    public float backstabMultiplier = 2.6f;
    [Header("Кулаки и ноги")]
    public int punchDamage = 18;
    public int kickDamage = 34;
    public float punchCooldown = 0.38f;
    public float kickCooldown = 0.85f;
    /// <summary>
    /// The target is moved by a quarter of this, so 3.2 gives an instant 0.8-unit horizontal shift
    /// of its transform.
    /// </summary>
    public float kickPushForce = 3.2f;
    [Header("Общее")]
    public float reach = 2.1f;
    public float hitRadius = 0.45f;

    SunstoneWeapon weapon;
    SunstoneWeaponAnimator animator;
    SunstoneWeaponModel weaponModel;
    Camera fireCamera;
    SunstoneMatchManager matchManager;
    Transform knifeModel;
    Transform fistModel;
    /// <summary>
    /// One cooldown gate shared by all four attack kinds, so a punch also delays the next knife
    /// swing.
    /// </summary>
    float nextAttackTime;
    float swingTimer;
    /// <summary>
    /// Zero means no swing is animating; UpdateSwing sets it back to zero once the swing finishes.
    /// </summary>
    float swingDuration;
    /// <summary>
    /// Kind 0 is the light knife, 1 the heavy knife, 2 a punch and 3 a kick, following the switch
    /// in Attack.
    /// </summary>
    int swingKind;
    bool leftHandTurn;
    /// <summary>
    /// Set by Attack and read later by ApplyHitDeferred, so a newer Attack overwrites the values an
    /// earlier scheduled hit will use.
    /// </summary>
    int pendingDamage;
    bool pendingIsKnife;
    bool pendingIsKick;

    /// <summary>
    /// Local rest poses under this transform; swing offsets are added to these and the pose snaps
    /// back to them when a swing ends.
    /// </summary>
    static readonly Vector3 knifeRest = new(0.02f, -0.03f, 0.12f);
    static readonly Vector3 fistRest = new(0.04f, -0.09f, 0.1f);

    void Start()
    {
        weapon = GetComponent<SunstoneWeapon>();
        animator = GetComponent<SunstoneWeaponAnimator>();
        weaponModel = GetComponent<SunstoneWeaponModel>();
        // Without a weapon component the camera is looked up in the parents, and if none is found
        // the hit cast starts from this transform.
        fireCamera = weapon != null ? weapon.fireCamera : GetComponentInParent<Camera>();
        // May be null; every use goes through ?. so hits still apply without a match manager.
        matchManager = Object.FindAnyObjectByType<SunstoneMatchManager>();
        BuildKnife();
        BuildFist();
        // Starts unequipped, which also hides the knife model and shows the weapon model.
        SetKnife(false);
        KnifeEquipped = false;
    }

    /// <summary>
    /// The flag is static, so it is cleared here to keep it from reporting a knife after this
    /// component stops.
    /// </summary>
    void OnDisable() => KnifeEquipped = false;

    void Update()
    {
        // Runs before the lock check so a swing already in progress finishes its animation even
        // while gunplay is locked.
        UpdateSwing();
        if (SunstoneGameState.GunplayLocked) return;
        if (SunstoneInput.GetKeyDown(KeyCode.Alpha4)) SetKnife(!KnifeEquipped);
        // Pressing 1, 2 or 3 puts the knife away while it is equipped.
        if (KnifeEquipped && (SunstoneInput.GetKeyDown(KeyCode.Alpha1) || SunstoneInput.GetKeyDown(KeyCode.Alpha2) || SunstoneInput.GetKeyDown(KeyCode.Alpha3)))
            SetKnife(false);
        // The cooldown blocks attacks only; the equip and unequip keys above still work during it.
        if (Time.time < nextAttackTime) return;

        if (KnifeEquipped)
        {
            // Left mouse is a light stab and right mouse a heavy stab, and only while the knife is
            // equipped.
            if (SunstoneInput.GetMouseButtonDown(0)) Attack(0);
            else if (SunstoneInput.GetMouseButtonDown(1)) Attack(1);
        }
        // Quick knife with V (returns weapon), punch Q, kick X.
        if (SunstoneInput.GetKeyDown(KeyCode.V)) Attack(0, quickKnife: true);
        // These checks are not chained, so keys pressed in the same frame each call Attack, and
        // the last call's kind and pending values are the ones kept.
        if (SunstoneInput.GetKeyDown(KeyCode.Q)) Attack(2);
        if (SunstoneInput.GetKeyDown(KeyCode.X)) Attack(3);
    }

    /// <summary>
    /// Picks damage, cooldown and swing length by kind, shows a temporary model when needed, and
    /// schedules the hit for partway through the swing.
    /// </summary>
    void Attack(int kind, bool quickKnife = false)
    {
        swingKind = kind;
        swingTimer = 0f;
        // The quick knife uses kind 0, so it counts as a knife for sounds, backstabs and XP.
        bool isKnife = kind <= 1;
        int damage;
        float cooldown;
        switch (kind)
        {
            case 1: damage = knifeHeavyDamage; cooldown = knifeHeavyCooldown; swingDuration = 0.50f; break;
            case 2: damage = punchDamage; cooldown = punchCooldown; swingDuration = 0.30f; break;
            case 3: damage = kickDamage; cooldown = kickCooldown; swingDuration = 0.45f; break;
            // Default covers kind 0, the light knife and quick knife.
            default: damage = knifeLightDamage; cooldown = knifeLightCooldown; swingDuration = 0.32f; break;
        }
        // The cooldown runs from the start of the swing: a punch at time 10 allows the next attack
        // at 10.38, while the swing itself lasts 0.30.
        nextAttackTime = Time.time + cooldown;

        // The model is shown only if the knife is not already equipped, and it stays out 0.15 s
        // past the swing, e.g. 0.32 + 0.15 = 0.47 s.
        if (quickKnife && !KnifeEquipped && knifeModel != null)
        {
            knifeModel.gameObject.SetActive(true);
            // Cancelling first restarts the hide timer, so an earlier timer cannot hide the knife
            // in the middle of a repeated quick attack.
            CancelInvoke(nameof(HideQuickKnife));
            Invoke(nameof(HideQuickKnife), swingDuration + 0.15f);
        }
        // The fist model is shown only for punches; kicks animate whichever model is already
        // visible.
        if (kind == 2 && fistModel != null)
        {
            fistModel.gameObject.SetActive(true);
            CancelInvoke(nameof(HideFist));
            Invoke(nameof(HideFist), swingDuration + 0.10f);
        }
        SunstoneAudio.Play2D(isKnife ? "knife_swing" : "punch_swing", 0.5f);
        animator?.Kick(isKnife ? 0.02f : 0.035f);
        // The hit resolves at 45% of the swing, e.g. 0.5 * 0.45 = 0.225 s for a heavy stab. The
        // pending fields set below are in place by then because the call has a positive delay.
        Invoke(nameof(ApplyHitDeferred), swingDuration * 0.45f);
        pendingDamage = damage;
        pendingIsKnife = isKnife;
        pendingIsKick = kind == 3;
    }

    /// <summary>
    /// Leaves the knife visible if the player equipped it during the quick attack.
    /// </summary>
    void HideQuickKnife()
    {
        if (!KnifeEquipped && knifeModel != null) knifeModel.gameObject.SetActive(false);
    }

    void HideFist()
    {
        if (fistModel != null) fistModel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Checks in order for a network hit receiver, then a damageable target, then a barrel;
    /// anything else gets only an impact effect.
    /// </summary>
    void ApplyHitDeferred()
    {
        Transform view = fireCamera != null ? fireCamera.transform : transform;
        // Casts against all layers and skips triggers; a miss produces no sound or effect.
        if (!Physics.SphereCast(view.position, hitRadius, view.forward, out RaycastHit hit, reach, ~0, QueryTriggerInteraction.Ignore))
            return;

        var netReceiver = hit.collider.GetComponentInParent<SunstoneNetHitReceiver>();
        if (netReceiver != null)
        {
            // This path passes the base pending damage with no backstab multiplier and grants no
            // weapon XP.
            netReceiver.ReceiveHit(pendingDamage, false, hit.point);
            Impact(hit.point, hit.normal, true);
            return;
        }

        SunstoneHitbox hitbox = hit.collider.GetComponent<SunstoneHitbox>();
        // A hitbox's own Target is preferred over searching the collider's parents.
        DamageableTarget target = hitbox != null ? hitbox.Target : hit.collider.GetComponentInParent<DamageableTarget>();
        if (target != null && target.IsAlive)
        {
            int damage = pendingDamage;
            // An angle under 65° between the target's forward and the view direction means both
            // face roughly the same way, i.e. the attacker is behind. Light knife: 30 * 2.6 = 78.
            if (pendingIsKnife && Vector3.Angle(target.transform.forward, view.forward) < 65f)
            {
                damage = Mathf.RoundToInt(damage * backstabMultiplier);
                SunstoneAudio.Play2D("headshot", 0.7f);
            }
            // Taken before RegisterHit and ApplyDamage so that a kill by this hit can be detected
            // and earns the extra kill XP.
            bool wasAlive = target.IsAlive;
            matchManager?.RegisterHit(target, false);
            target.ApplyDamage(damage, hit.point, hit.normal, gameObject);
            SunstoneAudio.Play2D("hit", 0.6f);
            // The XP bucket depends on the pending flags: knife, kick, or fists for a punch.
            string weaponName = pendingIsKnife ? "Нож" : pendingIsKick ? "Удар ногой" : "Кулаки";
            CircleAccount.Service.AddWeaponXp(weaponName, SunstoneProgression.WeaponXpPerHit);
            if (wasAlive && !target.IsAlive)
                CircleAccount.Service.AddWeaponXp(weaponName, SunstoneProgression.WeaponXpPerKill);
            if (pendingIsKick)
            {
                // The push is flattened to the horizontal plane and applied straight to the
                // transform, not through physics.
                Vector3 push = new Vector3(view.forward.x, 0f, view.forward.z).normalized * kickPushForce;
                target.transform.position += push * 0.25f;
            }
            Impact(hit.point, hit.normal, true);
            return;
        }

        // Also reached when the collider belongs to a dead target, since the branch above requires
        // a live one.
        SunstoneExplosiveBarrel barrel = hit.collider.GetComponentInParent<SunstoneExplosiveBarrel>();
        if (barrel != null)
            barrel.ApplyDamage(pendingDamage, hit.point, hit.normal, gameObject);
        // Barrels and plain surfaces both get the non-flesh effect.
        Impact(hit.point, hit.normal, false);
    }

    /// <summary>
    /// Spawns a short-lived glowing sphere at the hit: larger and dark red on flesh, smaller and
    /// pale otherwise.
    /// </summary>
    void Impact(Vector3 point, Vector3 normal, bool flesh)
    {
        SunstoneAudio.Play(pendingIsKnife ? "knife_hit" : "punch_hit", point, 0.7f, 1f, 0.04f);
        var spark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        spark.name = "Melee Impact";
        // Offset 0.03 along the surface normal so the sphere sits in front of the surface.
        spark.transform.position = point + normal * 0.03f;
        spark.transform.localScale = Vector3.one * (flesh ? 0.14f : 0.10f);
        // The collider is removed so the effect cannot block later casts.
        Object.Destroy(spark.GetComponent<Collider>());
        var material = new Material(Shader.Find("Standard"))
        {
            color = flesh ? new Color(0.6f, 0.05f, 0.05f) : new Color(0.9f, 0.85f, 0.6f)
        };
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", material.color * 1.6f);
        spark.GetComponent<Renderer>().material = material;
        Object.Destroy(spark, 0.2f);
        // A material made with new is not freed along with its GameObject, so it gets the same 0.2
        // s timer.
        Object.Destroy(material, 0.2f);
    }

    /// <summary>
    /// Poses the active model along arc = sin(t·π), which goes 0 → 1 → 0 over the swing; at t = 0.5
    /// the offset is at full reach.
    /// </summary>
    void UpdateSwing()
    {
        // Idle until Attack sets a positive swing length.
        if (swingDuration <= 0f) return;
        swingTimer += Time.deltaTime;
        float t = Mathf.Clamp01(swingTimer / swingDuration);
        float arc = Mathf.Sin(t * Mathf.PI);

        // Whichever melee object is used: the fist for a punch, else the knife model while it is
        // out, else the fist model.
        Transform active = swingKind != 2 && (KnifeEquipped || (knifeModel != null && knifeModel.gameObject.activeSelf)) ? knifeModel : fistModel;
        // Both models can be missing only if building them failed; without one there is nothing to
        // move.
        if (active == null) return;

        switch (swingKind)
        {
            case 1: // heavy knife stab forward
                active.localPosition = knifeRest + new Vector3(0f, -0.04f * arc, 0.34f * arc);
                active.localRotation = Quaternion.Euler(-24f * arc, 8f * arc, -10f * arc);
                break;
            case 2: // alternating punch, left then right
                active.localPosition = fistRest + new Vector3((leftHandTurn ? -0.05f : 0.05f) * arc, -0.02f * arc, 0.42f * arc);
                active.localRotation = Quaternion.Euler(-12f * arc, 0f, 0f);
                // Switches hands once per finished punch; the swing is zeroed in the same frame,
                // so the flip cannot repeat.
                if (t >= 1f) leftHandTurn = !leftHandTurn;
                break;
            case 3: // kick
                // The kick uses the rest pose of whichever model is active and dips it down and
                // forward.
                active.localPosition = (active == knifeModel ? knifeRest : fistRest) + new Vector3(0f, -0.18f * arc, 0.10f * arc);
                active.localRotation = Quaternion.Euler(20f * arc, 0f, 0f);
                break;
            default: // knife slash
                active.localPosition = knifeRest + new Vector3(0.16f * arc - 0.08f, 0.05f * arc, 0.20f * arc);
                // At arc 0 this still leaves an x offset of -0.08 and a yaw of -13°, which is why
                // the final frame snaps back to the rest pose below.
                active.localRotation = Quaternion.Euler(-14f * arc, 26f * arc - 13f, -46f * arc);
                break;
        }

        // At the end the swing goes idle and the pose is reset exactly, clearing any leftover
        // offset such as the slash's.
        if (t >= 1f)
        {
            swingDuration = 0f;
            active.localPosition = active == knifeModel ? knifeRest : fistRest;
            active.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Shows the knife and hides the weapon model (or the reverse), resets the knife pose, and
    /// plays a sound only when equipping.
    /// </summary>
    void SetKnife(bool equipped)
    {
        KnifeEquipped = equipped;
        if (knifeModel != null)
        {
            knifeModel.gameObject.SetActive(equipped);
            knifeModel.localPosition = knifeRest;
            knifeModel.localRotation = Quaternion.identity;
        }
        if (weaponModel != null)
            weaponModel.SetVisible(!equipped);
        if (equipped)
            SunstoneAudio.Play2D("knife_swing", 0.35f);
    }

    /// <summary>
    /// Builds the knife from colliderless cubes under knifeModel, with the blade along local +z
    /// ahead of the handle.
    /// </summary>
    void BuildKnife()
    {
        var model = new GameObject("Knife Model");
        knifeModel = model.transform;
        knifeModel.SetParent(transform, false);
        knifeModel.localPosition = knifeRest;
        Material steel = Mat(new Color(0.72f, 0.75f, 0.8f), 0.9f, 0.75f);
        Material dark = Mat(new Color(0.12f, 0.12f, 0.13f), 0.1f, 0.3f);
        Material brass = Mat(new Color(0.35f, 0.3f, 0.22f), 0.7f, 0.5f);
        Piece(knifeModel, "Blade", new Vector3(0f, 0.01f, 0.19f), new Vector3(0.014f, 0.045f, 0.24f), steel);
        // Turning the tip cube 45° around z gives it a diamond cross-section.
        var tip = GameObject.CreatePrimitive(PrimitiveType.Cube);
        tip.name = "Tip";
        tip.transform.SetParent(knifeModel, false);
        tip.transform.localPosition = new Vector3(0f, 0.005f, 0.32f);
        tip.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
        tip.transform.localScale = new Vector3(0.032f, 0.032f, 0.05f);
        tip.GetComponent<Renderer>().material = steel;
        Object.Destroy(tip.GetComponent<Collider>());
        Piece(knifeModel, "Guard", new Vector3(0f, 0.005f, 0.07f), new Vector3(0.055f, 0.020f, 0.020f), brass);
        Piece(knifeModel, "Handle", new Vector3(0f, -0.01f, 0.01f), new Vector3(0.026f, 0.032f, 0.11f), dark);
        Piece(knifeModel, "Pommel", new Vector3(0f, -0.01f, -0.05f), new Vector3(0.032f, 0.036f, 0.020f), brass);
    }

    /// <summary>
    /// The fist starts inactive and is shown only while Attack's punch timer runs.
    /// </summary>
    void BuildFist()
    {
        var model = new GameObject("Fist Model");
        fistModel = model.transform;
        fistModel.SetParent(transform, false);
        fistModel.localPosition = fistRest;
        fistModel.gameObject.SetActive(false);
        Material sleeve = Mat(new Color(0.17f, 0.19f, 0.22f), 0.15f, 0.3f);
        Material glove = Mat(new Color(0.62f, 0.45f, 0.35f), 0.05f, 0.25f);
        Piece(fistModel, "Forearm", new Vector3(0f, -0.02f, -0.06f), new Vector3(0.075f, 0.075f, 0.20f), sleeve);
        Piece(fistModel, "Fist", new Vector3(0f, 0f, 0.08f), new Vector3(0.095f, 0.095f, 0.10f), glove);
        Piece(fistModel, "Knuckles", new Vector3(0f, 0.03f, 0.13f), new Vector3(0.090f, 0.030f, 0.03f), glove);
    }

    /// <summary>
    /// Adds a scaled cube child with its collider removed, so the models never take part in physics
    /// or casts.
    /// </summary>
    void Piece(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
    {
        var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
        piece.name = name;
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = position;
        piece.transform.localScale = scale;
        piece.GetComponent<Renderer>().material = material;
        Object.Destroy(piece.GetComponent<Collider>());
    }

    /// <summary>
    /// _Metallic and _Glossiness are the Standard shader's metallic and smoothness properties.
    /// </summary>
    static Material Mat(Color color, float metallic, float smoothness)
    {
        var material = new Material(Shader.Find("Standard")) { color = color };
        material.SetFloat("_Metallic", metallic);
        material.SetFloat("_Glossiness", smoothness);
        return material;
    }
}

/// <summary>
/// A spinning item that, when a living player enters its trigger, heals, adds armor or restocks
/// ammo, then hides its renderers and colliders for respawnTime seconds.
/// </summary>
public sealed class SunstonePickup : MonoBehaviour
{
    public SunstonePickupType type;
    public int amount = 35;
    public float respawnTime = 18f;
    /// <summary>
    /// Zero means available; a positive value is the time at which the pickup reappears.
    /// </summary>
    float hiddenUntil;
    Renderer[] renderers;
    Collider[] colliders;

    void Awake()
    {
        // Collected once, so children added after Awake are not hidden or shown.
        renderers = GetComponentsInChildren<Renderer>();
        colliders = GetComponentsInChildren<Collider>();
    }

    void Update()
    {
        transform.Rotate(Vector3.up, Time.deltaTime * 52f, Space.World);
        if (hiddenUntil > 0f && Time.time >= hiddenUntil)
        {
            SetVisible(true);
            hiddenUntil = 0f;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        var health = other.GetComponentInParent<SunstonePlayerHealth>();
        // Ignored while hidden; the colliders are disabled then too.
        if (health == null || !health.IsAlive || hiddenUntil > 0f)
            return;
        if (type == SunstonePickupType.Health)
            health.Heal(amount);
        else if (type == SunstonePickupType.Armor)
            health.AddArmor(amount);
        else
            health.GetComponentInChildren<SunstoneWeapon>()?.RestockAmmo();
        SunstoneAudio.Play("pickup", transform.position, 0.7f, 1f, 0.04f);
        // Taken at time 100 with the default 18 s, the pickup returns at 118.
        hiddenUntil = Time.time + respawnTime;
        SetVisible(false);
    }

    void SetVisible(bool visible)
    {
        foreach (Renderer renderer in renderers) renderer.enabled = visible;
        foreach (Collider collider in colliders) collider.enabled = visible;
    }
}

/// <summary>Снаряд: летит по параболе и взрывается по таймеру или при ударе.</summary>
public sealed class SunstoneProjectile : MonoBehaviour
{
    /// <summary>
    /// World units per second; gravity reduces it each frame.
    /// </summary>
    public Vector3 velocity;
    public float gravity = 4f;
    public int damage = 120;
    public float splashRadius = 6f;
    public float lifeTime = 8f;
    public GameObject owner;
    public string sourceWeaponName;
    public SunstoneMatchManager matchManager;
    public bool damagesPlayer;
    /// <summary>
    /// Seconds since spawning; once past lifeTime the projectile explodes where it is.
    /// </summary>
    float age;

    /// <summary>
    /// Creates a glowing sphere with no collider and configures the new component; a null color
    /// gives orange, with emission at 2.2 times the color.
    /// </summary>
    public static SunstoneProjectile Launch(Vector3 position, Vector3 velocity, float gravity, int damage, float splashRadius,
        GameObject owner, string sourceWeaponName, SunstoneMatchManager matchManager, bool damagesPlayer = false,
        float scale = 0.22f, Color? color = null)
    {
        var projectileObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        projectileObject.name = "Sunstone Projectile";
        projectileObject.transform.position = position;
        projectileObject.transform.localScale = Vector3.one * scale;
        // Without a collider, hits are found only by the raycast in Update.
        Object.Destroy(projectileObject.GetComponent<Collider>());
        Renderer renderer = projectileObject.GetComponent<Renderer>();
        var material = new Material(Shader.Find("Standard"));
        material.color = color ?? new Color(1f, 0.55f, 0.1f);
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", (color ?? new Color(1f, 0.55f, 0.1f)) * 2.2f);
        renderer.material = material;
        var projectile = projectileObject.AddComponent<SunstoneProjectile>();
        projectile.velocity = velocity;
        projectile.gravity = gravity;
        projectile.damage = damage;
        projectile.splashRadius = splashRadius;
        projectile.owner = owner;
        projectile.sourceWeaponName = sourceWeaponName;
        projectile.matchManager = matchManager;
        projectile.damagesPlayer = damagesPlayer;
        return projectile;
    }

    void Update()
    {
        age += Time.deltaTime;
        if (age > lifeTime)
        {
            Explode(transform.position, Vector3.up);
            return;
        }

        // Velocity is updated before the step is taken, e.g. gravity 4 at dt 0.02 lowers
        // velocity.y by 0.08 per frame.
        velocity += Vector3.down * gravity * Time.deltaTime;
        Vector3 step = velocity * Time.deltaTime;
        float length = step.magnitude;
        // The ray reaches 0.15 past this frame's step so a surface just ahead is caught before the
        // move carries the projectile through it.
        if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, length + 0.15f, ~0, QueryTriggerInteraction.Ignore))
        {
            // Colliders of the thrower never stop the projectile.
            if (owner == null || !hit.collider.transform.IsChildOf(owner.transform))
            {
                Explode(hit.point, hit.normal);
                return;
            }
        }
        // Also reached when the hit was the owner's own collider, so the projectile passes on.
        transform.position += step;
        // Speeds under 0.1 keep the old rotation instead of looking along a near-zero vector.
        if (velocity.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);
    }

    /// <summary>
    /// Sorts each collider in the sphere into the first matching category (live target, barrel,
    /// wall, player) and damages each object once, then shows the blast and destroys the
    /// projectile.
    /// </summary>
    public void Explode(Vector3 point, Vector3 normal)
    {
        Collider[] colliders = Physics.OverlapSphere(point, splashRadius, ~0, QueryTriggerInteraction.Ignore);
        var damaged = new HashSet<DamageableTarget>();
        var barrels = new HashSet<SunstoneExplosiveBarrel>();
        var walls = new HashSet<SunstoneDestructibleWall>();
        SunstonePlayerHealth playerHit = null;
        foreach (Collider collider in colliders)
        {
            var target = collider.GetComponentInParent<DamageableTarget>();
            // damaged.Add ensures a target with several colliders in the sphere is damaged only
            // once.
            if (target != null && target.IsAlive && damaged.Add(target))
            {
                float distance = Vector3.Distance(point, target.transform.position);
                // Falloff with damage 120 and radius 6: d = 0 gives 1.1, clamped to 1, so 120; d =
                // 3 gives 72; d = 6 gives 12. Distance is measured to the target's pivot, not to
                // the collider.
                int amount = Mathf.RoundToInt(damage * Mathf.Clamp01(1.1f - distance / splashRadius));
                if (amount > 0)
                {
                    bool wasAlive = target.IsAlive;
                    matchManager?.RegisterHit(target, false);
                    target.ApplyDamage(amount, point, normal, owner);
                    if (!string.IsNullOrEmpty(sourceWeaponName))
                    {
                        CircleAccount.Service.AddWeaponXp(sourceWeaponName, SunstoneProgression.WeaponXpPerHit);
                        if (wasAlive && !target.IsAlive)
                            CircleAccount.Service.AddWeaponXp(sourceWeaponName, SunstoneProgression.WeaponXpPerKill);
                    }
                }
                // A collider of a dead or already-damaged target fails the check above and goes on
                // to the barrel, wall and player checks.
                continue;
            }

            var barrel = collider.GetComponentInParent<SunstoneExplosiveBarrel>();
            if (barrel != null && barrels.Add(barrel))
            {
                // Barrels take the full damage regardless of distance.
                barrel.ApplyDamage(damage, point, normal, owner);
                continue;
            }

            var wall = collider.GetComponentInParent<SunstoneDestructibleWall>();
            if (wall != null && walls.Add(wall))
            {
                float distance = Vector3.Distance(point, wall.transform.position);
                // Walls use 1.25, so at the edge of the radius they still take 25%, e.g. 30 of
                // 120.
                int amount = Mathf.RoundToInt(damage * Mathf.Clamp01(1.25f - distance / splashRadius));
                if (amount > 0)
                    wall.ApplyDamage(amount, point, (wall.transform.position - point).normalized);
                continue;
            }

            // Урон игроку наносится только при включённом damagesPlayer и не более одного раза.
            if (damagesPlayer && playerHit == null)
            {
                var health = collider.GetComponentInParent<SunstonePlayerHealth>();
                if (health != null && health.IsAlive)
                {
                    float distance = Vector3.Distance(point, health.transform.position);
                    // The player uses 1.05: full damage at the center and 5% (6 of 120) at the
                    // edge.
                    int amount = Mathf.RoundToInt(damage * Mathf.Clamp01(1.05f - distance / splashRadius));
                    if (amount > 0)
                    {
                        health.ApplyDamage(amount, point, owner);
                        playerHit = health;
                    }
                }
            }
        }
        SpawnExplosionVisual(point);
        // The material created in Launch is not freed with the GameObject, so it is destroyed here
        // explicitly.
        Destroy(GetComponent<Renderer>().sharedMaterial);
        Destroy(gameObject);
    }

    /// <summary>
    /// The sphere starts at 0.5 and grows 18 units per second, reaching about 0.5 + 18 × 0.45 = 8.6
    /// before it is destroyed; the light lasts 0.3 s.
    /// </summary>
    public static void SpawnExplosionVisual(Vector3 point)
    {
        SunstoneAudio.Play("explosion", point, 0.9f, 1f, 0.08f);
        var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        visual.name = "Explosion";
        visual.transform.position = point;
        visual.transform.localScale = Vector3.one * 0.5f;
        Object.Destroy(visual.GetComponent<Collider>());
        var material = new Material(Shader.Find("Standard"));
        material.color = new Color(1f, 0.5f, 0.08f, 1f);
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.05f) * 3.5f);
        visual.GetComponent<Renderer>().material = material;
        var lightObject = new GameObject("Explosion Light");
        lightObject.transform.position = point + Vector3.up * 0.6f;
        var flash = lightObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1f, 0.55f, 0.15f);
        flash.range = 14f;
        flash.intensity = 6f;
        visual.AddComponent<SunstoneExplosionScaler>();
        Destroy(visual, 0.45f);
        Destroy(material, 0.45f);
        Destroy(lightObject, 0.30f);
    }
}

/// <summary>
/// Grows without a limit; the timed Destroy set in SpawnExplosionVisual ends it.
/// </summary>
public sealed class SunstoneExplosionScaler : MonoBehaviour
{
    void Update() => transform.localScale += Vector3.one * Time.deltaTime * 18f;
}

/// <summary>
/// Повторяемые узоры отдачи: узор строится из стабильного хэша имени оружия,
/// поэтому у одного оружия он всегда одинаков.
/// </summary>
public static class SunstoneRecoilPatterns
{
    /// <summary>
    /// Shots past 30 keep getting the last entry because GetOffset clamps the index.
    /// </summary>
    const int PatternLength = 30;

    /// <summary>
    /// Static and keyed by weapon name, so each pattern is generated once and then reused.
    /// </summary>
    static readonly Dictionary<string, Vector2[]> Cache = new();

    /// <summary>Сдвиг отдачи для выстрела с номером sprayIndex в очереди.</summary>
    public static Vector2 GetOffset(string weaponName, int sprayIndex)
    {
        // A null name is treated as the empty string and shares that cache entry.
        Vector2[] pattern = GetPattern(weaponName ?? "");
        // A negative index clamps to the first offset.
        return pattern[Mathf.Clamp(sprayIndex, 0, pattern.Length - 1)];
    }

    /// <summary>
    /// The first matching substring decides the profile, in the order SMG, DMR/Longray, LMG/Vulcan,
    /// Sidearm/P4, RPG; Contains is case-sensitive. Other names keep 1, 1, 9.
    /// </summary>
    static Vector2[] GetPattern(string weaponName)
    {
        if (Cache.TryGetValue(weaponName, out Vector2[] cached))
            return cached;
        // Коэффициенты по типу оружия.
        float vertical = 1f;
        float horizontal = 1f;
        float stiffness = 9f;
        if (weaponName.Contains("SMG"))
        {
            vertical = 0.55f; horizontal = 1.25f; stiffness = 6f;
        }
        else if (weaponName.Contains("DMR") || weaponName.Contains("Longray"))
        {
            vertical = 2.1f; horizontal = 0.4f; stiffness = 3f;
        }
        else if (weaponName.Contains("LMG") || weaponName.Contains("Vulcan"))
        {
            vertical = 0.85f; horizontal = 1.6f; stiffness = 12f;
        }
        else if (weaponName.Contains("Sidearm") || weaponName.Contains("P4"))
        {
            vertical = 0.8f; horizontal = 0.35f; stiffness = 4f;
        }
        else if (weaponName.Contains("RPG"))
        {
            vertical = 3f; horizontal = 0.2f; stiffness = 1f;
        }

        // Стабильный хэш вместо UnityEngine.Random — узор одинаков при каждом запуске.
        var rng = new System.Random(StableHash(weaponName));
        float phase = (float)rng.NextDouble() * Mathf.PI * 2f;
        float wave = 0.55f + (float)rng.NextDouble() * 0.35f;
        float sway = rng.Next(0, 2) == 0 ? 1f : -1f;
        var pattern = new Vector2[PatternLength];
        for (int i = 0; i < PatternLength; i++)
        {
            // Climb ramps up over the first stiffness shots: with stiffness 9, shot 0 has base
            // 0.35 and shot 9 has 1.35.
            float build = Mathf.Clamp01(i / stiffness);
            // After stiffness shots the climb fades toward 35% over 14 shots: by default shot 9
            // gives 1.35 and shot 23 gives 1.35 × 0.35 ≈ 0.47.
            float y = Mathf.Lerp(0.35f, 1.35f, build) * vertical * Mathf.Lerp(1f, 0.35f, Mathf.Clamp01((i - stiffness) / 14f));
            // Sideways drift starts at shot stiffness × 0.6 and reaches full size 6 shots later,
            // from 5.4 to 11.4 by default.
            float grow = Mathf.Clamp01((i - stiffness * 0.6f) / 6f);
            float x = (Mathf.Sin(i * wave + phase) * 0.9f + sway * 0.25f) * horizontal * grow;
            // Jitter of ±0.09 in x and ±0.06 in y is drawn in a fixed order from the seeded
            // generator, so it repeats exactly too.
            x += ((float)rng.NextDouble() - 0.5f) * 0.18f;
            y += ((float)rng.NextDouble() - 0.5f) * 0.12f;
            pattern[i] = new Vector2(x, y);
        }
        Cache[weaponName] = pattern;
        return pattern;
    }

    /// <summary>
    /// Polynomial hash starting at 23 that multiplies by 31 and adds each char, wrapping on
    /// overflow; for "A" it gives 23 × 31 + 65 = 778.
    /// </summary>
    static int StableHash(string value)
    {
        unchecked
        {
            int hash = 23;
            foreach (char c in value)
                hash = hash * 31 + c;
            return hash;
        }
    }
}
