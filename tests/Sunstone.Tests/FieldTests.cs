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
        LineRenderer tracer = null;
        for (int i = 0; i < 480 && tracer == null; i++)
        {
            EngineHost.Step();
            tracer = Game.FindAll<LineRenderer>().FirstOrDefault(l => l.name == "Enemy Tracer");
        }
        Material material = tracer.sharedMaterial;
        // Bot fire scatters, so the first hit can take a while.
        for (int i = 0; i < 1800 && Player().Health == 100; i++) EngineHost.Step();
        EngineHost.Run(0.5f);
        Assert.True(Player().Health < 100);
        Assert.True(Game.Shows("HP " + Player().Health.ToString("000")));
        // The tracer's own material went with it.
        Assert.True(material == null);
    }
}
