/*
 * Drives a tank from a seat. Each frame ControlUpdate turns and moves the hull and fits its height
 * to the highest suitable surface under it. It then carries the seated player on top, aims the
 * turret and barrel, and fires a slowly dropping cannon shell or a hitscan machine gun. The ground
 * and obstacle rays skip the tank's own colliders and the player. LateUpdate then keeps the
 * rigidbodies kinematic, settles the height again and flattens the hull to pure yaw. OnExitSeat
 * places the player beside the hull during a live round.
 */
using UnityEngine;

/// <summary>
/// Главный боевой танк: WASD — движение, мышь — наводка башни и наклон ствола,
/// ЛКМ — танковый выстрел (урон по площади), ПКМ — спаренный пулемёт.
/// Корпус прижимается к земле и остаётся горизонтальным.
/// </summary>
public sealed class SunstoneTank : SunstoneVehicleSeat
{
    public Transform turret;     // visual turret pivot
    public Transform barrel;     // visual barrel pivot (pitch)
    public Transform muzzle;
    public Material tracerMaterial;

    public float moveSpeed = 6.5f;
    public float turnSpeed = 42f;
    public int cannonDamage = 150;
    public float cannonSplash = 6.5f;
    public float cannonReload = 3.5f;
    public float shellSpeed = 42f;
    public int mgDamage = 14;
    public float mgFireRate = 10f;

    /// <summary>Высота корпуса над найденной землей/статикой.</summary>
    public float groundOffset = 0.24f;
    /// <summary>Высота игрока над корпусом во время езды.</summary>
    public float playerRideHeight = 1.15f;

    public float groundRayHeight = 6f;
    public float groundRayDistance = 14f;

    /// <summary>Наибольший подъём корпуса за кадр.</summary>
    public float maxStepUpPerFrame = 0.45f;

    /// <summary>
    /// turretYaw is relative to the hull's heading and has no limit, so the turret turns along with
    /// the hull.
    /// </summary>
    private float turretYaw;
    private float barrelPitch = 4f;
    private float nextCannonTime;
    private float nextMgTime;
    /// <summary>
    /// Collected once in Start. Colliders added later are still skipped through the IsChildOf
    /// check.
    /// </summary>
    private Collider[] selfColliders;
    private Rigidbody[] selfBodies;

    protected override void Start()
    {
        base.Start();
        vehicleName = "Танк";
        circleCostPerRound = 300;
        selfColliders = GetComponentsInChildren<Collider>();
        selfBodies = GetComponentsInChildren<Rigidbody>();
        // Kinematic bodies are not moved by gravity or collisions, so the script's direct position
        // writes are the only motion.
        StabilizeRigidbodies();
        // force set to true places the hull exactly at ground height at spawn, with no stepping.
        ClampToGround(true);
    }

    protected override void OnEnterSeat()
    {
        Notice("Танк: WASD — ход, мышь — башня, ЛКМ — пушка, ПКМ — пулемёт, F — выйти");
    }

    protected override void OnExitSeat()
    {
        // Вне идущего раунда позицию игрока не трогаем; иначе высаживаем его сбоку от танка.
        if (rounds != null && rounds.State != SunstoneRoundState.Live)
            return;
        if (player != null)
        {
            CharacterController controller = player.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            // The player is placed 3.2 units to the hull's left and 1.2 up. The
            // CharacterController is off during the write so that it does not override the
            // teleport.
            player.position = transform.position - transform.right * 3.2f + Vector3.up * 1.2f;
            if (controller != null) controller.enabled = true;
        }
    }

    protected override void ControlUpdate()
    {
        float moveZ = SunstoneInput.MoveZ();
        float moveX = SunstoneInput.MoveX();

        // Side input only turns the hull; the tank never strafes.
        transform.Rotate(Vector3.up, moveX * turnSpeed * Time.deltaTime, Space.World);

        Vector3 move = transform.forward * moveZ * moveSpeed * Time.deltaTime;
        Vector3 target = transform.position + move;

        if (TryFindGround(target, out RaycastHit best))
        {
            float desired = best.point.y + groundOffset;
            float currentY = transform.position.y;
            float maxUp = currentY + maxStepUpPerFrame;
            // The climb per frame is capped but a drop is not. For example, at y 1.0 with ground
            // at 2.0 and offset 0.24, the target y is min(2.24, 1.45) = 1.45.
            target.y = Mathf.Min(desired, maxUp);
        }
        else
        {
            // With no ground found, the height is held.
            target.y = transform.position.y;
        }

        // The obstacle ray follows the move, so backing away from a wall ahead is free while a wall
        // behind still stops the reverse.
        if (!HitsObstacle(move))
            transform.position = target;

        // This applies a stepped height correction at the new position, or a snap if the gap is
        // large.
        ClampToGround(false);

        turretYaw += SunstoneInput.LookX() * 2.4f;
        barrelPitch = Mathf.Clamp(barrelPitch + SunstoneInput.LookY() * 1.6f, -6f, 22f);

        if (turret != null)
            turret.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + turretYaw, 0f);
        if (barrel != null)
            barrel.localRotation = Quaternion.Euler(-barrelPitch, 0f, 0f);

