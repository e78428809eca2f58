/*
 * Rebuilds the content of every scene right after it loads. It lays out a walled sand level with
 * cover, then adds one of two setups. A scene named Showcase gets twelve standalone bots. Any
 * other scene gets a full match: the player, eight bots, props, and one match object that carries
 * the managers. Every piece is created and wired under an inactive loader object; activating the
 * loader afterwards runs all the Awake calls together, with references already set. The pieces are
 * then moved to the scene root and the loader is destroyed. Only then are the navigation mesh
 * helper and, in the showcase, the bot battle started.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

/// <summary>
/// Builds each scene in code, as the editor would have laid it out: blank placeholder level,
/// player, bots, props and the match object, with the fields the editor would have set. The
/// objects are built under an inactive loader, so every Awake runs once all of them exist, as in
/// a loaded scene. It holds no game logic.
/// </summary>
public static class SunstoneBootstrap
{
    /// <summary>
    /// These are eight bot spawn points on the ground plane, all between z 12 and 36. That is the
    /// far side from the player's spawn at z -34.
    /// </summary>
    private static readonly Vector3[] BotSpawns =
    {
        new Vector3(6f, 0f, 36f), new Vector3(14f, 0f, 35f), new Vector3(20f, 0f, 27f), new Vector3(27f, 0f, 25f),
        new Vector3(-26f, 0f, 12f), new Vector3(-18f, 0f, 14f), new Vector3(0f, 0f, 22f), new Vector3(-8f, 0f, 30f)
    };

    /// <summary>
    /// This is the parent for everything built during one OnSceneLoaded call; Block and Empty fall
    /// back to it when they are given no parent.
    /// </summary>
    private static Transform loader;

    /// <summary>
    /// This runs before the first scene loads, so the handler sees that first load as well as every
    /// later one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Register()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        GameObject loaderObject = new GameObject("Scene Loader");
        // The loader is deactivated before any child exists. Components added beneath an inactive
        // object do not run Awake yet, so the fields assigned below are already in place when
        // Awake finally runs.
        loaderObject.SetActive(false);
        loader = loaderObject.transform;

        BuildLevel();
        // The scene name picks the content: Showcase gets the bot battle, Defuse gets a match with
        // the defuse mode added, and any other name gets a plain match.
        if (scene.name == "Showcase")
        {
            BuildShowcase();
        }
        else
        {
            BuildMatch(scene.name == "Defuse");
        }

        // Awake runs for everything at once; then the objects stand on their own.
        loaderObject.SetActive(true);
        // Child 0 is taken each time because SetParent removes it from the loader's child list.
        // World positions are kept, and the loader sits at the origin, so nothing moves.
        while (loader.childCount > 0)
        {
            loader.GetChild(0).SetParent(null, true);
        }
        // The loader is empty by this point, so destroying it takes no built object with it.
        Object.Destroy(loaderObject);

        // This is called only after every piece is active and at the scene root.
        SunstoneNavMesh.Ensure();
        if (scene.name == "Showcase")
        {
            // The showcase is built after the loader is gone, so its Awake runs at once. It
            // receives the active DamageableTargets found in the scene, which here are the
            // showcase bots.
            GameObject showcase = new GameObject("Bot Battle Showcase");
            showcase.AddComponent<SunstoneBotBattleShowcase>().Initialize(Object.FindObjectsByType<DamageableTarget>(FindObjectsSortMode.None), null);
        }
    }

    /// <summary>
    /// Each call makes a new material, so no two blocks share one, and tinting one block cannot
    /// recolor another.
    /// </summary>
    private static Material Solid(Color color) => new Material(Shader.Find("Standard")) { color = color };

    /// <summary>
    /// Position and scale are local. With worldPositionStays false, a block sits relative to its
    /// parent and also inherits the parent's scale; the tank, mortar and mounted gun below work
    /// around that.
    /// </summary>
    private static GameObject Block(string name, PrimitiveType type, Vector3 position, Vector3 scale, Color color, Transform parent = null)
    {
        GameObject block = GameObject.CreatePrimitive(type);
        block.name = name;
        block.transform.SetParent(parent != null ? parent : loader, false);
        block.transform.localPosition = position;
        block.transform.localScale = scale;
        block.GetComponent<Renderer>().sharedMaterial = Solid(color);
        return block;
    }

    private static GameObject Empty(string name, Transform parent, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent != null ? parent : loader, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>Ground, walls and cover named as the bots look for them.</summary>
    private static void BuildLevel()
    {
        Color sand = new Color(0.76f, 0.66f, 0.48f);
        Color stone = new Color(0.55f, 0.52f, 0.48f);
        Color wood = new Color(0.52f, 0.38f, 0.22f);
        // The floor is 1 unit thick and centred at y -0.5, so its top face is at y 0. It spans 120
        // by 132, and the walls stand just outside its edges, at ±60.5 on x and ±66.5 on z.
        Block("Sand Floor", PrimitiveType.Cube, new Vector3(0f, -0.5f, 0f), new Vector3(120f, 1f, 132f), sand);
        Block("Boundary Wall North", PrimitiveType.Cube, new Vector3(0f, 3f, 66.5f), new Vector3(121f, 6f, 1f), stone);
        Block("Boundary Wall South", PrimitiveType.Cube, new Vector3(0f, 3f, -66.5f), new Vector3(121f, 6f, 1f), stone);
        Block("Boundary Wall East", PrimitiveType.Cube, new Vector3(60.5f, 3f, 0f), new Vector3(1f, 6f, 132f), stone);
        Block("Boundary Wall West", PrimitiveType.Cube, new Vector3(-60.5f, 3f, 0f), new Vector3(1f, 6f, 132f), stone);

        // Each crate's centre is at y 0.6, half of its 1.2 height, so the crate rests on the
        // floor.
        Vector3[] crates = { new Vector3(-6f, 0.6f, -20f), new Vector3(8f, 0.6f, -14f), new Vector3(18f, 0.6f, 20f), new Vector3(-22f, 0.6f, 4f), new Vector3(4f, 0.6f, 14f), new Vector3(-10f, 0.6f, 24f) };
        for (int i = 0; i < crates.Length; i++)
        {
            Block("Crate " + (i + 1), PrimitiveType.Cube, crates[i], new Vector3(1.2f, 1.2f, 1.2f), wood);
        }
        Block("Barrier 1", PrimitiveType.Cube, new Vector3(-14f, 0.55f, -8f), new Vector3(4f, 1.1f, 0.5f), stone);
        Block("Barrier 2", PrimitiveType.Cube, new Vector3(12f, 0.55f, 4f), new Vector3(4f, 1.1f, 0.5f), stone);
        Block("Barrier 3", PrimitiveType.Cube, new Vector3(26f, 0.55f, 18f), new Vector3(3f, 1.1f, 0.5f), stone);
        Block("Pillar 1", PrimitiveType.Cube, new Vector3(-28f, 2f, 18f), new Vector3(1.2f, 4f, 1.2f), stone);
        Block("Pillar 2", PrimitiveType.Cube, new Vector3(2f, 2f, -4f), new Vector3(1.2f, 4f, 1.2f), stone);
    }

    private static void BuildMatch(bool defuse)
    {
        // The player spawns at the south end, and its default forward (+z) points toward the bots.
        BuildPlayer(new Vector3(-12f, 0f, -34f), out SunstonePlayerHealth health, out SunstoneWeapon weapon);
        for (int i = 0; i < BotSpawns.Length; i++)
        {
            // Bots are named Enemy 01 to Enemy 08. The 180 degree yaw turns each bot toward -z,
            // the player's side.
            BuildBot(string.Format("Enemy {0:00}", i + 1), BotSpawns[i], Quaternion.Euler(0f, 180f, 0f));
        }
        BuildProps();

        GameObject match = Empty("Match", null, Vector3.zero);
        // These references are assigned in both directions while the loader is still inactive, so
        // they are set before any Awake reads them.
        SunstoneMatchManager matchManager = match.AddComponent<SunstoneMatchManager>();
        matchManager.weapon = weapon;
        matchManager.playerHealth = health;
        weapon.matchManager = matchManager;
        match.AddComponent<SunstoneRoundManager>();
        SunstoneHud hud = match.AddComponent<SunstoneHud>();
        hud.matchManager = matchManager;
        hud.weapon = weapon;
        hud.playerHealth = health;
        match.AddComponent<SunstoneEconomyHud>();
        match.AddComponent<SunstoneKillFeed>();
        match.AddComponent<SunstoneChat>();
        match.AddComponent<SunstoneBuyMenu>();
        match.AddComponent<SunstoneMainMenu>();
        match.AddComponent<SunstoneMatchRewards>();
        match.AddComponent<SunstoneMobileControls>();
        match.AddComponent<SunstoneMultiplayerPanel>();
        match.AddComponent<SunstoneEnemyKamikazeDirector>();
        match.AddComponent<SunstoneBotDirector>();
        match.AddComponent<SunstoneFpvDroneLauncher>();
        match.AddComponent<SunstoneKamikazeLauncher>();
        match.AddComponent<SunstoneFlashEffect>();
        // Only the Defuse scene adds the defuse mode, on top of the same managers.
        if (defuse)
        {
            match.AddComponent<SunstoneDefuseMatch>();
        }
    }

    private static void BuildPlayer(Vector3 spawn, out SunstonePlayerHealth health, out SunstoneWeapon weapon)
    {
        GameObject player = Empty("Player", null, spawn);
        player.AddComponent<CharacterController>();
        health = player.AddComponent<SunstonePlayerHealth>();

        // The camera sits at an eye height of 1.62 above the player's feet. The MainCamera tag
        // lets Camera.main find it.
        GameObject view = Empty("Player Camera", player.transform, new Vector3(0f, 1.62f, 0f));
        view.tag = "MainCamera";
        Camera camera = view.AddComponent<Camera>();
        camera.fieldOfView = 74f;
        view.AddComponent<AudioListener>();

        SunstonePlayerController controller = player.AddComponent<SunstonePlayerController>();
        controller.playerCamera = camera;
        player.AddComponent<SunstoneGrenadeThrower>();

        // The weapon is a child of the camera so it follows the view. It is offset right, down and
        // forward, and its muzzle is 0.45 further ahead.
        GameObject weaponObject = Empty("Weapon", view.transform, new Vector3(0.22f, -0.2f, 0.42f));
        Transform muzzle = Empty("Muzzle", weaponObject.transform, new Vector3(0f, 0.03f, 0.45f)).transform;
        weapon = weaponObject.AddComponent<SunstoneWeapon>();
        weapon.muzzle = muzzle;
        weapon.fireCamera = camera;
    }

    private static DamageableTarget BuildBot(string name, Vector3 position, Quaternion rotation)
    {
        GameObject bot = Empty(name, null, position);
        bot.transform.localRotation = rotation;
        CapsuleCollider body = bot.AddComponent<CapsuleCollider>();
        // The body ends at the neck, so the head sphere above it takes head-height shots.
        body.center = new Vector3(0f, 0.75f, 0f);
        // With centre 0.75 and height 1.5 the capsule spans y 0 to 1.5. The head sphere at 1.68
        // with radius 0.17 spans 1.51 to 1.85, leaving a 0.01 gap between them.
        body.height = 1.5f;
        body.radius = 0.32f;

        GameObject head = Empty("Head", bot.transform, new Vector3(0f, 1.68f, 0f));
        head.AddComponent<SphereCollider>().radius = 0.17f;
        DamageableTarget target = bot.AddComponent<DamageableTarget>();
        target.targetName = name;
        SunstoneHitbox hitbox = head.AddComponent<SunstoneHitbox>();
        hitbox.target = target;
        hitbox.isCritical = true;
        hitbox.damageMultiplier = 2.4f;
        hitbox.zoneName = "Head";

        SunstoneEnemyShooter shooter = bot.AddComponent<SunstoneEnemyShooter>();
        // The bot's muzzle is at a height of 1.45, offset to the right and forward of the body.
        shooter.muzzle = Empty("Muzzle", bot.transform, new Vector3(0.22f, 1.45f, 0.45f)).transform;
        bot.AddComponent<SunstoneTargetPatrol>();
        bot.AddComponent<NavMeshAgent>();
        bot.AddComponent<SunstoneBotAgent>();
        bot.AddComponent<SunstoneBotMotionAnimator>();
        bot.AddComponent<SunstoneBotVisual>();
        return target;
    }

    /// <summary>Objective, barrels, wall, pickups, vehicles and the recon drone near the player's spawn.</summary>
    private static void BuildProps()
    {
        GameObject core = Empty("Sunstone Core", null, new Vector3(0f, 0f, 6f));
        core.AddComponent<SunstoneObjective>();
        GameObject coreVisual = Block("Core Crystal", PrimitiveType.Sphere, new Vector3(0f, 0.6f, 0f), new Vector3(0.8f, 1.2f, 0.8f), new Color(1f, 0.7f, 0.2f), core.transform);
        // The crystal is only a visual. Its collider is removed, so the crystal itself takes no
        // hits and blocks no movement.
        Object.Destroy(coreVisual.GetComponent<Collider>());

        for (int i = 0; i < 2; i++)
        {
            // The two barrels stand at x -4 and -1, at z -26, near the player's spawn.
            GameObject barrel = Block("Explosive Barrel " + (i + 1), PrimitiveType.Cylinder, new Vector3(-4f + i * 3f, 0.6f, -26f), new Vector3(0.7f, 0.6f, 0.7f), new Color(0.7f, 0.12f, 0.08f));
            SunstoneExplosiveBarrel explosive = barrel.AddComponent<SunstoneExplosiveBarrel>();
            explosive.armedMaterial = Solid(new Color(0.7f, 0.12f, 0.08f));
            explosive.spentMaterial = Solid(new Color(0.15f, 0.12f, 0.1f));
            explosive.blastMaterial = Solid(new Color(1f, 0.55f, 0.1f));
        }

        GameObject wall = Block("Destructible Wall", PrimitiveType.Cube, new Vector3(-18f, 1.25f, -24f), new Vector3(4f, 2.5f, 0.4f), new Color(0.6f, 0.56f, 0.5f));
        SunstoneDestructibleWall destructible = wall.AddComponent<SunstoneDestructibleWall>();
        destructible.damagedMaterial = Solid(new Color(0.42f, 0.38f, 0.34f));
        destructible.debrisMaterial = Solid(new Color(0.5f, 0.46f, 0.4f));

        SunstonePickupType[] types = { SunstonePickupType.Health, SunstonePickupType.Armor, SunstonePickupType.Ammo };
        Color[] colors = { new Color(0.2f, 0.9f, 0.3f), new Color(0.2f, 0.5f, 1f), new Color(0.95f, 0.8f, 0.2f) };
        for (int i = 0; i < types.Length; i++)
        {
            // Pickup names come from the enum value, such as "Ammo Pickup".
            GameObject pickup = Block(types[i] + " Pickup", PrimitiveType.Cube, new Vector3(-16f + i * 2.5f, 0.5f, -30f), new Vector3(0.5f, 0.5f, 0.5f), colors[i]);
            BoxCollider trigger = pickup.GetComponent<BoxCollider>();
            trigger.isTrigger = true;
            // The size is in local units. With the 0.5 block scale, the trigger is 1.5 by 2 by 1.5
            // in the world, which is larger than the visible cube.
            trigger.size = new Vector3(3f, 4f, 3f);
            pickup.AddComponent<SunstonePickup>().type = types[i];
        }

        BuildTank(new Vector3(-2f, 0f, -40f));
        BuildMortar(new Vector3(-20f, 0f, -38f));
        BuildMountedGun(new Vector3(-8f, 0f, -28f));

        GameObject drone = Empty("Recon Drone", null, new Vector3(0f, 20f, -10f));
        GameObject droneBody = Block("Drone Body", PrimitiveType.Cube, Vector3.zero, new Vector3(0.8f, 0.2f, 0.8f), new Color(0.2f, 0.22f, 0.25f), drone.transform);
        Object.Destroy(droneBody.GetComponent<Collider>());
        drone.AddComponent<SunstoneReconDrone>();
    }

    private static Camera VehicleCamera(Transform parent, Vector3 localPosition)
    {
        // Vehicle cameras start disabled, so the player camera keeps rendering until something
        // enables one of them.
        Camera camera = Empty("Vehicle Camera", parent, localPosition).AddComponent<Camera>();
        camera.enabled = false;
        return camera;
    }

    private static void BuildTank(Vector3 position)
    {
        Color olive = new Color(0.3f, 0.34f, 0.22f);
        GameObject tank = Block("Tank", PrimitiveType.Cube, position + Vector3.up * 0.7f, new Vector3(3.2f, 1.2f, 5.2f), olive);
        // The hull's scale is reset to one so the turret and barrel below are not stretched by it.
        // The collider size keeps the 3.2 by 1.2 by 5.2 hull.
        tank.transform.localScale = Vector3.one;
        tank.GetComponent<BoxCollider>().size = new Vector3(3.2f, 1.2f, 5.2f);
        Transform turret = Block("Turret", PrimitiveType.Cube, new Vector3(0f, 0.9f, 0f), new Vector3(2f, 0.7f, 2.4f), olive, tank.transform).transform;
        Transform barrel = Empty("Barrel Pivot", turret, new Vector3(0f, 0.1f, 1.2f)).transform;
        // The barrel is offset 1.2 inside its pivot, so the 2.4-long barrel runs from the pivot to
        // 2.4 ahead of it. The muzzle at 2.5 sits just past the tip.
        Block("Barrel", PrimitiveType.Cube, new Vector3(0f, 0f, 1.2f), new Vector3(0.25f, 0.25f, 2.4f), olive, barrel);
        SunstoneTank seat = tank.AddComponent<SunstoneTank>();
        seat.turret = turret;
        seat.barrel = barrel;
        seat.muzzle = Empty("Muzzle", barrel, new Vector3(0f, 0f, 2.5f)).transform;
        seat.vehicleCamera = VehicleCamera(turret, new Vector3(0f, 2.2f, -5.5f));
    }

    private static void BuildMortar(Vector3 position)
    {
        GameObject mortar = Block("Mortar", PrimitiveType.Cube, position + Vector3.up * 0.15f, new Vector3(1.2f, 0.3f, 1.2f), new Color(0.25f, 0.27f, 0.24f));
        Transform tube = Empty("Tube", mortar.transform, new Vector3(0f, 0.3f, 0f)).transform;
        // This is the inverse of the base's scale (1.2, 0.3, 1.2), so 1.2 times 1/1.2 gives 1 and
        // the tube and muzzle measure in unscaled units. The -50 degree pitch tilts the tube's
        // forward axis upward.
        tube.localScale = new Vector3(1f / 1.2f, 1f / 0.3f, 1f / 1.2f);
        tube.localRotation = Quaternion.Euler(-50f, 0f, 0f);
        SunstoneMortar seat = mortar.AddComponent<SunstoneMortar>();
        seat.tube = tube;
        seat.muzzle = Empty("Muzzle", tube, new Vector3(0f, 0f, 1.1f)).transform;
        seat.vehicleCamera = VehicleCamera(mortar.transform, new Vector3(0f, 6f, -8f));
    }

    private static void BuildMountedGun(Vector3 position)
    {
        GameObject gun = Block("Mounted Gun", PrimitiveType.Cube, position + Vector3.up * 0.5f, new Vector3(0.5f, 1f, 0.5f), new Color(0.22f, 0.24f, 0.26f));
        Transform yaw = Empty("Yaw Pivot", gun.transform, new Vector3(0f, 0.55f, 0f)).transform;
        // Doubling x and z cancels the base's 0.5 scale, so both pivots and the muzzle are at unit
        // scale.
        yaw.localScale = new Vector3(2f, 1f, 2f);
        Transform pitch = Empty("Pitch Pivot", yaw, Vector3.zero).transform;
        SunstoneMountedGun seat = gun.AddComponent<SunstoneMountedGun>();
        seat.pivotYaw = yaw;
        seat.pivotPitch = pitch;
        seat.muzzle = Empty("Muzzle", pitch, new Vector3(0f, 0f, 1.2f)).transform;
        seat.vehicleCamera = VehicleCamera(pitch, new Vector3(0f, 0.45f, -0.8f));
    }

    private static void BuildShowcase()
    {
        // Twelve bots stand in two rows of six. Their x values are -30, -18, -6, 6, 18 and 30; the
        // first six are at z -24 and the rest at z 24. They get only colliders, a target, a
        // shooter and a nav agent, without the match bots' hitbox, patrol or visuals.
        for (int i = 0; i < 12; i++)
        {
            float x = -30f + (i % 6) * 12f;
            float z = i < 6 ? -24f : 24f;
            GameObject bot = Empty(string.Format("Bot {0:00}", i + 1), null, new Vector3(x, 0f, z));
            CapsuleCollider body = bot.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.75f, 0f);
            body.height = 1.5f;
            body.radius = 0.32f;
            Empty("Head", bot.transform, new Vector3(0f, 1.68f, 0f)).AddComponent<SphereCollider>().radius = 0.17f;
            bot.AddComponent<DamageableTarget>().targetName = bot.name;
            bot.AddComponent<SunstoneEnemyShooter>().muzzle = Empty("Muzzle", bot.transform, new Vector3(0.22f, 1.45f, 0.45f)).transform;
            bot.AddComponent<NavMeshAgent>();
        }
    }
}
