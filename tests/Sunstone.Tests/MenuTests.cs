/*
 * Exercises the front end and HUD of the game: settings that survive a restart, the pause menu,
 * both sides of the Defuse mode, the HUD texts, the touch controls and the sound table. Each test
 * starts a scene with Game.Start and drives it only through simulated clicks, keys, touches and
 * frames from EngineHost. It then reads back the drawn labels or the state of components.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Settings, pause, the defuse mode, the HUDs, touch controls and sound.</summary>
public class MenuTests
{
    private static SunstonePlayerHealth Player() => Game.Player();

    /// <summary>
    /// The player keeps their current facing and is only moved.
    /// </summary>
    private static void Teleport(Vector3 position) => Game.Teleport(position, Game.Player().transform.forward);

    [Fact]
    public void SettingsAreSavedAndShownAfterARestart()
    {
        // Game.Start returns the saved data, which is passed back in below to restart with the
        // same save.
        string data = Game.Start("Assault");
        Game.Click("НАСТРОЙКИ");
        Game.Click("Оператор");
        // Eight backspaces clear the name field before the new name is typed.
        for (int i = 0; i < 8; i++) EngineHost.Press(KeyCode.Backspace);
        EngineHost.Type("Ястреб");
        var fovLabel = EngineHost.Drawn.First(d => d.text.StartsWith("Поле зрения"));
        // Clicks 180 pixels right of the field-of-view label, on its row; afterwards the test only
        // checks that the value no longer reads 74°.
        EngineHost.Click(fovLabel.rect.xMax + 180f, fovLabel.rect.y + 12f);
        Game.Click("ТЯЖЕЛО");
        Game.Click("Полный экран");
        Game.Click("СОХРАНИТЬ");
        Assert.Equal("Ястреб", CircleAccount.Service.DisplayName);

        Game.Start("Assault", data);
        Assert.True(Game.Shows("Ястреб"));
        Game.Click("НАСТРОЙКИ");
        Assert.True(Game.Shows("✖ Полный экран"));
        Assert.False(Game.Shows("Поле зрения: 74°"));
        Assert.Equal(SunstoneDifficultyMode.Hard, SunstoneDifficulty.CurrentMode);
    }

    [Fact]
    public void PauseContinuesAndOpensSettings()
    {
        Game.Start("Assault");
        Game.PlayLive();
        int ammo = Game.Find<SunstoneWeapon>().CurrentAmmo;
        EngineHost.Press(KeyCode.Escape);
        Game.Click("НАСТРОЙКИ");
        Assert.True(Game.Shows("СОХРАНИТЬ"));
        Game.Click("СОХРАНИТЬ");
        Game.Click("ПРОДОЛЖИТЬ");
        EngineHost.Step();
        Assert.Equal(ammo, Game.Find<SunstoneWeapon>().CurrentAmmo);
        // After continuing, the cursor is locked again and the ammo count is unchanged, so the
        // clicks through the menus fired no shot.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Game.Shows("ПАУЗА"));
    }

    [Fact]
    public void DefusePlayerPlantsAtSiteAndTheBarShowsTheDefuse()
    {
        Game.Start("Defuse");
        Game.PlayLive();
        SunstoneDefuseMatch defuse = Object.FindAnyObjectByType<SunstoneDefuseMatch>();
        Assert.Equal(SunstoneTeamId.Attackers, defuse.PlayerTeam);
        Assert.True(Game.Shows("ATTACKERS"));
        Assert.Equal(SunstoneBombState.Carried, defuse.BombState);
        Game.StopBots();

        // Site A at ground height.
        Teleport(new Vector3(defuse.SiteAPosition.x, 0f, defuse.SiteAPosition.z));
        EngineHost.KeyDown(KeyCode.E);
        // Holding E for 3.7 seconds plants the bomb. After the plant the action progress drops
        // back under one half, and the bomb timer starts near 40 seconds, which the HUD draws as "
        // A 40s".
        EngineHost.Run(3.7f);
        EngineHost.KeyUp(KeyCode.E);
        Assert.True(defuse.BombIsPlanted);
        Assert.Equal("A", defuse.SiteName);
        Assert.True(defuse.ActionProgress01 < 0.5f);
        Assert.InRange(defuse.BombSecondsRemaining, 39f, 40f);
        Assert.True(Game.Shows(" A 40s"));
    }

    [Fact]
    public void DefuseSidesSwapBotsPlantAndThePlayerDefuses()
    {
        Game.Start("Defuse");
        SunstoneRoundManager rounds = Object.FindAnyObjectByType<SunstoneRoundManager>();
        // Set before play starts. After the first round the player is on the Defenders side.
        rounds.maxRounds = 2;
        Game.PlayLive();
        SunstoneDefuseMatch defuse = Object.FindAnyObjectByType<SunstoneDefuseMatch>();
        // Lists the living bots of one team and leaves the player's own combatant out.
        SunstoneCombatant[] Team(SunstoneTeamId team) =>
            Object.FindObjectsByType<SunstoneCombatant>(FindObjectsSortMode.None).Where(c => !c.playerControlled && c.team == team && c.IsAlive).ToArray();
        foreach (SunstoneCombatant defender in Team(SunstoneTeamId.Defenders))
        {
            defender.GetComponent<DamageableTarget>().ApplyDamage(1000, defender.transform.position, Vector3.up, Player().gameObject);
        }
        EngineHost.Step();
        Assert.Equal(1, rounds.RoundWins);

        EngineHost.Run(5.1f + 3.1f);
        Assert.Equal(SunstoneTeamId.Defenders, defuse.PlayerTeam);
        Game.StopBots();
        Vector3 site = new Vector3(defuse.SiteAPosition.x, 0f, defuse.SiteAPosition.z);
        foreach (SunstoneCombatant attacker in Team(SunstoneTeamId.Attackers)) attacker.transform.position = site;
        // Attackers placed at the site plant by themselves; up to 600 frames are stepped until the
        // bomb is down.
        for (int i = 0; i < 600 && !defuse.BombIsPlanted; i++) EngineHost.Step();
        Assert.True(defuse.BombIsPlanted);

        // With every attacker down the planted bomb still counts. Standing by it defuses nothing
        // without E, and a teammate in sight does not take the player for a target.
        foreach (SunstoneCombatant attacker in Team(SunstoneTeamId.Attackers))
        {
            attacker.GetComponent<DamageableTarget>().ApplyDamage(1000, attacker.transform.position, Vector3.up, Player().gameObject);
        }
        SunstoneCombatant[] mates = Team(SunstoneTeamId.Defenders);
        // Every teammate is moved far off, so only the one placed below is near the player.
        foreach (SunstoneCombatant mate in mates) mate.transform.position = new Vector3(-40f, 0f, -50f);
        Teleport(defuse.DroppedBombPosition + Vector3.right);
        // This teammate stands 12 m behind the player with identity rotation, facing +z toward
        // them, and has its shooter enabled. PlayerVisible must stay false, because the player is
        // on its team.
        mates[0].transform.SetPositionAndRotation(Player().transform.position - Vector3.forward * 12f, Quaternion.identity);
        SunstoneEnemyShooter eyes = mates[0].GetComponent<SunstoneEnemyShooter>();
        eyes.enabled = true;
        EngineHost.Run(1f);
        Assert.Equal(SunstoneBombState.Planted, defuse.BombState);
        Assert.False(eyes.PlayerVisible);
        EngineHost.KeyDown(KeyCode.E);
        // After 2.5 seconds of holding E the defuse is still under way, 30 to 70 percent done. By
        // 5.2 seconds in all it has finished and won the round.
        EngineHost.Run(2.5f);
        Assert.Equal(SunstoneBombState.Defusing, defuse.BombState);
        Assert.InRange(defuse.ActionProgress01, 0.3f, 0.7f);
        EngineHost.Run(2.7f);
        EngineHost.KeyUp(KeyCode.E);
        Assert.Equal(2, rounds.RoundWins);
        Assert.Contains("BOMB DEFUSED", rounds.RoundBanner);
    }

    [Fact]
    public void HudsShowScoreAmmoHealthCashAndRound()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Assert.True(Game.Shows("Enemies 08"));
        Assert.True(Game.Shows("Ammo 30/30"));
        // Health is drawn with three digits, so 100 reads "HP 100" and 75 would read "HP 075".
        Assert.True(Game.Shows("HP " + Game.Player().Health.ToString("000")));
        Assert.True(Game.Shows("$800"));
        Assert.True(Game.Shows("Round 1"));
    }

    [Fact]
    public void TouchModeJoystickWalksAndTheRButtonReloads()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        // F9 switches to touch mode without opening the pause menu.
        EngineHost.Press(KeyCode.F9);
        Assert.True(SunstoneInput.TouchActive);
        Assert.False(Game.Shows("ПАУЗА"));
        var menu = EngineHost.Drawn.First(d => d.text == "ESC");
        // Finger 2 taps the drawn ESC button, with a began touch and an ended touch one frame
        // apart, and this opens the pause menu.
        EngineHost.Touch(2, menu.rect.center.x, menu.rect.center.y, TouchPhase.Began);
        EngineHost.Step();
        EngineHost.Touch(2, menu.rect.center.x, menu.rect.center.y, TouchPhase.Ended);
        EngineHost.Step();
        Assert.True(Game.Shows("ПАУЗА"));
        Game.Click("ПРОДОЛЖИТЬ");
        EngineHost.Step();
        Assert.False(Game.Shows("ПАУЗА"));

        Vector3 start = Player().transform.position;
        for (int i = 0; i < 40; i++)
        {
            // Finger 0 starts at (200, 600) and slides up 8 pixels a frame for ten frames, to y =
            // 520. It holds there for the other 30 frames, and the player must move more than 1.5
            // m.
            EngineHost.Touch(0, 200f, 600f - Mathf.Min(i, 10) * 8f, i == 0 ? TouchPhase.Began : TouchPhase.Moved);
            EngineHost.Step();
        }
        EngineHost.Touch(0, 200f, 520f, TouchPhase.Ended);
        EngineHost.Step();
        Assert.True(Vector3.Distance(start, Player().transform.position) > 1.5f);

        SunstoneWeapon weapon = Object.FindAnyObjectByType<SunstoneWeapon>();
        EngineHost.KeyDown(KeyCode.Mouse0);
        EngineHost.Run(0.4f);
        EngineHost.KeyUp(KeyCode.Mouse0);
        Assert.True(weapon.CurrentAmmo < 30);
        var reload = EngineHost.Drawn.First(d => d.text == "R");
        // Finger 1 taps the drawn R button, and two seconds later the magazine is full again.
        EngineHost.Touch(1, reload.rect.center.x, reload.rect.center.y, TouchPhase.Began);
        EngineHost.Step();
        EngineHost.Touch(1, reload.rect.center.x, reload.rect.center.y, TouchPhase.Ended);
        EngineHost.Run(2f);
        Assert.Equal(30, weapon.CurrentAmmo);
    }

    [Fact]
    public void EverySoundTheGamePlaysIsSynthesised()
    {
        string[] ids = { "shot_rifle", "shot_smg", "shot_dmr", "shot_lmg", "shot_enemy", "shot_rpg", "mortar_thunk", "reload", "empty", "click",
            "hit", "headshot", "knife_swing", "knife_hit", "punch_swing", "punch_hit", "pickup", "buy", "buy_fail", "player_hurt", "explosion",
            "bomb_beep", "bomb_beep_fast", "bomb_plant", "bomb_defuse", "round_start", "round_live", "round_win", "round_lose" };
        Game.Start("Assault");
        int before = EngineHost.PlayedSounds.Count;
        foreach (string id in ids) SunstoneAudio.Play2D(id);
        SunstoneAudio.PlayFootstep(Vector3.zero);
        // Each id and the footstep must add exactly one entry to the played sounds.
        Assert.Equal(ids.Length + 1, EngineHost.PlayedSounds.Count - before);
    }
}
