/*
 * Runs a first-person gun that reads input each frame unless gunplay is locked or the knife is
 * out: number keys switch weapons, the right mouse button blends aim and narrows the camera's
 * field of view, R reloads and the left button fires. The loadout of profiles is paired with two
 * per-slot arrays of magazine and reserve counts, which EnsureLoadout rebuilds when their length
 * stops matching. ActiveProfile calls EnsureLoadout before each read. A shot spends a round and
 * applies recoil and spread. It then either raycasts, sending damage to a network receiver, a
 * hitbox target, a wall or a barrel, or launches a projectile. Both paths raise Fired, and the
 * shot then drives the view animator's kick and flash.
 */
using System.Collections;
using UnityEngine;

public sealed class SunstoneWeapon : MonoBehaviour
{
    [Header("Weapon")]
    public int damage = 34;
    public int magazineSize = 24;
    public float fireRate = 9f;
    public float range = 120f;
    public float reloadTime = 1.25f;
    public float recoilKick = 0.045f;

    public Camera fireCamera;
    public Transform muzzle;
    public SunstoneMatchManager matchManager;
    public SunstoneWeaponProfile[] loadout;
    [Header("Feedback")]
    public Material tracerMaterial;
    public Material impactMaterial;

    private SunstoneWeaponAnimator viewAnimator;
    private SunstonePlayerController ownerController;

    /// <summary>
    /// Falls back to the inspector magazineSize when the count arrays are not built yet or the
    /// index is past them.
    /// </summary>
    public int CurrentAmmo => magazineAmmo == null || currentWeaponIndex >= magazineAmmo.Length ? magazineSize : magazineAmmo[currentWeaponIndex];
    public int CurrentReserve => reserveAmmo == null || currentWeaponIndex >= reserveAmmo.Length ? 0 : reserveAmmo[currentWeaponIndex];
    /// <summary>
    /// Goes through ActiveProfile, so reading it can build the default one-weapon loadout.
    /// </summary>
    public int CurrentMagazineSize => ActiveProfile.magazineSize;
    public string CurrentWeaponName => ActiveProfile.weaponName;
    public int CurrentWeaponIndex => currentWeaponIndex;
    /// <summary>
    /// Runs from 0 at the hip to 1 fully aimed. UpdateAim moves it, and it scales recoil, spread,
    /// kick and field of view.
    /// </summary>
    public float AimBlend { get; private set; }
    public bool IsReloading { get; private set; }

    /// <summary>
    /// Sends the shot's start (the muzzle, else the camera) and its end point. For projectiles the
    /// end is only 8 units along the aim.
    /// </summary>
    public event System.Action<Vector3, Vector3> Fired;

    private SunstoneWeaponProfile ActiveProfile
    {
        get
        {
            EnsureLoadout();
            // The clamp keeps a stale index inside a loadout that has since become shorter.
            return loadout[Mathf.Clamp(currentWeaponIndex, 0, loadout.Length - 1)];
        }
    }

    /// <summary>
    /// Aiming lowers the field of view by up to 14 degrees from this base, so 72 becomes 58 when
    /// AimBlend is 1.
    /// </summary>
    private float defaultFov = 72f;
    /// <summary>
    /// Counts consecutive shots into the weapon's recoil pattern. TryFire resets it after a pause
    /// of more than 0.35 s.
    /// </summary>
    private int sprayIndex;
    private float lastShotTime;
    /// <summary>
    /// Gates automatic fire, the delay after a switch and the repeat of the empty click.
    /// </summary>
    private float nextFireTime;
    private Vector3 baseLocalPosition;
    private int currentWeaponIndex;
    /// <summary>
    /// These two arrays are indexed in step with loadout, one entry per slot, so each weapon keeps
    /// its own ammo.
    /// </summary>
    private int[] magazineAmmo;
    private int[] reserveAmmo;
    private Coroutine reloadRoutine;

