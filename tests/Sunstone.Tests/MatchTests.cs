/*
 * Drives the Assault scene through whole rounds and checks the round manager's states, cash,
 * banners, match end, kill feed and chat. The helpers look up the round manager, match manager,
 * player and bots again on every call, because a scene reload replaces them. Kill and LoseRound
 * each step one frame so the round manager reacts before the asserts. A wait of 5.1 + 3.1 seconds
 * carries a finished round through its round-over pause and the next buy phase into live play.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Rounds, money, round ends, match end and rewards on the Assault scene.</summary>
public class MatchTests
{
    private static SunstoneRoundManager Rounds() => Object.FindAnyObjectByType<SunstoneRoundManager>();
    private static SunstoneMatchManager Match() => Object.FindAnyObjectByType<SunstoneMatchManager>();
    private static SunstonePlayerHealth Player() => Game.Player();
    private static DamageableTarget[] Bots() => Object.FindObjectsByType<DamageableTarget>(FindObjectsSortMode.None);

    private static void Kill(DamageableTarget bot, bool headshot)
    {
        // The damage call carries no headshot flag, so the hit is reported to the match first; the
        // money test expects 300 for a plain kill and 400 for a headshot kill.
        Match().RegisterHit(bot, headshot);
        bot.ApplyDamage(1000, bot.transform.position, Vector3.up, Player().gameObject);
        EngineHost.Step();
    }

    private static void LoseRound()
    {
        Player().ApplyDamage(1000, Vector3.zero, null);
        EngineHost.Step();
    }

    [Fact]
    public void RoundsGoBuyLiveAndOverWithTheirTimes()
    {
        Game.Start("Assault");
        Game.Click("ИГРАТЬ");
        SunstoneRoundManager rounds = Rounds();
        // The first buy phase starts at about 4 seconds, and the 3.9 and 0.2 second runs below
        // fall on either side of that boundary.
        Assert.Equal(4f, rounds.StateTimer, 1);
        Assert.True(Game.Shows("BUY MENU"));
        EngineHost.Run(3.9f);
        Assert.Equal(SunstoneRoundState.Buy, rounds.State);
        EngineHost.Run(0.2f);
        Assert.Equal(SunstoneRoundState.Live, rounds.State);
        Assert.False(SunstoneGameState.BuyPhase);

        LoseRound();
        Assert.Equal(SunstoneRoundState.RoundOver, rounds.State);
        // A finished round rests 5 seconds, then round 2 opens with a buy phase of about 3 seconds
        // and the player alive again.
        EngineHost.Run(5.1f);
        Assert.Equal(SunstoneRoundState.Buy, rounds.State);
        Assert.Equal(2, rounds.RoundIndex);
        Assert.Equal(3f, rounds.StateTimer, 0);
        Assert.True(Player().IsAlive);
    }

    [Fact]
    public void MoneyFollowsKillsHeadshotsWinsLossesAndTheCap()
    {
        Game.Start("Assault");
        SunstoneRoundManager rounds = Game.PlayLive();
        Assert.Equal(800, rounds.Cash);
        DamageableTarget[] bots = Bots();
        Kill(bots[0], false);
        Assert.Equal(1100, rounds.Cash);
        Kill(bots[1], true);
        Assert.Equal(1500, rounds.Cash);

        // Cash traced: 800 at the start, a plain kill gives 1100, a headshot kill 1500, the first
        // loss pays 900 for 2400 and the second loss 1100 for 3500.
        LoseRound();
        Assert.Equal(2400, rounds.Cash);
        EngineHost.Run(5.1f + 3.1f);
        LoseRound();
        Assert.Equal(3500, rounds.Cash);
        EngineHost.Run(5.1f + 3.1f);
        // All eight bots stand again in the third round, so clearing them pays 8 × 300 and the win
        // adds 1500, which gives 7400.
        foreach (DamageableTarget bot in Bots().Where(b => b.IsAlive)) Kill(bot, false);
        Assert.Equal(SunstoneRoundState.RoundOver, rounds.State);
        Assert.Equal(3500 + 8 * 300 + 1500, rounds.Cash);

        rounds.AddCash(20000);
        Assert.Equal(16000, rounds.Cash);
    }

    [Fact]
    public void AssaultRoundsEndOnEliminationCoreDeathAndTimeout()
    {
        Game.Start("Assault");
        Rounds().roundTimeLimit = 3f;
        SunstoneRoundManager rounds = Game.PlayLive();

        foreach (DamageableTarget bot in Bots()) Kill(bot, false);
        Assert.Equal(1, rounds.RoundWins);
        Assert.Contains("КОМАНДА ПРОТИВНИКА УНИЧТОЖЕНА", rounds.RoundBanner);
        EngineHost.Run(5.1f + 3.1f);

        Game.StopBots();
        // The live round began under the 3 second limit, so both the limit and the running clock
        // go back to 150 seconds, leaving time for the 6.2 second hold on E.
        rounds.roundTimeLimit = 150f;
        Match().ResetRoundClock(150f);
        Game.Teleport(new Vector3(0f, 0f, 6f), Vector3.forward);
        int cash = rounds.Cash;
        int score = Match().Score;
        EngineHost.KeyDown(KeyCode.E);
        EngineHost.Run(6.2f);
        EngineHost.KeyUp(KeyCode.E);
        Assert.Equal(2, rounds.RoundWins);
        Assert.Contains("ЯДРО ЗАХВАЧЕНО", rounds.RoundBanner);
        // Capturing pays 500 on top of the 1500 round win bonus.
        Assert.Equal(cash + 500 + 1500, rounds.Cash);
        Assert.True(Match().Score >= score + 900);
        EngineHost.Run(5.1f + 3.1f);

        LoseRound();
        Assert.Equal(1, rounds.RoundLosses);
        Assert.Contains("ВЫ ПОГИБЛИ", rounds.RoundBanner);
        // The new limit applies to the next round, which then runs out after 3 seconds; the bots
        // are stopped, so it ends by timeout and not by the player's death.
        rounds.roundTimeLimit = 3f;
        EngineHost.Run(5.1f + 3.1f);

        Game.StopBots();
        EngineHost.Run(3.2f);
        Assert.Equal(2, rounds.RoundLosses);
        Assert.Contains("ВРЕМЯ ВЫШЛО", rounds.RoundBanner);
    }

    [Fact]
    public void LosingFiveRoundsEndsTheMatchWithRewardsAndPlayAgainReloads()
    {
        Game.Start("Assault");
        int matchesBefore = CircleAccount.Service.MatchesPlayed;
        SunstoneRoundManager rounds = Game.PlayLive();
        for (int i = 0; i < 5; i++)
        {
            LoseRound();
            EngineHost.Run(5.1f + 3.1f);
        }
        Assert.Equal(SunstoneRoundState.MatchOver, rounds.State);
        Assert.True(Game.Shows("ПОРАЖЕНИЕ"));
        Assert.True(Game.Shows("Счёт матча: 0:5"));
        Assert.True(Game.Shows("ТОП-10 ДНЯ"));
        Assert.Equal(matchesBefore + 1, CircleAccount.Service.MatchesPlayed);
        Assert.True(CircleAccount.Service.GetDailyTop(10).Count > 0);

        Game.Click("ИГРАТЬ СНОВА");
        EngineHost.Step();
        // Play again reloads the scene: the old manager is destroyed, so Unity's == reports it as
        // null, and the new one has not begun a round yet.
        Assert.True(rounds == null);
        Assert.Equal(0, Rounds().RoundIndex);
    }

    [Fact]
    public void KillFeedShowsKillsAndDeaths()
    {
        Game.Start("Assault");
        Game.PlayLive();
        Kill(Bots().First(b => b.name == "Enemy 03"), false);
        Assert.True(Game.Shows("▶  03"));
        LoseRound();
        EngineHost.Step();
        Assert.True(Game.Shows("Противник  ▶"));
    }

    [Fact]
    public void ChatSendsTypedLinesAndAlliesSometimesAnswer()
    {
        Game.Start("Assault");
        Game.PlayLive();
        bool answered = false;
        // Allies answer only sometimes, so up to 20 lines are sent, each followed by 3.1 seconds
        // to wait for a reply.
        for (int i = 0; i < 20 && !answered; i++)
        {
            EngineHost.Press(KeyCode.Return);
            Assert.True(SunstoneGameState.UiOpen);
            EngineHost.Type("прикрой " + i);
            EngineHost.Press(KeyCode.Return);
            Assert.True(Game.Shows("прикрой " + i));
            EngineHost.Run(3.1f);
            answered = Game.Shows("Союзник");
        }
        Assert.True(answered);

        EngineHost.Press(KeyCode.Return);
        EngineHost.Type("не отправится");
        // Escape closes the chat field without sending the typed line.
        EngineHost.Press(KeyCode.Escape);
        Assert.False(SunstoneGameState.UiOpen);
        Assert.False(Game.Shows("не отправится"));
    }
}
