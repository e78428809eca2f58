using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Клиент серверного API для аккаунта, друзей и лидерборда Центрального Круга.
///
/// Дизайн — оптимистичный: все операции сначала применяются в локальный
/// аккаунт (<see cref="CircleLocalAccountService"/>) — UI отвечает мгновенно,
/// даже если сервер не поднят. Затем изменения догоняются до сервера
/// фоновой корутиной, которая повторяет запрос при обрыве связи и
/// донастраивает локальный аккаунт значениями сервера.
/// </summary>
public sealed class CircleApiAccountService : ICircleAccountService
{
    public event Action Changed;
    public string SyncStatus { get; private set; } = "подключение...";

    private readonly CircleLocalAccountService local;
    private readonly CircleApiConfig config;
    private readonly SunstoneCircleSyncRunner runner;
    private List<CircleLeaderboardEntry> serverTop;
    private float serverTopFetchedAt = -999f;

    public CircleApiAccountService(CircleApiConfig config)
    {
        this.config = config;
        local = new CircleLocalAccountService();
        local.Changed += () => Changed?.Invoke();

        GameObject runnerObject = new GameObject("Circle API Sync");
        // The runner outlives scene loads, so queued syncs continue across scenes. Each service
        // instance creates its own runner.
        UnityEngine.Object.DontDestroyOnLoad(runnerObject);
        runnerObject.hideFlags = HideFlags.HideInHierarchy;
        runner = runnerObject.AddComponent<SunstoneCircleSyncRunner>();
        runner.Init(this, config);

        // The account fetch is started at construction. Until it returns, reads come from the
        // local account.
        runner.FetchAccount(OnServerAccount);
    }

    /// <summary>Идентификатор аккаунта: задан в конфиге или выдан локально.</summary>
    private string EffectiveUserId =>
        string.IsNullOrWhiteSpace(config.userId) ? local.UserId : config.userId;

    public string ResolvedUserId => EffectiveUserId;

    private void OnServerAccount(bool ok, int circles, int playerXp, string displayName)
    {
        if (!ok)
        {
            SyncStatus = "оффлайн (локальный кэш)";
            return;
        }

        // Server values are handed to the local account. Changed is raised here explicitly in
        // addition to local.Changed.
        local.AdoptServerState(circles, playerXp, displayName);
        SyncStatus = "синхронизировано";
        Changed?.Invoke();
    }

    internal void SetStatus(string status)
    {
        SyncStatus = status;
    }

    internal void SetServerTop(List<CircleLeaderboardEntry> top)
    {
        serverTop = top;
        serverTopFetchedAt = Time.realtimeSinceStartup;
        Changed?.Invoke();
    }

    // MARK: - ICircleAccountService (чтение — из локального отражения)

    public string UserId => EffectiveUserId;
    public string DisplayName { get => local.DisplayName; set => local.DisplayName = value; }
    public int Circles => local.Circles;
    public int PlayerXp => local.PlayerXp;
    public int PlayerLevel => local.PlayerLevel;
    public int MatchesPlayed => local.MatchesPlayed;
    public IReadOnlyList<CircleArtifact> Artifacts => local.Artifacts;
    public IReadOnlyList<string> Friends => local.Friends;

    // MARK: - ICircleAccountService (мутации — локально + очередь синхронизации)

    public bool TrySpendCircles(int amount, string reason)
    {
        // The server only receives spends that the local balance accepted.
        if (!local.TrySpendCircles(amount, reason)) return false;
        runner.Post($"/v1/accounts/{EffectiveUserId}/spend",
            $"{{\"amount\":{amount},\"reason\":\"{Escape(reason)}\"}}");
        return true;
    }

    public void AddCircles(int amount, string reason)
    {
        local.AddCircles(amount, reason);
        runner.Post($"/v1/accounts/{EffectiveUserId}/earn",
            $"{{\"amount\":{amount},\"reason\":\"{Escape(reason)}\"}}");
    }

