/*
 * Drives the game from the outside through Game and EngineHost calls and checks what appears on
 * screen, which objects exist and whether quitting was requested. Each test starts a named scene
 * and then feeds it input or simulated time.
 */
using StandIn;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainMenuShowsTitleButtonsAndProfileCard()
    {
        Game.Start("Assault");
        Assert.True(Game.Shows("SUNSTONE STRIKE"));
        foreach (string button in new[] { "ИГРАТЬ", "МУЛЬТИПЛЕЕР", "НАСТРОЙКИ", "ВЫХОД" }) Assert.True(Game.Shows(button), button);
        // The profile line must match exactly, six spaces included, up to the level label; the
        // level number itself is not checked.
        Assert.True(Game.Shows(CircleAccount.Service.DisplayName + "      " + CircleAccount.Service.Circles + " ◎      Уровень "));
        Assert.True(Game.Shows("Матчей: " + CircleAccount.Service.MatchesPlayed));
    }

    [Fact]
    public void PauseMainMenuButtonRebuildsTheScene()
    {
        Game.Start("Assault");
        SunstoneRoundManager rounds = Game.PlayLive();
        Assert.Equal(SunstoneRoundState.Live, rounds.State);
        EngineHost.Press(KeyCode.Escape);
        Assert.True(Game.Shows("ПАУЗА"));
        Game.Click("В ГЛАВНОЕ МЕНЮ");
        EngineHost.Step();
        // Unity's overloaded == makes a destroyed manager compare equal to null, so this confirms
        // the old scene's manager was destroyed.
        Assert.True(rounds == null);
        Assert.True(Game.Shows("ИГРАТЬ"));
        // The manager found here belongs to the rebuilt scene, so its round counter starts again
        // at zero.
        Assert.Equal(0, Object.FindAnyObjectByType<SunstoneRoundManager>().RoundIndex);
    }

    [Fact]
    public void ExitButtonQuits()
    {
        Game.Start("Assault");
        Game.Click("ВЫХОД");
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void ShowcaseBotsFireAndFall()
    {
        Game.Start("Showcase");
        Assert.Null(Object.FindAnyObjectByType<SunstonePlayerHealth>());
        DamageableTarget[] bots = Object.FindObjectsByType<DamageableTarget>(FindObjectsSortMode.None);
        Assert.Equal(12, bots.Length);
        SunstoneBotBattleShowcase showcase = Object.FindAnyObjectByType<SunstoneBotBattleShowcase>();
        bool someoneFell = false;
        // At most 20 half-second runs, 10 simulated seconds in all, ending early once any bot is
        // down.
        for (int i = 0; i < 20 && !someoneFell; i++)
        {
            EngineHost.Run(0.5f);
            someoneFell = System.Array.Exists(bots, b => !b.IsAlive);
        }
        Assert.True(showcase.ShotCount > 0);
        Assert.True(someoneFell);
    }
}