    private void Awake()
    {
        baseLocalPosition = transform.localPosition;
        if (fireCamera == null) fireCamera = GetComponentInParent<Camera>();
        if (fireCamera != null) defaultFov = fireCamera.fieldOfView;
        ownerController = GetComponentInParent<SunstonePlayerController>();
        viewAnimator = GetComponent<SunstoneWeaponAnimator>();
        // Adds an animator, a model and a melee component when the object lacks them, so a bare
        // weapon object still works.
        if (viewAnimator == null) viewAnimator = gameObject.AddComponent<SunstoneWeaponAnimator>();
        if (GetComponent<SunstoneWeaponModel>() == null) gameObject.AddComponent<SunstoneWeaponModel>();
        if (GetComponent<SunstoneMelee>() == null) gameObject.AddComponent<SunstoneMelee>();
        // Building the counts here lets CurrentAmmo report real values from the first frame.
        EnsureLoadout();
    }

    private void Update()
    {
        // While locked, nothing else runs, so AimBlend and the field of view hold their last
        // values.
        if (SunstoneGameState.GunplayLocked || SunstoneMelee.KnifeEquipped) return;
        UpdateWeaponSwitching();
        UpdateAim();

        if (SunstoneInput.GetKeyDown(KeyCode.R))
            TryReload();

        // A held button gives automatic fire, limited by nextFireTime. TryFire also requires a
        // fresh press for projectile weapons.
        if (SunstoneInput.GetMouseButton(0))
            TryFire();
    }

    public void SetBaseFov(float fov)
    {
        defaultFov = fov;
    }

    public void SetLoadout(SunstoneWeaponProfile[] newLoadout, int selectIndex = 0)
    {
        // A null or empty array keeps the current loadout. Clearing the arrays makes EnsureLoadout
        // refill every slot to a full magazine and full reserve.
        loadout = newLoadout != null && newLoadout.Length > 0 ? newLoadout : loadout;
        magazineAmmo = null;
        reserveAmmo = null;
        EnsureLoadout();
        currentWeaponIndex = Mathf.Clamp(selectIndex, 0, loadout.Length - 1);
        // A reload already running stops, as on a weapon switch.
        StopReload();
    }

    public void TryReload()
    {
        // Starts only when no reload is running, the magazine is below the profile size and some
        // reserve is left.
        if (!IsReloading && CurrentAmmo < ActiveProfile.magazineSize && CurrentReserve > 0)
            reloadRoutine = StartCoroutine(ReloadRoutine());
    }

    public void RestockAmmo()
    {
        EnsureLoadout();
        // Raises each reserve to at least its profile amount and never lowers a larger one.
        // Magazines are left as they are.
        for (int i = 0; i < reserveAmmo.Length; i++)
            reserveAmmo[i] = Mathf.Max(reserveAmmo[i], loadout[i].reserveAmmo);
    }

    public void GiveDroppedWeapon(SunstoneWeaponProfile profile)
    {
        if (profile == null) return;
        EnsureLoadout();
        // Copies the loadout at its current length (at least 1) and puts the new weapon in slot 0.
        // For example, [A,B,C] plus D gives [D,B,C]. SetLoadout then refills every slot's ammo and
        // selects slot 0.
        SunstoneWeaponProfile[] newLoadout = new SunstoneWeaponProfile[Mathf.Max(1, loadout.Length)];
        for (int i = 0; i < newLoadout.Length; i++) newLoadout[i] = loadout[Mathf.Clamp(i, 0, loadout.Length - 1)];
        newLoadout[0] = profile;
        SetLoadout(newLoadout, 0);
    }

    private void StopReload()
    {
        if (reloadRoutine != null) StopCoroutine(reloadRoutine);
        // Clearing the flag lets TryFire and TryReload act again at once.
        IsReloading = false;
    }

    private IEnumerator ReloadRoutine()
    {
        IsReloading = true;
        SunstoneAudio.Play2D("reload", 0.7f, 1f);
        // The wait length is read from the profile that is active when the reload begins.
        yield return new WaitForSeconds(ActiveProfile.reloadTime);
        // A weapon switch stops this routine, so the weapon refilled is the one that started the
        // reload. Example: magazine 24 holding 5 with 10 in reserve moves min(19, 10) = 10 rounds.
        int amount = Mathf.Min(ActiveProfile.magazineSize - magazineAmmo[currentWeaponIndex], reserveAmmo[currentWeaponIndex]);
        magazineAmmo[currentWeaponIndex] += amount;
        reserveAmmo[currentWeaponIndex] -= amount;
        IsReloading = false;
    }

