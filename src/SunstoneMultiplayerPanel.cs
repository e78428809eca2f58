/*
 * Draws, with immediate-mode GUI, a panel to the right of screen centre that starts network play
 * and manages the friends list. Awake replaces the host and port with the values from the match
 * server config asset when that asset exists. Each matchmaking button sends the net session one
 * first line: a command, an optional code, and the account's display name. The panel stays hidden
 * until SetOpen(true) is called.
 */
using UnityEngine;

/// <summary>
/// The main menu's networked play panel: find a game, create a duel and show its code, join by
/// code, and the account's friends. It sits beside the main menu's buttons, in the same look.
/// </summary>
public sealed class SunstoneMultiplayerPanel : MonoBehaviour
{
    [Header("Match server (from Resources/MatchServerConfig)")]
    public string serverHost = "127.0.0.1";
    public int serverPort = 5072;

    private bool open;
    private string codeInput = "";
    private string friendInput = "";
    private GUIStyle titleStyle, labelStyle, buttonStyle;
    private Texture2D panelTex, buttonTex, accentTex;

    private void Awake()
    {
        SunstoneMatchServerConfig config = Resources.Load<SunstoneMatchServerConfig>("MatchServerConfig");
        if (config != null)
        {
            serverHost = config.host;
            serverPort = config.port;
        }
    }

    public void SetOpen(bool value)
    {
        open = value;
    }

    private void Connect(string firstLine)
    {
        SunstoneAudio.Play2D("click", 0.5f, 1f);
        SunstoneNetSession.Connect(serverHost, serverPort, firstLine);
    }

    private void OnGUI()
    {
        if (!open)
        {
            return;
        }
        EnsureStyles();

        // All sizes scale with screen height relative to 720, clamped to a range: 1080 gives 1.5,
        // while 480 gives 0.667, which is raised to 0.7.
        float s = Mathf.Clamp(Screen.height / 720f, 0.7f, 1.6f);
        // The panel's left edge is 170 scaled units right of centre, beside the main menu's
        // buttons.
        float x = Screen.width * 0.5f + 170f * s;
        float y = Screen.height * 0.2f;
        float w = 400f * s;
        float row = 34f * s;
        GUI.DrawTexture(new Rect(x, y, w, 470f * s), panelTex);
        GUI.DrawTexture(new Rect(x, y, w, 4f * s), accentTex);
        GUI.Label(new Rect(x, y + 10f * s, w, 30f * s), "МУЛЬТИПЛЕЕР", titleStyle);

        float bx = x + 20f * s;
        float bw = w - 40f * s;
        float by = y + 50f * s;
        string name = CircleAccount.Service.DisplayName;
        if (Button(new Rect(bx, by, bw, row), "НАЙТИ ИГРУ"))
        {
            Connect("FIND " + name);
        }
        by += row + 8f * s;
        if (Button(new Rect(bx, by, bw, row), "СОЗДАТЬ ДУЭЛЬ"))
        {
            Connect("HOST " + name);
        }
        by += row + 8f * s;
        GUI.SetNextControlName("mp_code");
        // The code field accepts at most 6 characters, and the join button does nothing while the
        // code is blank after trimming.
        codeInput = GUI.TextField(new Rect(bx, by, bw * 0.45f, row), codeInput, 6);
        if (Button(new Rect(bx + bw * 0.5f, by, bw * 0.5f, row), "ВОЙТИ ПО КОДУ") && codeInput.Trim().Length > 0)
        {
            // For example, code ABC123 and name Player give the line "JOIN ABC123 Player".
            Connect("JOIN " + codeInput.Trim() + " " + name);
        }
        by += row + 8f * s;
        SunstoneNetSession session = SunstoneNetSession.Current;
        GUI.Label(new Rect(bx, by, bw, row), "Статус: " + (session != null ? session.Status : "не подключено"), labelStyle);
        by += row + 4f * s;

        GUI.Label(new Rect(bx, by, bw, row), "Друзья:", labelStyle);
        by += row;
        // Each friend adds one 24-unit row, which pushes the add field and the close button
        // further down.
        foreach (string friend in CircleAccount.Service.Friends)
        {
            GUI.Label(new Rect(bx + 12f * s, by, bw, 24f * s), "• " + friend, labelStyle);
            by += 24f * s;
        }
        GUI.SetNextControlName("mp_friend");
        friendInput = GUI.TextField(new Rect(bx, by + 4f * s, bw * 0.6f, row), friendInput, 24);
        if (Button(new Rect(bx + bw * 0.65f, by + 4f * s, bw * 0.35f, row), "ДОБАВИТЬ") && friendInput.Trim().Length > 0)
        {
            // The field is cleared only after the trimmed name has been passed to the account
            // service.
            CircleAccount.Service.AddFriend(friendInput.Trim());
            friendInput = "";
        }
        by += row + 16f * s;
        if (Button(new Rect(bx, by, bw, row), "ЗАКРЫТЬ"))
        {
            SunstoneAudio.Play2D("click", 0.5f, 1f);
            open = false;
        }
    }

    /// <summary>
    /// Draws the background, a 4-pixel accent bar and the label, then lays an invisible GUI.Button
    /// over the same rect to detect the click.
    /// </summary>
    private bool Button(Rect rect, string label)
    {
        GUI.DrawTexture(rect, buttonTex);
        GUI.DrawTexture(new Rect(rect.x, rect.y, 4f, rect.height), accentTex);
        GUI.Label(rect, label, buttonStyle);
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    private void EnsureStyles()
    {
        // Styles are built on the first draw, because GUI.skin can only be read inside OnGUI.
        // titleStyle doubles as the flag that they are built.
        if (titleStyle != null)
        {
            return;
        }
        panelTex = Solid(new Color(0.07f, 0.10f, 0.13f, 0.96f));
        buttonTex = Solid(new Color(0.10f, 0.14f, 0.18f, 0.92f));
        accentTex = Solid(new Color(1f, 0.72f, 0.2f, 1f));
        titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.83f, 0.3f) } };
        labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.8f, 0.88f, 0.93f) } };
        buttonStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.96f, 0.99f) } };
    }

    private static Texture2D Solid(Color c)
    {
        // This is a 1 by 1 texture of one colour. Apply uploads the pixel, and DrawTexture
        // stretches it over any rect.
        Texture2D t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }
}
