/*
 * Keeps a humanoid bot's feet on the ground by casting rays below each foot and pulling the foot
 * toward the nearest valid hit. Two paths share that ground search. OnAnimatorIK sets weighted IK
 * goals during the animator's IK pass, and LateUpdate then moves the foot bones directly with
 * smoothing after animation has posed them. Both stop while the owning target is dead or the rig
 * is not humanoid. Hits on the bot's own colliders are skipped, and the blending weakens as the
 * navigation agent moves faster.
 */
using UnityEngine;
using UnityEngine.AI;

public sealed class SunstoneBotFootIK : MonoBehaviour
{
    public float footOffset = 0.018f;
    public float rayUp = 0.48f;
    public float rayDown = 0.92f;
    public float positionBlend = 0.72f;
    public float rotationBlend = 0.42f;

    private Animator animator;
    private Transform ownerRoot;
    private Collider[] ownerColliders;
    private DamageableTarget damageable;
    private NavMeshAgent agent;
    private Transform leftFoot;
    private Transform rightFoot;
    /// <summary>
    /// SmoothDamp velocity for each foot, carried from frame to frame.
    /// </summary>
    private Vector3 leftPositionVelocity;
    private Vector3 rightPositionVelocity;
    /// <summary>
    /// Smoothed foot rotations. The matching flags record whether each rotation has been seeded
    /// from the bone's own rotation, so the first slerp does not start from an unset value.
    /// </summary>
    private Quaternion leftRotation;
    private Quaternion rightRotation;
    private bool hasLeftRotation;
    private bool hasRightRotation;

    /// <summary>
    /// Can run before or after Awake. The sole offset has a floor of 0.004, and the supplied root
    /// and colliders survive CacheReferences because it only fills fields that are still null or
    /// empty.
    /// </summary>
    public void Configure(Transform root, Collider[] colliders, float soleOffset)
    {
        ownerRoot = root;
        ownerColliders = colliders;
        footOffset = Mathf.Max(0.004f, soleOffset);
        CacheReferences();
    }

    private void Awake()
    {
        CacheReferences();
    }

    /// <summary>
    /// Looks up each reference only while it is still missing. The owner root falls back to the
    /// damageable target's transform and then to the hierarchy root. Owner colliders fall back to
    /// every collider under that root. Foot bones are found only on a humanoid rig.
    /// </summary>
    private void CacheReferences()
    {
        animator = animator != null ? animator : GetComponent<Animator>();
        damageable = damageable != null ? damageable : GetComponentInParent<DamageableTarget>();
        agent = agent != null ? agent : GetComponentInParent<NavMeshAgent>();
        ownerRoot = ownerRoot != null ? ownerRoot : damageable != null ? damageable.transform : transform.root;
        ownerColliders = ownerColliders != null && ownerColliders.Length > 0
            ? ownerColliders : ownerRoot != null ? ownerRoot.GetComponentsInChildren<Collider>() : GetComponentsInChildren<Collider>();
        if (animator != null && animator.isHuman)
        {
            leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
        }
    }

    private void LateUpdate()
    {
        if (!CanApply()) { return; }
        ApplyManualFoot(leftFoot, ref leftPositionVelocity, ref leftRotation, ref hasLeftRotation);
        ApplyManualFoot(rightFoot, ref rightPositionVelocity, ref rightRotation, ref hasRightRotation);
    }

    private void OnAnimatorIK(int layerIndex)
    {
        if (!CanApply() || animator == null || !animator.isHuman) { return; }
        ApplyIkGoal(AvatarIKGoal.LeftFoot);
        ApplyIkGoal(AvatarIKGoal.RightFoot);
    }

    private bool CanApply()
    {
        // Retries the lookup while no animator has been found, so one that appears later is picked
        // up.
        if (animator == null) { CacheReferences(); }
        return animator != null && animator.isHuman && animator.isActiveAndEnabled &&
               (damageable == null || damageable.IsAlive) && leftFoot != null && rightFoot != null;
    }

    /// <summary>
    /// Goal weights depend on speed: at rest the position weight is 0.9 and the rotation weight
    /// 0.738; at full agent speed they are 0.58 and about 0.476. With no ground hit both weights
    /// are cleared, leaving the animated pose.
    /// </summary>
    private void ApplyIkGoal(AvatarIKGoal goal)
    {
        Vector3 bonePosition = animator.GetIKPosition(goal);
        Quaternion boneRotation = animator.GetIKRotation(goal);
        if (!TryFindGround(bonePosition, out RaycastHit ground))
        {
            animator.SetIKPositionWeight(goal, 0f);
            animator.SetIKRotationWeight(goal, 0f);
            return;
        }

        float speed01 = AgentSpeed01();
        float weight = Mathf.Lerp(0.9f, 0.58f, speed01);
        Vector3 groundedPosition = ground.point + ground.normal * footOffset;
        Quaternion groundedRotation = GroundRotation(boneRotation, ground.normal);
        animator.SetIKPositionWeight(goal, weight);
        animator.SetIKRotationWeight(goal, weight * 0.82f);
        // The goal itself lies only partway to the ground (0.72 of the way by default), and the IK
        // weight scales it further.
        animator.SetIKPosition(goal, Vector3.Lerp(bonePosition, groundedPosition, positionBlend));
        animator.SetIKRotation(goal, Quaternion.Slerp(boneRotation, groundedRotation, rotationBlend));
    }