        if (player != null)
        {
            CharacterController controller = player.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            // The player rides playerRideHeight above the hull root every frame, with the
            // controller off during the write.
            player.position = transform.position + Vector3.up * playerRideHeight;
            if (controller != null) controller.enabled = true;
        }

        // CeilToInt rounds up, so 0.2 seconds left shows as 1с.
        string ready = Time.time < nextCannonTime ? $"ПЕРЕЗАРЯДКА {Mathf.CeilToInt(nextCannonTime - Time.time)}с" : "ПУШКА ГОТОВА";
        SetPrompt("Танк: " + ready);

        if (SunstoneInput.GetMouseButtonDown(0) && Time.time >= nextCannonTime)
        {
            nextCannonTime = Time.time + cannonReload;
            FireCannon();
        }

        // The machine gun fires while the right button is held and keeps a cooldown separate from
        // the cannon.
        if (SunstoneInput.GetMouseButton(1) && Time.time >= nextMgTime)
        {
            nextMgTime = Time.time + 1f / mgFireRate;
            SunstoneAudio.Play("shot_lmg", transform.position, 0.6f, 0.85f, 0.05f);
            FireMg();
        }
    }

    /// <summary>
    /// This runs after every Update, so the hull ends each frame kinematic, at ground height and
    /// level, whatever moved it.
    /// </summary>
    private void LateUpdate()
    {
        StabilizeRigidbodies();
        ClampToGround(false);

        // Корпус всегда горизонтален: оставляем только поворот по yaw.
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
    }

    private void StabilizeRigidbodies()
    {
        if (selfBodies == null)
            return;

        foreach (Rigidbody body in selfBodies)
        {
            if (body == null) continue;
            body.isKinematic = true;
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        }
    }

    /// <summary>
    /// Прижимаем корпус к земле: при большом расхождении — сразу,
    /// иначе поднимаем и опускаем ограниченным шагом.
    /// </summary>
    private void ClampToGround(bool force)
    {
        if (!TryFindGround(transform.position, out RaycastHit best))
            return;

        float desired = best.point.y + groundOffset;
        Vector3 position = transform.position;

        // The height snaps at once when the hull is more than 1.5 above or 0.9 below the desired
        // height. For example, with desired 3.0 and the hull at 1.9, it is 1.1 below, so it jumps.
        if (force || position.y > desired + 1.5f || position.y < desired - 0.9f)
        {
            position.y = desired;
        }
        else
        {
            // The steps grow with frame time but never fall below their per-frame values. At 60
            // fps they are 0.45 up and 0.85 down; at 30 fps they are 0.9 and 1.7.
            float step = Mathf.Max(maxStepUpPerFrame, maxStepUpPerFrame * Time.deltaTime * 60f);
            float settle = Mathf.Max(0.85f, 0.85f * Time.deltaTime * 60f);
            position.y = desired > position.y
                ? Mathf.Min(desired, position.y + step)
                : Mathf.Max(desired, position.y - settle);
        }

        transform.position = position;
    }

    private bool TryFindGround(Vector3 position, out RaycastHit best)
    {
        // The ray starts groundRayHeight above the position and reaches groundRayDistance below
        // it, a span of 20 units by default.
        RaycastHit[] hits = Physics.RaycastAll(
            position + Vector3.up * groundRayHeight,
            Vector3.down,
            groundRayHeight + groundRayDistance,
            ~0, QueryTriggerInteraction.Ignore);

        best = default(RaycastHit);
        bool found = false;
        float bestY = float.NegativeInfinity;
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider || hit.collider.isTrigger) continue;
            if (IsIgnoredCollider(hit.collider)) continue;
            // Игнорируем поверхности заметно выше нас (мосты/потолки).
            if (hit.point.y > position.y + 1.2f) continue;
            // The highest remaining hit wins, so a hull resting on a crate picks the crate over
            // the floor beneath.
            if (!found || hit.point.y > bestY) { best = hit; bestY = hit.point.y; found = true; }
        }
        return found;
    }

    /// <summary>Препятствие, а не склон: пологие поверхности пропускаем.</summary>
    private bool HitsObstacle(Vector3 move)
    {
        // Tiny moves, including standing still and turning in place, never count as blocked.
        if (move.sqrMagnitude < 0.0001f) return false;
        // The ray starts 0.9 above the hull root and reaches 1.9 past the step.
        RaycastHit[] hits = Physics.RaycastAll(
            transform.position + Vector3.up * 0.9f,
            move.normalized,
            move.magnitude + 1.9f,
            ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider || hit.collider.isTrigger) continue;
            if (IsIgnoredCollider(hit.collider)) continue;
            // Normals with an up component above 0.62 are surfaces sloped less than about 52
            // degrees, and the tank drives over them.
            if (Vector3.Dot(hit.normal, Vector3.up) > 0.62f) continue;
            return true;
        }
        return false;
    }

    private bool IsIgnoredCollider(Collider candidate)
    {
        if (candidate == null) return true;
        // Any child of the tank counts as part of it, even if it was added after Start.
        if (candidate.transform == transform || candidate.transform.IsChildOf(transform))
            return true;

        if (selfColliders != null)
        {
            foreach (Collider own in selfColliders)
            {
                if (candidate == own) return true;
            }
        }

        if (player != null && (candidate.transform == player || candidate.transform.IsChildOf(player)))
            return true;
        return false;
    }

    private Transform AimReference
    {
        // Both weapons aim from the muzzle if it is set, else from the barrel, else from the hull.
        get { return muzzle != null ? muzzle : (barrel != null ? barrel : transform); }
    }

    private void FireCannon()
    {
        Transform aim = AimReference;
        // The shell starts 1.2 units ahead of the aim point along its forward direction.
        Vector3 origin = aim.position + aim.forward * 1.2f;
        Vector3 velocity = aim.forward * shellSpeed;
        // Снаряд с небольшой гравитацией.
        SunstoneProjectile.Launch(origin, velocity, 2.5f,
            cannonDamage, cannonSplash, gameObject, "Танковая пушка", matchManager, false, 0.35f,
            new Color(1f, 0.62f, 0.12f));
        NotifyProjectile(origin, velocity, 2.5f);
        // An explosion visual is spawned 0.2 past the shell's starting point on each cannon shot.
        SunstoneProjectile.SpawnExplosionVisual(origin + aim.forward * 0.2f);
    }

    private void FireMg()
    {
        Transform aim = AimReference;
        Vector3 origin = aim.position + aim.forward * 1.2f;
        // The gun uses a fixed 1.3-degree spread and 120 units of range. Unlike the mounted gun,
        // it damages no barrels and grants no weapon XP.
        Vector3 dir = SunstoneWeapon.ApplySpread(aim.forward, 1.3f);

        Vector3 tracerEnd = aim.position + dir * 120f;
        if (Physics.Raycast(origin, dir, out RaycastHit hit, 120f, ~0, QueryTriggerInteraction.Ignore))
        {
            tracerEnd = hit.point;
            DamageableTarget target = hit.collider.GetComponentInParent<DamageableTarget>();
            if (target != null && target.IsAlive)
            {
                target.ApplyDamage(mgDamage, hit.point, hit.normal, gameObject);
                matchManager?.RegisterHit(target, false);
            }
        }

        GameObject tracer = new GameObject("Tank MG Tracer");
        LineRenderer lr = tracer.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.SetPosition(0, origin);
        lr.SetPosition(1, tracerEnd);
        lr.startWidth = 0.045f;
        lr.endWidth = 0.01f;
        lr.material = tracerMaterial != null ? tracerMaterial : new Material(Shader.Find("Sprites/Default"));
        lr.startColor = new Color(1f, 0.85f, 0.3f, 1f);
        lr.endColor = new Color(1f, 0.4f, 0.1f, 0.35f);
        Destroy(tracer, 0.06f);
        // A material made for this tracer alone goes with it.
        if (tracerMaterial == null) Destroy(lr.sharedMaterial, 0.06f);
    }
}
