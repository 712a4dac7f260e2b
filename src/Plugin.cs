using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenreVex
{
    /// <summary>
    /// Compiled accessors are cached per runtime type and member name. A lookup that finds nothing
    /// is cached as null, so later calls for that name return null without searching again until
    /// Clear.
    /// </summary>
    public static class WeldariaRuntimeMembers
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// There is one cache per requested T, so reading the same member as object and as float
        /// compiles two getters.
        /// </summary>
        static class Cache<T>
        {
            internal static readonly Dictionary<Type, Dictionary<string, Func<object, T>>> Types =
                new Dictionary<Type, Dictionary<string, Func<object, T>>>();
        }

        static readonly Dictionary<Type, Dictionary<string, Func<object, string, object>>> Calls =
            new Dictionary<Type, Dictionary<string, Func<object, string, object>>>();

        public static Func<object, T> Getter<T>(Type type, string name)
        {
            if (!Cache<T>.Types.TryGetValue(type, out var members))
            {
                members = new Dictionary<string, Func<object, T>>();
                Cache<T>.Types.Add(type, members);
            }
            if (members.TryGetValue(name, out var cached))
            {
                return cached;
            }

            cached = Build<T>(type, name);
            members.Add(name, cached);
            return cached;
        }

        static Func<object, T> Build<T>(Type type, string name)
        {
            Func<object, T> build = null;
            // Only instance members are found, public or not. Private members declared on a base
            // class are not found by these lookups.
            var field = type.GetField(name, Flags);
            var property = type.GetProperty(name, Flags);
            var target = Expression.Parameter(typeof(object), "target");
            var typed = Expression.Convert(target, type);
            Expression expression = null;
            if (field != null && typeof(T).IsAssignableFrom(field.FieldType))
            {
                expression = Expression.Convert(Expression.Field(typed, field), typeof(T));
            }
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null
                && typeof(T).IsAssignableFrom(property.PropertyType))
            {
                var value = Expression.Convert(Expression.Property(typed, property), typeof(T));
                // When a field and a property share the name and T is a value type, the field is
                // used. For a reference T, the field's value is used unless it is null, and then
                // the property's.
                expression = expression == null
                    ? value
                    : typeof(T).IsValueType ? expression : Expression.Coalesce(expression, value);
            }

            if (expression != null)
            {
                try
                {
                    build = Expression.Lambda<Func<object, T>>(expression, target).Compile();
                }
                catch
                {
                    // This reflection fallback is used when compiling fails. A value that is not a
                    // T yields default.
                    build = o =>
                    {
                        object value = field?.GetValue(o) ?? property?.GetValue(o, null);
                        return value is T typedValue ? typedValue : default;
                    };
                }
            }
            return build;
        }

        public static object Read(object target, string name)
        {
            return target == null ? null : Getter<object>(target.GetType(), name)?.Invoke(target);
        }

        public static bool TryRead<T>(object target, string name, out T value)
        {
            value = default;
            if (target == null)
            {
                return false;
            }
            // A true result only means a matching member exists; the value may still be null or
            // default.
            var read = Getter<T>(target.GetType(), name);
            if (read == null)
            {
                return false;
            }
            value = read(target);
            return true;
        }

        public static object CallString(object target, string name, string argument)
        {
            if (target == null)
            {
                return null;
            }
            var type = target.GetType();
            if (!Calls.TryGetValue(type, out var members))
            {
                members = new Dictionary<string, Func<object, string, object>>();
                Calls.Add(type, members);
            }
            if (!members.TryGetValue(name, out var call))
            {
                call = BuildCall(type, name);
                members.Add(name, call);
            }
            return call?.Invoke(target, argument);
        }

        static Func<object, string, object> BuildCall(Type type, string name)
        {
            // Only public methods with exactly one string parameter match. A void method is cached
            // as null, so CallString returns null for it.
            var method = type.GetMethod(name, new[] { typeof(string) });
            if (method == null || method.ReturnType == typeof(void))
            {
                return null;
            }
            var target = Expression.Parameter(typeof(object), "target");
            var argument = Expression.Parameter(typeof(string), "argument");
            try
            {
                return Expression.Lambda<Func<object, string, object>>(
                    Expression.Convert(Expression.Call(Expression.Convert(target, type), method, argument),
                    typeof(object)), target, argument).Compile();
            }
            catch
            {
                return (o, s) => method.Invoke(o, new object[] { s });
            }
        }

        /// <summary>
        /// This empties only the object, bool and float getter caches and the call cache.
        /// </summary>
        public static void Clear()
        {
            Cache<object>.Types.Clear();
            Cache<bool>.Types.Clear();
            Cache<float>.Types.Clear();
            Calls.Clear();
        }
    }

    // Integrates the springs only once per rendered frame.
    // Later passes in the same frame reapply the stored pose instead of stepping again.
    [DefaultExecutionOrder(300)]
    public class WeldariaSecondaryMotion : MonoBehaviour
    {
        class Spring
        {
            public Transform Bone;
            public Vector3 Rest;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Previous;
            public Quaternion Rotation;
            public float Limit;
            public float Omega;
            public float Damping;
            public bool Breast;
            public Vector3 SupportUp;
            public Vector3 SupportRight;
            public Vector3 SupportForward;
            public Vector3 AppliedPosition;
            public Quaternion AppliedRotation;
            public Quaternion PreviousParent;
        }

        readonly List<Spring> springs = new List<Spring>();
        bool initialized;
        int lastFrame = -1;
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
            // This runs only once. Step, StepFull and ResetBreastMotion also call it, so using
            // them before Awake still finds the springs.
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
                // Bones listed by the layout become butt springs even when their names do not
                // match.
                foreach (var bone in layout.ButtDeformBones)
                {
                    if (bone)
                    {
                        deformBones.Add(bone);
                    }
                }
            }
            foreach (var bone in GetComponentsInChildren<Transform>())
            {
                bool breast = bone.name == "Breast.L" || bone.name == "Breast.R";
                bool butt = bone.name == "Butt.L" || bone.name == "Butt.R" || deformBones.Contains(bone);
                // A spring needs a parent, because its rest pose, support axes and target are all
                // expressed in the parent's space.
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
                    // Root axes are stored in the parent's local space. Each step they are rotated
                    // by the parent's current rotation, so they follow the parent.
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
            // Only the first call in a frame integrates. When this is false, every spring
            // reapplies its stored pose.
            bool integrate = lastFrame != Time.frameCount;
            // A long frame is integrated as at most 0.05 s, while the reseed test below still uses
            // the unclamped value.
            float delta = Mathf.Min(performanceDelta, 0.05f);
            // Lengths and limits scale with the root's vertical scale, so the motion keeps its
            // proportions on resized models.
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
                if (delta > 0f)
                {
                    var translation = target - spring.Previous;
                    // The spring reseeds at the target instead of springing across a gap. This
                    // happens on the first step, after a frame longer than 0.15 s (the unclamped
                    // delta), after a target jump of over 1 unit, after a parent turn of over 110°
                    // since the last step, or when the state is not finite.
                    if (lastFrame < 0 || performanceDelta > 0.15f || translation.sqrMagnitude > 1f
                        || Quaternion.Angle(spring.PreviousParent, cachedParentRotation) > 110f
                        || !Finite(spring.Position) || !Finite(spring.Velocity))
                    {
                        spring.Position = target;
                        spring.Velocity = Vector3.zero;
                        spring.Previous = target;
                        translation = Vector3.zero;
                    }
                    // This is the target's velocity carried by the parent. Damping acts on the
                    // velocity relative to it, so steady movement of the body is not damped into a
                    // constant lag.
                    var inherited = translation / delta;
                    const float step = 1f / 200f;
                    // Substeps of at most 1/200 s keep the stiff spring stable. A clamped delta of
                    // 0.05 gives 10 substeps of 0.005 s, and a 0.016 s frame gives 4 substeps of
                    // 0.004 s.
                    int substeps = Mathf.Max(1, Mathf.CeilToInt(delta / step));
                    float innerDelta = delta / substeps;
                    for (int index = 0; index < substeps; index++)
                    {
                        // Across the substeps the target moves linearly from last frame's target
                        // to this one, so each substep chases where the parent was at that moment.
                        var subTarget = Vector3.Lerp(spring.Previous, target, (index + 1f) / substeps);
                        spring.Velocity +=
                            ((subTarget - spring.Position) * spring.Omega * spring.Omega
                             - (spring.Velocity - inherited) * (2f * spring.Damping * spring.Omega)
                             + Vector3.down * (0.35f * scale)) * innerDelta;
                        spring.Position += spring.Velocity * innerDelta;
                        var offset = spring.Position - subTarget;
                        float limit = spring.Limit * scale;
                        // The hard limit is Limit × scale, e.g. 0.022 × 1 = 0.022 units for the
                        // butt bones. The position is pulled back onto that sphere and outward
                        // relative velocity is removed.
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
                // The offset becomes a tilt in degrees. An offset of 0.01 below the rest point at
                // scale 1 gives 0.01 × 180 = 1.8°, clamped to ±4°. Sideways offset gives yaw at
                // 120° per unit, clamped to ±3°.
                float lag = Mathf.Clamp(
                    -Vector3.Dot(offsetWorld, supportUp) / localScale * 180f
                    - Vector3.Dot(offsetWorld, supportForward) / localScale * 80f, -4f, 4f);
                float yaw = Mathf.Clamp(-Vector3.Dot(offsetWorld, supportRight) / localScale * 120f, -3f, 3f);
                spring.Bone.rotation = Quaternion.AngleAxis(yaw, supportForward)
                                     * Quaternion.AngleAxis(lag, supportRight)
                                     * (cachedParentRotation * spring.Rotation);
                spring.AppliedPosition = spring.Bone.localPosition;
                spring.AppliedRotation = spring.Bone.localRotation;
                spring.PreviousParent = cachedParentRotation;
                MaxButtOffset = Mathf.Max(MaxButtOffset, offsetWorld.magnitude);
                MaxButtAngle = Mathf.Max(MaxButtAngle, Quaternion.Angle(spring.Rotation, spring.AppliedRotation));
            }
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
            // With no elapsed time, the bone keeps whatever pose animation gave it this frame, and
            // the stored pose is not updated.
            if (elapsed <= 0f)
            {
                return;
            }
            // Breast springs integrate up to 0.067 s per frame, longer than the 0.05 s used for
            // the other springs.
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
            // At scale 1 the ellipsoid extents are 0.026 sideways and 0.024 outward. Vertically
            // they are 0.028 above the rest point and 0.038 below it.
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
                // The ratio measures the offset in ellipsoid units: 1 is the surface and 0.82 is
                // where soft braking starts. At scale 1, an offset of 0.013 sideways only gives
                // 0.013 / 0.026 = 0.5.
                float ratio = Mathf.Sqrt(sidewaysDistance * sidewaysDistance / (sidewaysLimit * sidewaysLimit)
                                         + upwardDistance * upwardDistance / (verticalLimit * verticalLimit)
                                         + outwardDistance * outwardDistance / (outerLimit * outerLimit));
                if (ratio > 0.82f)
                {
                    // Braking rises from 0 at ratio 0.82 to 1 at ratio 1 and is squared. Ratio
                    // 0.91 gives 0.5² = 0.25, which adds 45 × offset of restoring acceleration.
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
                if (ratio > 1f)
                {
                    // Dividing by the ratio lands exactly on the surface. The ratio is linear in
                    // the offset's length, and the sign of the vertical part, which picks the
                    // lower or upper extent, is kept.
                    offset /= ratio;
                    s.Position = subTarget + offset;
                    // This is the ellipsoid's surface normal, its gradient. Using the distances
                    // from before the division only changes its length, and normalizing removes
                    // that.
                    var outward = (supportRight * (sidewaysDistance / (sidewaysLimit * sidewaysLimit))
                                   + supportUp * (upwardDistance / (verticalLimit * verticalLimit))
                                   + supportForward * (outwardDistance / (outerLimit * outerLimit))).normalized;
                    // Only the outward part of the velocity relative to the parent's motion is
                    // removed, so sliding along the surface or moving back inward continues.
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
            // Speeds are measured relative to the motion the parent drives.
            float relativeSpeed = (s.Velocity - inherited).magnitude;
            MaxSpeed = Mathf.Max(MaxSpeed, relativeSpeed);
            MaxBreastOffset = Mathf.Max(MaxBreastOffset, applied.magnitude);
            MaxBreastSpeed = Mathf.Max(MaxBreastSpeed, relativeSpeed);
            MaxBreastAngle = Mathf.Max(MaxBreastAngle, Quaternion.Angle(s.Rotation, s.AppliedRotation));
        }

        /// <summary>
        /// Breast bones go back to rest and their state restarts from there. lastFrame is left as
        /// it is, so the next step integrates from rest instead of reseeding.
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
            // Position is left where it was, so resetting lastFrame to -1 makes both paths reseed
            // at the target on the next step.
            lastFrame = -1;
        }
    }

    // The body and face body-mask are two submeshes of one mesh. Their required
    // opaque/alpha split uses duplicate vertices; without sharing one normal, the
    // cheek remains a hard clipped seam under same-bone smoothing and specular aliasing.
    public static class WeldariaSkinSeams
    {
        const string Marker = "_ZZZSkinNormalsJoined";

        /// <summary>
        /// Returns the number of normals rewritten, or 0 when the marker child already exists.
        /// </summary>
        public static int Apply(GameObject model)
        {
            // The marker child records that the model was processed. A second call changes
            // nothing, even when the first call joined no normals.
            if (model.transform.Find(Marker))
            {
                return 0;
            }
            int changed = 0;
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!renderer.name.EndsWith("_BodyFace"))
                {
                    continue;
                }
                var source = renderer.sharedMesh;
                var vertices = source.vertices;
                var normals = source.normals;
                if (normals.Length != vertices.Length)
                {
                    continue;
                }
                bool[] skinVertex = new bool[vertices.Length];
                var materials = renderer.sharedMaterials;
                for (int submesh = 0; submesh < source.subMeshCount; submesh++)
                {
                    // The renderer needs at least one shared material per submesh, or this
                    // indexing throws. Only submeshes whose material has _WeldariaSkin above 0.5
                    // take part.
                    if (!materials[submesh] || !materials[submesh].HasProperty("_WeldariaSkin")
                        || materials[submesh].GetFloat("_WeldariaSkin") <= 0.5f)
                    {
                        continue;
                    }
                    foreach (int index in source.GetTriangles(submesh))
                    {
                        skinVertex[index] = true;
                    }
                }
                var groups = new Dictionary<Vector3Int, List<int>>();
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    if (!skinVertex[vertex])
                    {
                        continue;
                    }
                    var point = vertices[vertex];
                    // Positions are quantized to a millionth of a unit, so vertices duplicated
                    // across the split submeshes share a key. Coordinates beyond about ±2147 units
                    // fall outside the int range after scaling.
                    var key = new Vector3Int(
                        Mathf.RoundToInt(point.x * 1000000f),
                        Mathf.RoundToInt(point.y * 1000000f),
                        Mathf.RoundToInt(point.z * 1000000f));
                    if (!groups.TryGetValue(key, out var indices))
                    {
                        indices = new List<int>();
                        groups.Add(key, indices);
                    }
                    indices.Add(vertex);
                }
                foreach (var indices in groups.Values)
                {
                    if (indices.Count < 2)
                    {
                        continue;
                    }
                    var sum = Vector3.zero;
                    foreach (int index in indices)
                    {
                        sum += normals[index];
                    }
                    // Opposing normals cancel out. A near-zero sum has no direction to share, so
                    // that group is left alone.
                    if (sum.sqrMagnitude < 0.001f)
                    {
                        continue;
                    }
                    var normal = sum.normalized;
                    foreach (int index in indices)
                    {
                        // The tolerance leaves out of the count any vertex already within about
                        // 0.26° of the average.
                        if (Vector3.Dot(normals[index], normal) < 0.99999f)
                        {
                            normals[index] = normal;
                            changed++;
                        }
                    }
                }
                if (changed > 0)
                {
                    // The edited normals go on a copy, so the source mesh asset stays unchanged
                    // for any other renderer sharing it.
                    var mesh = Object.Instantiate(source);
                    mesh.name = source.name + "_JoinedSkinNormals";
                    mesh.normals = normals;
                    renderer.sharedMesh = mesh;
                }
            }
            // The marker is inactive, so it contributes nothing at runtime. It is created even
            // when nothing changed.
            var marker = new GameObject(Marker);
            marker.transform.SetParent(model.transform, false);
            marker.SetActive(false);
            return changed;
        }
    }

    // Replaces the atlas of the two black stocking edge layers with copies whose edge pixels
    // are corrected from an embedded patch; on the backing layer the patched pixels are made opaque.
    public static class WeldariaStockingEdge
    {
        static readonly string[] Properties =
            { "_MainTex", "_BaseMap", "_BaseColorMap", "_1st_ShadeMap", "_2nd_ShadeMap" };
        /// <summary>
        /// Corrected atlases are built once and shared by every matching prefab. If one has been
        /// destroyed, Unity's null check makes Apply build a new one.
        /// </summary>
        static Texture2D stocking;
        static Texture2D skin;

        static byte[] Resource(string name)
        {
            // Manifest resource names carry the "ZenreVex." prefix.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ZenreVex." + name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing stocking correction: " + name);
                }
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        static Texture2D Correct(string resource, byte[] patch, Texture original, bool backing)
        {
            // The 2×2 texture is a placeholder that LoadImage resizes to the image. It stays
            // readable so its pixels can be patched.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            if (!texture.LoadImage(Resource(resource), false))
            {
                throw new InvalidOperationException("Invalid stocking source atlas");
            }
            try
            {
                using (var data = new BinaryReader(new MemoryStream(patch)))
                {
                    // Patch layout: a 4-character header, then width, height and count as Int32.
                    // Then come count records, each an Int32 pixel index followed by three RGB
                    // bytes.
                    if (new string(data.ReadChars(4)) != "RSE1")
                    {
                        throw new InvalidOperationException("Invalid stocking patch header");
                    }
                    int width = data.ReadInt32(), height = data.ReadInt32(), count = data.ReadInt32();
                    // The size must be exactly 16 header bytes plus 7 per record, e.g. 3 records
                    // make 37 bytes. Only a 2048×2048 atlas is accepted.
                    if (width != texture.width || height != texture.height || width != 2048 || height != 2048
                        || count < 1 || count > 100000 || patch.Length != 16 + count * 7)
                    {
                        throw new InvalidOperationException("Invalid stocking patch dimensions");
                    }
                    var pixels = texture.GetPixels32();
                    for (int pixel = 0; pixel < count; pixel++)
                    {
                        // The index follows GetPixels32 order, row by row from the bottom-left, so
                        // it runs from 0 to 2048 × 2048 − 1.
                        int index = data.ReadInt32();
                        if (index < 0 || index >= pixels.Length)
                        {
                            throw new InvalidOperationException("Stocking patch index out of bounds");
                        }
                        var color = pixels[index];
                        color.r = data.ReadByte();
                        color.g = data.ReadByte();
                        color.b = data.ReadByte();
                        // Alpha keeps the source value except on the backing layer.
                        if (backing)
                        {
                            color.a = 255;
                        }
                        pixels[index] = color;
                    }
                    texture.SetPixels32(pixels);
                    // Mipmaps are rebuilt from the patched pixels and the texture stays readable,
                    // because Compress needs the pixel data.
                    texture.Apply(true, false);
                }
                texture.name = original.name + "_SkinEdgeCorrected";
                texture.filterMode = original.filterMode;
                texture.wrapMode = original.wrapMode;
                texture.anisoLevel = original.anisoLevel;
                texture.Compress(true);
                // This uploads the texture and makes it non-readable, dropping the CPU copy.
                texture.Apply(false, true);
                return texture;
            }
            catch
            {
                // The half-built texture is destroyed before the error propagates, so a failed
                // load leaves nothing behind.
                Object.Destroy(texture);
                throw;
            }
        }

        public static void Apply(GameObject prefab)
        {
            if (!prefab || !prefab.name.StartsWith("Weldaria_MoonlightWhispers", StringComparison.Ordinal))
            {
                return;
            }
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            var materials = renderers.SelectMany(r => r.sharedMaterials)
                                     .Where(m => m && (m.name == "MoonlightWhispers_Body_19"
                                                       || m.name == "MoonlightWhispers_Body_20")).Distinct().ToArray();
            // Exactly two distinct materials are required. Anything else throws instead of leaving
            // one layer unpatched.
            if (materials.Length != 2)
            {
                throw new InvalidOperationException("Expected the two black stocking edge layers");
            }
            byte[] patch = Resource("MoonlightStockingEdge.patch");
            foreach (var material in materials)
            {
                // The _20 material is the backing layer, which gets the skin atlas with its
                // patched pixels made opaque.
                bool backing = material.name.EndsWith("_20", StringComparison.Ordinal);
                // _MainTex must hold a texture whenever the atlas is not cached yet, because its
                // name and sampling settings are copied.
                var source = material.GetTexture("_MainTex");
                var replacement = backing ? skin : stocking;
                if (!replacement)
                {
                    replacement = Correct(backing
                            ? "MoonlightStockingSkinSource.png" : "MoonlightStockingSource.png",
                        patch, source, backing);
                    if (backing)
                    {
                        skin = replacement;
                    }
                    else
                    {
                        stocking = replacement;
                    }
                }
                foreach (var property in Properties)
                {
                    if (material.HasProperty(property))
                    {
                        // These are shared materials, so every renderer using them gets the
                        // replacement.
                        material.SetTexture(property, replacement);
                    }
                }
            }
        }
    }

}
