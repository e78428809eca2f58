/*
 * Keeps a bounded list of chat lines from the local player, the system, remote senders and
 * occasional bot replies, and draws them with IMGUI. Pressing Enter while the field is closed
 * opens it, sets the shared UiOpen flag and unlocks the cursor. A second Enter sends, and Escape
 * closes without sending. Closing clears UiOpen and relocks the cursor only when neither the buy
 * phase nor a finished match is keeping the UI open. OnGUI normally shows the last 4 lines fading
 * out, and the last 12 over a panel while typing, during the buy phase or after the match.
 */
using System.Collections.Generic;
using UnityEngine;

// Match chat. Enter opens a field, Enter sends.
// Recent messages show over the game world; the history remains while the field
// is open. Bot teammates may still chime in occasionally, and remote players can
// appear via AddNetworkMessage.
public sealed class SunstoneChat : MonoBehaviour
{
    /// <summary>
    /// Raised with the trimmed text of local messages only, after they are added to history; system
    /// and network messages do not raise it.
    /// </summary>
    public event System.Action<string> MessageSent;

    // When true no bot teammate replies to the player's messages.
    public bool suppressBotReplies;

    public int maxHistory = 60;
    /// <summary>
    /// A line stays fully opaque for the first 60% of this time and fades over the last 40%. With 6
    /// seconds it is solid until 3.6 s and gone at 6 s.
    /// </summary>
    public float fadeSeconds = 6f;

    private readonly List<ChatMessage> history = new List<ChatMessage>();
    private bool inputOpen;
    private string inputText = "";
    private SunstoneRoundManager rounds;
    private GUIStyle messageStyle;
    private GUIStyle inputStyle;
    private Texture2D panelTexture;

    /// <summary>
    /// Canned lines chosen at random by BotReply.
    /// </summary>
    private static readonly string[] BotReplies =
    {
        "принял", "иду на точку", "прикрой", "враг у ядра!", "gg", "круто сыграл", "+1", "ждём закупку"
    };

    private struct ChatMessage
    {
        public string sender;
        public string text;
        public float time;
    }

    private void Start()
    {
        // May be null; every later use checks it.
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        AddSystemMessage("Чат подключён. Enter — написать сообщение.");
    }

    public void AddSystemMessage(string text)
    {
        Push("СИСТЕМА", text);
    }

    public void AddNetworkMessage(string sender, string text)
    {
        Push(sender, text);
    }

    private void Push(string sender, string text)
    {
        history.Add(new ChatMessage { sender = sender, text = text, time = Time.time });
        // Removes one entry per push, which holds the count at maxHistory as long as maxHistory is
        // not lowered while running.
        if (history.Count > maxHistory) history.RemoveAt(0);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (!inputOpen)
            {
                inputOpen = true;
                SunstoneGameState.UiOpen = true;
                SunstonePlayerController.LockCursor(false);
            }
            else
            {
                // Send also closes the field when the trimmed text is empty.
                Send();
            }
        }
        if (inputOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            CloseInput();
        }
    }

    private void Send()
    {
        string text = inputText.Trim();
        inputText = "";
        if (text.Length > 0)
        {
            Push(CircleAccount.Service.DisplayName, text);
            MessageSent?.Invoke(text);
            // 40% chance per sent message. Each success schedules a separate reply 1.2–3 s later,
            // so quick sends can queue several.
            if (!suppressBotReplies && Random.value < 0.4f)
            {
                Invoke(nameof(BotReply), Random.Range(1.2f, 3f));
            }
        }
        CloseInput();
    }

    private void BotReply()
    {
        Push("Союзник", BotReplies[Random.Range(0, BotReplies.Length)]);
    }

    private void CloseInput()
    {
        inputOpen = false;
        bool matchOver = rounds != null && rounds.MatchFinished;
        bool buyPhaseOpen = rounds != null && rounds.BuyAllowed;
        if (!matchOver && !buyPhaseOpen)
        {
            SunstoneGameState.UiOpen = false;
            SunstonePlayerController.LockCursor(true);
        }
    }

    private void OnGUI()
    {
        if (!SunstoneGameState.MatchStarted) return;
        EnsureStyles();

        // History stays fully visible while typing, during the buy phase and after the match;
        // otherwise only recent lines show and they fade.
        bool showHistory = inputOpen || (rounds != null && (rounds.MatchFinished || rounds.BuyAllowed));
        float bottom = Screen.height - 90f;
        int drawn = 0;
        int maxLines = showHistory ? 12 : 4;
        if (showHistory)
        {
            float height = maxLines * 22f + 12f;
            GUI.DrawTexture(new Rect(14f, bottom - maxLines * 22f - 8f, 460f, height), panelTexture);
        }
        // Walks newest to oldest. Row 0, the newest line, is drawn just above the bottom edge and
        // older lines stack upward.
        for (int i = history.Count - 1; i >= 0 && drawn < maxLines; i--, drawn++)
        {
            ChatMessage message = history[i];
            float age = Time.time - message.time;
            // History is in time order, so once one line is too old every older line is too, and
            // the loop can stop.
            if (!showHistory && age > fadeSeconds) break;
            // Example with fadeSeconds 6 and age 4.8: 1 - (4.8 - 3.6) / 2.4 = 0.5 alpha.
            float alpha = showHistory ? 1f : Mathf.Clamp01(1f - (age - fadeSeconds * 0.6f) / (fadeSeconds * 0.4f));
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(new Rect(22f, bottom - drawn * 22f - 22f, 640f, 22f),
                "<b>" + message.sender + ":</b> " + message.text, messageStyle);
            GUI.color = previous;
        }

        if (inputOpen)
        {
            GUI.DrawTexture(new Rect(14f, bottom + 4f, 460f, 30f), panelTexture);
            GUI.SetNextControlName("SunstoneChatInput");
            // Input is limited to 120 characters.
            inputText = GUI.TextField(new Rect(20f, bottom + 8f, 448f, 24f), inputText, 120, inputStyle);
            // Focus is set again on every pass so keystrokes go to the field while it is open.
            GUI.FocusControl("SunstoneChatInput");
        }
        else if (rounds != null && rounds.MatchFinished)
        {
            GUI.Label(new Rect(22f, bottom + 8f, 500f, 24f), "Enter — написать в чат", messageStyle);
        }
    }

    private void EnsureStyles()
    {
        // Built lazily here because GUI.skin can only be used inside OnGUI.
        if (messageStyle != null) return;
        panelTexture = new Texture2D(1, 1);
        panelTexture.SetPixel(0, 0, new Color(0.02f, 0.03f, 0.04f, 0.6f));
        panelTexture.Apply();
        messageStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            richText = true,
            normal = { textColor = new Color(0.9f, 0.96f, 1f) }
        };
        inputStyle = new GUIStyle(GUI.skin.textField) { fontSize = 14 };
    }
}
