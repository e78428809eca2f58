/*
 * Drops pickup items where a damaged target stands and handles collecting them. SpawnFromTarget
 * rolls whether anything drops and picks kinds by weighted chance. Spawn builds each item from a
 * primitive, rests it on the ground below, makes its collider a trigger with a kinematic
 * rigidbody, and attaches SunstoneLootPickup. The pickup holds the item in place while spinning
 * it, applies its effect to a living player or heals a living enemy on contact, then removes
 * itself; unclaimed items are destroyed after 22 seconds.
 */
using UnityEngine;

public static class SunstoneLootDrop
{
    public static void SpawnFromTarget(DamageableTarget target, GameObject source)
    {
        // A random value above 0.78 means no drop, so about 78% of calls drop at least one item; a
        // second item follows 28% of the time, scattered wider (0.65 against 0.35).
        if (target == null || Random.value > 0.78f) return;
        Vector3 origin = target.transform.position;
        // insideUnitSphere flattened by WithY(0) gives a random horizontal offset; height is set
        // later by Grounded.
        Spawn(PickKind(), origin + Random.insideUnitSphere.WithY(0f) * 0.35f);
        if (Random.value < 0.28f) Spawn(PickKind(), origin + Random.insideUnitSphere.WithY(0f) * 0.65f);
    }

    private static SunstoneLootKind PickKind()
    {
        // Cumulative thresholds give Health 24%, Armor 19%, Ammo 25%, Grenade 18% and Weapon 14%.
        float roll = Random.value;
        if (roll < 0.24f) return SunstoneLootKind.Health;
        if (roll < 0.43f) return SunstoneLootKind.Armor;
        if (roll < 0.68f) return SunstoneLootKind.Ammo;
        if (roll < 0.86f) return SunstoneLootKind.Grenade;
        return SunstoneLootKind.Weapon;
    }

    private static void Spawn(SunstoneLootKind kind, Vector3 position)
    {
        GameObject model = GameObject.CreatePrimitive(PrimitiveFor(kind));
        model.name = $"Loot {kind}";
        model.transform.localScale = ScaleFor(kind);
        model.transform.position = Grounded(position, kind);
        // Random yaw; weapons also tilt 8 degrees about Z.
        model.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), kind == SunstoneLootKind.Weapon ? 8f : 0f);
        // Each item gets its own new material, which its pickup destroys with it.
        model.GetComponent<Renderer>().sharedMaterial = MaterialFor(kind);

        Collider collider = model.GetComponent<Collider>();
        // A trigger collider with a kinematic rigidbody lets the item report OnTriggerEnter
        // without being pushed by physics or falling.
        collider.isTrigger = true;
        Rigidbody body = model.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;

        SunstoneLootPickup pickup = model.AddComponent<SunstoneLootPickup>();
        pickup.kind = kind;
        // Unclaimed items vanish after 22 seconds.
        Object.Destroy(model, 22f);
    }

    private static PrimitiveType PrimitiveFor(SunstoneLootKind kind) => kind == SunstoneLootKind.Grenade ? PrimitiveType.Sphere : PrimitiveType.Cube;
    private static Vector3 ScaleFor(SunstoneLootKind kind)
    {
        switch (kind)
        {
            case SunstoneLootKind.Health: return new Vector3(0.26f, 0.10f, 0.16f);
            case SunstoneLootKind.Armor: return new Vector3(0.30f, 0.12f, 0.22f);
            case SunstoneLootKind.Ammo: return new Vector3(0.24f, 0.12f, 0.16f);
            case SunstoneLootKind.Grenade: return Vector3.one * 0.17f;
            default: return new Vector3(0.38f, 0.07f, 0.12f);
        }
    }

    private static float GroundOffset(SunstoneLootKind kind)
    {
        // Each offset is half the item's Y scale plus 0.005, so the 0.10-tall health pack sits at
        // 0.055 above the hit point.
        switch (kind)
        {
            case SunstoneLootKind.Health: return 0.055f;
            case SunstoneLootKind.Armor: return 0.065f;
            case SunstoneLootKind.Ammo: return 0.065f;
            case SunstoneLootKind.Grenade: return 0.090f;
            default: return 0.040f;
        }
    }

    private static Vector3 Grounded(Vector3 position, SunstoneLootKind kind)
    {
        // Casts down from 2 units above the spot for 6 units, so ground up to 4 units below is
        // found. Triggers are ignored, so other loot does not catch the ray; with no hit the
        // height stays as given.
        if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, ~0, QueryTriggerInteraction.Ignore))
            position.y = hit.point.y + GroundOffset(kind);
        return position;
    }
    private static Material MaterialFor(SunstoneLootKind kind)
    {
        Material material = new Material(Shader.Find("Standard"));
        Color color;
        switch (kind)
        {
            case SunstoneLootKind.Health: color = new Color(0.72f, 0.12f, 0.09f); break;
            case SunstoneLootKind.Armor: color = new Color(0.20f, 0.42f, 0.58f); break;
            case SunstoneLootKind.Ammo: color = new Color(0.76f, 0.58f, 0.24f); break;
            case SunstoneLootKind.Grenade: color = new Color(0.24f, 0.36f, 0.20f); break;
            default: color = new Color(0.28f, 0.30f, 0.32f); break;
        }
        material.color = color;
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", kind == SunstoneLootKind.Weapon ? 0.08f : 0f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", kind == SunstoneLootKind.Weapon ? 0.22f : 0.14f);
        // Emission is switched off and its color zeroed, so items show only their lit base color.
        if (material.HasProperty("_EmissionColor"))
        {
            material.DisableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", Color.black);
        }
        return material;
    }
}