    public void AddPlayerXp(int amount)
    {
        local.AddPlayerXp(amount);
        runner.Post($"/v1/accounts/{EffectiveUserId}/xp",
            $"{{\"playerXp\":{amount},\"weaponName\":\"\",\"weaponXp\":0}}");
    }

    public int GetWeaponXp(string weaponName) => local.GetWeaponXp(weaponName);

    public void AddWeaponXp(string weaponName, int amount)
    {
        // Опыт оружия копится пачкой раз в 20с, чтобы не заспамить сервер
        // на автоматическом огне; локальное отражение обновляется сразу.
        local.AddWeaponXp(weaponName, amount);
        runner.QueueWeaponXp(weaponName, amount, EffectiveUserId);
    }

    public void AddArtifact(CircleArtifact artifact)
    {
        local.AddArtifact(artifact);
        // The artifact goes to the local account before this check, but a null artifact is never
        // posted.
        if (artifact == null) return;
        runner.Post($"/v1/accounts/{EffectiveUserId}/artifacts",
            $"{{\"id\":\"{Escape(artifact.id)}\",\"title\":\"{Escape(artifact.title)}\",\"rarity\":\"{Escape(artifact.rarity)}\",\"obtainedAt\":\"{Escape(artifact.obtainedAt)}\"}}");
    }

    public void RegisterMatch(int kills) => local.RegisterMatch(kills);

    public void SubmitDailyScore(int score)
    {
        local.SubmitDailyScore(score);
        // The day is taken from local time, and the same string is used for the post and the
        // leaderboard fetch.
        string day = DateTime.Now.ToString("yyyy-MM-dd");
        runner.Post("/v1/scores",
            $"{{\"userId\":\"{Escape(EffectiveUserId)}\",\"playerName\":\"{Escape(DisplayName)}\",\"score\":{score},\"day\":\"{day}\"}}");
        runner.FetchLeaderboard(day);
    }

    public List<CircleLeaderboardEntry> GetDailyTop(int count)
    {
        // Серверный топ (его же видят другие игроки) действует ~2 минуты
        // после загрузки; обновляется при добавлении счёта.
        if (serverTop != null && Time.realtimeSinceStartup - serverTopFetchedAt < 120f)
        {
            // Entries are used in server order. Taking from the front assumes the server sorts by
            // score.
            int take = Mathf.Min(count, serverTop.Count);
            return serverTop.GetRange(0, take);
        }
        return local.GetDailyTop(count);
    }

    public void AddFriend(string name)
    {
        local.AddFriend(name);
        runner.Post($"/v1/accounts/{EffectiveUserId}/friends",
            $"{{\"name\":\"{Escape(name)}\"}}");
    }

    public void Save() => local.Save();

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. In the other order, the backslash added
    /// in front of each quote would be doubled again and the quote would close the JSON string.
    /// Control characters, which JSON strings cannot hold, become \u escapes. Null becomes an
    /// empty string.
    /// </summary>
    private static string Escape(string value) =>
        Regex.Replace((value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""),
            "[\\x00-\\x1f]", match => "\\u" + ((int)match.Value[0]).ToString("x4"));
}

/// <summary>
/// Фоновый раннер (переживает загрузку сцен): очередь POST-запросов с
/// повтором при обрыве сети и периодической досылкой накопленного опыта
/// оружия пачкой.
/// </summary>
public sealed class SunstoneCircleSyncRunner : MonoBehaviour
{
    private readonly Queue<(string path, string json)> queue = new Queue<(string path, string json)>();
    private readonly Dictionary<string, int> weaponXpBatch = new Dictionary<string, int>();

    private CircleApiAccountService owner;
    private CircleApiConfig config;
    private string weaponXpUserId;
    private float nextXpFlush;
    private bool busy;
    private int consecutiveFailures;

