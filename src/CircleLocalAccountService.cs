/*
 * Keeps one player's whole account as a single JSON string in PlayerPrefs under one key. The
 * constructor loads that string, or starts a fresh state when there is none, and gives the state a
 * random id the first time. Each public method that changes the state then goes through Commit,
 * which writes the JSON and flushes PlayerPrefs before raising Changed, so listeners always read a
 * state that is already saved. Through these methods, circles and experience are clamped so they
 * never drop below zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The whole Circle account kept in PlayerPrefs, so it survives restarts. Every change raises
/// Changed and saves.
/// </summary>
public sealed class CircleLocalAccountService : ICircleAccountService
{
    private const string PrefsKey = "circle_account";
    public const string DefaultName = "Оператор";

    [Serializable]
    private class WeaponXpEntry
    {
        public string weaponName;
        public int xp;
    }

    [Serializable]
    private class State
    {
        public string userId;
        public string displayName = DefaultName;
        public int circles;
        public int playerXp;
        public int matchesPlayed;
        public List<WeaponXpEntry> weaponXp = new List<WeaponXpEntry>();
        public List<CircleArtifact> artifacts = new List<CircleArtifact>();
        public List<string> friends = new List<string>();
        public List<CircleLeaderboardEntry> scores = new List<CircleLeaderboardEntry>();
    }

    private readonly State state;

    public event Action Changed;

    public CircleLocalAccountService()
    {
        // A missing key returns the empty default, which selects a brand-new State.
        string json = PlayerPrefs.GetString(PrefsKey, "");
        state = string.IsNullOrEmpty(json) ? new State() : JsonUtility.FromJson<State>(json);
        // A new state, or a saved one that has no id, gets a 32-digit hex id from a new Guid
        // (format N has no hyphens). It is saved at once, so the id stays the same across
        // restarts.
        if (string.IsNullOrEmpty(state.userId))
        {
            state.userId = Guid.NewGuid().ToString("N");
            Save();
        }
    }

    public string UserId => state.userId;

    /// <summary>A blank name keeps the old one.</summary>
    public string DisplayName
    {
        get => state.displayName;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Leading and trailing spaces are dropped before the name is stored.
            state.displayName = value.Trim();
            Commit();
        }
    }

    public int Circles => state.circles;
    public int PlayerXp => state.playerXp;
    public int PlayerLevel => SunstoneProgression.PlayerLevel(state.playerXp);
    public int MatchesPlayed => state.matchesPlayed;
    public IReadOnlyList<CircleArtifact> Artifacts => state.artifacts;
    public IReadOnlyList<string> Friends => state.friends;

    public bool TrySpendCircles(int amount, string reason)
    {
        // A refusal leaves the balance untouched and saves nothing. With 50 circles, spending 50
        // succeeds and leaves 0, while spending 51 returns false.
        if (amount < 0 || amount > state.circles) return false;
        state.circles -= amount;
        Commit();
        return true;
    }

    public void AddCircles(int amount, string reason)
    {
        // A negative amount works as a charge that stops at zero: 30 circles plus -50 gives 0, not
        // -20.
        state.circles = Mathf.Max(0, state.circles + amount);
        Commit();
    }

    public void AddPlayerXp(int amount)
    {
        state.playerXp = Mathf.Max(0, state.playerXp + amount);
        Commit();
    }

    public int GetWeaponXp(string weaponName) =>
        state.weaponXp.FirstOrDefault(e => e.weaponName == weaponName)?.xp ?? 0;

    public void AddWeaponXp(string weaponName, int amount)
    {
        // An entry is created on the first gain, one per weapon name. The name match is exact and
        // case-sensitive.
        WeaponXpEntry entry = state.weaponXp.FirstOrDefault(e => e.weaponName == weaponName);
        if (entry == null)
        {
            entry = new WeaponXpEntry { weaponName = weaponName };
            state.weaponXp.Add(entry);
        }
        entry.xp = Mathf.Max(0, entry.xp + amount);
        Commit();
    }

    public void AddArtifact(CircleArtifact artifact)
    {
        if (artifact == null) return;
        state.artifacts.Add(artifact);
        Commit();
    }

    public void RegisterMatch(int kills)
    {
        state.matchesPlayed++;
        Commit();
    }

    /// <summary>Keeps the player's best score of the day.</summary>
    public void SubmitDailyScore(int score)
    {
        // The day is the local date, so the daily board rolls over at local midnight.
        string day = DateTime.Now.ToString("yyyy-MM-dd");
        // Entries are keyed by day and by the current display name, so after a rename the same day
        // starts a second entry under the new name.
        CircleLeaderboardEntry entry = state.scores.FirstOrDefault(e => e.day == day && e.playerName == state.displayName);
        if (entry == null)
        {
            state.scores.Add(new CircleLeaderboardEntry { day = day, playerName = state.displayName, score = score });
        }
        else
        {
            // Only a higher score replaces the stored one: 120 followed by 90 keeps 120.
            entry.score = Mathf.Max(entry.score, score);
        }
        Commit();
    }

    public List<CircleLeaderboardEntry> GetDailyTop(int count)
    {
        string day = DateTime.Now.ToString("yyyy-MM-dd");
        // The sort is stable, so equal scores keep the order they were added in. A negative count
        // gives an empty list.
        return state.scores.Where(e => e.day == day).OrderByDescending(e => e.score).Take(Mathf.Max(0, count)).ToList();
    }

    public void AddFriend(string name)
    {
        // The name is trimmed before the duplicate check, so " x" and "x" count as one friend. The
        // check is case-sensitive.
        if (string.IsNullOrWhiteSpace(name) || state.friends.Contains(name.Trim())) return;
        state.friends.Add(name.Trim());
        Commit();
    }

    /// <summary>Takes the server's values; a blank name keeps the local one.</summary>
    public void AdoptServerState(int circles, int playerXp, string displayName)
    {
        state.circles = Mathf.Max(0, circles);
        state.playerXp = Mathf.Max(0, playerXp);
        // The server's name is taken only while the local name is still the default, so a rename
        // made here is not undone by a name the server learned earlier.
        if (!string.IsNullOrWhiteSpace(displayName) && state.displayName == DefaultName) state.displayName = displayName;
        Commit();
    }

    public void Save()
    {
        PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(state));
        PlayerPrefs.Save();
    }

    private void Commit()
    {
        Save();
        Changed?.Invoke();
    }
}
