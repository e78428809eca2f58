/*
 * Draws the game's main menu and, once a match has started, its pause menu, using Unity's
 * immediate-mode GUI in OnGUI. Start finds the round manager, player controller, weapon and
 * multiplayer panel once. It then loads settings from PlayerPrefs and the account service and
 * pushes them into those objects and into global audio, input, difficulty, screen and quality
 * state. The flags mainOpen, settingsOpen, matchStarted and touchPaused decide which panel OnGUI
 * draws. One settings panel is shared by both menus and edits the fields in place. SaveSettings
 * persists them, and ApplySettings makes them take effect.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Главное меню: список из 4 кнопок и карточка профиля поверх сцены.
/// Во время матча — меню паузы. Настройки сохраняются в PlayerPrefs.
/// </summary>
public sealed class SunstoneMainMenu : MonoBehaviour
{
    /// <summary>
    /// Starts true so the menu shows from the first frame; StartGame clears it and nothing in this
    /// class sets it back.
    /// </summary>
    bool mainOpen = true;
    bool settingsOpen;
    /// <summary>
    /// Stays false until StartGame, which keeps PauseVisible false before any match is started from
    /// here.
    /// </summary>
    bool matchStarted;
    bool touchMode;
    /// <summary>
    /// The cursor stays free in touch mode, so there the pause is held by this flag: the ESC
    /// button sets it and ПРОДОЛЖИТЬ clears it.
    /// </summary>
    bool touchPaused;

    /// <summary>
    /// Replaced in LoadSettings by the account's display name, so this default only shows if it is
    /// read before Start.
    /// </summary>
    string playerName = "Оператор";
    float sensitivity = 2.2f;
    float volume = 1f;
    float fov = 74f;
    int quality = 1;             // 0 низкая,1 средняя,2 высокая
    int difficulty = 1;          // 0 легко,1 средне,2 тяжело
    bool fullscreen = true;

    /// <summary>
    /// Looked up once in Start; each may be null, and every use below checks for that first.
    /// </summary>
    SunstoneRoundManager rounds;
    SunstonePlayerController controller;
    SunstoneWeapon weapon;
    SunstoneMultiplayerPanel multiplayerPanel;

    /// <summary>
    /// Built by EnsureStyles on the first OnGUI call; titleStyle doubles as the marker that they
    /// exist.
    /// </summary>
    GUIStyle titleStyle, subStyle, buttonStyle, hintStyle, labelStyle, profileStyle;
    Texture2D backTex, panelTex, buttonTex, buttonHoverTex, accentTex;

    /// <summary>
    /// LoadSettings must run before ApplySettings so the stored values, not the field defaults, are
    /// applied; setting UiOpen keeps PauseVisible false while the menu owns input.
    /// </summary>
    void Start()
    {
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        controller = FindAnyObjectByType<SunstonePlayerController>();
        weapon = FindAnyObjectByType<SunstoneWeapon>();
        multiplayerPanel = FindAnyObjectByType<SunstoneMultiplayerPanel>();
        LoadSettings();
        ApplySettings();
        SunstoneGameState.UiOpen = true;
        SunstonePlayerController.LockCursor(false);
    }

    void LoadSettings()
    {
        // The name comes from the account service rather than PlayerPrefs, and SaveSettings writes
        // it back there.
        playerName = CircleAccount.Service.DisplayName;
        sensitivity = PlayerPrefs.GetFloat("ss_sens", 2.2f);
        volume = PlayerPrefs.GetFloat("ss_vol", 1f);
        fov = PlayerPrefs.GetFloat("ss_fov", 74f);
        quality = PlayerPrefs.GetInt("ss_quality", 1);
        difficulty = PlayerPrefs.GetInt(SunstoneDifficulty.PrefKey, 1);
        fullscreen = PlayerPrefs.GetInt("ss_fullscreen", 1) == 1;
        // With no saved key, touch controls default to on for mobile platforms and off elsewhere.
        touchMode = PlayerPrefs.GetInt("ss_touch", Application.isMobilePlatform ? 1 : 0) == 1;
    }

    void SaveSettings()
    {
        PlayerPrefs.SetFloat("ss_sens", sensitivity);
        PlayerPrefs.SetFloat("ss_vol", volume);
        PlayerPrefs.SetFloat("ss_fov", fov);
        PlayerPrefs.SetInt("ss_quality", quality);
        // Only difficulty is clamped before storing; e.g. a value of 5 is saved as 2, while the
        // other settings are stored as they are.
        PlayerPrefs.SetInt(SunstoneDifficulty.PrefKey, Mathf.Clamp(difficulty, 0, 2));
        PlayerPrefs.SetInt("ss_fullscreen", fullscreen ? 1 : 0);
        PlayerPrefs.SetInt("ss_touch", touchMode ? 1 : 0);
        PlayerPrefs.Save();

        // A blank or whitespace-only name never reaches the account, although the field keeps the
        // blank text until the next load.
        if (!string.IsNullOrWhiteSpace(playerName) && playerName != CircleAccount.Service.DisplayName)
        {
            CircleAccount.Service.DisplayName = playerName;
        }
    }

    /// <summary>
    /// Called at Start, on StartGame, on Save and right after each quality, difficulty, fullscreen
    /// or touch click. Those clicks therefore take effect at once, while slider values take effect
    /// only on Save or StartGame.
    /// </summary>
    void ApplySettings()
    {
        if (controller != null)
        {
            controller.lookSensitivity = sensitivity;
        }
        // Volume is clamped to 0..1 for both the Unity listener and the game's own audio volume.
        AudioListener.volume = Mathf.Clamp01(volume);
        SunstoneAudio.MasterVolume = Mathf.Clamp01(volume);
        if (controller != null && controller.playerCamera != null)
        {
            controller.playerCamera.fieldOfView = fov;
        }
        weapon?.SetBaseFov(fov);
        SunstoneInput.TouchActive = touchMode;
        // Clamping before the cast keeps a stray stored value inside the three enum entries, e.g.
        // -1 becomes 0.
        SunstoneDifficulty.CurrentMode = (SunstoneDifficultyMode)Mathf.Clamp(difficulty, 0, 2);
        // The screen is changed only off mobile and only when the current mode differs, so
        // repeated calls from every toggle click do not reset the resolution. Fullscreen uses the
        // display's native size, and windowed uses a fixed 1280x720.
        if (!Application.isMobilePlatform)
        {
            if (fullscreen && Screen.fullScreenMode != FullScreenMode.ExclusiveFullScreen)
            {
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.ExclusiveFullScreen);
            }
            else if (!fullscreen && Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            }
        }
        // Only 0 and 2 are matched; 1 and any out-of-range stored value, e.g. 7, get the middle
        // preset.
        switch (quality)
        {
            case 0:
                QualitySettings.shadows = ShadowQuality.Disable;
                QualitySettings.antiAliasing = 0;
                QualitySettings.pixelLightCount = 1;
                QualitySettings.shadowDistance = 30f;
                break;
            case 2:
                QualitySettings.shadows = ShadowQuality.All;
                QualitySettings.antiAliasing = 4;
                QualitySettings.pixelLightCount = 4;
                QualitySettings.shadowDistance = 90f;
                break;
            default:
                QualitySettings.shadows = ShadowQuality.HardOnly;
                QualitySettings.antiAliasing = 2;
                QualitySettings.pixelLightCount = 2;
                QualitySettings.shadowDistance = 64f;
                break;
        }
    }

    /// <summary>
    /// While the main menu is open with mouse controls, a locked cursor is unlocked every frame so
    /// the buttons stay clickable.
    /// </summary>
    void Update()
    {
        if (mainOpen && !SunstoneInput.TouchActive && Cursor.lockState == CursorLockMode.Locked)
        {
            SunstonePlayerController.LockCursor(false);
        }
        // In touch mode the cursor never locks, so ESC sets this flag, and the flag is what shows
        // the pause panel.
        if (SunstoneInput.TouchActive && SunstoneInput.GetKeyDown(KeyCode.Escape))
        {
            touchPaused = true;
        }
    }

    /// <summary>
    /// Pause draws only after the main menu is closed and a match has begun, outside the buy phase,
    /// while the cursor is free (in touch mode, while paused), while no other UI claims input, and
    /// while the match is not finished. Resuming with a locked cursor therefore hides it.
    /// </summary>
    bool PauseVisible => !mainOpen && matchStarted && !SunstoneGameState.BuyPhase
        && (SunstoneInput.TouchActive ? touchPaused : Cursor.lockState != CursorLockMode.Locked)
        && !SunstoneGameState.UiOpen && rounds != null && !rounds.MatchFinished;

    /// <summary>
    /// Settings are saved first so edits made in the panel persist, then input is handed to
    /// gameplay before the round manager starts. If no round manager was found, the flags still
    /// change but PauseVisible stays false, because it requires rounds.
    /// </summary>
    public void StartGame()
    {
        SaveSettings();
        ApplySettings();
        mainOpen = false;
        settingsOpen = false;
        matchStarted = true;
        SunstoneGameState.UiOpen = false;
        SunstonePlayerController.LockCursor(true);
        SunstoneAudio.Play2D("click", 0.6f, 1f);
        rounds?.StartMatch();
    }

// ---------- отрисовка ----------

    void OnGUI()
    {
        // Styles are created here because GUI.skin is read during their construction, and they
        // must exist before any draw call.
        EnsureStyles();

        // The main menu takes priority; the pause panel is considered only after it is closed.
        if (mainOpen)
        {
            DrawMainMenu();
        }
        else if (PauseVisible)
        {
            DrawPauseMenu();
        }
    }

    void DrawMainMenu()
    {
        float sw = Screen.width;
        float sh = Screen.height;

        // Фон на весь экран
        GUI.DrawTexture(new Rect(0f, 0f, sw, sh), backTex);

        // UI scale follows screen height relative to 1080 and is clamped. A 720 px screen gives
        // 0.667, raised to 0.7, and a 2160 px screen gives 2, lowered to 1.5.
        float s = Mathf.Clamp(sh / 1080f, 0.7f, 1.5f);

        // Заголовок
        float titleY = sh * 0.12f;
        // Accent bar 440*s wide, centred horizontally and placed just under the 70*s-tall title
        // label.
        GUI.DrawTexture(new Rect(sw * 0.5f - 220f * s, titleY + 62f * s, 440f * s, 4f * s), accentTex);
        GUI.Label(new Rect(0f, titleY, sw, 70f * s), "SUNSTONE STRIKE", titleStyle);
        GUI.Label(new Rect(0f, titleY + 70f * s, sw, 28f * s), "v0.9.0-a · CircleLoyal · тактический шутер", subStyle);

        // Кнопки — по центру
        float btnW = 380f * s;
        float btnH = 56f * s;
        float gap = 14f * s;
        // Centres the 380*s-wide button column horizontally.
        float x = (sw - btnW) * 0.5f;
        float y = sh * 0.36f;

        // The settings panel replaces the buttons and the profile card; the early return skips
        // drawing both.
        if (settingsOpen)
        {
            DrawSettingsPanel((sw - 560f * s) * 0.5f, y - 40f * s, s);
            return;
        }

        // Each MenuButton call draws the button and reports a click in the same call. The column
        // then moves down by btnH+gap, which is 70 px per row at s=1.
        if (MenuButton(new Rect(x, y, btnW, btnH), "ИГРАТЬ", "Одиночный матч с ботами"))
        {
            StartGame();
        }
        y += btnH + gap;
        if (MenuButton(new Rect(x, y, btnW, btnH), "МУЛЬТИПЛЕЕР", "Найти игру · дуэль по коду · друзья"))
        {
            SunstoneAudio.Play2D("click", 0.5f, 1f);
            // Opens the multiplayer panel without closing this menu, which keeps drawing behind
            // it.
            multiplayerPanel?.SetOpen(true);
        }
        y += btnH + gap;
        if (MenuButton(new Rect(x, y, btnW, btnH), "НАСТРОЙКИ", "Управление, графика, звук"))
        {
            SunstoneAudio.Play2D("click", 0.5f, 1f);
            settingsOpen = true;
        }
        y += btnH + gap;
        if (MenuButton(new Rect(x, y, btnW, btnH), "ВЫХОД", "Закрыть игру"))
        {
            Application.Quit();
        }

        // Drawn last, so it appears above the background and buttons.
        DrawProfileCard(s);
    }

    void DrawProfileCard(float s)
    {
        ICircleAccountService account = CircleAccount.Service;
        float cardW = 560f * s;
        float cardH = 54f * s;
        float x = (Screen.width - cardW) * 0.5f;
        // The card sits 30*s above the bottom edge of the screen.
        float y = Screen.height - cardH - 30f * s;
        GUI.DrawTexture(new Rect(x, y, cardW, cardH), panelTex);
        GUI.DrawTexture(new Rect(x, y, 5f * s, cardH), accentTex);
        // The account's values are read every frame, so changes to the account show up
        // immediately.
        GUI.Label(new Rect(x + 20f * s, y, cardW - 40f * s, cardH), $"{account.DisplayName}      {account.Circles} ◎      Уровень {account.PlayerLevel}      Матчей: {account.MatchesPlayed}      Артефактов: {account.Artifacts.Count}", profileStyle);
    }

    void DrawPauseMenu()
    {
        float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.5f);
        float panW = 440f * s;
        // The panel grows from 340*s to 560*s tall when settings are open, so it frames the larger
        // settings panel.
        float panH = settingsOpen ? 560f * s : 340f * s;
        float x = (Screen.width - panW) * 0.5f;
        float y = (Screen.height - panH) * 0.5f;

        // затемнение фона
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), DimTexture());

        GUI.DrawTexture(new Rect(x, y, panW, panH), panelTex);
        GUI.DrawTexture(new Rect(x, y, panW, 4f * s), accentTex);
        GUI.Label(new Rect(x, y + 16f * s, panW, 34f * s), "ПАУЗА", titleStyle);

        if (settingsOpen)
        {
            // The settings panel is 560*s wide against the pause panel's 440*s, so shifting it
            // 60*s left centres it: 440/2 - 560/2 = -60.
            DrawSettingsPanel(x - 60f * s, y + 30f * s, s);
            return;
        }

        float btnW = panW - 60f * s;
        float btnH = 50f * s;
        float gap = 12f * s;
        float bx = x + 30f * s;
        float by = y + 66f * s;

        // Clearing touchPaused and locking the cursor both make PauseVisible false, so the panel
        // disappears on the next frame in either input mode.
        if (MenuButton(new Rect(bx, by, btnW, btnH), "ПРОДОЛЖИТЬ"))
        {
            touchPaused = false;
            SunstonePlayerController.LockCursor(true);
        }
        by += btnH + gap;
        if (MenuButton(new Rect(bx, by, btnW, btnH), "НАСТРОЙКИ"))
        {
            settingsOpen = true;
        }
        by += btnH + gap;
        if (MenuButton(new Rect(bx, by, btnW, btnH), "В ГЛАВНОЕ МЕНЮ"))
        {
            // Returns to the main menu by reloading the active scene through its build index
            // rather than by resetting flags here.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
        by += btnH + gap;
        if (MenuButton(new Rect(bx, by, btnW, btnH), "ВЫХОД ИЗ ИГРЫ"))
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// The dimming texture is created on first use and then cached in dimTexture.
    /// </summary>
    Texture2D DimTexture()
    {
        if (dimTexture == null)
        {
            dimTexture = Solid(new Color(0f, 0f, 0f, 0.6f));
        }
        return dimTexture;
    }
    Texture2D dimTexture;

    /// <summary>
    /// Shared by both menus and drawn every frame, it writes edited values straight into the
    /// fields. Sliders and the name field change state without applying it, while the selector
    /// buttons and toggles call ApplySettings right away.
    /// </summary>
    void DrawSettingsPanel(float x, float y, float s)
    {
        float w = 560f * s;
        float h = 500f * s;
        GUI.DrawTexture(new Rect(x, y, w, h), panelTex);
        GUI.DrawTexture(new Rect(x, y, w, 4f * s), accentTex);
        GUI.Label(new Rect(x, y + 12f * s, w, 32f * s), "НАСТРОЙКИ", titleStyle);

        float rowY = y + 62f * s;
        float rowH = 30f * s;
        float rowGap = 44f * s;
        float labelX = x + 30f * s;
        float ctrlX = x + 250f * s;
        float ctrlW = w - 280f * s;

        // Имя
        GUI.Label(new Rect(labelX, rowY, 220f * s, rowH), "Ник:", labelStyle);
        // Names are capped at 24 characters by the text field.
        playerName = GUI.TextField(new Rect(ctrlX, rowY, ctrlW, rowH), playerName, 24);
        rowY += rowGap;

        // Чувствительность
        GUI.Label(new Rect(labelX, rowY, 220f * s, rowH), $"Чувствительность: {sensitivity:0.0}", labelStyle);
        // The sliders limit each value to its range: sensitivity 0.5..5, volume 0..1 and field of
        // view 60..100. Their height is a fixed 20 px and is not scaled.
        sensitivity = GUI.HorizontalSlider(new Rect(ctrlX, rowY + 8f * s, ctrlW, 20f), sensitivity, 0.5f, 5f);
        rowY += rowGap;

        // Громкость
        GUI.Label(new Rect(labelX, rowY, 220f * s, rowH), $"Громкость: {Mathf.RoundToInt(volume * 100f)}%", labelStyle);
        volume = GUI.HorizontalSlider(new Rect(ctrlX, rowY + 8f * s, ctrlW, 20f), volume, 0f, 1f);
        rowY += rowGap;

        // FOV
        GUI.Label(new Rect(labelX, rowY, 220f * s, rowH), $"Поле зрения: {Mathf.RoundToInt(fov)}°", labelStyle);
        fov = GUI.HorizontalSlider(new Rect(ctrlX, rowY + 8f * s, ctrlW, 20f), fov, 60f, 100f);
        rowY += rowGap;

        // Графика
        GUI.Label(new Rect(labelX, rowY, 160f * s, rowH), "Графика:", labelStyle);
        string[] qLabels = { "НИЗК", "СРЕДН", "ВЫС" };
        // The selected option is drawn with the cyan hover style; clicking an option stores its
        // index 0..2.
        for (int i = 0; i < 3; i++)
        {
            bool active = quality == i;
            if (GUI.Button(new Rect(ctrlX + i * 92f * s, rowY - 2f * s, 86f * s, 30f * s), qLabels[i], active ? ButtonHoverStyle() : buttonStyle))
            {
                quality = i;
                ApplySettings();
                SunstoneAudio.Play2D("click", 0.4f, 1f);
            }
        }
        rowY += rowGap;

        // Сложность
        GUI.Label(new Rect(labelX, rowY, 160f * s, rowH), "Сложность:", labelStyle);
        string[] dLabels = { "ЛЕГКО", "СРЕДНЕ", "ТЯЖЕЛО" };
        for (int i = 0; i < 3; i++)
        {
            bool active = difficulty == i;
            if (GUI.Button(new Rect(ctrlX + i * 92f * s, rowY - 2f * s, 86f * s, 30f * s), dLabels[i], active ? ButtonHoverStyle() : buttonStyle))
            {
                difficulty = i;
                ApplySettings();
                SunstoneAudio.Play2D("click", 0.4f, 1f);
            }
        }
        rowY += rowGap;

        // Полный экран (только для ПК)
        if (!Application.isMobilePlatform)
        {
            if (Toggle(new Rect(labelX, rowY, w - 60f * s, 30f * s), fullscreen, "Полный экран"))
            {
                fullscreen = !fullscreen;
                ApplySettings();
                SunstoneAudio.Play2D("click", 0.4f, 1f);
            }
            rowY += rowGap;
        }

        // Тач-управление
        if (Toggle(new Rect(labelX, rowY, w - 60f * s, 30f * s), touchMode, "Мобильное управление (тач)"))
        {
            touchMode = !touchMode;
            ApplySettings();
            SunstoneAudio.Play2D("click", 0.4f, 1f);
            // Touch mode frees the cursor, and mouse mode locks it again right away. In the pause
            // the cursor stays free and the touch pause is held, so the panel stays open.
            if (mainOpen)
            {
                SunstonePlayerController.LockCursor(!touchMode);
            }
            else
            {
                touchPaused = true;
            }
        }
        rowY += rowGap;

        // Сохранить
        if (MenuButton(new Rect(x + 60f * s, y + h - 54f * s, w - 120f * s, 42f * s), "СОХРАНИТЬ"))
        {
            // Closing the panel returns to the buttons of whichever menu opened it.
            SaveSettings();
            ApplySettings();
            settingsOpen = false;
            SunstoneAudio.Play2D("pickup", 0.5f, 1f);
        }
    }

    /// <summary>
    /// Draws a checkbox square and a marked label, then returns true when an invisible button
    /// covering the whole row is clicked. The caller flips the value.
    /// </summary>
    bool Toggle(Rect rect, bool value, string label)
    {
        GUI.DrawTexture(new Rect(rect.x, rect.y + 3f, 22f, 22f), value ? accentTex : panelTex);
        GUI.Label(new Rect(rect.x + 32f, rect.y, rect.width - 32f, rect.height), (value ? "✔ " : "✖ ") + label, labelStyle);
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Hover is tested against the current mouse position to pick the texture and show the hint to
    /// the right. The click comes from an invisible GUI.Button, so the drawn textures show through.
    /// </summary>
    bool MenuButton(Rect rect, string label, string hint = null)
    {
        bool hover = rect.Contains(Event.current.mousePosition);
        GUI.DrawTexture(rect, hover ? buttonHoverTex : buttonTex);
        GUI.DrawTexture(new Rect(rect.x, rect.y, 4f, rect.height), accentTex);
        GUI.Label(rect, label, buttonStyle);
        if (!string.IsNullOrEmpty(hint) && hover)
        {
            GUI.Label(new Rect(rect.x + rect.width + 16f, rect.y, 320f, rect.height), hint, hintStyle);
        }
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    GUIStyle hoverStyle;
    /// <summary>
    /// A lazily built copy of buttonStyle with cyan text; it relies on EnsureStyles having already
    /// created buttonStyle.
    /// </summary>
    GUIStyle ButtonHoverStyle()
    {
        if (hoverStyle == null)
        {
            hoverStyle = new GUIStyle(buttonStyle);
            hoverStyle.normal.textColor = new Color(0.3f, 0.95f, 1f);
        }
        return hoverStyle;
    }

    void EnsureStyles()
    {
        // Returns at once after the first build, so textures and styles are created only once per
        // component.
        if (titleStyle != null)
        {
            return;
        }
        backTex = Solid(new Color(0.02f, 0.035f, 0.05f, 1f));
        panelTex = Solid(new Color(0.07f, 0.10f, 0.13f, 0.96f));
        buttonTex = Solid(new Color(0.10f, 0.14f, 0.18f, 0.92f));
        buttonHoverTex = Solid(new Color(0.16f, 0.24f, 0.32f, 0.96f));
        accentTex = Solid(new Color(1f, 0.72f, 0.2f, 1f));

        titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 34,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(1f, 0.83f, 0.3f) }
        };
        subStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(0.65f, 0.75f, 0.82f) }
        };
        buttonStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(0.9f, 0.96f, 0.99f) }
        };
        hintStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.55f, 0.7f, 0.8f) }
        };
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.8f, 0.88f, 0.93f) }
        };
        profileStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.85f, 0.92f, 0.97f) }
        };
    }

    /// <summary>
    /// Returns a 1x1 texture of a single colour, which GUI.DrawTexture stretches over any
    /// rectangle; Apply uploads the pixel before use.
    /// </summary>
    static Texture2D Solid(Color c)
    {
        Texture2D t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }
}
