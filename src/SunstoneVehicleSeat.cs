/*
 * Base class for any seat the local player can board with F inside interactRadius. All seats share
 * static state. Current allows at most one occupied seat at a time, and each seat's Update reads
 * it to choose between driving, idling or offering entry. The prompt and notice strings are shared
 * too, for display elsewhere. Boarding can charge circles once per round per vehicle name, checks
 * for a remote occupant, and swaps cameras. The round manager's round-start and match-end events
 * force the player out. Subclasses supply the driving logic and the enter/exit hooks.
 */
using System;
using UnityEngine;

public abstract class SunstoneVehicleSeat : MonoBehaviour
{
    public string vehicleName = "Техника";
    public float interactRadius = 3.2f;
    public int circleCostPerRound;
    public Camera vehicleCamera;    // 3-е лицо техники
    /// <summary>
    /// The prompt is set every frame while the player is in range. PromptFresh treats it as stale
    /// 0.12 s after the last set, so it vanishes soon after the player walks away.
    /// </summary>
    public static string CurrentPrompt;
    public static float CurrentPromptTime;
    public static string CurrentNotice;
    public static float NoticeTime;
    /// <summary>
    /// Frame guards. noticeTickFrame stops several seats from all decreasing the shared notice
    /// timer in one frame. exitFrame stops the F press that exited one seat from boarding another
    /// in the same frame.
    /// </summary>
    private static int noticeTickFrame = -1;
    private static int exitFrame = -1;
    public static SunstoneVehicleSeat Current { get; private set; }
    public static void SetPrompt(string text)
    {
        CurrentPrompt = text;
        CurrentPromptTime = Time.time;
    }
    public static bool PromptFresh
    {
        get { return !string.IsNullOrEmpty(CurrentPrompt) && Time.time - CurrentPromptTime < 0.12f; }
    }
    /// <summary>
    /// Actor number of another player in this seat. Any nonzero value blocks TryEnter.
    /// </summary>
    [NonSerialized] public int remoteOccupantActor;           // 0 = empty
    public event Action<bool> OccupancyChanged;   // true = entered, false = exited
    /// <summary>
    /// Static event that passes the firing seat, launch point, velocity and gravity of each
    /// projectile reported through NotifyProjectile.
    /// </summary>
    public static event Action<SunstoneVehicleSeat, Vector3, Vector3, float> ProjectileFired;
    protected void NotifyProjectile(Vector3 start, Vector3 velocity, float gravity)
    {
        if (ProjectileFired != null) ProjectileFired(this, start, velocity, gravity);
    }

    protected Transform player;
    protected SunstonePlayerController playerController;
    protected SunstoneWeapon playerWeapon;
    protected Camera playerCamera;
    protected SunstoneMatchManager matchManager;
    protected SunstoneRoundManager rounds;
    public bool Occupied { get { return Current == this; } }

    /// <summary>
    /// Looks up the single player controller, weapon, match manager and round manager in the scene.
    /// The player camera comes from the controller, so if the controller is missing the seat can
    /// never be boarded.
    /// </summary>
    protected virtual void Start()
    {
        playerController = FindAnyObjectByType<SunstonePlayerController>();
        player = playerController != null ? playerController.transform : null;
        playerWeapon = FindAnyObjectByType<SunstoneWeapon>();
        playerCamera = playerController != null ? playerController.playerCamera : null;
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        if (rounds != null)
        {
            rounds.RoundStarted += ForceExit;
            rounds.MatchEnded += ForceExit;
        }
        if (vehicleCamera != null)
        {
            // Vehicle cameras start off and are enabled only while the seat is occupied.
            vehicleCamera.enabled = false;
        }
    }

