/*
 * Keeps a short list of kill lines, fed by the match manager's enemy-killed and player-died events
 * and by the static Push method. The list is drawn at the top right, newest first, and each line
 * fades and is dropped after 5.5 seconds. Awake registers the static instance that Push uses.
 * Start subscribes to the events, and OnDestroy unsubscribes and clears the registration.
 */
using System.Collections.Generic;
using UnityEngine;

// Лента убийств в углу.
public sealed class SunstoneKillFeed : MonoBehaviour {
    /// <summary>
    /// time holds Time.time when the line was added, which is used to compute its age.
    /// </summary>
    struct FeedEntry { public string text; public float time; public bool headshot; }

    const int MaxEntries = 6;
    const float LifeSeconds = 5.5f;

    /// <summary>
    /// The most recent Awake wins. Push does nothing while this is null.
    /// </summary>
    static SunstoneKillFeed instance;

    readonly List<FeedEntry> entries = new List<FeedEntry>();
    SunstoneMatchManager matchManager;
    SunstoneWeapon weapon;
    GUIStyle style;
    GUIStyle headshotStyle;
    Texture2D rowTexture;

    void Awake() { instance = this; }

    void Start() {
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        weapon = FindAnyObjectByType<SunstoneWeapon>();
        if (matchManager != null) {
            matchManager.EnemyKilled += OnEnemyKilled;
            matchManager.PlayerDied += OnPlayerDied;
        }
    }

    void OnDestroy() {
        if (matchManager != null) {
            matchManager.EnemyKilled -= OnEnemyKilled;
            matchManager.PlayerDied -= OnPlayerDied;
        }
        // Clears the registration only if it is still this one, so destroying an older copy cannot
        // remove a newer one.
        if (instance == this) instance = null;
    }

    void OnEnemyKilled(DamageableTarget target) {
        // The headshot flag is taken from the manager's last-hit state at the moment the event
        // fires.
        bool headshot = matchManager != null && matchManager.LastHitCritical;
        string weaponName = weapon != null ? weapon.CurrentWeaponName : "";
        // Strips "Enemy " from the object name, so "Enemy 3" becomes "3", and falls back to a
        // fixed label when the target is null.
        string victim = target != null ? target.name.Replace("Enemy ", "") : "враг";
        Add($"{CircleAccount.Service.DisplayName}  [{weaponName}]  ▶  {victim}", headshot);
    }

    void OnPlayerDied() {
        Add($"Противник  ▶  {CircleAccount.Service.DisplayName}", false);
    }

    public static void Push(string killer, string victim, string weaponName, bool headshot) {
        if (instance == null) return;
        // The bracketed weapon part is omitted when no weapon name is given.
        string weaponPart = string.IsNullOrEmpty(weaponName) ? "" : $"  [{weaponName}]";
        instance.Add($"{killer}{weaponPart}  ▶  {victim}", headshot);
    }

    void Add(string text, bool headshot) {
        entries.Add(new FeedEntry { text = text, time = Time.time, headshot = headshot });
        // Once a seventh line is added, the oldest at index 0 is removed.
        if (entries.Count > MaxEntries) entries.RemoveAt(0);
    }

    void OnGUI() {
        if (entries.Count == 0) return;
        EnsureStyles();
        float scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.15f);
        // At scale 1 this starts at 184, just below the status panel's 182-pixel bottom edge.
        float y = 160f * scale + 24f;
        float width = 330f * scale;
        float x = Screen.width - width - 18f;
        // Walking backwards draws the newest line first, and it lets RemoveAt skip expired lines
        // without shifting the ones still to be visited.
        for (int i = entries.Count - 1; i >= 0; i--) {
            FeedEntry entry = entries[i];
            float age = Time.time - entry.time;
            if (age > LifeSeconds) { entries.RemoveAt(i); continue; }
            // A line stays fully opaque until its last 1.65 s. At age 4.5 the alpha is 1.0 / 1.65
            // ≈ 0.61.
            float alpha = Mathf.Clamp01((LifeSeconds - age) / 1.65f);
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(x, y, width, 24f), rowTexture);
            string prefix = entry.headshot ? "☠ " : "";
            GUI.Label(new Rect(x + 10f, y + 2f, width - 20f, 20f), prefix + entry.text,
                entry.headshot ? headshotStyle : style);
            GUI.color = previous;
            y += 27f;
        }
    }

    void EnsureStyles() {
        // The row texture and both styles are created together, so one null check covers all
        // three.
        if (style != null) return;
        rowTexture = new Texture2D(1, 1);
        rowTexture.SetPixel(0, 0, new Color(0.02f, 0.03f, 0.04f, 0.62f));
        rowTexture.Apply();
        style = new GUIStyle(GUI.skin.label) {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.88f, 0.95f, 0.98f) }
        };
        headshotStyle = new GUIStyle(style) {
            normal = { textColor = new Color(1f, 0.55f, 0.25f) }
        };
    }
}
