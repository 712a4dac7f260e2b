/*
 * Adds spring motion to bones named Breast.L, Breast.R, Butt.L and Butt.R, and to any butt deform
 * bones listed on WeldariaMotionLayout. Initialize collects the springs once, storing each bone's
 * rest local pose and the model's up, right and forward axes in its parent's space. StepFull, run
 * from LateUpdate or called directly, steps each spring toward its parent-space rest point in
 * world space using 200 Hz substeps, bounds the offset, and turns it into a local position plus a
 * small rotation. Breast springs go through StepBreast with per-axis stiffness and an ellipsoid
 * bound; the rest use one isotropic spring with a spherical bound. The Max properties expose
 * per-frame peaks, and OnDisable and ResetBreastMotion return bones to rest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenreVex
{
    // Integrates the springs only once per rendered frame.
    // Later passes in the same frame reapply the stored pose instead of stepping again.
    [DefaultExecutionOrder(300)]
    public class WeldariaSecondaryMotion : MonoBehaviour
    {
        class Spring
        {
            public Transform Bone;
            /// <summary>
            /// Rest and Rotation hold the bone's local pose at initialisation; the spring is pulled
            /// toward the world point of Rest under the current parent.
            /// </summary>
            public Vector3 Rest;
            /// <summary>
            /// World-space spring position and velocity.
            /// </summary>
            public Vector3 Position;
            public Vector3 Velocity;
            /// <summary>
            /// The world target from the previous step; substep targets are interpolated from it to
            /// the current target.
            /// </summary>
            public Vector3 Previous;
            public Quaternion Rotation;
            /// <summary>
            /// Limit, Omega and Damping drive only the non-breast springs; StepBreast uses its own
            /// constants.
            /// </summary>
            public float Limit;
            public float Omega;
            public float Damping;
            public bool Breast;
            /// <summary>
            /// The model's axes expressed in the parent's space at setup, rotated by the parent's
            /// current rotation each step.
            /// </summary>
            public Vector3 SupportUp;
            public Vector3 SupportRight;
            public Vector3 SupportForward;
            /// <summary>
            /// The local pose written by the integrating pass, replayed by later passes in the same
            /// frame.
            /// </summary>
            public Vector3 AppliedPosition;
            public Quaternion AppliedRotation;
            /// <summary>
            /// The parent rotation at the last step; a jump over 110 degrees reseeds the spring.
            /// </summary>
            public Quaternion PreviousParent;
        }

        readonly List<Spring> springs = new List<Spring>();
        bool initialized;
        /// <summary>
        /// -1 means no step has run yet, which forces a reseed on the next integrating step.
        /// </summary>
        int lastFrame = -1;
        /// <summary>
        /// Largest speed relative to inherited motion in the current frame, over all springs.
        /// </summary>
        public float MaxSpeed { get; private set; }
        public int BreastSpringCount { get; private set; }
        public float MaxBreastOffset { get; private set; }
        public float MaxBreastSpeed { get; private set; }
        public float MaxBreastAngle { get; private set; }
        public int ButtSpringCount { get; private set; }
        public float MaxButtOffset { get; private set; }
        public float MaxButtAngle { get; private set; }

        void Awake()
        {
            Initialize();
        }

        void Initialize()
        {
            // Idempotent, and called from every public entry point, so Step or ResetBreastMotion
            // work even if they run before Awake.
            if (initialized)
            {
                return;
            }
            initialized = true;
            springs.Clear();
            lastFrame = -1;
            BreastSpringCount = 0;
            ButtSpringCount = 0;
            var layout = GetComponent<WeldariaMotionLayout>();
            var deformBones = new HashSet<Transform>();
            if (layout)
            {
                foreach (var bone in layout.ButtDeformBones)
                {
                    if (bone)
                    {
                        deformBones.Add(bone);
                    }
                }
            }
            // GetComponentsInChildren skips inactive objects by default, so bones under inactive
            // children get no spring.
            foreach (var bone in GetComponentsInChildren<Transform>())
            {
                bool breast = bone.name == "Breast.L" || bone.name == "Breast.R";
                bool butt = bone.name == "Butt.L" || bone.name == "Butt.R" || deformBones.Contains(bone);
                // A bone with no parent is skipped, since its target is computed in parent space;
                // a bone both named as breast and listed as deform counts as breast.
                if ((breast || butt) && bone.parent)
                {
                    springs.Add(new Spring
                    {
                        Bone = bone,
                        Rest = bone.localPosition,
                        Rotation = bone.localRotation,
                        Position = bone.position,
                        Previous = bone.position,
                        Limit = breast ? 0.038f : 0.022f,
                        Omega = breast ? 8.8f : 10.5f,
                        Damping = breast ? 0.36f : 0.4f,
                        Breast = breast,
                        AppliedPosition = bone.localPosition,
                        AppliedRotation = bone.localRotation,
                        PreviousParent = bone.parent.rotation
                    });
                    if (breast)
                    {
                        BreastSpringCount++;
                    }
                    else
                    {
                        ButtSpringCount++;
                    }
                    var spring = springs[springs.Count - 1];
                    // Normalised because a scaled parent would otherwise scale these directions.
                    spring.SupportUp = bone.parent.InverseTransformDirection(transform.up).normalized;
                    spring.SupportRight = bone.parent.InverseTransformDirection(transform.right).normalized;
                    spring.SupportForward = bone.parent.InverseTransformDirection(transform.forward).normalized;
                }
            }
        }

        void LateUpdate()
        {
            Step();
        }

        public void Step()
        {
            Initialize();
            StepFull(Time.deltaTime);
        }

        public void StepFull(float performanceDelta)
        {
            Initialize();
            bool integrate = lastFrame != Time.frameCount;
            // The non-breast step is capped at 0.05 seconds; a 0.1-second frame is simulated as
            // 0.05, in ten substeps.
            float delta = Mathf.Min(performanceDelta, 0.05f);
            // Limits, gravity and angle factors scale with the model's world height scale.
            float scale = Mathf.Abs(transform.lossyScale.y);
            // The peak values are reset only on the first pass of a frame.
            if (integrate)
            {
                MaxSpeed = 0f;
                MaxBreastOffset = 0f;
                MaxBreastSpeed = 0f;
                MaxBreastAngle = 0f;
                MaxButtOffset = 0f;
                MaxButtAngle = 0f;
            }
            // Consecutive springs that share a parent reuse one read of its rotation.
            Transform lastParent = null;
            Quaternion cachedParentRotation = Quaternion.identity;
            foreach (var spring in springs)
            {
                if (!spring.Bone)
                {
                    continue;
                }
                var parent = spring.Bone.parent;
                if (!parent)
                {
                    continue;
                }
                if (parent != lastParent)
                {
                    lastParent = parent;
                    cachedParentRotation = parent.rotation;
                }
                if (spring.Breast)
                {
                    StepBreast(spring, integrate, Mathf.Max(scale, 0.001f), performanceDelta, parent, cachedParentRotation);
                    continue;
                }
                if (!integrate)
                {
                    spring.Bone.SetLocalPositionAndRotation(spring.AppliedPosition, spring.AppliedRotation);
                    continue;
                }
                var target = parent.TransformPoint(spring.Rest);
                // With zero delta, integration is skipped but the current position is still
                // written to the bone.
                if (delta > 0f)
                {
                    var translation = target - spring.Previous;
                    // Reseed when this is the first step, the frame took over 0.15 seconds, the
                    // target moved more than one unit, the parent turned over 110 degrees, or the
                    // state is NaN or infinite; the spring then restarts at rest with no motion.
                    if (lastFrame < 0 || performanceDelta > 0.15f || translation.sqrMagnitude > 1f
                        || Quaternion.Angle(spring.PreviousParent, cachedParentRotation) > 110f
                        || !Finite(spring.Position) || !Finite(spring.Velocity))
                    {
                        spring.Position = target;
                        spring.Velocity = Vector3.zero;
                        spring.Previous = target;
                        translation = Vector3.zero;
                    }
                    // The target's own velocity; damping acts on velocity relative to it, so the
                    // spring does not resist being carried.
                    var inherited = translation / delta;
                    const float step = 1f / 200f;
                    // At 60 fps, a delta of 0.0167 gives ceil(3.33) = 4 substeps of about 0.0042
                    // seconds.
                    int substeps = Mathf.Max(1, Mathf.CeilToInt(delta / step));
                    float innerDelta = delta / substeps;
                    for (int index = 0; index < substeps; index++)
                    {
                        var subTarget = Vector3.Lerp(spring.Previous, target, (index + 1f) / substeps);
                        // Semi-implicit Euler: velocity is updated first, then position, with a
                        // small downward pull of 0.35 times scale.
                        spring.Velocity +=
                            ((subTarget - spring.Position) * spring.Omega * spring.Omega
                             - (spring.Velocity - inherited) * (2f * spring.Damping * spring.Omega)
                             + Vector3.down * (0.35f * scale)) * innerDelta;
                        spring.Position += spring.Velocity * innerDelta;
                        var offset = spring.Position - subTarget;
                        float limit = spring.Limit * scale;
                        // When the offset passes the scaled radius, the position is projected onto
                        // the sphere and any outward relative velocity is removed, so the spring
                        // does not press into the bound.
                        if (offset.magnitude > limit)
                        {
                            var outward = offset.normalized;
                            spring.Position = subTarget + outward * limit;
                            float amount = Vector3.Dot(spring.Velocity - inherited, outward);
                            if (amount > 0f)
                            {
                                spring.Velocity -= outward * amount;
                            }
                        }
                    }
                    spring.Previous = target;
                    MaxSpeed = Mathf.Max(MaxSpeed, (spring.Velocity - inherited).magnitude);
                }
                var offsetWorld = spring.Position - target;
                var supportUp = (cachedParentRotation * spring.SupportUp).normalized;
                var supportRight = (cachedParentRotation * spring.SupportRight).normalized;
                var supportForward = (cachedParentRotation * spring.SupportForward).normalized;
                spring.Bone.localPosition = parent.InverseTransformPoint(spring.Position);
                // Apply weight support directly to the buttock deformation/cage bones.
                float localScale = Mathf.Max(scale, 0.001f);
                // Degrees per unit of offset, normalised by scale: a drop of 0.01 along supportUp
                // at scale 1 gives a 1.8-degree lag, clamped to ±4; yaw is clamped to ±3.
                float lag = Mathf.Clamp(
                    -Vector3.Dot(offsetWorld, supportUp) / localScale * 180f
                    - Vector3.Dot(offsetWorld, supportForward) / localScale * 80f, -4f, 4f);
                float yaw = Mathf.Clamp(-Vector3.Dot(offsetWorld, supportRight) / localScale * 120f, -3f, 3f);
                spring.Bone.rotation = Quaternion.AngleAxis(yaw, supportForward)
                                     * Quaternion.AngleAxis(lag, supportRight)
                                     * (cachedParentRotation * spring.Rotation);
                // Stored after writing so later passes this frame replay exactly this pose.
                spring.AppliedPosition = spring.Bone.localPosition;
                spring.AppliedRotation = spring.Bone.localRotation;
                spring.PreviousParent = cachedParentRotation;
                MaxButtOffset = Mathf.Max(MaxButtOffset, offsetWorld.magnitude);
                MaxButtAngle = Mathf.Max(MaxButtAngle, Quaternion.Angle(spring.Rotation, spring.AppliedRotation));
            }
            // Set after the loop, so every spring in this pass saw the same integrate flag.
            lastFrame = Time.frameCount;
        }

        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        void StepBreast(Spring s, bool integrate, float scale, float elapsed, Transform parent, Quaternion parentRotation)
        {
            if (!integrate)
            {
                s.Bone.SetLocalPositionAndRotation(s.AppliedPosition, s.AppliedRotation);
                return;
            }
            // With no elapsed time, the bone keeps whatever pose it already has.
            if (elapsed <= 0f)
            {
                return;
            }
            // Breast steps allow up to 0.067 seconds per frame, above the 0.05 cap used for the
            // other springs.
            float frameDelta = Mathf.Min(elapsed, 0.067f);
            var target = parent.TransformPoint(s.Rest);
            var supportUp = (parentRotation * s.SupportUp).normalized;
            var supportRight = (parentRotation * s.SupportRight).normalized;
            var supportForward = (parentRotation * s.SupportForward).normalized;
            var translation = target - s.Previous;
            if (lastFrame < 0 || elapsed > 0.15f || translation.sqrMagnitude > 1f
                || Quaternion.Angle(s.PreviousParent, parentRotation) > 110f
                || !Finite(s.Position) || !Finite(s.Velocity))
            {
                // After a drop, menu, or model transition the old world point is arbitrarily far away.
                // Seed at the transform parent's current target.
                s.Position = target;
                s.Velocity = Vector3.zero;
                s.Previous = target;
                translation = Vector3.zero;
            }
            // Keep the velocity inherited from a short rapid movement bounded.
            var inherited = Vector3.ClampMagnitude(translation / frameDelta, 10f);
            // Half-extents of the bound ellipsoid at scale 1 are 0.026 sideways, 0.024 outward,
            // and 0.038 below or 0.028 above the rest point.
            float sidewaysLimit = 0.026f * scale;
            float outerLimit = 0.024f * scale;
            const float step = 1f / 200f;
            int substeps = Mathf.Max(1, Mathf.CeilToInt(frameDelta / step));
            float innerDelta = frameDelta / substeps;
            for (int index = 0; index < substeps; index++)
            {
                var subTarget = Vector3.Lerp(s.Previous, target, (index + 1f) / substeps);
                var pull = subTarget - s.Position;
                var relativeVelocity = s.Velocity - inherited;
                // Damped spring per support axis, with its own frequency and damping on each axis.
                var acceleration =
                    supportUp * (Vector3.Dot(pull, supportUp) * 8.8f * 8.8f
                                 - Vector3.Dot(relativeVelocity, supportUp) * (2f * 0.36f * 8.8f))
                    + supportRight * (Vector3.Dot(pull, supportRight) * 9.5f * 9.5f
                                      - Vector3.Dot(relativeVelocity, supportRight) * (2f * 0.38f * 9.5f))
                    + supportForward * (Vector3.Dot(pull, supportForward) * 10.3f * 10.3f
                                        - Vector3.Dot(relativeVelocity, supportForward) * (2f * 0.43f * 10.3f))
                    // A small downward sag and a drag against the inherited motion.
                    - supportUp * (0.1f * scale) - inherited * 0.18f;
                var offset = s.Position - subTarget;
                // The offset is bounded by an ellipsoid with independent lateral, vertical and outward extents;
                // the vertical extent is larger below the rest point.
                float sidewaysDistance = Vector3.Dot(offset, supportRight);
                float upwardDistance = Vector3.Dot(offset, supportUp);
                float outwardDistance = Vector3.Dot(offset, supportForward);
                float verticalLimit = (upwardDistance < 0f ? 0.038f : 0.028f) * scale;
                float ratio = Mathf.Sqrt(sidewaysDistance * sidewaysDistance / (sidewaysLimit * sidewaysLimit)
                                         + upwardDistance * upwardDistance / (verticalLimit * verticalLimit)
                                         + outwardDistance * outwardDistance / (outerLimit * outerLimit));
                // Braking rises quadratically from ratio 0.82 to 1. At 0.91, braking is 0.5,
                // adding a pull back of 45 times the offset.
                if (ratio > 0.82f)
                {
                    float braking = Mathf.Clamp01((ratio - 0.82f) / 0.18f);
                    acceleration -= offset * (180f * braking * braking);
                }
                s.Velocity += acceleration * innerDelta;
                s.Position += s.Velocity * innerDelta;
                offset = s.Position - subTarget;
                sidewaysDistance = Vector3.Dot(offset, supportRight);
                upwardDistance = Vector3.Dot(offset, supportUp);
                outwardDistance = Vector3.Dot(offset, supportForward);
                verticalLimit = (upwardDistance < 0f ? 0.038f : 0.028f) * scale;
                ratio = Mathf.Sqrt(sidewaysDistance * sidewaysDistance / (sidewaysLimit * sidewaysLimit)
                                   + upwardDistance * upwardDistance / (verticalLimit * verticalLimit)
                                   + outwardDistance * outwardDistance / (outerLimit * outerLimit));
                // Scaling by ratio puts the point on the ellipsoid surface; the outward direction
                // is the ellipsoid's gradient there, and only the velocity along it that points
                // outward is removed.
                if (ratio > 1f)
                {
                    offset /= ratio;
                    s.Position = subTarget + offset;
                    var outward = (supportRight * (sidewaysDistance / (sidewaysLimit * sidewaysLimit))
                                   + supportUp * (upwardDistance / (verticalLimit * verticalLimit))
                                   + supportForward * (outwardDistance / (outerLimit * outerLimit))).normalized;
                    float amount = Vector3.Dot(s.Velocity - inherited, outward);
                    if (amount > 0f)
                    {
                        s.Velocity -= outward * amount;
                    }
                }
                // Bound the speed relative to the inherited motion.
                s.Velocity = inherited + Vector3.ClampMagnitude(s.Velocity - inherited, 0.85f * scale);
            }
            s.Previous = target;
            s.PreviousParent = parentRotation;
            var applied = s.Position - target;
            s.Bone.localPosition = parent.InverseTransformPoint(s.Position);
            // Pitch follows the upward and outward offset, yaw the sideways offset.
            float pitch = Mathf.Clamp(
                -Vector3.Dot(applied, supportUp) / scale * 150f
                - Vector3.Dot(applied, supportForward) / scale * 55f, -6.5f, 6.5f);
            float side = Mathf.Clamp(-Vector3.Dot(applied, supportRight) / scale * 95f, -4f, 4f);
            s.Bone.rotation = Quaternion.AngleAxis(side, supportForward)
                            * Quaternion.AngleAxis(pitch, supportRight) * (parentRotation * s.Rotation);
            s.AppliedPosition = s.Bone.localPosition;
            s.AppliedRotation = s.Bone.localRotation;
            float relativeSpeed = (s.Velocity - inherited).magnitude;
            MaxSpeed = Mathf.Max(MaxSpeed, relativeSpeed);
            MaxBreastOffset = Mathf.Max(MaxBreastOffset, applied.magnitude);
            MaxBreastSpeed = Mathf.Max(MaxBreastSpeed, relativeSpeed);
            MaxBreastAngle = Mathf.Max(MaxBreastAngle, Quaternion.Angle(s.Rotation, s.AppliedRotation));
        }

        /// <summary>
        /// Puts only the breast bones back at rest and restarts them there with zero velocity; butt
        /// springs and lastFrame are left unchanged, so the next step continues from rest without a
        /// reseed.
        /// </summary>
        public void ResetBreastMotion()
        {
            Initialize();
            foreach (var spring in springs)
            {
                if (!spring.Breast || !spring.Bone)
                {
                    continue;
                }
                spring.Bone.localPosition = spring.Rest;
                spring.Bone.localRotation = spring.Rotation;
                spring.AppliedPosition = spring.Rest;
                spring.AppliedRotation = spring.Rotation;
                spring.Position = spring.Bone.position;
                spring.Previous = spring.Position;
                spring.Velocity = Vector3.zero;
                spring.PreviousParent = spring.Bone.parent.rotation;
            }
            MaxBreastOffset = 0f;
            MaxBreastSpeed = 0f;
            MaxBreastAngle = 0f;
        }

        /// <summary>
        /// Restores every bone's rest pose; lastFrame -1 makes the next integrating step reseed all
        /// world positions, which were left as they were.
        /// </summary>
        void OnDisable()
        {
            foreach (var spring in springs)
            {
                if (!spring.Bone)
                {
                    continue;
                }
                spring.Bone.localPosition = spring.Rest;
                spring.Bone.localRotation = spring.Rotation;
                spring.AppliedPosition = spring.Rest;
                spring.AppliedRotation = spring.Rotation;
                spring.Velocity = Vector3.zero;
            }
            lastFrame = -1;
        }
    }
}
