/*
 * Runs the between-round shop as an immediate-mode GUI panel. Round cash buys one of four primary
 * weapons, weapon XP and armor, and Circles buy an RPG or FPV drones. Start finds the round
 * manager, weapon and player health in the scene and subscribes to RoundStarted, which opens the
 * menu. Update closes the menu when buying stops and toggles it with B. Purchases spend through
 * the round manager or the Circle account service, and any change to the owned primary or the RPG
 * rebuilds the weapon's slot list in ApplyLoadout. OnGUI draws everything each frame, lazily
 * creating its styles and textures, and shows short notices after actions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SunstoneBuyMenu : MonoBehaviour
{
    /// <summary>
    /// Circle prices are checked against CircleAccount.Service.Circles, not against round cash.
    /// </summary>
    public const int RpgCirclePrice = 100;
    public const int FpvDroneCirclePrice = 30;
    /// <summary>
    /// Round-cash prices, spent through rounds.TrySpendCash. The XP amount is granted to the card's
    /// weapon on each upgrade purchase.
    /// </summary>
    public const int ArmorCashPrice = 650;
    public const int WeaponUpgradeCashPrice = 950;
    public const int WeaponUpgradeXp = 180;

    /// <summary>
    /// The array index is both the value stored in ownedPrimaryIndex and the card's grid slot:
    /// column i % 2, row i / 2. The panel height and the utility column are sized for two rows, so
    /// four entries fill a 2x2 grid.
    /// </summary>
    private static readonly SunstoneWeaponProfile[] PrimaryCatalog =
    {
        new SunstoneWeaponProfile
        {
            weaponName = "Kestrel SMG", damage = 19, magazineSize = 42,
            reserveAmmo = 210, fireRate = 15.5f, range = 78f, reloadTime = 1.18f,
            recoilKick = 0.033f, spreadDegrees = 0.88f, cashPrice = 1500,
        },
        new SunstoneWeaponProfile
        {
            weaponName = "VX-9 Rifle", damage = 28, magazineSize = 30,
            reserveAmmo = 150, fireRate = 10.5f, range = 115f, reloadTime = 1.35f,
            recoilKick = 0.042f, spreadDegrees = 0.46f, cashPrice = 2700,
        },
        new SunstoneWeaponProfile
        {
            weaponName = "Vulcan LMG", damage = 24, magazineSize = 80,
            reserveAmmo = 240, fireRate = 12.5f, range = 100f, reloadTime = 2.4f,
            recoilKick = 0.05f, spreadDegrees = 1.15f, cashPrice = 5200,
        },
        new SunstoneWeaponProfile
        {
            weaponName = "Longray DMR", damage = 72, magazineSize = 10,
            reserveAmmo = 50, fireRate = 3.2f, range = 190f, reloadTime = 1.62f,
            recoilKick = 0.075f, spreadDegrees = 0.18f, cashPrice = 4200,
        },
    };

    /// <summary>
    /// Always loaded as the second slot and never drawn as a card, so it can't be bought or
    /// replaced here.
    /// </summary>
    private static readonly SunstoneWeaponProfile Sidearm = new SunstoneWeaponProfile
    {
        weaponName = "Sidearm P4", damage = 36, magazineSize = 15,
        reserveAmmo = 75, fireRate = 6.8f, range = 84f, reloadTime = 1.05f,
        recoilKick = 0.04f, spreadDegrees = 0.5f, cashPrice = 0,
    };

    /// <summary>
    /// Added as the third slot only while SunstoneMatchInventory.RpgOwned is set; the projectile
    /// fields make it fire projectiles with splash.
    /// </summary>
    private static readonly SunstoneWeaponProfile RpgProfile = new SunstoneWeaponProfile
    {
        weaponName = "Molot RPG", damage = 130, magazineSize = 1,
        reserveAmmo = 3, fireRate = 0.8f, range = 200f, reloadTime = 2.6f,
        recoilKick = 0.12f, spreadDegrees = 0.25f, isProjectile = true,
        projectileSpeed = 30f, projectileGravity = 3.5f, splashRadius = 6f,
    };

    private SunstoneRoundManager rounds;
    private SunstoneWeapon weapon;
    private SunstonePlayerHealth playerHealth;
    /// <summary>
    /// Starts at 1, the VX-9 Rifle, which is the primary equipped before any purchase.
    /// </summary>
    private int ownedPrimaryIndex = 1;
    private bool open;
    /// <summary>
    /// Seconds left for the current notice; Update counts it down and both notice labels draw only
    /// while it is above zero.
    /// </summary>
    private float noticeTime;
    private string notice = "";
    /// <summary>
    /// All styles stay null until EnsureStyles runs, and titleStyle serves as its "already built"
    /// marker.
    /// </summary>
    private GUIStyle titleStyle;
    private GUIStyle headerStyle;
    private GUIStyle labelStyle;
    private GUIStyle smallStyle;
    private GUIStyle buttonStyle;
    private GUIStyle disabledButtonStyle;
    private GUIStyle noticeStyle;
    private GUIStyle centerStyle;
    /// <summary>
    /// The textures are created in EnsureStyles and destroyed in OnDestroy.
    /// </summary>
    private Texture2D panelTexture;
    private Texture2D cardTexture;
    private Texture2D selectedTexture;
    private Texture2D darkTexture;
    private Texture2D fillTexture;
    private Texture2D nextTexture;
    private Texture2D dangerTexture;

    private void Start()
    {
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        weapon = FindAnyObjectByType<SunstoneWeapon>();
        playerHealth = FindAnyObjectByType<SunstonePlayerHealth>();
        if (rounds != null)
        {
            rounds.RoundStarted += OnRoundStarted;
            // If the buy phase is already running when this component starts, the menu opens right
            // away instead of waiting for the next RoundStarted.
            if (rounds.BuyAllowed)
            {
                OnRoundStarted();
            }
        }
        // Runs even without a round manager, so the weapon still gets its primary and sidearm.
        ApplyLoadout();
    }

    /// <summary>
    /// Unsubscribing stops the round manager from calling into this object after it is destroyed.
    /// The menu's own textures go with it.
    /// </summary>
    private void OnDestroy()
    {
        if (rounds != null)
        {
            rounds.RoundStarted -= OnRoundStarted;
        }
        foreach (Texture2D texture in new[] { panelTexture, cardTexture, selectedTexture, darkTexture, fillTexture, nextTexture, dangerTexture })
        {
            Destroy(texture);
        }
    }

    /// <summary>
    /// Opens the menu, raises the shared UiOpen flag and frees the cursor, then reapplies the
    /// loadout so each round begins from the owned items.
    /// </summary>
    private void OnRoundStarted()
    {
        open = true;
        SunstoneGameState.UiOpen = true;
        SunstonePlayerController.LockCursor(false);
        ApplyLoadout();
    }

    private void Update()
    {
        // Ticks down even while the menu is closed, so the notice under the crosshair area fades
        // out on time.
        noticeTime = Mathf.Max(0f, noticeTime - Time.deltaTime);
        // Leaving the buy phase forces the menu shut; the B toggle below is reached only during
        // buying.
        if (rounds == null || !rounds.BuyAllowed)
        {
            if (open)
            {
                CloseMenu();
            }
            return;
        }

        if (SunstoneInput.GetKeyDown(KeyCode.B))
        {
            if (open)
            {
                CloseMenu();
            }
            else
            {
                open = true;
                SunstoneGameState.UiOpen = true;
                SunstonePlayerController.LockCursor(false);
            }
        }
    }

    private void CloseMenu()
    {
        open = false;
        SunstoneGameState.UiOpen = false;
        // The cursor is relocked only while the match is still running; after the match ends it
        // stays free.
        if (rounds != null && !rounds.MatchFinished)
        {
            SunstonePlayerController.LockCursor(true);
        }
    }

    private void ApplyLoadout()
    {
        if (weapon == null)
        {
            return;
        }

        List<SunstoneWeaponProfile> loadout = new List<SunstoneWeaponProfile>();
        // The clamp keeps a stored index inside the catalog: 1 picks the VX-9 Rifle, and an
        // out-of-range 7 would pick entry 3.
        loadout.Add(PrimaryCatalog[Mathf.Clamp(ownedPrimaryIndex, 0, PrimaryCatalog.Length - 1)]);
        loadout.Add(Sidearm);
        if (SunstoneMatchInventory.RpgOwned)
        {
            loadout.Add(RpgProfile);
        }
        // A fresh array is built on each call from the current primary, the sidearm and the
        // optional RPG.
        weapon.SetLoadout(loadout.ToArray(), 0);
    }

    private void ShowNotice(string text)
    {
        notice = text;
        // A notice stays visible for 2.5 seconds.
        noticeTime = 2.5f;
    }

    private void OnGUI()
    {
        // While closed, the notice is drawn at 62% of screen height. While open, the gear panel
        // draws it instead.
        if (noticeTime > 0f && !open)
        {
            EnsureStyles();
            GUI.Label(new Rect(0f, Screen.height * 0.62f, Screen.width, 30f), notice, noticeStyle);
        }

        if (!open || rounds == null || !rounds.BuyAllowed)
        {
            return;
        }

        EnsureStyles();
        // Scale follows screen height: 1080 gives 1.2, clamped to 1.08; 720 gives 0.8; 600 gives
        // 0.67, raised to 0.78.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.78f, 1.08f);
        // At 1920x1080 the panel is min(1872, 1144.8) wide and min(1032, 702) tall, centered at x
        // = 387.6.
        float width = Mathf.Min(Screen.width - 48f, 1060f * scale);
        float height = Mathf.Min(Screen.height - 48f, 650f * scale);
        float x = (Screen.width - width) * 0.5f;
        float y = (Screen.height - height) * 0.5f;

        GUI.DrawTexture(new Rect(x, y, width, height), panelTexture);
        GUI.Label(new Rect(x + 22f * scale, y + 14f * scale, width, 32f * scale), "BUY MENU", titleStyle);
        GUI.Label(new Rect(x + 22f * scale, y + 46f * scale, width, 24f * scale),
            string.Format("Cash ${0}     Circles {1}     Buy time {2}s",
                rounds.Cash, CircleAccount.Service.Circles,
                Mathf.CeilToInt(rounds.StateTimer)), labelStyle);

        float cardX = x + 22f * scale;
        float cardY = y + 88f * scale;
        float cardW = 318f * scale;
        float cardH = 190f * scale;
        float gap = 14f * scale;

        for (int i = 0; i < PrimaryCatalog.Length; i++)
        {
            // For i = 3, the card lands in column 1, row 1, one card width plus gap to the right
            // and one card height plus gap down.
            Rect rect = new Rect(cardX + (i % 2) * (cardW + gap), cardY + (i / 2) * (cardH + gap), cardW, cardH);
            DrawWeaponCard(PrimaryCatalog[i], i, rect, scale);
        }

        // The gear column starts after two cards, the gap and a margin, and takes the remaining
        // width. At scale 1 it starts 694 from the panel edge and is 344 wide.
        float utilityX = cardX + cardW * 2f + gap + 22f * scale;
        float utilityY = cardY;
        float utilityW = x + width - utilityX - 22f * scale;
        DrawUtilityPanel(new Rect(utilityX, utilityY, utilityW, cardH * 2f + gap), scale);

        // Ready behaves exactly like pressing B while open.
        if (GUI.Button(new Rect(x + width * 0.5f - 96f * scale, y + height - 48f * scale, 192f * scale, 32f * scale), "READY  (B)", buttonStyle))
        {
            CloseMenu();
        }
    }

    private void DrawWeaponCard(SunstoneWeaponProfile item, int index, Rect rect, float scale)
    {
        // "Owned" means currently equipped. Buying another primary moves the index, so only one
        // card is ever owned.
        bool owned = ownedPrimaryIndex == index;
        bool canAfford = rounds.Cash >= item.cashPrice;
        // XP and skin are looked up by weapon name, so progress stays with the weapon even when it
        // isn't equipped.
        int xp = CircleAccount.Service.GetWeaponXp(item.weaponName);
        int level = SunstoneProgression.WeaponLevel(xp);
        int skin = SunstoneWeaponSkinState.GetSkin(item.weaponName);
        GUI.DrawTexture(rect, owned ? selectedTexture : cardTexture);
        GUI.Label(new Rect(rect.x + 12f * scale, rect.y + 10f * scale, rect.width - 24f * scale, 24f * scale), item.weaponName, headerStyle);
        GUI.Label(new Rect(rect.x + 12f * scale, rect.y + 34f * scale, rect.width - 24f * scale, 20f * scale),
            owned ? string.Format("EQUIPPED  Lv.{0}", level) : string.Format("${0}  Lv.{1}", item.cashPrice, level), smallStyle);

        Rect previewRect = new Rect(rect.x + 12f * scale, rect.y + 58f * scale, 112f * scale, 74f * scale);
        GUI.DrawTexture(previewRect, darkTexture);
        // When no preview texture is returned, a "3D" placeholder fills the dark box.
        Texture preview = SunstoneBuyPreviewRenderer.GetPreview(item.weaponName, skin);
        if (preview != null)
        {
            GUI.DrawTexture(previewRect, preview, ScaleMode.ScaleToFit, true);
        }
        else
        {
            GUI.Label(previewRect, "3D", centerStyle);
        }

        float statX = rect.x + 136f * scale;
        float statW = rect.width - 150f * scale;
        // Each bar shows the current level plus the next one. The next level is capped at 10, so
        // at level 10 both values match.
        DrawStatBar(new Rect(statX, rect.y + 62f * scale, statW, 28f * scale), "POWER",
            Power01(item, level), Power01(item, Mathf.Min(level + 1, 10)), scale);
        DrawStatBar(new Rect(statX, rect.y + 98f * scale, statW, 28f * scale), "ACCURACY",
            Accuracy01(item, level), Accuracy01(item, Mathf.Min(level + 1, 10)), scale);

        float actionY = rect.y + rect.height - 44f * scale;
        Rect buyRect = new Rect(rect.x + 12f * scale, actionY, 86f * scale, 28f * scale);
        Rect upgradeRect = new Rect(rect.x + 104f * scale, actionY, 104f * scale, 28f * scale);
        Rect skinRect = new Rect(rect.x + 214f * scale, actionY, rect.width - 226f * scale, 28f * scale);
        DrawBuyButton(item, index, owned, canAfford, buyRect);
        DrawUpgradeButton(item, upgradeRect);
        if (GUI.Button(skinRect, SunstoneWeaponSkinState.SkinName(skin), buttonStyle))
        {
            SunstoneWeaponSkinState.CycleSkin(item.weaponName);
            SunstoneAudio.Play2D("pickup", 0.42f, 1f);
        }

        // Fill is the XP earned into the current level over that level's span. The span is raised
        // to at least 1 so the division never divides by zero.
        int xpLevel = SunstoneProgression.WeaponXpIntoLevel(xp);
        int levelSpan = Mathf.Max(1, SunstoneProgression.WeaponXpForNextLevel(xp));
        DrawMiniProgress(new Rect(rect.x + 12f * scale, rect.y + 138f * scale, rect.width - 24f * scale, 5f * scale), (float)xpLevel / levelSpan);
    }

    private void DrawBuyButton(SunstoneWeaponProfile item, int index, bool owned, bool canAfford, Rect rect)
    {
        if (owned)
        {
            if (GUI.Button(rect, "OWNED", disabledButtonStyle))
            {
                ShowNotice(item.weaponName + " already equipped");
            }
            return;
        }

        // A disabled GUI button never reports a click. GUI.enabled is restored afterward so later
        // controls are not disabled too.
        GUI.enabled = canAfford;
        if (GUI.Button(rect, "BUY", canAfford ? buttonStyle : disabledButtonStyle))
        {
            // TrySpendCash decides the purchase, and the index changes only when it succeeds.
            if (rounds.TrySpendCash(item.cashPrice))
            {
                ownedPrimaryIndex = index;
                ApplyLoadout();
                ShowNotice("Bought: " + item.weaponName);
                SunstoneAudio.Play2D("buy", 0.58f, 1f);
            }
        }
        GUI.enabled = true;
        // Because the disabled button swallows the click, a failed purchase is detected from the
        // raw MouseUp inside the button rectangle.
        if (!canAfford && Event.current.type == EventType.MouseUp && rect.Contains(Event.current.mousePosition))
        {
            ShowNotice("Not enough cash");
            SunstoneAudio.Play2D("buy_fail", 0.5f, 1f);
        }
    }

    /// <summary>
    /// Available on every card, including unowned weapons. Each purchase adds 180 XP to that
    /// weapon's name for 950 cash.
    /// </summary>
    private void DrawUpgradeButton(SunstoneWeaponProfile item, Rect rect)
    {
        bool canAfford = rounds.Cash >= WeaponUpgradeCashPrice;
        GUI.enabled = canAfford;
        if (GUI.Button(rect, string.Format("+XP ${0}", WeaponUpgradeCashPrice), canAfford ? buttonStyle : disabledButtonStyle))
        {
            if (rounds.TrySpendCash(WeaponUpgradeCashPrice))
            {
                CircleAccount.Service.AddWeaponXp(item.weaponName, WeaponUpgradeXp);
                ShowNotice("Upgraded: " + item.weaponName);
                SunstoneAudio.Play2D("buy", 0.58f, 1f);
            }
        }
        GUI.enabled = true;
        if (!canAfford && Event.current.type == EventType.MouseUp && rect.Contains(Event.current.mousePosition))
        {
            ShowNotice("Not enough cash for upgrade");
            SunstoneAudio.Play2D("buy_fail", 0.5f, 1f);
        }
    }

    private void DrawUtilityPanel(Rect rect, float scale)
    {
        GUI.DrawTexture(rect, cardTexture);
        GUI.Label(new Rect(rect.x + 14f * scale, rect.y + 12f * scale, rect.width - 28f * scale, 28f * scale), "GEAR", headerStyle);
        float y = rect.y + 52f * scale;

        // Armor can be bought repeatedly; playerHealth is null-checked, so a scene without player
        // health skips only the armor grant.
        DrawGearButton(new Rect(rect.x + 14f * scale, y, rect.width - 28f * scale, 34f * scale),
            string.Format("Armor +75    ${0}", ArmorCashPrice), rounds.Cash >= ArmorCashPrice,
            () =>
            {
                if (rounds.TrySpendCash(ArmorCashPrice))
                {
                    playerHealth?.AddArmor(75);
                    ShowNotice("Armor bought");
                    SunstoneAudio.Play2D("buy", 0.58f, 1f);
                }
            });
        y += 44f * scale;

        // Once the RPG is owned the button is disabled with owned set, so clicking it shows no
        // currency warning.
        DrawGearButton(new Rect(rect.x + 14f * scale, y, rect.width - 28f * scale, 34f * scale),
            SunstoneMatchInventory.RpgOwned ? "Molot RPG    OWNED" : string.Format("Molot RPG    {0} Circles", RpgCirclePrice),
            !SunstoneMatchInventory.RpgOwned && CircleAccount.Service.Circles >= RpgCirclePrice,
            () =>
            {
                // The spend is labeled "RPG" on the account; success marks the RPG owned for the
                // match and rebuilds the loadout to add the third slot.
                if (CircleAccount.Service.TrySpendCircles(RpgCirclePrice, "RPG"))
                {
                    SunstoneMatchInventory.RpgOwned = true;
                    ApplyLoadout();
                    ShowNotice("RPG added to slot 3");
                    SunstoneAudio.Play2D("buy", 0.58f, 1f);
                }
            }, SunstoneMatchInventory.RpgOwned);
        y += 44f * scale;

        // Drones stack; the label shows the current count and each purchase adds one.
        DrawGearButton(new Rect(rect.x + 14f * scale, y, rect.width - 28f * scale, 34f * scale),
            string.Format("FPV Drone x{0}    {1} Circles", SunstoneMatchInventory.FpvDronesOwned, FpvDroneCirclePrice),
            CircleAccount.Service.Circles >= FpvDroneCirclePrice,
            () =>
            {
                if (CircleAccount.Service.TrySpendCircles(FpvDroneCirclePrice, "FPV Drone"))
                {
                    SunstoneMatchInventory.FpvDronesOwned++;
                    ShowNotice("FPV drone bought: key 5");
                    SunstoneAudio.Play2D("buy", 0.58f, 1f);
                }
            });
        y += 52f * scale;
        // Informational text only; these items are charged elsewhere, not in this menu.
        GUI.Label(new Rect(rect.x + 14f * scale, y, rect.width - 28f * scale, 140f * scale),
            "Map seats charge on use:\nTank 300 Circles\nMounted gun 50 Circles\nMortar 50 Circles\nKamikaze robot: key 6\nRecon drone: key 7", labelStyle);

        // While the menu is open, the notice sits at the bottom of the gear panel.
        if (noticeTime > 0f)
        {
            GUI.Label(new Rect(rect.x + 14f * scale, rect.y + rect.height - 42f * scale, rect.width - 28f * scale, 28f * scale), notice, noticeStyle);
        }
    }

    /// <summary>
    /// Shared button for the gear panel. A null action is tolerated, and the same enable, restore
    /// and failure-notice handling is used as on the weapon cards. An owned item is disabled
    /// without the failure notice.
    /// </summary>
    private void DrawGearButton(Rect rect, string text, bool enabled, Action action, bool owned = false)
    {
        GUI.enabled = enabled;
        if (GUI.Button(rect, text, enabled ? buttonStyle : disabledButtonStyle) && action != null)
        {
            action();
        }
        GUI.enabled = true;
        if (!enabled && !owned && Event.current.type == EventType.MouseUp && rect.Contains(Event.current.mousePosition))
        {
            ShowNotice("Not enough currency");
            SunstoneAudio.Play2D("buy_fail", 0.5f, 1f);
        }
    }

    /// <summary>
    /// The next-level fill is drawn first and the current fill on top, so the visible amber strip
    /// past the cyan part shows what the next level adds.
    /// </summary>
    private void DrawStatBar(Rect rect, string label, float current, float next, float scale)
    {
        GUI.Label(new Rect(rect.x, rect.y - 2f * scale, rect.width, 18f * scale), label, smallStyle);
        Rect track = new Rect(rect.x, rect.y + 17f * scale, rect.width, 7f * scale);
        GUI.DrawTexture(track, darkTexture);
        Rect nextFill = track;
        nextFill.width *= Mathf.Clamp01(next);
        GUI.DrawTexture(nextFill, nextTexture);
        Rect fill = track;
        fill.width *= Mathf.Clamp01(current);
        GUI.DrawTexture(fill, fillTexture);
    }

    private void DrawMiniProgress(Rect rect, float value)
    {
        GUI.DrawTexture(rect, darkTexture);
        Rect fill = rect;
        fill.width *= Mathf.Clamp01(value);
        GUI.DrawTexture(fill, dangerTexture);
    }

    /// <summary>
    /// The damage multiplier grows 1.5% per level and caps at 1.15 from level 10. Example: VX-9 at
    /// level 0 gives (28-16)/68 = 0.18, and at level 10 gives 32.2, which maps to 0.24.
    /// </summary>
    private static float Power01(SunstoneWeaponProfile profile, int level)
    {
        float mult = 1f + Mathf.Min(0.15f, 0.015f * level);
        return Mathf.Clamp01(Mathf.InverseLerp(16f, 84f, profile.damage * mult));
    }

    /// <summary>
    /// Spread shrinks 4% and recoil 3% per level, both flooring at level 10. Example: VX-9 at level
    /// 0 gives 0.46 + 0.252 = 0.712, which maps to 1 - 0.524 = 0.48, while the Longray DMR gives
    /// 0.63, which maps to 0.55.
    /// </summary>
    private static float Accuracy01(SunstoneWeaponProfile profile, int level)
    {
        float spread = profile.spreadDegrees * Mathf.Max(0.6f, 1f - 0.04f * level);
        float recoil = profile.recoilKick * Mathf.Max(0.7f, 1f - 0.03f * level);
        return Mathf.Clamp01(1f - Mathf.InverseLerp(0.12f, 1.25f, spread + recoil * 6f));
    }

    private void EnsureStyles()
    {
        // Styles copy GUI.skin, which Unity allows only inside OnGUI, so this runs from OnGUI on
        // the first draw rather than from Start.
        if (titleStyle != null)
        {
            return;
        }

        panelTexture = MakeTexture(new Color(0.018f, 0.022f, 0.025f, 0.96f));
        cardTexture = MakeTexture(new Color(0.07f, 0.085f, 0.088f, 0.96f));
        selectedTexture = MakeTexture(new Color(0.11f, 0.13f, 0.11f, 0.98f));
        darkTexture = MakeTexture(new Color(0f, 0f, 0f, 0.45f));
        fillTexture = MakeTexture(new Color(0.25f, 0.85f, 0.92f, 0.92f));
        nextTexture = MakeTexture(new Color(0.85f, 0.66f, 0.25f, 0.5f));
        dangerTexture = MakeTexture(new Color(1f, 0.55f, 0.18f, 0.9f));

        titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(1f, 0.78f, 0.28f) },
        };
        // Derived from the title style, so it keeps the bold font and only changes size and color.
        headerStyle = new GUIStyle(titleStyle)
        {
            fontSize = 17,
            normal = { textColor = new Color(0.92f, 0.96f, 0.95f) },
        };
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.78f, 0.88f, 0.92f) },
            wordWrap = true,
        };
        smallStyle = new GUIStyle(labelStyle)
        {
            fontSize = 12,
            normal = { textColor = new Color(0.62f, 0.74f, 0.78f) },
        };
        buttonStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(0.9f, 0.98f, 1f) },
            hover = { textColor = Color.white },
            active = { textColor = new Color(1f, 0.82f, 0.34f) },
        };
        // Hover keeps the same gray as normal, so a disabled button shows no highlight.
        disabledButtonStyle = new GUIStyle(buttonStyle)
        {
            normal = { textColor = new Color(0.48f, 0.55f, 0.58f) },
            hover = { textColor = new Color(0.48f, 0.55f, 0.58f) },
        };
        noticeStyle = new GUIStyle(labelStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 15,
            normal = { textColor = new Color(1f, 0.68f, 0.32f) },
        };
        centerStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>
    /// Builds a single-pixel solid-color texture that GUI.DrawTexture stretches to any rectangle.
    /// Apply uploads the pixel so the color shows.
    /// </summary>
    private static Texture2D MakeTexture(Color color)
    {
        Texture2D texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }
}