public sealed class SunstoneLootPickup : MonoBehaviour
{
    public SunstoneLootKind kind;
    /// <summary>
    /// Health restores this much; Armor adds it to a player but heals an enemy by 55% of it,
    /// rounded: 28 * 0.55 = 15.4, so 15.
    /// </summary>
    public int amount = 28;
    private float spawnTime;
    private Vector3 restPosition;
    private Material material;

    /// <summary>
    /// restPosition is captured in Awake, which AddComponent runs before Spawn's later lines, so it
    /// is the already-grounded position. The item's own material is kept so it goes with the item.
    /// </summary>
    private void Awake()
    {
        spawnTime = Time.time;
        restPosition = transform.position;
        material = GetComponent<Renderer>().sharedMaterial;
    }

    private void OnDestroy()
    {
        Destroy(material);
    }

    private void Update()
    {
        // Pinning to restPosition each frame keeps the item still; only the spin changes.
        transform.position = restPosition;
        // Turns 32 degrees per second about world up, which keeps the weapon's 8-degree tilt while
        // it spins.
        transform.Rotate(Vector3.up, Time.deltaTime * 32f, Space.World);
    }

    private void OnTriggerEnter(Collider other)
    {
        // The player is checked first; a dead player falls through to the enemy check.
        SunstonePlayerHealth player = other.GetComponentInParent<SunstonePlayerHealth>();
        if (player != null && player.IsAlive)
        {
            ApplyToPlayer(player);
            Consume();
            return;
        }
        DamageableTarget enemy = other.GetComponentInParent<DamageableTarget>();
        // Enemies only take Health and Armor; other kinds stay where they are.
        if (enemy != null && enemy.IsAlive && (kind == SunstoneLootKind.Health || kind == SunstoneLootKind.Armor))
        {
            enemy.Heal(kind == SunstoneLootKind.Health ? amount : Mathf.RoundToInt(amount * 0.55f));
            Consume();
        }
    }

    private void ApplyToPlayer(SunstonePlayerHealth player)
    {
        switch (kind)
        {
            case SunstoneLootKind.Health: player.Heal(amount); break;
            case SunstoneLootKind.Armor: player.AddArmor(amount); break;
            case SunstoneLootKind.Ammo: player.GetComponentInChildren<SunstoneWeapon>()?.RestockAmmo(); break;
            case SunstoneLootKind.Grenade: player.GetComponent<SunstoneGrenadeThrower>()?.AddGrenade(SunstoneGrenadeType.Frag, 1); break;
            case SunstoneLootKind.Weapon: player.GetComponentInChildren<SunstoneWeapon>()?.GiveDroppedWeapon(DroppedWeapon()); break;
        }
    }

    private void Consume()
    {
        // The sound is played at the item's position before the item is destroyed.
        SunstoneAudio.Play("pickup", transform.position, .72f, 1f, .05f);
        Destroy(gameObject);
    }

    /// <summary>
    /// Each field rolls on its own, so name, damage, magazine and fire rate do not go together: a
    /// "Recovered SMG" may get 31 damage and 10.2 fire rate, one of 16 combinations. The other
    /// stats are fixed and the price is zero.
    /// </summary>
    private static SunstoneWeaponProfile DroppedWeapon() => new SunstoneWeaponProfile
    {
        weaponName = Random.value < .5f ? "Recovered Rifle" : "Recovered SMG",
        damage = Random.value < .5f ? 31 : 21,
        magazineSize = Random.value < .5f ? 30 : 42,
        reserveAmmo = 120,
        fireRate = Random.value < .5f ? 10.2f : 14.2f,
        range = 105,
        reloadTime = 1.35f,
        recoilKick = .04f,
        spreadDegrees = .52f,
        cashPrice = 0
    };
}
