/*
 * Grants the end-of-match rewards one time, when SunstoneRoundManager raises MatchEnded, and then
 * draws a centred IMGUI results panel. OnMatchEnded takes the win flag, eliminations, round wins
 * and score. It gets circle and XP amounts from SunstoneProgression and writes them, the match
 * record and the daily score to CircleAccount.Service. It then rolls for an artifact and stores
 * the daily top ten. OnGUI only draws those stored values along with the account's current totals.
 * Its replay button clears the UI flag and reloads the active scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// Итоги матча и награды в Circle-валюте: серклы, XP, выпадение артефакта.
public sealed class SunstoneMatchRewards : MonoBehaviour
{
    private SunstoneRoundManager rounds;
    private SunstoneMatchManager matchManager;
    /// <summary>
    /// Guards against a second MatchEnded call, which would grant the rewards twice.
    /// </summary>
    private bool rewardsGranted;
    /// <summary>
    /// Gates all drawing in OnGUI; it is set only once rewards are granted.
    /// </summary>
    private bool visible;

    private int circlesEarned;
    private int xpEarned;
    private CircleArtifact droppedArtifact;
    /// <summary>
    /// Starts out empty so that OnGUI can read Count before any leaderboard data has arrived.
    /// </summary>
    private List<CircleLeaderboardEntry> dailyTop = new List<CircleLeaderboardEntry>();

    private GUIStyle titleStyle;
    private GUIStyle lineStyle;
    private Texture2D panelTexture;

    private void Start()
    {
        // Both lookups run in Start. Without a round manager nothing subscribes, so no rewards are
        // granted and the panel never appears.
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();

        if (rounds != null)
        {
            rounds.MatchEnded += OnMatchEnded;
        }
    }

    private void OnDestroy()
    {
        if (rounds != null)
        {
            rounds.MatchEnded -= OnMatchEnded;
        }
    }

    private void OnMatchEnded()
    {
        // A repeated call returns before any account changes.
        if (rewardsGranted)
        {
            return;
        }

        rewardsGranted = true;
        visible = true;
        // Marks UI as open and frees the cursor so the player can click the replay button.
        SunstoneGameState.UiOpen = true;
        SunstonePlayerController.LockCursor(false);

        var service = CircleAccount.Service;
        // rounds is not null here, because this handler is subscribed only after rounds has been
        // found.
        var won = rounds.PlayerWonMatch;
        // A missing match manager counts as zero eliminations and zero score.
        var eliminations = matchManager != null ? matchManager.Eliminations : 0;
        var score = matchManager != null ? matchManager.Score : 0;

        // Amounts are stored in fields so the panel shows exactly what was granted.
        circlesEarned = SunstoneProgression.MatchCircleReward(won, eliminations, rounds.RoundWins);
        xpEarned = SunstoneProgression.MatchPlayerXp(score, eliminations, won);

        service.AddCircles(circlesEarned, "Награда за матч");
        service.AddPlayerXp(xpEarned);
        service.RegisterMatch(eliminations);
        // The daily score is submitted before GetDailyTop is read further down.
        service.SubmitDailyScore(score);

        // A null result means no artifact dropped this match.
        droppedArtifact = SunstoneProgression.RollArtifact();

        if (droppedArtifact != null)
        {
            service.AddArtifact(droppedArtifact);
        }

        // Asks for 10 entries and stores them; OnGUI does not query the service again for the
        // list.
        dailyTop = service.GetDailyTop(10);
    }

    private void OnGUI()
    {
        if (!visible)
        {
            return;
        }

        // Styles are built on first draw because GUI.skin can only be used from inside OnGUI.
        EnsureStyles();

        const float width = 640f;
        const float height = 560f;

        // Centres the 640×560 panel: on a 1920×1080 screen x is 640 and y is 260.
        var x = (Screen.width - width) * 0.5f;
        var y = (Screen.height - height) * 0.5f;

        GUI.DrawTexture(new Rect(x, y, width, height), panelTexture);

        var service = CircleAccount.Service;
        // cursorY moves down after each row, so rows stack from the top of the panel.
        var cursorY = y + 20f;
        var won = rounds.PlayerWonMatch;

        GUI.Label(new Rect(x, cursorY, width, 40f), won ? "ПОБЕДА" : "ПОРАЖЕНИЕ", titleStyle);
        cursorY += 48f;

        GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
            26f), $"Счёт матча: {rounds.RoundWins}:{rounds.RoundLosses}    Убийств: {(matchManager != null ? matchManager.Eliminations : 0)}    Очки: {(matchManager != null ? matchManager.Score : 0)}", lineStyle);
        cursorY += 34f;

        GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
            26f), $"Награда: +{circlesEarned} ◎ серклов    +{xpEarned} XP  (уровень {service.PlayerLevel})", lineStyle);
        cursorY += 34f;

        if (droppedArtifact != null)
        {
            GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
                26f), $"ВЫПАЛ АРТЕФАКТ: {droppedArtifact.title}  [{droppedArtifact.rarity}] — добавлен в Circle-аккаунт", lineStyle);
        }
        else
        {
            GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
                26f), "Артефакт в этот раз не выпал", lineStyle);
        }

        cursorY += 40f;
        GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
            26f), "ТОП-10 ДНЯ (награды из дневного бюджета серклов):", titleStyle);
        cursorY += 34f;

        // A placeholder line takes the list's place when the leaderboard is empty.
        if (dailyTop.Count == 0)
        {
            GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
                26f), "Пока нет результатов за сегодня", lineStyle);
            cursorY += 28f;
        }

        for (var i = 0; i < dailyTop.Count; i++)
        {
            GUI.Label(new Rect(x + 40f, cursorY, width - 80f,
                24f), $"{i + 1}. {dailyTop[i].playerName} — {dailyTop[i].score}", lineStyle);
            cursorY += 26f;
        }

        // The totals line sits a fixed 96 px above the panel's bottom edge, whatever the list
        // length; it shows live account values, not stored ones.
        GUI.Label(new Rect(x + 40f, y + height - 96f, width - 80f,
            26f), $"Всего серклов: {service.Circles} ◎    Артефактов: {service.Artifacts.Count}    Матчей: {service.MatchesPlayed}", lineStyle);

        // The 220 px button is centred horizontally, 56 px above the panel's bottom edge.
        if (GUI.Button(new Rect(x + width * 0.5f - 110f, y + height - 56f, 220f, 36f), "ИГРАТЬ СНОВА", lineStyle))
        {
            // UiOpen is a static field that survives a scene load, so it is cleared before the
            // reload.
            SunstoneGameState.UiOpen = false;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
    }

    /// <summary>
    /// A non-null titleStyle marks that all three assets already exist, so they are built only
    /// once.
    /// </summary>
    private void EnsureStyles()
    {
        if (titleStyle != null)
        {
            return;
        }

        // A 1×1 texture that DrawTexture stretches over the panel gives a near-black background at
        // 95% opacity.
        panelTexture = new Texture2D(1, 1);
        panelTexture.SetPixel(0, 0, new Color(0.03f, 0.04f, 0.05f, 0.95f));
        panelTexture.Apply();

        titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(1f, 0.83f, 0.3f) }
        };

        lineStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.88f, 0.95f, 0.98f) }
        };
    }
}
