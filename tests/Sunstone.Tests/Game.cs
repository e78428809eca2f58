using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the player stand-in does, on a fresh data folder.</summary>
internal static class Game
{
    public static string Start(string scene, string dataPath = null)
    {
        dataPath ??= Path.Combine(Path.GetTempPath(), "sunstone-tests", Guid.NewGuid().ToString("N"));
        SunstoneGameState.UiOpen = SunstoneGameState.BuyPhase = SunstoneGameState.MatchStarted = SunstoneGameState.InVehicle = false;
        SunstoneInput.TouchActive = false;
        EngineHost.SetScenes("Assault", "Defuse", "Showcase");
        EngineHost.SetScreen(1280, 720);
        EngineHost.SetDataPath(dataPath);
        EngineHost.Boot(scene);
        EngineHost.Step();
        return dataPath;
    }

    public static bool Shows(string text) => EngineHost.Drawn.Any(d => d.text.Contains(text));

    public static void Click(string text)
    {
        var control = EngineHost.Drawn.First(d => d.text.Contains(text));
        EngineHost.Click(control.rect.center.x, control.rect.center.y);
    }

    /// <summary>From the main menu through the buy phase into the live round.</summary>
    public static SunstoneRoundManager PlayLive()
    {
        Click("ИГРАТЬ");
        EngineHost.Run(4.5f);
        return UnityEngine.Object.FindAnyObjectByType<SunstoneRoundManager>();
    }
}