    public void Init(CircleApiAccountService owner, CircleApiConfig config)
    {
        this.owner = owner;
        this.config = config;
    }

    public void Post(string path, string json)
    {
        queue.Enqueue((path, json));
    }

    public void QueueWeaponXp(string weaponName, int amount, string userId)
    {
        weaponXpUserId = userId;
        weaponXpBatch.TryGetValue(weaponName, out int current);
        weaponXpBatch[weaponName] = current + amount;
    }

    public void FetchAccount(Action<bool, int, int, string> callback)
    {
        StartCoroutine(FetchAccountRoutine(callback));
    }

    public void FetchLeaderboard(string day)
    {
        StartCoroutine(FetchLeaderboardRoutine(day));
    }

    private void Update()
    {
        // nextXpFlush starts at 0, so the first batch is sent at once. After that, batches go out
        // at most every 20 s, and only when XP has accumulated.
        if (Time.realtimeSinceStartup >= nextXpFlush && weaponXpBatch.Count > 0)
        {
            nextXpFlush = Time.realtimeSinceStartup + 20f;
            foreach (KeyValuePair<string, int> entry in weaponXpBatch)
            {
                // Quotes in the weapon name are removed rather than escaped.
                string safeName = entry.Key.Replace("\"", "");
                Post($"/v1/accounts/{weaponXpUserId}/xp",
                    $"{{\"playerXp\":0,\"weaponName\":\"{safeName}\",\"weaponXp\":{entry.Value}}}");
            }
            weaponXpBatch.Clear();
        }

        // Only one request is in flight at a time, and each idle frame starts at most one.
        if (!busy && queue.Count > 0)
        {
            var (path, json) = queue.Dequeue();
            StartCoroutine(PostRoutine(path, json));
        }
    }

    private UnityWebRequest MakeRequest(string method, string path, string json)
    {
        // The paths begin with "/", so a trailing slash on baseUrl is trimmed to avoid a double
        // slash.
        UnityWebRequest request = new UnityWebRequest(config.baseUrl.TrimEnd('/') + path, method);
        if (json != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            request.SetRequestHeader("Content-Type", "application/json");
        }
        request.downloadHandler = new DownloadHandlerBuffer();
        // The Authorization header is sent only when a key is configured.
        if (!string.IsNullOrEmpty(config.apiKey))
        {
            request.SetRequestHeader("Authorization", "Bearer " + config.apiKey);
        }
        request.timeout = 8;
        return request;
    }

