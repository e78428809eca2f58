/*
 * A capture zone. The player stands inside a trigger sphere and holds E to fill progress; reaching
 * captureTime secures the objective one time and reports it to the match manager. When the player
 * is not capturing, progress drains at three-quarters speed. The zone does nothing during the buy
 * phase or after it is secured, until ResetObjective reopens it.
 */
using UnityEngine;

public sealed class SunstoneObjective : MonoBehaviour
{
    public SunstoneMatchManager matchManager;
    public string objectiveName = "Sunstone Core";
    public float captureTime = 6f;
    public float captureRadius = 3.2f;

    private float progress;
    private SunstonePlayerHealth currentPlayer;

    /// <summary>
    /// Normalised to 0..1 and 0 when captureTime is not positive; 3 s into a 6 s capture gives 0.5.
    /// </summary>
    public float CaptureProgress01 => captureTime <= 0f ? 0f : Mathf.Clamp01(progress / captureTime);
    public bool PlayerInZone { get; private set; }
    public bool IsSecured { get; private set; }

    private void Awake()
    {
        matchManager = matchManager != null ? matchManager : FindAnyObjectByType<SunstoneMatchManager>();
        var sphere = GetComponent<SphereCollider>();

        if (sphere == null)
        {
            sphere = gameObject.AddComponent<SphereCollider>();
        }

        // The radius is copied from captureRadius only here, so later changes to the field do not
        // resize the trigger.
        sphere.radius = captureRadius;
        sphere.isTrigger = true;
    }

    public void ResetObjective()
    {
        IsSecured = false;
        progress = 0f;
    }

    private void Update()
    {
        // While secured or in the buy phase, PlayerInZone keeps its last value and progress
        // neither grows nor drains.
        if (IsSecured || SunstoneGameState.BuyPhase)
        {
            return;
        }

        // Only one tracked player counts, and only while that player is alive.
        PlayerInZone = currentPlayer != null && currentPlayer.IsAlive;

        if (PlayerInZone && SunstoneInput.GetKey(KeyCode.E) && !SunstoneGameState.InVehicle)
        {
            progress += Time.deltaTime;

            // Progress is clamped to captureTime and IsSecured is set first, so the manager is
            // notified once per capture.
            if (progress >= captureTime)
            {
                IsSecured = true;
                progress = captureTime;
                matchManager?.RegisterObjectiveSecured(this);
            }
        }
        else
        {
            // Drains at 0.75 of real time, so a full 6 s of progress takes 8 s to empty.
            progress = Mathf.Max(0f, progress - Time.deltaTime * 0.75f);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        var candidate = other.GetComponentInParent<SunstonePlayerHealth>();

        if (candidate != null)
        {
            // The most recent player to enter replaces any player tracked before.
            currentPlayer = candidate;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        var candidate = other.GetComponentInParent<SunstonePlayerHealth>();

        // Only the tracked player leaving clears the slot; another player leaving leaves it
        // unchanged.
        if (candidate != null && candidate == currentPlayer)
        {
            currentPlayer = null;
        }
    }
}
