/*
 * Renders weapon previews for a buy screen into render textures on demand, with one cached preview
 * rig per weapon key built the first time that key is requested. A hidden, persistent holder
 * object is created lazily and owns every rig. Each rig sits far below and away from the world at
 * its own offset and has a disabled camera that sees only the preview layer; that camera is
 * rendered by hand during repaint events. GetPreview drives the whole path: it ensures the holder
 * exists, fetches or builds the rig, re-tints the model when the requested skin changes, spins the
 * model with real time and returns the texture. Models come from Resources or, for the RPG, from
 * primitive geometry, and are then scaled and centred on the rig's pivot.
 */
using System.Collections.Generic;
using UnityEngine;

// Renders rotating weapon previews into isolated render targets, away from the live match.
public sealed class SunstoneBuyPreviewRenderer : MonoBehaviour
{
    /// <summary>
    /// Layer 31 is the top bit of the 32-bit layer mask; the preview camera and light cull to it
    /// alone.
    /// </summary>
    private const int PreviewLayer = 31;
    /// <summary>
    /// Single holder component, created by EnsureInstance on the first GetPreview call and reused
    /// after that.
    /// </summary>
    private static SunstoneBuyPreviewRenderer instance;
    /// <summary>
    /// Rigs keyed by weapon name, with null or empty names sharing the key "weapon". Entries are
    /// never removed, so each texture, camera and model lasts as long as the holder.
    /// </summary>
    private readonly Dictionary<string, PreviewItem> previews = new Dictionary<string, PreviewItem>();

    /// <summary>
    /// Meant to be called from OnGUI. Every call updates the rotation, but the camera renders only
    /// on Repaint events, so layout and input passes just get the last rendered texture back.
    /// </summary>
    public static Texture GetPreview(string weaponName, int skin)
    {
        EnsureInstance();
        return instance.RenderPreview(weaponName, skin);
    }

    private static void EnsureInstance()
    {
        if (instance != null) return;
        // HideAndDontSave keeps the holder out of the hierarchy and out of saved scenes.
        // DontDestroyOnLoad keeps it, and the cache with it, across scene loads.
        var holder = new GameObject("Sunstone Buy Preview Renderer") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(holder);
        instance = holder.AddComponent<SunstoneBuyPreviewRenderer>();
    }

    private Texture RenderPreview(string weaponName, int skin)
    {
        // The fallback key "weapon" matches none of the names ResourcePathFor checks, so it gets
        // the rifle resource.
        string key = string.IsNullOrEmpty(weaponName) ? "weapon" : weaponName;
        if (!previews.TryGetValue(key, out PreviewItem item))
        {
            item = CreatePreview(key);
            previews[key] = item;
        }
        // A new PreviewItem starts with skin -1, so the first request for any real skin applies
        // the tint once. Later calls re-tint only when the skin number changes.
        if (item.model != null && item.skin != skin)
        {
            ApplySkin(item.model, skin, item.baseColors);
            item.skin = skin;
        }
        // Pitch 12° and roll -7° stay fixed while yaw grows by 21° per real-time second, so the
        // model keeps turning when timeScale is 0. The key's hash modulo 90 (between -89 and 89)
        // gives each weapon a different starting angle.
        if (item.pivot != null) item.pivot.localRotation = Quaternion.Euler(12f, Time.realtimeSinceStartup * 21f + key.GetHashCode() % 90, -7f);
        // The camera is disabled, so this explicit Render is the only time its texture is updated.
        if (Event.current != null && Event.current.type == EventType.Repaint && item.camera != null) item.camera.Render();
        return item.texture;
    }

