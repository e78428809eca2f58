/*
 * Tracks the score and statistics for one match and, unless another component has taken over round
 * control, ends the round on a time limit or a win condition. Gameplay components report shots,
 * hits, kills, deaths, damage and objective captures through the Register methods, which update
 * counters and score and raise EnemyKilled, PlayerDied and ObjectiveSecured for listeners. Update
 * advances the match clock only while the round is running, and it counts down the hit-marker
 * timer every frame. The set of targets is taken once in Awake, so AliveTargets and HasWon only
 * see targets that were active at that moment.
 */
using System;
using UnityEngine;

public sealed class SunstoneMatchManager : MonoBehaviour
{
    public int scoreToWin = 3200;
    public float roundTimeLimit = 240f;
    public SunstoneWeapon weapon;
    public SunstonePlayerHealth playerHealth;
    public SunstoneObjective objective;

    /// <summary>
    /// Snapshot of the targets that were active when Awake ran; AllTargets and AliveTargets read
    /// only this array.
    /// </summary>
    private DamageableTarget[] targets;
    public int Score { get; private set; }
    public int Hits { get; private set; }
    public int ShotsFired { get; private set; }
    public int Headshots { get; private set; }
    public int Eliminations { get; private set; }
    public int PlayerDeaths { get; private set; }
    public int DamageTaken { get; private set; }
    public int ObjectivesSecured { get; private set; }
    public float MatchTime { get; private set; }
    public float HitMarkerTime { get; private set; }
    public bool RoundEnded { get; private set; }
    /// <summary>
    /// Never negative: a 240 s limit with MatchTime at 250 gives 0, not -10.
    /// </summary>
    public float RoundTimeRemaining => Mathf.Max(0f, roundTimeLimit - MatchTime);
    public string MatchStatus { get; private set; } = "ASSAULT LIVE";
    public bool LastHitCritical { get; private set; }

    // Когда матчем управляет SunstoneRoundManager, встроенный режим (время/счёт) отключается.
    public bool externalRoundControl;

    public event Action<DamageableTarget> EnemyKilled;
    public event Action PlayerDied;
    public event Action<SunstoneObjective> ObjectiveSecured;

    private void Awake()
    {
        targets = FindObjectsByType<DamageableTarget>(FindObjectsInactive.Exclude);
        playerHealth = playerHealth != null ? playerHealth : FindAnyObjectByType<SunstonePlayerHealth>();
        objective = objective != null ? objective : FindAnyObjectByType<SunstoneObjective>();
    }

    private void Update()
    {
        if (!RoundEnded)
        {
            // The clock stops once the round has ended, so RoundTimeRemaining stays fixed until
            // ResetRoundClock.
            MatchTime += Time.deltaTime;
        }

        // The hit marker keeps counting down after the round ends and under external control, so a
        // marker never stays stuck on screen.
        HitMarkerTime = Mathf.Max(0f, HitMarkerTime - Time.deltaTime);

        // Under external control the built-in timeout and win checks are skipped, but MatchTime
        // still advances so the round manager can read RoundTimeRemaining.
        if (externalRoundControl)
        {
            return; // Раундами управляет SunstoneRoundManager.
        }

        // A roundTimeLimit of zero or less turns off the timeout.
        if (!RoundEnded && roundTimeLimit > 0f && RoundTimeRemaining <= 0f)
        {
            MatchStatus = "TIME EXPIRED";
            RoundEnded = true;
        }

        if (!RoundEnded && HasWon())
        {
            // The win status depends on whether any objective was secured, not on which condition
            // in HasWon was met first.
            MatchStatus = ObjectivesSecured > 0 ? "CORE SECURED" : "ENEMY TEAM BROKEN";
            RoundEnded = true;
        }
    }

    /// <summary>
    /// Restarts the clock under a new limit and reopens the round; MatchStatus is left as it is, so
    /// callers set it themselves.
    /// </summary>
    public void ResetRoundClock(float newLimit)
    {
        roundTimeLimit = newLimit;
        MatchTime = 0f;
        RoundEnded = false;
    }

    public void SetStatus(string status)
    {
        MatchStatus = status;
    }

    public void RegisterShot()
    {
        ShotsFired++;
    }

    public void RegisterHit(DamageableTarget target)
    {
        RegisterHit(target, false);
    }

    public void RegisterHit(DamageableTarget target, bool critical)
    {
        Hits++;
        // Keeps the hit marker visible for 0.11 s after each hit.
        HitMarkerTime = 0.11f;
        LastHitCritical = critical;

        if (critical)
        {
            Headshots++;
            // A critical hit adds 35 points right away; points for the kill itself come later from
            // RegisterTargetDefeated.
            Score += 35;
        }
    }

    public void RegisterTargetDefeated(DamageableTarget target)
    {
        Eliminations++;
        // A null target still counts as a kill and is worth 100 points.
        Score += target != null ? target.scoreValue : 100;
        EnemyKilled?.Invoke(target);
    }

    public void RegisterPlayerDamaged(int amount)
    {
        // Negative amounts count as zero, so DamageTaken never goes down.
        DamageTaken += Mathf.Max(0, amount);
    }

    public void RegisterPlayerDeath()
    {
        PlayerDeaths++;
        // A death costs 180 points, but the score stops at zero: 100 points becomes 0, not -80.
        Score = Mathf.Max(0, Score - 180);
        PlayerDied?.Invoke();
    }

    public void RegisterObjectiveSecured(SunstoneObjective securedObjective)
    {
        ObjectivesSecured++;
        Score += 900;
        // securedObjective is dereferenced here, so it must not be null.
        MatchStatus = securedObjective.objectiveName.ToUpperInvariant() + " SECURED";
        ObjectiveSecured?.Invoke(securedObjective);
    }

    public int AliveTargets()
    {
        var alive = 0;

        if (targets == null)
        {
            return alive;
        }

        foreach (var target in targets)
        {
            // Skips targets that were destroyed, are dead, or are inactive in the hierarchy.
            if (target != null && target.IsAlive && target.gameObject.activeInHierarchy)
            {
                alive++;
            }
        }

        return alive;
    }

    public DamageableTarget[] AllTargets()
    {
        // Returns an empty array rather than null if Awake has not filled the snapshot.
        return targets ?? new DamageableTarget[0];
    }

    public bool HasWon()
    {
        if (externalRoundControl)
        {
            return false;
        }

        // Any one condition wins. The all-eliminated route also needs at least one kill, so a
        // scene with no targets does not win at once.
        return Score >= scoreToWin || ObjectivesSecured > 0 || (targets != null && AliveTargets() == 0 && Eliminations > 0);
    }
}
