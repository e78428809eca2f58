// Stand-in for the Unity engine: shaders, materials, textures, meshes, renderers, cameras, lights and the animator keep their data; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity-shaped rendering types that only hold values. Where this stub differs from Unity:
    /// Shader.Find builds a shader for any name instead of giving null for an unknown one.
    /// Material.HasProperty is always true. The Texture2D and RenderTexture constructors drop their
    /// format, mip and depth arguments. Animator IK weights are discarded.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class Shader : Object
    {
        /// <summary>Returns a named shader; never null.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Unity answers false for a property the material's shader lacks. Here every name reports
        /// true, so a caller's guard never skips a set.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetColor(string name, Color value)
        {
            properties[name] = value;
            if (name == "_Color" || name == "_BaseColor") color = value;
        }
        public void EnableKeyword(string keyword) => properties[keyword] = true;
        public void DisableKeyword(string keyword) => properties.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        /// <summary>
        /// The format and mipChain arguments are not kept here, while Unity records them on the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = CreateWhite();

        private static Texture2D CreateWhite()
        {
            Texture2D white = new Texture2D(4, 4);
            for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
            return white;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU here. In this stub both overloads do nothing, and
        /// SetPixel data stays only in the private array.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }

        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 size = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f)
                : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                : Vector3.one;
            return new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] materialList = new Material[0];
        private bool ownsMaterial;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => materialList.Length > 0 ? materialList[0] : null;
            set { materialList = new[] { value }; ownsMaterial = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materialList.Clone();
            set { materialList = (Material[])value.Clone(); ownsMaterial = false; }
        }

        /// <summary>The getter gives the renderer its own copy; a material assigned here is not yet its own.</summary>
        public Material material
        {
            get
            {
                if (materialList.Length == 0) materialList = new[] { new Material(Shader.Find("Standard")) };
                else if (!ownsMaterial && materialList[0] != null) materialList[0] = new Material(materialList[0]);
                ownsMaterial = true;
                return materialList[0];
            }
            set { materialList = new[] { value }; ownsMaterial = false; }
        }

        public Material[] materials
        {
            get
            {
                if (!ownsMaterial)
                {
                    for (int i = 0; i < materialList.Length; i++) if (materialList[i] != null) materialList[i] = new Material(materialList[i]);
                    ownsMaterial = true;
                }
                return (Material[])materialList.Clone();
            }
            set { materialList = (Material[])value.Clone(); ownsMaterial = false; }
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;

        /// <summary>The enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.enabled && camera.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        public void Render() { }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum AvatarIKGoal
    {
        LeftFoot,
        RightFoot,
        LeftHand,
        RightHand
    }

    public enum HumanBodyBones
    {
        LeftFoot = 5,
        RightFoot = 6
    }

    /// <summary>No humanoid rig exists: isHuman is false and IK only keeps its values.</summary>
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<AvatarIKGoal, (Vector3 position, Quaternion rotation)> goals = new Dictionary<AvatarIKGoal, (Vector3, Quaternion)>();

        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => goals.TryGetValue(goal, out var v) ? v.position : transform.position;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => goals.TryGetValue(goal, out var v) ? v.rotation : transform.rotation;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => goals[goal] = (goalPosition, GetIKRotation(goal));
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => goals[goal] = (GetIKPosition(goal), goalRotation);
        /// <summary>
        /// Unity blends the goal by this weight. Here the weight is dropped, and GetIKPosition
        /// returns the last set goal whatever the weight.
        /// </summary>
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Geometry = 2000,
        Transparent = 3000
    }
}
