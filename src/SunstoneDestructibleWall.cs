/*
 * Concrete cover that loses health per hit, throws physics debris cubes at each impact, switches
 * to the damaged material below 48% health and breaks at zero. Breaking sets the broken flag,
 * turns off every child renderer and collider gathered in Awake, bursts ten extra chips and
 * removes the object 12 seconds later. Each chip is self-contained, with its own rigidbody and
 * timed destruction.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Tactical concrete cover with chip states, debris and a clean structural break.
/// </summary>
public sealed class SunstoneDestructibleWall : MonoBehaviour
{
    public int maxHealth = 260;
    public Material damagedMaterial;
    public Material debrisMaterial;
    public float debrisScale = 0.28f;
    private int health;
    private Renderer[] renderers;
    private Collider[] colliders;
    private bool broken;

    private void Awake()
    {
        health = maxHealth;
        renderers = GetComponentsInChildren<Renderer>();
        colliders = GetComponentsInChildren<Collider>();
    }

    public void ApplyDamage(int amount, Vector3 point, Vector3 normal)
    {
        if (broken || amount <= 0)
        {
            return;
        }

        // Health floors at 0. Chip power scales with damage: 35 damage gives 0.5, which is clamped
        // up to 0.6; 140 gives 2; anything from 175 up gives 2.5.
        health = Mathf.Max(0, health - amount);
        SpawnChip(point, normal, Mathf.Clamp(amount / 70f, 0.6f, 2.5f));

        // With the default 260, the material switch happens once health is 124 or lower, and it
        // repeats on every later hit.
        if (health <= maxHealth * 0.48f && damagedMaterial != null)
        {
            foreach (Renderer rend in renderers)
            {
                if (rend != null)
                {
                    rend.sharedMaterial = damagedMaterial;
                }
            }
        }

        if (health <= 0)
        {
            Break(point, normal);
        }
    }

    private void Break(Vector3 point, Vector3 normal)
    {
        // Set first so that hits arriving during the 12-second delay are ignored.
        broken = true;
        foreach (Collider col in colliders)
        {
            if (col != null)
            {
                col.enabled = false;
            }
        }

        foreach (Renderer rend in renderers)
        {
            if (rend != null)
            {
                rend.enabled = false;
            }
        }

        for (int i = 0; i < 10; i++)
        {
            SpawnChip(
                point + Random.insideUnitSphere * 0.6f,
                normal + Random.insideUnitSphere * 0.5f,
                Random.Range(0.8f, 1.8f));
        }

        StartCoroutine(DestroyLater());
    }

    private void SpawnChip(Vector3 point, Vector3 normal, float power)
    {
        GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
        shard.name = "Wall Debris";
        // Offset 8 cm off the surface along the normal so the cube does not start embedded in the
        // wall.
        shard.transform.position = point + normal.normalized * 0.08f + Random.insideUnitSphere * 0.12f;
        shard.transform.localScale =
            Vector3.one * debrisScale * Random.Range(0.55f, 1.35f);
        shard.transform.rotation = Random.rotation;

        Renderer rend = shard.GetComponent<Renderer>();
        if (rend != null)
        {
            rend.sharedMaterial = debrisMaterial != null ? debrisMaterial : damagedMaterial;
        }

        Rigidbody rb = shard.AddComponent<Rigidbody>();
        rb.mass = 0.2f;
        rb.linearDamping = 0.25f;
        rb.angularDamping = 0.4f;
        rb.AddForce(
            (normal.normalized + Random.insideUnitSphere * 0.55f + Vector3.up * 0.45f) * power,
            ForceMode.Impulse);
        // Chips are removed after 3.5 to 6 seconds, independent of the wall's own lifetime.
        Destroy(shard, Random.Range(3.5f, 6f));
    }

    private IEnumerator DestroyLater()
    {
        yield return new WaitForSeconds(12f);
        Destroy(gameObject);
    }
}
