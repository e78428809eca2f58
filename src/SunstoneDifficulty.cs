/*
 * Defines the bot combat stats and turns a difficulty mode plus a player level into concrete
 * values. The chosen mode is kept as an int in PlayerPrefs. Resolve starts from that mode's preset
 * and scales it with compound per-level factors. It then caps Easy at the Normal preset and Normal
 * at the Hard preset, so a high level never pushes a lower tier past the next one up.
 * ResolveForCurrentPlayer ties these together, using the account's level.
 */
using UnityEngine;

/// <summary>
/// Marked serializable so Unity can edit and save these fields inside assets. Being a struct, each
/// assignment copies it, so Resolve changes its own copy and never the shared presets.
/// </summary>
[System.Serializable]
public struct SunstoneDifficultyStats
{
    public float reactionTime;   // wind-up delay per shot (lower = quicker draw)
    public float aimError;       // max aim/shot scatter in degrees (lower = accurate)
    public float fireInterval;   // seconds between shots (lower = rapid)
    public int botHP;
    public float aggression;     // chance to pursue instead of guarding a base (0..1)

    public SunstoneDifficultyStats(float reactionTime, float aimError, float fireInterval, int botHP, float aggression)
    {
        this.reactionTime = reactionTime;
        this.aimError = aimError;
        this.fireInterval = fireInterval;
        this.botHP = botHP;
        this.aggression = aggression;
    }
}

/// <summary>AI balancing presets and their scaling by player level.</summary>
public static class SunstoneDifficulty
{
    /// <summary>
    /// PlayerPrefs key under which CurrentMode is kept as a plain int.
    /// </summary>
    public const string PrefKey = "Sunstone.Difficulty";

    public static readonly SunstoneDifficultyStats DefaultEasy = new SunstoneDifficultyStats(0.55f, 7f, 0.35f, 70, 0.4f);
    public static readonly SunstoneDifficultyStats DefaultNormal = new SunstoneDifficultyStats(0.35f, 3.5f, 0.22f, 100, 0.7f);
    public static readonly SunstoneDifficultyStats DefaultHard = new SunstoneDifficultyStats(0.18f, 1.5f, 0.14f, 130, 0.95f);

    public static SunstoneDifficultyMode CurrentMode
    {
        // A missing key reads as 1, and any stored value outside 0..2 is clamped, so a corrupted
        // pref still maps to a defined mode.
        get { return (SunstoneDifficultyMode)Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 1), 0, 2); }
        set { PlayerPrefs.SetInt(PrefKey, Mathf.Clamp((int)value, 0, 2)); }
    }

    /// <summary>Base stats × level multipliers, then a mode clamp toward named presets.</summary>
    public static SunstoneDifficultyStats ResolveForCurrentPlayer()
    {
        int level = 1;
        // Any exception from the account service, or a level below 1, falls back to level 1, which
        // applies no scaling.
        try { level = Mathf.Max(1, CircleAccount.Service.PlayerLevel); } catch { level = 1; }
        return Resolve(CurrentMode, level);
    }

    public static SunstoneDifficultyStats Resolve(SunstoneDifficultyMode mode, int playerLevel)
    {
        SunstoneDifficultyStats s = Base(mode);
        // Level 1 gives no scaling. At level 11, lvl is 10, so Normal reactionTime becomes 0.35 ×
        // 0.97^10 ≈ 0.258 and Hard botHP becomes 130 × 1.05^10 ≈ 211.8, rounded to 212.
        int lvl = Mathf.Max(0, playerLevel - 1);
        s.reactionTime = s.reactionTime * Mathf.Pow(0.97f, lvl);
        s.aimError = s.aimError * Mathf.Pow(0.96f, lvl);
        s.fireInterval = s.fireInterval * Mathf.Pow(0.985f, lvl);
        s.botHP = Mathf.RoundToInt(s.botHP * Mathf.Pow(1.05f, lvl));
        // Aggression grows by 0.015 per level and stops at 1. For example, Normal at level 11
        // gives 0.7 + 0.15 = 0.85.
        s.aggression = Mathf.Clamp01(s.aggression + lvl * 0.015f);

        // Each stat is clamped so it can't get tougher than the next tier's preset. For example,
        // Easy at level 31 scales aimError to 7 × 0.96^30 ≈ 2.06, which is raised back to Normal's
        // 3.5. Hard has no case, so it keeps scaling without limit.
        switch (mode)
        {
            case SunstoneDifficultyMode.Easy:
                s.reactionTime = Mathf.Max(s.reactionTime, DefaultNormal.reactionTime);
                s.aimError = Mathf.Max(s.aimError, DefaultNormal.aimError);
                s.fireInterval = Mathf.Max(s.fireInterval, DefaultNormal.fireInterval);
                s.botHP = Mathf.Min(s.botHP, DefaultNormal.botHP);
                s.aggression = Mathf.Min(s.aggression, DefaultNormal.aggression);
                break;
            case SunstoneDifficultyMode.Normal:
                s.reactionTime = Mathf.Max(s.reactionTime, DefaultHard.reactionTime);
                s.aimError = Mathf.Max(s.aimError, DefaultHard.aimError);
                s.fireInterval = Mathf.Max(s.fireInterval, DefaultHard.fireInterval);
                s.botHP = Mathf.Min(s.botHP, DefaultHard.botHP);
                s.aggression = Mathf.Min(s.aggression, DefaultHard.aggression);
                break;
        }
        return s;
    }

    public static string Label(SunstoneDifficultyMode mode)
    {
        switch (mode)
        {
            case SunstoneDifficultyMode.Easy: return "ЛЕГКО";
            case SunstoneDifficultyMode.Hard: return "ТЯЖЕЛО";
            default: return "СРЕДНЕ";
        }
    }

    private static SunstoneDifficultyStats Base(SunstoneDifficultyMode mode)
    {
        switch (mode)
        {
            case SunstoneDifficultyMode.Easy: return DefaultEasy;
            case SunstoneDifficultyMode.Hard: return DefaultHard;
            default: return DefaultNormal;
        }
    }
}
