/*
 * Draws an on-screen touch overlay and turns touches into virtual input written through
 * SunstoneInput. Update runs before other scripts each frame, so controllers read this frame's
 * virtual keys. Each new touch goes to a button if it lands on one, else to the joystick if it
 * starts in the lower-left zone, else to camera look; later phases of that finger reuse the same
 * role. Button rectangles use GUI coordinates (top-left origin), while the joystick and look use
 * screen coordinates (bottom-left origin). OnGUI only draws, from the same layout and state. The
 * F9 toggle is saved under the "ss_touch" preference.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Мобильное (виртуальное) управление.
/// Авто-включается на телефоне, вручную переключается клавишей F9 (ПК-тест).
/// Оставляет штатное WASD/мышь/клавиатуру — просто добавляет сенсорный ввод поверх.
/// Порядок выполнения -1000: выставляет кнопки ДО всех контроллеров за текущий кадр.
/// </summary>
[DefaultExecutionOrder(-1000)]
public sealed class SunstoneMobileControls : MonoBehaviour
{
    public float lookScale = 0.02f;            // чувствительность тачпада
    public float joystickRadius = 130f;        // радиус зоны джойстика (в UI-координатах)

    private SunstoneRoundManager rounds;

    // состояние касаний
    private int joystickFinger = -1;
    /// <summary>
    /// -1 means no finger has the role; at most one finger is tracked for the joystick and one for
    /// look.
    /// </summary>
    private int lookFinger = -1;
    /// <summary>
    /// Maps a fingerId to the button it pressed, so ending that touch releases the right button.
    /// </summary>
    private readonly Dictionary<int, string> buttonFinger = new Dictionary<int, string>();

    // кнопки, которые остаются "залипшими" после тапа
    private bool crouchToggle;
    /// <summary>
    /// Set when the aim button is pressed and cleared when that finger lifts; Update writes it to
    /// mouse button 1 every frame.
    /// </summary>
    private bool aimHeld;

    /// <summary>
    /// Screen position where the joystick finger first touched; movement is measured from here.
    /// </summary>
    private Vector2 joystickOrigin;
    /// <summary>
    /// Look finger's position last frame; look input is the change from it.
    /// </summary>
    private Vector2 lookPrev;

    // раскладка кнопок: id -> прямоугольник в UI-координатах (px от левого верха)
    private readonly Dictionary<string, Rect> buttons = new Dictionary<string, Rect>();

    // текстуры/стиль для отрисовки
    private Texture2D padBase, padKnob, btnBg, btnBgActive;
    private GUIStyle btnStyle;

    /// <summary>
    /// Screen size the layout was built for; starting at 0, it forces the first build.
    /// </summary>
    private float lastScreenW, lastScreenH;

    /// <summary>
    /// Touch mode is turned on for mobile platforms or touch-capable non-editor builds. A saved
    /// preference of 1 or 0 then overrides that; the default -1 leaves the detected value.
    /// </summary>
    private void Start()
    {
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        SunstoneInput.Ensure();
        // автоопределение телефона
        if (Application.isMobilePlatform || (Input.touchSupported && !Application.isEditor))
        {
            SunstoneInput.TouchActive = true;
        }
        // сохранённый выбор перекрывает автоопределение
        if (PlayerPrefs.GetInt("ss_touch", -1) == 1)
        {
            SunstoneInput.TouchActive = true;
        }
        else if (PlayerPrefs.GetInt("ss_touch", -1) == 0)
        {
            SunstoneInput.TouchActive = false;
        }
    }

    private void Update()
    {
        // F9 — переключить режим (на ПК для теста)
        if (Input.GetKeyDown(KeyCode.F9))
        {
            SunstoneInput.TouchActive = !SunstoneInput.TouchActive;
            PlayerPrefs.SetInt("ss_touch", SunstoneInput.TouchActive ? 1 : 0);
            // The cursor is locked only when touch mode is turned off.
            SunstonePlayerController.LockCursor(!SunstoneInput.TouchActive);
        }
        if (!SunstoneInput.TouchActive)
        {
            return;
        }

        // залипшие кнопки (приседание/прицел) выставляем каждый кадр до контроллеров
        SunstoneInput.SetHold(KeyCode.C, crouchToggle);
        SunstoneInput.SetMouseHold(1, aimHeld);

        // In menus, in the buy phase or before the match starts, all finger roles and held buttons
        // are dropped.
        if (!ControlsUsable())
        {
            ResetAll();
            return;
        }

        // The layout must exist before touches are processed, because AssignBegan hit-tests
        // against it.
        EnsureLayout();
        ProcessTouches();

        // мышь на ПК в редакторе как дублирование (ПКМ-вращение) — удобно тестить
        if (Application.isEditor || !Input.touchSupported)
        {
            // In the editor or without touch hardware, dragging with the right mouse button feeds
            // look, scaled by 8.
            if (Input.GetMouseButton(1))
            {
                SunstoneInput.AddLook(Input.GetAxis("Mouse X") * 8f, Input.GetAxis("Mouse Y") * 8f);
            }
        }
    }

    private bool ControlsUsable()
    {
        if (SunstoneGameState.UiOpen || SunstoneGameState.BuyPhase)
        {
            return false;
        }
        if (!SunstoneGameState.MatchStarted)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Zeroes movement and frees both finger roles, then releases each held button before clearing
    /// the map.
    /// </summary>
    private void ResetAll()
    {
        SunstoneInput.SetMove(0f, 0f);
        joystickFinger = -1;
        lookFinger = -1;
        // отпускаем удерживаемые кнопки
        foreach (var kv in buttonFinger)
        {
            ReleaseButton(kv.Value);
        }
        buttonFinger.Clear();
    }

    // ---------------- Touch processing ----------------

    private void ProcessTouches()
    {
        for (var i = 0; i < Input.touchCount; i++)
        {
            var t = Input.GetTouch(i);
            var pos = t.position; // экранные (origin слева внизу)
            // Flips y into GUI space to match the button rectangles: on a 1080-pixel screen, y 100
            // becomes 980.
            var guiPos = new Vector2(pos.x, Screen.height - pos.y);

            switch (t.phase)
            {
                case TouchPhase.Began:
                    AssignBegan(t.fingerId, pos, guiPos);
                    break;
                case TouchPhase.Moved:
                // Stationary fingers also update: the joystick keeps re-sending the same vector,
                // and look adds a zero delta.
                case TouchPhase.Stationary:
                    UpdateFinger(t.fingerId, pos);
                    break;
                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                    EndFinger(t.fingerId);
                    break;
            }
        }
    }

    private void AssignBegan(int finger, Vector2 pos, Vector2 guiPos)
    {
        // 1) кнопки
        foreach (var kv in buttons)
        {
            // The first rectangle found containing the touch wins, and the touch becomes that
            // button for its whole life.
            if (kv.Value.Contains(guiPos))
            {
                buttonFinger[finger] = kv.Key;
                PressButton(kv.Key);
                return;
            }
        }

        // 2) левая половина → джойстик (если свободен)
        if (joystickFinger < 0 && pos.x < Screen.width * 0.45f && pos.y < Screen.height * 0.6f)
        {
            joystickFinger = finger;
            joystickOrigin = pos;
            SunstoneInput.SetMove(0f, 0f);
            return;
        }

        // 3) всё остальное → зона вращения камеры
        if (lookFinger < 0)
        {
            lookFinger = finger;
            lookPrev = pos;
        }
    }

    private void UpdateFinger(int finger, Vector2 pos)
    {
        if (finger == joystickFinger)
        {
            var d = pos - joystickOrigin;
            // The offset is clamped to the radius, then divided by it. With radius 130, a 65-pixel
            // drag right gives (0.5, 0), and 260 pixels gives (1, 0). Screen y grows upward, so
            // dragging up gives positive forward input.
            var v = Vector2.ClampMagnitude(d, joystickRadius) / joystickRadius;
            SunstoneInput.SetMove(v.x, v.y);
        }
        else if (finger == lookFinger)
        {
            var d = pos - lookPrev;
            lookPrev = pos;
            // Example: a 50-pixel move with lookScale 0.02 adds 1 unit of look.
            SunstoneInput.AddLook(d.x * lookScale, d.y * lookScale);
        }
    }

    /// <summary>
    /// Each finger has at most one role, so the first match decides what is released.
    /// </summary>
    private void EndFinger(int finger)
    {
        if (finger == joystickFinger)
        {
            joystickFinger = -1;
            SunstoneInput.SetMove(0f, 0f);
            return;
        }
        if (finger == lookFinger)
        {
            lookFinger = -1;
            return;
        }
        if (buttonFinger.TryGetValue(finger, out var id))
        {
            ReleaseButton(id);
            buttonFinger.Remove(finger);
        }
    }

    // нажатие/отпускание кнопок
    private void PressButton(string id)
    {
        switch (id)
        {
            case "fire": SunstoneInput.SetMouseHold(0, true); break;           // удержание = автоматический огонь
            case "aim": aimHeld = true; break;                                  // залипший прицел
            case "sprint": SunstoneInput.SetHold(KeyCode.LeftShift, true); break;
            case "jump": SunstoneInput.Press(KeyCode.Space); break;
            case "crouch": crouchToggle = !crouchToggle; break;                 // залипший присед
            case "reload": SunstoneInput.Press(KeyCode.R); break;
            case "w1": SunstoneInput.Press(KeyCode.Alpha1); break;
            case "w2": SunstoneInput.Press(KeyCode.Alpha2); break;
            case "w3": SunstoneInput.Press(KeyCode.Alpha3); break;
            case "knife": SunstoneInput.Press(KeyCode.Alpha4); break;
            case "punch": SunstoneInput.Press(KeyCode.Q); break;
            case "kick": SunstoneInput.Press(KeyCode.X); break;
            case "fpv": SunstoneInput.Press(KeyCode.Alpha5); break;
            case "robot": SunstoneInput.Press(KeyCode.Alpha6); break;
            case "recon": SunstoneInput.Press(KeyCode.Alpha7); break;
            case "frag": SunstoneInput.Press(KeyCode.G); break;
            case "flash": SunstoneInput.Press(KeyCode.H); break;
            case "smoke": SunstoneInput.Press(KeyCode.J); break;
            case "menu": SunstoneInput.Press(KeyCode.Escape); break;
            case "use":
                SunstoneInput.Press(KeyCode.E); SunstoneInput.SetHold(KeyCode.E, true);
                SunstoneInput.Press(KeyCode.F); SunstoneInput.SetHold(KeyCode.F, true);
                break;
            case "buy": SunstoneInput.Press(KeyCode.B); break;
        }
    }

    /// <summary>
    /// Only buttons that were held need releasing; one-shot presses and the crouch toggle are
    /// ignored here.
    /// </summary>
    private void ReleaseButton(string id)
    {
        switch (id)
        {
            case "fire": SunstoneInput.SetMouseHold(0, false); break;
            case "aim": aimHeld = false; break;
            case "sprint": SunstoneInput.SetHold(KeyCode.LeftShift, false); break;
            case "use":
                SunstoneInput.SetHold(KeyCode.E, false);
                SunstoneInput.SetHold(KeyCode.F, false);
                break;
        }
    }

    // ---------------- Layout ----------------

    private void EnsureLayout()
    {
        // Rebuilds only when the screen size changes or no layout exists yet.
        if (Mathf.Approximately(lastScreenW, Screen.width) && Mathf.Approximately(lastScreenH, Screen.height) && buttons.Count > 0)
        {
            return;
        }
        lastScreenW = Screen.width;
        lastScreenH = Screen.height;
        buttons.Clear();

        // Size scale relative to a 1080-pixel-tall screen, clamped to 0.7–1.4. At 1080p it is 1
        // (big 96, mid 74, small 58, margin 26); a 720p screen gives 0.667, raised to 0.7; 2160p
        // gives 2, capped at 1.4.
        var sc = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.4f);
        var big = 96f * sc;
        var mid = 74f * sc;
        var small = 58f * sc;
        var margin = 26f * sc;
        float w = Screen.width;
        float h = Screen.height;

        // правый нижний угол: огонь и кнопки вокруг него
        buttons["fire"] = new Rect(w - big - margin, h - big - margin, big, big);
        buttons["aim"] = new Rect(w - big - margin - mid - 12f, h - mid - margin - 8f, mid, mid);
        buttons["reload"] = new Rect(w - big - margin, h - big - margin - mid - 12f, mid, mid);
        buttons["jump"] = new Rect(w - big - margin - mid - mid - 24f, h - mid - margin, mid, mid);
        buttons["crouch"] = new Rect(w - big - margin - mid - mid - 24f, h - mid - margin - mid - 12f, mid, mid);
        // At 1080p this sits at (26, 823.6), inside the joystick zone; buttons are checked first,
        // so touches here sprint instead of starting the joystick.
        buttons["sprint"] = new Rect(margin, h - big * 2.4f - margin, mid, mid);

        // правый край: столбик оружия
        var weaponX = w - small - 8f;
        var weaponY = h * 0.28f;
        buttons["w1"] = new Rect(weaponX, weaponY, small, small);
        weaponY += small + 8f;
        buttons["w2"] = new Rect(weaponX, weaponY, small, small);
        weaponY += small + 8f;
        buttons["w3"] = new Rect(weaponX, weaponY, small, small);
        weaponY += small + 8f;
        buttons["knife"] = new Rect(weaponX, weaponY, small, small);

        // верхний ряд справа налево: магазин, гаджеты, использование
        var topX = w - small - 8f;
        var topY = 8f;
        buttons["buy"] = new Rect(topX, topY, small, small);
        topX -= small + 8f;
        buttons["fpv"] = new Rect(topX, topY, small, small);
        topX -= small + 8f;
        buttons["robot"] = new Rect(topX, topY, small, small);
        topX -= small + 8f;
        buttons["recon"] = new Rect(topX, topY, small, small);
        topX -= small + 8f;
        buttons["use"] = new Rect(topX, topY, small, small);

        // второй ряд: гранаты
        var grenadeX = w - small - 8f;
        var grenadeY = topY + small + 8f;
        buttons["frag"] = new Rect(grenadeX, grenadeY, small, small);
        grenadeX -= small + 8f;
        buttons["flash"] = new Rect(grenadeX, grenadeY, small, small);
        grenadeX -= small + 8f;
        buttons["smoke"] = new Rect(grenadeX, grenadeY, small, small);

        buttons["menu"] = new Rect(margin, 8f, small, small);

        // рукопашная — слева от столбика оружия
        buttons["punch"] = new Rect(weaponX - small - 8f, h * 0.28f, small, small);
        buttons["kick"] = new Rect(weaponX - small - 8f, h * 0.28f + small + 8f, small, small);
    }

    // ---------------- Rendering ----------------

    private void OnGUI()
    {
        if (!SunstoneInput.TouchActive)
        {
            return;
        }
        EnsureTextures();
        // When the controls are not usable, only a faint hint label is drawn.
        if (!ControlsUsable())
        {
            GUI.color = new Color(1f, 1f, 1f, 0.5f);
            GUI.Label(new Rect(10f, Screen.height - 26f, 400f, 22f), "Мобильный режим ВКЛ (F9 — выкл)");
            GUI.color = Color.white;
            return;
        }
        EnsureLayout();

        var r = joystickRadius;
        // When idle, the pad is drawn at a fixed lower-left spot; while dragging, it is centred
        // where the finger first touched. Both are in screen space, as DrawCircle expects.
        var baseCenter = joystickFinger >= 0 ? joystickOrigin : new Vector2(r + 40f, r + 40f);
        // The knob is offset by the raw finger offset, clamped to the radius and not normalized.
        var knobPos = baseCenter + (joystickFinger >= 0
            ? Vector2.ClampMagnitude(Input.GetTouch(FindTouchIndex(joystickFinger)).position - joystickOrigin, r)
            : Vector2.zero);

        DrawCircle(baseCenter, r, padBase);
        DrawCircle(knobPos, r * 0.42f, padKnob);

        DrawButton("fire", "ОГОНЬ", SunstoneInput.GetMouseButton(0));
        DrawButton("aim", "ПРИЦЕЛ", aimHeld);
        DrawButton("reload", "R", false);
        DrawButton("jump", "ПРЫЖ", false);
        DrawButton("crouch", "СИД", crouchToggle);
        DrawButton("sprint", "БЕГ", SunstoneInput.GetKey(KeyCode.LeftShift));
        DrawButton("w1", "1", false);
        DrawButton("w2", "2", false);
        DrawButton("w3", "3", false);
        DrawButton("knife", "НОЖ", SunstoneMelee.KnifeEquipped);
        DrawButton("punch", "КУЛАК", false);
        DrawButton("kick", "НОГА", false);
        DrawButton("buy", "МАГ", false);
        DrawButton("fpv", "ДРОН", false);
        DrawButton("robot", "БОТ", false);
        DrawButton("recon", "РАЗВ", false);
        DrawButton("frag", "HE", false);
        DrawButton("flash", "FB", false);
        DrawButton("smoke", "SMK", false);
        DrawButton("menu", "ESC", false);
        DrawButton("use", "E", false);
    }

    /// <summary>
    /// Maps a fingerId to its index in this frame's touch list; returns 0 when no touch has that
    /// id.
    /// </summary>
    private int FindTouchIndex(int finger)
    {
        for (var i = 0; i < Input.touchCount; i++)
        {
            if (Input.GetTouch(i).fingerId == finger)
            {
                return i;
            }
        }
        return 0;
    }

    private void DrawButton(string id, string label, bool active)
    {
        if (!buttons.TryGetValue(id, out var rect))
        {
            return;
        }
        GUI.DrawTexture(rect, active ? btnBgActive : btnBg);
        GUI.Label(rect, label, btnStyle);
    }

    private void DrawCircle(Vector2 center, float radius, Texture2D tex)
    {
        // Converts the screen-space center to a GUI rectangle. Example: center y 170, radius 130
        // on a 1080-pixel screen gives top 780.
        GUI.DrawTexture(new Rect(center.x - radius, Screen.height - center.y - radius, radius * 2f, radius * 2f), tex);
    }

    /// <summary>
    /// Textures and style are built once, on first draw; a null btnBg marks them as not built. Font
    /// size scales like the layout: 15 at 1080p, 21 at 2160p.
    /// </summary>
    private void EnsureTextures()
    {
        if (btnBg != null)
        {
            return;
        }
        padBase = CircleTex(64, new Color(1f, 1f, 1f, 0.12f), new Color(1f, 1f, 1f, 0.35f));
        padKnob = CircleTex(48, new Color(0.3f, 0.85f, 1f, 0.4f), new Color(0.4f, 0.95f, 1f, 0.8f));
        btnBg = CircleTex(56, new Color(0.05f, 0.07f, 0.09f, 0.55f), new Color(0.6f, 0.85f, 1f, 0.5f));
        btnBgActive = CircleTex(56, new Color(0.3f, 0.85f, 1f, 0.55f), new Color(0.8f, 0.97f, 1f, 0.9f));
        var sc = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.4f);
        btnStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(15f * sc), fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.92f, 0.97f, 1f) } };
    }

    private static Texture2D CircleTex(int size, Color fill, Color ring)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var c = size * 0.5f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Distance from the center, divided by half the size, so 1 is the edge. On a
                // 64-pixel texture at row 32, x = 5 gives 0.84 (fill), x = 4 gives 0.875 (ring)
                // and x = 0 gives exactly 1 (still ring).
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                Color col;
                if (d > 1f)
                {
                    col = new Color(0f, 0f, 0f, 0f);
                }
                else if (d > 0.86f)
                {
                    col = ring;
                }
                else
                {
                    col = fill;
                }
                tex.SetPixel(x, y, col);
            }
        }
        // Apply uploads the pixels set above; Clamp stops edge pixels from wrapping when the
        // texture is scaled.
        tex.Apply();
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }
}
