/*
 * Lets a seated player aim and fire arcing shells from a fixed emplacement, by overriding hooks of
 * the SunstoneVehicleSeat base. Mouse input accumulates yaw and elevation. The same two angles set
 * the tube, the shell direction and the camera heading. A click launches a gravity-affected
 * projectile only once reloadTime has passed since the last shot.
 */
using UnityEngine;

/// <summary>
/// Миномёт игрока: мышью наводится труба (mouse up/down, mouse left/right),
/// ЛКМ — мина по дуге; подсказка показывает угол наводки. Мина — полноценный
/// снаряд с гравитацией и радиусом взрыва.
/// </summary>
public sealed class SunstoneMortar : SunstoneVehicleSeat
{
    public Transform tube;
    public Transform muzzle;
    public int damage = 110;
    public float splashRadius = 5.5f;
    public float reloadTime = 3.0f;
    public float shellSpeed = 26f;

    private float yaw;
    /// <summary>
    /// Elevation starts at 62 degrees and ControlUpdate keeps it between 40 and 84, so shells
    /// always leave steeply upward.
    /// </summary>
    private float elevation = 62f;
    private float nextFireTime;

    protected override void Start()
    {
        base.Start();
        vehicleName = "Миномёт";
        circleCostPerRound = 50;
        // Yaw starts from the emplacement's own heading and has no limit.
        yaw = transform.eulerAngles.y;
    }

    protected override void OnEnterSeat()
    {
        Notice("Миномёт: мышь — наводка, ЛКМ — огонь, F — отойти");
    }

    protected override void OnExitSeat()
    {
    }

    protected override void ControlUpdate()
    {
        yaw += SunstoneInput.LookX() * 1.6f;
        elevation = Mathf.Clamp(elevation + SunstoneInput.LookY() * 1.2f, 40f, 84f);

        if (tube != null)
            tube.rotation = Quaternion.Euler(-elevation, yaw, 0f);
        if (vehicleCamera != null)
            vehicleCamera.transform.rotation = Quaternion.Euler(18f, yaw, 0f);

        SetPrompt($"Миномёт: угол {Mathf.RoundToInt(elevation)}°  {(Time.time < nextFireTime ? "ПЕРЕЗАРЯДКА" : "ГОТОВ")}");

        if (SunstoneInput.GetMouseButtonDown(0) && Time.time >= nextFireTime)
        {
            nextFireTime = Time.time + reloadTime;
            SunstoneAudio.Play("mortar_thunk", transform.position, 0.9f, 1.0f, 0.04f);
            Fire();
        }
    }

    private void Fire()
    {
        // A negative Euler pitch raises the forward vector, and this matches the tube rotation, so
        // the shell leaves where the tube points. At 62 degrees about 88% of shellSpeed goes
        // upward.
        Vector3 dir = Quaternion.Euler(-elevation, yaw, 0f) * Vector3.forward;
        Vector3 origin = muzzle != null ? muzzle.position : transform.position + Vector3.up * 1.2f;
        SunstoneProjectile.Launch(origin, dir * shellSpeed, 9.81f,
            damage, splashRadius, gameObject, "Миномёт", matchManager, false, 0.30f,
            new Color(0.85f, 0.85f, 0.9f));
        // The base class is given the same velocity and gravity that the launch used.
        NotifyProjectile(origin, dir * shellSpeed, 9.81f);
    }
}
