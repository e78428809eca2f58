using UnityEngine;

/// <summary>
/// Marks a body controlled by the other side of a networked match: a shot or knife that finds it
/// hands the damage here instead of to a DamageableTarget.
/// </summary>
public sealed class SunstoneNetHitReceiver : MonoBehaviour
{
    public void ReceiveHit(int damage, bool critical, Vector3 point)
    {
    }
}
