/*
 * Checks that a local account reloads its name, balance, progress, friends, artifacts and daily
 * scores when a new instance opens the same data folder.
 */
using Xunit;

public class AccountTests
{
    [Fact]
    public void LocalAccountIsKeptAcrossARestart()
    {
        Game.Start("Assault");
        CircleLocalAccountService account = new CircleLocalAccountService();
        Assert.Equal("Оператор", account.DisplayName);
        account.DisplayName = "Ястреб";
        // A blank name is ignored, so the name read back after restart is still Ястреб.
        account.DisplayName = "  ";
        account.AddCircles(120, "test");
        Assert.False(account.TrySpendCircles(500, "too much"));
        Assert.True(account.TrySpendCircles(20, "seat"));
        account.AddPlayerXp(1600);
        account.AddWeaponXp("VX-9 Rifle", 700);
        account.RegisterMatch(3);
        account.AddFriend("Сокол");
        account.AddArtifact(new CircleArtifact { id = "a1", title = "Ядро дрона", rarity = "rare" });
        account.SubmitDailyScore(300);
        account.SubmitDailyScore(900);

        CircleLocalAccountService restarted = new CircleLocalAccountService();
        Assert.Equal(account.UserId, restarted.UserId);
        Assert.Equal("Ястреб", restarted.DisplayName);
        // 120 added minus 20 spent gives 100. The refused spend of 500 took nothing.
        Assert.Equal(100, restarted.Circles);
        Assert.Equal(3, restarted.PlayerLevel);
        Assert.Equal(700, restarted.GetWeaponXp("VX-9 Rifle"));
        Assert.Equal(1, restarted.MatchesPlayed);
        Assert.Equal(new[] { "Сокол" }, restarted.Friends);
        Assert.Equal("Ядро дрона", restarted.Artifacts[0].title);
        var top = restarted.GetDailyTop(10);
        // Two submissions on the same day leave a single entry holding the higher score.
        Assert.Single(top);
        Assert.Equal(900, top[0].score);
    }
}
