// Stand-in for the Circle account server: keeps accounts, XP, artifacts, friends and daily scores in memory and answers what the game's CircleApi sends.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class CircleServer
{
    public sealed class Account
    {
        public int circles { get; set; }
        public int playerXp { get; set; }
        public string displayName { get; set; } = "";
        public Dictionary<string, int> weaponXp { get; } = new Dictionary<string, int>();
        public List<ArtifactRequest> artifacts { get; } = new List<ArtifactRequest>();
        public List<string> friends { get; } = new List<string>();
    }

    public sealed record AmountRequest(int amount, string reason);
    public sealed record XpRequest(int playerXp, string weaponName, int weaponXp);
    public sealed record ArtifactRequest(string id, string title, string rarity, string obtainedAt);
    public sealed record FriendRequest(string name);
    public sealed record ScoreRequest(string userId, string playerName, int score, string day);

    public static int Main(string[] args)
    {
        Build(args).Run();
        return 0;
    }

    /// <summary>The server on the address given with --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        // day -> user id -> (name, best score)
        Dictionary<string, Dictionary<string, (string name, int score)>> scores = new Dictionary<string, Dictionary<string, (string, int)>>();
        object gate = new object();

        Account Get(string id)
        {
            if (!accounts.TryGetValue(id, out Account account)) accounts[id] = account = new Account();
            return account;
        }

        app.MapGet("/v1/accounts/{id}", (string id) =>
        {
            lock (gate)
            {
                Account a = Get(id);
                return Results.Json(new { a.circles, a.playerXp, a.displayName, a.weaponXp, a.artifacts, a.friends });
            }
        });

        app.MapPost("/v1/accounts/{id}/spend", (string id, AmountRequest body) =>
        {
            lock (gate)
            {
                Account a = Get(id);
                if (body.amount < 0 || body.amount > a.circles) return Results.Conflict(new { error = "not enough circles", a.circles });
                a.circles -= body.amount;
                return Results.Json(new { a.circles });
            }
        });

        app.MapPost("/v1/accounts/{id}/earn", (string id, AmountRequest body) =>
        {
            lock (gate)
            {
                Account a = Get(id);
                a.circles = Math.Max(0, a.circles + body.amount);
                return Results.Json(new { a.circles });
            }
        });

        app.MapPost("/v1/accounts/{id}/xp", (string id, XpRequest body) =>
        {
            lock (gate)
            {
                Account a = Get(id);
                a.playerXp = Math.Max(0, a.playerXp + body.playerXp);
                if (!string.IsNullOrEmpty(body.weaponName))
                {
                    a.weaponXp.TryGetValue(body.weaponName, out int xp);
                    a.weaponXp[body.weaponName] = Math.Max(0, xp + body.weaponXp);
                }
                return Results.Json(new { a.playerXp });
            }
        });

        app.MapPost("/v1/accounts/{id}/artifacts", (string id, ArtifactRequest body) =>
        {
            lock (gate)
            {
                Get(id).artifacts.Add(body);
                return Results.Json(new { count = Get(id).artifacts.Count });
            }
        });

        app.MapPost("/v1/accounts/{id}/friends", (string id, FriendRequest body) =>
        {
            lock (gate)
            {
                Account a = Get(id);
                if (string.IsNullOrWhiteSpace(body.name)) return Results.BadRequest(new { error = "empty name" });
                if (!a.friends.Contains(body.name)) a.friends.Add(body.name);
                return Results.Json(new { a.friends });
            }
        });

        app.MapPost("/v1/scores", (ScoreRequest body) =>
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(body.userId) || string.IsNullOrEmpty(body.day)) return Results.BadRequest(new { error = "userId and day are required" });
                if (!string.IsNullOrWhiteSpace(body.playerName)) Get(body.userId).displayName = body.playerName;
                if (!scores.TryGetValue(body.day, out var day)) scores[body.day] = day = new Dictionary<string, (string, int)>();
                int best = day.TryGetValue(body.userId, out var entry) ? Math.Max(entry.score, body.score) : body.score;
                day[body.userId] = (body.playerName, best);
                return Results.Json(new { score = best });
            }
        });

        app.MapGet("/v1/leaderboard/daily", (string day) =>
        {
            lock (gate)
            {
                var entries = scores.TryGetValue(day ?? "", out var board)
                    ? board.Values.OrderByDescending(e => e.score).Select(e => new { playerName = e.name, e.score }).ToList()
                    : new[] { new { playerName = "", score = 0 } }.Take(0).ToList();
                return Results.Json(new { day, entries });
            }
        });

        return app;
    }
}
