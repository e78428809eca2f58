/*
 * Spawns short-lived bullet-hit and muzzle effects built at runtime from primitive objects. Spawn
 * first cleans up the hit normal and sorts the collider into a surface kind. It always places a
 * decal, then adds blood mist for flesh, or dust plus sparks for hard surfaces. Materials are
 * built lazily on first use and held in static fields shared by all effects. Moving puffs get a
 * SunstoneFxFader, which takes a per-object material copy, drifts, grows and fades the puff, then
 * removes it. Decals and sparks have no fader and are removed by timed Destroy calls.
 */
using UnityEngine;

public static class SunstoneImpactFx
{
    /// <summary>
    /// Lazily created caches, one per material role; once built they live for the whole session,
    /// and the decal mask is likewise built only once.
    /// </summary>
    private static Material sparkMaterial;
    private static Material stoneDecalMaterial;
    private static Material sandDecalMaterial;
    private static Material woodDecalMaterial;
    private static Material metalDecalMaterial;
    private static Material bloodDecalMaterial;
    private static Material dustMaterial;
    private static Material smokeMaterial;
    private static Material bloodMistMaterial;
    private static Texture2D decalMask;
    public static void Spawn(Vector3 point, Vector3 normal)
    {
        // Without a collider the hit is classified as Stone, so it gets a decal, dust and three
        // sparks.
        Spawn(point, normal, null);
    }
    public static void Spawn(Vector3 point, Vector3 normal, Collider surface)
    {
        // A near-zero normal (squared length 0.001 or less) would break the decal's LookRotation
        // and every offset along the normal, so world up is used instead.
        normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
        SunstoneImpactSurface kind = Classify(surface);
        SpawnDecal(point, normal, kind);
        // Flesh hits get the decal and the mist only; the early return skips dust and sparks.
        if (kind == SunstoneImpactSurface.Flesh)
        {
            SpawnBloodMist(point, normal);
            return;
        }
        SpawnDust(point, normal, kind);
        // Wood and sand get no sparks; metal gets seven and stone three.
        if (kind == SunstoneImpactSurface.Metal || kind == SunstoneImpactSurface.Stone)
            SpawnSparks(point, normal, kind == SunstoneImpactSurface.Metal ? 7 : 3);
    }
    public static void SpawnMuzzleSmoke(Vector3 point, Vector3 direction)
    {
        // Same degenerate-vector guard as Spawn, falling back to world forward.
        direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
        for (int i = 0; i < 3; i++)
        {
            // Each puff starts 0.02 to 0.08 ahead of the point along the direction, jittered
            // within a 0.018 radius.
            Vector3 p = direction * Random.Range(0.02f, 0.08f) + Random.insideUnitSphere * 0.018f;
            GameObject puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            puff.name = "Muzzle Smoke Puff";
            puff.transform.position = point + p;
            puff.transform.localScale = Vector3.one * Random.Range(0.035f, 0.075f);
            Object.Destroy(puff.GetComponent<Collider>());
            // The material must be set before AddComponent, because the fader's Awake reads it at
            // once to take its copy and base color.
            puff.GetComponent<Renderer>().material = SmokeMaterial();
            SunstoneFxFader f = puff.AddComponent<SunstoneFxFader>();
            // Drifts forward at 0.16 to 0.34 units per second with a slight upward rise.
            f.velocity = direction * Random.Range(0.16f, 0.34f) + Vector3.up * Random.Range(0.03f, 0.1f);
            f.lifetime = Random.Range(0.28f, 0.48f);
            f.grow = Random.Range(0.18f, 0.32f);
        }
    }

