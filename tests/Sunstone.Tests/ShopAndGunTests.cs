/*
 * Plays the shop, guns, melee keys and grenades on the Assault scene through simulated clicks and
 * keys. FaceBot puts the player a set distance south of a named bot, with the eye level with its
 * head hitbox. This lets the gun, headshot, RPG and grenade tests aim without turning. Counts of
 * sounds, cash, circles and ammo taken before and after each action show what it did.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>The shop, guns, melee and grenades on the Assault scene.</summary>
public class ShopAndGunTests
{
    private static void ClickExact(string text)
    {
        // Picks the first drawn control whose label is exactly the text and clicks its centre.
        var control = EngineHost.Drawn.First(d => d.text == text);
        EngineHost.Click(control.rect.center.x, control.rect.center.y);
    }

    private static SunstoneWeapon Weapon() => Game.Find<SunstoneWeapon>();

    /// <summary>
    /// Stands the player a few metres south of a bot, facing its head: the eye (1.62 m above the
    /// feet) level with the head sphere, whatever height the bot stands at.
    /// </summary>
    private static DamageableTarget FaceBot(string name, float distance)
    {
        DamageableTarget bot = Game.Bot(name);
        // Example: a head hitbox at (3, 1.8, 10) with distance 8 puts the feet at (3, 0.18, 2),
        // facing +z.
        Game.Teleport(bot.GetComponentInChildren<SunstoneHitbox>().transform.position - new Vector3(0f, 1.62f, distance), Vector3.forward);
        EngineHost.Step();
        return bot;
    }

    [Fact]
    public void ShopBuysWeaponsGearAndSkinsAndRefusesWhatCannotBePaid()
    {
        Game.Start("Assault");
        Game.Click("ИГРАТЬ");
        SunstoneRoundManager rounds = Game.Find<SunstoneRoundManager>();
        ClickExact("BUY");
        // The first BUY fails on the starting 800 cash.
        Assert.True(Game.Shows("Not enough cash"));
        Assert.Equal(800, rounds.Cash);

        rounds.AddCash(5000);
        int clicks = EngineHost.PlayedSounds.Count(s => s == "click");
        // With 5800 cash the SMG costs 1500, which leaves 4300. XP then costs 950 (3350 left) and
        // armour 650 (2700 left).
        ClickExact("BUY");
        Assert.Equal("Kestrel SMG", Weapon().CurrentWeaponName);
        EngineHost.Step();
        Assert.True(EngineHost.PlayedSounds.Count(s => s == "click") > clicks);
        Assert.Equal(4300, rounds.Cash);
        int xp = CircleAccount.Service.GetWeaponXp("Kestrel SMG");
        Game.Click("+XP $950");
        Assert.Equal(3350, rounds.Cash);
        Assert.True(CircleAccount.Service.GetWeaponXp("Kestrel SMG") > xp);
        ClickExact("Desert");
        Assert.Equal("Graphite", SunstoneWeaponSkinState.SkinName(SunstoneWeaponSkinState.GetSkin("Kestrel SMG")));
        Game.Click("Armor +75");
        Assert.Equal(2700, rounds.Cash);
        Assert.Equal(75, Game.Player().Armor);

        // The 130 circles pay for the RPG and one FPV drone together.
        CircleAccount.Service.AddCircles(130, "test");
        int circles = CircleAccount.Service.Circles;
        Game.Click("Molot RPG");
        Assert.True(SunstoneMatchInventory.RpgOwned);
        Game.Click("FPV Drone");
        Assert.Equal(1, SunstoneMatchInventory.FpvDronesOwned);
        Assert.Equal(circles - 130, CircleAccount.Service.Circles);
        int played = EngineHost.PlayedSounds.Count(s => s == "buy_fail");
        // Clicking an owned item again shows no shortage message and plays no buy_fail.
        Game.Click("Molot RPG    OWNED");
        Assert.False(Game.Shows("Not enough currency"));
        Assert.Equal(played, EngineHost.PlayedSounds.Count(s => s == "buy_fail"));

        Game.Click("READY");
        Assert.False(Game.Shows("BUY MENU"));
        EngineHost.Press(KeyCode.B);
        Assert.True(Game.Shows("BUY MENU"));
        EngineHost.Press(KeyCode.B);
        // Four seconds end the buy phase; then slot 3 holds the RPG and slot 2 the sidearm.
        EngineHost.Run(4f);
        EngineHost.Press(KeyCode.Alpha3);
        Assert.Contains("RPG", Weapon().CurrentWeaponName);
        EngineHost.Press(KeyCode.Alpha2);
        Assert.Contains("Sidearm", Weapon().CurrentWeaponName);
    }

    [Fact]
    public void GunsFireReloadAimAndHitHeadsHarder()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstoneWeapon weapon = Weapon();
        SunstoneMatchManager match = Game.Find<SunstoneMatchManager>();
        DamageableTarget bot = FaceBot("Enemy 01", 8f);
        // 0.3 seconds of fire at 8 m spends between 1 and 10 of the 30 rounds and lands at least
        // one headshot.
        Game.Hold(KeyCode.Mouse0, 0.3f);
        Assert.InRange(weapon.CurrentAmmo, 20, 29);
        Assert.True(match.Hits > 0);
        Assert.True(match.Headshots > 0);
        Assert.True(bot.CurrentHealth < bot.maxHealth);

        int reserve = weapon.CurrentReserve;
        // A reload takes exactly the spent rounds from the reserve.
        int spent = 30 - weapon.CurrentAmmo;
        EngineHost.Press(KeyCode.R);
        EngineHost.Run(2f);
        Assert.Equal(30, weapon.CurrentAmmo);
        Assert.Equal(reserve - spent, weapon.CurrentReserve);

        Camera view = Game.Player().GetComponent<SunstonePlayerController>().playerCamera;
        float fov = view.fieldOfView;
        Game.Hold(KeyCode.Mouse1, 0.5f);
        EngineHost.KeyDown(KeyCode.Mouse1);
        EngineHost.Run(0.5f);
        // Holding the right button narrows the field of view.
        Assert.True(view.fieldOfView < fov);
        EngineHost.KeyUp(KeyCode.Mouse1);
        EngineHost.Press(KeyCode.Alpha2);
        Assert.Contains("Sidearm", weapon.CurrentWeaponName);
        EngineHost.Press(KeyCode.Alpha1);
        Assert.Equal("VX-9 Rifle", weapon.CurrentWeaponName);
    }

    [Fact]
    public void AKillingHeadshotPaysTheHeadshotBonusAndIsMarkedInTheFeed()
    {
        Game.Start("Assault");
        SunstoneRoundManager rounds = Game.PlayLive();
        Game.StopBots();
        DamageableTarget bot = FaceBot("Enemy 01", 8f);
        // The bot is left at 1 health, so a single shot kills it. The kill pays 400, the headshot
        // rate, and the feed shows the ☠ mark.
        bot.ApplyDamage(bot.CurrentHealth - 1, bot.transform.position, Vector3.up, null);
        int cash = rounds.Cash;
        EngineHost.Press(KeyCode.Mouse0);
        Assert.False(bot.IsAlive);
        Assert.Equal(cash + 400, rounds.Cash);
        Assert.True(Game.Shows("☠ "));
    }

    [Fact]
    public void TheRpgFiresAProjectileWhoseBlastHurtsBots()
    {
        Game.Start("Assault");
        Game.Click("ИГРАТЬ");
        CircleAccount.Service.AddCircles(100, "test");
        Game.Click("Molot RPG");
        // 4.5 seconds carry the buy phase into live play. The RPG is drawn with slot 3 and gets
        // half a second before it fires.
        EngineHost.Run(4.5f);
        Game.StopBots();
        DamageableTarget bot = FaceBot("Enemy 01", 14f);
        EngineHost.Press(KeyCode.Alpha3);
        EngineHost.Run(0.5f);
        EngineHost.Press(KeyCode.Mouse0);
        EngineHost.Run(2f);
        // The blast either killed the bot or hurt it.
        Assert.False(bot.IsAlive && bot.CurrentHealth == bot.maxHealth);
        Assert.Contains(EngineHost.PlayedSounds, s => s.StartsWith("explosion"));
    }

    [Fact]
    public void KnifeFromBehindBackstabs()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        EngineHost.Press(KeyCode.Alpha4);
        Assert.True(SunstoneMelee.KnifeEquipped);
        DamageableTarget bot = Game.Bot("Enemy 01");
        // The player stands 1.3 m behind the bot, facing the way it faces, and a knife stab there
        // takes 78 health.
        Vector3 behind = bot.transform.position - bot.transform.forward * 1.3f;
        Game.Teleport(behind, bot.transform.forward);
        EngineHost.Press(KeyCode.Mouse0);
        EngineHost.Run(0.4f);
        Assert.Equal(bot.maxHealth - 78, bot.CurrentHealth);

        // The second Alpha4 press puts the knife away. Q from 1.3 m in front, facing the bot, then
        // takes 18 health.
        EngineHost.Press(KeyCode.Alpha4);
        Assert.False(SunstoneMelee.KnifeEquipped);
        DamageableTarget other = Game.Bot("Enemy 02");
        Vector3 front = other.transform.position + other.transform.forward * 1.3f;
        Game.Teleport(front, -other.transform.forward);
        EngineHost.Press(KeyCode.Q);
        EngineHost.Run(0.4f);
        Assert.Equal(other.maxHealth - 18, other.CurrentHealth);
    }

    [Fact]
    public void GrenadesExplodeBlindAndSmokeAndRefillEachRound()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        SunstoneGrenadeThrower thrower = Game.Find<SunstoneGrenadeThrower>();
        DamageableTarget bot = FaceBot("Enemy 01", 12f);
        int clicks = EngineHost.PlayedSounds.Count(s => s == "click");
        EngineHost.Press(KeyCode.G);
        EngineHost.Run(3f);
        // Between 1 and 8 click sounds play in the 3 seconds after the frag throw, and one frag is
        // left.
        Assert.InRange(EngineHost.PlayedSounds.Count(s => s == "click") - clicks, 1, 8);
        Assert.Equal(1, thrower.fragCount);
        Assert.True(bot.CurrentHealth < bot.maxHealth);

        DamageableTarget watcher = FaceBot("Enemy 05", 12f);
        SunstoneEnemyShooter eyes = watcher.GetComponent<SunstoneEnemyShooter>();
        // The watching bot deals zero damage, so it cannot hurt the player while the flash is
        // tested.
        eyes.damage = 0;
        eyes.enabled = true;
        EngineHost.Run(1f);
        Assert.True(eyes.PlayerVisible);
        EngineHost.Press(KeyCode.H);
        EngineHost.Run(2.5f);
        // 2.5 seconds after the flash from H, the bot no longer sees the player.
        Assert.False(eyes.PlayerVisible);

        EngineHost.Press(KeyCode.J);
        EngineHost.Run(2.5f);
        Vector3 cloud = GameObject.Find("Smoke Cloud").transform.position;
        // The smoke from J blocks an 8 m line through the cloud's centre and uses up the last
        // smoke.
        Assert.True(SunstoneSmokeVolume.BlocksLine(cloud - Vector3.right * 4f, cloud + Vector3.right * 4f));
        Assert.Equal(0, thrower.smokeCount);

        // The player's death ends the round. 5.2 seconds later the next round has refilled the
        // grenades to 2 frag, 1 flash and 1 smoke.
        Game.Player().ApplyDamage(1000, Vector3.zero, null);
        EngineHost.Run(5.2f);
        Assert.Equal(2, thrower.fragCount);
        Assert.Equal(1, thrower.flashCount);
        Assert.Equal(1, thrower.smokeCount);
    }
}
