/*
 * Eases the weapon's view model each frame toward a target pose. The pose combines the aim
 * position, walk bob, mouse sway, decaying recoil, a reload tilt and a dip on weapon change. Aim,
 * reload state and the selected weapon are read from the SunstoneWeapon on the same object. That
 * weapon calls Kick to add recoil and Flash to start a short muzzle flash that Update shows and
 * hides. Awake records the resting pose and builds the flash light and mesh, and OnDestroy frees
 * the flash material.
 */
using UnityEngine;

public sealed class SunstoneWeaponAnimator : MonoBehaviour
{
    [Header("Ходьба")]
    public float bobAmountX = 0.014f;
    public float bobAmountY = 0.011f;

    [Header("Sway от мыши")]
    public float swayPosition = 0.0035f;
    public float swayRotation = 2.2f;

    [Header("Отдача")]
    public float recoilPositionReturn = 12f;
    public float recoilRotationReturn = 15f;

    [Header("Прицеливание")]
    public Vector3 aimLocalPosition = new Vector3(0f, -0.21f, 0.5f);

    private SunstoneWeapon weapon;
    private CharacterController body;
    private Vector3 basePosition;
    private Quaternion baseRotation;
    private Vector3 recoilPosition;
    private Vector3 recoilEuler;
    private Vector2 sway;
    private float bobTimer;
    private float reloadBlend;
    private string lastWeaponName;
    private float switchTimer;
    private const float SwitchDuration = 0.26f;
    private Light flashLight;
    private GameObject flashObject;
    private Material flashMaterial;
    private float flashSize;
    private float flashTime;

    private void Awake()
    {
        weapon = GetComponent<SunstoneWeapon>();
        body = GetComponentInParent<CharacterController>();
        basePosition = transform.localPosition;
        baseRotation = transform.localRotation;
        // Starting from the current name stops the first frame from playing as a switch.
        lastWeaponName = weapon != null ? weapon.CurrentWeaponName : null;
        CreateMuzzleFlash();
    }

    private void OnDestroy()
    {
        Destroy(flashMaterial);
    }

    private void CreateMuzzleFlash()
    {
        // The muzzle is read only here, and the flash falls back to the weapon's own transform
        // when there is no muzzle.
        Transform parent = weapon != null && weapon.muzzle != null ? weapon.muzzle : transform;
        GameObject lightObject = new GameObject("Muzzle Flash Light");
        lightObject.transform.SetParent(parent, false);
        flashLight = lightObject.AddComponent<Light>();
        flashLight.type = LightType.Point;
        flashLight.color = new Color(1f, 0.72f, 0.3f);
        flashLight.range = 5.6f;
        flashLight.intensity = 4.2f;
        flashLight.enabled = false;

        Texture2D flashTexture = Resources.Load<Texture2D>("Sunstone/Vfx/muzzle_flash_04");
        // A textured quad of size 0.34 is used when the texture loads, and an emissive sphere of
        // size 0.12 when it does not.
        flashObject = GameObject.CreatePrimitive(flashTexture != null ? PrimitiveType.Quad : PrimitiveType.Sphere);
        flashObject.name = "Muzzle Flash";
        flashObject.transform.SetParent(parent, false);
        flashObject.transform.localPosition = new Vector3(0f, 0f, 0.065f);
        flashObject.transform.localRotation = Quaternion.identity;
        flashSize = flashTexture != null ? 0.34f : 0.12f;
        flashObject.transform.localScale = Vector3.one * flashSize;
        // Removing the collider keeps the weapon's raycasts and physics from hitting the flash
        // mesh.
        Object.Destroy(flashObject.GetComponent<Collider>());
        Shader shader = flashTexture != null ? Shader.Find("Unlit/Transparent") : Shader.Find("Standard");
        // Falls back to Standard when the chosen shader is not found.
        flashMaterial = new Material(shader != null ? shader : Shader.Find("Standard"));
        flashMaterial.color = new Color(1f, 0.84f, 0.42f, 0.92f);
        if (flashTexture != null) flashMaterial.mainTexture = flashTexture;
        else { flashMaterial.EnableKeyword("_EMISSION"); flashMaterial.SetColor("_EmissionColor", new Color(1f, 0.7f, 0.25f) * 4f); }
        flashObject.GetComponent<Renderer>().material = flashMaterial;
        // The flash starts hidden; Update shows it only while flashTime is above zero.
        flashObject.SetActive(false);
    }

    public void Kick(float amount)
    {
        // Pushes the model back by amount, with a small random shift sideways and up.
        recoilPosition += new Vector3(Random.Range(-0.004f, 0.004f), Random.Range(0f, 0.006f), -amount);
        // The pitch kick is amount × 95 degrees, so 0.045 gives about 4.3 degrees, plus random yaw
        // and roll.
        recoilEuler += new Vector3(-amount * 95f, Random.Range(-1f, 1f) * amount * 34f, Random.Range(-1f, 1f) * amount * 18f);
    }

