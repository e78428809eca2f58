/*
 * Tests a server-backed account that works offline, then syncs with a CircleServer started
 * in-process on a free loopback port. Each test boots the game first and then waits on
 * Game.PumpUntil, which steps frames until the server's wall-time answers arrive or twenty seconds
 * pass.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

public class AccountServerTests
{
    private static readonly HttpClient Http = new HttpClient();

    /// <summary>
    /// Port 0 lets the operating system choose an unused port. The port is read and the listener is
    /// released so the server can bind it later.
    /// </summary>
    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Get(string url) => Http.GetStringAsync(url).Result;

    /// <summary>Starts the game and returns an account config that points at a free port on this machine.</summary>
    private static CircleApiConfig StartWithServerAddress()
    {
        Game.Start("Assault");
        CircleApiConfig config = ScriptableObject.CreateInstance<CircleApiConfig>();
        // No server listens on this address yet, so an account built from this config starts
        // offline until a test starts one.
        config.baseUrl = "http://127.0.0.1:" + FreePort();
        return config;
    }

    /// <summary>Posts today's score straight to the server, as another copy of the game would.</summary>
    private static void PostScore(string baseUrl, string userId, string playerName, int score) =>
        Http.PostAsync(baseUrl + "/v1/scores", new StringContent(
            "{\"userId\":\"" + userId + "\",\"playerName\":\"" + playerName + "\",\"score\":" + score + ",\"day\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"}",
            Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    [Fact]
    public void ChangesMadeOfflineReachTheServerAndTheDailyTopComesFromIt()
    {
        CircleApiConfig config = StartWithServerAddress();
        string baseUrl = config.baseUrl;
        CircleApiAccountService account = new CircleApiAccountService(config);
        // Waits for the offline status, so the balance changes below are made with no server
        // reachable.
        Game.PumpUntil(() => account.SyncStatus.StartsWith("оффлайн"));

        account.AddCircles(100, "match");
        Assert.True(account.TrySpendCircles(30, "seat"));
        Assert.False(account.TrySpendCircles(500, "too much"));
        // 100 added minus 30 spent gives 70. The failed spend of 500 leaves the balance unchanged.
        Assert.Equal(70, account.Circles);

        WebApplication server = CircleServer.Build(new[] { "--urls", baseUrl });
        server.StartAsync().Wait();
        try
        {
            string accountUrl = baseUrl + "/v1/accounts/" + account.UserId;
            // Frames keep running until the account pushes its offline changes, shown when the
            // server reports 70 circles for this user.
            Game.PumpUntil(() => Get(accountUrl).Contains("\"circles\":70"));

            PostScore(baseUrl, "other", "Сокол", 900);
            account.SubmitDailyScore(640);
            Game.PumpUntil(() => account.GetDailyTop(10).Count == 2);
            // The top list comes back highest score first, so Сокол (900) ranks ahead of this
            // account's default name with 640.
            Assert.Equal(new[] { "Сокол", "Оператор" }, account.GetDailyTop(10).Select(e => e.playerName));
            Assert.Contains("\"displayName\":\"Оператор\"", Get(accountUrl));
        }
        finally
        {
            // The server is stopped even when an assertion fails, so its port and host are
            // released for later tests.
            server.StopAsync().Wait();
        }
    }

    [Fact]
    public void AFreshAccountTakesTheServersNameButARenameMadeHereStays()
    {
        CircleApiConfig config = StartWithServerAddress();
        WebApplication server = CircleServer.Build(new[] { "--urls", config.baseUrl });
        server.StartAsync().Wait();
        try
        {
            // The test relies on the local service giving the same user id that the API service
            // will use on this data folder, so the server already knows this user as Сокол.
            PostScore(config.baseUrl, new CircleLocalAccountService().UserId, "Сокол", 300);
            CircleApiAccountService fresh = new CircleApiAccountService(config);
            Game.PumpUntil(() => fresh.SyncStatus == "синхронизировано");
            Assert.Equal("Сокол", fresh.DisplayName);

            fresh.DisplayName = "Беркут";
            CircleApiAccountService restarted = new CircleApiAccountService(config);
            Game.PumpUntil(() => restarted.SyncStatus == "синхронизировано");
            // The rename made on the client outlives a restart, even though the server first held
            // the name Сокол.
            Assert.Equal("Беркут", restarted.DisplayName);
        }
        finally
        {
            server.StopAsync().Wait();
        }
    }
}
