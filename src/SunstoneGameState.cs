/// <summary>
/// Shared flags of the running game. GunplayLocked and MovementLocked are derived: true while a UI
/// is open, the player rides a vehicle or the buy phase runs.
/// </summary>
public static class SunstoneGameState
{
    public static bool UiOpen;
    public static bool BuyPhase;
    public static bool MatchStarted;
    public static bool InVehicle;

    public static bool GunplayLocked => UiOpen || InVehicle || BuyPhase;
    public static bool MovementLocked => UiOpen || InVehicle || BuyPhase;
}
