/*
 * Drives secondary motion for a character rig whose hair, sleeve, wing and skirt bones are found
 * by name, running after animation each frame. Initialize builds Joint records with per-bone
 * spring settings, adds skirt controls from WeldariaMotionLayout, and makes sure
 * WeldariaClothContacts and WeldariaClothSurface exist. Step integrates hair and sleeve joints as
 * angular springs and passes wings to the wing components. StepDress then simulates each dress
 * joint as a tip point on a spring around a bind direction, limited by cone angles, body contacts
 * and a plane behind the body. Hem-mounted tails also rotate their shared anchor through HemFrame.
 * Every pose is stored so that repeat calls in a frame only reapply it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenreVex
{
    [DefaultExecutionOrder(310)]
    public class WeldariaChainMotion : MonoBehaviour
    {
        /// <summary>
        /// Shared parent anchor of hem-mounted tail chains. Primary is the shallowest joint hanging
        /// from it. Frame holds the frame in which the anchor was last rotated, so it turns only
        /// once per frame. Applied and Rest are its local rotations.
        /// </summary>
        private sealed class HemFrame
        {
            public Transform Anchor;
            public Joint Primary;
            public Quaternion Applied;
            public Quaternion Rest;
            public int Frame = -1;
        }
        private readonly List<HemFrame> hemFrames = new List<HemFrame>(2);
        /// <summary>
        /// Per-bone state. Hair and sleeves use Offset and Velocity as Euler degrees on top of
        /// Rest. Dress joints simulate a world-space tip at LocalTip from the bone. DrapeRest is
        /// their pelvis-relative rest rotation, DrapeFreedom the share of world-up correction, and
        /// Depth the number of dress ancestors. Ribbon joints also keep a rest rotation relative to
        /// RibbonAnchor and a WholeLimit.
        /// </summary>
        private class Joint
        {
            public Transform Bone; public Quaternion Rest, PreviousParent; public Vector3 Offset, Velocity;
            public float Limit, Frequency, Response, Damping, Travel;
            public bool Dress, Knot, Ribbon, Waist, LongTail, Wing, HemMounted;
            public Quaternion DrapeRest; public float DrapeFreedom;
            public bool Rear; public float RearPlaneOffset;
            public Quaternion WingRest; public Vector3 WingAnchor, WingDirection, LocalTip, TipPosition, TipVelocity, PreviousPivot;
            public Quaternion Applied; public Quaternion RibbonRest; public Transform RibbonAnchor; public float WholeLimit;
            public int Depth;
        }
        private readonly List<Joint> joints = new List<Joint>();
        /// <summary>
        /// Every entry in these lists is also in joints. The hair loop skips dress and wing joints,
        /// which are handled by StepDress and StepWings.
        /// </summary>
        private readonly List<Joint> dressJoints = new List<Joint>(), wingJoints = new List<Joint>();
        private WeldariaWingRestPose wingRestPose; private WeldariaOriginalWingPhysics originalWings; private WeldariaLegacyWingMotion legacyWings; private WeldariaLegacyWingLayout legacyLayout;
        /// <summary>
        /// drapeUp is the pelvis-local direction from the pelvis toward the upper spine, fixed in
        /// Initialize.
        /// </summary>
        private WeldariaClothContacts contacts; private WeldariaClothSurface surface; private Vector3 drapeUp;
        /// <summary>
        /// spineUp and rearNormal are rebuilt in world space at the start of each StepDress, and
        /// RearDirection and AlignHemFrame read them.
        /// </summary>
        private Transform upperSpine; private Vector3 spineUp, rearNormal;
        public int WingJointCount => legacyLayout ? legacyLayout.Bones.Length : wingJoints.Count;
        public float MaxWingSwing { get; private set; }
        public float MaxRearPlaneViolation { get; private set; }
        public int DressJointCount => dressJoints.Count;
        public float MaxDressSwing { get; private set; }
        public float MaxDressTipSpeed { get; private set; }
        public float MaxRibbonTotalSwing { get; private set; }
        public float DrapeBodyTilt { get; private set; }
        public int PinnedBowJointCount { get; private set; }
        public int SwimsuitSkirtControlCount { get; private set; }
        public int HemMountedTailCount { get; private set; }
        public float MaxHemMountedTailSwing { get; private set; }
        private Transform pelvis; private Vector3 previousPelvis; private Quaternion previousPelvisRotation;
        private Vector3 previousPosition, filteredVelocity; private Quaternion previousRotation;
        private int lastFrame = -1; private bool initialized;
        private void Awake() { Initialize(); }
        public void ResetReferencePose() { initialized = false; Initialize(); }
        private void Initialize()
        {
            // The early return needs a pelvis plus at least one joint. A rig without either is
            // rebuilt on every call to Step.
            if (initialized && pelvis && joints.Count > 0) return;
            initialized = true; joints.Clear(); dressJoints.Clear(); wingJoints.Clear(); hemFrames.Clear(); pelvis = null; lastFrame = -1; filteredVelocity = Vector3.zero;
            PinnedBowJointCount = 0; SwimsuitSkirtControlCount = 0; HemMountedTailCount = 0; legacyLayout = GetComponent<WeldariaLegacyWingLayout>();
            wingRestPose = GetComponent<WeldariaWingRestPose>(); wingRestPose?.RestorePositions();
            Transform[] bones = GetComponentsInChildren<Transform>();
            var tips = new Dictionary<string, Transform>();
            // _cloth_tip_ is 11 characters long, so each tip marker is stored under the name of
            // the bone it belongs to. root.x becomes the pelvis.
            foreach (Transform b in bones) { if (b.name.StartsWith("_cloth_tip_")) tips[b.name.Substring(11)] = b; if (b.name == "root.x") pelvis = b; }
            // Falls back to this object's transform when no "root.x" bone exists, so the wing and
            // dress code always has a body frame.
            if (!pelvis) pelvis = transform;
            foreach (Transform bone in bones)
            {
                bool hair = bone.name.StartsWith("Ctr_") && bone.name.Contains("Hair");
                bool sleeve = bone.name.StartsWith("Skn_") && (bone.name.Contains("Sleeve") || bone.name.Contains("Cuff") || bone.name.Contains("Lingzi"));
                bool dress = bone.name.StartsWith("Skn_") && (bone.name.Contains("Skirt") || bone.name.Contains("SwimTie"));
                bool wing = !legacyLayout && bone.name.StartsWith("Skn_") && bone.name.Contains("WingA_");
                // Only parented bones get a joint, because every step reads the parent's rotation.
                if (bone.parent != null && (hair || dress || wing || sleeve))
                {
                    // Wing bones containing Yu get limit 7, frequency 7, response 0.035 and travel
                    // 4. Other wing bones get limit 10 if the name ends in 01 and 18 otherwise.
                    // The sleeve, hair and dress values set here are overridden below.
                    bool yu = wing && bone.name.Contains("Yu");
                    Joint joint = new Joint { Bone = bone, Rest = bone.localRotation, PreviousParent = bone.parent.rotation, Applied = bone.localRotation, Dress = dress,
                        Limit = wing ? yu ? 7f : bone.name.EndsWith("01") ? 10f : 18f : hair ? 20f : bone.name.EndsWith("01") ? 12f : 24f,
                        Frequency = wing ? yu ? 7f : 6f : hair ? 10f : 7f, Response = yu ? 0.035f : 0.1f, Damping = wing ? 0.85f : hair ? 1.05f : 0.8f,
                        Travel = yu ? 4f : wing ? 10f : 14f };
                    if (wing)
                    {
                        joint.Wing = true;
                        // The pelvis-relative rest rotation, anchor point and direction toward the
                        // first WingA_ child (or the bone's up axis) let the wing solver rebuild
                        // the pose from the pelvis.
                        joint.WingRest = Quaternion.Inverse(pelvis.rotation) * bone.rotation;
                        joint.WingAnchor = pelvis.InverseTransformPoint(bone.position);
                        Vector3 axis = Vector3.zero;
                        foreach (Transform child in bone)
                        {
                            if (child.name.StartsWith("Skn_") && child.name.Contains("WingA_")) { axis = child.position - bone.position; break; }
                        }
                        if (axis.sqrMagnitude < 1e-10f) axis = bone.up;
                        joint.WingDirection = pelvis.InverseTransformDirection(axis.normalized);
                        joint.PreviousPivot = pelvis.TransformPoint(joint.WingAnchor); wingJoints.Add(joint);
                    }
                    if (sleeve)
                    {
                        joint.Limit = 5f;
                        joint.Frequency = 12f; joint.Damping = 1.25f; joint.Travel = 4f;
                    }
                    if (hair) { joint.Limit = 12f; joint.Damping = 1.5f; }
                    joints.Add(joint);
                    if (dress)
                    {
                        // The tip comes from a _cloth_tip_ marker if there is one. Otherwise it is
                        // the first dress child's local position, and failing that a point along
                        // local up at the bone's distance from its parent, at least 0.0005.
                        if (tips.TryGetValue(bone.name, out Transform t)) joint.LocalTip = bone.InverseTransformPoint(t.position);
                        else foreach (Transform child in bone) if (IsDress(child)) { joint.LocalTip = child.localPosition; break; }
                        if (joint.LocalTip.sqrMagnitude < 1e-12f)
                        {
                            Vector3 authored = bone.parent.InverseTransformVector(bone.position - bone.parent.position);
                            joint.LocalTip = Vector3.up * Mathf.Max(authored.magnitude, 0.0005f);
                        }
                        // Depth counts consecutive dress ancestors: a chain root has depth 0 and
                        // its child depth 1.
                        for (Transform p = bone.parent; p != null && IsDress(p); p = p.parent) joint.Depth++;
                        bool swimSkirt = bone.name.Contains("SwimSkirt"), loose = bone.name.Contains("Tie");
                        // Non-swim dress settings loosen with depth. Limit is 18 + 5 per level up
                        // to 34, frequency 11 - 1.35 per level down to 6.2, and damping 0.56 +
                        // 0.035 per level up to 0.72. Depth 2 gives 28, 8.3 and 0.63. Names
                        // containing Tie add 5 to the limit (at most 39), scale frequency by 0.85
                        // and add 0.035 damping.
                        joint.Limit = swimSkirt ? 32f : Mathf.Min(18f + joint.Depth * 5f, 34f);
                        joint.Frequency = swimSkirt ? 8.2f : Mathf.Max(6.2f, 11f - joint.Depth * 1.35f);
                        joint.Damping = swimSkirt ? 0.48f : Mathf.Min(0.72f, 0.56f + joint.Depth * 0.035f);
                        if (loose) { joint.Limit = Mathf.Min(joint.Limit + 5, 39); joint.Frequency *= 0.85f; joint.Damping += .035f; }
                        // Bow knots (SkirtTie or SwimTie numbers 1 to 3) and the three named waist
                        // bones get a zero limit, and StepDress pins them at rest.
                        joint.Knot = IsBowKnot(bone); if (joint.Knot) { joint.Limit = 0f; PinnedBowJointCount++; }
                        joint.Waist = bone.name == "Skn_B_Skirt_01" || bone.name == "Skn_Ori_L_SkirtD_01" || bone.name == "Skn_Ori_R_SkirtD_01";
                        if (joint.Waist) joint.Limit = 0f;
                        string branch = RibbonBranch(bone);
                        if (branch != null)
                        {
                            // Walks up while the parent belongs to the same branch. The parent of
                            // the topmost branch bone becomes the anchor, and RibbonRest is the
                            // bone's rotation relative to it.
                            joint.Ribbon = true; Transform branchRoot = bone; while (branchRoot.parent != null && RibbonBranch(branchRoot.parent) == branch) branchRoot = branchRoot.parent;
                            joint.RibbonAnchor = branchRoot.parent; joint.RibbonRest = Quaternion.Inverse(joint.RibbonAnchor.rotation) * bone.rotation;
                            bool longTail = branch.StartsWith("Long"); joint.LongTail = longTail;
                            // Long tails hang from the pelvis. On models whose name contains
                            // SeashadePasSeul, a tail whose branch parent is a NativePhysicsBone_
                            // hangs from that parent instead and is marked HemMounted. Long tails
                            // are stiffer: frequency is 13 - 0.35 per level, at least 10.
                            if (longTail)
                            {
                                joint.HemMounted = transform.name.Contains("SeashadePasSeul") && branchRoot.parent != null && branchRoot.parent.name.StartsWith("NativePhysicsBone_");
                                if (joint.HemMounted) HemMountedTailCount++;
                                joint.RibbonAnchor = joint.HemMounted ? branchRoot.parent : pelvis;
                                joint.RibbonRest = Quaternion.Inverse(joint.RibbonAnchor.rotation) * bone.rotation;
                                joint.Frequency = Mathf.Max(10.0f, 13.0f - joint.Depth * 0.35f);
                                joint.Damping = joint.HemMounted ? 1.15f : 1.05f;
                            }
                            // WholeLimit caps ribbon swing: 8 for hem-mounted tails, 12 or 18 for
                            // other long tails depending on the model name, and 30 for the rest.
                            // Short ribbons get Limit 12 at the branch root, 18 one level down,
                            // and 24 from two levels on.
                            joint.WholeLimit = joint.HemMounted ? 8f : longTail ? (transform.name.Contains("FeatheredMurmurs") ? 12f : 18f) : 30f;
                            if (!longTail) { int edges = HierarchyDepth(bone) - HierarchyDepth(branchRoot); joint.Limit = 12f + Mathf.Min(edges * 6f, 12f); }
                        }
                        // On FeatheredMurmurs models the side SkirtC and SkirtD bones are made
                        // stiff: 4 degree limit, frequency 14, damping 1.2.
                        if (transform.name.Contains("FeatheredMurmurs") && (bone.name.StartsWith("Skn_L_SkirtC_") || bone.name.StartsWith("Skn_R_SkirtC_") || bone.name.StartsWith("Skn_L_SkirtD_") || bone.name.StartsWith("Skn_R_SkirtD_"))) { joint.Limit = 4f; joint.Frequency = 14f; joint.Damping = 1.2f; }
                        // The tip starts at its rest position, so the first simulated frame has
                        // nothing to correct.
                        joint.TipPosition = bone.TransformPoint(joint.LocalTip); joint.PreviousPivot = bone.position;
                        dressJoints.Add(joint);
                    }
                }
            }
            WeldariaMotionLayout layout = GetComponent<WeldariaMotionLayout>();
            // Layout skirt controls become dress ribbons anchored to the control's Anchor. They
            // get limit 14 and frequency 10 at depth 0 or 1, and 10 and 8.5 deeper. A control
            // missing its bone, parent or anchor is skipped.
            if (layout) foreach (WeldariaMotionLayout.SkirtControl control in layout.SkirtControls)
            {
                Transform bone = control.Bone;
                if (!bone || !bone.parent || !control.Anchor) continue;
                Joint joint = new Joint { Bone = bone, Rest = bone.localRotation, Applied = bone.localRotation, PreviousParent = bone.parent.rotation,
                    Dress = true, Ribbon = true, LocalTip = control.LocalTip, Depth = control.Depth,
                    Limit = control.Depth <= 1 ? 14f : 10f, Frequency = control.Depth <= 1 ? 10f : 8.5f, Damping = .8f,
                    RibbonAnchor = control.Anchor, RibbonRest = Quaternion.Inverse(control.Anchor.rotation) * bone.rotation, WholeLimit = 28f };
                joint.TipPosition = bone.TransformPoint(joint.LocalTip); joint.PreviousPivot = bone.position;
                joints.Add(joint); dressJoints.Add(joint); SwimsuitSkirtControlCount++;
            }
            upperSpine = System.Array.Find(bones, t => t.name == "spine_04.x");
            // drapeUp falls back to world up when spine_04.x is missing or sits on the pelvis.
            Vector3 spineOffset = upperSpine ? upperSpine.position - pelvis.position : Vector3.up;
            if (spineOffset.sqrMagnitude < 1e-10f) spineOffset = Vector3.up;
            drapeUp = pelvis.InverseTransformDirection(spineOffset.normalized).normalized;
            contacts = GetComponent<WeldariaClothContacts>();
            if (!contacts) contacts = gameObject.AddComponent<WeldariaClothContacts>();
            surface = GetComponent<WeldariaClothSurface>(); if (!surface) surface = gameObject.AddComponent<WeldariaClothSurface>();
            foreach (Joint joint in dressJoints)
            {
                joint.DrapeRest = Quaternion.Inverse(pelvis.rotation) * joint.Bone.rotation;
                bool skirtControl = !joint.Bone.name.StartsWith("Skn_");
                // DrapeFreedom sets how far StepDress turns the rest pose toward world up. Bones
                // named Skn_ use 0.12, 0.35, 0.65 and then 1 by depth. Other bones, the skirt
                // controls, use 0.35 up to depth 1, 0.7 up to 4, 0.9 up to 8, and 1 beyond. Knots
                // and waist bones get 0.
                joint.DrapeFreedom = skirtControl ? (joint.Depth <= 1 ? 0.35f : joint.Depth <= 4 ? 0.7f : joint.Depth <= 8 ? 0.9f : 1f)
                    : (joint.Depth == 0 ? 0.12f : joint.Depth == 1 ? 0.35f : joint.Depth == 2 ? 0.65f : 1f);
                if (joint.Knot || joint.Waist) joint.DrapeFreedom = 0f;
                Transform chainRoot = joint.Bone; while (chainRoot.parent && IsDress(chainRoot.parent)) chainRoot = chainRoot.parent;
                float chainRootSetback = Vector3.Dot(chainRoot.position - pelvis.position, -contacts.BodyForward);
                float endpointSetback = Vector3.Dot(joint.Bone.TransformPoint(joint.LocalTip * .5f) - pelvis.position, -contacts.BodyForward);
                // A joint is Rear, and so kept in front of the rear plane, when it is a long tail,
                // or when its chain root or the midpoint of its tip segment lies more than 0.0125
                // × ModelScale behind the pelvis along BodyForward. Knots and waist bones are
                // never Rear.
                joint.Rear = !joint.Knot && !joint.Waist && (joint.LongTail || chainRootSetback > .0125f * contacts.ModelScale || endpointSetback > .0125f * contacts.ModelScale);
                joint.RearPlaneOffset = joint.HemMounted ? .118f : 0f;
                if (joint.HemMounted)
                {
                    // Hem-mounted joints share one HemFrame per anchor, and its Primary is the
                    // joint with the fewest ancestors.
                    HemFrame frame = hemFrames.Find(f => f.Anchor == joint.RibbonAnchor);
                    if (frame == null) hemFrames.Add(new HemFrame { Anchor = joint.RibbonAnchor, Primary = joint, Applied = joint.RibbonAnchor.localRotation, Rest = joint.RibbonAnchor.localRotation });
                    else if (HierarchyDepth(joint.Bone) < HierarchyDepth(frame.Primary.Bone)) frame.Primary = joint;
                }
            }
            // Root-first order matters: StepDress sets each bone's world rotation, and a child's
            // anchor position depends on its parent already being posed this frame.
            dressJoints.Sort((a,b)=>HierarchyDepth(a.Bone).CompareTo(HierarchyDepth(b.Bone)));
            previousPelvis = pelvis.position; previousPelvisRotation = pelvis.rotation;
            wingJoints.Sort((a,b)=>HierarchyDepth(a.Bone).CompareTo(HierarchyDepth(b.Bone)));
            previousPosition = transform.position; previousRotation = transform.rotation;
        }
        private void LateUpdate() { Step(); }
        /// <summary>Evaluates the motion once per game frame; further calls in the same
        /// frame reapply the pose already computed for it.</summary>
        public void Step()
        {
            Initialize();
            if (lastFrame == Time.frameCount)
            {
                // Besides the stored bone rotations, hem anchors get their Applied rotation, and
                // contacts and surface are refreshed against the restored pose.
                legacyWings?.Step(); wingRestPose?.RestorePositions();
                foreach (Joint joint in joints) if (joint.Bone) joint.Bone.localRotation = joint.Dress || joint.Wing ? joint.Applied : joint.Rest * Quaternion.Euler(joint.Offset);
                foreach (HemFrame frame in hemFrames) if (frame.Anchor) frame.Anchor.localRotation = frame.Applied;
                if (contacts) contacts.Refresh(); if (surface) surface.Refresh(); return;
            }
            bool first = lastFrame < 0; lastFrame = Time.frameCount;
            // Hair and sleeve frames are capped at 0.04 s. StepDress reads Time.deltaTime itself
            // and applies its own cap.
            float dt = Mathf.Min(Time.deltaTime, 0.04f); if (dt <= 0) return;
            Vector3 displacement = transform.position - previousPosition;
            // A first frame, a move over 1.5 units or a turn over 80 degrees counts as a reset.
            // The velocity input is zeroed and every hair and sleeve spring restarts at rest.
            bool reset = first || displacement.sqrMagnitude > 2.25f || Quaternion.Angle(previousRotation, transform.rotation) > 80f;
            Vector3 instantaneous = reset ? Vector3.zero : Vector3.ClampMagnitude(displacement / dt, 4f);
            // Smoothed root velocity, clamped to 4 units per second. At dt 0.016 each frame moves
            // it about 17.5% toward the new value.
            filteredVelocity = Vector3.Lerp(filteredVelocity, instantaneous, 1f - Mathf.Exp(-dt * 12f));
            previousPosition = transform.position; previousRotation = transform.rotation;
            foreach (Joint joint in joints)
            {
                if (joint.Dress || joint.Wing) continue;
                Quaternion parent = joint.Bone.parent.rotation;
                // Parent rotation since the last frame, flipped to non-negative w for the shorter
                // arc. A NaN or infinite axis from a zero turn becomes zero.
                Quaternion deltaQ = Quaternion.Inverse(joint.PreviousParent)*parent; if (deltaQ.w < 0) deltaQ = new Quaternion(-deltaQ.x, -deltaQ.y, -deltaQ.z, -deltaQ.w);
                deltaQ.ToAngleAxis(out float deltaAngle,out Vector3 deltaAxis); if (deltaAngle>180f) deltaAngle-=360f; if(float.IsNaN(deltaAxis.x)||float.IsInfinity(deltaAxis.x))deltaAxis=Vector3.zero;
                Vector3 localVelocity = joint.Bone.parent.InverseTransformDirection(filteredVelocity);
                // Target lag in degrees: the parent's angular speed times Response, opposite to
                // the turn, plus the parent-local velocity turned into a lean times Travel, all
                // clamped to Limit. Example: a sleeve whose root moves 1 unit per second along the
                // parent's z gets x = 1 × 4 = 4 degrees.
                Vector3 target = Vector3.ClampMagnitude(-deltaAxis*(deltaAngle/dt)*joint.Response+new Vector3(localVelocity.z,-localVelocity.x,localVelocity.x)*joint.Travel, joint.Limit);
                if (reset) { joint.Offset = joint.Velocity = Vector3.zero; target = Vector3.zero; }
                // Damped spring toward the target in sub-steps of about 8 ms: dt 0.04 gives five
                // and dt 0.016 gives two. The result is clamped to Limit again before it becomes
                // Rest times Euler(Offset).
                int steps = Mathf.Max(1, Mathf.CeilToInt(dt / .008f)); float h = dt / steps;
                for (int i=0;i<steps;i++) { joint.Velocity += ((target-joint.Offset)*joint.Frequency*joint.Frequency-joint.Velocity*(joint.Damping*joint.Frequency))*h; joint.Offset += joint.Velocity*h; }
                joint.Offset = Vector3.ClampMagnitude(joint.Offset, joint.Limit);
                joint.Bone.localRotation = joint.Rest * Quaternion.Euler(joint.Offset);
                joint.PreviousParent = parent;
            }
            // Wings run after hair and sleeves, and dress runs after wings.
            StepWings(first, dt); StepDress(first);
        }
        private void StepWings(bool first, float dt)
        {
            if (legacyLayout)
            {
                // A legacy layout goes to WeldariaLegacyWingMotion, which is added on first use.
                // Otherwise WeldariaOriginalWingPhysics is added on demand and stepped after rest
                // positions are restored, and its output is stored in Applied for same-frame
                // reapplication.
                if (!legacyWings) { legacyWings = GetComponent<WeldariaLegacyWingMotion>(); if (!legacyWings) legacyWings = gameObject.AddComponent<WeldariaLegacyWingMotion>(); }
                legacyWings.Step(); MaxWingSwing = legacyWings.MaxSwing; return;
            }
            if (wingJoints.Count == 0) return; wingRestPose?.RestorePositions();
            if (!originalWings) { originalWings = GetComponent<WeldariaOriginalWingPhysics>(); if (!originalWings) originalWings = gameObject.AddComponent<WeldariaOriginalWingPhysics>(); }
            originalWings.Step(first, dt); MaxWingSwing = originalWings.MaxSwing; foreach (Joint joint in wingJoints) joint.Applied = joint.Bone.localRotation;
        }
        private static bool IsDress(Transform bone) { return bone && bone.name.StartsWith("Skn_") && (bone.name.Contains("Skirt") || bone.name.Contains("SwimTie")); }
        /// <summary>
        /// Number after the last underscore, up to the first dot: Skn_SkirtTie_05.001 gives 5. A
        /// name with no underscore or no number there gives -1.
        /// </summary>
        private static int TieIndex(Transform bone)
        {
            string name = bone.name; int index = name.LastIndexOf('_');
            return index >= 0 && int.TryParse(name.Substring(index+1).Split('.')[0], out int tie) ? tie : -1;
        }
        private static bool IsBowKnot(Transform bone)
        {
            int tie = TieIndex(bone);
            return (bone.name.StartsWith("Skn_SkirtTie_") || bone.name.StartsWith("Skn_Pas_SwimTie_")) && tie >= 1 && tie <= 3;
        }
        /// <summary>
        /// Groups tie and side skirt bones into named branches. Left and right Ori SkirtC or SkirtD
        /// bones are long tails, SkirtTie 4–5 and 6–7 are left and right bows, and SwimTie 5–7 and
        /// 8–9 are left and right swim ties. Any other bone returns null and is not a ribbon.
        /// </summary>
        private static string RibbonBranch(Transform bone)
        {
            if (!bone) return null; string n = bone.name; int tie = TieIndex(bone);
            if (n.StartsWith("Skn_Ori_L_SkirtC_") || n.StartsWith("Skn_Ori_L_SkirtD_")) return "LongLeft";
            if (n.StartsWith("Skn_Ori_R_SkirtC_") || n.StartsWith("Skn_Ori_R_SkirtD_")) return "LongRight";
            if (n.StartsWith("Skn_SkirtTie_")) { if (tie == 4 || tie == 5) return "BowLeft"; if (tie == 6 || tie == 7) return "BowRight"; }
            if (n.StartsWith("Skn_Pas_SwimTie_")) { if (tie >= 5 && tie <= 7) return "SwimLeft"; if (tie == 8 || tie == 9) return "SwimRight"; }
            return null;
        }
        private static int HierarchyDepth(Transform bone)
        {
            int depth = 0; while (bone.parent) { depth++; bone = bone.parent; } return depth;
        }
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
        /// <summary>
        /// Shortest rotation between two unit vectors, built from (cross, 1 + dot) and normalized
        /// into the half-angle form: x to y gives (0, 0, 1, 1)/√2, a 90 degree turn about z. For
        /// nearly opposite vectors that quaternion shrinks toward zero, so FromToRotation handles
        /// them instead.
        /// </summary>
        private static Quaternion SwingBetween(Vector3 from, Vector3 to)
        {
            Vector3 axis = Vector3.Cross(from, to); float dot = Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f);
            if (dot < -.9999f) return Quaternion.FromToRotation(from, to);
            Quaternion q = new Quaternion(axis.x, axis.y, axis.z, 1f + dot);
            float inv = 1f / Mathf.Sqrt(q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w); return new Quaternion(q.x*inv,q.y*inv,q.z*inv,q.w*inv);
        }
        /// <summary>
        /// Keeps a Rear joint's tip on the rearNormal side of a plane. The plane passes through the
        /// pelvis, is offset by RearPlaneOffset × ModelScale, and is shifted by the anchor's offset
        /// from the bone. min is the lowest allowed dot(direction, rearNormal), so a tip at anchor
        /// + direction × length lies at most 0.002 × ModelScale behind the plane. A direction that
        /// is too low keeps its heading within the plane and gets exactly min along the normal, so
        /// it stays unit length.
        /// </summary>
        private Vector3 RearDirection(Joint j, Vector3 anchor, float length, Vector3 direction, out bool corrected)
        {
            corrected = false; if (!j.Rear) return direction;
            Vector3 planePoint = pelvis.position + rearNormal * (j.RearPlaneOffset * contacts.ModelScale) + (anchor - j.Bone.position);
            // Example: with the anchor on the plane, length 0.1 and ModelScale 1, min is -0.02.
            // The upper clamp of 0.9999 leaves a reachable direction even when the anchor itself
            // is far behind the plane.
            float min = Mathf.Clamp((-Vector3.Dot(anchor - planePoint, rearNormal) - .002f * contacts.ModelScale) / length, -1f, .9999f);
            if (Vector3.Dot(direction, rearNormal) < min)
            {
                Vector3 tangent = Vector3.ProjectOnPlane(direction, rearNormal);
                // A direction along the normal has no heading within the plane, so it is pointed
                // down the spine instead.
                if (tangent.sqrMagnitude < 1e-10f) tangent = Vector3.ProjectOnPlane(-spineUp, rearNormal);
                direction = tangent.normalized * Mathf.Sqrt(Mathf.Max(0, 1f - min*min)) + rearNormal * min;
                corrected = true;
            }
            // Belt-gathered garments may legally descend behind the spine, but not upside down.
            if (Vector3.Dot(spineUp, Vector3.up) < 0f && Vector3.Dot(direction, -spineUp) < 0f)
            {
                direction = Vector3.ProjectOnPlane(direction, spineUp);
                if (direction.sqrMagnitude < 1e-10f) direction = rearNormal;
                direction.Normalize(); corrected = true;
            }
            return direction.normalized;
        }
        /// <summary>
        /// Rotates the anchor of a hem-mounted tail once per frame. It searches the blend t from
        /// the body-following bind toward the upright pose and keeps the last sample that needs no
        /// rear correction and points at least 0.4 along -spineUp. The search takes twelve coarse
        /// steps of 1/12 and then six halvings, a resolution of about 1/768. The chosen direction
        /// is moved at most 0.06981317 rad (4 degrees) toward the primary's current rest direction
        /// and rear-corrected. The anchor then turns by the swing from that rest direction to the
        /// result.
        /// </summary>
        private void AlignHemFrame(Joint joint, Quaternion upright)
        {
            if (!joint.HemMounted) return;
            foreach (HemFrame frame in hemFrames)
            {
                if (frame.Anchor != joint.RibbonAnchor || frame.Frame == Time.frameCount) continue;
                frame.Frame = Time.frameCount;
                Joint p = frame.Primary;
                Vector3 rest = (frame.Anchor.rotation * p.RibbonRest * p.LocalTip.normalized).normalized;
                // bind turns the rest pose by the swing from the rest-time spine direction to the
                // current one, so it follows the body. free is the rest pose turned fully upright.
                Quaternion bind = SwingBetween(pelvis.TransformDirection(drapeUp).normalized, spineUp) * (pelvis.rotation * p.DrapeRest);
                Quaternion free = upright * (pelvis.rotation * p.DrapeRest);
                float length = p.Bone.TransformVector(p.LocalTip).magnitude;
                bool corrected; Vector3 best = RearDirection(p, p.Bone.position, length, (bind * p.LocalTip.normalized).normalized, out corrected);
                float lo = 0f, hi = 1f;
                for (int step = 1; step <= 12; step++)
                {
                    float t = step / 12f; Vector3 sample = (Quaternion.Slerp(bind, free, t) * p.LocalTip.normalized).normalized;
                    RearDirection(p, p.Bone.position, length, sample, out corrected); if (corrected || Vector3.Dot(sample, -spineUp) < .4f) { hi = t; break; }
                    lo = t; best = sample;
                }
                // Skipped when all twelve samples passed, leaving lo at 1. Otherwise it narrows
                // between the last passing t and the first failing t, with best starting from the
                // rear-corrected bind direction.
                if (lo < 1f) for (int i = 0; i < 6; i++) { float t = (lo + hi) * .5f; Vector3 sample = (Quaternion.Slerp(bind, free, t)*p.LocalTip.normalized).normalized; RearDirection(p,p.Bone.position,length,sample,out corrected); if(corrected||Vector3.Dot(sample,-spineUp)<.4f)hi=t;else{lo=t;best=sample;} }
                Vector3 anchorDirection = Vector3.RotateTowards(best, rest, .06981317f, 0f).normalized;
                anchorDirection = RearDirection(p, p.Bone.position, length, anchorDirection, out corrected);
                frame.Anchor.rotation = SwingBetween(rest, anchorDirection) * frame.Anchor.rotation; frame.Applied = frame.Anchor.localRotation;
            }
        }
        /// <summary>
        /// Simulates each dress joint in root-first order. A spring pulls the tip toward anchor +
        /// bind direction × length, and the tip is then put back at that length and limited in
        /// angle. Finally the bone is rotated from its bind pose by the swing from the bind
        /// direction to the tip. The frame's statistics are published in MaxDressSwing,
        /// MaxDressTipSpeed and MaxRibbonTotalSwing.
        /// </summary>
        private void StepDress(bool first)
        {
            if (!pelvis) { Initialize(); if (!pelvis) return; }
            float dt = Time.deltaTime; if (dt <= 0) return;
            float simDt = Mathf.Min(dt, .067f);
            Vector3 pelvisDelta = pelvis.position - previousPelvis;
            // Steps are capped at 0.067 s. A delta over 0.15 s, a pelvis jump over 1.5 units or a
            // pelvis turn over 110 degrees resets every tip to rest.
            bool reset = first || dt > .15f || pelvisDelta.sqrMagnitude > 2.25f || Quaternion.Angle(previousPelvisRotation, pelvis.rotation) > 110f;
            // Pelvis velocity is clamped to 10 units per second and later drags each tip backward.
            Vector3 pelvisVelocity = reset ? Vector3.zero : Vector3.ClampMagnitude(pelvisDelta / simDt, 10f);
            previousPelvis = pelvis.position; previousPelvisRotation = pelvis.rotation;
            float frameMax = 0f, frameSpeed = 0f, frameRibbon = 0f;
            MaxRearPlaneViolation = 0f; MaxHemMountedTailSwing = 0f;
            // spineUp points from the pelvis to spine_04.x when that bone exists. rearNormal is
            // perpendicular to body right and spineUp, and upright is the rotation that brings the
            // body's up onto world up.
            spineUp = upperSpine ? (upperSpine.position - pelvis.position).normalized : pelvis.TransformDirection(drapeUp);
            if (spineUp.sqrMagnitude < 1e-10f) spineUp = pelvis.TransformDirection(drapeUp);
            if (contacts) contacts.Refresh();
            Vector3 bodyRight = contacts ? Vector3.ProjectOnPlane(contacts.BodyRight, spineUp).normalized : transform.right;
            rearNormal = -Vector3.Cross(bodyRight, spineUp).normalized;
            DrapeBodyTilt = Vector3.Angle(pelvis.TransformDirection(drapeUp), Vector3.up);
            Quaternion upright = Quaternion.FromToRotation(pelvis.TransformDirection(drapeUp), Vector3.up);
            foreach (Joint joint in dressJoints)
            {
                if (!joint.Bone || !joint.Bone.parent) continue; Transform bone = joint.Bone, parent = bone.parent;
                // Knots and waist bones are pinned at rest every frame, and their tip state
                // follows the bone.
                if (joint.Knot || joint.Waist)
                {
                    bone.localRotation = joint.Rest; joint.Applied = joint.Rest; joint.PreviousPivot = bone.position;
                    joint.TipPosition = bone.TransformPoint(joint.LocalTip); joint.TipVelocity = Vector3.zero; continue;
                }
                // Runs before the anchor is read, so a hem-mounted joint's position already
                // includes this frame's anchor rotation.
                AlignHemFrame(joint, upright);
                Vector3 anchor = bone.position;
                // Rest length comes from LocalTip scaled by the bone's local scale, in the
                // parent's space. A length near zero skips the joint.
                Vector3 restVector = parent.TransformVector(joint.Rest * Vector3.Scale(joint.LocalTip, bone.localScale));
                float length = restVector.magnitude; if (length < 1e-6f) continue;
                float free = joint.DrapeFreedom;
                // Rear skirt controls on SeashadePasSeul models lose freedom as the spine tilts.
                // SmoothStep of angle/90 gives full freedom when upright, half at 45 degrees, and
                // none from 90 degrees on.
                if (joint.Rear && !joint.Bone.name.StartsWith("Skn_") && transform.name.Contains("SeashadePasSeul")) free *= 1f - Mathf.SmoothStep(0f, 1f, Vector3.Angle(spineUp, Vector3.up) / 90f);
                // Hem-mounted joints bind to their anchor. Others blend between following the
                // pelvis (free 0) and being turned fully upright (free 1). The bind is then
                // rear-corrected so the spring's rest never sits behind the plane.
                Quaternion bind = joint.HemMounted ? joint.RibbonAnchor.rotation * joint.RibbonRest
                    : Quaternion.Slerp(Quaternion.identity, upright, free) * (pelvis.rotation * joint.DrapeRest);
                Vector3 bindDirection = (bind * joint.LocalTip.normalized).normalized; bool rearCorrected;
                Vector3 bindCorrected = RearDirection(joint, anchor, length, bindDirection, out rearCorrected);
                if (rearCorrected) { bind = SwingBetween(bindDirection, bindCorrected) * bind; bindDirection = bindCorrected; }
                restVector = bindDirection * length;
                // previousDirection starts equal to the bind direction and is the reference for
                // the ribbon WholeLimit checks below.
                Vector3 previousDirection = bindDirection;
                // Tip state is rebuilt at rest on a reset, after a NaN or infinity, or when the
                // anchor has moved more than 1.5 units since the last step.
                if (reset || !Finite(joint.TipPosition) || !Finite(joint.TipVelocity) || (anchor - joint.PreviousPivot).sqrMagnitude > 2.25f) { joint.TipPosition = anchor + restVector; joint.TipVelocity = Vector3.zero; joint.PreviousPivot = anchor; }
                Vector3 previousAnchor = joint.PreviousPivot;
                Vector3 anchorVelocity = Vector3.ClampMagnitude((anchor - previousAnchor) / simDt, 12f);
                // Sub-steps are at most 5 ms long: a 0.016 s step gives four of 0.004 s, and the
                // 0.067 cap gives fourteen.
                int steps = Mathf.Max(1, Mathf.CeilToInt(simDt / .005f)); float h = simDt / steps;
                for (int i = 0; i < steps; i++)
                {
                    // The anchor is interpolated across the sub-steps, so fast body motion pulls
                    // the tip along smoothly instead of in one jump.
                    Vector3 subs = Vector3.Lerp(previousAnchor, anchor, (i + 1f) / steps);
                    // Spring toward the rest tip with stiffness f², plus damping of 2 × Damping ×
                    // f on the velocity relative to the anchor, which is critical at Damping 1. A
                    // drag against pelvis velocity, proportional to length × f × 0.11, is also
                    // applied.
                    Vector3 acceleration = (subs + restVector - joint.TipPosition) * (joint.Frequency * joint.Frequency) - (joint.TipVelocity - anchorVelocity) * (2f * joint.Damping * joint.Frequency) - pelvisVelocity * (length * joint.Frequency * .11f);
                    joint.TipVelocity += acceleration * h; joint.TipPosition += joint.TipVelocity * h;
                    Vector3 releasedDelta = joint.TipPosition - subs;
                    Vector3 releasedDirection = releasedDelta.sqrMagnitude > 1e-12f ? releasedDelta.normalized : bindDirection;
                    // The tip direction must stay within Limit of the bind direction, or within
                    // WholeLimit for long tails. clamped marks that the outward speed has to be
                    // removed.
                    bool clamped = Vector3.Angle(bindDirection, releasedDirection) > (joint.LongTail ? joint.WholeLimit : joint.Limit);
                    if (clamped) releasedDirection = Vector3.RotateTowards(bindDirection, releasedDirection, (joint.LongTail ? joint.WholeLimit : joint.Limit) * Mathf.Deg2Rad, 0f).normalized;
                    bool tailClamped = false;
                    if (joint.Ribbon)
                    {
                        // The two ribbon limits are applied in turn three times, because meeting
                        // one can break the other.
                        for (int wholeFix = 0; wholeFix < 3; wholeFix++)
                        {
                            if (Vector3.Angle(previousDirection, releasedDirection) > joint.WholeLimit) { releasedDirection = Vector3.RotateTowards(previousDirection, releasedDirection, joint.WholeLimit * Mathf.Deg2Rad, 0f).normalized; tailClamped = true; }
                            if (Vector3.Angle(bindDirection, releasedDirection) > (joint.LongTail ? joint.WholeLimit : joint.Limit)) { releasedDirection = Vector3.RotateTowards(bindDirection, releasedDirection, (joint.LongTail ? joint.WholeLimit : joint.Limit) * Mathf.Deg2Rad, 0f).normalized; clamped = true; }
                        }
                    }
                    bool contactBlocked = false;
                    if (contacts)
                    {
                        Vector3 before = releasedDirection;
                        // WeldariaClothContacts may bend the direction away from the body. Any
                        // change sets contactBlocked so that the velocity is filtered as well.
                        releasedDirection = contacts.ConstrainGuide(subs, length, releasedDirection, bindDirection, joint.LongTail ? joint.WholeLimit : joint.Limit);
                        contactBlocked = (releasedDirection - before).sqrMagnitude > 1e-12f;
                    }
                    // Limits are reapplied after the contacts, and the rear plane is enforced
                    // after that.
                    if (Vector3.Angle(bindDirection, releasedDirection) > (joint.LongTail ? joint.WholeLimit : joint.Limit)) { releasedDirection = Vector3.RotateTowards(bindDirection, releasedDirection, (joint.LongTail ? joint.WholeLimit : joint.Limit) * Mathf.Deg2Rad, 0f).normalized; clamped = true; }
                    if (joint.Ribbon && Vector3.Angle(previousDirection, releasedDirection) > joint.WholeLimit) { releasedDirection = Vector3.RotateTowards(previousDirection, releasedDirection, joint.WholeLimit * Mathf.Deg2Rad, 0f).normalized; tailClamped = true; }
                    bool rear; releasedDirection = RearDirection(joint, subs, length, releasedDirection, out rear);
                    float swingCap = joint.Ribbon ? Mathf.Min(joint.LongTail ? joint.WholeLimit : joint.Limit, joint.WholeLimit) : (joint.LongTail ? joint.WholeLimit : joint.Limit);
                    // When the rear correction pushes past the swing cap, six bisections between
                    // the bind direction, which is allowed, and the violating one find a direction
                    // that meets both limits.
                    if (rear && Vector3.Angle(bindDirection, releasedDirection) > swingCap + .0001f)
                    {
                        Vector3 violatingDirection = releasedDirection;
                        Vector3 feasibleDirection = bindDirection;
                        for (int search = 0; search < 6; search++)
                        {
                            Vector3 bisect = (feasibleDirection + violatingDirection).normalized;
                            bool bisectRear; Vector3 projected = RearDirection(joint, subs, length, bisect, out bisectRear);
                            if (!bisectRear && Vector3.Angle(bindDirection, projected) <= swingCap) feasibleDirection = projected; else violatingDirection = bisect;
                        }
                        releasedDirection = feasibleDirection; clamped = true;
                    }
                    // The tip is put back at exactly length from the anchor, so the segment never
                    // stretches.
                    joint.TipPosition = subs + releasedDirection * length;
                    // The reported violation is how far the tip lies behind the rear plane, in
                    // ModelScale units, beyond the 0.002 tolerance.
                    if (joint.Rear) MaxRearPlaneViolation = Mathf.Max(MaxRearPlaneViolation, Mathf.Max(0, -Vector3.Dot(joint.TipPosition - (pelvis.position + rearNormal*(joint.RearPlaneOffset*contacts.ModelScale) + (subs - anchor)), rearNormal) / contacts.ModelScale - .002f));
                    // The velocity relative to the anchor loses its component along the segment.
                    // Any outward part at a cone clamp and any part toward the rear plane are
                    // removed as well.
                    Vector3 projectedVelocity = Vector3.ProjectOnPlane(joint.TipVelocity-anchorVelocity, releasedDirection);
                    if (contacts && contactBlocked) projectedVelocity = Vector3.ProjectOnPlane(contacts.FilterVelocity(subs, joint.TipPosition, projectedVelocity), releasedDirection);
                    if (clamped)
                    {
                        Vector3 outward = Vector3.ProjectOnPlane(-bindDirection, releasedDirection).normalized;
                        float outwardSpeed = Vector3.Dot(projectedVelocity, outward); if (outwardSpeed > 0f) projectedVelocity -= outward * outwardSpeed;
                    }
                    if (tailClamped)
                    {
                        Vector3 outward = Vector3.ProjectOnPlane(-previousDirection, releasedDirection).normalized;
                        float outwardSpeed = Vector3.Dot(projectedVelocity, outward); if (outwardSpeed > 0f) projectedVelocity -= outward * outwardSpeed;
                    }
                    if (rear)
                    {
                        Vector3 awayFromPlane = Vector3.ProjectOnPlane(rearNormal, releasedDirection).normalized;
                        float towardPlane = Vector3.Dot(projectedVelocity, awayFromPlane);
                        if (towardPlane < 0f) projectedVelocity -= awayFromPlane * towardPlane;
                    }
                    // Relative tip speed is capped at 4 lengths per second for long tails and 12
                    // for the rest.
                    projectedVelocity = Vector3.ClampMagnitude(projectedVelocity, length * (joint.LongTail ? 4f : 12f));
                    joint.TipVelocity = anchorVelocity + projectedVelocity;
                }
                // The bone turns from its bind pose by the swing from the bind direction to the
                // final tip direction. Applied keeps the local result for same-frame
                // reapplication.
                Vector3 released = (joint.TipPosition - anchor).normalized; Quaternion change = SwingBetween(joint.Ribbon ? previousDirection : bindDirection, released);
                bone.rotation = change * bind; joint.Applied = bone.localRotation; joint.PreviousPivot = anchor;
                frameMax = Mathf.Max(frameMax, Vector3.Angle(bindDirection, released));
                if (joint.HemMounted) MaxHemMountedTailSwing = Mathf.Max(MaxHemMountedTailSwing, Vector3.Angle(bindDirection, released));
                frameSpeed = Mathf.Max(frameSpeed, (joint.TipVelocity-anchorVelocity).magnitude);
                if (joint.Ribbon) frameRibbon = Mathf.Max(frameRibbon, Vector3.Angle(previousDirection, released));
            }
            // The maxima describe only this frame; they are rebuilt from zero on each call.
            MaxDressSwing = frameMax; MaxDressTipSpeed = frameSpeed; MaxRibbonTotalSwing = frameRibbon;
            if (surface) surface.Refresh();
        }
        /// <summary>Return the dress joints and hem frames to their rest pose.</summary>
        public void ResetDressMotion()
        {
            // Calls Initialize first so the lists exist. Storing the current pelvis as the
            // previous one means the next StepDress sees no jump.
            Initialize();
            foreach (HemFrame frame in hemFrames) if (frame.Anchor) { frame.Anchor.localRotation = frame.Rest; frame.Applied = frame.Rest; frame.Frame = -1; }
            foreach (Joint joint in dressJoints) if (joint.Bone)
            {
                joint.Bone.localRotation = joint.Rest; joint.Applied = joint.Rest;
                joint.TipPosition = joint.Bone.TransformPoint(joint.LocalTip); joint.TipVelocity = Vector3.zero; joint.PreviousPivot = joint.Bone.position;
            }
            previousPelvis = pelvis.position; previousPelvisRotation = pelvis.rotation; MaxDressSwing = MaxDressTipSpeed = MaxRibbonTotalSwing = 0f;
        }
        private void OnDisable() {
            // Restores every joint and hem anchor to rest. lastFrame -1 makes the next Step a
            // reset frame.
            lastFrame = -1;
            foreach (Joint joint in joints) if (joint.Bone) { joint.Bone.localRotation = joint.Rest; joint.Applied = joint.Rest; joint.Offset = joint.Velocity = Vector3.zero; joint.TipVelocity = Vector3.zero; }
            foreach (HemFrame frame in hemFrames) if (frame.Anchor) { frame.Anchor.localRotation = frame.Rest; frame.Applied = frame.Rest; frame.Frame = -1; }
        }
    }
}
