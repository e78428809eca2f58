/*
 * Declares the shared vocabulary for a round-based bomb match: team sides, round and bomb phases,
 * pickup, loot, grenade and surface kinds, and difficulty. Two value structs carry a bot's
 * tactical order and its per-frame control input.
 */
using UnityEngine;

public enum SunstoneTeamId
{
    /// <summary>
    /// Neutral is the first member, so it is the default value of any unset team field.
    /// </summary>
    Neutral,
    Attackers,
    Defenders
}

public enum SunstoneRoundState
{
    Buy,
    Live,
    RoundOver,
    MatchOver
}

public enum SunstoneBombState
{
    Carried,
    Dropped,
    Planting,
    Planted,
    Defusing,
    Defused,
    Exploded
}

public enum SunstonePickupType
{
    Health,
    Armor,
    Ammo
}

public enum SunstoneLootKind
{
    Health,
    Armor,
    Ammo,
    Grenade,
    Weapon
}

public enum SunstoneDifficultyMode
{
    Easy,
    Normal,
    Hard
}

public enum SunstoneGrenadeType
{
    Frag,
    Flash,
    Smoke
}

public enum SunstoneBotTacticalMode
{
    None,
    ExecuteSite,
    HoldAngle,
    Rotate,
    Retake,
    InvestigateNoise,
    ClearCorner,
    Plant,
    Defuse,
    Lurk,
    Rush
}

public enum SunstoneImpactSurface
{
    Stone,
    Sand,
    Wood,
    Metal,
    Flesh
}

public struct SunstoneBotTacticalOrder
{
    /// <summary>
    /// A default-constructed order has valid set to false, so an empty struct can stand for no
    /// order.
    /// </summary>
    public bool valid;
    public SunstoneBotTacticalMode mode;
    public Vector3 destination;
    public Vector3 lookAt;
    public float speed;
    public float stoppingDistance;
    public float holdSeconds;
    public bool crouch;
    public bool walk;
    public bool clearCorner;
    public string label;
}

public struct SunstoneBotVirtualInput
{
    public float forward;
    public float side;
    public bool walk;
    public bool duck;
    public bool jump;
    public bool fire;
    public Vector3 lookAt;
}
