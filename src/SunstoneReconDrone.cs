/*
 * Connect and Disconnect swap the player's camera for a drone-mounted camera built in Start and
 * set the global InVehicle flag, so other code treats the player as seated while flying. Taking
 * control needs gunplay to be unlocked and, when a round manager exists, a Live round; releasing
 * control is always allowed. The bomb is a single charge per round, refilled by the round
 * manager's RoundStarted event. Both the manual G key and the AI scan go through DropBomb.
 */
using UnityEngine;

/// <summary>
/// Дрон-разведчик: облетает точку по орбите и сам сбрасывает бомбу, если
/// видит цель. Игрок способен «подсесть» — клавиша 7, полёт мышью и клавишами
/// движения, G — сброс бомбы; ещё раз 7 — и дрон снова летает сам.
/// </summary>
public sealed class SunstoneReconDrone : MonoBehaviour
{
    [Header("Полёт ИИ")]
    public Vector3 orbitCenter = Vector3.zero;
    public float orbitRadius = 26f;
    public float orbitHeight = 20f;
    public float orbitSpeed = 8f;

    [Header("Ручное управление")]
    public float manualSpeed = 13f;
    public float lookSensitivity = 2.2f;
    public float minHeight = 6f;
    public float maxHeight = 34f;

    [Header("Бомба")]
    public int bombDamage = 100;
    public float bombSplash = 5.5f;
    public float aiScanInterval = 2f;
    public float aiBombRange = 26f;

    public bool HasBomb { get; private set; } = true;
    public bool PlayerControlled { get; private set; }

    Camera droneCamera;
    Camera playerCamera;
    SunstonePlayerController playerController;
    SunstoneMatchManager matchManager;
    SunstoneRoundManager rounds;

    /// <summary>
    /// Measured in radians and increased without wrapping.
    /// </summary>
    float orbitAngle;
    /// <summary>
    /// Positive pitch tilts the camera down, so manual flight starts looking 35° below the horizon.
    /// </summary>
    float pitch = 35f;
    float yaw;
    float nextScanTime;

    void Start()
    {
        playerController = FindAnyObjectByType<SunstonePlayerController>();
        playerCamera = playerController != null ? playerController.playerCamera : null;
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        if (rounds != null) rounds.RoundStarted += OnRoundStarted;

        // Своя камера дрона: отключена, пока дроном никто не управляет.
        var camGo = new GameObject("Recon Camera");
        camGo.transform.SetParent(transform, false);
        camGo.transform.localPosition = new Vector3(0f, -0.15f, 0.25f);
        droneCamera = camGo.AddComponent<Camera>();
        droneCamera.fieldOfView = 85f;
        droneCamera.enabled = false;

        // Starts at the orbit point for angle 0, which is also where orbitAngle starts.
        transform.position = orbitCenter + new Vector3(orbitRadius, orbitHeight, 0f);
    }

    void OnDestroy()
    {
        // Unsubscribes so the round manager stops calling into a destroyed drone.
        if (rounds != null) rounds.RoundStarted -= OnRoundStarted;
    }

    // С началом раунда бомба перезаряжается, а управление возвращается игроку.
    void OnRoundStarted()
    {
        HasBomb = true;
        if (PlayerControlled) Disconnect();
    }

    void Update()
    {
        if (SunstoneInput.GetKeyDown(KeyCode.Alpha7))
        {
            if (PlayerControlled) Disconnect();
            else if (!SunstoneGameState.GunplayLocked
                && (rounds == null || rounds.State == SunstoneRoundState.Live)) Connect();
        }

        if (PlayerControlled) ManualUpdate();
        else AiUpdate();
    }

    void Connect()
    {
        PlayerControlled = true;
        // Пока игрок управляет дроном, он считается сидящим в транспорте.
        SunstoneGameState.InVehicle = true;
        if (playerCamera != null) playerCamera.enabled = false;
        droneCamera.enabled = true;
        // Taking yaw from the current heading avoids a snap on takeover. Pitch keeps its last
        // value.
        yaw = transform.eulerAngles.y;
    }

    void Disconnect()
    {
        PlayerControlled = false;
        SunstoneGameState.InVehicle = false;
        droneCamera.enabled = false;
        if (playerCamera != null) playerCamera.enabled = true;
    }