    private IEnumerator PostRoutine(string path, string json)
    {
        busy = true;
        using (UnityWebRequest request = MakeRequest("POST", path, json))
        {
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                consecutiveFailures = 0;
                // Each success overwrites any offline status that is still shown.
                owner.SetStatus("синхронизировано");
            }
            else
            {
                // Сеть недоступна — задержка растёт, запрос возвращается в
                // хвост очереди.
                consecutiveFailures++;
                // The wait grows by 5 s with each consecutive failure and stops growing at 30 s,
                // so the third failure in a row waits 15 s. A single success resets the count.
                owner.SetStatus($"оффлайн (повтор через {Mathf.Min(30, 5 * consecutiveFailures)} c)");
                // A failed request goes to the tail of the queue, so requests queued after it are
                // sent first and server order can differ from local order.
                queue.Enqueue((path, json));
                // busy stays true for the whole wait, so nothing else is sent until the wait ends.
                yield return new WaitForSecondsRealtime(Mathf.Min(30f, 5f * consecutiveFailures));
            }
        }
        busy = false;
    }

    private IEnumerator FetchAccountRoutine(Action<bool, int, int, string> callback)
    {
        // The ID is resolved when the request starts. A later change to the ID does not affect
        // this request.
        string userId = owner.ResolvedUserId;
        using (UnityWebRequest request = MakeRequest("GET", "/v1/accounts/" + userId, null))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                callback(false, 0, 0, null);
                yield break;
            }
            AccountResponse response = null;
            // JsonUtility leaves missing fields at their defaults, so an absent "circles" field
            // reads as 0.
            try { response = JsonUtility.FromJson<AccountResponse>(request.downloadHandler.text); }
            catch (Exception exception) { Debug.LogWarning("[CircleApi] Неожиданный ответ аккаунта: " + exception.Message); }
            if (response != null)
                callback(true, response.circles, response.playerXp, response.displayName);
            else
                callback(false, 0, 0, null);
        }
    }

    private IEnumerator FetchLeaderboardRoutine(string day)
    {
        // The score posted just before is queued; the top is fetched once it has been sent.
        while (busy || queue.Count > 0) yield return null;
        using (UnityWebRequest request = MakeRequest("GET", "/v1/leaderboard/daily?day=" + day, null))
        {
            yield return request.SendWebRequest();
            // On failure, the previous server top and its fetch time are kept.
            if (request.result != UnityWebRequest.Result.Success) yield break;
            try
            {
                LeaderboardResponse response = JsonUtility.FromJson<LeaderboardResponse>(request.downloadHandler.text);
                if (response?.entries != null)
                {
                    List<CircleLeaderboardEntry> top = new List<CircleLeaderboardEntry>();
                    foreach (LeaderboardEntryResponse entry in response.entries)
                        top.Add(new CircleLeaderboardEntry
                        {
                            day = day,
                            playerName = entry.playerName,
                            score = entry.score
                        });
                    owner.SetServerTop(top);
                }
            }
            catch (Exception exception) { Debug.LogWarning("[CircleApi] Неожиданный ответ лидерборда: " + exception.Message); }
        }
    }

    [Serializable]
    private class AccountResponse
    {
        public int circles;
        public int playerXp;
        public string displayName;
    }

    [Serializable]
    private class LeaderboardResponse
    {
        public LeaderboardEntryResponse[] entries;
    }

    [Serializable]
    private class LeaderboardEntryResponse
    {
        public string playerName;
        public int score;
    }
}

/// <summary>
/// Прогрессия Центрального Круга: уровни оружия и игрока, дроп артефактов.
/// </summary>
public static class SunstoneProgression
{
    public const int MaxWeaponLevel = 10;

    // MARK: - Опыт оружия

    public const int WeaponXpPerHit = 2;
    public const int WeaponXpPerKill = 60;
    public const int WeaponXpPerHeadshotKill = 90;

    /// <summary>
    /// Уровень по накопленному опыту: порог следующего уровня — 200 × (номерУровня).
    /// </summary>
    public static int WeaponLevel(int xp)
    {
        int level = 0;
        int threshold = 200;
        int remaining = xp;
        // The cost of each level grows by 200: 200, 400, 600, and so on. Level n needs 100·n·(n+1)
        // in total, so level 10 needs 11000. For example, 700 XP gives level 2 with 100 left over.
        // Negative XP gives level 0.
        while (level < MaxWeaponLevel && remaining >= threshold)
        {
            remaining -= threshold;
            level++;
            threshold = 200 * (level + 1);
        }
        return level;
    }

    public static int WeaponXpIntoLevel(int xp)
    {
        int level = 0;
        int threshold = 200;
        int remaining = xp;
        // This is the same loop as WeaponLevel but returns the remainder. At level 10, all XP
        // beyond 11000 stays in the remainder.
        while (level < MaxWeaponLevel && remaining >= threshold)
        {
            remaining -= threshold;
            level++;
            threshold = 200 * (level + 1);
        }
        return remaining;
    }

    public static int WeaponXpForNextLevel(int xp) => 200 * (WeaponLevel(xp) + 1);

