/*
 * Implements a first-person drone the player flies, plus two launchers that read number keys. The
 * key-5 launcher spends one drone from the match stock and calls Spawn. Spawn builds the drone's
 * mesh and camera, turns off the player's camera and sets InVehicle. Each frame the drone drains
 * its battery, steers and moves. The flight ends in an explosion (empty battery, a hit, or left
 * click) or without one (F, or the buy phase), and each ending runs ReturnControl before Destroy.
 * The key-6 launcher spawns a kamikaze robot once per round.
 */
using UnityEngine;

/// <summary>
/// ФПВ — летящий дрон с камерой от первого лица. Управление через SunstoneInput:
/// мышь — взгляд, WASD — вперёд/назад/стрейф, Space/Ctrl — вверх/вниз.
/// ЛКМ (или врезался в стену/пол) — взрыв. F — отвод камеры обратно,
/// дрон при этом НЕ взрывается. Заряда хватает на 45 секунд.
/// Пока дрон активен — выставлен SunstoneGameState.InVehicle.
/// </summary>
public sealed class SunstoneFpvDroneFlight : MonoBehaviour
{
    /// <summary>
    /// Static so other code can read the current drone's remaining charge without a reference.
    /// ReturnControl resets it to -1, so a negative value means no drone is flying.
    /// </summary>
    public static float ActiveBattery { get; private set; } = -1f;

    public float speed = 12f;
    public float verticalSpeed = 7f;
    public float lookSensitivity = 2.4f;
    public float batterySeconds = 45f;
    public int damage = 90;
    public float splashRadius = 5f;

    private Camera droneCamera;
    private Camera playerCamera;
    private SunstonePlayerController playerController;
    private SunstoneMatchManager matchManager;
    private float yaw;
    private float pitch;
    /// <summary>
    /// Seconds of flight left: starts at batterySeconds and loses Time.deltaTime every frame.
    /// </summary>
    private float battery;
    /// <summary>
    /// Explode sets this first, so Update does nothing in the frames before Destroy takes effect.
    /// </summary>
    private bool exploded;

    public static SunstoneFpvDroneFlight Spawn(Vector3 position, Quaternion rotation, SunstonePlayerController player, SunstoneMatchManager matchManager)
    {
        var drone = new GameObject("FPV Drone");
        drone.transform.position = position;
        drone.transform.rotation = rotation;
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.transform.SetParent(drone.transform, false);
        body.transform.localScale = new Vector3(0.5f, 0.14f, 0.5f);
        // Colliders are removed from the body and rotors; otherwise the movement raycast in Update
        // could hit the drone's own rotors and explode it at once.
        Destroy(body.GetComponent<Collider>());
        var bodyMat = new Material(Shader.Find("Standard")) { color = new Color(0.12f, 0.12f, 0.14f) };
        body.GetComponent<Renderer>().material = bodyMat;
        for (var i = 0; i < 4; i++)
        {
            var rotor = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            rotor.transform.SetParent(drone.transform, false);
            // Corner layout by index: 0 → (0.3, 0.3), 1 → (-0.3, 0.3), 2 → (0.3, -0.3), 3 → (-0.3,
            // -0.3), one rotor per corner.
            var x = i % 2 == 0 ? 0.3f : -0.3f;
            var z = i < 2 ? 0.3f : -0.3f;
            rotor.transform.localPosition = new Vector3(x, 0.1f, z);
            rotor.transform.localScale = new Vector3(0.22f, 0.015f, 0.22f);
            Destroy(rotor.GetComponent<Collider>());
            rotor.GetComponent<Renderer>().material = bodyMat;
        }

        var camObj = new GameObject("Drone Camera");
        camObj.transform.SetParent(drone.transform, false);
        camObj.transform.localPosition = new Vector3(0f, 0.05f, 0.28f);
        var cam = camObj.AddComponent<Camera>();
        cam.fieldOfView = 92f;
        cam.nearClipPlane = 0.05f;

        var flight = drone.AddComponent<SunstoneFpvDroneFlight>();
        flight.droneCamera = cam;
        flight.playerController = player;
        // With a null player the camera stays null, and the camera enable and disable steps are
        // skipped.
        flight.playerCamera = player != null ? player.playerCamera : null;
        flight.matchManager = matchManager;
        // Only yaw is taken from the spawn rotation; pitch starts at 0, so the drone starts level,
        // facing the player's heading.
        flight.yaw = rotation.eulerAngles.y;
        // Read right after AddComponent, so this is the field's default of 45 seconds.
        flight.battery = flight.batterySeconds;

        SunstoneGameState.InVehicle = true;
        if (flight.playerCamera != null)
        {
            flight.playerCamera.enabled = false;
        }
        return flight;
    }