    private void TryFire()
    {
        SunstonePlayerHealth selfHealth = GetComponentInParent<SunstonePlayerHealth>();
        // A dead owner cannot fire. The lookup runs on every firing attempt.
        if (selfHealth != null && !selfHealth.IsAlive) return;
        if (IsReloading || Time.time < nextFireTime) return;

        // With an empty magazine and no reserve, the empty click plays at most once every 0.3 s.
        // TryReload then starts a reload only if some reserve remains.
        if (CurrentAmmo <= 0)
        {
            if (CurrentReserve <= 0 && Time.time >= nextFireTime)
            {
                nextFireTime = Time.time + 0.3f;
                SunstoneAudio.Play2D("empty", 0.5f, 1f);
            }
            TryReload();
            return;
        }

        SunstoneWeaponProfile profile = ActiveProfile;

        // Projectile weapons fire only on the frame the button goes down. This check comes after
        // the ammo check, so holding the button on an empty launcher still clicks.
        if (profile.isProjectile && !SunstoneInput.GetMouseButtonDown(0)) return;
        // fireRate is shots per second, so 9 gives one shot every 0.111 s.
        nextFireTime = Time.time + 1f / profile.fireRate;
        magazineAmmo[currentWeaponIndex]--;
        matchManager?.RegisterShot();

        float patternStrength = SunstoneProgression.SpreadMultiplier(profile.weaponName);
        float recoilStrength = SunstoneProgression.RecoilMultiplier(profile.weaponName);
        if (Time.time - lastShotTime > 0.35f) sprayIndex = 0;
        lastShotTime = Time.time;
        // The pattern offset is scaled by the progression multiplier and cut to 60% when fully
        // aimed. The owner's view punch receives y first, then x.
        Vector2 recoil = SunstoneRecoilPatterns.GetOffset(profile.weaponName, sprayIndex) * recoilStrength * Mathf.Lerp(1f, 0.6f, AimBlend);
        sprayIndex++;
        ownerController?.AddViewPunch(recoil.y, recoil.x);

        Vector3 origin = fireCamera != null ? fireCamera.transform.position : transform.position;
        // For example, with 0.45 degrees of spread, a multiplier of 1 and full aim, the cone
        // half-angle is 0.45 × 0.32 = 0.144 degrees.
        Vector3 direction = ApplySpread(fireCamera != null ? fireCamera.transform.forward : transform.forward, profile.spreadDegrees * patternStrength * Mathf.Lerp(1f, 0.32f, AimBlend));

        if (profile.isProjectile)
            FireProjectile(profile, origin, direction);
        else
            FireHitscan(profile, origin, direction);

        Vector3 shotPoint = muzzle != null ? muzzle.position : origin;
        SunstoneAudio.Play(ShotSoundFor(profile), shotPoint, 0.85f, 1f, 0.04f);
        // Bots hear projectile shots with a larger value (1.7 against 1.15), reported at the
        // muzzle when there is one.
        SunstoneBotTactics.ReportNoise(gameObject, shotPoint, profile.isProjectile ? 1.7f : 1.15f);

        if (viewAnimator != null)
        {
            // The kick is scaled by the recoil multiplier and drops to 58% at full aim.
            viewAnimator.Kick(profile.recoilKick * recoilStrength * Mathf.Lerp(1f, 0.58f, AimBlend));
            viewAnimator.Flash();
        }
    }

    /// <summary>
    /// Picks a sound key from substrings of the weapon name, checked in order; the first match
    /// wins. A null name falls through to the rifle sound.
    /// </summary>
    private static string ShotSoundFor(SunstoneWeaponProfile profile)
    {
        if (profile.isProjectile) return "shot_rpg";
        string n = profile.weaponName ?? "";
        if (n.Contains("SMG")) return "shot_smg";
        if (n.Contains("DMR") || n.Contains("Longray")) return "shot_dmr";
        if (n.Contains("LMG") || n.Contains("Vulcan")) return "shot_lmg";
        return "shot_rifle";
    }