    private static SunstoneImpactSurface Classify(Collider surface)
    {
        if (surface == null) return SunstoneImpactSurface.Stone;
        // Any damageable target or player health in the parents makes the hit Flesh, whatever the
        // names say.
        if (surface.GetComponentInParent<DamageableTarget>() != null || surface.GetComponentInParent<SunstonePlayerHealth>() != null) return SunstoneImpactSurface.Flesh;
        Renderer renderer = surface.GetComponentInParent<Renderer>();
        // Keywords are matched against the collider name joined with the nearest parent renderer's
        // shared material name, lowercased; a missing renderer or material adds nothing.
        string text = (surface.name + " " + (renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "")).ToLowerInvariant();
        // Order settles ties: metal words are checked first, so a collider "WoodCrate" with
        // material "Metal_Trim" gives "woodcrate metal_trim" and classifies as Metal. Text
        // matching no word falls through to Stone.
        if (text.Contains("metal") || text.Contains("barrel") || text.Contains("tank") || text.Contains("gun") || text.Contains("generator")) return SunstoneImpactSurface.Metal;
        if (text.Contains("wood") || text.Contains("crate") || text.Contains("box") || text.Contains("door") || text.Contains("plank")) return SunstoneImpactSurface.Wood;
        if (text.Contains("sand") || text.Contains("terrain") || text.Contains("floor")) return SunstoneImpactSurface.Sand;
        return SunstoneImpactSurface.Stone;
    }
    /// <summary>
    /// The 0.019 lift along the normal keeps the quad off the surface to avoid z-fighting. When the
    /// normal is within about 20 degrees of vertical (dot above 0.94), forward replaces up as
    /// LookRotation's up hint, since a parallel hint gives an unstable roll. The quad shows its -Z
    /// face, so it looks into the surface to face the shooter.
    /// </summary>
    private static void SpawnDecal(Vector3 point, Vector3 normal, SunstoneImpactSurface kind)
    {
        GameObject decal = GameObject.CreatePrimitive(PrimitiveType.Quad);
        decal.name = "Bullet Impact Decal";
        decal.transform.position = point + normal * 0.019f;
        Vector3 axis = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.94f ? Vector3.forward : Vector3.up;
        decal.transform.rotation = Quaternion.LookRotation(-normal, axis) * Quaternion.Euler(0, 0, Random.Range(0f, 360f));
        // Flesh marks run larger. squash scales only X, so each mark is an oval from 0.65 to 1.2
        // times as wide as it is tall.
        float size = kind == SunstoneImpactSurface.Flesh ? Random.Range(0.045f, 0.085f) : Random.Range(0.028f, 0.075f);
        float squash = Random.Range(0.65f, 1.2f);
        decal.transform.localScale = new Vector3(size * squash, size, size);
        Object.Destroy(decal.GetComponent<Collider>());
        // sharedMaterial reuses the cached per-kind material with no copy, since decals never
        // fade.
        decal.GetComponent<Renderer>().sharedMaterial = DecalMaterial(kind);
        // Blood marks last 4 seconds, all others 12.
        Object.Destroy(decal, kind == SunstoneImpactSurface.Flesh ? 4f : 12f);
    }
    /// <summary>
    /// Crossing the normal with a random direction gives a spread along the surface. A direction
    /// nearly parallel to the normal yields a near-zero cross, so right is used instead. Each
    /// mote's fader takes its own copy of the tinted material, which then goes.
    /// </summary>
    private static void SpawnDust(Vector3 point, Vector3 normal, SunstoneImpactSurface kind)
    {
        // Sand kicks up eight motes, other surfaces five.
        int count = kind == SunstoneImpactSurface.Sand ? 8 : 5;
        Color tint = DustTint(kind);
        // The tint's alpha of 1 is replaced here by 0.35.
        Material dust = ParticleMaterial(tint, 0.35f);
        for (int i = 0; i < count; i++)
        {
            Vector3 tangent = Vector3.Cross(normal, Random.onUnitSphere).normalized;
            if (tangent.sqrMagnitude < 0.001f) tangent = Vector3.right;
            // Velocity is 0.12 to 0.38 straight out, up to 0.28 sideways either way, plus a small
            // world-up rise.
            Vector3 v = normal * Random.Range(0.12f, 0.38f) + tangent * Random.Range(-0.28f, 0.28f) + Vector3.up * Random.Range(0.02f, 0.18f);
            GameObject puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            puff.name = "Impact Dust Mote";
            puff.transform.position = point + normal * 0.035f + Random.insideUnitSphere * 0.025f;
            puff.transform.localScale = Vector3.one * Random.Range(0.025f, 0.065f);
            Object.Destroy(puff.GetComponent<Collider>());
            puff.GetComponent<Renderer>().material = dust;
            SunstoneFxFader fader = puff.AddComponent<SunstoneFxFader>();
            fader.velocity = v;
            fader.lifetime = Random.Range(0.22f, 0.44f);
            fader.grow = Random.Range(0.08f, 0.18f);
        }
        Object.Destroy(dust);
    }
    private static void SpawnBloodMist(Vector3 point, Vector3 normal)
    {
        for (int i = 0; i < 5; i++)
        {
            GameObject puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            puff.name = "Hit Blood Mist";
            puff.transform.position = point + normal * 0.035f + Random.insideUnitSphere * 0.02f;
            puff.transform.localScale = Vector3.one * Random.Range(0.022f, 0.052f);
            Object.Destroy(puff.GetComponent<Collider>());
            // Shares the cached mist material; each fader takes its own copy in Awake.
            puff.GetComponent<Renderer>().material = BloodMistMaterial();
            SunstoneFxFader fader = puff.AddComponent<SunstoneFxFader>();
            // Mist spreads mostly at random (up to 0.16) with a weaker outward push of 0.05 to
            // 0.18, and lives shorter than dust.
            fader.velocity = normal * Random.Range(0.05f, 0.18f) + Random.insideUnitSphere * 0.16f;
            fader.lifetime = Random.Range(0.18f, 0.32f);
            fader.grow = Random.Range(0.05f, 0.12f);
        }
    }

