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

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Get(string url) => Http.GetStringAsync(url).Result;

    [Fact]
    public void ChangesMadeOfflineReachTheServerAndTheDailyTopComesFromIt()
    {
        int port = FreePort();
        string baseUrl = "http://127.0.0.1:" + port;
        Game.Start("Assault");
        CircleApiConfig config = ScriptableObject.CreateInstance<CircleApiConfig>();
        config.baseUrl = baseUrl;
        CircleApiAccountService account = new CircleApiAccountService(config);
        Game.PumpUntil(() => account.SyncStatus.StartsWith("оффлайн"));

        account.AddCircles(100, "match");
        Assert.True(account.TrySpendCircles(30, "seat"));
        Assert.False(account.TrySpendCircles(500, "too much"));
        Assert.Equal(70, account.Circles);

        WebApplication server = CircleServer.Build(new[] { "--urls", baseUrl });
        server.StartAsync().Wait();
        try
        {
            string accountUrl = baseUrl + "/v1/accounts/" + account.UserId;
            Game.PumpUntil(() => Get(accountUrl).Contains("\"circles\":70"));

            string day = DateTime.Now.ToString("yyyy-MM-dd");
            Http.PostAsync(baseUrl + "/v1/scores", new StringContent(
                "{\"userId\":\"other\",\"playerName\":\"Сокол\",\"score\":900,\"day\":\"" + day + "\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            account.SubmitDailyScore(640);
            Game.PumpUntil(() => account.GetDailyTop(10).Count == 2);
            Assert.Equal(new[] { "Сокол", "Оператор" }, account.GetDailyTop(10).Select(e => e.playerName));
            Assert.Contains("\"displayName\":\"Оператор\"", Get(accountUrl));
        }
        finally
        {
            server.StopAsync().Wait();
        }
    }

    [Fact]
    public void AFreshAccountTakesTheServersNameButARenameMadeHereStays()
    {
        int port = FreePort();
        string baseUrl = "http://127.0.0.1:" + port;
        Game.Start("Assault");
        CircleApiConfig config = ScriptableObject.CreateInstance<CircleApiConfig>();
        config.baseUrl = baseUrl;
        WebApplication server = CircleServer.Build(new[] { "--urls", baseUrl });
        server.StartAsync().Wait();
        try
        {
            string userId = new CircleLocalAccountService().UserId;
            Http.PostAsync(baseUrl + "/v1/scores", new StringContent(
                "{\"userId\":\"" + userId + "\",\"playerName\":\"Сокол\",\"score\":300,\"day\":\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            CircleApiAccountService fresh = new CircleApiAccountService(config);
            Game.PumpUntil(() => fresh.SyncStatus == "синхронизировано");
            Assert.Equal("Сокол", fresh.DisplayName);

            fresh.DisplayName = "Беркут";
            CircleApiAccountService restarted = new CircleApiAccountService(config);
            Game.PumpUntil(() => restarted.SyncStatus == "синхронизировано");
            Assert.Equal("Беркут", restarted.DisplayName);
        }
        finally
        {
            server.StopAsync().Wait();
        }
    }
}
