using UnityEngine;

/// <summary>The main menu's networked play panel.</summary>
public sealed class SunstoneMultiplayerPanel : MonoBehaviour
{
    public bool IsOpen { get; private set; }

    public void SetOpen(bool open)
    {
        IsOpen = open;
    }
}
