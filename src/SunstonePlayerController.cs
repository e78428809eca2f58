/*
 * Each frame reads input to turn the body sideways and to store the camera's up-and-down angle. It
 * then moves the CharacterController at a speed set by crouch or sprint, with a vertical speed
 * built up from gravity. Crouching resizes the capsule at once, while the camera eases toward the
 * matching eye height. View kicks from AddViewPunch fade over time and are added on top of the
 * stored angle, so aiming is left unchanged. Footsteps adds up the ground covered and plays one
 * sound per stride.
 */
using UnityEngine;

/// <summary>
/// First-person control through SunstoneInput and the CharacterController: walk, sprint, crouch,
/// jump, gravity and mouse look. Input is ignored while movement is locked, the player is dead or
/// rides a vehicle. Escape frees the cursor, which shows the pause menu.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public sealed class SunstonePlayerController : MonoBehaviour
{
    [Header("View")]
    public Camera playerCamera;
    public float lookSensitivity = 2.2f;
    public float eyeHeight = 1.62f;
    public float crouchEyeHeight = 1.05f;

    [Header("Movement")]
    public float walkSpeed = 4.4f;
    public float sprintSpeed = 6.6f;
    public float crouchSpeed = 2.2f;
    public float jumpHeight = 1.05f;
    /// <summary>
    /// Must stay negative: the jump speed takes the square root of -gravity.
    /// </summary>
    public float gravity = -20f;
    public float standHeight = 1.8f;
    public float crouchHeight = 1.2f;
    /// <summary>
    /// Metres of ground covered between footstep sounds.
    /// </summary>
    public float strideLength = 2.3f;

    private CharacterController controller;
    private SunstonePlayerHealth health;
    private float pitch;
    private float verticalSpeed;
    /// <summary>
    /// Kept apart from pitch so the kick can fade away without shifting where the player aims.
    /// </summary>
    private float punchPitch;
    private float punchYaw;
    private float strideDistance;

    public bool IsCrouching { get; private set; }

    private void Awake()
    {
        controller = GetComponent<CharacterController>();
        health = GetComponent<SunstonePlayerHealth>();
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();
        controller.height = standHeight;
        // Half the height as centre puts the capsule's bottom at the transform's origin, the feet.
        controller.center = new Vector3(0f, standHeight * 0.5f, 0f);
        controller.radius = 0.35f;
    }

    public static void LockCursor(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !locked;
    }

    /// <summary>Kicks the view by pitch (up) and yaw degrees; the kick settles back over a moment.</summary>
    public void AddViewPunch(float pitchKick, float yawKick)
    {
        punchPitch += pitchKick;
        punchYaw += yawKick;
    }

    private void Update()
    {
        if (SunstoneInput.GetKeyDown(KeyCode.Escape))
        {
            LockCursor(false);
        }

        // Falling speed is zeroed so it doesn't carry over after the ride; the camera is not
        // updated here either.
        if (SunstoneGameState.InVehicle || !controller.enabled)
        {
            verticalSpeed = 0f;
            return;
        }

        bool canAct = !SunstoneGameState.MovementLocked && (health == null || health.IsAlive);
        // A freed cursor stops mouse look but not walking; touch input still looks.
        if (canAct && (Cursor.lockState == CursorLockMode.Locked || SunstoneInput.TouchActive))
        {
            Look();
        }
        Move(canAct);
        SettlePunch();
    }

    private void Look()
    {
        transform.Rotate(0f, SunstoneInput.LookX() * lookSensitivity, 0f);
        pitch = Mathf.Clamp(pitch - SunstoneInput.LookY() * lookSensitivity, -85f, 85f);
    }

    private void Move(bool canAct)
    {
        // Crouch lasts only while the key is held; a dead or locked player stands.
        IsCrouching = canAct && (SunstoneInput.GetKey(KeyCode.C) || SunstoneInput.GetKey(KeyCode.LeftControl));
        float height = IsCrouching ? crouchHeight : standHeight;
        controller.height = height;
        controller.center = new Vector3(0f, height * 0.5f, 0f);

        Vector3 input = canAct ? new Vector3(SunstoneInput.MoveX(), 0f, SunstoneInput.MoveZ()) : Vector3.zero;
        // Diagonal input (1, 0, 1) has length 1.41 and is cut to 1, so diagonal movement is no
        // faster.
        input = Vector3.ClampMagnitude(input, 1f);
        // Sprinting needs forward input; strafing or backing up stays at walk speed.
        bool sprinting = !IsCrouching && SunstoneInput.GetKey(KeyCode.LeftShift) && input.z > 0.1f;
        float speed = IsCrouching ? crouchSpeed : sprinting ? sprintSpeed : walkSpeed;
        Vector3 horizontal = transform.TransformDirection(input) * speed;

        if (controller.isGrounded)
        {
            // A small downward speed keeps the controller pressed to the ground, so isGrounded
            // holds on the next frame and on slopes.
            verticalSpeed = -2f;
            if (canAct && SunstoneInput.GetKeyDown(KeyCode.Space))
            {
                // Uses v = sqrt(2·h·g): sqrt(2 · 1.05 · 20) = sqrt(42) ≈ 6.48 m/s, which rises
                // about 1.05 m.
                verticalSpeed = Mathf.Sqrt(2f * jumpHeight * -gravity);
            }
        }
        verticalSpeed += gravity * Time.deltaTime;
        controller.Move((horizontal + Vector3.up * verticalSpeed) * Time.deltaTime);

        Footsteps(speed);
    }

    private void Footsteps(float speed)
    {
        Vector3 velocity = controller.velocity;
        velocity.y = 0f;
        if (!controller.isGrounded || velocity.magnitude < 0.5f)
        {
            return;
        }
        // At walking speed (4.4 m/s), a 2.3 m stride gives a step about every 0.52 s.
        strideDistance += velocity.magnitude * Time.deltaTime;
        if (strideDistance >= strideLength)
        {
            strideDistance = 0f;
            // Passes speed as a share of sprint speed, for example 4.4 / 6.6 ≈ 0.67 when walking.
            SunstoneAudio.PlayFootstep(transform.position, velocity.magnitude / sprintSpeed, IsCrouching);
        }
    }

    private void SettlePunch()
    {
        // The fade depends on time, not frame rate: after 0.1 s about e^-1 ≈ 37% of a kick
        // remains.
        float settle = Mathf.Exp(-10f * Time.deltaTime);
        punchPitch *= settle;
        punchYaw *= settle;
        if (playerCamera != null)
        {
            Transform view = playerCamera.transform;
            view.localPosition = new Vector3(0f, Mathf.Lerp(view.localPosition.y, IsCrouching ? crouchEyeHeight : eyeHeight, 1f - Mathf.Exp(-12f * Time.deltaTime)), 0f);
            // A pitch kick is subtracted because a negative X angle tilts the view up.
            view.localRotation = Quaternion.Euler(pitch - punchPitch, punchYaw, 0f);
        }
    }
}
