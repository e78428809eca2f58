using UnityEngine;

/// <summary>Where the match server is; shipped as Resources/MatchServerConfig.json.</summary>
[CreateAssetMenu(menuName = "Sunstone/Match Server Config", fileName = "MatchServerConfig")]
public sealed class SunstoneMatchServerConfig : ScriptableObject
{
    public string host = "127.0.0.1";
    public int port = 5072;
}