    private PreviewItem CreatePreview(string weaponName)
    {
        // The count is read before the new entry is added, so the first rig gets index 0. That
        // index sets the rig's x offset and decides which rig carries the light.
        int index = previews.Count;
        var root = new GameObject("Preview " + weaponName);
        root.hideFlags = HideFlags.HideAndDontSave;
        root.transform.SetParent(transform, false);
        // Rigs sit 7 units apart on x. With the 23° field of view and the 6-unit far plane, a
        // neighbour at that spacing lies far outside each camera's frustum, even though every
        // preview shares layer 31.
        root.transform.position = new Vector3(5000f + index * 7f, -5000f, 5000f);
        var pivot = new GameObject("Pivot"); pivot.transform.SetParent(root.transform, false);

        var cameraObject = new GameObject("Camera"); cameraObject.transform.SetParent(root.transform, false);
        cameraObject.transform.localPosition = new Vector3(0f, 0.14f, -1.45f);
        cameraObject.transform.localRotation = Quaternion.Euler(4f, 0f, 0f);
        var cam = cameraObject.AddComponent<Camera>();
        // The background alpha is 0, so empty pixels in the ARGB32 texture stay transparent.
        cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0.03f, 0.035f, 0.04f, 0f);
        cam.cullingMask = 1 << PreviewLayer; cam.fieldOfView = 23f; cam.nearClipPlane = 0.01f;
        cam.farClipPlane = 6f; cam.enabled = false;
        // 320×190 colour target with a 16-bit depth buffer and 4× MSAA.
        var texture = new RenderTexture(320, 190, 16, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "WeaponPreview_" + weaponName };
        cam.targetTexture = texture;

        // A directional light reaches every model on the preview layer, so only the first preview
        // has one; it lights each preview alike.
        if (index == 0)
        {
            // The light is parented to the first rig. Rigs are never removed, so it stays for
            // every later preview.
            var light = new GameObject("Key Light"); light.transform.SetParent(root.transform, false);
            light.transform.localRotation = Quaternion.Euler(36f, -34f, 0f);
            var l = light.AddComponent<Light>(); l.type = LightType.Directional; l.intensity = 2.2f;
            l.color = new Color(1f, 0.92f, 0.82f); l.cullingMask = 1 << PreviewLayer;
        }