    private void Update()
    {
        if (exploded)
        {
            return;
        }
        // Entering the buy phase removes the drone without an explosion and gives control back.
        if (SunstoneGameState.BuyPhase)
        {
            ReturnControl();
            Destroy(gameObject);
            return;
        }
        battery -= Time.deltaTime;
        ActiveBattery = battery;
        if (battery <= 0f)
        {
            Explode();
            return;
        }

        yaw += SunstoneInput.LookX() * lookSensitivity;
        // Pitch is clamped to ±80 and split: the body tilts by 35% and the camera adds 65%, so the
        // view's total pitch equals pitch. Example: pitch 40 gives a body at 14 and a camera at 26
        // local, 40 in world.
        pitch = Mathf.Clamp(pitch - SunstoneInput.LookY() * lookSensitivity, -80f, 80f);
        transform.rotation = Quaternion.Euler(pitch * 0.35f, yaw, 0f);
        if (droneCamera != null)
        {
            droneCamera.transform.localRotation = Quaternion.Euler(pitch * 0.65f, 0f, 0f);
        }

        // Vertical input is +1 for Space and -1 for LeftControl or C; holding both gives 0.
        var move = new Vector3(
            SunstoneInput.MoveX(),
            (SunstoneInput.GetKey(KeyCode.Space) ? 1f : 0f) - ((SunstoneInput.GetKey(KeyCode.LeftControl) || SunstoneInput.GetKey(KeyCode.C)) ? 1f : 0f),
            SunstoneInput.MoveZ());
        // Horizontal input is normalized, so W+D moves at speed (12), not about 17; vertical speed
        // is added on top. transform.forward carries the body's pitch tilt, so moving forward also
        // climbs or sinks.
        var delta = (transform.forward * move.z + transform.right * move.x).normalized * speed
            + Vector3.up * move.y * verticalSpeed;
        delta *= Time.deltaTime;
        // Casts along this frame's step, plus 0.35 of margin, against all layers, ignoring
        // triggers. Any hit explodes the drone instead of moving it. The size check skips a zero
        // step, so hovering never triggers it.
        if (delta.sqrMagnitude > 0.000001f && Physics.Raycast(transform.position, delta.normalized, out var hit, delta.magnitude + 0.35f, ~0, QueryTriggerInteraction.Ignore))
        {
            Explode();
            return;
        }
        transform.position += delta;

        if (SunstoneInput.GetMouseButtonDown(0))
        {
            Explode();
        }
        if (SunstoneInput.GetKeyDown(KeyCode.F))
        {
            ReturnControl();
            Destroy(gameObject);
        }
    }

    private void Explode()
    {
        exploded = true;
        // Creates a projectile at the drone's position with zero velocity, owned by the drone
        // object, carrying damage and splashRadius, and detonates it right away.
        SunstoneProjectile.Launch(transform.position, Vector3.zero, 0f, damage, splashRadius, gameObject, "ФПВ-дрон", matchManager, false, 0.22f).Explode(transform.position, Vector3.up);
        ReturnControl();
        Destroy(gameObject);
    }

    /// <summary>
    /// Undoes everything Spawn set on the player's side. Each ending path calls it before Destroy.
    /// </summary>
    private void ReturnControl()
    {
        ActiveBattery = -1f;
        SunstoneGameState.InVehicle = false;
        if (playerCamera != null)
        {
            playerCamera.enabled = true;
        }
    }

    /// <summary>
    /// Covers destruction by other means while the player's camera is still off. After a normal
    /// ending the camera is already enabled, so this does not run ReturnControl again.
    /// </summary>
    private void OnDestroy()
    {
        if (SunstoneGameState.InVehicle && playerCamera != null && !playerCamera.enabled)
        {
            ReturnControl();
        }
    }
}

/// <summary>
/// Клавиша 5 выпускает ФПВ-дрон из запаса (SunstoneMatchInventory.FpvDronesOwned).
/// </summary>
public sealed class SunstoneFpvDroneLauncher : MonoBehaviour
{
    private SunstonePlayerController playerController;
    private SunstoneRoundManager rounds;
    private SunstoneMatchManager matchManager;

    /// <summary>
    /// References are looked up once; if no player controller is found, Update always returns
    /// early.
    /// </summary>
    private void Start()
    {
        playerController = FindAnyObjectByType<SunstonePlayerController>();
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
    }

    private void Update()
    {
        // Launches only on the key-5 press, with gunplay unlocked, at least one drone in stock, a
        // player present and, when a round manager exists, a Live round. Without a round manager
        // the round check is skipped.
        if (!SunstoneInput.GetKeyDown(KeyCode.Alpha5) || SunstoneGameState.GunplayLocked || SunstoneMatchInventory.FpvDronesOwned <= 0 || playerController == null || (rounds != null && rounds.State != SunstoneRoundState.Live))
        {
            return;
        }
        SunstoneMatchInventory.FpvDronesOwned--;
        // Spawn point is 1.2 ahead of and 1.6 above the player's pivot, using the player's
        // rotation.
        SunstoneFpvDroneFlight.Spawn(playerController.transform.position + playerController.transform.forward * 1.2f + Vector3.up * 1.6f, playerController.transform.rotation, playerController, matchManager);
    }
}

/// <summary>Камикадзе-робот: клавиша 6, 1 раз за раунд.</summary>
public sealed class SunstoneKamikazeLauncher : MonoBehaviour
{
    private SunstonePlayerController playerController;
    private SunstoneRoundManager rounds;
    private SunstoneMatchManager matchManager;

    private void Start()
    {
        playerController = FindAnyObjectByType<SunstonePlayerController>();
        rounds = FindAnyObjectByType<SunstoneRoundManager>();
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
    }

    private void Update()
    {
        // Same gate as the drone launcher, but limited by the per-round flag instead of a stock
        // count; once set below, it blocks further launches until it is cleared.
        if (!SunstoneInput.GetKeyDown(KeyCode.Alpha6) || SunstoneGameState.GunplayLocked || SunstoneMatchInventory.KamikazeUsedThisRound || playerController == null || (rounds != null && rounds.State != SunstoneRoundState.Live))
        {
            return;
        }
        SunstoneMatchInventory.KamikazeUsedThisRound = true;
        // Placed 1.6 ahead of the player at the player's pivot height.
        SunstoneKamikazeRobotDrive.Spawn(playerController.transform.position + playerController.transform.forward * 1.6f, playerController.transform.rotation, playerController, matchManager);
    }
}