    /// <summary>Точность растёт: +4% за уровень (предел x0.6, т.е. +67% точности).</summary>
    public static float SpreadMultiplier(string weaponName)
    {
        int level = WeaponLevel(CircleAccount.Service.GetWeaponXp(weaponName));
        // The floor of 0.6 is reached exactly at level 10, because 1 − 0.04·10 = 0.6.
        return Mathf.Max(0.6f, 1f - 0.04f * level);
    }

    public static float RecoilMultiplier(string weaponName)
    {
        int level = WeaponLevel(CircleAccount.Service.GetWeaponXp(weaponName));
        // At level 10, 1 − 0.03·10 = 0.7, which equals the floor.
        return Mathf.Max(0.7f, 1f - 0.03f * level);
    }

    public static float DamageMultiplier(string weaponName)
    {
        int level = WeaponLevel(CircleAccount.Service.GetWeaponXp(weaponName));
        // At level 10, 0.015·10 = 0.15, so the bonus peaks at ×1.15 at the level cap.
        return 1f + Mathf.Min(0.15f, 0.015f * level);
    }

    public static int WeaponLevelOf(string weaponName)
    {
        return WeaponLevel(CircleAccount.Service.GetWeaponXp(weaponName));
    }

    // MARK: - Опыт игрока

    /// <summary>Уровень игрока: требует 500 × текущий уровень опыта.</summary>
    public static int PlayerLevel(int xp)
    {
        int level = 1;
        int threshold = 500;
        int remaining = xp;
        // Each level costs 500 more than the one before. Level L needs 250·L·(L−1) in total, so
        // 1600 XP gives level 3. The result starts at 1 and never exceeds 200.
        while (remaining >= threshold && level < 200)
        {
            remaining -= threshold;
            level++;
            threshold = 500 * level;
        }
        return level;
    }

    // MARK: - Дроп артефактов

    public const float ArtifactDropChance = 0.30f;

    private struct ArtifactDef
    {
        public string title;
        public string rarity;
        public int weight;
        public ArtifactDef(string t, string r, int w) { title = t; rarity = r; weight = w; }
    }

    private static readonly ArtifactDef[] ArtifactTable = new ArtifactDef[]
    {
        new ArtifactDef("Осколок Санстоуна", "common", 45),
        new ArtifactDef("Гильза первого боя", "common", 25),
        new ArtifactDef("Прицел ветерана", "rare", 14),
        new ArtifactDef("Ядро дрона", "rare", 10),
        new ArtifactDef("Золотой жетон", "epic", 5),
        new ArtifactDef("Сердце Санстоуна", "legendary", 1)
    };

    /// <summary>Артефакт выпадает с вероятностью 30%, редкость — по весам таблицы.</summary>
    public static CircleArtifact RollArtifact()
    {
        // Random.value can return 1 inclusive. Values above 0.30 give no drop.
        if (UnityEngine.Random.value > ArtifactDropChance) return null;
        int totalWeight = 0;
        foreach (ArtifactDef def in ArtifactTable) totalWeight += def.weight;
        // The weights sum to 100, so each weight is the percentage share among drops. A legendary
        // drop is 1% of drops, or about 0.3% of rolls.
        int pick = UnityEngine.Random.Range(0, totalWeight);
        foreach (ArtifactDef def in ArtifactTable)
        {
            if (pick < def.weight)
            {
                return new CircleArtifact
                {
                    id = Guid.NewGuid().ToString("N").Substring(0, 8),
                    title = def.title,
                    rarity = def.rarity,
                    obtainedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                };
            }
            pick -= def.weight;
        }
        return null;
    }

    // MARK: - Награда за матч

    /// <summary>Круги за матч: победа, соло-победы раунда, убийства.</summary>
    public static int MatchCircleReward(bool won, int kills, int roundWins)
    {
        // The base is 25 for a win and 10 otherwise. A win with 3 kills and 2 round wins gives
        // 25 + 6 + 10 = 41. The result is kept between 5 and 100.
        return Mathf.Clamp(
            (won ? 25 : 10) + kills * 2 + roundWins * 5,
            5,
            100);
    }

