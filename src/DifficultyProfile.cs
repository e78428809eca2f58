/*
 * Stores three inspector-editable stat sets as a project asset, one for each difficulty tier, each
 * starting from the matching default preset.
 */
using UnityEngine;

/// <summary>Inspector-editable difficulty presets.</summary>
[CreateAssetMenu(menuName = "Sunstone/Difficulty Profile", fileName = "DifficultyProfile")]
public sealed class DifficultyProfile : ScriptableObject
{
    public SunstoneDifficultyStats easy = SunstoneDifficulty.DefaultEasy;
    public SunstoneDifficultyStats normal = SunstoneDifficulty.DefaultNormal;
    public SunstoneDifficultyStats hard = SunstoneDifficulty.DefaultHard;
}