        var model = BuildModel(weaponName, pivot.transform);
        // Runs after BuildModel so the instantiated model and its children, as well as the camera
        // and light objects, all move onto the preview layer.
        SetLayerRecursive(root, PreviewLayer);
        FitModel(model, pivot.transform);
        // The skin field keeps its default of -1 here, so RenderPreview applies the requested skin
        // right after creation.
        return new PreviewItem { texture = texture, pivot = pivot.transform, camera = cam, model = model };
    }

    private static GameObject BuildModel(string weaponName, Transform parent)
    {
        string path = ResourcePathFor(weaponName);
        GameObject original = !string.IsNullOrEmpty(path) ? Resources.Load<GameObject>(path) : null;
        // An empty path, or a resource that fails to load, both fall back to the primitive RPG
        // model.
        GameObject model = original != null ? Instantiate(original, parent) : BuildFallbackRpg(parent);
        model.name = "PreviewModel";
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        // Colliders are removed from the instanced model. Destroy is deferred, so they still exist
        // until the end of the frame.
        foreach (var collider in model.GetComponentsInChildren<Collider>(true)) Destroy(collider);
        return model;
    }

    private static string ResourcePathFor(string name)
    {
        string value = name ?? "";
        // Case-sensitive substring tests, checked in order, and the first match wins; a name
        // containing both "P4" and "RPG" gets the pistol.
        if (value.Contains("DMR") || value.Contains("Longray")) return "Sunstone/WeaponPreviews/sniper_rifle_001";
        if (value.Contains("Sidearm") || value.Contains("P4")) return "Sunstone/WeaponPreviews/pistol_001";
        if (value.Contains("LMG") || value.Contains("Vulcan")) return "Sunstone/WeaponPreviews/shotgun_001";
        // The RPG has no preview resource; the prepared geometry model is used instead.
        if (value.Contains("RPG")) return "";
        // Any name that matches nothing above, including the "weapon" fallback key, gets the rifle
        // model.
        return "Sunstone/WeaponPreviews/rifle_001";
    }

    /// <summary>
    /// Builds the RPG from primitives laid out along local z: the tube is centred on the origin,
    /// the warhead sits forward at +0.52 and the rear block at -0.48.
    /// </summary>
    private static GameObject BuildFallbackRpg(Transform parent)
    {
        var root = new GameObject("RPG Preview"); root.transform.SetParent(parent, false);
        var olive = MakeMaterial(new Color(0.29f, 0.34f, 0.23f), 0.12f, 0.34f);
        var dark = MakeMaterial(new Color(0.08f, 0.09f, 0.08f), 0.18f, 0.26f);
        AddCylinder(root.transform, "Tube", new Vector3(0, 0, 0), .07f, 0.9f, olive);
        AddCylinder(root.transform, "Warhead", new Vector3(0, 0, .52f), .11f, .18f, MakeMaterial(new Color(0.46f, .36f, .22f), .08f, .28f));
        AddBox(root.transform, "Rear", new Vector3(0, 0, -0.48f), new Vector3(.16f, .16f, .12f), dark);
        AddBox(root.transform, "Grip", new Vector3(0, -0.13f, -0.08f), new Vector3(.06f, .18f, .08f), dark);
        AddBox(root.transform, "Sight", new Vector3(0, .11f, .03f), new Vector3(.035f, .08f, .08f), dark);
        return root;
    }

    private static void AddBox(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(parent, false);
        o.transform.localPosition = position; o.transform.localScale = scale; o.GetComponent<Renderer>().material = material;
        Destroy(o.GetComponent<Collider>());
    }
    private static void AddCylinder(Transform parent, string name, Vector3 position, float radius, float length, Material material)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cylinder); o.name = name; o.transform.SetParent(parent, false);
        // Unity's cylinder primitive is 2 units tall with a diameter of 1. So y = length·0.5 gives
        // the requested length and x/z = radius·2 gives the diameter; the 90° x rotation then lays
        // it along z.
        o.transform.localPosition = position; o.transform.localScale = new Vector3(radius * 2f, length * 0.5f, radius * 2f);
        o.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); o.GetComponent<Renderer>().material = material;
        Destroy(o.GetComponent<Collider>());
    }

    private static void FitModel(GameObject model, Transform pivot)
    {
        if (model == null) return;
        var bounds = CalculateBounds(model);
        // Example: a model 2.3 wide, 0.4 tall and 0.2 deep has a maximum of 2.3, so its scale is
        // multiplied by 0.92/2.3 = 0.4 and its longest side becomes 0.92.
        float maximum = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (maximum <= 0.001f) return;
        model.transform.localScale *= 0.92f / maximum;
        // Bounds are measured again after scaling, then the model is shifted so its visual centre
        // lands on the pivot and it spins in place.
        bounds = CalculateBounds(model);
        Vector3 offset = pivot.position - bounds.center;
        model.transform.position += offset;
    }

    private static Bounds CalculateBounds(GameObject model)
    {
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        // With no renderers this returns a 0.1 cube, so FitModel still scales the model by 9.2 and
        // centres it.
        if (renderers.Length == 0) return new Bounds(model.transform.position, Vector3.one * 0.1f);
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        return bounds;
    }

    /// <summary>
    /// The tint always blends from the first colour seen for each material, so repeated skin
    /// changes never stack. A material keeps 68% of its original colour and takes 32% of the tint.
    /// </summary>
    private static void ApplySkin(GameObject root, int skin, Dictionary<Material, Color> baseColors)
    {
        Color tint = SunstoneWeaponSkinState.SkinTint(skin);
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var material in renderer.materials)
            {
                if (material == null || !material.HasProperty("_Color")) continue;
                // renderer.materials gives the renderer its own material instances and returns the
                // same ones on later calls, so these keys stay valid between skin changes.
                if (!baseColors.TryGetValue(material, out Color original)) baseColors[material] = original = material.color;
                material.color = Color.Lerp(original, tint, .32f);
                // Smoothness is only capped at 0.42, never raised.
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", Mathf.Min(material.GetFloat("_Glossiness"), .42f));
            }
        }
    }

    private static void SetLayerRecursive(GameObject root, int layer)
    {
        if (root == null) return;
        root.layer = layer;
        foreach (Transform child in root.transform) SetLayerRecursive(child.gameObject, layer);
    }

    private static Material MakeMaterial(Color color, float metallic, float smoothness)
    {
        var material = new Material(Shader.Find("Standard")) { color = color };
        material.SetFloat("_Metallic", metallic); material.SetFloat("_Glossiness", smoothness);
        return material;
    }

    private sealed class PreviewItem
    {
        public RenderTexture texture;
        public Transform pivot;
        public Camera camera;
        public GameObject model;
        /// <summary>
        /// -1 means no skin has been applied yet.
        /// </summary>
        public int skin = -1;
        /// <summary>
        /// Untinted colour of each material in this preview, recorded the first time ApplySkin sees
        /// it.
        /// </summary>
        public readonly Dictionary<Material, Color> baseColors = new Dictionary<Material, Color>();
    }
}
