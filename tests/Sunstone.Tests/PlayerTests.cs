/*
 * Checks player health and armour, and the deaths the match records. It then checks the touch
 * layer of SunstoneInput, with its one-frame presses and its touch-only holds.
 */
using StandIn;
using UnityEngine;
using Xunit;

public class PlayerTests
{
    [Fact]
    public void ArmourTakesPartOfTheHitAndDeathIsReportedToTheMatch()
    {
        Game.Start("Assault");
        SunstonePlayerHealth health = Object.FindAnyObjectByType<SunstonePlayerHealth>();
        SunstoneMatchManager match = Object.FindAnyObjectByType<SunstoneMatchManager>();
        // Armour is clamped to maxArmor.
        health.AddArmor(999);
        Assert.Equal(health.maxArmor, health.Armor);

        // A 40 point hit is expected to leave 80 armour and 80 health, while the match records all
        // 40 as damage taken.
        health.ApplyDamage(40, Vector3.zero, null);
        Assert.Equal(80, health.Armor);
        Assert.Equal(80, health.Health);
        Assert.True(health.DamageFlashTime > 0f);
        Assert.Equal(40, match.DamageTaken);

        health.ApplyDamage(500, Vector3.zero, null);
        Assert.False(health.IsAlive);
        Assert.Equal(1, match.PlayerDeaths);
        // Damage to a dead player does not count a second death.
        health.ApplyDamage(10, Vector3.zero, null);
        Assert.Equal(1, match.PlayerDeaths);

        health.Respawn();
        Assert.Equal(health.maxHealth, health.Health);
    }

    [Fact]
    public void TouchPressesLastOneFrameAndHoldsCountOnlyInTouchMode()
    {
        Game.Start("Assault");
        SunstoneInput.Press(KeyCode.R);
        Assert.True(SunstoneInput.GetKeyDown(KeyCode.R));
        Assert.True(SunstoneInput.GetKey(KeyCode.R));
        EngineHost.Step();
        Assert.False(SunstoneInput.GetKeyDown(KeyCode.R));

        // A touch hold is ignored until touch mode is on. Then the first read reports a press, and
        // one frame later only a hold.
        SunstoneInput.SetMouseHold(0, true);
        Assert.False(SunstoneInput.GetMouseButton(0));
        SunstoneInput.TouchActive = true;
        Assert.True(SunstoneInput.GetMouseButtonDown(0));
        EngineHost.Step();
        Assert.True(SunstoneInput.GetMouseButton(0));
        Assert.False(SunstoneInput.GetMouseButtonDown(0));
        SunstoneInput.SetMouseHold(0, false);
        Assert.False(SunstoneInput.GetMouseButton(0));

        SunstoneInput.SetMove(0.5f, 0f);
        // With the touch stick at 0.5 and D held, MoveX reads 1.
        EngineHost.KeyDown(KeyCode.D);
        Assert.Equal(1f, SunstoneInput.MoveX());
        EngineHost.KeyUp(KeyCode.D);
        // The touch input is static, so it is put back for later tests.
        SunstoneInput.SetMove(0f, 0f);
        SunstoneInput.TouchActive = false;
    }
}