    public void Flash()
    {
        // The flash shows for 0.045 s as Update counts the timer down.
        flashTime = 0.045f;
        if (flashObject != null)
        {
            flashObject.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            // Varies the size set at creation by ±25%, so a sphere flash is 0.09–0.15 and a
            // textured one 0.255–0.425.
            flashObject.transform.localScale = Vector3.one * flashSize * Random.Range(0.75f, 1.25f);
            SunstoneImpactFx.SpawnMuzzleSmoke(flashObject.transform.position, flashObject.transform.forward);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // Recoil eases back toward rest at rates of 12 per second for position and 15 for
        // rotation.
        recoilPosition = Vector3.Lerp(recoilPosition, Vector3.zero, dt * recoilPositionReturn);
        recoilEuler = Vector3.Lerp(recoilEuler, Vector3.zero, dt * recoilRotationReturn);

        // Look input counts as zero while gunplay is locked, so the sway settles.
        float lookX = SunstoneGameState.GunplayLocked ? 0f : SunstoneInput.LookX();
        float lookY = SunstoneGameState.GunplayLocked ? 0f : SunstoneInput.LookY();
        sway = Vector2.Lerp(sway, new Vector2(lookX, lookY), dt * 8f);

        float aiming = weapon != null ? weapon.AimBlend : 0f;
        // Scales bob and sway from 1 at the hip down to 0.25 when fully aimed.
        float swayScale = 1f - aiming * 0.75f;
        float horizontalSpeed = 0f;
        bool grounded = true;

        if (body != null)
        {
            Vector3 velocity = body.velocity;
            horizontalSpeed = new Vector3(velocity.x, 0f, velocity.z).magnitude;
            grounded = body.isGrounded;
        }

        // Bob reaches full strength at 6 units per second of horizontal speed. It is zero in the
        // air or while movement is locked.
        float bobStrength = grounded && !SunstoneGameState.MovementLocked
            ? Mathf.Clamp01(horizontalSpeed / 6f)
            : 0f;
        // The bob rate rises with speed: 4.2 + 6 × 1.35 = 12.3 radians per second at 6 units per
        // second.
        bobTimer += dt * (4.2f + horizontalSpeed * 1.35f);

        // X swings side to side once per cycle. Y uses the absolute cosine, so it dips twice per
        // cycle and never rises above rest.
        Vector3 bob = new Vector3(
            Mathf.Sin(bobTimer) * bobAmountX,
            -Mathf.Abs(Mathf.Cos(bobTimer)) * bobAmountY,
            0f) * bobStrength * swayScale;

        bool reloading = weapon != null && weapon.IsReloading;
        // At 5.5 per second, the reload pose blends in or out in about 0.18 s.
        reloadBlend = Mathf.MoveTowards(reloadBlend, reloading ? 1f : 0f, dt * 5.5f);
        Vector3 reloadOffset = new Vector3(0.015f, -0.13f, -0.05f) * reloadBlend;
        Vector3 reloadEuler = new Vector3(26f, 0f, 18f) * reloadBlend;

        // A switch is noticed by watching the selected weapon, so SetLoadout changes also play the
        // dip and the click.
        if (weapon != null && weapon.CurrentWeaponName != lastWeaponName)
        {
            lastWeaponName = weapon.CurrentWeaponName;
            switchTimer = SwitchDuration;
            SunstoneAudio.Play2D("click", 0.35f, 1f);
        }

        switchTimer = Mathf.Max(0f, switchTimer - dt);
        // As the timer runs from 0.26 down to 0, the sine rises from 0 to a peak of 1 halfway and
        // falls back to 0.
        float switchBlend = Mathf.Sin(Mathf.Clamp01(switchTimer / SwitchDuration) * Mathf.PI);
        Vector3 switchOffset = new Vector3(0.03f, -0.16f, -0.06f) * switchBlend;

        Vector3 targetPosition =
            Vector3.Lerp(basePosition, aimLocalPosition, aiming)
            + bob
            + recoilPosition
            + reloadOffset
            + switchOffset
            + new Vector3(-sway.x, -sway.y, 0f) * swayPosition * swayScale;

        Quaternion targetRotation =
            baseRotation
            * Quaternion.Euler(recoilEuler
                + reloadEuler
                + new Vector3(sway.y, -sway.x, -sway.x * 0.6f) * swayRotation * swayScale
                + new Vector3(switchBlend * 32f, 0f, 0f));

        // A final smoothing at 22 per second keeps sudden pose changes from snapping.
        transform.localPosition = Vector3.Lerp(transform.localPosition, targetPosition, dt * 22f);
        transform.localRotation = Quaternion.Slerp(transform.localRotation, targetRotation, dt * 22f);

        flashTime = Mathf.Max(0f, flashTime - dt);
        bool flashOn = flashTime > 0f;
        // The light and the mesh are switched only when the state changes.
        if (flashLight != null && flashLight.enabled != flashOn) flashLight.enabled = flashOn;
        if (flashObject != null && flashObject.activeSelf != flashOn) flashObject.SetActive(flashOn);
    }
}
