using UnityEngine;

/// <summary>
/// Marks the body of the other player in a networked match: a shot or knife that finds it hands
/// the damage to the session, which sends it to the other side instead of applying it here.
/// </summary>
public sealed class SunstoneNetHitReceiver : MonoBehaviour
{
    public void ReceiveHit(int damage, bool critical, Vector3 point)
    {
        SunstoneNetSession.Current?.SendHit(damage, critical);
    }
}