    // ---- Ручной полёт: мышь — рыскание/тангаж, движение — горизонталь, Space/Ctrl/C — высота ----
    void ManualUpdate()
    {
        yaw += SunstoneInput.LookX() * lookSensitivity;
        pitch = Mathf.Clamp(pitch + SunstoneInput.LookY() * -lookSensitivity, -10f, 85f);
        // The body only yaws and the camera alone pitches, so movement stays horizontal whatever
        // the view angle.
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        droneCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);

        float x = SunstoneInput.MoveX();
        float z = SunstoneInput.MoveZ();
        float y = (SunstoneInput.GetKey(KeyCode.Space) ? 1f : 0f)
            - (SunstoneInput.GetKey(KeyCode.LeftControl) || SunstoneInput.GetKey(KeyCode.C) ? 1f : 0f);
        Vector3 move = (transform.forward * z + transform.right * x) * manualSpeed
            + Vector3.up * y * manualSpeed * 0.6f;
        Vector3 pos = transform.position + move * Time.deltaTime;
        // Height is clamped to 6–34 m, while horizontal position has no limit.
        pos.y = Mathf.Clamp(pos.y, minHeight, maxHeight);
        transform.position = pos;

        if (SunstoneInput.GetKeyDown(KeyCode.G)) DropBomb();
    }

    // ---- Автополёт ИИ по орбите со сканом цели ----
    void AiUpdate()
    {
        // Angular speed is linear speed over radius: 8 / 26 ≈ 0.31 rad/s, about 20 s per lap. The
        // floor of 1 keeps a radius near zero from making the angle race.
        orbitAngle += (orbitSpeed / Mathf.Max(1f, orbitRadius)) * Time.deltaTime;
        Vector3 targetPos = orbitCenter + new Vector3(Mathf.Cos(orbitAngle), 0f, Mathf.Sin(orbitAngle)) * orbitRadius
            + Vector3.up * orbitHeight;
        // The lerp eases toward the orbit point instead of jumping to it, so after manual flight
        // the drone glides back to its circle.
        transform.position = Vector3.Lerp(transform.position, targetPos, Time.deltaTime * 1.5f);

        // дрон всегда носом вперёд по касательной орбиты
        Vector3 tangent = new Vector3(-Mathf.Sin(orbitAngle), 0f, Mathf.Cos(orbitAngle));
        if (tangent.sqrMagnitude > 0.001f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(tangent, Vector3.up), Time.deltaTime * 2f);

        // nextScanTime only advances during a Live round, so a scan runs on the first frame the
        // round goes live.
        if (HasBomb && Time.time >= nextScanTime)
        {
            // Только в боевой фазе раунда: поиск ближайшей видимой цели.
            if (rounds == null || rounds.State == SunstoneRoundState.Live)
            {
                nextScanTime = Time.time + aiScanInterval;
                DamageableTarget target = null;
                // Starting at aiBombRange admits only targets strictly nearer than 26 m, and each
                // accepted target narrows the limit further.
                float best = aiBombRange;
                foreach (DamageableTarget t in (matchManager != null ? matchManager.AllTargets() : new DamageableTarget[0]))
                {
                    if (t == null || !t.IsAlive) continue;
                    float d = Vector3.Distance(transform.position, t.transform.position);
                    if (d >= best) continue;
                    // Цель видна, если луч до неё ничем не перекрыт или упирается в неё саму.
                    if (!Physics.Linecast(transform.position, t.transform.position + Vector3.up, out RaycastHit vis, ~0, QueryTriggerInteraction.Ignore)
                        || (vis.collider != null && vis.collider.GetComponentInParent<DamageableTarget>() == t))
                    {
                        target = t; best = d;
                    }
                }
                // The bomb falls from the drone's own position; the chosen target only decides
                // whether to drop now.
                if (target != null) DropBomb();
            }
        }
    }

    // ---- Сброс бомбы: летящий вниз снаряд со всплеском ----
    void DropBomb()
    {
        if (!HasBomb) return;
        // Clearing the flag first makes any further drop do nothing until RoundStarted refills it.
        HasBomb = false;
        SunstoneProjectile.Launch(transform.position + Vector3.down * 0.6f, Vector3.down * 4f,
            9.81f, bombDamage, bombSplash, gameObject, "Дрон-разведчик", matchManager, false, 0.3f,
            new Color(0.3f, 0.9f, 1f));
    }
}