    private static void SpawnSparks(Vector3 point, Vector3 normal, int count)
    {
        Material material = SparkMaterial();
        for (int i = 0; i < count; i++)
        {
            Vector3 tangent = Vector3.Cross(normal, Random.onUnitSphere).normalized;
            if (tangent.sqrMagnitude < 0.001f) tangent = Vector3.right;
            // The tangent weight (0.45 to 1) outweighs the normal lift (0.08 to 0.26), so before
            // normalizing the spark is aimed to skim close along the surface.
            Vector3 direction = (tangent * Random.Range(0.45f, 1f) + normal * Random.Range(0.08f, 0.26f)).normalized;
            float length = Random.Range(0.12f, 0.42f);
            GameObject spark = new GameObject("Impact Spark Line");
            LineRenderer line = spark.AddComponent<LineRenderer>();
            line.positionCount = 2;
            // Both ends start 0.025 off the surface so the line does not clip into it.
            line.SetPosition(0, point + normal * 0.025f);
            line.SetPosition(1, point + normal * 0.025f + direction * length);
            line.startWidth = 0.012f;
            line.endWidth = 0.002f;
            line.material = material;
            // Sparks have no fader; the fade comes from the color running to zero alpha along the
            // line, and each spark lives only 0.065 seconds.
            line.startColor = new Color(1f, 0.72f, 0.22f, 0.95f);
            line.endColor = new Color(1f, 0.18f, 0.04f, 0f);
            Object.Destroy(spark, 0.065f);
        }
    }

    private static Color DustTint(SunstoneImpactSurface kind)
    {
        // Flesh never reaches here, since Spawn returns before dust for it; Stone takes the
        // default. The alpha of 1 is replaced by ParticleMaterial.
        switch (kind)
        {
            case SunstoneImpactSurface.Sand: return new Color(.73f, .63f, .42f, 1);
            case SunstoneImpactSurface.Wood: return new Color(.42f, .27f, .15f, 1);
            case SunstoneImpactSurface.Metal: return new Color(.45f, .48f, .47f, 1);
            default: return new Color(.58f, .52f, .44f, 1);
        }
    }
    private static Material SparkMaterial()
    {
        // Sprites/Default draws the LineRenderer's vertex colors, which carry the spark's color
        // gradient.
        if (sparkMaterial == null) sparkMaterial = new Material(Shader.Find("Sprites/Default"));
        return sparkMaterial;
    }

