using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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

    public static SunstonePlayerHealth Player() => UnityEngine.Object.FindAnyObjectByType<SunstonePlayerHealth>();

    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

    public static T[] FindAll<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    public static DamageableTarget Bot(string name) => FindAll<DamageableTarget>().First(t => t.name == name);

    /// <summary>Moves the player as the game does, with the controller switched off for the move.</summary>
    public static void Teleport(Vector3 position, Vector3 facing)
    {
        CharacterController controller = Player().GetComponent<CharacterController>();
        controller.enabled = false;
        Player().transform.SetPositionAndRotation(position, Quaternion.LookRotation(facing));
        controller.enabled = true;
    }

    /// <summary>Keeps the bots from shooting and moving, so a test's own fight is not decided by them.</summary>
    public static void StopBots()
    {
        foreach (SunstoneEnemyShooter shooter in FindAll<SunstoneEnemyShooter>()) shooter.enabled = false;
        foreach (SunstoneBotAgent agent in FindAll<SunstoneBotAgent>()) agent.enabled = false;
        foreach (SunstoneTargetPatrol patrol in FindAll<SunstoneTargetPatrol>()) patrol.enabled = false;
        foreach (UnityEngine.AI.NavMeshAgent agent in FindAll<UnityEngine.AI.NavMeshAgent>()) agent.enabled = false;
    }

    /// <summary>Holds a key or mouse button for the given seconds.</summary>
    public static void Hold(KeyCode key, float seconds)
    {
        EngineHost.KeyDown(key);
        EngineHost.Run(seconds);
        EngineHost.KeyUp(key);
        EngineHost.Step();
    }

    /// <summary>Runs frames until the condition holds (the servers answer in wall time).</summary>
    public static void PumpUntil(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            EngineHost.Step();
            Thread.Sleep(1);
        }
        Assert.True(condition());
    }

    /// <summary>From the main menu through the buy phase into the live round.</summary>
    public static SunstoneRoundManager PlayLive()
    {
        Click("ИГРАТЬ");
        EngineHost.Run(4.5f);
        return UnityEngine.Object.FindAnyObjectByType<SunstoneRoundManager>();
    }
}
