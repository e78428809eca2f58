/*
 * Provides two explosive ground robots: one the player drives after Spawn takes over the view, and
 * one that chases the player on its own. Spawn builds the body with BuildRobotVisual, adds a chase
 * camera and the drive component, sets the shared SunstoneGameState.InVehicle flag and turns off
 * the player's camera. Each exit path in the drive's Update (timeout, click, F key, buy phase)
 * goes through ReturnControl, which undoes both. Both robots fit their height to the ground with a
 * downward ray and stop at walls with a forward ray. They detonate by launching a zero-velocity
 * projectile and exploding it at once.
 */
using UnityEngine;

/// <summary>
/// Робот-камикадзе игрока. Во время фазы боя игрок залезает в робота:
/// WASD — движение (с автопритяжением к земле/статике), мышь — поворот,
/// ЛКМ — взорваться на месте, F — выйти без подрыва. Через lifeSeconds робот
/// взрывается сам. Камера игрока переключается на камеру робота.
/// </summary>
public sealed class SunstoneKamikazeRobotDrive : MonoBehaviour
{
    public float speed = 7.5f;
    public float turnSpeed = 120f;
    public int damage = 150;
    public float splashRadius = 6f;
    public float lifeSeconds = 60f;

    private Camera robotCamera;
    private Camera playerCamera;
    private SunstoneMatchManager matchManager;
    private float life;
    private bool done;

    /// <summary>
    /// A null player is accepted: then no camera is switched off, but InVehicle is still set true.
    /// </summary>
    public static SunstoneKamikazeRobotDrive Spawn(Vector3 position, Quaternion rotation,
        SunstonePlayerController player, SunstoneMatchManager matchManager)
    {
        var root = BuildRobotVisual(position, rotation, new Color(0.16f, 0.30f, 0.50f));

        var camGo = new GameObject("Robot Camera");
        camGo.transform.SetParent(root.transform, false);
        // The camera sits 1.6 units behind and 0.85 above the root, tilted 12 degrees down, which
        // gives a chase view.
        camGo.transform.localPosition = new Vector3(0f, 0.85f, -1.6f);
        camGo.transform.localRotation = Quaternion.Euler(12f, 0f, 0f);
        var cam = camGo.AddComponent<Camera>();
        cam.fieldOfView = 80f;

        var drive = root.AddComponent<SunstoneKamikazeRobotDrive>();
        drive.robotCamera = cam;
        drive.playerCamera = player != null ? player.playerCamera : null;
        drive.matchManager = matchManager;
        // life is copied right after AddComponent, so it takes lifeSeconds' default of 60;
        // changing lifeSeconds on the component later does not change the running countdown.
        drive.life = drive.lifeSeconds;

        SunstoneGameState.InVehicle = true;
        if (drive.playerCamera != null)
            drive.playerCamera.enabled = false;

        return drive;
    }

    /// <summary>
    /// Public and static, so a robot body can be built without a drive. Every part is a
    /// collider-free child of the returned root, which keeps the ground and wall rays in Update
    /// from hitting the robot's own parts.
    /// </summary>
    public static GameObject BuildRobotVisual(Vector3 position, Quaternion rotation, Color color)
    {
        var root = new GameObject("Kamikaze Robot");
        root.transform.position = position;
        root.transform.rotation = rotation;
        // Each call makes new materials, and the three body parts share this one. Emission at 0.6
        // of the base color makes the body glow faintly.
        var material = new Material(Shader.Find("Standard")) { color = color };
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", color * 0.6f);

        // Корпус
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.transform.SetParent(root.transform, false);
        body.transform.localPosition = new Vector3(0f, 0.28f, 0f);
        body.transform.localScale = new Vector3(0.7f, 0.32f, 1f);
        Destroy(body.GetComponent<Collider>());
        body.GetComponent<Renderer>().material = material;

        // Гусеницы по бокам
        for (int side = -1; side <= 1; side += 2)
        {
            var track = GameObject.CreatePrimitive(PrimitiveType.Cube);
            track.transform.SetParent(root.transform, false);
            // side takes -1 and then 1, which places the two tracks at x = -0.42 and x = 0.42.
            track.transform.localPosition = new Vector3(0.42f * side, 0.16f, 0f);
            track.transform.localScale = new Vector3(0.16f, 0.24f, 1.1f);
            Destroy(track.GetComponent<Collider>());
            track.GetComponent<Renderer>().material = material;
        }

        // Голова с горящим глазом
        var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        head.transform.SetParent(root.transform, false);
        head.transform.localPosition = new Vector3(0f, 0.55f, 0f);
        head.transform.localScale = Vector3.one * 0.16f;
        Destroy(head.GetComponent<Collider>());
        var eyeMaterial = new Material(Shader.Find("Standard")) { color = Color.red };
        eyeMaterial.EnableKeyword("_EMISSION");
        // Emission at three times full red makes the eye far brighter than the body's 0.6 factor.
        eyeMaterial.SetColor("_EmissionColor", Color.red * 3f);
        head.GetComponent<Renderer>().material = eyeMaterial;

        return root;
    }

