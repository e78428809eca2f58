/*
 * Spawns one enemy kamikaze robot per round. Each RoundStarted event picks a random moment between
 * minDelay and maxDelay seconds later. Once that time passes during a Live round, Update builds
 * the shared robot visual in red at spawnPoint and attaches the enemy AI with the match manager.
 */
using UnityEngine;

/// <summary>
/// Спавнит одного камикадзе-робота рядом с ареной в случайный момент раунда.
/// </summary>
public sealed class SunstoneEnemyKamikazeDirector : MonoBehaviour
{
    public Vector3 spawnPoint = new Vector3(0f, 0f, 26f);
    public float minDelay = 12f;
    public float maxDelay = 30f;

    private SunstoneRoundManager rounds;
    private SunstoneMatchManager matchManager;
    private bool spawnedThisRound;
    /// <summary>
    /// Starts at -1, and Time.time is never below that, so a Live round seen before any
    /// RoundStarted event spawns the robot immediately.
    /// </summary>
    private float spawnAt = -1f;

    private void Start()
    {
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        if (rounds != null)
        {
            rounds.RoundStarted += OnRoundStarted;
        }
    }

    private void OnDestroy()
    {
        if (rounds != null)
        {
            rounds.RoundStarted -= OnRoundStarted;
        }
    }

    private void OnRoundStarted()
    {
        spawnedThisRound = false;
        // Example: a round starting at Time.time 100 schedules the spawn somewhere between 112 and
        // 130.
        spawnAt = Time.time + Random.Range(minDelay, maxDelay);
    }

    private void Update()
    {
        if (spawnedThisRound || rounds == null || rounds.State != SunstoneRoundState.Live || Time.time < spawnAt)
        {
            return;
        }
        spawnedThisRound = true;
        // Raised 0.1 above spawnPoint.
        var robot = SunstoneKamikazeRobotDrive.BuildRobotVisual(spawnPoint + Vector3.up * 0.1f, Quaternion.identity, new Color(0.55f, 0.16f, 0.12f));
        robot.AddComponent<SunstoneEnemyKamikazeAI>().matchManager = matchManager;
    }
}
