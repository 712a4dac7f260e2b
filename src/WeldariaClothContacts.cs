/*
 * Builds up to six trigger capsules on a skeleton found by bone name: the pelvis, the torso, and
 * each thigh and calf. It then answers geometric queries that keep cloth segments, points and
 * velocities outside those capsules. Refresh must run whenever the bones move and before the
 * queries. It moves the capsule endpoints with their bones, rebuilds the bounding boxes and world
 * radii, resets the diagnostic counters and writes the collider poses. Constrain and
 * ConstrainGuide turn segment directions, the ProjectPoint overloads move points, FilterVelocity
 * strips inward motion, and FillCapsules exports the capsules as packed vectors. Every query reads
 * the world-space endpoints and radii cached by the last Refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenreVex
{
    // A local set of swept capsules matched to the remapped client's torso and leg skeleton.
    [DisallowMultipleComponent]
    public sealed class WeldariaClothContacts : MonoBehaviour
    {
        /// <summary>
        /// Extra distance, in model units scaled by modelScale, added to each capsule radius by the
        /// sideways ProjectPoint overload so that pushed samples end up slightly off the surface.
        /// </summary>
        public const float SurfaceClearance = 0.0065f;
        /// <summary>
        /// One capsule whose two endpoints ride on two bones through bone-local offsets; Refresh
        /// caches its world pose, its bounds and the collider pose derived from them.
        /// </summary>
        private sealed class Volume
        {
            public string Name;
            public Transform First;
            public Transform Second;
            /// <summary>
            /// Endpoint positions in the local space of First and Second, so the capsule follows
            /// each bone's translation and rotation.
            /// </summary>
            public Vector3 FirstOffset;
            public Vector3 SecondOffset;
            /// <summary>
            /// Unscaled radius in root-local units; the world radius adds modelScale and the cloth
            /// margin.
            /// </summary>
            public float Radius;
            public CapsuleCollider Collider;
            /// <summary>
            /// World-space endpoints recomputed by Refresh; every query uses these, not the bones.
            /// </summary>
            public Vector3 A;
            public Vector3 B;
            /// <summary>
            /// World-space bounding box of the capsule padded by WorldRadius, used by Overlap as a
            /// cheap reject before the narrow-phase tests.
            /// </summary>
            public Vector3 Min;
            public Vector3 Max;
            /// <summary>
            /// Radius times modelScale plus clothMargin, in world units.
            /// </summary>
            public float WorldRadius;
            /// <summary>
            /// Last collider local pose and height written; CachedPose stays false until the first
            /// Refresh, which forces the initial write.
            /// </summary>
            public Vector3 LocalCenter;
            public Quaternion LocalRotation;
            public float Height;
            public bool CachedPose;
        }

        /// <summary>
        /// The statistics below are reset by every Refresh and accumulate across queries until the
        /// next one; penetration values are in model units, meaning world distance divided by
        /// modelScale.
        /// </summary>
        public int ActiveColliderCount { get; private set; }
        public float MaximumPenetration { get; private set; }
        public float MaximumGuidePenetration { get; private set; }
        public float MaximumIncomingPenetration { get; private set; }
        /// <summary>
        /// Largest drift of a tip from its intended length, the unit-length error of direction
        /// times length, in model units.
        /// </summary>
        public float MaximumLengthError { get; private set; }
        public int ConstraintCalls { get; private set; }
        public int ContactCorrections { get; private set; }
        public int NarrowPhaseTests { get; private set; }
        public int FrameContactCount { get; private set; }
        /// <summary>
        /// Counts Constrain calls whose residual penetration stayed above 0.0002 and so started the
        /// candidate search.
        /// </summary>
        public int FallbackSearches { get; private set; }

        private readonly List<Volume> volumes = new List<Volume>(6);
        private Transform pelvis;
        private Transform upperTorso;
        /// <summary>
        /// Absolute y of the root's lossy scale, floored at 0.0001 so that divisions by it never
        /// hit zero.
        /// </summary>
        private float modelScale = 1f;
        public float ModelScale { get { return modelScale; } }
        /// <summary>
        /// Reference point for horizontal push directions and for the posterior plane; it falls
        /// back to the root when no pelvis bone was found.
        /// </summary>
        public Vector3 ContactOrigin
        {
            get { return pelvis ? pelvis.position : transform.position; }
        }
        /// <summary>
        /// Body axes in world space, recomputed in Refresh from stored pelvis-local copies so that
        /// they turn with the pelvis.
        /// </summary>
        public Vector3 BodyUp { get; private set; }
        public Vector3 BodyRight { get; private set; }
        public Vector3 BodyForward { get; private set; }
        public Vector3 SpineUp { get; private set; }
        /// <summary>
        /// Points opposite BodyForward when the spine lines up with BodyUp; Refresh builds it from
        /// SpineUp and the lateral axis.
        /// </summary>
        public Vector3 RearNormal { get; private set; }
        /// <summary>
        /// BodyUp, BodyRight and BodyForward captured in pelvis-local space at initialization.
        /// </summary>
        private Vector3 localBodyUp;
        private Vector3 localBodyRight;
        private Vector3 localBodyForward;
        /// <summary>
        /// World-space padding added to each capsule radius, equal to 0.0015 model units.
        /// </summary>
        private float clothMargin;
        private bool ready;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Skips rebuilding once a pelvis and capsules exist; otherwise it runs again on each
            // Refresh, and Add reuses child objects by name so that repeat runs create no
            // duplicate colliders.
            if (ready && pelvis && volumes.Count > 0) return;
            ready = true;
            volumes.Clear();
            var paths = new Dictionary<string, Transform>();
            // Indexes every descendant by name, including inactive ones; a later transform with
            // the same name replaces an earlier one.
            foreach (var item in GetComponentsInChildren<Transform>(true)) paths[item.name] = item;
            paths.TryGetValue("root.x", out pelvis);
            paths.TryGetValue("spine_02.x", out Transform lowerTorso);
            paths.TryGetValue("spine_04.x", out upperTorso);
            paths.TryGetValue("thigh.l", out Transform leftThigh);
            paths.TryGetValue("thigh.r", out Transform rightThigh);
            paths.TryGetValue("leg.l", out Transform leftCalf);
            paths.TryGetValue("leg.r", out Transform rightCalf);
            paths.TryGetValue("foot.l", out Transform leftFoot);
            paths.TryGetValue("foot.r", out Transform rightFoot);
            // Without a pelvis no capsules are built, so the list stays empty and both Constrain
            // methods return their input unchanged.
            if (!pelvis) return;
            modelScale = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));
            // Cloth contacts stay in the skeleton's own body space rather than
            // assuming the model is vertically aligned.
            BodyUp = upperTorso ? (upperTorso.position - pelvis.position).normalized : Vector3.up;
            if (BodyUp.sqrMagnitude < 1e-12f) BodyUp = Vector3.up;
            // The right axis points from the left thigh to the right thigh, flattened onto the
            // plane perpendicular to BodyUp.
            BodyRight = leftThigh && rightThigh
                ? Vector3.ProjectOnPlane(rightThigh.position - leftThigh.position, BodyUp).normalized
                : Vector3.ProjectOnPlane(transform.right, BodyUp).normalized;
            // For a degenerate right axis, builds one perpendicular to BodyUp from whichever world
            // axis is not nearly parallel to it.
            if (BodyRight.sqrMagnitude < 1e-12f) BodyRight = Vector3.Cross(BodyUp, Mathf.Abs(BodyUp.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
            // Forward is derived first and right is then re-derived, so the three axes are
            // orthonormal even when the thighs are not level.
            BodyForward = Vector3.Cross(BodyRight, BodyUp).normalized;
            BodyRight = Vector3.Cross(BodyUp, BodyForward).normalized;
            // Stored in pelvis-local space so that Refresh can rotate them with the pelvis without
            // recomputing them from bone positions.
            localBodyUp = pelvis.InverseTransformDirection(BodyUp);
            localBodyRight = pelvis.InverseTransformDirection(BodyRight);
            localBodyForward = pelvis.InverseTransformDirection(BodyForward);
            // The pelvis capsule is centred 0.055 below and 0.03 behind the pelvis bone (scaled)
            // and lies left to right with a half-span of 0.056; both of its ends ride on the
            // pelvis bone.
            Vector3 pelvisCenter = pelvis.position + (-BodyUp * 0.055f - BodyForward * 0.03f) * modelScale;
            // Endpoints are passed in root-local space and converted to bone-local offsets inside
            // Add.
            Add("Pelvis", pelvis, pelvis,
                transform.InverseTransformPoint(pelvisCenter - BodyRight * (0.056f * modelScale)),
                transform.InverseTransformPoint(pelvisCenter + BodyRight * (0.056f * modelScale)),
                0.100f);
            if (lowerTorso && upperTorso)
            {
                // The torso capsule runs from just below the lower spine bone to just above the
                // upper one, with each end pulled slightly back.
                Vector3 lowerCenter = lowerTorso.position + (-BodyUp * 0.020f - BodyForward * 0.006f) * modelScale;
                Vector3 upperCenter = upperTorso.position + (BodyUp * 0.006f - BodyForward * 0.010f) * modelScale;
                Add("LowerTorso", lowerTorso, upperTorso,
                    transform.InverseTransformPoint(lowerCenter),
                    transform.InverseTransformPoint(upperCenter),
                    0.067f);
            }
            // Each limb capsule spans a bone to its child bone, is inset at both ends, and is
            // skipped if either bone is missing. These calls read BodyForward, so they must stay
            // after the axis setup.
            AddLimb("LeftThigh", leftThigh, leftCalf, 0.075f, 0.020f, 0.025f);
            AddLimb("RightThigh", rightThigh, rightCalf, 0.075f, 0.020f, 0.025f);
            AddLimb("LeftCalf", leftCalf, leftFoot, 0.041f, 0.045f, 0.018f);
            AddLimb("RightCalf", rightCalf, rightFoot, 0.041f, 0.045f, 0.018f);
            ActiveColliderCount = volumes.Count;
        }

        /// <summary>
        /// Insets are measured in root-local units along the bone axis; for example, a thigh 0.42
        /// long with insets of 0.020 and 0.025 gives a 0.375 axis before the radius is added.
        /// </summary>
        private void AddLimb(string name, Transform a, Transform b, float radius, float startInset, float endInset)
        {
            if (!a || !b) return;
            Vector3 rootStart = transform.InverseTransformPoint(a.position);
            Vector3 rootEnd = transform.InverseTransformPoint(b.position);
            Vector3 rootAxis = (rootEnd - rootStart).normalized;
            Vector3 adjustedStart = rootStart + rootAxis * startInset;
            // Thigh capsules start 0.006 further back along BodyForward, converted to a root-local
            // direction.
            if (name.EndsWith("Thigh")) adjustedStart -= transform.InverseTransformDirection(BodyForward) * 0.006f;
            Add(name, a, b, adjustedStart, rootEnd - rootAxis * endInset, radius);
        }

        private void Add(string name, Transform first, Transform second, Vector3 a, Vector3 b, float radius)
        {
            // Capsule colliders live on named children of this object, so later runs find them
            // again instead of recreating them.
            string childName = "_WeldariaBodyContact_" + name;
            Transform child = transform.Find(childName);
            GameObject contactObject = child ? child.gameObject : new GameObject(childName);
            contactObject.layer = 2; // Unity's standard Ignore Raycast layer.
            if (!child) contactObject.transform.SetParent(transform, false);
            CapsuleCollider collider = contactObject.GetComponent<CapsuleCollider>();
            if (!collider) collider = contactObject.AddComponent<CapsuleCollider>();
            // The axis lies along local Y, matching the rotation Refresh builds with
            // FromToRotation from Vector3.up. The colliders are triggers, so they produce no
            // contact response.
            collider.direction = 1;
            collider.center = Vector3.zero;
            collider.radius = radius;
            collider.isTrigger = true;
            collider.enabled = true;
            // The offsets convert the root-local endpoints to world space and then into each
            // bone's local space.
            volumes.Add(new Volume
            {
                Name = name, First = first, Second = second, Radius = radius,
                Collider = collider,
                FirstOffset = first.InverseTransformPoint(transform.TransformPoint(a)),
                SecondOffset = second.InverseTransformPoint(transform.TransformPoint(b))
            });
        }

        /// <summary>
        /// Updates the body axes, capsule endpoints, bounds and collider poses, and resets all
        /// statistics; call it before the query methods each time the bones move.
        /// </summary>
        public void Refresh()
        {
            Initialize();
            modelScale = Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));
            clothMargin = 0.0015f * modelScale;
            if (pelvis)
            {
                BodyUp = pelvis.TransformDirection(localBodyUp).normalized;
                BodyRight = pelvis.TransformDirection(localBodyRight).normalized;
                BodyForward = pelvis.TransformDirection(localBodyForward).normalized;
            }
            // SpineUp follows the live pelvis-to-upper-torso direction, which may lean away from
            // the stored BodyUp.
            SpineUp = upperTorso && pelvis ? (upperTorso.position - pelvis.position).normalized : BodyUp;
            if (SpineUp.sqrMagnitude < 1e-12f) SpineUp = BodyUp;
            Vector3 lateral = Vector3.ProjectOnPlane(BodyRight, SpineUp).normalized;
            if (lateral.sqrMagnitude < 1e-12f) lateral = BodyRight;
            // For example, with lateral (1,0,0) and SpineUp (0,1,0) the cross product is (0,0,1),
            // so RearNormal is (0,0,-1), opposite BodyForward.
            RearNormal = -Vector3.Cross(lateral, SpineUp).normalized;
            MaximumPenetration = 0f;
            MaximumGuidePenetration = 0f;
            MaximumIncomingPenetration = 0f;
            MaximumLengthError = 0f;
            ConstraintCalls = 0;
            ContactCorrections = 0;
            NarrowPhaseTests = 0;
            FrameContactCount = 0;
            FallbackSearches = 0;
            Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
            Quaternion worldToLocalRotation = Quaternion.Inverse(transform.rotation);
            int active = 0;
            foreach (var volume in volumes)
            {
                if (!volume.First || !volume.Second || !volume.Collider) continue;
                volume.A = volume.First.TransformPoint(volume.FirstOffset);
                volume.B = volume.Second.TransformPoint(volume.SecondOffset);
                // For example, Radius 0.075 at modelScale 2 gives 0.15 + 0.003 = 0.153 world
                // units.
                volume.WorldRadius = volume.Radius * modelScale + clothMargin;
                Vector3 pad = Vector3.one * volume.WorldRadius;
                volume.Min = Vector3.Min(volume.A, volume.B) - pad;
                volume.Max = Vector3.Max(volume.A, volume.B) + pad;
                Transform colliderTransform = volume.Collider.transform;
                Vector3 segment = volume.B - volume.A;
                // The collider pose is computed in the root's local space because the collider
                // objects are its direct children.
                Vector3 localCenter = worldToLocal.MultiplyPoint3x4((volume.A + volume.B) * 0.5f);
                // Turns the collider's Y axis to the segment direction; a zero-length segment
                // keeps the identity rotation.
                Quaternion localRotation = segment.sqrMagnitude > 1e-12f
                    ? Quaternion.FromToRotation(Vector3.up, worldToLocalRotation * segment)
                    : Quaternion.identity;
                // CapsuleCollider height spans both caps and is in local units, hence the division
                // by modelScale and the two radii; a 0.4 world segment at scale 1 with radius
                // 0.075 gives 0.55.
                float localHeight = segment.magnitude / modelScale + 2f * volume.Radius;
                // The transform and collider are written only when a value changes beyond a small
                // tolerance, which avoids redundant writes every frame.
                if (!volume.CachedPose || (localCenter - volume.LocalCenter).sqrMagnitude > 1e-12f)
                {
                    colliderTransform.localPosition = localCenter;
                    volume.LocalCenter = localCenter;
                }
                // The absolute dot treats q and -q as the same rotation.
                if (!volume.CachedPose || Mathf.Abs(Quaternion.Dot(localRotation, volume.LocalRotation)) < 0.9999999f)
                {
                    colliderTransform.localRotation = localRotation;
                    volume.LocalRotation = localRotation;
                }
                if (!volume.CachedPose || Mathf.Abs(localHeight - volume.Height) > 1e-6f)
                {
                    volume.Collider.height = localHeight;
                    volume.Height = localHeight;
                }
                volume.CachedPose = true;
                if (volume.Collider.enabled && volume.Collider.gameObject.activeInHierarchy) active++;
            }
            ActiveColliderCount = active;
        }

        /// <summary>
        /// Clamped projection onto segment a–b; a degenerate segment returns a.
        /// </summary>
        private static Vector3 ClosestPointOnAxis(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            return a + ab * (lengthSquared > 1e-12f
                ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared)
                : 0f);
        }

        /// <summary>
        /// Finds the closest points between the cloth segment p–tip and the body segment a–b.
        /// parameter is the fraction along the cloth segment and body is the matching point on the
        /// capsule axis.
        /// </summary>
        private static float SegmentDistance(Vector3 p, Vector3 tip, Vector3 a, Vector3 b,
            out Vector3 cloth, out Vector3 body, out float parameter)
        {
            Vector3 d1 = tip - p, d2 = b - a, r = p - a;
            float c = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s = 0f, t = 0f;
            // The cloth segment is a point, so only the body parameter is solved.
            if (c <= 1e-12f) t = e > 1e-12f ? Mathf.Clamp01(f / e) : 0f;
            else
            {
                float g = Vector3.Dot(d1, r);
                // The body segment is a point, so only the cloth parameter is solved.
                if (e <= 1e-12f) s = Mathf.Clamp01(-g / c);
                else
                {
                    float h = Vector3.Dot(d1, d2), den = c * e - h * h;
                    // Near-parallel segments (den close to zero) take s = 0 on the cloth segment
                    // and solve t from it.
                    s = den > 1e-12f ? Mathf.Clamp01((h * f - g * e) / den) : 0f;
                    t = (h * s + f) / e;
                    // When t leaves the body segment it is clamped to an end, and s is recomputed
                    // for that end point.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-g / c); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((h - g) / c); }
                }
            }
            parameter = s;
            cloth = p + d1 * s;
            body = a + d2 * t;
            return Vector3.Distance(cloth, body);
        }

        /// <summary>
        /// Tests the bounding box of segment p–q against the capsule's padded box; it returns false
        /// only when the two are separated on some axis.
        /// </summary>
        private static bool Overlap(Vector3 p, Vector3 q, Volume v)
        {
            return !(Mathf.Max(p.x, q.x) < v.Min.x || Mathf.Min(p.x, q.x) > v.Max.x
                || Mathf.Max(p.y, q.y) < v.Min.y || Mathf.Min(p.y, q.y) > v.Max.y
                || Mathf.Max(p.z, q.z) < v.Min.z || Mathf.Min(p.z, q.z) > v.Max.z);
        }

        /// <summary>
        /// Returns direction unchanged if its dot with normal is at least cosine. Otherwise it
        /// keeps the sideways heading and tilts the vector so that the dot equals cosine exactly,
        /// giving a unit vector on the edge of the cone.
        /// </summary>
        private static Vector3 ProjectDirection(Vector3 direction, Vector3 normal, float cosine, Vector3 preferred)
        {
            // The clamp keeps the sine above zero, so the result never collapses onto the normal.
            cosine = Mathf.Clamp(cosine, -0.99999f, 0.99999f);
            float current = Vector3.Dot(direction, normal);
            if (current >= cosine) return direction;
            Vector3 tangent = direction - normal * current;
            // When direction is parallel to the normal, the sideways heading comes from preferred,
            // and failing that from a world axis that is not parallel to the normal.
            if (tangent.sqrMagnitude < 1e-12f) tangent = Vector3.ProjectOnPlane(preferred, normal);
            if (tangent.sqrMagnitude < 1e-12f) tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right);
            return tangent.normalized * Mathf.Sqrt(Mathf.Max(0f, 1f - cosine * cosine)) + normal * cosine;
        }

        /// <summary>
        /// Returns how deep segment anchor–tip reaches into the capsule in world units, minus the
        /// depth the anchor already has. For radius 0.05, segment distance 0.01 and an anchor 0.02
        /// from the axis, the result is 0.04 − 0.03 = 0.01, so a segment rooted inside is charged
        /// only for going deeper.
        /// </summary>
        private float Penetration(Volume v, Vector3 anchor, Vector3 tip, out Vector3 body, out float t)
        {
            NarrowPhaseTests++;
            float segmentDistance = SegmentDistance(anchor, tip, v.A, v.B, out _, out body, out t);
            float anchorDistance = Vector3.Distance(anchor, ClosestPointOnAxis(anchor, v.A, v.B));
            float anchorDepth = Mathf.Max(0f, v.WorldRadius - anchorDistance);
            return Mathf.Max(0f, v.WorldRadius - segmentDistance - anchorDepth);
        }

        /// <summary>
        /// Turns a cloth segment of the given length from anchor so that its tip clears the
        /// capsules, and returns a unit direction; preferred serves as fallback and tie-break. Tiny
        /// lengths or no capsules return the input as given, not normalized.
        /// </summary>
        public Vector3 Constrain(Vector3 anchor, float length, Vector3 direction, Vector3 preferred)
        {
            ConstraintCalls++;
            if (length < 1e-7f || volumes.Count == 0) return direction;
            direction = direction.sqrMagnitude > 1e-12f ? direction.normalized : preferred.normalized;
            bool contacted = false;
            // Runs up to three passes because turning away from one capsule can push into another;
            // it stops after a pass that changes nothing.
            for (int pass = 0; pass < 3; pass++)
            {
                bool moved = false;
                foreach (var v in volumes)
                {
                    // The tip is rebuilt for each capsule because earlier capsules in the pass may
                    // already have turned the direction.
                    Vector3 tip = anchor + direction * length;
                    if (!Overlap(anchor, tip, v)) continue;
                    float penetration = Penetration(v, anchor, tip, out Vector3 body, out _);
                    // The threshold scales with the model; on the first pass,
                    // MaximumIncomingPenetration records the depth before correction, in model
                    // units.
                    if (penetration < 0.00002f * modelScale) continue;
                    if (pass == 0) MaximumIncomingPenetration = Mathf.Max(MaximumIncomingPenetration, penetration / modelScale);
                    contacted = true;
                    // Outward points from the axis point nearest the segment toward the anchor.
                    Vector3 outward = anchor - body;
                    float dist = outward.magnitude;
                    // If the anchor lies on the axis, uses preferred flattened perpendicular to
                    // the axis, or else the root's forward axis.
                    if (dist < 1e-8f)
                    {
                        outward = Vector3.ProjectOnPlane(preferred, v.B - v.A);
                        if (outward.sqrMagnitude < 1e-12f) outward = transform.forward;
                        outward.Normalize();
                        dist = 0f;
                    }
                    else outward /= dist;
                    // From an anchor outside at distance d, directions whose dot with outward is
                    // at least −sqrt(1 − r²/d²) miss the capsule; r 0.05 and d 0.1 give −0.866. An
                    // anchor inside gets cosine 0, which limits the direction to the outward
                    // hemisphere.
                    float outsideCosine = dist >= v.WorldRadius
                        ? -Mathf.Sqrt(Mathf.Max(0f, 1f - (v.WorldRadius * v.WorldRadius / (dist * dist))))
                        : 0f;
                    Vector3 projected = ProjectDirection(direction, outward,
                        outsideCosine + 0.0001f, preferred);
                    if ((projected - direction).sqrMagnitude > 1e-12f)
                    {
                        direction = projected;
                        moved = true;
                        ContactCorrections++;
                    }
                }
                if (!moved) break;
            }
            if (contacted)
            {
                FrameContactCount++;
                // The residual is measured in model units after the passes; above 0.0002 it starts
                // a brute-force search over candidate directions.
                float residual = MeasurePenetration(anchor, anchor + direction * length);
                if (residual > 0.0002f)
                {
                    FallbackSearches++;
                    Vector3 best = direction;
                    float bestPenetration = residual;
                    // Candidates are preferred, the six root axes, then for each capsule the
                    // direction from its axis to the anchor. The search stops at the first
                    // candidate under 0.00002.
                    for (int index = 0; index < 7 + volumes.Count; index++)
                    {
                        Vector3 candidate = index == 0 ? preferred
                            : index == 1 ? transform.up : index == 2 ? -transform.up
                            : index == 3 ? transform.right : index == 4 ? -transform.right
                            : index == 5 ? transform.forward : index == 6 ? -transform.forward
                            : (anchor - ClosestPointOnAxis(anchor, volumes[index - 7].A, volumes[index - 7].B));
                        if (candidate.sqrMagnitude < 1e-12f) continue;
                        candidate.Normalize();
                        float candidatePenetration = MeasurePenetration(anchor, anchor + candidate * length);
                        if (candidatePenetration < bestPenetration)
                        {
                            best = candidate;
                            bestPenetration = candidatePenetration;
                        }
                        if (bestPenetration < 0.00002f) break;
                    }
                    if (bestPenetration < 0.00002f)
                    {
                        // Bisect between the clear candidate and the blocked direction,
                        // keeping the closest direction that stays clear.
                        Vector3 clear = best;
                        Vector3 blocked = direction;
                        // Halves the angle between clear and blocked six times, keeping the clear
                        // side each time; the normalized sum of two unit vectors points halfway
                        // between them.
                        for (int iteration = 0; iteration < 6; iteration++)
                        {
                            Vector3 mid = clear + blocked;
                            if (mid.sqrMagnitude < 1e-12f) break;
                            mid.Normalize();
                            if (MeasurePenetration(anchor, anchor + mid * length) < 0.00002f) clear = mid;
                            else blocked = mid;
                        }
                        direction = clear;
                    }
                    else direction = best;
                    residual = MeasurePenetration(anchor, anchor + direction * length);
                }
                MaximumPenetration = Mathf.Max(MaximumPenetration, residual);
            }
            MaximumLengthError = Mathf.Max(MaximumLengthError,
                Mathf.Abs(direction.magnitude - 1f) * length / modelScale);
            return direction;
        }

        /// <summary>
        /// Greatest penetration of segment anchor–tip over all capsules, in model units; zero if
        /// nothing overlaps.
        /// </summary>
        public float MeasurePenetration(Vector3 anchor, Vector3 tip)
        {
            float max = 0f;
            foreach (var v in volumes)
            {
                if (!Overlap(anchor, tip, v)) continue;
                max = Mathf.Max(max, Penetration(v, anchor, tip, out _, out _) / modelScale);
            }
            return max;
        }

        /// <summary>
        /// Tilts a guide direction when its tip lies inside a capsule, pointing it toward the tip's
        /// projection out of the body but at most maxAngle degrees from preferred. Unlike
        /// Constrain, it does not guarantee clearance.
        /// </summary>
        public Vector3 ConstrainGuide(Vector3 anchor, float length, Vector3 direction, Vector3 preferred, float maxAngle)
        {
            ConstraintCalls++;
            if (length < 1e-7f || volumes.Count == 0) return direction;
            // A missing preferred direction defaults to world down.
            preferred = preferred.sqrMagnitude > 1e-12f ? preferred.normalized : Vector3.down;
            direction = direction.sqrMagnitude > 1e-12f ? direction.normalized : preferred;
            float current = PointPenetration(anchor + direction * length);
            if (current > 0.00002f)
            {
                MaximumIncomingPenetration = Mathf.Max(MaximumIncomingPenetration, current);
                Vector3 outside = ProjectPoint(anchor + direction * length) - anchor;
                if (outside.sqrMagnitude > 1e-12f)
                {
                    // RotateTowards with a zero magnitude change returns a unit vector turned from
                    // preferred toward outside by at most maxAngle; with maxAngle 30 and outside
                    // 50° away, it stops at 30°.
                    Vector3 capped = Vector3.RotateTowards(preferred, outside.normalized,
                        Mathf.Max(0f, maxAngle) * Mathf.Deg2Rad, 0f).normalized;
                    if ((capped - direction).sqrMagnitude > 1e-12f)
                    {
                        direction = capped;
                        ContactCorrections++;
                        FrameContactCount++;
                    }
                }
            }
            // The target may lie beyond the configured guide cap, so report the
            // projected segment rather than assuming the cap cleared the body.
            MaximumGuidePenetration = Mathf.Max(MaximumGuidePenetration,
                MeasurePenetration(anchor, anchor + direction * length));
            MaximumLengthError = Mathf.Max(MaximumLengthError,
                Mathf.Abs(direction.magnitude - 1f) * length / modelScale);
            return direction;
        }

        /// <summary>
        /// Depth of the point inside the deepest capsule, in model units; zero when outside all of
        /// them.
        /// </summary>
        public float PointPenetration(Vector3 point)
        {
            float maximum = 0f;
            foreach (var volume in volumes)
            {
                if (!Overlap(point, point, volume)) continue;
                float allowed = volume.WorldRadius;
                float distance = Vector3.Distance(point, ClosestPointOnAxis(point, volume.A, volume.B));
                maximum = Mathf.Max(maximum, (allowed - distance) / modelScale);
            }
            return Mathf.Max(0f, maximum);
        }

        /// <summary>
        /// Writes capsule i as starts[i] = (A, world radius plus scaled extraRadius) and ends[i] =
        /// (B, 0). Slots beyond the capsule count are zeroed, and only up to the shorter array's
        /// length is filled.
        /// </summary>
        public void FillCapsules(Vector4[] starts, Vector4[] ends, float extraRadius = 0f)
        {
            for (int index = 0; index < starts.Length && index < ends.Length; index++)
            {
                if (index < volumes.Count)
                {
                    Volume volume = volumes[index];
                    starts[index] = new Vector4(volume.A.x, volume.A.y, volume.A.z, volume.WorldRadius + extraRadius * modelScale);
                    ends[index] = new Vector4(volume.B.x, volume.B.y, volume.B.z, 0f);
                }
                else
                {
                    starts[index] = Vector4.zero;
                    ends[index] = Vector4.zero;
                }
            }
        }

        private static float RayExit(Vector3 point, Vector3 direction, Volume v)
        {
            return RayExit(point, direction, v, v.WorldRadius);
        }

        /// <summary>
        /// Returns the distance along a unit-length direction from point to the farthest crossing
        /// of the capsule surface at the given radius, or −1 if the ray never meets it. From a
        /// point inside this is the exit; from outside it is the far side.
        /// </summary>
        private static float RayExit(Vector3 point, Vector3 direction, Volume v, float radius)
        {
            Vector3 d = v.B - v.A, m = point - v.A;
            float dd = d.sqrMagnitude;
            float vd = Vector3.Dot(d, direction), md = Vector3.Dot(d, m), vm = Vector3.Dot(m, direction), mm = m.sqrMagnitude;
            // Cylinder quadratic a·t² + 2b·t + c = 0, with direction assumed unit length. u =
            // dot(d, m + t·direction) must fall within [0, dd] for the hit to lie on the side
            // between the ends.
            float a = dd - vd * vd, b = dd * vm - md * vd, c = dd * mm - md * md - radius * radius * dd;
            float exit = -1f, discriminant = b * b - a * c;
            // An a near zero means the ray runs parallel to the axis, so only the end caps can be
            // hit.
            if (a > 1e-10f && discriminant >= 0f)
            {
                float root = Mathf.Sqrt(discriminant);
                float t = (-b - root) / a, u = md + t * vd;
                if (t >= 0f && u >= 0f && u <= dd) exit = t;
                t = (-b + root) / a; u = md + t * vd;
                if (t >= 0f && u >= 0f && u <= dd) exit = Mathf.Max(exit, t);
            }
            // Sphere caps at A and B; a hit counts only if it lies beyond that end along the axis,
            // or if the capsule has no length.
            for (int endIndex = 0; endIndex < 2; endIndex++)
            {
                Vector3 om = point - (endIndex == 0 ? v.A : v.B);
                float b2 = Vector3.Dot(om, direction), c2 = b2 * b2 - om.sqrMagnitude + radius * radius;
                if (c2 < 0f) continue;
                float root = Mathf.Sqrt(c2), t = -b2 - root, u = md + t * vd;
                if (t >= 0f && (dd < 1e-10f || (endIndex == 0 ? u <= 0f : u >= dd))) exit = Mathf.Max(exit, t);
                t = -b2 + root; u = md + t * vd;
                if (t >= 0f && (dd < 1e-10f || (endIndex == 0 ? u <= 0f : u >= dd))) exit = Mathf.Max(exit, t);
            }
            return exit;
        }

        /// <summary>
        /// Pushes a point radially out of every capsule, repeating for up to four passes because
        /// one push can land inside another capsule. If the point is still deeper than 0.0002 model
        /// units, it falls back to a ray from the original point along preferred.
        /// </summary>
        public Vector3 ProjectPoint(Vector3 original)
        {
            Vector3 current = original;
            // Prefer the horizontal direction away from the contact origin.
            Vector3 preferred = Vector3.ProjectOnPlane(original - ContactOrigin, BodyUp);
            if (preferred.sqrMagnitude < 1e-12f) preferred = BodyForward;
            preferred.Normalize();
            for (int pass = 0; pass < 4; pass++)
            {
                bool projected = false;
                foreach (var volume in volumes)
                {
                    Vector3 closest = ClosestPointOnAxis(current, volume.A, volume.B);
                    Vector3 delta = current - closest;
                    float distanceSquared = delta.sqrMagnitude;
                    if (distanceSquared >= volume.WorldRadius * volume.WorldRadius) continue;
                    Vector3 normal = distanceSquared > 1e-12f ? delta / Mathf.Sqrt(distanceSquared) : preferred;
                    // Moves the point onto this capsule's surface; a point on the axis leaves
                    // along preferred.
                    current = closest + normal * volume.WorldRadius;
                    projected = true;
                }
                if (!projected) return current;
            }
            if (PointPenetration(current) > 0.0002f)
            {
                float exit = -1f;
                // Uses the farthest exit among the capsules along preferred; capsules the ray
                // misses return −1 and lose to any hit.
                foreach (var volume in volumes) exit = Mathf.Max(exit, RayExit(original, preferred, volume));
                if (exit >= 0f)
                {
                    Vector3 outside = original + preferred * (exit + 0.00003f * modelScale);
                    Vector3 inside = original;
                    // Six bisection steps between the original point and just past the exit find
                    // the nearest clear point on the ray, to within 1/64 of that span.
                    for (int iteration = 0; iteration < 6; iteration++)
                    {
                        Vector3 mid = (inside + outside) * 0.5f;
                        if (PointPenetration(mid) < 0.00002f) outside = mid;
                        else inside = mid;
                    }
                    current = outside;
                }
            }
            return current;
        }

        /// <summary>
        /// Moves a point only along the horizontal part of preferred, by the largest distance
        /// needed to leave any capsule inflated by SurfaceClearance, capped at 0.035 model units.
        /// At scale 1, an envelope of 0.01 moves the point 0.01003 and one of 0.05 moves it 0.035.
        /// </summary>
        public Vector3 ProjectPoint(Vector3 original, Vector3 preferred)
        {
            preferred = Vector3.ProjectOnPlane(preferred, BodyUp);
            if (preferred.sqrMagnitude < 1e-12f) preferred = BodyForward;
            preferred.Normalize();
            float displacement = 0f;
            foreach (var volume in volumes)
            {
                displacement = Mathf.Max(displacement,
                    SideEnvelope(original, preferred, volume, volume.WorldRadius + SurfaceClearance * modelScale));
            }
            return displacement <= 0f ? original
                : original + preferred * Mathf.Min(displacement + 0.00003f * modelScale, 0.035f * modelScale);
        }

        /// <summary>
        /// Distance along direction from sample to leaving the capsule at the given radius, or 0 if
        /// the ray misses the capsule or the capsule lies wholly behind the sample.
        /// </summary>
        private static float SideEnvelope(Vector3 sample, Vector3 direction, Volume volume, float radius)
        {
            Vector3 axis = volume.B - volume.A;
            Vector3 relative = sample - volume.A;
            float height = Vector3.Dot(axis, direction);
            // Axis and sample are flattened onto the plane perpendicular to direction. The axis
            // point nearest the ray in that plane gives the ray's smallest lateral distance from
            // the axis.
            Vector3 lateralAxis = axis - direction * height;
            Vector3 lateralSample = relative - direction * Vector3.Dot(relative, direction);
            float axisLengthSquared = lateralAxis.sqrMagnitude;
            float parameter = axisLengthSquared > 1e-12f
                ? Mathf.Clamp01(Vector3.Dot(lateralSample, lateralAxis) / axisLengthSquared)
                : (height > 0f ? 1f : 0f);
            Vector3 local = volume.A + axis * parameter - sample;
            float along = Vector3.Dot(local, direction);
            float lateralDistanceSquared = (local - direction * along).sqrMagnitude;
            float radiusSquared = radius * radius;
            if (lateralDistanceSquared < radiusSquared)
            {
                // Both ends lie more than a radius behind the sample, so the whole capsule is
                // behind the start of the ray.
                if (Mathf.Max(Vector3.Dot(volume.A - sample, direction), Vector3.Dot(volume.B - sample, direction)) + radius <= 0f)
                    return 0f;
                return Mathf.Max(0f, RayExit(sample, direction, volume, radius));
            }
            // Outside the lateral radius, the ray runs past the capsule and misses it.
            return 0f;
        }

        /// <summary>
        /// With posterior set, keeps the sample behind a plane near ContactOrigin both before and
        /// after the sideways push. It forbids any forward push and limits the total move from
        /// original to 0.035 model units.
        /// </summary>
        public Vector3 ProjectPoint(Vector3 original, Vector3 preferred, bool posterior)
        {
            if (!posterior) return ProjectPoint(original, preferred);
            Vector3 projectedSample = PosteriorPlane(original);
            preferred = Vector3.ProjectOnPlane(preferred, BodyUp);
            Vector3 rearDirection = Vector3.ProjectOnPlane(RearNormal, BodyUp);
            // Remove any forward component of the preferred direction so the
            // rearward push is kept.
            float rearComponent = Vector3.Dot(preferred, RearNormal);
            // For example, rearDirection (0,0,−1) and preferred (0.6,0,0.8) give a rearComponent
            // of −0.8, leaving (0.6,0,0).
            if (rearComponent < 0f && rearDirection.sqrMagnitude > 1e-12f)
                preferred -= rearDirection * (rearComponent / rearDirection.sqrMagnitude);
            if (preferred.sqrMagnitude < 1e-12f)
                preferred = rearDirection.sqrMagnitude > 1e-12f ? rearDirection : BodyForward;
            var radial = PosteriorPlane(ProjectPoint(projectedSample, preferred));
            return original + Vector3.ClampMagnitude(radial - original, 0.035f * modelScale);
        }

        private Vector3 PosteriorPlane(Vector3 sample)
        {
            // Samples further forward than a plane just in front of the contact
            // origin, measured along the rear normal, are moved back onto it.
            const float thickness = 0.002f;
            // depth is how far the sample lies along RearNormal from ContactOrigin. At scale 1, a
            // sample 0.01 in front has depth −0.01 and moves 0.008 back to depth −0.002.
            float depth = Vector3.Dot(sample - ContactOrigin, RearNormal);
            float rearLimit = -thickness * modelScale;
            if (depth >= rearLimit) return sample;
            return sample + RearNormal * (rearLimit - depth);
        }

        /// <summary>
        /// Strips the part of velocity that drives the tip into a capsule it is in or within 0.003
        /// model units of. Capsules that already contain the anchor are skipped.
        /// </summary>
        public Vector3 FilterVelocity(Vector3 anchor, Vector3 tip, Vector3 velocity)
        {
            foreach (var v in volumes)
            {
                if (Vector3.Distance(anchor, ClosestPointOnAxis(anchor, v.A, v.B)) < v.WorldRadius - 0.00002f * modelScale) continue;
                Vector3 outward = tip - ClosestPointOnAxis(tip, v.A, v.B);
                float len = outward.magnitude;
                // Near the surface, remove the velocity component pointing into the capsule.
                if (len > v.WorldRadius + 0.003f * modelScale || len < 1e-8f) continue;
                outward /= len;
                float speed = Vector3.Dot(velocity, outward);
                // For example, outward (1,0,0) and velocity (−2,1,0) give a speed of −2, leaving
                // (0,1,0).
                if (speed < 0f) velocity -= outward * speed;
            }
            return velocity;
        }

        /// <summary>
        /// The colliders follow this component's enabled state.
        /// </summary>
        private void OnEnable()
        {
            foreach (var v in volumes) if (v.Collider) v.Collider.enabled = true;
        }

        private void OnDisable()
        {
            foreach (var v in volumes) if (v.Collider) v.Collider.enabled = false;
        }
    }
}