    private void Update()
    {
        // Once Explode sets done, further input and a second blast are blocked if Update runs
        // again before the deferred Destroy takes effect.
        if (done) return;

        // Entering the buy phase removes the robot without a blast and gives the view back.
        if (SunstoneGameState.BuyPhase)
        {
            ReturnControl();
            Destroy(gameObject);
            return;
        }

        life -= Time.deltaTime;
        // On timeout the robot explodes just as on a click, so the damage is dealt even if the
        // player does nothing.
        if (life <= 0f) { Explode(); return; }

        float forward = SunstoneInput.MoveZ();
        float strafe = SunstoneInput.MoveX();
        // Strafe input turns the robot instead of sliding it, and is added to 60% of mouse X. For
        // example, full right strafe with no mouse gives yaw 1, which is 120 degrees per second at
        // the default turnSpeed.
        float yaw = SunstoneInput.LookX() * 0.6f + strafe;

        transform.Rotate(Vector3.up, yaw * turnSpeed * Time.deltaTime, Space.World);

        // Only forward input moves the robot, along the facing it has after this frame's turn.
        Vector3 move = transform.forward * forward * speed * Time.deltaTime;
        Vector3 target = transform.position + move;

        // Притяжение к земле: рэйкаст вниз.
        // Casts from 1.5 units above the new position down 5 units, so ledges up to 1.5 high are
        // climbed. With no hit the height stays unchanged.
        if (Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out RaycastHit downHit, 5f, ~0, QueryTriggerInteraction.Ignore))
            target.y = downHit.point.y + 0.05f;

        // Стена впереди — не двигаемся.
        bool wallAhead = move.sqrMagnitude > 0.000001f
            && Physics.Raycast(transform.position + Vector3.up * 0.35f, move.normalized,
                move.magnitude + 0.6f, ~0, QueryTriggerInteraction.Ignore);
        // The wall ray starts 0.35 above the current position and reaches 0.6 past the step, so
        // the robot stops short of walls. When it is blocked, the height fit is dropped along with
        // the move.
        if (!wallAhead)
            transform.position = target;

        // Подрыв по ЛКМ.
        if (SunstoneInput.GetMouseButtonDown(0))
        {
            // The click is checked after moving, so the blast happens at this frame's new
            // position.
            Explode();
            return;
        }

        // Выход без подрыва по F.
        if (SunstoneInput.GetKeyDown(KeyCode.F))
        {
            // F leaves the robot without a blast, and the camera is restored before the object is
            // removed.
            ReturnControl();
            Destroy(gameObject);
        }
    }

    private void Explode()
    {
        // done is set first, so nothing in this component can start a second blast.
        done = true;
        // The projectile gets zero velocity and zero gravity and is exploded straight away, 0.3
        // above the robot. The robot's own object is passed in, and the robot is destroyed right
        // after.
        var projectile = SunstoneProjectile.Launch(transform.position, Vector3.zero, 0f,
            damage, splashRadius, gameObject, "Робот-камикадзе", matchManager, false, 0.22f);
        projectile.Explode(transform.position + Vector3.up * 0.3f, Vector3.up);
        ReturnControl();
        Destroy(gameObject);
    }

    /// <summary>
    /// Clears the shared InVehicle flag and re-enables the recorded player camera, if any. The
    /// robot camera is removed together with the destroyed root.
    /// </summary>
    private void ReturnControl()
    {
        SunstoneGameState.InVehicle = false;
        if (playerCamera != null)
            playerCamera.enabled = true;
    }
}

/// <summary>
/// ИИ камикадзе-робота противника: движется к цели и взрывается при
/// сближении.
/// </summary>
public sealed class SunstoneEnemyKamikazeAI : MonoBehaviour
{
    public SunstoneMatchManager matchManager;
    public float speed = 5.5f;
    public int damage = 65;
    public float splashRadius = 4.5f;
    public float triggerDistance = 2.6f;

    /// <summary>
    /// Found once in Start. If none exists then, the robot never moves or explodes, though the buy
    /// phase still removes it.
    /// </summary>
    private SunstonePlayerHealth player;
    private bool done;

    private void Start()
    {
        player = FindAnyObjectByType<SunstonePlayerHealth>();
    }

    private void Update()
    {
        if (SunstoneGameState.BuyPhase)
        {
            Destroy(gameObject);
            return;
        }
        // The buy-phase removal comes before this check, so even an idle robot is cleared.
        if (done || player == null || !player.IsAlive)
            return;

        Vector3 toPlayer = player.transform.position - transform.position;
        Vector3 flat = new Vector3(toPlayer.x, 0f, toPlayer.z);

        // Distance is measured on the ground plane only. A player 3 units above but 1 unit away
        // sideways counts as within the default 2.6.
        if (flat.magnitude <= triggerDistance)
        {
            done = true;
            var projectile = SunstoneProjectile.Launch(transform.position, Vector3.zero, 0f,
                damage, splashRadius, gameObject, null, matchManager, true, 0.22f);
            projectile.Explode(transform.position + Vector3.up * 0.3f, Vector3.up);
            Destroy(gameObject);
            return;
        }

        // With the default trigger distance, a zero flat vector has already caused the blast
        // above, so LookRotation always gets a real direction here.
        Quaternion rot = Quaternion.LookRotation(flat.normalized, Vector3.up);
        Quaternion unturned = transform.rotation;
        // The robot turns a fraction of the way each frame (4 × deltaTime, about 0.067 at 60 fps),
        // so its heading eases toward the player.
        transform.rotation = Quaternion.Slerp(transform.rotation, rot, Time.deltaTime * 4f);

        // It moves along its partly turned facing, not straight at the player.
        Vector3 move = transform.forward * speed * Time.deltaTime;
        Vector3 target = transform.position + move;

        if (Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out RaycastHit downHit, 5f, ~0, QueryTriggerInteraction.Ignore))
            target.y = downHit.point.y + 0.05f;

        // When blocked, the turn toward the player is undone and the robot turns 70 degrees a
        // second in place and does not move, so it slowly slides around obstacles.
        if (Physics.Raycast(transform.position + Vector3.up * 0.35f, move.normalized,
            move.magnitude + 0.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            transform.rotation = unturned;
            transform.Rotate(Vector3.up, 70f * Time.deltaTime, Space.World);
            return;
        }

        transform.position = target;
    }
}
