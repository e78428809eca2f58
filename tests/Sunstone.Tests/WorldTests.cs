/*
 * Covers the Assault scene's world objects: pickups, loot, barrels, the wall, bots, the enemy
 * robot, vehicles and gadgets. Each test starts the scene, and most then go live and call StopBots
 * so only the object under test acts. The helpers teleport the player, face him level toward a
 * point, and check sounds recorded after a saved count, so earlier sounds cannot satisfy a later
 * check. SunstoneDifficulty.CurrentMode is a static setting, so the difficulty test sets it back
 * to Normal at its end.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Pickups, loot, barrels, the wall, bots, the enemy robot, vehicles and gadgets on the Assault scene.</summary>
public class WorldTests
{
    private static SunstonePlayerHealth Player() => Game.Player();

    /// <summary>
    /// Skips the first `before` recorded sounds and matches the rest by name prefix, e.g.
    /// "explosion".
    /// </summary>
    private static bool Played(string prefix, int before) => EngineHost.PlayedSounds.Skip(before).Any(s => s.StartsWith(prefix));

    /// <summary>
    /// Drops the height so teleports and distances are taken at y = 0.
    /// </summary>
    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    /// <summary>
    /// Only the horizontal direction is passed, so the view stays level even when the target sits
    /// higher or lower.
    /// </summary>
    private static void Face(Vector3 from, Vector3 target) => Game.Teleport(from, new Vector3(target.x - from.x, 0f, target.z - from.z));

    [Fact]
    public void PickupsRespawnAndBotsDropLootThatThePlayerTakes()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstonePickup armour = Game.FindAll<SunstonePickup>().First(p => p.type == SunstonePickupType.Armor);
        Game.Teleport(Flat(armour.transform.position), Vector3.forward);
        EngineHost.Run(0.2f);
        Assert.Equal(armour.amount, Player().Armor);
        // A taken pickup turns its collider off until it respawns.
        Assert.False(armour.GetComponent<Collider>().enabled);
        // Stepping 6 units aside keeps the player from taking the armour again the moment it comes
        // back.
        Game.Teleport(Flat(armour.transform.position) + Vector3.right * 6f, Vector3.forward);
        EngineHost.Run(18.2f);
        Assert.True(armour.GetComponent<Collider>().enabled);

        GameObject loot = null;
        // Bots are killed one at a time, and the loop stops at the first kill after which a loot
        // pickup exists.
        foreach (DamageableTarget bot in Game.FindAll<DamageableTarget>())
        {
            bot.ApplyDamage(1000, bot.transform.position, Vector3.up, Player().gameObject);
            EngineHost.Step();
            loot = Object.FindObjectsByType<SunstoneLootPickup>(FindObjectsSortMode.None).Select(p => p.gameObject).FirstOrDefault();
            if (loot != null) break;
        }
        Assert.NotNull(loot);
        Game.Teleport(Flat(loot.transform.position), Vector3.forward);
        EngineHost.Run(0.2f);
        // A taken loot object is destroyed, and Unity's == then reports it as null.
        Assert.True(loot == null);
    }

    [Fact]
    public void BarrelBlastHurtsEachTargetOnceAndReArms()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstoneExplosiveBarrel barrel = Game.FindAll<SunstoneExplosiveBarrel>()[0];
        DamageableTarget bot = Game.Bot("Enemy 01");
        // The bot stands 1.5 units north of the barrel at y = 0, so the blast reaches it but
        // weakened.
        bot.transform.position = Flat(barrel.transform.position) + Vector3.forward * 1.5f;
        float distance = Vector3.Distance(barrel.transform.position, bot.transform.position);
        // Damage falls off linearly with distance, e.g. damage 100 and radius 5 at distance 1.5
        // give round(100 × 0.7) = 70.
        int expected = Mathf.RoundToInt(barrel.damage * (1f - distance / barrel.radius));
        Face(Flat(barrel.transform.position) - Vector3.forward * 9f, barrel.transform.position);
        // The drum stands lower than the eye: look down at it.
        EngineHost.MoveMouse(0f, -2.9f);
        EngineHost.Step();
        Collider drum = barrel.GetComponent<Collider>();
        // Up to ten single shots 0.12 s apart, stopping as soon as the barrel's collider turns
        // off.
        for (int i = 0; i < 10 && drum.enabled; i++)
        {
            EngineHost.Press(KeyCode.Mouse0);
            EngineHost.Run(0.12f);
        }
        Assert.False(drum.enabled);
        // Health lower by exactly one falloff amount shows the blast hit the bot once.
        Assert.Equal(bot.maxHealth - expected, bot.CurrentHealth);

        // After 6.2 s the barrel must be back and able to blow up again.
        EngineHost.Run(6.2f);
        Assert.True(drum.enabled);
        Game.Hold(KeyCode.Mouse0, 0.5f);
        Assert.False(drum.enabled);
    }

    [Fact]
    public void TheWallChipsAndBreaks()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstoneDestructibleWall wall = Game.Find<SunstoneDestructibleWall>();
        Face(Flat(wall.transform.position) - Vector3.forward * 6f, wall.transform.position);
        // A short burst marks the wall without breaking it.
        Game.Hold(KeyCode.Mouse0, 0.3f);
        Assert.True(wall.GetComponent<Collider>().enabled);
        Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
        Assert.Contains(all, t => t.name.Contains("Debris") || t.name.Contains("Chip"));
        // A quad shows its -Z face, so a mark the shooter can see looks away from him.
        Transform[] decals = all.Where(t => t.name == "Bullet Impact Decal").ToArray();
        Assert.NotEmpty(decals);
        // The shooter stands south of the wall looking along +Z, so every decal must also face +Z.
        Assert.All(decals, d => Assert.True(Vector3.Dot(d.forward, Vector3.forward) > 0f));
        // The smoke puffs' materials are kept so the test can later check that they were
        // destroyed.
        Material[] puffs = Game.FindAll<SunstoneFxFader>().Select(f => f.GetComponent<Renderer>().sharedMaterial).ToArray();
        Assert.NotEmpty(puffs);
        // Two magazines: chips knocked off the wall fly into the line of fire and take some shots.
        Game.Hold(KeyCode.Mouse0, 3f);
        EngineHost.Press(KeyCode.R);
        EngineHost.Run(2.5f);
        // Once the reload time has passed, every puff material has been destroyed and compares
        // equal to null.
        Assert.All(puffs, m => Assert.True(m == null));
        Game.Hold(KeyCode.Mouse0, 3f);
        // The second magazine finishes the wall and its collider turns off.
        Assert.False(wall.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void AFallenTargetKeepsItsDisabledMaterialAndForceDownCancelsItsRespawn()
    {
        Game.Start("Assault");
        // A plain cube placed away from the rest of the scene, so no other object affects the
        // target.
        GameObject dummy = GameObject.CreatePrimitive(PrimitiveType.Cube);
        dummy.transform.position = new Vector3(30f, 0.5f, -50f);
        DamageableTarget target = dummy.AddComponent<DamageableTarget>();
        target.hitMaterial = new Material(Shader.Find("Standard"));
        target.disabledMaterial = new Material(Shader.Find("Standard"));
        target.ApplyDamage(1000, dummy.transform.position, Vector3.up, null);
        EngineHost.Run(0.5f);
        // Assert.Same checks that the renderer holds this exact material instance, not a copy.
        Assert.Same(target.disabledMaterial, dummy.GetComponent<Renderer>().sharedMaterial);
        target.ForceDown();
        // Waiting past respawnDelay shows ForceDown keeps the target down instead of letting it
        // come back.
        EngineHost.Run(target.respawnDelay + 0.5f);
        Assert.False(target.IsAlive);
    }

    [Fact]
    public void BotsWalkAndDifficultyChangesTheirAim()
    {
        Game.Start("Assault");
        SunstoneDifficulty.CurrentMode = SunstoneDifficultyMode.Easy;
        Game.PlayLive();
        DamageableTarget bot = Game.Bot("Enemy 05");
        Vector3 start = bot.transform.position;
        SunstoneEnemyShooter shooter = bot.GetComponent<SunstoneEnemyShooter>();
        EngineHost.Run(3f);
        // Within 3 s the bot must have walked more than a unit from where it started.
        Assert.True(Vector3.Distance(start, bot.transform.position) > 1f);
        float easyAim = shooter.accuracyDegrees;
        SunstoneDifficulty.CurrentMode = SunstoneDifficultyMode.Hard;
        EngineHost.Run(1.6f);
        // A smaller accuracyDegrees after the switch to Hard means the bot now aims more tightly.
        Assert.True(shooter.accuracyDegrees < easyAim);
        SunstoneDifficulty.CurrentMode = SunstoneDifficultyMode.Normal;
    }

    [Fact]
    public void TheEnemyRobotDrivesAtThePlayerAndExplodes()
    {
        Game.Start("Assault");
        SunstoneEnemyKamikazeDirector director = Game.Find<SunstoneEnemyKamikazeDirector>();
        // Equal minimum and maximum delays fix the robot's launch at 5 s.
        director.minDelay = director.maxDelay = 5f;
        // Barrier 2 (x 10 to 14, z 4) stands between the robot's spawn and the player.
        director.spawnPoint = new Vector3(12f, 0f, 10f);
        Game.PlayLive();
        Game.StopBots();
        // The player stands 12 units south of the spawn, facing it, with the barrier in between.
        Game.Teleport(new Vector3(12f, 0f, -2f), Vector3.forward);
        EngineHost.Run(1f);
        Assert.NotNull(Game.Find<SunstoneEnemyKamikazeAI>());
        // Up to 480 frames for the robot to reach the player and blow itself up.
        for (int i = 0; i < 480 && Game.Find<SunstoneEnemyKamikazeAI>() != null; i++) EngineHost.Step();
        SunstoneEnemyKamikazeAI robot = Game.Find<SunstoneEnemyKamikazeAI>();
        Assert.True(robot == null, robot == null ? "" : $"robot at {robot.transform.position}, player at {Player().transform.position}");
        // Health below 100 shows the blast hit the player after the robot found its way round the
        // barrier.
        Assert.True(Player().Health < 100);
    }

    [Fact]
    public void TheTankIsPaidOnceARoundDrivenAndFiresBothGuns()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstoneTank tank = Game.Find<SunstoneTank>();
        Game.Teleport(Flat(tank.transform.position) + Vector3.right * 2.8f, Vector3.forward);
        // With too few circles the seat refuses the player and the shortage message is shown.
        EngineHost.Press(KeyCode.F);
        Assert.False(SunstoneGameState.InVehicle);
        Assert.True(Game.Shows("Не хватает серклов"));

        CircleAccount.Service.AddCircles(300, "test");
        int circles = CircleAccount.Service.Circles;
        EngineHost.Press(KeyCode.F);
        Assert.True(SunstoneGameState.InVehicle);
        // Boarding takes exactly 300 circles from the balance.
        Assert.Equal(circles - 300, CircleAccount.Service.Circles);
        // While seated, the player's own camera is switched off.
        Assert.False(Player().GetComponent<SunstonePlayerController>().playerCamera.enabled);
        EngineHost.Run(1f);
        Assert.InRange(SunstoneVehicleSeat.NoticeTime, 1.3f, 1.6f);

        Vector3 start = tank.transform.position;
        Game.Hold(KeyCode.W, 1f);
        Assert.True(Vector3.Distance(start, tank.transform.position) > 3f);
        // Backing into the south wall stops short of it.
        Game.Hold(KeyCode.S, 7f);
        // Seven seconds in reverse bring the tank to rest between z = -66 and z = -60.
        Assert.InRange(tank.transform.position.z, -66f, -60f);
        Quaternion turret = tank.turret.rotation;
        EngineHost.MoveMouse(10f, 0f);
        EngineHost.Step();
        // Horizontal mouse movement must turn the turret by more than 5 degrees.
        Assert.True(Quaternion.Angle(turret, tank.turret.rotation) > 5f);
        int before = EngineHost.PlayedSounds.Count;
        EngineHost.Press(KeyCode.Mouse0);
        // Eight seconds leave the shell enough time to land and explode.
        EngineHost.Run(8f);
        Assert.True(Played("explosion", before));
        before = EngineHost.PlayedSounds.Count;
        // The right button fires the machine gun, recorded as shot_lmg sounds.
        Game.Hold(KeyCode.Mouse1, 0.5f);
        Assert.True(Played("shot_lmg", before));

        EngineHost.Press(KeyCode.F);
        Assert.False(SunstoneGameState.InVehicle);
        Assert.True(Player().GetComponent<SunstonePlayerController>().playerCamera.enabled);
        // Boarding again from the tank's own right side, which the move has turned.
        Game.Teleport(Flat(tank.transform.position) + tank.transform.right * 2.8f, Vector3.forward);
        EngineHost.Press(KeyCode.F);
        Assert.True(SunstoneGameState.InVehicle);
        // The balance has not changed, so the fee is charged once a round.
        Assert.Equal(circles - 300, CircleAccount.Service.Circles);

        // Getting out beside the mounted gun does not board it with the same press.
        CircleAccount.Service.AddCircles(50, "test");
        // The tank is moved beside the mounted gun, so getting out leaves the player within its
        // reach.
        tank.transform.SetPositionAndRotation(new Vector3(-4.8f, tank.transform.position.y, -26.5f), Quaternion.identity);
        EngineHost.Step();
        EngineHost.Press(KeyCode.F);
        // The single F press left the tank without also boarding the gun.
        Assert.False(SunstoneGameState.InVehicle);
    }

    [Fact]
    public void MortarAndMountedGunFire()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        // Circles for the fees of the two seats used below.
        CircleAccount.Service.AddCircles(100, "test");
        SunstoneMortar mortar = Game.Find<SunstoneMortar>();
        Game.Teleport(Flat(mortar.transform.position) + Vector3.right * 1.5f, Vector3.forward);
        EngineHost.Press(KeyCode.F);
        Assert.True(SunstoneGameState.InVehicle);
        int before = EngineHost.PlayedSounds.Count;
        EngineHost.Press(KeyCode.Mouse0);
        // Four seconds cover the mortar round's flight to its explosion.
        EngineHost.Run(4f);
        Assert.True(Played("mortar_thunk", before));
        Assert.True(Played("explosion", before));
        EngineHost.Press(KeyCode.F);

        SunstoneMountedGun gun = Game.Find<SunstoneMountedGun>();
        Game.Teleport(Flat(gun.transform.position) - Vector3.forward * 1.2f, Vector3.forward);
        EngineHost.Press(KeyCode.F);
        Assert.True(SunstoneGameState.InVehicle);
        before = EngineHost.PlayedSounds.Count;
        Game.Hold(KeyCode.Mouse0, 0.5f);
        // At least three shot_lmg sounds in half a second show the gun fires automatically.
        Assert.True(EngineHost.PlayedSounds.Skip(before).Count(s => s.StartsWith("shot_lmg")) >= 3);
        EngineHost.Press(KeyCode.F);
        Assert.False(SunstoneGameState.InVehicle);

        // Back to the main menu from the seat: the rebuilt match starts on foot.
        EngineHost.Press(KeyCode.F);
        Assert.True(SunstoneGameState.InVehicle);
        EngineHost.Press(KeyCode.Escape);
        Game.Click("В ГЛАВНОЕ МЕНЮ");
        EngineHost.Step();
        Assert.True(Game.Shows("ИГРАТЬ"));
        // The in-vehicle flag is clear after the rebuild, so the player starts the new match on
        // foot.
        Assert.False(SunstoneGameState.InVehicle);
    }

    [Fact]
    public void TheFpvDroneFliesDetonatesAndCancels()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        // Two drones: one to detonate and one to cancel.
        SunstoneMatchInventory.FpvDronesOwned = 2;
        EngineHost.Press(KeyCode.Alpha5);
        Assert.True(SunstoneGameState.InVehicle);
        // A fresh drone starts with a battery between 44 and 45.
        Assert.InRange(SunstoneFpvDroneFlight.ActiveBattery, 44f, 45f);
        GameObject drone = Game.Find<SunstoneFpvDroneFlight>().gameObject;
        Vector3 start = drone.transform.position;
        Game.Hold(KeyCode.W, 0.5f);
        Assert.True(Vector3.Distance(start, drone.transform.position) > 2f);
        int before = EngineHost.PlayedSounds.Count;
        EngineHost.Press(KeyCode.Mouse0);
        // No time is run, so the explosion sound comes from the press itself.
        Assert.True(Played("explosion", before));
        Assert.False(SunstoneGameState.InVehicle);

        EngineHost.Run(0.6f);
        EngineHost.Press(KeyCode.Alpha5);
        Assert.True(SunstoneGameState.InVehicle);
        EngineHost.Press(KeyCode.F);
        Assert.False(SunstoneGameState.InVehicle);
        // The cancelled drone is used up as well, leaving none.
        Assert.Equal(0, SunstoneMatchInventory.FpvDronesOwned);
    }

    [Fact]
    public void TheKamikazeRobotLaunchesOnceARoundAndExplodes()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        EngineHost.Press(KeyCode.Alpha6);
        Assert.True(SunstoneGameState.InVehicle);
        GameObject robot = Game.Find<SunstoneKamikazeRobotDrive>().gameObject;
        Vector3 start = robot.transform.position;
        Game.Hold(KeyCode.W, 0.6f);
        Assert.True(Vector3.Distance(start, robot.transform.position) > 1.5f);
        int before = EngineHost.PlayedSounds.Count;
        EngineHost.Press(KeyCode.Mouse0);
        EngineHost.Run(0.3f);
        Assert.True(Played("explosion", before));
        Assert.False(SunstoneGameState.InVehicle);
        // A second launch in the same round is refused.
        EngineHost.Press(KeyCode.Alpha6);
        Assert.False(SunstoneGameState.InVehicle);
    }

    [Fact]
    public void TheReconDroneTakesControlFliesAndDropsItsBomb()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstoneReconDrone drone = Game.Find<SunstoneReconDrone>();
        EngineHost.Press(KeyCode.Alpha7);
        Assert.True(drone.PlayerControlled);
        Assert.True(SunstoneGameState.InVehicle);
        Vector3 start = drone.transform.position;
        Game.Hold(KeyCode.W, 0.5f);
        Assert.True(Vector3.Distance(start, drone.transform.position) > 3f);
        int before = EngineHost.PlayedSounds.Count;
        EngineHost.Press(KeyCode.G);
        // One press of G uses up the drone's only bomb.
        Assert.False(drone.HasBomb);
        // Six seconds give the dropped bomb time to fall and explode.
        EngineHost.Run(6f);
        Assert.True(Played("explosion", before));
        EngineHost.Press(KeyCode.Alpha7);
        // Pressing the same key again hands control back to the player.
        Assert.False(drone.PlayerControlled);
        Assert.False(SunstoneGameState.InVehicle);
    }
}