    private void FireHitscan(SunstoneWeaponProfile profile, Vector3 origin, Vector3 direction)
    {
        // A miss keeps the full-range point, so the tracer still runs the whole range.
        Vector3 targetPoint = origin + direction * profile.range;
        // ~0 tests every layer, and trigger colliders are skipped.
        if (Physics.Raycast(origin, direction, out RaycastHit hit, profile.range, ~0, QueryTriggerInteraction.Ignore))
        {
            targetPoint = hit.point;
            // A network receiver is checked first. It gets the base profile damage with no
            // progression or hitbox multiplier, and it is registered as a hit with a null target
            // and no crit. The early return emits its own tracer and event.
            SunstoneNetHitReceiver netReceiver = hit.collider.GetComponentInParent<SunstoneNetHitReceiver>();
            if (netReceiver != null)
            {
                netReceiver.ReceiveHit(profile.damage, false, hit.point);
                matchManager?.RegisterHit(null, false);
                SunstoneAudio.Play2D("hit", 0.55f, 1f);
                CircleAccount.Service.AddWeaponXp(profile.weaponName, SunstoneProgression.WeaponXpPerHit);
                SpawnImpact(hit.point, hit.normal, hit.collider);
                SpawnTracer(muzzle != null ? muzzle.position : origin, targetPoint);
                Fired?.Invoke(muzzle != null ? muzzle.position : origin, targetPoint);
                return;
            }
            SunstoneHitbox hitbox = hit.collider.GetComponent<SunstoneHitbox>();
            // A hitbox on the struck collider names its target. Otherwise the nearest
            // DamageableTarget above the collider is used.
            DamageableTarget target = hitbox != null ? hitbox.Target : hit.collider.GetComponentInParent<DamageableTarget>();
            if (target != null)
            {
                // A target that CanDamage rejects gets only the impact, tracer and event: no
                // damage, no hit record and no XP.
                if (!SunstoneCombatant.CanDamage(gameObject, target.gameObject))
                {
                    SpawnImpact(hit.point, hit.normal, hit.collider);
                    SpawnTracer(muzzle != null ? muzzle.position : origin, targetPoint);
                    Fired?.Invoke(muzzle != null ? muzzle.position : origin, targetPoint);
                    return;
                }
                bool crit = hitbox != null && hitbox.isCritical;
                // Read before the damage, so kill XP is given only on the shot that takes the
                // target from alive to dead.
                bool wasAlive = target.IsAlive;
                // For example, 34 damage × 1.1 progression × a 2.0 hitbox = 74.8, which rounds to
                // 75.
                int computedDamage = Mathf.RoundToInt(profile.damage * SunstoneProgression.DamageMultiplier(profile.weaponName) * (hitbox != null ? hitbox.damageMultiplier : 1f));
                matchManager?.RegisterHit(target, crit);
                target.ApplyDamage(computedDamage, hit.point, hit.normal, gameObject);
                SunstoneAudio.Play2D(crit ? "headshot" : "hit", 0.55f, 1f);
                CircleAccount.Service.AddWeaponXp(profile.weaponName, SunstoneProgression.WeaponXpPerHit);
                if (wasAlive && !target.IsAlive)
                    CircleAccount.Service.AddWeaponXp(profile.weaponName, crit ? SunstoneProgression.WeaponXpPerHeadshotKill : SunstoneProgression.WeaponXpPerKill);
                SpawnImpact(hit.point, hit.normal, hit.collider);
            }
            else
            {
                // Wall and barrel are checked separately, and each takes the raw profile damage.
                // The impact spawns in either case.
                SunstoneDestructibleWall wall = hit.collider.GetComponentInParent<SunstoneDestructibleWall>();
                if (wall != null) wall.ApplyDamage(profile.damage, hit.point, hit.normal);
                SunstoneExplosiveBarrel barrel = hit.collider.GetComponentInParent<SunstoneExplosiveBarrel>();
                if (barrel != null) barrel.ApplyDamage(profile.damage, hit.point, hit.normal, gameObject);
                SpawnImpact(hit.point, hit.normal, hit.collider);
            }
        }
        // Reached after a miss and after the target and non-target branches.
        SpawnTracer(muzzle != null ? muzzle.position : origin, targetPoint);
        Fired?.Invoke(muzzle != null ? muzzle.position : origin, targetPoint);
    }

    private void FireProjectile(SunstoneWeaponProfile profile, Vector3 origin, Vector3 direction)
    {
        // Without a muzzle, the projectile starts 0.6 units ahead of the camera along the aim.
        Vector3 launch = muzzle != null ? muzzle.position : origin + direction * 0.6f;
        SunstoneProjectile.Launch(launch, direction * profile.projectileSpeed, profile.projectileGravity,
            Mathf.RoundToInt(profile.damage * SunstoneProgression.DamageMultiplier(profile.weaponName)),
            profile.splashRadius, gameObject, profile.weaponName, matchManager, false, 0.22f);
        Fired?.Invoke(launch, launch + direction * 8f);
    }

