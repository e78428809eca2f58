/*
 * Draws the match overlay with immediate-mode GUI on every GUI pass, but only while a match has
 * started and no other UI is open. A top-left panel shows score, enemies left, round timer,
 * weapon, ammo, and health and armor bars. A bottom-centre capture prompt, the crosshair, a hit
 * marker, win text and a red damage flash are layered on top. Each value is read live from the
 * match manager, weapon, player health and objective, and placeholder text is shown when any of
 * them is missing. Textures are built once in Awake, and styles are built on the first draw.
 */
using UnityEngine;

public sealed class SunstoneHud : MonoBehaviour {
    public SunstoneMatchManager matchManager;
    public SunstoneWeapon weapon;
    public SunstonePlayerHealth playerHealth;
    public SunstoneObjective objective;
    GUIStyle labelStyle;
    GUIStyle bigStyle;
    GUIStyle winStyle;
    GUIStyle smallStyle;
    Texture2D panelTexture;
    Texture2D darkTexture;
    Texture2D cyanTexture;
    Texture2D armorTexture;
    Texture2D healthTexture;

    void Awake() {
        panelTexture = MakeTexture(new Color(0.02f, 0.025f, 0.030f, 0.72f));
        darkTexture = MakeTexture(new Color(0f, 0f, 0f, 0.42f));
        cyanTexture = MakeTexture(new Color(0.05f, 0.85f, 1f, 0.86f));
        armorTexture = MakeTexture(new Color(0.27f, 0.56f, 1f, 0.88f));
        healthTexture = MakeTexture(new Color(1f, 0.28f, 0.19f, 0.90f));
        // Inspector assignments win, and a scene search fills only the gaps. The match manager and
        // weapon are never searched for, so without assignment the panel shows placeholders.
        playerHealth = playerHealth != null ? playerHealth : FindAnyObjectByType<SunstonePlayerHealth>();
        objective = objective != null ? objective : FindAnyObjectByType<SunstoneObjective>();
    }