    private static Material DecalMaterial(SunstoneImpactSurface kind)
    {
        // Each kind's material is made on its first hit and cached. The color's alpha sets the
        // mark's opacity and the second argument its smoothness, highest for metal at 0.22.
        switch (kind)
        {
            case SunstoneImpactSurface.Sand: return sandDecalMaterial ?? (sandDecalMaterial = MakeDecal(new Color(.25f, .19f, .11f, .23f), .02f));
            case SunstoneImpactSurface.Wood: return woodDecalMaterial ?? (woodDecalMaterial = MakeDecal(new Color(.10f, .055f, .028f, .34f), .04f));
            case SunstoneImpactSurface.Metal: return metalDecalMaterial ?? (metalDecalMaterial = MakeDecal(new Color(.025f, .027f, .026f, .38f), .22f));
            case SunstoneImpactSurface.Flesh: return bloodDecalMaterial ?? (bloodDecalMaterial = MakeDecal(new Color(.24f, .025f, .018f, .42f), .04f));
            default: return stoneDecalMaterial ?? (stoneDecalMaterial = MakeDecal(new Color(.035f, .030f, .024f, .28f), .06f));
        }
    }
    private static Material MakeDecal(Color color, float smoothness)
    {
        Material m = new Material(Shader.Find("Standard")) { color = color, mainTexture = DecalMask() };
        // These settings switch the Standard shader to its Transparent mode by hand: alpha
        // blending, no depth writes and the matching keywords, since setting _Mode alone does not
        // change how it renders.
        m.SetFloat("_Mode", 3);
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // One slot past Transparent makes decals sort after materials on the plain Transparent
        // queue, such as those built by ParticleMaterial.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1;
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        return m;
    }
    private static Texture2D DecalMask()
    {
        // Built once and shared as the main texture of every decal material.
        if (decalMask != null) return decalMask;
        decalMask = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Sunstone Soft Impact Decal Mask", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Pixel centers map to -1..1 on each axis, so r is the distance from the mask
                // center in half-widths.
                float u = (x + .5f) / 32f * 2 - 1;
                float v = (y + .5f) / 32f * 2 - 1;
                float r = Mathf.Sqrt(u * u + v * v);
                // Alpha ramp: full inside r 0.62, zero at r 1 and beyond. Example: pixel (0,16)
                // gives u about -0.969 and v 0.031, so r is about 0.969 and circle about 0.031 /
                // 0.38 = 0.08.
                float circle = Mathf.Clamp01((1f - r) / .38f);
                // Perlin noise scales alpha between 0.72 and 1, giving an uneven fill and edge.
                float noise = Mathf.PerlinNoise(x * .31f, y * .31f) * .28f + .72f;
                float a = Mathf.SmoothStep(0, 1, circle) * noise;
                decalMask.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        // Uploads without mipmaps and drops the CPU-side copy, so the texture can no longer be
        // read or changed with SetPixel after this.
        decalMask.Apply(false, true);
        return decalMask;
    }
    private static Material DustMaterial() { return dustMaterial ?? (dustMaterial = ParticleMaterial(new Color(.62f, .54f, .42f, 1f), .34f)); }
    /// <summary>
    /// Callers assign these and each fader copies them, so the cached originals are never faded.
    /// </summary>
    private static Material SmokeMaterial() { return smokeMaterial ?? (smokeMaterial = ParticleMaterial(new Color(.45f, .43f, .38f, 1f), .26f)); }
    private static Material BloodMistMaterial() { return bloodMistMaterial ?? (bloodMistMaterial = ParticleMaterial(new Color(.34f, .04f, .025f, 1f), .38f)); }
    private static Material MakeOpaque(Color color, float smoothness)
    {
        Material m = new Material(Shader.Find("Standard")) { color = color };
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        return m;
    }
    private static Material ParticleMaterial(Color color, float alpha)
    {
        // Returns a new material on every call; callers either cache it or destroy it themselves,
        // as SpawnDust does.
        Material m = new Material(Shader.Find("Standard"));
        // The alpha argument replaces the color's own alpha and becomes the fader's starting
        // opacity.
        color.a = alpha;
        m.color = color;
        m.SetFloat("_Mode", 3);
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .08f);
        return m;
    }
}

/// <summary>
/// Moves, grows and fades one effect object each frame, then destroys it when its lifetime runs
/// out.
/// </summary>
public sealed class SunstoneFxFader : MonoBehaviour
{
    /// <summary>
    /// Callers set velocity, lifetime and grow after AddComponent; Awake does not read them, so the
    /// first Update already uses the caller's values.
    /// </summary>
    public Vector3 velocity;
    public float lifetime = .35f;
    public float grow = .12f;
    private float age;
    private Material material;
    private Color baseColor;
    /// <summary>
    /// Renderer.material makes a per-object copy, so fading one puff leaves the shared material
    /// untouched. The copy goes with the puff.
    /// </summary>
    private void Awake()
    {
        Renderer r = GetComponent<Renderer>();
        material = r != null ? r.material : null;
        // Without a _Color property the base is white and Update skips the fade.
        baseColor = material != null && material.HasProperty("_Color") ? material.color : Color.white;
    }
    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
    private void Update()
    {
        age += Time.deltaTime;
        // Linear drift in world units per second, with no gravity or drag.
        transform.position += velocity * Time.deltaTime;
        // grow adds to every axis per second, so a 0.05 puff with grow 0.1 reaches 0.08 after 0.3
        // seconds.
        transform.localScale += Vector3.one * (grow * Time.deltaTime);
        if (material != null && material.HasProperty("_Color"))
        {
            Color c = baseColor;
            // Alpha falls linearly from the base to zero: base 0.35 with lifetime 0.3 gives 0.175
            // at age 0.15. Max(.01) keeps a zero or negative lifetime from dividing by zero.
            c.a = baseColor.a * Mathf.Clamp01(1f - age / Mathf.Max(.01f, lifetime));
            material.color = c;
        }
        // Removed on the first frame its age reaches the lifetime.
        if (age >= lifetime) Destroy(gameObject);
    }
}
