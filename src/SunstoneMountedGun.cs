/*
 * Runs a hitscan machine gun on a mount with limited traverse. ControlUpdate turns the yaw and
 * pitch pivots from mouse input and, while the left button is held, fires up to fireRate shots per
 * second. Each shot casts a ray along a spread direction. It damages a live target, or an
 * explosive barrel when there is no live target. It then draws a short tracer line to the hit
 * point, or to the range limit when nothing is hit.
 */
using UnityEngine;

/// <summary>
/// Пулемёт на станке: мышь — наводка (yaw/pitch) в пределах ограничений.
/// ЛКМ — автоогонь. Хитскан с трассером.
/// </summary>
public sealed class SunstoneMountedGun : SunstoneVehicleSeat
{
    public Transform pivotYaw;     // Platform
    public Transform pivotPitch;   // Gun pitch node
    public Transform muzzle;
    public Material tracerMaterial;

    public float yawLimit = 70f;
    public float pitchMin = -8f;
    public float pitchMax = 25f;
    public int damage = 16;
    public float fireRate = 11f;
    public float range = 130f;
    public float spreadDegrees = 1.1f;

    private float yaw;
    private float pitch;
    /// <summary>
    /// baseYaw records the mount's heading at Start, and yaw is an offset from it kept within
    /// ±yawLimit. The firing arc therefore stays fixed to that first heading.
    /// </summary>
    private float baseYaw;
    private float nextFireTime;

    protected override void Start()
    {
        base.Start();
        vehicleName = "Пулемёт";
        circleCostPerRound = 50;
        baseYaw = pivotYaw != null ? pivotYaw.eulerAngles.y : transform.eulerAngles.y;
    }

    protected override void OnEnterSeat()
    {
        // Each time the seat is entered the gun points straight ahead and is pitched 4 degrees up.
        yaw = 0f;
        pitch = 4f;
    }

    protected override void OnExitSeat()
    {
    }

    protected override void ControlUpdate()
    {
        yaw = Mathf.Clamp(yaw + SunstoneInput.LookX() * 2.2f, -yawLimit, yawLimit);
        // Pitch stays between -8 and 25 degrees by default. It is applied negated to the local X
        // rotation, so a positive pitch raises the barrel.
        pitch = Mathf.Clamp(pitch - SunstoneInput.LookY() * 2.0f, pitchMin, pitchMax);

        if (pivotYaw != null)
            pivotYaw.rotation = Quaternion.Euler(0f, baseYaw + yaw, 0f);
        if (pivotPitch != null)
            pivotPitch.localRotation = Quaternion.Euler(-pitch, 0f, 0f);

        if (SunstoneInput.GetMouseButton(0) && Time.time >= nextFireTime)
        {
            // The cooldown comes from fireRate: at 11 shots a second there are about 0.091 seconds
            // between shots. Holding the button fires on the first frame past that time.
            nextFireTime = Time.time + 1f / fireRate;
            SunstoneAudio.Play("shot_lmg", transform.position, 0.75f, 0.92f, 0.05f);
            Fire();
        }
    }

    private void Fire()
    {
        // Aim falls back from the muzzle, to the pitch pivot, to the mount itself.
        Transform aim = muzzle != null ? muzzle : (pivotPitch != null ? pivotPitch : transform);
        Vector3 origin = aim.position;
        Vector3 dir = SunstoneWeapon.ApplySpread(aim.forward, spreadDegrees);

        Vector3 tracerEnd = origin + dir * range;
        if (Physics.Raycast(origin, dir, out RaycastHit hit, range, ~0, QueryTriggerInteraction.Ignore))
        {
            tracerEnd = hit.point;
            DamageableTarget target = hit.collider.GetComponentInParent<DamageableTarget>();
            if (target != null && target.IsAlive)
            {
                target.ApplyDamage(damage, hit.point, hit.normal, gameObject);
                matchManager?.RegisterHit(target, false);
                // The target was alive before this hit, so XP is granted only when this hit makes
                // it die.
                if (!target.IsAlive)
                {
                    // За убийство из станкового пулемёта — опыт оружию.
                    CircleAccount.Service.AddWeaponXp("Стационарный пулемёт", SunstoneProgression.WeaponXpPerKill);
                }
            }
            else
            {
                // Barrels are looked for only when the collider and its parents have no live
                // DamageableTarget.
                SunstoneExplosiveBarrel barrel = hit.collider.GetComponentInParent<SunstoneExplosiveBarrel>();
                barrel?.ApplyDamage(damage, hit.point, hit.normal, gameObject);
            }
        }

        SpawnTracer(origin, tracerEnd);
    }

    private void SpawnTracer(Vector3 start, Vector3 end)
    {
        GameObject tracer = new GameObject("MG Tracer");
        LineRenderer lr = tracer.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.SetPosition(0, start);
        lr.SetPosition(1, end);
        lr.startWidth = 0.05f;
        lr.endWidth = 0.012f;
        lr.material = tracerMaterial != null ? tracerMaterial : new Material(Shader.Find("Sprites/Default"));
        lr.startColor = new Color(1f, 0.9f, 0.4f, 1f);
        lr.endColor = new Color(1f, 0.5f, 0.1f, 0.4f);
        // The tracer lasts about 0.06 seconds. At 11 shots a second, at most one exists at a time.
        // A material made for this tracer alone goes with it.
        Destroy(tracer, 0.06f);
        if (tracerMaterial == null) Destroy(lr.sharedMaterial, 0.06f);
    }
}