    private void UpdateWeaponSwitching()
    {
        // Keys 1 to 3 map to slots 0 to 2. SwitchWeapon ignores slots past the end of the loadout.
        if (SunstoneInput.GetKeyDown(KeyCode.Alpha1)) SwitchWeapon(0);
        if (SunstoneInput.GetKeyDown(KeyCode.Alpha2)) SwitchWeapon(1);
        if (SunstoneInput.GetKeyDown(KeyCode.Alpha3)) SwitchWeapon(2);
    }

    private void SwitchWeapon(int index)
    {
        EnsureLoadout();
        // Choosing the slot already selected returns early, so it does not cancel a running
        // reload.
        if (index < 0 || index >= loadout.Length || index == currentWeaponIndex) return;
        currentWeaponIndex = index;
        StopReload();
        // The 0.16 s pause stops a shot from firing on the frame of the switch.
        nextFireTime = Time.time + 0.16f;
    }

    private void UpdateAim()
    {
        float target = SunstoneInput.GetMouseButton(1) ? 1f : 0f;
        // At 7 per second, going from hip to full aim takes about 0.14 s.
        AimBlend = Mathf.MoveTowards(AimBlend, target, Time.deltaTime * 7f);
        // The field of view is written every frame, so a SetBaseFov call shows on the next frame.
        if (fireCamera != null) fireCamera.fieldOfView = Mathf.Lerp(defaultFov, defaultFov - 14f, AimBlend);
    }

    /// <summary>Also used by the mounted gun and the tank's machine gun.</summary>
    public static Vector3 ApplySpread(Vector3 direction, float spreadDegrees)
    {
        if (spreadDegrees <= 0.001f) return direction;
        // Yaw and pitch are picked on their own, so the spread forms a square cone rather than a
        // round one. They turn about the direction's own axes, whichever way it points.
        float yaw = Random.Range(-spreadDegrees, spreadDegrees);
        float pitch = Random.Range(-spreadDegrees, spreadDegrees);
        return Quaternion.LookRotation(direction) * Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
    }

    private void EnsureLoadout()
    {
        if (loadout == null || loadout.Length == 0)
            loadout = new[] { new SunstoneWeaponProfile { weaponName = "Pulse Rifle", damage = damage, magazineSize = magazineSize, reserveAmmo = 120, fireRate = fireRate, range = range, reloadTime = reloadTime, recoilKick = recoilKick, spreadDegrees = 0.45f } };
        // The counts are rebuilt only when the lengths differ, so swapping in a loadout of the
        // same length keeps the old counts unless they were cleared first.
        if (magazineAmmo != null && magazineAmmo.Length == loadout.Length) return;
        magazineAmmo = new int[loadout.Length];
        reserveAmmo = new int[loadout.Length];
        for (int i = 0; i < loadout.Length; i++)
        {
            // Each slot starts with at least 1 round in the magazine and no negative reserve.
            magazineAmmo[i] = Mathf.Max(1, loadout[i].magazineSize);
            reserveAmmo[i] = Mathf.Max(0, loadout[i].reserveAmmo);
        }
    }

    private void SpawnTracer(Vector3 start, Vector3 end)
    {
        GameObject go = new GameObject("Pulse Tracer");
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
        line.startWidth = 0.024f;
        line.endWidth = 0.004f;
        // Without an assigned material, every tracer creates its own new Sprites/Default material,
        // which goes with the tracer.
        line.material = tracerMaterial != null ? tracerMaterial : new Material(Shader.Find("Sprites/Default"));
        line.startColor = new Color(1f, 0.83f, 0.28f, 1f);
        line.endColor = new Color(0.1f, 0.92f, 1f, 0.45f);
        // A tracer lasts 0.055 s.
        Destroy(go, 0.055f);
        if (tracerMaterial == null) Destroy(line.sharedMaterial, 0.055f);
    }

    private void SpawnImpact(Vector3 point, Vector3 normal, Collider surface)
    {
        SunstoneImpactFx.Spawn(point, normal, surface);
    }

}
