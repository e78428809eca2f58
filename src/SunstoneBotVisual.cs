using UnityEngine;

/// <summary>
/// The bot's body built from primitives (no art exists) under a child named "Bot Visual Root",
/// which the director and the motion animator look for. It lies down while the bot is dead and
/// stands up again when it respawns.
/// </summary>
public sealed class SunstoneBotVisual : MonoBehaviour
{
    public Color bodyColor = new Color(0.55f, 0.42f, 0.3f);
    public Color headColor = new Color(0.78f, 0.62f, 0.48f);

    private DamageableTarget target;
    private Transform pose;

    private void Awake()
    {
        target = GetComponent<DamageableTarget>();
        Transform root = new GameObject("Bot Visual Root").transform;
        root.SetParent(transform, false);
        pose = new GameObject("Pose").transform;
        pose.SetParent(root, false);
        AddPart(PrimitiveType.Capsule, new Vector3(0f, 0.95f, 0f), new Vector3(0.6f, 0.62f, 0.45f), bodyColor);
        AddPart(PrimitiveType.Sphere, new Vector3(0f, 1.72f, 0f), new Vector3(0.3f, 0.3f, 0.3f), headColor);
    }

    private void AddPart(PrimitiveType type, Vector3 localPosition, Vector3 localScale, Color color)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        // The bot's own colliders take the hits; the visual has none.
        Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(pose, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;
        part.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
    }

    private void LateUpdate()
    {
        bool down = target != null && !target.IsAlive;
        Quaternion wanted = down ? Quaternion.Euler(-88f, 0f, 0f) : Quaternion.identity;
        pose.localRotation = Quaternion.Slerp(pose.localRotation, wanted, 1f - Mathf.Exp(-14f * Time.deltaTime));
    }
}
