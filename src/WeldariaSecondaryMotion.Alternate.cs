/*
 * Drives spring-damper secondary motion on bones under this object: those named Breast.L,
 * Breast.R, Butt.L or Butt.R, plus any listed in a WeldariaMotionLayout's ButtDeformBones.
 * Initialize builds one Spring per bone and caches its rest pose and this object's axes in parent
 * space. Each LateUpdate, Step integrates every spring once in substeps of at most 0.005 s, then
 * writes the bone's local position and a small tilt. Later calls in the same frame only reapply
 * the stored pose. The Max* properties hold per-frame peaks, and ResetBreastMotion and OnDisable
 * put bones back at rest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenreVex
{
    /// <summary>
    /// An order of 300 makes this LateUpdate run after components with the default order of 0, so
    /// the spring pose is written over their pose.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public class WeldariaSecondaryMotion : MonoBehaviour
    {
        /// <summary>
        /// Rest and Rotation are the bind local pose. Position and Velocity are the simulated
        /// world-space point. Previous is last frame's target. Applied* is the last written local
        /// pose. PreviousParent lets a sudden parent turn be detected.
        /// </summary>
        class Spring { public Transform Bone; public Vector3 Rest, Position, Velocity, Previous; public Quaternion Rotation; public float Limit, Omega, Damping; public bool Breast; public Vector3 SupportUp, SupportRight, SupportForward; public Vector3 AppliedPosition; public Quaternion AppliedRotation; public Quaternion PreviousParent; }
        readonly List<Spring> springs = new List<Spring>();
        bool initialized;
        /// <summary>
        /// A value of -1 means nothing has been integrated yet, which forces the snap-to-target
        /// branch on the next integration.
        /// </summary>
        int lastFrame = -1;
        public float MaxSpeed { get; private set; }
        public int BreastSpringCount { get; private set; }
        public float MaxBreastOffset { get; private set; }
        public float MaxBreastSpeed { get; private set; }
        public float MaxBreastAngle { get; private set; }
        public int ButtSpringCount { get; private set; }
        public float MaxButtOffset { get; private set; }
        public float MaxButtAngle { get; private set; }
        void Awake() { Initialize(); }

        void Initialize()
        {
            // Returns early only when a scan has already found springs, so a rig with no matching
            // bones is rescanned on every Step.
            if (initialized && springs.Count > 0) return;
            initialized = true;
            springs.Clear(); lastFrame = -1; BreastSpringCount = 0; ButtSpringCount = 0;
            var layout = GetComponent<WeldariaMotionLayout>();
            var deformBones = new HashSet<Transform>();
            if (layout) foreach (var t in layout.ButtDeformBones) if (t) deformBones.Add(t);
            // With no arguments, GetComponentsInChildren includes this object's own transform and
            // skips inactive children.
            foreach (var t in GetComponentsInChildren<Transform>())
            {
                bool breast = t.name == "Breast.L" || t.name == "Breast.R";
                bool butt = t.name == "Butt.L" || t.name == "Butt.R" || deformBones.Contains(t);
                // A bone without a parent is skipped, because all of its state is expressed in
                // parent space.
                if ((breast || butt) && t.parent)
                {
                    // Breast springs get a wider limit and a softer spring: limit 0.038 and ω 8.8,
                    // against 0.022 and 10.5 for the rest. The butt path multiplies Limit by
                    // lossyScale.y.
                    var s = new Spring { Bone = t, Rest = t.localPosition, Rotation = t.localRotation,
                        Position = t.position, Previous = t.position, Limit = breast ? .038f : .022f,
                        Omega = breast ? 8.8f : 10.5f, Damping = breast ? .36f : .4f, Breast = breast,
                        AppliedPosition = t.localPosition, AppliedRotation = t.localRotation, PreviousParent = t.parent.rotation };
                    if (breast) BreastSpringCount++; else ButtSpringCount++;
                    // These axes are stored in parent-local space, so later frames turn them back
                    // to world space through the parent's current rotation.
                    s.SupportUp = t.parent.InverseTransformDirection(transform.up).normalized;
                    s.SupportRight = t.parent.InverseTransformDirection(transform.right).normalized;
                    s.SupportForward = t.parent.InverseTransformDirection(transform.forward).normalized;
                    springs.Add(s);
                }
            }
        }

        void LateUpdate() { Step(); }

        public void Step()
        {
            Initialize();
            // Step is public and may run more than once per frame; only the first call in a frame
            // integrates.
            bool firstPass = lastFrame != Time.frameCount;
            float dt = Mathf.Min(Time.deltaTime, .05f);
            // Limits, gravity and the tilt angles all scale with the absolute Y scale.
            float scale = Mathf.Abs(transform.lossyScale.y);
            if (firstPass) { MaxSpeed = 0; MaxBreastOffset = 0; MaxBreastSpeed = 0; MaxBreastAngle = 0; MaxButtOffset = 0; MaxButtAngle = 0; }
            foreach (var s in springs)
            {
                if (!s.Bone || !s.Bone.parent) continue;
                // Scale is floored at 0.001 because StepBreast divides by it.
                if (s.Breast) { StepBreast(s, firstPass, Mathf.Max(scale, .001f)); continue; }
                // Reapplying the stored pose undoes any change made to the bone since this frame's
                // integration.
                if (!firstPass) { s.Bone.localPosition = s.AppliedPosition; s.Bone.localRotation = s.AppliedRotation; continue; }
                var target = s.Bone.parent.TransformPoint(s.Rest);
                if (dt > 0)
                {
                    var delta = target - s.Previous;
                    // Snaps to the target and zeroes velocity on the first frame, on a hitch over
                    // 0.15 s, on a target jump over 1 unit, on a parent turn over 110°, or on
                    // NaN/Infinity state.
                    if (lastFrame < 0 || Time.deltaTime > .15f || delta.sqrMagnitude > 1f ||
                        Quaternion.Angle(s.PreviousParent, s.Bone.parent.rotation) > 110f || !Finite(s.Position) || !Finite(s.Velocity)) { s.Position = target; s.Velocity = Vector3.zero; s.Previous = target; delta = Vector3.zero; }
                    // Damping acts on velocity relative to this, so moving steadily with the
                    // parent is not damped.
                    var targetVelocity = delta / dt;
                    // For example, dt = 0.0167 gives ceil(3.33) = 4 substeps of h ≈ 0.0042.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(dt / .005f));
                    float h = dt / steps;
                    for (int q = 0; q < steps; q++)
                    {
                        // The anchor is interpolated across the substeps, so a fast-moving parent
                        // does not jerk the spring.
                        var sub = Vector3.Lerp(s.Previous, target, (q + 1f) / steps);
                        // Semi-implicit Euler: velocity is updated first and then moves the
                        // position. Stiffness is ω² (110.25 for ω 10.5) and damping is 2ζω, plus a
                        // downward pull of 0.35·scale.
                        s.Velocity += ((sub - s.Position) * s.Omega * s.Omega - (s.Velocity - targetVelocity) * (2f * s.Damping * s.Omega) + Vector3.down * (.35f * scale)) * h;
                        s.Position += s.Velocity * h;
                        var offset = s.Position - sub;
                        float limit = s.Limit * scale;
                        // The hard clamp keeps the point on a sphere of radius Limit·scale, which
                        // is 0.022 at scale 1. It removes only the outward part of the relative
                        // velocity.
                        if (offset.magnitude > limit)
                        {
                            var normal = offset.normalized;
                            s.Position = sub + normal * limit;
                            float into = Vector3.Dot(s.Velocity - targetVelocity, normal);
                            if (into > 0) s.Velocity -= normal * into;
                        }
                    }
                    s.Previous = target;
                    MaxSpeed = Mathf.Max(MaxSpeed, (s.Velocity - targetVelocity).magnitude);
                }
                // The pose is written even when dt is 0, using the stored Position.
                var parent = s.Bone.parent;
                var offsetNow = s.Position - target;
                var up = parent.TransformDirection(s.SupportUp).normalized;
                var right = parent.TransformDirection(s.SupportRight).normalized;
                var forward = parent.TransformDirection(s.SupportForward).normalized;
                s.Bone.localPosition = parent.InverseTransformPoint(s.Position);
                float denominator = Mathf.Max(scale, .001f);
                // Offsets become degrees. For example, 0.01 below the anchor at scale 1 gives 1.8°
                // of pitch, clamped to ±4°.
                float pitch = Mathf.Clamp(-Vector3.Dot(offsetNow, up) / denominator * 180f -
                    Vector3.Dot(offsetNow, forward) / denominator * 80f, -4f, 4f);
                float roll = Mathf.Clamp(-Vector3.Dot(offsetNow, right) / denominator * 120f, -3f, 3f);
                // The tilt is applied in world space on top of the rest world rotation,
                // parent.rotation * Rotation.
                s.Bone.rotation = Quaternion.AngleAxis(roll, forward) * Quaternion.AngleAxis(pitch, right) * (parent.rotation * s.Rotation);
                s.AppliedPosition = s.Bone.localPosition; s.AppliedRotation = s.Bone.localRotation; s.PreviousParent = parent.rotation;
                MaxButtOffset = Mathf.Max(MaxButtOffset, offsetNow.magnitude);
                // Measured as the angle between the rest local rotation and the applied local
                // rotation.
                MaxButtAngle = Mathf.Max(MaxButtAngle, Quaternion.Angle(s.Rotation, s.AppliedRotation));
            }
            lastFrame = Time.frameCount;
        }

        /// <summary>
        /// Returns false if any component is NaN or ±Infinity.
        /// </summary>
        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        void StepBreast(Spring s, bool integrate, float scale)
        {
            // The breast path integrates only on the frame's first call; later calls restore the
            // stored pose.
            if (!integrate) { s.Bone.localPosition = s.AppliedPosition; s.Bone.localRotation = s.AppliedRotation; return; }
            var dt = Time.deltaTime;
            // When dt is 0 this returns without writing the pose, unlike the butt path.
            if (dt <= 0) return;
            // The hitch check above uses the raw dt, but integration uses dt capped at 0.067.
            float fixedDt = Mathf.Min(dt, .067f);
            var parent = s.Bone.parent;
            var target = parent.TransformPoint(s.Rest);
            var up = parent.TransformDirection(s.SupportUp).normalized;
            var right = parent.TransformDirection(s.SupportRight).normalized;
            var forward = parent.TransformDirection(s.SupportForward).normalized;
            var delta = target - s.Previous;
            if (lastFrame < 0 || dt > .15f || delta.sqrMagnitude > 1f || Quaternion.Angle(s.PreviousParent, parent.rotation) > 110f ||
                !Finite(s.Position) || !Finite(s.Velocity))
            {
                s.Position = target; s.Velocity = Vector3.zero; s.Previous = target; delta = Vector3.zero;
            }
            // The anchor velocity is capped at 10 units/s, which also bounds the air drag.
            var targetVelocity = Vector3.ClampMagnitude(delta / fixedDt, 10f);
            // Together with the vertical limit below, these are the half-axes of an ellipsoid
            // around the anchor.
            float lateralLimit = .026f * scale, forwardLimit = .024f * scale;
            int steps = Mathf.Max(1, Mathf.CeilToInt(fixedDt / .005f));
            float h = fixedDt / steps;
            for (int q = 0; q < steps; q++)
            {
                var sub = Vector3.Lerp(s.Previous, target, (q + 1f) / steps);
                var displacement = sub - s.Position;
                // The displacement and relative velocity are projected onto up, right and forward.
                // Each projection gets its own ω² stiffness and 2ζω damping: ω 8.8 and ζ 0.36 on
                // up, 9.5 and 0.38 on right, 10.3 and 0.43 on forward.
                var relativeVelocity = s.Velocity - targetVelocity;
                // Separate stiffness and damping per support axis.
                var springAcceleration = up * (Vector3.Dot(displacement, up) * 8.8f * 8.8f - Vector3.Dot(relativeVelocity, up) * (2f * .36f * 8.8f)) +
                    right * (Vector3.Dot(displacement, right) * 9.5f * 9.5f - Vector3.Dot(relativeVelocity, right) * (2f * .38f * 9.5f)) +
                    forward * (Vector3.Dot(displacement, forward) * 10.3f * 10.3f - Vector3.Dot(relativeVelocity, forward) * (2f * .43f * 10.3f));
                // Gravity here is only 0.1·scale and pulls along the support axis, not along world
                // down.
                var gravity = -up * (.1f * scale);
                // Opposing the anchor's own velocity makes the mass lag behind when the body
                // moves.
                var airDrag = -targetVelocity * .18f;
                var acceleration = springAcceleration + gravity + airDrag;
                // Teardrop limits: the lower shell gets additional depth
                // while the upper shell stays compact.
                var offset = s.Position - sub;
                float lateral = Vector3.Dot(offset, right);
                float vertical = Vector3.Dot(offset, up);
                float fore = Vector3.Dot(offset, forward);
                float verticalLimit = (vertical < 0 ? .038f : .028f) * scale;
                // A value of 1 lies exactly on the ellipsoid surface.
                float normalized = Mathf.Sqrt(lateral * lateral / (lateralLimit * lateralLimit) +
                    vertical * vertical / (verticalLimit * verticalLimit) + fore * fore / (forwardLimit * forwardLimit));
                // In the soft zone from 0.82 to 1 a quadratic pull starts. For example, normalized
                // 0.91 gives amount 0.5 and an extra 45·offset.
                if (normalized > .82f)
                {
                    float amount = Mathf.Clamp01((normalized - .82f) / .18f);
                    acceleration -= offset * (180f * amount * amount);
                }
                s.Velocity += acceleration * h;
                s.Position += s.Velocity * h;
                offset = s.Position - sub;
                lateral = Vector3.Dot(offset, right);
                vertical = Vector3.Dot(offset, up);
                fore = Vector3.Dot(offset, forward);
                verticalLimit = (vertical < 0 ? .038f : .028f) * scale;
                normalized = Mathf.Sqrt(lateral * lateral / (lateralLimit * lateralLimit) +
                    vertical * vertical / (verticalLimit * verticalLimit) + fore * fore / (forwardLimit * forwardLimit));
                // Dividing every component by normalized makes the sum of squares exactly 1. The
                // sign of the vertical part does not change, so the same half-axis holds and the
                // point lands on the surface.
                if (normalized > 1f)
                {
                    offset /= normalized;
                    s.Position = sub + offset;
                    // This is the gradient (x/a², y/b², z/c²), the outward surface normal used to
                    // cancel velocity into the wall.
                    var normal = (right * (lateral / (lateralLimit * lateralLimit)) +
                        up * (vertical / (verticalLimit * verticalLimit)) +
                        forward * (fore / (forwardLimit * forwardLimit))).normalized;
                    float into = Vector3.Dot(s.Velocity - targetVelocity, normal);
                    if (into > 0) s.Velocity -= normal * into;
                }
                // The relative speed is capped at 0.85·scale after each substep.
                s.Velocity = targetVelocity + Vector3.ClampMagnitude(s.Velocity - targetVelocity, .85f * scale);
            }
            s.Previous = target; s.PreviousParent = parent.rotation;
            // The pitch and roll below use the same mapping as the butt path but with wider
            // clamps, ±6.5° and ±4°.
            var off = s.Position - target;
            s.Bone.localPosition = parent.InverseTransformPoint(s.Position);
            // Orbit the breast about its own support axes.
            float pitch = Mathf.Clamp(-Vector3.Dot(off, up) / scale * 150f - Vector3.Dot(off, forward) / scale * 55f, -6.5f, 6.5f);
            float roll = Mathf.Clamp(-Vector3.Dot(off, right) / scale * 95f, -4f, 4f);
            s.Bone.rotation = Quaternion.AngleAxis(roll, forward) * Quaternion.AngleAxis(pitch, right) * (parent.rotation * s.Rotation);
            s.AppliedPosition = s.Bone.localPosition; s.AppliedRotation = s.Bone.localRotation;
            float speed = (s.Velocity - targetVelocity).magnitude;
            MaxSpeed = Mathf.Max(MaxSpeed, speed); MaxBreastOffset = Mathf.Max(MaxBreastOffset, off.magnitude);
            MaxBreastSpeed = Mathf.Max(MaxBreastSpeed, speed); MaxBreastAngle = Mathf.Max(MaxBreastAngle, Quaternion.Angle(s.Rotation, s.AppliedRotation));
        }

        /// <summary>
        /// Snaps only the breast bones to rest with zero velocity and clears the breast peaks; butt
        /// springs and MaxSpeed are not changed.
        /// </summary>
        public void ResetBreastMotion()
        {
            Initialize();
            foreach (var s in springs) if (s.Breast && s.Bone)
            {
                s.Bone.localPosition = s.Rest; s.Bone.localRotation = s.Rotation;
                s.AppliedPosition = s.Rest; s.AppliedRotation = s.Rotation;
                // Position is read after the rest pose is set, so the next integration starts from
                // that pose without a jump.
                s.Position = s.Bone.position; s.Previous = s.Position; s.Velocity = Vector3.zero; s.PreviousParent = s.Bone.parent.rotation;
            }
            MaxBreastOffset = 0; MaxBreastSpeed = 0; MaxBreastAngle = 0;
        }

        void OnDisable()
        {
            foreach (var s in springs) if (s.Bone)
            {
                s.Bone.localPosition = s.Rest; s.Bone.localRotation = s.Rotation;
                s.AppliedPosition = s.Rest; s.AppliedRotation = s.Rotation; s.Velocity = Vector3.zero;
            }
            // With lastFrame at -1, the first Step after re-enabling takes the snap branch, so
            // stale Position and Previous values are discarded.
            lastFrame = -1;
        }
    }
}
