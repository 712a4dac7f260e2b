/*
 * Aims the head and neck toward a world direction each frame on top of the animated pose. Step
 * reads the config toggle and the player's state, asks the attention resolver for a direction, and
 * passes it to StepFromDirection. StepFromDirection turns that direction into yaw and pitch
 * relative to the aim frame, smooths them once per frame token, and rotates neck then head by a
 * capped correction. Before each new correction it undoes last frame's offset, but only on bones
 * that still hold the values it wrote.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
namespace ZenreVex;

/// <summary>
/// Subtle neck and head aim toward the resolved attention target.  The neck and head share
/// the correction, with yaw and pitch clamped relative to the body's aim frame.
/// </summary>
[DefaultExecutionOrder(200)]
public class WeldariaHeadTracking : MonoBehaviour
{
    /// <summary>
    /// Step overwrites this from the config each call; while it is false StepFromDirection applies
    /// no rotation.
    /// </summary>
    public bool TrackingEnabled = true;
    public PlayerControllerB Player;
    public bool HasAttentionTarget { get; private set; }
    public Vector3 AttentionDirection { get; private set; }
    /// <summary>
    /// When null, StepFromDirection falls back to this object's rotation as the frame that yaw and
    /// pitch are measured in.
    /// </summary>
    public Quaternion? WorldAimFrame;

    public const float MaximumYaw = 50f;
    public const float MaximumUpPitch = 35f, MaximumDownPitch = 45f;
    public const float MaximumCorrection = 55f;
    public float CurrentYaw => yaw;
    public float CurrentPitch => pitch;
    public float LastCorrectionAngle { get; private set; }
    public bool Ready => ready;
    /// <summary>
    /// headToLook is captured at bind time, so in the initial pose this equals transform.forward
    /// even if the head bone's own axes differ.
    /// </summary>
    public Vector3 LookForward => ready ? head.rotation * headToLook * Vector3.forward : transform.forward;
    public Vector3 LookUp => ready ? head.rotation * headToLook * Vector3.up : transform.up;

    private readonly WeldariaAttention attention = new();
    private Transform neck, head;
    private Quaternion headToLook, neckBase, headBase, neckApplied, headApplied;
    private bool ready, applied;
    /// <summary>
    /// int.MinValue acts as a sentinel, so the first token passed in always advances the smoothing.
    /// </summary>
    private int previousFrame = int.MinValue;
    private float yaw, pitch, aimWeight;
    /// <summary>
    /// The neck gets 30% and the head 70% of the correction. Because the head is the neck's child
    /// and both are powers of one rotation, the head ends up turned by the full correction.
    /// </summary>
    public const float NeckShare = 0.3f;

    void Awake() => Initialize();

    private void Initialize()
    {
        if (ready) return;
        Transform[] bones = GetComponentsInChildren<Transform>(true);
        neck = bones.FirstOrDefault(t => t.name == "neck.x");
        head = bones.FirstOrDefault(t => t.name == "head.x");
        // Both bones must exist, with the head under the neck; otherwise every step returns early
        // and nothing is rotated.
        ready = neck && head && head.IsChildOf(neck);
        if (!ready) return;
        headToLook = Quaternion.Inverse(head.rotation) * transform.rotation;
        neckBase = neck.localRotation;
        headBase = head.localRotation;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool Finite(Vector3 value)
    {
        return Finite(value.x) && Finite(value.y) && Finite(value.z);
    }

    /// <summary>
    /// q and -q describe the same rotation, so b is sign-flipped to match a before the squared
    /// difference is compared against 1e-9.
    /// </summary>
    private static bool SameRotation(Quaternion a, Quaternion b)
    {
        float sign = Quaternion.Dot(a, b) < 0f ? -1f : 1f;
        float x = a.x - sign * b.x, y = a.y - sign * b.y;
        float z = a.z - sign * b.z, w = a.w - sign * b.w;
        return x * x + y * y + z * z + w * w < 1e-9f;
    }

    /// <summary>Remove only the offset applied during the previous frame.</summary>
    private void RestoreAppliedPose()
    {
        if (!ready || !applied) return;
        // If the animation wrote a new local rotation this frame, the comparison fails and that
        // animated value is kept rather than overwritten with the stale base.
        if (SameRotation(neck.localRotation, neckApplied)) neck.localRotation = neckBase;
        if (SameRotation(head.localRotation, headApplied)) head.localRotation = headBase;
        applied = false;
    }

    /// <summary>
    /// Per-frame state advances once per frame token; later calls with the same token
    /// reuse the smoothed yaw, pitch and weight.
    /// </summary>
    public void StepFromDirection(Vector3 direction, float deltaTime, int frameToken, bool tracking = true)
    {
        Initialize();
        if (!ready) return;
        RestoreAppliedPose();
        // The base is re-captured after the restore, so the next restore returns to this frame's
        // animated pose.
        neckBase = neck.localRotation;
        headBase = head.localRotation;
        bool want = tracking && TrackingEnabled && Finite(direction) && direction.sqrMagnitude > 1e-8f;
        Quaternion frame = WorldAimFrame ?? transform.rotation;
        if (previousFrame != frameToken)
        {
            previousFrame = frameToken;
            // With no wanted target, the targets stay at the current angles, so the head holds its
            // angle while the weight fades out.
            float targetYaw = yaw, targetPitch = pitch;
            if (want)
            {
                Vector3 local = Quaternion.Inverse(frame) * direction.normalized;
                // Example: a local direction of (1, 0, 1) gives atan2(1, 1) = 45°, which is within
                // range. A direction of (1, 0, 0) gives 90° and is clamped to 50°.
                targetYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -MaximumYaw, MaximumYaw);
                targetPitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg, -MaximumDownPitch, MaximumUpPitch);
            }
            // The blend is frame-rate independent. At dt = 1/60 it is 1 - e^-0.167 ≈ 0.154. dt is
            // capped at 0.1, which gives about 0.632, and dt = 0 leaves the values unchanged.
            float blend = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, 0.1f) * 10f);
            yaw = Mathf.Lerp(yaw, targetYaw, blend);
            pitch = Mathf.Lerp(pitch, targetPitch, blend);
            aimWeight = Mathf.Lerp(aimWeight, want ? 1f : 0f, blend);
        }
        LastCorrectionAngle = 0f;
        if (!TrackingEnabled || aimWeight < 1e-6f) return;
        // The pitch is negated because a positive rotation about Unity's x axis tips forward
        // downward.
        var aim = frame * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
        // The correction is measured from where the animated head currently looks, so it only adds
        // the remaining difference.
        Quaternion rotation = Quaternion.FromToRotation(LookForward, aim);
        rotation = Quaternion.RotateTowards(Quaternion.identity, rotation, MaximumCorrection);
        rotation = Quaternion.Slerp(Quaternion.identity, rotation, aimWeight);
        LastCorrectionAngle = Quaternion.Angle(Quaternion.identity, rotation);
        neck.rotation = Quaternion.Slerp(Quaternion.identity, rotation, NeckShare) * neck.rotation;
        head.rotation = Quaternion.Slerp(Quaternion.identity, rotation, 1 - NeckShare) * head.rotation;
        // The resulting locals are recorded so that RestoreAppliedPose can tell next frame whether
        // animation has replaced them.
        neckApplied = neck.localRotation;
        headApplied = head.localRotation;
        applied = true;
    }

    /// <summary>Resolve the interest target, then aim at that direction for this frame.</summary>
    public void Step()
    {
        TrackingEnabled = Plugin.HeadTracking.Value;
        bool performingEmote = Player && Player.performingEmote;
        // A running emote clears the angles, the weight and the attention state every frame it
        // lasts.
        if (performingEmote) ResetAim();
        bool trackTarget = Player && TrackingEnabled && !Player.isPlayerDead &&
                           Player.isPlayerControlled && !performingEmote;
        Initialize();
        WorldAimFrame = Player ? Player.transform.rotation : null;
        var aimRotation = WorldAimFrame ?? transform.rotation;
        var forward = aimRotation * Vector3.forward;
        Vector3 direction = forward;
        // Because of short-circuiting, Resolve runs only when tracking is allowed and the bones
        // were found. Otherwise direction stays as the frame's forward vector.
        HasAttentionTarget = trackTarget && ready &&
            attention.Resolve(Player, transform, head.position, forward, Time.unscaledTime, out direction);
        AttentionDirection = direction;
        if (!trackTarget) attention.Reset();
        // HasAttentionTarget is passed as the tracking flag, so losing the target fades the weight
        // toward zero instead of snapping.
        StepFromDirection(
            direction, Time.deltaTime, Time.frameCount, HasAttentionTarget);
    }

    void LateUpdate() => Step();

    /// <summary>Return head/neck locals immediately and clear the tracking state.</summary>
    public void ResetAim()
    {
        RestoreAppliedPose();
        // Zeroing the weight means the next tracked target ramps in from nothing.
        yaw = pitch = aimWeight = 0f;
        // Resetting the token guarantees the next call advances the smoothing, even within the
        // same frame.
        previousFrame = int.MinValue;
        LastCorrectionAngle = 0f;
        HasAttentionTarget = false;
        attention.Reset();
    }

    void OnDisable() => ResetAim();
}