    /// <summary>Опыт игрока за матч: 1/8 счёта, убийства и победа.</summary>
    public static int MatchPlayerXp(int score, int kills, bool won)
    {
        // Integer division truncates. A score of 800, 4 kills and a win give 100 + 60 + 120 = 280,
        // and the result is never below 10.
        return Mathf.Max(10, score / 8 + kills * 15 + (won ? 120 : 40));
    }
}

/// <summary>
/// Позаимствованное у бота снаряжение, живущее ровно один матч
/// (сбрасывается на старте матча).
/// </summary>
public static class SunstoneMatchInventory
{
    /// <summary>Позаимствованный у бота RPG.</summary>
    public static bool RpgOwned;

    /// <summary>Число FPV-дронов, позаимствованных у бота.</summary>
    public static int FpvDronesOwned;

    /// <summary>Самоубийство у транспорта (RPG / FPV) использовано на текущем
    /// раунде. Сбрасывается вместе с раундом.</summary>
    public static bool KamikazeUsedThisRound;

    /// <summary>Круги, заплаченные за покупку транспорта в текущем раунде
    /// (ключ — имя техники).</summary>
    public static readonly System.Collections.Generic.Dictionary<string, int>
        VehiclePaidRound = new System.Collections.Generic.Dictionary<string, int>();

    public static void ResetMatch()
    {
        RpgOwned = false;
        FpvDronesOwned = 0;
        KamikazeUsedThisRound = false;
        // Vehicle payments are cleared only here, not in ResetRound, so they last for the whole
        // match.
        VehiclePaidRound.Clear();
    }

    /// <summary>Вызывается на каждом старте раунда — не только матча.</summary>
    public static void ResetRound()
    {
        // Borrowed RPG and drones persist between rounds within a match.
        KamikazeUsedThisRound = false;
    }
}

/// <summary>
/// Состояние скинов оружия: выбранный скин для каждого оружия.
/// </summary>
public static class SunstoneWeaponSkinState
{
    public const int SkinCount = 3;

    /// <summary>Монотонный счётчик версий, растёт при каждой смене скина.</summary>
    public static int Version { get; private set; }

    private static readonly Dictionary<string, int> selectedSkins = new Dictionary<string, int>();

    public static int GetSkin(string weaponName)
    {
        string key = Key(weaponName);
        // Stored values are clamped, so an out-of-range entry reads as the nearest valid skin.
        return selectedSkins.TryGetValue(key, out int value) ? Mathf.Clamp(value, 0, SkinCount - 1) : 0;
    }

    /// <summary>Циклически переключает скин и возвращает новый индекс.</summary>
    public static int CycleSkin(string weaponName)
    {
        // The skin cycles 0 → 1 → 2 → 0.
        int next = (GetSkin(weaponName) + 1) % SkinCount;
        selectedSkins[Key(weaponName)] = next;
        // The version grows on every cycle, even when the result equals an earlier skin, so
        // readers can detect changes by comparing versions.
        Version++;
        return next;
    }

    public static string SkinName(int skin)
    {
        // Negative indices map to Desert, and indices above 2 map to Olive.
        switch (Mathf.Clamp(skin, 0, SkinCount - 1))
        {
            case 1: return "Graphite";
            case 2: return "Olive";
            default: return "Desert";
        }
    }

    public static Color SkinTint(int skin)
    {
        switch (Mathf.Clamp(skin, 0, SkinCount - 1))
        {
            case 1: return new Color(0.24f, 0.27f, 0.29f, 1f);
            case 2: return new Color(0.28f, 0.34f, 0.22f, 1f);
            default: return new Color(0.68f, 0.54f, 0.34f, 1f);
        }
    }

    private static string Key(string weaponName) =>
        string.IsNullOrEmpty(weaponName) ? "weapon" : weaponName;
}
