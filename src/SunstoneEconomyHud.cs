/*
 * Draws the in-match HUD with IMGUI. A top-right status panel shows cash, the C balance, round
 * score, player level and the current weapon's XP progress. Centre banners and hints come from the
 * round manager and from static state on the vehicle seat, FPV drone and match inventory.
 * References are found once in Start, and the defuse match is looked up again while defuse mode is
 * active and the reference is still missing. Nothing draws before the match starts or while UiOpen
 * is set, and everything below the status panel requires a round manager.
 */
using UnityEngine;

// In-match HUD for the economy layer: cash / XP / level readout plus a match scoreboard.
public sealed class SunstoneEconomyHud : MonoBehaviour
{
    private SunstoneRoundManager rounds;
    private SunstoneWeapon weapon;
    private SunstoneDefuseMatch defuseMatch;
    private GUIStyle labelStyle, bannerStyle, hintStyle, smallStyle;
    private Texture2D panelTexture, darkTexture, xpTexture, bombTexture;

    private void Start()
    {
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        weapon = FindAnyObjectByType<SunstoneWeapon>();
        defuseMatch = FindAnyObjectByType<SunstoneDefuseMatch>();
    }

    private void OnGUI()
    {
        if (!SunstoneGameState.MatchStarted || SunstoneGameState.UiOpen) return;
        EnsureStyles();

        // Screen height divided by 900, clamped: 720 px gives 0.8, and 1080 px gives 1.2, which is
        // clamped to 1.15.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.15f);
        DrawStatusPanel(scale);

        if (rounds == null) return;

        // Buy phase banner.
        if (rounds.BuyAllowed)
        {
            // Rounded up, so 0.2 s left still shows "1s".
            GUI.Label(new Rect(0, Screen.height * 0.16f, Screen.width, 40),
                "BUY PHASE - " + Mathf.CeilToInt(rounds.StateTimer) + "s   [B] SHOP", bannerStyle);
        }

        // End-of-round result banner.
        if (rounds.State == SunstoneRoundState.RoundOver && !string.IsNullOrEmpty(rounds.RoundBanner))
        {
            GUI.Label(new Rect(0, Screen.height * 0.30f, Screen.width, 90), rounds.RoundBanner, bannerStyle);
        }

        if (SunstoneVehicleSeat.PromptFresh)
        {
            GUI.Label(new Rect(0, Screen.height * 0.72f, Screen.width, 30),
                SunstoneVehicleSeat.CurrentPrompt, hintStyle);
        }
        if (SunstoneVehicleSeat.NoticeTime > 0f && !string.IsNullOrEmpty(SunstoneVehicleSeat.CurrentNotice))
        {
            GUI.Label(new Rect(0, Screen.height * 0.66f, Screen.width, 30),
                SunstoneVehicleSeat.CurrentNotice, hintStyle);
        }
        // A negative battery value means no drone is flying, so the hint is hidden.
        if (SunstoneFpvDroneFlight.ActiveBattery >= 0f)
        {
            GUI.Label(new Rect(0, Screen.height * 0.08f, Screen.width, 30),
                "FPV DRONE - battery " + Mathf.CeilToInt(SunstoneFpvDroneFlight.ActiveBattery) +
                "s   [LMB] detonate   [F] cancel", hintStyle);
        }

        // Action hints show only during a live round and outside vehicles. The FPV entry appears
        // only when drones are owned, and the Robot entry disappears once the kamikaze has been
        // used this round.
        if (rounds.State == SunstoneRoundState.Live && !SunstoneGameState.InVehicle)
        {
            string actions = "";
            if (SunstoneMatchInventory.FpvDronesOwned > 0) actions += "[5] FPV x" + SunstoneMatchInventory.FpvDronesOwned + "   ";
            if (!SunstoneMatchInventory.KamikazeUsedThisRound) actions += "[6] Robot   ";
            actions += "[7] Recon   [4] Knife   [V] Slash   [Q] Punch   [X] Kick   [Ctrl] Crouch";
            GUI.Label(new Rect(18, Screen.height - 34, Screen.width - 36, 26), actions, hintStyle);
        }
    }