    void OnGUI() {
        if (!SunstoneGameState.MatchStarted || SunstoneGameState.UiOpen) return;
        EnsureStyles();
        // For example, a 1080-pixel screen gives 1.2, clamped to 1.15, and a 600-pixel screen
        // gives 0.667, raised to 0.8. Most positions stay in fixed pixels; only sizes and some
        // offsets scale.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.15f);
        float panelWidth = 430f * scale;
        GUI.DrawTexture(new Rect(18, 18, panelWidth, 164f * scale), panelTexture);
        // Seven rounds in a 30 magazine with 90 in reserve prints "07/30  +090".
        string ammo = weapon != null ? $"{weapon.CurrentAmmo:00}/{weapon.CurrentMagazineSize:00}  +{weapon.CurrentReserve:000}" : "--/--";
        string reload = weapon != null && weapon.IsReloading ? "RELOADING" : "READY";
        string score = matchManager != null ? matchManager.Score.ToString("0000") : "0000";
        string alive = matchManager != null ? matchManager.AliveTargets().ToString("00") : "--";
        string timer = matchManager != null ? FormatTime(matchManager.RoundTimeRemaining) : "--:--";
        string weaponName = weapon != null ? weapon.CurrentWeaponName : "NO WEAPON";
        GUI.Label(new Rect(34, 30, panelWidth, 30), "SUNSTONE STRIKE", bigStyle);
        GUI.Label(new Rect(34, 62, panelWidth, 28), $"Score {score}    Enemies {alive}    Time {timer}", labelStyle);
        GUI.Label(new Rect(34, 91, panelWidth, 28), $"{weaponName}    Ammo {ammo}    {reload}", labelStyle);
        // Without a health component, both bars draw full rather than empty.
        DrawBar(new Rect(34, 124, 170f * scale, 12f * scale), playerHealth != null ? playerHealth.Health01 : 1f, healthTexture);
        DrawBar(new Rect(214f * scale, 124, 150f * scale, 12f * scale), playerHealth != null ? playerHealth.Armor01 : 1f, armorTexture);
        GUI.Label(new Rect(34, 140, panelWidth, 24), playerHealth != null ? $"HP {playerHealth.Health:000}    ARMOR {playerHealth.Armor:000}" : "HP ---    ARMOR ---", smallStyle);
        // The capture prompt is hidden in defuse mode and once the objective is secured.
        if (!SunstoneDefuseMatch.Active && objective != null && !objective.IsSecured) {
            float y = Screen.height - 70f * scale;
            GUI.DrawTexture(new Rect(Screen.width * 0.5f - 155f * scale, y, 310f * scale, 40f * scale), panelTexture);
            GUI.Label(new Rect(Screen.width * 0.5f - 145f * scale, y + 6f, 290f * scale, 24f), objective.PlayerInZone ? "Hold E to secure Sunstone Core" : "Secure Sunstone Core", labelStyle);
            DrawBar(new Rect(Screen.width * 0.5f - 145f * scale, y + 30f, 290f * scale, 6f * scale), objective.CaptureProgress01, cyanTexture);
        }
        DrawCrosshair(scale);
        if (matchManager != null && matchManager.HitMarkerTime > 0f) DrawHitMarker(scale);
        if (matchManager != null && matchManager.HasWon())
            GUI.Label(new Rect(0, Screen.height * 0.34f, Screen.width, 80), matchManager.MatchStatus, winStyle);
        if (playerHealth != null && playerHealth.DamageFlashTime > 0f) {
            Color previous = GUI.color;
            // Alpha follows the remaining flash time: 0.5 s gives 0.65 × 0.22 ≈ 0.14, and anything
            // above about 0.77 s caps at 0.22. GUI.color is shared state, so it is restored
            // afterwards.
            GUI.color = new Color(1f, 0.05f, 0f, Mathf.Clamp01(playerHealth.DamageFlashTime * 1.30f) * 0.22f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
    /// <summary>
    /// The dark backing always spans the full rect, and the fill is cut to the clamped fraction.
    /// For example, 0.4 on a 170-wide bar fills 68, and values above 1 fill it completely.
    /// </summary>
    void DrawBar(Rect rect, float value, Texture2D fill) {
        GUI.DrawTexture(rect, darkTexture);
        Rect inset = rect; inset.width *= Mathf.Clamp01(value);
        GUI.DrawTexture(inset, fill);
    }
    /// <summary>
    /// Four arms sit around the screen centre with a gap. At scale 1, the left arm runs from cx−21
    /// to cx−8.
    /// </summary>
    void DrawCrosshair(float scale) {
        float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
        float gap = 8f * scale, length = 13f * scale, thickness = 2f * scale;
        Color previous = GUI.color; GUI.color = new Color(0.85f, 1f, 0.96f, 0.88f);
        GUI.DrawTexture(new Rect(cx - gap - length, cy - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx + gap, cy - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - thickness * 0.5f, cy - gap - length, thickness, length), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(cx - thickness * 0.5f, cy + gap, thickness, length), Texture2D.whiteTexture);
        GUI.color = previous;
    }
    void DrawHitMarker(float scale) {
        float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
        float length = 26f * scale, thickness = 3f * scale;
        Color previous = GUI.color; GUI.color = new Color(1f, 0.74f, 0.22f, 0.95f);
        // RotateAroundPivot changes GUI.matrix, so the second stroke turns −90 from +45, netting
        // −45 and forming an X. The matrix is then set back to identity so later drawing is
        // unrotated.
        GUIUtility.RotateAroundPivot(45f, new Vector2(cx, cy));
        GUI.DrawTexture(new Rect(cx - length * 0.5f, cy - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
        GUIUtility.RotateAroundPivot(-90f, new Vector2(cx, cy));
        GUI.DrawTexture(new Rect(cx - length * 0.5f, cy - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
        GUI.matrix = Matrix4x4.identity; GUI.color = previous;
    }
    void EnsureStyles() {
        // All four styles are created together, so one null check covers them. Each derived style
        // copies the bold label settings.
        if (labelStyle != null) return;
        labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.86f, 0.94f, 0.98f) } };
        bigStyle = new GUIStyle(labelStyle) { fontSize = 22, normal = { textColor = new Color(1f, 0.83f, 0.35f) } };
        winStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 52, normal = { textColor = new Color(1f, 0.84f, 0.24f) } };
        smallStyle = new GUIStyle(labelStyle) { fontSize = 14, normal = { textColor = new Color(0.74f, 0.88f, 0.95f) } };
    }
    /// <summary>
    /// A 1×1 texture that DrawTexture stretches to any rect.
    /// </summary>
    static Texture2D MakeTexture(Color color) { Texture2D texture = new Texture2D(1, 1); texture.SetPixel(0, 0, color); texture.Apply(); return texture; }
    static string FormatTime(float seconds) {
        // The time is rounded up, then floored at zero: 59.2 s shows "01:00", 125 s shows "02:05",
        // and a negative time shows "00:00".
        int safe = Mathf.Max(0, Mathf.CeilToInt(seconds)); return $"{safe / 60:00}:{safe % 60:00}";
    }
}
