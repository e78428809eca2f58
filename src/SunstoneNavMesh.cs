/*
 * Bakes a navigation mesh at runtime from all physics colliders inside a fixed box, leaves out
 * objects of the listed gameplay types, and registers the result with Unity's NavMesh system. The
 * build runs in Awake, and the -10000 execution order puts that Awake ahead of default-order
 * scripts in the same load. Ready is the static flag other code can check. Ensure either rebuilds
 * an existing instance or creates one that builds itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Рантайм-навигация. Меш ЗАПЕКАЕТСЯ из уже собранной геометрии сцены
/// (коллайдеров), поэтому ходить можно везде, где есть пол, без ручной
/// расстановки маркеров.
///
/// Объекты, которые не должны становиться опорой (цели, игрок, транспорт,
/// гранаты, пикапы, снаряды), помечаются ignoreFromBuild.
/// </summary>
[DefaultExecutionOrder(-10000)]
public sealed class SunstoneNavMesh : MonoBehaviour
{
    /// <summary>
    /// One flag serves all instances, and destroying any instance clears it.
    /// </summary>
    public static bool Ready { get; private set; }

    /// <summary>
    /// With the defaults the box spans -85 to 85 on x and z and -25 to 45 on y.
    /// </summary>
    public Vector3 boundsCenter = new Vector3(0f, 10f, 0f);
    public Vector3 boundsSize = new Vector3(170f, 70f, 170f);

    NavMeshDataInstance instance;

    void Awake()
    {
        Build();
    }

    void OnDestroy()
    {
        if (instance.valid)
            instance.Remove();
        Ready = false;
    }

    public void Build()
    {
        var sources = new List<NavMeshBuildSource>();
        var markups = new List<NavMeshBuildMarkup>();
        var bounds = new Bounds(boundsCenter, boundsSize);

        // The markups must exist before CollectSources, which leaves out each marked root together
        // with its children.
        AddIgnoredDynamicMarkups(markups);

        NavMeshBuilder.CollectSources(
            bounds,
            ~0,
            NavMeshCollectGeometry.PhysicsColliders,
            0,
            markups,
            sources);

        if (sources.Count == 0)
        {
            Debug.LogWarning("[NavMesh] Источники не найдены — навигация не построена.");
            return;
        }

        // Copies the settings of agent type 0 and overrides them: radius 0.4 m, height 1.9 m, 50°
        // slopes and 0.5 m steps.
        var settings = NavMesh.GetSettingsByID(0);
        settings.agentRadius = 0.4f;
        settings.agentHeight = 1.9f;
        settings.agentSlope = 50f;
        settings.agentClimb = 0.5f;

        NavMeshData data = NavMeshBuilder.BuildNavMeshData(
            settings,
            sources,
            bounds,
            transform.position,
            transform.rotation);

        if (data == null)
        {
            Debug.LogWarning("[NavMesh] BuildNavMeshData вернул null.");
            return;
        }

        instance = NavMesh.AddNavMeshData(data);
        Ready = instance.valid;
        Debug.Log($"[NavMesh] Построена навигация из {sources.Count} источников. Готова: {Ready}");
    }

    public static SunstoneNavMesh Ensure()
    {
        var existing = FindAnyObjectByType<SunstoneNavMesh>();
        if (existing != null)
        {
            // An existing instance is rebuilt only when no mesh is registered. A new component
            // builds in its own Awake.
            if (!Ready) existing.Build();
            return existing;
        }
        var go = new GameObject("Sunstone NavMesh");
        return go.AddComponent<SunstoneNavMesh>();
    }

    static void AddIgnoredDynamicMarkups(List<NavMeshBuildMarkup> markups)
    {
        MarkIgnored<DamageableTarget>(markups);
        MarkIgnored<SunstonePlayerController>(markups);
        MarkIgnored<SunstonePickup>(markups);
        MarkIgnored<SunstoneGrenade>(markups);
        MarkIgnored<SunstoneProjectile>(markups);
        // Транспорт, граната, пикапы — не опора для ходьбы.
        MarkIgnored<SunstoneVehicleSeat>(markups);
    }

    static void MarkIgnored<T>(List<NavMeshBuildMarkup> markups) where T : Component
    {
        // Inactive objects are included, so objects enabled later are still kept out of the mesh.
        foreach (T obj in FindObjectsByType<T>(FindObjectsInactive.Include))
        {
            if (obj == null) continue;
            markups.Add(new NavMeshBuildMarkup
            {
                root = obj.transform,
                ignoreFromBuild = true
            });
        }
    }
}
