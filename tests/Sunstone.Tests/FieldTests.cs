using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Walking, shooting, taking fire, pickups and the objective, on the Assault scene in a live round.</summary>
public class FieldTests
{
    private static SunstonePlayerHealth Player() => Game.Player();

    [Fact]
    public void HoldingWWalksOnTheGround()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Vector3 start = Player().transform.position;
        EngineHost.KeyDown(KeyCode.W);
        EngineHost.Run(1f);
        EngineHost.KeyUp(KeyCode.W);
        Vector3 end = Player().transform.position;
        Assert.True(Vector3.Distance(start, end) > 3f);
        Assert.InRange(end.y, -0.05f, 0.1f);
        Assert.True(Player().GetComponent<CharacterController>().isGrounded);
    }

    [Fact]
    public void BotsShootThePlayer()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.Teleport(new Vector3(0f, 0f, 10f), Vector3.forward);
        EngineHost.Run(8f);
        Assert.True(Player().Health < 100);
        Assert.True(Game.Shows("HP " + Player().Health.ToString("000")));
    }

    [Fact]
    public void AShotIntoABotHitsIt()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        DamageableTarget bot = Object.FindObjectsByType<DamageableTarget>(FindObjectsSortMode.None).First(t => t.name == "Enemy 01");
        Vector3 at = bot.transform.position - Vector3.forward * 6f;
        Game.Teleport(at, bot.transform.position - at);
        SunstoneMatchManager match = Object.FindAnyObjectByType<SunstoneMatchManager>();
        EngineHost.KeyDown(KeyCode.Mouse0);
        EngineHost.Run(0.5f);
        EngineHost.KeyUp(KeyCode.Mouse0);
        EngineHost.Step();
        Assert.True(match.ShotsFired > 0);
        Assert.True(match.Hits > 0);
    }

    [Fact]
    public void WalkingIntoTheHealthPickupHeals()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        Player().ApplyDamage(50, Vector3.zero, null);
        int hurt = Player().Health;
        SunstonePickup pickup = Object.FindObjectsByType<SunstonePickup>(FindObjectsSortMode.None).First(p => p.type == SunstonePickupType.Health);
        Game.Teleport(pickup.transform.position - Vector3.forward * 4f + Vector3.down * 0.5f, Vector3.forward);
        EngineHost.KeyDown(KeyCode.W);
        EngineHost.Run(1.5f);
        EngineHost.KeyUp(KeyCode.W);
        Assert.True(Player().Health > hurt);
    }

    [Fact]
    public void HoldingEInTheCoreFillsItsBar()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Game.StopBots();
        Game.Teleport(new Vector3(0f, 0f, 6f), Vector3.forward);
        EngineHost.Step();
        EngineHost.KeyDown(KeyCode.E);
        EngineHost.Run(2f);
        EngineHost.KeyUp(KeyCode.E);
        SunstoneObjective core = Object.FindAnyObjectByType<SunstoneObjective>();
        Assert.True(core.PlayerInZone);
        Assert.InRange(core.CaptureProgress01, 0.2f, 0.5f);
    }
}