    private void DrawStatusPanel(float scale)
    {
        float panelWidth = 330f * scale;
        // The defuse panel is 46 scaled units taller to fit the objective rows, which start at
        // 124.
        float panelHeight = (SunstoneDefuseMatch.Active ? 178f : 132f) * scale;
        float left = Screen.width - panelWidth - 18f;
        float top = 18f;
        GUI.DrawTexture(new Rect(left, top, panelWidth, panelHeight), panelTexture);

        var service = CircleAccount.Service;
        // Shows "$---" when no round manager was found.
        string cashText = rounds != null ? ("$" + rounds.Cash) : "$---";
        string scoreboard = rounds != null
            ? ("Round " + rounds.RoundIndex + "   Score " + rounds.RoundWins + ":" + rounds.RoundLosses)
            : "Round --   Score -:-";
        GUI.Label(new Rect(left + 16f * scale, top + 12f * scale, panelWidth - 32f * scale, 22f * scale),
            cashText + "      " + service.Circles + " C", labelStyle);
        GUI.Label(new Rect(left + 16f * scale, top + 36f * scale, panelWidth - 32f * scale, 22f * scale),
            scoreboard, labelStyle);

        GUI.Label(new Rect(left + 16f * scale, top + 60f * scale, panelWidth - 32f * scale, 22f * scale),
            "Player Lv." + service.PlayerLevel, labelStyle);
        if (weapon != null)
        {
            int weaponXp = service.GetWeaponXp(weapon.CurrentWeaponName);
            // The level comes from the weapon name, while the progress numbers come from the
            // stored XP.
            int weaponLevel = SunstoneProgression.WeaponLevelOf(weapon.CurrentWeaponName);
            int intoLevel = SunstoneProgression.WeaponXpIntoLevel(weaponXp);
            // Clamped to at least 1 so the bar fraction below never divides by zero.
            int toNext = Mathf.Max(1, SunstoneProgression.WeaponXpForNextLevel(weaponXp));
            GUI.Label(new Rect(left + 16f * scale, top + 84f * scale, panelWidth - 32f * scale, 22f * scale),
                weapon.CurrentWeaponName + "  Lv." + weaponLevel + "  " + intoLevel + "/" + toNext + " XP",
                smallStyle);
            // Example: 150 into a 400 XP level fills 0.375 of the bar width.
            DrawBar(new Rect(left + 16f * scale, top + 110f * scale, panelWidth - 32f * scale, 6f * scale),
                (float)intoLevel / toNext, xpTexture);
        }

        if (!SunstoneDefuseMatch.Active) return;
        if (defuseMatch == null) defuseMatch = FindAnyObjectByType<SunstoneDefuseMatch>();
        if (defuseMatch == null) return;
        float objectiveTop = top + 124f * scale;
        GUI.Label(new Rect(left + 16f * scale, objectiveTop, panelWidth - 32f * scale, 20f * scale),
            "ATK " + defuseMatch.AliveAttackers + "    DEF " + defuseMatch.AliveDefenders, labelStyle);
        // Shows the site and a rounded-up countdown while the bomb is planted or being defused,
        // and otherwise the state name in capitals.
        string bombText = defuseMatch.BombState == SunstoneBombState.Planted || defuseMatch.BombState == SunstoneBombState.Defusing
            ? "BOMB " + defuseMatch.SiteName + "  " + Mathf.CeilToInt(defuseMatch.BombSecondsRemaining) + "s"
            : "BOMB " + defuseMatch.BombState.ToString().ToUpperInvariant();
        GUI.Label(new Rect(left + 16f * scale, objectiveTop + 22f * scale, panelWidth - 32f * scale, 20f * scale),
            bombText, smallStyle);
        // A planted bomb shows the fuse timer; any other state shows the current plant or defuse
        // action's progress.
        float bombProgress = defuseMatch.BombState == SunstoneBombState.Planted ? defuseMatch.BombTimer01 : defuseMatch.ActionProgress01;
        DrawBar(new Rect(left + 16f * scale, objectiveTop + 46f * scale, panelWidth - 32f * scale, 7f * scale),
            bombProgress, bombTexture);
    }

    private void DrawBar(Rect rect, float value, Texture2D fill)
    {
        GUI.DrawTexture(rect, darkTexture);
        Rect inner = rect;
        // Clamping keeps values outside 0–1 from drawing past the track or with negative width.
        inner.width *= Mathf.Clamp01(value);
        GUI.DrawTexture(inner, fill);
    }

    private void EnsureStyles()
    {
        // Built lazily inside OnGUI, where GUI.skin is available.
        if (labelStyle != null) return;

        panelTexture = MakeTexture(new Color(0.015f, 0.018f, 0.022f, 0.78f));
        darkTexture = MakeTexture(new Color(0f, 0f, 0f, 0.42f));
        xpTexture = MakeTexture(new Color(0.25f, 0.82f, 1f, 0.9f));
        bombTexture = MakeTexture(new Color(1f, 0.58f, 0.18f, 0.92f));
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.86f, 0.94f, 0.98f) }
        };
        smallStyle = new GUIStyle(labelStyle)
        {
            fontSize = 13,
            normal = { textColor = new Color(0.74f, 0.86f, 0.9f) }
        };
        bannerStyle = new GUIStyle(labelStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 30,
            normal = { textColor = new Color(1f, 0.83f, 0.3f) }
        };
        hintStyle = new GUIStyle(labelStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 17,
            normal = { textColor = new Color(0.4f, 0.95f, 1f) }
        };
    }

    /// <summary>
    /// A 1×1 texture that DrawTexture stretches to fill any rect with a flat colour.
    /// </summary>
    private static Texture2D MakeTexture(Color color)
    {
        Texture2D texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }
}
