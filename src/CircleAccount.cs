using System;
using UnityEngine;

/// <summary>
/// The one account service of the game. With a server address in CircleApiConfig it is the API
/// client (which keeps a local account too); otherwise the local account alone.
/// </summary>
public static class CircleAccount
{
    private static ICircleAccountService service;

    public static ICircleAccountService Service
    {
        get
        {
            if (service == null)
            {
                CircleApiConfig config = Resources.Load<CircleApiConfig>("CircleApiConfig");
                service = config != null && !string.IsNullOrWhiteSpace(config.baseUrl)
                    ? new CircleApiAccountService(config)
                    : new CircleLocalAccountService();
            }
            return service;
        }
    }
}

/// <summary>Where the Circle account server is; shipped as Resources/CircleApiConfig.json.</summary>
[CreateAssetMenu(menuName = "Sunstone/Circle Api Config", fileName = "CircleApiConfig")]
public sealed class CircleApiConfig : ScriptableObject
{
    public string baseUrl = "";
    public string apiKey = "";
    /// <summary>Leave empty to use the id the local account generates.</summary>
    public string userId = "";
}

[Serializable]
public class CircleArtifact
{
    public string id;
    public string title;
    public string rarity;
    public string obtainedAt;
}

[Serializable]
public class CircleLeaderboardEntry
{
    public string day;
    public string playerName;
    public int score;
}
