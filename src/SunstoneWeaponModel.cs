/*
 * Builds and maintains a first-person weapon model under a "View Model" child, choosing its shape
 * from the current weapon name of the SunstoneWeapon on the same object. Start creates the shared
 * materials, hides the imported library, clears the old children and builds once. Update rebuilds
 * whenever the weapon name or the global skin version no longer matches what was last built. Each
 * rebuild tears down the previous parts and per-build materials, then either clones and fits a
 * model from the imported library or assembles primitive cubes and cylinders. Either way it
 * finishes by tinting every material toward the chosen skin colour.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class SunstoneWeaponModel : MonoBehaviour
{
    SunstoneWeapon weapon;
    Transform modelRoot;
    /// <summary>
    /// Holds the source models that are cloned; it is kept inactive so the sources never render
    /// themselves.
    /// </summary>
    Transform importedLibrary;
    /// <summary>
    /// The five materials from metal to accent are made once in Start and shared by primitive parts
    /// across rebuilds. They are not in buildMaterials, so Rebuild never destroys them.
    /// </summary>
    Material metal;
    Material darkMetal;
    Material polymer;
    Material wood;
    Material accent;
    /// <summary>
    /// Both start unset so the first Update check differs and forces a build. Rebuild and
    /// ApplyActiveSkin then set them to the values they built for.
    /// </summary>
    string builtForWeapon;
    int builtForSkinVersion = -1;
    /// <summary>
    /// Maps each material copy to its untinted colour, so a tint always blends from the base colour
    /// and never from an already tinted one.
    /// </summary>
    readonly Dictionary<Material, Color> skinBaseColors = new Dictionary<Material, Color>();
    /// <summary>
    /// Materials created during a single build (RPG colours and the warhead tip), destroyed at the
    /// start of the next rebuild.
    /// </summary>
    readonly List<Material> buildMaterials = new List<Material>();

    void Start()
    {
        weapon = GetComponent<SunstoneWeapon>();
        importedLibrary = transform.Find("Imported Weapon Library");
        if (importedLibrary != null)
        {
            // Only the library container is switched off; clones made from its children are
            // activated separately.
            importedLibrary.gameObject.SetActive(false);
        }

        metal = Make(new Color(0.30f, 0.32f, 0.34f), 0.18f, 0.28f);
        darkMetal = Make(new Color(0.13f, 0.14f, 0.15f), 0.12f, 0.24f);
        polymer = Make(new Color(0.12f, 0.12f, 0.12f), 0.02f, 0.24f);
        wood = Make(new Color(0.40f, 0.28f, 0.16f), 0.05f, 0.35f);
        accent = Make(new Color(0.68f, 0.44f, 0.16f), 0.05f, 0.26f);

        // Children are gathered first and destroyed in a second pass. Everything goes except
        // "Muzzle", the library, and any name containing "Flash".
        List<GameObject> legacyProps = new List<GameObject>();
        foreach (Transform child in transform)
        {
            if (child.name != "Muzzle" && child.name != "Imported Weapon Library" && !child.name.Contains("Flash"))
            {
                legacyProps.Add(child.gameObject);
            }
        }

        foreach (GameObject item in legacyProps)
        {
            DestroyModelObject(item);
        }

        GameObject modelObject = new GameObject("View Model");
        modelRoot = modelObject.transform;
        modelRoot.SetParent(transform, false);
        // Rebuild returns early while modelRoot is null, so the first build can only happen after
        // the root is created just above.
        Rebuild();
    }

    void Update()
    {
        // This rebuilds when the selected weapon or the global skin version changes. A skin change
        // alone still rebuilds the whole model.
        if (weapon != null &&
            (weapon.CurrentWeaponName != builtForWeapon || SunstoneWeaponSkinState.Version != builtForSkinVersion))
        {
            Rebuild();
        }
    }

    /// <summary>
    /// Calls made before Start has created the root do nothing, and are not remembered once it
    /// exists.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (modelRoot != null)
        {
            modelRoot.gameObject.SetActive(visible);
        }
    }

    void Rebuild()
    {
        if (weapon == null || modelRoot == null)
        {
            return;
        }

        // Records the weapon before building, so a failed or partial build is not retried every
        // frame.
        builtForWeapon = weapon.CurrentWeaponName;
        // Cached base colours belong to the parts' own material copies, which are destroyed here
        // with the cache, as are the materials made for this build alone.
        foreach (Material material in skinBaseColors.Keys)
        {
            Destroy(material);
        }
        skinBaseColors.Clear();
        foreach (Material material in buildMaterials)
        {
            Destroy(material);
        }
        buildMaterials.Clear();
        // Runs backwards over the root's children. DestroyModelObject deactivates each old part at
        // once, since Destroy only takes effect at the end of the frame.
        for (int i = modelRoot.childCount - 1; i >= 0; i--)
        {
            DestroyModelObject(modelRoot.GetChild(i).gameObject);
        }

        // A null name becomes "", which matches no branch and falls through to the rifle.
        string weaponName = weapon.CurrentWeaponName ?? "";
        if (TryBuildImportedWeapon(weaponName))
        {
            ApplyActiveSkin(weaponName);
            return;
        }

        // The branches are tested in order and the first match wins. For example, a name
        // containing both "SMG" and "DMR" builds the SMG.
        if (weaponName.Contains("SMG"))
        {
            BuildSmg();
        }
        else if (weaponName.Contains("DMR") || weaponName.Contains("Longray"))
        {
            BuildDmr();
        }
        else if (weaponName.Contains("LMG") || weaponName.Contains("Vulcan"))
        {
            BuildLmg();
        }
        else if (weaponName.Contains("Sidearm") || weaponName.Contains("P4"))
        {
            BuildPistol();
        }
        else if (weaponName.Contains("RPG"))
        {
            BuildRpg();
        }
        else
        {
            BuildRifle();
        }
        ApplyActiveSkin(weaponName);
    }

    void ApplyActiveSkin(string weaponName)
    {
        builtForSkinVersion = SunstoneWeaponSkinState.Version;
        if (modelRoot == null)
        {
            return;
        }

        // The skin for this weapon is looked up by name and turned into one target colour shared
        // by all parts.
        Color requested = SunstoneWeaponSkinState.SkinTint(SunstoneWeaponSkinState.GetSkin(weaponName));
        Renderer[] renderers = modelRoot.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            // Reading renderer.materials gives this renderer its own material instances, so
            // tinting one part does not change the shared materials.
            foreach (Material material in renderer.materials)
            {
                if (material == null || !material.HasProperty("_Color"))
                {
                    continue;
                }

                Color original;
                if (!skinBaseColors.TryGetValue(material, out original))
                {
                    original = material.color;
                    skinBaseColors[material] = original;
                }

                // Moves the colour 18% of the way to the skin colour. With base (0.30, 0.32, 0.34)
                // and a red (1, 0, 0) tint, the result is (0.426, 0.262, 0.279).
                material.color = Color.Lerp(original, requested, 0.18f);
                if (material.HasProperty("_Glossiness"))
                {
                    // Smoothness is capped at 0.42 and only ever lowered. Metal's 0.28 stays,
                    // while a value of 0.6 would drop to 0.42.
                    material.SetFloat("_Glossiness", Mathf.Min(material.GetFloat("_Glossiness"), 0.42f));
                }
            }
        }
    }
    /// <summary>
    /// Returns false when there is no library or no matching child, and Rebuild then builds
    /// primitives instead. Otherwise it clones the match under the root, strips its colliders and
    /// fits it to the weapon's size and position.
    /// </summary>
    bool TryBuildImportedWeapon(string weaponName)
    {
        if (importedLibrary == null)
        {
            return false;
        }

        // These rifle defaults hold for any name that matches none of the four branches below. The
        // branches are tested in order SMG, DMR, Sidearm, LMG.
        string sourceName = "rifle_001";
        float size = 0.82f;
        Vector3 targetCenter = new Vector3(0f, -0.025f, 0.22f);
        Vector3 scaleMultiplier = Vector3.one;

        if (weaponName.Contains("SMG"))
        {
            sourceName = "rifle_001";
            size = 0.64f;
            targetCenter = new Vector3(0f, -0.020f, 0.20f);
            // The SMG is squashed to 75% along Z before fitting. The later uniform fit keeps that
            // ratio.
            scaleMultiplier = new Vector3(0.95f, 0.95f, 0.75f);
        }
        else if (weaponName.Contains("DMR") || weaponName.Contains("Longray"))
        {
            sourceName = "sniper_rifle_001";
            size = 0.94f;
            targetCenter = new Vector3(0f, -0.025f, 0.24f);
        }
        else if (weaponName.Contains("Sidearm") || weaponName.Contains("P4"))
        {
            sourceName = "pistol_001";
            size = 0.42f;
            targetCenter = new Vector3(0f, -0.020f, 0.22f);
        }
        else if (weaponName.Contains("LMG") || weaponName.Contains("Vulcan"))
        {
            sourceName = "shotgun_001";
            size = 0.88f;
            targetCenter = new Vector3(0f, -0.025f, 0.22f);
            scaleMultiplier = new Vector3(1.08f, 1f, 1.08f);
        }

        Transform source = FindLibraryChild(sourceName);
        if (source == null)
        {
            return false;
        }

        GameObject instance = Instantiate(source.gameObject, modelRoot);
        instance.name = "Imported " + sourceName;
        // Activates the clone in case the library entry itself was switched off.
        instance.SetActive(true);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        // Sets the per-axis stretch first. FitImportedModel then multiplies this scale by one
        // uniform factor.
        instance.transform.localScale = Vector3.Scale(Vector3.one, scaleMultiplier);
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
        {
            Destroy(collider);
        }
        FitImportedModel(instance, size, targetCenter);
        return true;
    }

    /// <summary>
    /// Matches by substring and returns the first child in hierarchy order whose name contains the
    /// text, or null if none does.
    /// </summary>
    Transform FindLibraryChild(string sourceName)
    {
        foreach (Transform child in importedLibrary)
        {
            if (child.name.Contains(sourceName))
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Scales the instance so its largest bounding-box side equals maxDimension, then shifts it so
    /// the box centre sits at targetCenter. Boxes with a largest side of 0.001 or less are left as
    /// they are.
    /// </summary>
    void FitImportedModel(GameObject instance, float maxDimension, Vector3 targetCenter)
    {
        Bounds bounds = CalculateLocalBounds(instance);
        float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (largest <= 0.001f)
        {
            return;
        }

        // Example: a largest side of 1.64 with a rifle size of 0.82 gives a factor of 0.5, which
        // halves the local scale.
        instance.transform.localScale *= maxDimension / largest;
        // Bounds are measured again because scaling moves the box centre as well as its size.
        bounds = CalculateLocalBounds(instance);
        // If the scaled centre is (0, 0.1, 0.3) and the target is (0, -0.025, 0.22), the instance
        // moves by (0, -0.125, -0.08).
        instance.transform.localPosition += targetCenter - bounds.center;
    }

    Bounds CalculateLocalBounds(GameObject instance)
    {
        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
        {
            // With no renderers, a small 0.01 box at the origin keeps the size above the cut-off
            // in FitImportedModel.
            return new Bounds(Vector3.zero, Vector3.one * 0.01f);
        }

        // Centres and sizes are converted into the model root's space so they can be compared
        // with targetCenter. The root is turned square to the world while measuring, so the
        // world-aligned boxes line up with its own axes whatever way the camera looks.
        Quaternion rootRotation = modelRoot.rotation;
        modelRoot.rotation = Quaternion.identity;
        Bounds bounds = new Bounds(modelRoot.InverseTransformPoint(renderers[0].bounds.center), modelRoot.InverseTransformVector(renderers[0].bounds.size));
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(new Bounds(modelRoot.InverseTransformPoint(renderers[i].bounds.center), modelRoot.InverseTransformVector(renderers[i].bounds.size)));
        }
        // The root's real rotation is restored before returning.
        modelRoot.rotation = rootRotation;
        return bounds;
    }

    /// <summary>
    /// The primitive builders describe the weapon in the root's local space, with +Z toward the
    /// muzzle and +Y up. Sizes and offsets are in root units.
    /// </summary>
    void BuildRifle()
    {
        Part("Receiver", new Vector3(0f, 0f, 0.10f), new Vector3(0.055f, 0.085f, 0.42f), metal);
        Cylinder("Barrel", new Vector3(0f, 0.012f, 0.52f), 0.016f, 0.50f, darkMetal);
        Part("Handguard", new Vector3(0f, -0.005f, 0.38f), new Vector3(0.05f, 0.06f, 0.26f), polymer);
        Part("Mag", new Vector3(0f, -0.10f, 0.08f), new Vector3(0.04f, 0.15f, 0.07f), darkMetal, 12f);
        Part("Grip", new Vector3(0f, -0.09f, -0.06f), new Vector3(0.04f, 0.11f, 0.05f), polymer, -18f);
        Part("Stock", new Vector3(0f, -0.01f, -0.24f), new Vector3(0.045f, 0.075f, 0.20f), polymer);
        Part("Front Sight", new Vector3(0f, 0.065f, 0.62f), new Vector3(0.012f, 0.035f, 0.012f), darkMetal);
        Part("Rear Sight", new Vector3(0f, 0.07f, 0.02f), new Vector3(0.03f, 0.025f, 0.02f), darkMetal);
        Part("Accent", new Vector3(0.03f, 0.02f, 0.12f), new Vector3(0.006f, 0.02f, 0.20f), accent);
    }

    void BuildSmg()
    {
        Part("Receiver", new Vector3(0f, 0f, 0.06f), new Vector3(0.05f, 0.075f, 0.30f), darkMetal);
        Cylinder("Barrel", new Vector3(0f, 0.010f, 0.30f), 0.015f, 0.22f, metal);
        Cylinder("Suppressor", new Vector3(0f, 0.010f, 0.42f), 0.024f, 0.14f, darkMetal);
        Part("Mag", new Vector3(0f, -0.13f, 0.05f), new Vector3(0.035f, 0.18f, 0.05f), metal);
        Part("Grip", new Vector3(0f, -0.08f, -0.07f), new Vector3(0.038f, 0.10f, 0.045f), polymer, -15f);
        Part("Stock Rod", new Vector3(0f, 0.01f, -0.20f), new Vector3(0.015f, 0.015f, 0.16f), metal);
        Part("Stock Plate", new Vector3(0f, 0f, -0.28f), new Vector3(0.04f, 0.07f, 0.015f), polymer);
        Part("Accent", new Vector3(0.026f, 0.02f, 0.06f), new Vector3(0.005f, 0.015f, 0.14f), accent);
    }

    void BuildDmr()
    {
        Part("Receiver", new Vector3(0f, 0f, 0.12f), new Vector3(0.05f, 0.08f, 0.46f), metal);
        Cylinder("Barrel", new Vector3(0f, 0.012f, 0.66f), 0.014f, 0.62f, darkMetal);
        Part("Handguard", new Vector3(0f, -0.002f, 0.44f), new Vector3(0.046f, 0.055f, 0.30f), wood);
        Part("Mag", new Vector3(0f, -0.09f, 0.10f), new Vector3(0.04f, 0.12f, 0.06f), darkMetal, 8f);
        Part("Stock", new Vector3(0f, -0.02f, -0.26f), new Vector3(0.045f, 0.09f, 0.22f), wood, 4f);
        Cylinder("Scope", new Vector3(0f, 0.085f, 0.10f), 0.026f, 0.20f, darkMetal);
        Part("Scope Mount", new Vector3(0f, 0.055f, 0.10f), new Vector3(0.02f, 0.03f, 0.08f), metal);
        Part("Bipod L", new Vector3(-0.025f, -0.06f, 0.60f), new Vector3(0.008f, 0.09f, 0.008f), metal, 15f);
        Part("Bipod R", new Vector3(0.025f, -0.06f, 0.60f), new Vector3(0.008f, 0.09f, 0.008f), metal, 15f);
    }

    void BuildLmg()
    {
        Part("Receiver", new Vector3(0f, 0f, 0.08f), new Vector3(0.065f, 0.10f, 0.40f), darkMetal);
        Cylinder("Barrel", new Vector3(0f, 0.015f, 0.52f), 0.020f, 0.46f, metal);
        Part("Barrel Shroud", new Vector3(0f, 0.015f, 0.40f), new Vector3(0.050f, 0.050f, 0.24f), darkMetal);
        // The drum lies along X instead of Z, so its round face looks to the side.
        Cylinder("Drum", new Vector3(0f, -0.10f, 0.05f), 0.075f, 0.07f, metal, false);
        Part("Grip", new Vector3(0f, -0.10f, -0.08f), new Vector3(0.04f, 0.11f, 0.05f), polymer, -18f);
        Part("Stock", new Vector3(0f, -0.01f, -0.26f), new Vector3(0.05f, 0.085f, 0.20f), polymer);
        Part("Carry Handle", new Vector3(0f, 0.09f, 0.10f), new Vector3(0.015f, 0.03f, 0.16f), metal);
        Part("Accent", new Vector3(0.035f, 0.03f, 0.08f), new Vector3(0.006f, 0.02f, 0.24f), accent);
    }

    void BuildPistol()
    {
        Part("Slide", new Vector3(0f, 0.02f, 0.05f), new Vector3(0.038f, 0.05f, 0.20f), metal);
        Cylinder("Barrel Tip", new Vector3(0f, 0.02f, 0.16f), 0.012f, 0.03f, darkMetal);
        Part("Frame", new Vector3(0f, -0.015f, 0.04f), new Vector3(0.036f, 0.03f, 0.18f), polymer);
        Part("Grip", new Vector3(0f, -0.08f, -0.03f), new Vector3(0.036f, 0.11f, 0.06f), polymer, -16f);
        Part("Trigger Guard", new Vector3(0f, -0.045f, 0.03f), new Vector3(0.030f, 0.01f, 0.05f), darkMetal);
        Part("Sight", new Vector3(0f, 0.052f, 0.12f), new Vector3(0.008f, 0.015f, 0.01f), darkMetal);
    }

    void BuildRpg()
    {
        // Uses the Color overload, so each tube colour gets its own material, destroyed at the
        // next rebuild.
        Cylinder("Tube", new Vector3(0f, 0f, 0.10f), 0.045f, 0.70f, new Color(0.25f, 0.30f, 0.22f));
        // Only the colour of darkMetal is copied into a new material. The shared darkMetal
        // material is not used here.
        Cylinder("Tube Rear", new Vector3(0f, 0f, -0.32f), 0.055f, 0.12f, darkMetal.color);
        Cylinder("Warhead", new Vector3(0f, 0f, 0.55f), 0.065f, 0.16f, new Color(0.45f, 0.35f, 0.20f));
        GameObject tip = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Material tipMaterial = Make(new Color(0.5f, 0.38f, 0.20f), 0.3f, 0.4f);
        buildMaterials.Add(tipMaterial);
        Shape(tip, "Warhead Tip", new Vector3(0f, 0f, 0.66f), new Vector3(0.09f, 0.09f, 0.14f), tipMaterial);
        Part("Grip Front", new Vector3(0f, -0.08f, 0.12f), new Vector3(0.035f, 0.09f, 0.045f), wood, -12f);
        Part("Grip Rear", new Vector3(0f, -0.08f, -0.04f), new Vector3(0.035f, 0.09f, 0.045f), wood, -16f);
        Part("Sight", new Vector3(0f, 0.07f, 0.05f), new Vector3(0.012f, 0.05f, 0.03f), darkMetal);
    }

    /// <summary>
    /// A Unity cube is one unit on each side, so the scale is the part's size. Tilts of 0.01
    /// degrees or less are ignored and leave the identity rotation.
    /// </summary>
    void Part(string name, Vector3 position, Vector3 scale, Material material, float tiltX = 0f)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Shape(part, name, position, scale, material);
        if (Mathf.Abs(tiltX) > 0.01f)
        {
            part.transform.localRotation = Quaternion.Euler(tiltX, 0f, 0f);
        }
    }

    void Cylinder(string name, Vector3 position, float radius, float length, Material material, bool alongZ = true)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // The cylinder primitive is two units tall along Y and one unit wide. A barrel of radius
        // 0.016 and length 0.50 therefore gets the scale (0.032, 0.25, 0.032).
        Shape(part, name, position, new Vector3(radius * 2f, length * 0.5f, radius * 2f), material);
        if (alongZ)
        {
            // A 90-degree turn about X lays the primitive's Y axis along Z, the barrel direction.
            // A turn about Z instead lays it across the gun along X.
            part.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }
        else
        {
            part.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        }
    }

    void Cylinder(string name, Vector3 position, float radius, float length, Color color, bool alongZ = true)
    {
        // Each call creates a new material instead of sharing one of the cached ones; it goes at
        // the next rebuild.
        Material material = Make(color, 0.3f, 0.4f);
        buildMaterials.Add(material);
        Cylinder(name, position, radius, length, material, alongZ);
    }

    void Shape(GameObject part, string name, Vector3 position, Vector3 scale, Material material)
    {
        part.name = name;
        // worldPositionStays is false, so the position and scale below are taken relative to the
        // model root.
        part.transform.SetParent(modelRoot, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.GetComponent<Renderer>().material = material;
        // Colliders are removed so the view-model parts take no part in physics or raycasts.
        Destroy(part.GetComponent<Collider>());
    }

    static void DestroyModelObject(GameObject target)
    {
        if (target == null)
        {
            return;
        }

        target.SetActive(false);
        Destroy(target);
    }

    /// <summary>
    /// Uses the built-in Standard shader. _Metallic and _Glossiness are its metallic and smoothness
    /// inputs.
    /// </summary>
    static Material Make(Color color, float metallic, float smoothness)
    {
        Material result = new Material(Shader.Find("Standard")) { color = color };
        result.SetFloat("_Metallic", metallic);
        result.SetFloat("_Glossiness", smoothness);
        return result;
    }
}
