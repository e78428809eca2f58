using UnityEngine;

/// <summary>
/// Shared flags of the running game. GunplayLocked and MovementLocked are derived: true while a UI
/// is open, the player rides a vehicle or the buy phase runs; gunplay is also locked while the
/// cursor is free in a match outside touch mode (the pause panel is up).
/// </summary>
public static class SunstoneGameState
{
    public static bool UiOpen;
    public static bool BuyPhase;
    public static bool MatchStarted;
    public static bool InVehicle;

    public static bool GunplayLocked => UiOpen || InVehicle || BuyPhase
        || (MatchStarted && !SunstoneInput.TouchActive && Cursor.lockState != CursorLockMode.Locked);
    public static bool MovementLocked => UiOpen || InVehicle || BuyPhase;
}