    /// <summary>
    /// Unsubscribes so the round manager does not keep calling ForceExit on a destroyed seat. A
    /// seat destroyed with the player in it lets him out first.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (rounds != null)
        {
            rounds.RoundStarted -= ForceExit;
            rounds.MatchEnded -= ForceExit;
        }
        Exit();
    }

    protected virtual void Update()
    {
        // The notice timer must tick independent of distance/occupancy — otherwise it
        // never counts down when the vehicle is left and the notice sticks forever. The timer is
        // shared, so only the first seat to update in a frame counts it down.
        if (noticeTickFrame != Time.frameCount)
        {
            noticeTickFrame = Time.frameCount;
            NoticeTime = Mathf.Max(0f, NoticeTime - Time.deltaTime);
        }

        if (Occupied)
        {
            if (SunstoneInput.GetKeyDown(KeyCode.F))
            {
                Exit();
                return;
            }

            ControlUpdate();
            return;
        }

        // Another seat is occupied, so this one shows no prompt and accepts no input.
        if (Current != null)
        {
            return;
        }

        if (player == null)
        {
            return;
        }

        if (SunstoneGameState.GunplayLocked)
        {
            return;
        }

        if (Vector3.Distance(player.position, transform.position) <= interactRadius)
        {
            // The cost suffix is shown only when circleCostPerRound is positive.
            string costLabel = circleCostPerRound > 0 ? string.Format(" — {0} ◎/раунд", circleCostPerRound) : "";
            SetPrompt("[F] " + vehicleName + costLabel);

            // The press that got the player out of another seat this frame boards nothing.
            if (SunstoneInput.GetKeyDown(KeyCode.F) && exitFrame != Time.frameCount)
            {
                TryEnter();
            }
        }
    }

    private void TryEnter()
    {
        if (remoteOccupantActor != 0)
        {
            Notice(vehicleName + ": занято другим игроком");
            return;
        }
        // Payment is recorded under vehicleName, so seats sharing a name share one payment per
        // round. A seat is charged again only when the stored round differs from the current
        // RoundIndex. With no round manager, boarding is free.
        if (circleCostPerRound > 0 && rounds != null)
        {
            string key = vehicleName;
            int paid;
            if (!SunstoneMatchInventory.VehiclePaidRound.TryGetValue(key, out paid) || paid != rounds.RoundIndex)
            {
                if (!CircleAccount.Service.TrySpendCircles(circleCostPerRound, vehicleName))
                {
                    Notice(string.Format("Не хватает серклов: нужно {0} ◎", circleCostPerRound));
                    return;
                }
                SunstoneMatchInventory.VehiclePaidRound[key] = rounds.RoundIndex;
                Notice(string.Format("{0}: оплачено {1} ◎ (раунд {2})", vehicleName, circleCostPerRound, rounds.RoundIndex));
            }
        }
        // Current is set before the hooks run, so OnEnterSeat and OccupancyChanged listeners
        // already see this seat as Occupied.
        Current = this;
        SunstoneGameState.InVehicle = true;
        if (playerCamera != null)
        {
            playerCamera.enabled = false;
        }

        if (vehicleCamera != null)
        {
            vehicleCamera.enabled = true;
        }

        OnEnterSeat();
        if (OccupancyChanged != null) OccupancyChanged(true);
    }

    protected void Exit()
    {
        // Exit does nothing unless this seat is the current one. That makes ForceExit and
        // OnDestroy harmless for empty seats.
        if (!Occupied)
        {
            return;
        }

        // Current is cleared before OnExitSeat and OccupancyChanged run, so those see the seat as
        // empty. Recording exitFrame here is what the boarding check in Update compares against.
        Current = null;
        exitFrame = Time.frameCount;
        SunstoneGameState.InVehicle = false;
        if (playerCamera != null)
        {
            playerCamera.enabled = true;
        }

        if (vehicleCamera != null)
        {
            vehicleCamera.enabled = false;
        }

        OnExitSeat();
        if (OccupancyChanged != null) OccupancyChanged(false);
    }

    public void ForceExit()
    {
        Exit();
    }

    protected static void Notice(string text)
    {
        CurrentNotice = text;
        // Notices last 2.5 seconds, counted down by the first seat to run Update each frame. A new
        // notice replaces the old one and restarts the timer.
        NoticeTime = 2.5f;
    }

    protected abstract void OnEnterSeat();

    protected abstract void OnExitSeat();

    protected abstract void ControlUpdate();
}