    private void ApplyManualFoot(Transform foot, ref Vector3 velocity,
        ref Quaternion smoothedRotation, ref bool hasRotation)
    {
        if (foot == null || !TryFindGround(foot.position, out RaycastHit ground)) { return; }
        float speed01 = AgentSpeed01();
        float distance = ground.point.y + footOffset - foot.position.y;
        // A foot is left alone when its target height is more than 0.22 above it or more than 0.34
        // below it. For example, a foot raised 0.4 gives a distance of -0.4 and keeps its animated
        // height.
        if (distance > 0.22f || distance < -0.34f) { return; }
        // Smoothing time grows with speed, from 0.055 seconds at rest to 0.095 at full speed, and
        // SmoothDamp speed is capped at 4 units per second.
        float smoothTime = Mathf.Lerp(0.055f, 0.095f, speed01);
        Vector3 target = new Vector3(foot.position.x, ground.point.y + footOffset, foot.position.z);
        foot.position = Vector3.SmoothDamp(foot.position, target, ref velocity, smoothTime, 4f);
        Quaternion rotation = GroundRotation(foot.rotation, ground.normal);
        if (!hasRotation) { smoothedRotation = foot.rotation; hasRotation = true; }
        // The slerp rate per second falls from 9 at rest to 5.5 at full speed and is scaled by
        // frame time.
        smoothedRotation = Quaternion.Slerp(smoothedRotation, rotation,
            Time.deltaTime * Mathf.Lerp(9f, 5.5f, speed01));
        foot.rotation = smoothedRotation;
    }

    /// <summary>
    /// Casts from rayUp above the foot down a total of rayUp + rayDown (0.48 above to 0.92 below by
    /// default). It keeps the nearest hit that is not a trigger, not the bot's own collider, and
    /// not more than 0.02 above the ray origin.
    /// </summary>
    private bool TryFindGround(Vector3 footPosition, out RaycastHit bestHit)
    {
        bestHit = default;
        Vector3 origin = footPosition + Vector3.up * rayUp;
        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, rayUp + rayDown,
            ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool found = false;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.isTrigger || IsOwnCollider(hit.collider) ||
                hit.point.y > origin.y + 0.02f || hit.distance >= best)
            {
                continue;
            }
            best = hit.distance;
            bestHit = hit;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Null counts as own, so it is always skipped. Anything under the owner root is own, and the
    /// explicit list also catches colliders outside that hierarchy.
    /// </summary>
    private bool IsOwnCollider(Collider candidate)
    {
        if (candidate == null) { return true; }
        if (ownerRoot != null && candidate.transform.IsChildOf(ownerRoot)) { return true; }
        if (ownerColliders == null) { return false; }
        foreach (Collider own in ownerColliders)
        {
            if (own == candidate) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Horizontal agent speed divided by the configured speed and clamped to 0..1, with a divisor
    /// floor of 0.1 so a zero speed setting does not divide by zero. Example: 1.5 against a speed
    /// of 3 gives 0.5.
    /// </summary>
    private float AgentSpeed01()
    {
        if (agent == null) { return 0f; }
        return Mathf.Clamp01(agent.velocity.WithY(0f).magnitude / Mathf.Max(0.1f, agent.speed));
    }

    /// <summary>
    /// Builds a rotation whose up is the ground normal and whose forward is the owner's facing
    /// projected onto that surface, so the foot keeps the body's heading while tilting with the
    /// slope. If that facing is nearly parallel to the normal, the foot's own forward is tried, and
    /// failing that the current rotation is kept.
    /// </summary>
    private Quaternion GroundRotation(Quaternion current, Vector3 normal)
    {
        Vector3 forward = Vector3.ProjectOnPlane(ownerRoot != null ? ownerRoot.forward : transform.forward, normal);
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.ProjectOnPlane(transform.forward, normal);
        }
        if (forward.sqrMagnitude < 0.001f)
        {
            return current;
        }
        return Quaternion.LookRotation(forward.normalized, normal);
    }
}
