/*
 * Drum that takes damage until its health reaches zero, then runs one detonation coroutine. An
 * overlap-sphere blast damages and pushes everything in the radius, a short-lived glowing sphere
 * is spawned, and the drum goes inert with the spent material. After six seconds the same
 * coroutine rearms it, so a barrel can explode repeatedly. The detonated flag, set on the
 * coroutine's first line, makes ApplyDamage ignore hits between detonation and rearm.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shootable emergency chemical drum with a clear orange/red hazard read.
/// </summary>
public sealed class SunstoneExplosiveBarrel : MonoBehaviour
{
    public int health = 55;
    public int damage = 85;
    public float radius = 6f;
    public float upwardKick = 3f;
    public Material armedMaterial;
    public Material spentMaterial;
    public Material blastMaterial;
    private bool detonated;
    private Renderer[] renderers;
    private int startHealth;

    private void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>();
        startHealth = health;
    }

    public void ApplyDamage(int amount, Vector3 point, Vector3 normal, GameObject source)
    {
        if (detonated)
        {
            return;
        }

        // The source is not consulted. Health can go below zero, and the coroutine starts on the
        // first hit that gets it there.
        health -= amount;
        if (health <= 0)
        {
            StartCoroutine(DetonateRoutine());
        }
    }

    private IEnumerator DetonateRoutine()
    {
        detonated = true;
        Collider[] hits = Physics.OverlapSphere(transform.position, radius);
        // A target with several colliders in range (body and head) is damaged, and a body pushed,
        // once.
        HashSet<Object> damaged = new HashSet<Object>();
        foreach (Collider col in hits)
        {
            float distance = Vector3.Distance(transform.position, col.transform.position);
            // Falloff is linear in the distance to the collider's pivot. With radius 6 and damage
            // 85, a collider 1.5 m away gets strength 0.75 and 64 damage; at 6 m or beyond it gets
            // 0.
            float strength = 1f - Mathf.Clamp01(distance / radius);
            int applied = Mathf.RoundToInt(damage * strength);

            DamageableTarget target = col.GetComponentInParent<DamageableTarget>();
            if (target != null && damaged.Add(target))
            {
                Vector3 direction = (col.transform.position - transform.position).normalized;
                target.ApplyDamage(applied, col.transform.position, direction, gameObject);
            }

            SunstonePlayerHealth player = col.GetComponentInParent<SunstonePlayerHealth>();
            if (player != null && damaged.Add(player))
            {
                // Player damage is reported at the drum's centre rather than at the collider.
                player.ApplyDamage(applied, transform.position, gameObject);
            }

            Rigidbody rb = col.attachedRigidbody;
            if (rb != null && damaged.Add(rb))
            {
                // Force is fixed at damage × 4 (340 by default), and AddExplosionForce applies its
                // own distance falloff over the radius.
                rb.AddExplosionForce(damage * 4f, transform.position, radius, upwardKick, ForceMode.Impulse);
            }
        }

        SpawnBlast();
        // With its colliders off, the spent drum can neither be hit nor block shots.
        foreach (Collider col in GetComponentsInChildren<Collider>())
        {
            col.enabled = false;
        }

        foreach (Renderer rend in renderers)
        {
            // A missing spent or armed material leaves the current one in place.
            rend.sharedMaterial = spentMaterial != null ? spentMaterial : rend.sharedMaterial;
        }

        // After 6 s the drum rearms with its starting health, its colliders re-enabled and the
        // armed material restored.
        yield return new WaitForSeconds(6f);
        health = startHealth;
        detonated = false;
        foreach (Collider col in GetComponentsInChildren<Collider>())
        {
            col.enabled = true;
        }

        foreach (Renderer rend in renderers)
        {
            rend.sharedMaterial = armedMaterial != null ? armedMaterial : rend.sharedMaterial;
        }
    }

    private void SpawnBlast()
    {
        GameObject blast = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        blast.name = "Sunstone Blast";
        blast.transform.position = transform.position + Vector3.up * 0.8f;
        // The blast sphere is scaled to half the radius (3 by default), and its collider is
        // removed so it cannot catch raycasts; the sphere and its light vanish after 0.22 s.
        blast.transform.localScale = Vector3.one * radius * 0.5f;
        blast.GetComponent<Renderer>().sharedMaterial =
            blastMaterial != null ? blastMaterial : armedMaterial;
        Destroy(blast.GetComponent<Collider>());
        Destroy(blast, 0.22f);

        Light blastLight = blast.AddComponent<Light>();
        blastLight.type = LightType.Point;
        blastLight.range = radius * 1.5f;
        blastLight.intensity = 7f;
        blastLight.color = new Color(1f, 0.55f, 0.14f);
    }
}
