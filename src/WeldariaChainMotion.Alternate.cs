/*
 * Adds procedural sway to hair bones and drives wing bones through separate wing components, once
 * per frame after animation. Initialize scans the child transforms by name. For every bone that
 * passes the hair or wing tests it records a Joint with its rest rotation and spring constants,
 * and it keeps wing joints in a second list ordered root to tip. Step runs through a physics
 * budget object, which can skip a frame, change the time step and reset the simulation through
 * ResetLodSimulation. StepFull then integrates each hair joint as a damped spring on Euler
 * offsets, driven by parent rotation and smoothed root velocity, and passes the wings to
 * StepWings. A second call in the same frame only reapplies the stored pose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenreVex
{
    [DefaultExecutionOrder(310)]
    public class WeldariaChainMotion : MonoBehaviour
    {
        /// <summary>
        /// Per-bone state. For hair, the bone's local rotation is Rest times the Euler offset in
        /// degrees, and Velocity is the rate of that offset. Wing joints keep pelvis-relative rest
        /// data and Applied, the local rotation the wing solver left, so a repeat call in the same
        /// frame can restore it.
        /// </summary>
        private class Joint
        {
            public Transform Bone; public Quaternion Rest;
            public Quaternion PreviousParent;
            public Vector3 Offset; public Vector3 Velocity;
            public float Limit, Frequency, Response, Damping, Travel;
            public bool Dress, Wing, Minor;
            public Quaternion WingRest;
            public Quaternion Applied;
            public Vector3 WingAnchor;
            public Vector3 WingDirection;
            public Vector3 LocalTip = Vector3.zero;
            public Vector3 TipPosition;
            public Vector3 TipVelocity;
            public Vector3 PreviousPivot;
        }
        private readonly List<Joint> joints = new List<Joint>();
        private readonly List<Joint> wingJoints = new List<Joint>();
        private WeldariaWingRestPose wingRestPose;
        private WeldariaOriginalWingPhysics originalWings;
        private WeldariaLegacyWingMotion legacyWings;
        private WeldariaLegacyWingLayout legacyLayout;
        private Transform pelvis;
        private Vector3 previousPelvis;
        private Quaternion previousPelvisRotation;
        private Vector3 previousPosition;
        private Vector3 filteredVelocity;
        private Quaternion previousRotation;
        /// <summary>
        /// -1 means nothing has been simulated since the last reset. The next StepFull treats that
        /// as a first frame and zeroes all motion.
        /// </summary>
        private int lastFrame = -1;
        private bool initialized;
        /// <summary>
        /// Counts the legacy layout's bones when that component exists, and otherwise the wing
        /// joints found by name.
        /// </summary>
        public int WingJointCount =>
            legacyLayout ? legacyLayout.Bones.Length : wingJoints.Count;
        public float MaxWingSwing { get; private set; }
        public float MaxRearPlaneViolation { get; private set; }
        public int DressJointCount => 0;
        public float MaxDressSwing { get; private set; }
        public float MaxDressTipSpeed { get; private set; }
        public float MaxRibbonTotalSwing { get; private set; }
        public float DrapeBodyTilt { get; private set; }
        public int PinnedBowJointCount { get; private set; }
        public int SwimsuitSkirtControlCount { get; private set; }
        public int HemMountedTailCount { get; private set; }
        public float MaxHemMountedTailSwing { get; private set; }
        private void Awake() { Initialize(); }
        /// <summary>
        /// Clears the flag so Initialize rescans the hierarchy and records rest rotations from the
        /// current pose.
        /// </summary>
        public void ResetReferencePose() { initialized = false; Initialize(); }
        private void Initialize()
        {
            // Builds the joint lists once. Later calls from Step and StepFull return here until
            // ResetReferencePose clears the flag.
            if (initialized) return;
            initialized = true;
            joints.Clear(); wingJoints.Clear();
            pelvis = null; lastFrame = -1; filteredVelocity = Vector3.zero;
            PinnedBowJointCount = 0;
            SwimsuitSkirtControlCount = 0;
            HemMountedTailCount = 0;
            legacyLayout = GetComponent<WeldariaLegacyWingLayout>();
            wingRestPose = GetComponent<WeldariaWingRestPose>();
            // Wing positions are restored before the scan, so the rest rotations and anchors
            // recorded below come from that pose.
            wingRestPose?.RestorePositions();
            Transform[] all = GetComponentsInChildren<Transform>();
            Dictionary<string, Transform> tips =
                new Dictionary<string, Transform>();
            foreach (Transform t in all)
            {
                if (t.name.StartsWith("_cloth_tip_"))
                    tips[t.name.Substring(11)] = t;
                // The pelvis is the last transform named root.x, or this object's transform when
                // there is none.
                if (t.name == "root.x") pelvis = t;
            }
            if (!pelvis) pelvis = transform;
            foreach (Transform t in all)
            {
                bool hair = t.name.StartsWith("Ctr_") &&
                    t.name.Contains("Hair");
                bool sleeve = t.name.StartsWith("Skn_") &&
                    (t.name.Contains("Sleeve") || t.name.Contains("Cuff") ||
                     t.name.Contains("Lingzi"));
                bool dress = t.name.StartsWith("Skn_") &&
                    (t.name.Contains("Skirt") || t.name.Contains("SwimTie"));
                // Name-based wing detection is off when a legacy wing layout exists. StepWings
                // then hands that layout's bones to WeldariaLegacyWingMotion.
                bool wing = !legacyLayout && t.name.StartsWith("Skn_") &&
                    t.name.Contains("WingA_");
                // Only parented bones that pass the hair or wing test get a joint, because every
                // step reads the parent's rotation.
                if (t.parent && (hair || wing))
                {
                    // Wing bones containing Yu get the stiffest settings: limit 7, frequency 7,
                    // response 0.035, travel 4. Other wing bones get limit 10 if the name ends in
                    // 01 and 18 otherwise, with frequency 6 and damping 0.85. Hair starts at limit
                    // 20, frequency 10 and damping 1.05, and is adjusted below.
                    bool outerFlap = wing && t.name.Contains("Yu");
                    Joint joint = new Joint
                    {
                        Bone = t, Rest = t.localRotation,
                        PreviousParent = t.parent.rotation,
                        Applied = t.localRotation,
                        Dress = dress,
                        Minor = sleeve && t.name.Contains("Cuff"),
                        Limit = wing ? outerFlap ? 7f :
                            t.name.EndsWith("01") ? 10f : 18f :
                            hair ? 20f : t.name.EndsWith("01") ? 12f : 24f,
                        Frequency = wing ? outerFlap ? 7f : 6f :
                            hair ? 10f : 7f,
                        Response = outerFlap ? 0.035f : 0.1f,
                        Damping = wing ? 0.85f : hair ? 1.05f : 0.8f,
                        Travel = outerFlap ? 4f : wing ? 10f : 14f
                    };
                    if (wing)
                    {
                        joint.Wing = true;
                        // The rest rotation, anchor point and chain direction are stored in pelvis
                        // space so the wing solver can rebuild them in world space from the pelvis
                        // each frame.
                        joint.WingRest = Quaternion.Inverse(pelvis.rotation) *
                            t.rotation;
                        joint.WingAnchor =
                            pelvis.InverseTransformPoint(t.position);
                        Vector3 axis = Vector3.zero;
                        foreach (Transform child in t)
                        {
                            if (child.name.StartsWith("Skn_") &&
                                child.name.Contains("WingA_"))
                            { axis = child.position - t.position; break; }
                        }
                        // A bone with no WingA_ child, or with one sitting on the bone, uses the
                        // bone's up axis as its chain direction.
                        if (axis.sqrMagnitude < 1e-10f) axis = t.up;
                        joint.WingDirection =
                            pelvis.InverseTransformDirection(axis.normalized);
                        joint.PreviousPivot =
                            pelvis.TransformPoint(joint.WingAnchor);
                        wingJoints.Add(joint);
                    }
                    if (sleeve) { joint.Limit = 5f; joint.Frequency = 12f;
                                  joint.Damping = 1.25f; joint.Travel = 4f; }
                    // Hair ends up with a 12 degree limit and damping 1.5, and keeps frequency 10.
                    if (hair) { joint.Limit = 12f; joint.Damping = 1.5f; }
                    joints.Add(joint);
                }
            }
            previousPelvis = pelvis.position;
            previousPelvisRotation = pelvis.rotation;
            // Sorted by ancestor count so parents come before their children.
            wingJoints.Sort((a, b) => HierarchyDepth(a.Bone).CompareTo(
                HierarchyDepth(b.Bone)));
            previousPosition = transform.position;
            previousRotation = transform.rotation;
        }
        private void LateUpdate() { Step(); }
        /// <summary>
        /// Bones handed to the physics budget: each joint bone, followed by the legacy layout's
        /// bones when that layout exists.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Transform> LodBones()
        {
            foreach (Joint joint in joints) yield return joint.Bone;
            if (legacyLayout)
                foreach (Transform bone in legacyLayout.Bones)
                    yield return bone;
        }
        /// <summary>
        /// Callback for the physics budget. Zeroes every spring and tip velocity and re-reads
        /// parent rotations and tip positions from the current pose. Setting lastFrame to -1 makes
        /// the next step a first frame.
        /// </summary>
        private void ResetLodSimulation()
        {
            lastFrame = -1;
            filteredVelocity = Vector3.zero;
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            ResetDressMotion();
            foreach (Joint joint in joints)
            {
                joint.Offset = joint.Velocity = joint.TipVelocity =
                    Vector3.zero;
                joint.PreviousParent = joint.Bone.parent.rotation;
                joint.TipPosition =
                    joint.Bone.TransformPoint(joint.LocalTip);
                joint.PreviousPivot = joint.Bone.position;
            }
            legacyWings?.ResetLodSimulation();
        }
        private GarneNexPhysicsBudget physicsBudget;
        private float performanceStepDelta;
        public void Step()
        {
            Initialize();
            // Created on the first Step with this component, its bones and the reset callback.
            // Begin may change delta and returns false to skip this frame's simulation. Capture
            // runs after StepFull even when StepFull throws.
            if (physicsBudget == null)
                physicsBudget = new GarneNexPhysicsBudget(
                    this, LodBones(), ResetLodSimulation, false);
            float delta = Time.deltaTime;
            if (!physicsBudget.Begin(ref delta)) return;
            try { StepFull(delta); }
            finally { physicsBudget.Capture(); }
        }
        public void StepFull(float performanceDelta)
        {
            performanceStepDelta = performanceDelta;
            Initialize();
            // A repeat call in the same frame reapplies the stored pose. Wing joints get Applied,
            // hair gets Rest times its current offset, and the legacy wing component is stepped
            // again.
            if (lastFrame == Time.frameCount)
            {
                legacyWings?.Step();
                wingRestPose?.RestorePositions();
                foreach (Joint j in joints)
                    if (j.Bone) j.Bone.localRotation = j.Dress || j.Wing ?
                        j.Applied : j.Rest * Quaternion.Euler(j.Offset);
                return;
            }
            bool first = lastFrame < 0;
            lastFrame = Time.frameCount;
            // Frames are capped at 0.04 s so a long hitch cannot launch the springs. A zero or
            // negative delta does nothing.
            float dt = Mathf.Min(performanceDelta, 0.04f);
            if (dt <= 0f) return;
            Vector3 worldVelocity = transform.position - previousPosition;
            // A first frame, a move over 1.5 units (squared 2.25) or a turn over 80 degrees since
            // the last step counts as a teleport. The measured velocity is zeroed and every spring
            // is reset.
            bool teleport = first || worldVelocity.sqrMagnitude > 2.25f ||
                Quaternion.Angle(previousRotation, transform.rotation) > 80f;
            Vector3 velocity = teleport ? Vector3.zero :
                Vector3.ClampMagnitude(worldVelocity / dt, 4f);
            // Exponential smoothing of the root velocity, which is clamped to 4 units per second.
            // At dt 0.016 the blend factor is 1 - e^-0.192, about 0.175, so a step change is about
            // 63% absorbed after 1/12 s.
            filteredVelocity = Vector3.Lerp(filteredVelocity, velocity,
                1f - Mathf.Exp(-dt * 12f));
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            GarneNexLod lod = GetComponent<GarneNexLod>();
            // When a GarneNexLod on this object reports Crowded, Minor joints are held at rest
            // with cleared state instead of simulated.
            bool crowded = lod && lod.Crowded;
            foreach (Joint joint in joints)
            {
                if (joint.Dress || joint.Wing) continue;
                if (joint.Minor && crowded)
                {
                    joint.Offset = joint.Velocity = Vector3.zero;
                    joint.PreviousParent = joint.Bone.parent.rotation;
                    joint.Bone.localRotation = joint.Rest;
                    continue;
                }
                Quaternion parent = joint.Bone.parent.rotation;
                Quaternion relative = Quaternion.Inverse(joint.PreviousParent) *
                    parent;
                // Flips to the equivalent quaternion with non-negative w so the angle describes
                // the shorter turn; angles over 180 degrees are still wrapped to negative values.
                // A zero turn can give a NaN or infinite axis, which is replaced by zero.
                if (relative.w < 0f) relative = new Quaternion(
                    -relative.x, -relative.y, -relative.z, -relative.w);
                relative.ToAngleAxis(out float angle, out Vector3 axis);
                if (angle > 180f) angle -= 360f;
                if (float.IsNaN(axis.x) || float.IsInfinity(axis.x))
                    axis = Vector3.zero;
                Vector3 localVelocity = joint.Bone.parent.InverseTransformDirection
                    (filteredVelocity);
                // The target offset in degrees has two parts. The first is the parent's angular
                // speed times Response, opposite to the turn, so the bone lags. The second is the
                // parent-local root velocity mapped to a lean (z speed to x, x speed to y and z)
                // times Travel. The sum is clamped to Limit. Example: a hair joint whose parent
                // turns at 30 degrees per second with no root motion gets 30 × 0.1 = 3 degrees.
                Vector3 target = Vector3.ClampMagnitude(-axis *
                    (angle / dt) * joint.Response +
                    new Vector3(localVelocity.z, -localVelocity.x,
                                localVelocity.x) * joint.Travel,
                    joint.Limit);
                if (teleport)
                {
                    joint.Offset = Vector3.zero; joint.Velocity = Vector3.zero;
                    target = Vector3.zero;
                }
                // About one sub-step per 8 ms: dt 0.04 gives five steps of 0.008 s, and dt 0.016
                // gives two.
                int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
                float subDt = dt / steps;
                for (int i = 0; i < steps; i++)
                {
                    // Explicit integration, sub-stepped so that it stays
                    // bounded for the clamped frame interval above.
                    joint.Velocity += ((target - joint.Offset) *
                        joint.Frequency * joint.Frequency -
                        joint.Velocity * (joint.Damping * joint.Frequency)) * subDt;
                    joint.Offset += joint.Velocity * subDt;
                }
                // The integrated offset can overshoot the clamped target, so it is clamped to
                // Limit again.
                joint.Offset = Vector3.ClampMagnitude(joint.Offset, joint.Limit);
                joint.Bone.localRotation = joint.Rest * Quaternion.Euler(joint.Offset);
                // Stored so the next frame measures only that frame's parent rotation.
                joint.PreviousParent = parent;
            }
            StepWings(first, dt);
        }
        private void StepWings(bool first, float dt)
        {
            // Legacy layouts go to WeldariaLegacyWingMotion, which is added on first use and gets
            // the budget-adjusted delta as Elapsed. Otherwise WeldariaOriginalWingPhysics is added
            // on demand and stepped.
            if (legacyLayout)
            {
                if (!legacyWings)
                {
                    legacyWings = GetComponent<WeldariaLegacyWingMotion>();
                    if (!legacyWings)
                        legacyWings = gameObject.AddComponent<WeldariaLegacyWingMotion>();
                }
                legacyWings.Elapsed = performanceStepDelta;
                legacyWings.Step();
                MaxWingSwing = legacyWings.MaxSwing;
                return;
            }
            if (wingJoints.Count == 0) return;
            // Positions are restored before the wing solver runs, matching the pose recorded in
            // Initialize.
            wingRestPose?.RestorePositions();
            if (!originalWings)
            {
                originalWings = GetComponent<WeldariaOriginalWingPhysics>();
                if (!originalWings)
                    originalWings = gameObject.AddComponent<
                        WeldariaOriginalWingPhysics>();
            }
            originalWings.Step(first, dt);
            MaxWingSwing = originalWings.MaxSwing;
            // Records the rotations the solver produced so same-frame repeat calls can restore
            // them.
            foreach (Joint joint in wingJoints) joint.Applied =
                joint.Bone.localRotation;
        }
        /// <summary>
        /// Number of ancestors; a root transform has depth 0.
        /// </summary>
        private static int HierarchyDepth(Transform bone)
        {
            int depth = 0;
            while (bone.parent) { ++depth; bone = bone.parent; }
            return depth;
        }

        private void StepDress(bool first) { }

        public void ResetDressMotion() { }
        private void OnDisable()
        {
            // Returns every bone to rest and clears its motion. lastFrame -1 makes the first step
            // after re-enabling a teleport reset.
            lastFrame = -1;
            foreach (Joint joint in joints)
            {
                if (!joint.Bone) continue;
                joint.Bone.localRotation = joint.Rest;
                joint.Applied = joint.Rest;
                joint.Offset = Vector3.zero;
                joint.Velocity = Vector3.zero;
                joint.TipVelocity = Vector3.zero;
            }
        }
    }
}
