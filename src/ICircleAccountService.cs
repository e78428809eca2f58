/*
 * Defines the contract for a player account: a spendable currency balance, player and per-weapon
 * experience, collected artifacts, friends, match history and a daily score table, with a Changed
 * event and an explicit Save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ICircleAccountService
{
    string UserId { get; }
    string DisplayName { get; set; }
    int Circles { get; }
    int PlayerXp { get; }
    int PlayerLevel { get; }
    int MatchesPlayed { get; }
    IReadOnlyList<CircleArtifact> Artifacts { get; }
    IReadOnlyList<string> Friends { get; }
    /// <summary>
    /// Returns whether the spend went through, unlike AddCircles, which reports nothing.
    /// </summary>
    bool TrySpendCircles(int amount, string reason);
    void AddCircles(int amount, string reason);
    void AddPlayerXp(int amount);
    int GetWeaponXp(string weaponName);
    void AddWeaponXp(string weaponName, int amount);
    void AddArtifact(CircleArtifact artifact);
    void RegisterMatch(int kills);
    void SubmitDailyScore(int score);
    List<CircleLeaderboardEntry> GetDailyTop(int count);
    void AddFriend(string name);
    void Save();
    event Action Changed;
}
