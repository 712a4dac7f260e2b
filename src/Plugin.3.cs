using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;

namespace ZenreVex
{
    /// <summary>
    /// Runs after the default execution order so the springs read bone poses that animation has
    /// already written this frame.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public class WeldariaSecondaryMotion : MonoBehaviour
    {
        /// <summary>
        /// Rest and Rotation hold the bind-time local pose. Position, Velocity and Previous are in
        /// world space. AppliedPosition and AppliedRotation cache the last written local pose so
        /// repeat calls in one frame can restore it without simulating again.
        /// </summary>
        class Spring { public Transform Bone; public Vector3 Rest, Position, Velocity, Previous; public Quaternion Rotation; public float Limit, Omega, Damping; public bool Breast; public Vector3 SupportUp, SupportRight, SupportForward; public Vector3 AppliedPosition; public Quaternion AppliedRotation; public Quaternion PreviousParent; }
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
        void Awake() { Initialize(); }

        void Initialize()
        {
            // Setup runs again only when no springs were found, so a hierarchy that had no
            // matching bones yet is scanned again on the next Step.
            if (initialized && springs.Count > 0) return;
            initialized = true;
            springs.Clear(); lastFrame = -1; BreastSpringCount = 0; ButtSpringCount = 0;
            var layout = GetComponent<WeldariaMotionLayout>();
            var deformBones = new HashSet<Transform>();
            if (layout) foreach (var t in layout.ButtDeformBones) if (t) deformBones.Add(t);
            foreach (var t in GetComponentsInChildren<Transform>())
            {
                bool breast = t.name == "Breast.L" || t.name == "Breast.R";
                // Butt springs come from the fixed bone names plus any deform bones the layout
                // lists. The HashSet keeps a bone listed twice from getting two springs.
                bool butt = t.name == "Butt.L" || t.name == "Butt.R" || deformBones.Contains(t);
                if ((breast || butt) && t.parent)
                {
                    var s = new Spring { Bone = t, Rest = t.localPosition, Rotation = t.localRotation,
                        Position = t.position, Previous = t.position, Limit = breast ? .038f : .022f,
                        Omega = breast ? 8.8f : 10.5f, Damping = breast ? .36f : .4f, Breast = breast,
                        AppliedPosition = t.localPosition, AppliedRotation = t.localRotation, PreviousParent = t.parent.rotation };
                    if (breast) BreastSpringCount++; else ButtSpringCount++;
                    // The character's up, right and forward axes are stored in parent space at
                    // setup, so they follow the parent bone and the limits stay tied to the body
                    // rather than to the world.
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
            // Step can run more than once per frame, from LateUpdate and from outside callers.
            // Only the first call integrates; later calls just rewrite the stored pose, so
            // animation overwriting the bone between calls cannot double the motion.
            bool firstPass = lastFrame != Time.frameCount;
            // Capping dt at 0.05 s limits how far one hitch can push the spring.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            float scale = Mathf.Abs(transform.lossyScale.y);
            if (firstPass) { MaxSpeed = 0; MaxBreastOffset = 0; MaxBreastSpeed = 0; MaxBreastAngle = 0; MaxButtOffset = 0; MaxButtAngle = 0; }
            foreach (var s in springs)
            {
                if (!s.Bone || !s.Bone.parent) continue;
                if (s.Breast) { StepBreast(s, firstPass, Mathf.Max(scale, .001f)); continue; }
                if (!firstPass) { s.Bone.localPosition = s.AppliedPosition; s.Bone.localRotation = s.AppliedRotation; continue; }
                var target = s.Bone.parent.TransformPoint(s.Rest);
                if (dt > 0)
                {
                    var delta = target - s.Previous;
                    // The spring snaps to rest and drops its velocity on the first frame, on
                    // frames longer than 0.15 s, on jumps over 1 unit, on parent turns over 110
                    // degrees, and on NaN or infinite state. This keeps teleports and respawns
                    // from launching the bone.
                    if (lastFrame < 0 || Time.deltaTime > .15f || delta.sqrMagnitude > 1f ||
                        Quaternion.Angle(s.PreviousParent, s.Bone.parent.rotation) > 110f || !Finite(s.Position) || !Finite(s.Velocity)) { s.Position = target; s.Velocity = Vector3.zero; s.Previous = target; delta = Vector3.zero; }
                    var targetVelocity = delta / dt;
                    // Substeps are at most 5 ms long. For example, dt 0.05 gives 10 steps of 0.005
                    // s, and dt 0.016 gives 4 steps of 0.004 s. The target is interpolated along
                    // the frame's path for each substep.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(dt / .005f));
                    float h = dt / steps;
                    for (int q = 0; q < steps; q++)
                    {
                        var sub = Vector3.Lerp(s.Previous, target, (q + 1f) / steps);
                        // This is a damped spring toward the moving target. Damping acts on
                        // velocity relative to the target, so steady motion of the body adds no
                        // drag. It also carries a small sag scaled by the model's height.
                        s.Velocity += ((sub - s.Position) * s.Omega * s.Omega - (s.Velocity - targetVelocity) * (2f * s.Damping * s.Omega) + Vector3.down * (.35f * scale)) * h;
                        s.Position += s.Velocity * h;
                        var offset = s.Position - sub;
                        float limit = s.Limit * scale;
                        // Offset is clamped to a sphere of radius Limit times scale, 0.022 at unit
                        // scale. Only the velocity part moving further outward is removed, so the
                        // bone can slide along the boundary.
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
                var parent = s.Bone.parent;
                var offsetNow = s.Position - target;
                var up = parent.TransformDirection(s.SupportUp).normalized;
                var right = parent.TransformDirection(s.SupportRight).normalized;
                var forward = parent.TransformDirection(s.SupportForward).normalized;
                s.Bone.localPosition = parent.InverseTransformPoint(s.Position);
                float denominator = Mathf.Max(scale, .001f);
                // Offset is turned into a small tilt. For example, a 0.01 drop along up at scale 1
                // gives +1.8 degrees of pitch. Pitch is clamped to 4 degrees and roll to 3
                // degrees.
                float pitch = Mathf.Clamp(-Vector3.Dot(offsetNow, up) / denominator * 180f -
                    Vector3.Dot(offsetNow, forward) / denominator * 80f, -4f, 4f);
                float roll = Mathf.Clamp(-Vector3.Dot(offsetNow, right) / denominator * 120f, -3f, 3f);
                s.Bone.rotation = Quaternion.AngleAxis(roll, forward) * Quaternion.AngleAxis(pitch, right) * (parent.rotation * s.Rotation);
                s.AppliedPosition = s.Bone.localPosition; s.AppliedRotation = s.Bone.localRotation; s.PreviousParent = parent.rotation;
                MaxButtOffset = Mathf.Max(MaxButtOffset, offsetNow.magnitude);
                MaxButtAngle = Mathf.Max(MaxButtAngle, Quaternion.Angle(s.Rotation, s.AppliedRotation));
            }
            lastFrame = Time.frameCount;
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        void StepBreast(Spring s, bool integrate, float scale)
        {
            if (!integrate) { s.Bone.localPosition = s.AppliedPosition; s.Bone.localRotation = s.AppliedRotation; return; }
            var dt = Time.deltaTime;
            if (dt <= 0) return;
            // The time step is capped at 0.067 s, with substeps of at most 5 ms. Target velocity
            // is capped at 10 units per second so a snap of the parent does not fling the breast.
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
            var targetVelocity = Vector3.ClampMagnitude(delta / fixedDt, 10f);
            float lateralLimit = .026f * scale, forwardLimit = .024f * scale;
            int steps = Mathf.Max(1, Mathf.CeilToInt(fixedDt / .005f));
            float h = fixedDt / steps;
            for (int q = 0; q < steps; q++)
            {
                var sub = Vector3.Lerp(s.Previous, target, (q + 1f) / steps);
                var displacement = sub - s.Position;
                var relativeVelocity = s.Velocity - targetVelocity;
                // Separate stiffness and damping per support axis.
                var springAcceleration = up * (Vector3.Dot(displacement, up) * 8.8f * 8.8f - Vector3.Dot(relativeVelocity, up) * (2f * .36f * 8.8f)) +
                    right * (Vector3.Dot(displacement, right) * 9.5f * 9.5f - Vector3.Dot(relativeVelocity, right) * (2f * .38f * 9.5f)) +
                    forward * (Vector3.Dot(displacement, forward) * 10.3f * 10.3f - Vector3.Dot(relativeVelocity, forward) * (2f * .43f * 10.3f));
                // A light sag along the body's own down, not world down, so lying down does not
                // pull the breast sideways.
                var gravity = -up * (.1f * scale);
                var airDrag = -targetVelocity * .18f;
                var acceleration = springAcceleration + gravity + airDrag;
                // Teardrop limits: the lower shell gets additional depth
                // while the upper shell stays compact.
                var offset = s.Position - sub;
                float lateral = Vector3.Dot(offset, right);
                float vertical = Vector3.Dot(offset, up);
                float fore = Vector3.Dot(offset, forward);
                float verticalLimit = (vertical < 0 ? .038f : .028f) * scale;
                // Normalized ellipsoid distance: 1 is on the boundary. The half-axes are 0.026
                // sideways, 0.024 forward, and 0.028 up or 0.038 down, all times scale.
                float normalized = Mathf.Sqrt(lateral * lateral / (lateralLimit * lateralLimit) +
                    vertical * vertical / (verticalLimit * verticalLimit) + fore * fore / (forwardLimit * forwardLimit));
                // A soft wall starts at 0.82 of the boundary. Its strength rises quadratically to
                // full at 1.0, so hits ease in rather than stop hard.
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
                // Past the boundary the offset is pulled back onto the ellipsoid. The normal is
                // the ellipsoid gradient, so only the outward velocity along the surface normal is
                // removed.
                if (normalized > 1f)
                {
                    offset /= normalized;
                    s.Position = sub + offset;
                    var normal = (right * (lateral / (lateralLimit * lateralLimit)) +
                        up * (vertical / (verticalLimit * verticalLimit)) +
                        forward * (fore / (forwardLimit * forwardLimit))).normalized;
                    float into = Vector3.Dot(s.Velocity - targetVelocity, normal);
                    if (into > 0) s.Velocity -= normal * into;
                }
                // Speed relative to the target is capped at 0.85 times scale each substep to keep
                // fast body motion from building up energy.
                s.Velocity = targetVelocity + Vector3.ClampMagnitude(s.Velocity - targetVelocity, .85f * scale);
            }
            s.Previous = target; s.PreviousParent = parent.rotation;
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
        /// Puts the breast bones back at bind pose and clears their velocity and peak stats. Butt
        /// springs are left untouched.
        /// </summary>
        public void ResetBreastMotion()
        {
            Initialize();
            foreach (var s in springs) if (s.Breast && s.Bone)
            {
                s.Bone.localPosition = s.Rest; s.Bone.localRotation = s.Rotation;
                s.AppliedPosition = s.Rest; s.AppliedRotation = s.Rotation;
                s.Position = s.Bone.position; s.Previous = s.Position; s.Velocity = Vector3.zero; s.PreviousParent = s.Bone.parent.rotation;
            }
            MaxBreastOffset = 0; MaxBreastSpeed = 0; MaxBreastAngle = 0;
        }

        void OnDisable()
        {
            // Restores the bind pose so a disabled component leaves no leftover offset. Setting
            // lastFrame to -1 makes the next Step re-snap every spring.
            foreach (var s in springs) if (s.Bone)
            {
                s.Bone.localPosition = s.Rest; s.Bone.localRotation = s.Rotation;
                s.AppliedPosition = s.Rest; s.AppliedRotation = s.Rotation; s.Velocity = Vector3.zero;
            }
            lastFrame = -1;
        }
    }

    public static class WeldariaSkinSeams
    {
        /// <summary>
        /// This hidden child marks a model as processed, so calling Apply again returns 0 without
        /// averaging twice.
        /// </summary>
        const string Marker = "_ZZZSkinNormalsJoined";

        public static int Apply(GameObject model)
        {
            if (model.transform.Find(Marker)) return 0; int joined = 0;
            foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r.name.EndsWith("_BodyFace")) continue;
                var m = r.sharedMesh;
                var vertices = m.vertices;
                var normals = m.normals;
                if (normals.Length != vertices.Length) continue;
                var skin = new bool[vertices.Length];
                var materials = r.sharedMaterials;
                // Only vertices used by submeshes whose material has _WeldariaSkin above 0.5 take
                // part, so seams against cloth keep their hard edges.
                for (int i = 0; i < m.subMeshCount; i++)
                    if (materials[i] && materials[i].HasProperty("_WeldariaSkin") && materials[i].GetFloat("_WeldariaSkin") > .5f)
                        foreach (int v in m.GetTriangles(i)) skin[v] = true;
                var groups = new Dictionary<Vector3Int, List<int>>();
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (!skin[i]) continue;
                    var p = vertices[i];
                    // Vertices are grouped by position rounded to micrometres, so split copies at
                    // a UV or material seam fall in one group despite tiny float differences.
                    var key = new Vector3Int(Mathf.RoundToInt(p.x * 1000000), Mathf.RoundToInt(p.y * 1000000), Mathf.RoundToInt(p.z * 1000000));
                    List<int> group; if (!groups.TryGetValue(key, out group)) groups.Add(key, group = new List<int>()); group.Add(i);
                }
                foreach (var group in groups.Values) if (group.Count >= 2)
                {
                    var sum = Vector3.zero; foreach (int i in group) sum += normals[i];
                    // A group whose normals nearly cancel, such as the two faces of a thin fold,
                    // is left alone because it has no usable average.
                    if (sum.sqrMagnitude < .001f) continue;
                    var average = sum.normalized;
                    foreach (int i in group) if (Vector3.Dot(normals[i], average) < .99999f) { normals[i] = average; joined++; }
                }
                // A copy of the mesh gets the new normals, so the shared mesh asset used by other
                // instances is not changed.
                if (joined > 0) { var copy = UnityEngine.Object.Instantiate(m); copy.name = m.name + "_JoinedSkinNormals"; copy.normals = normals; r.sharedMesh = copy; }
            }
            var marker = new GameObject(Marker); marker.transform.SetParent(model.transform, false); marker.SetActive(false);
            return joined;
        }
    }

    public static class WeldariaStockingEdge
    {
        static readonly string[] Properties = { "_MainTex", "_BaseMap", "_BaseColorMap", "_1st_ShadeMap", "_2nd_ShadeMap" };
        /// <summary>
        /// The corrected textures are cached for the process and reused by every prefab this is
        /// applied to.
        /// </summary>
        static Texture2D stocking, skin;

        static byte[] Resource(string name)
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ZenreVex." + name))
            {
                if (stream == null) throw new InvalidOperationException("Missing stocking correction: " + name);
                using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
            }
        }

        static Texture2D Correct(string resource, byte[] patch, Texture original, bool backing)
        {
            // The texture is decoded with mipmaps in linear-off (sRGB) mode. The patch is applied
            // before compression so the edited colours end up in every mip level.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            if (!texture.LoadImage(Resource(resource), false)) throw new InvalidOperationException("Invalid stocking source atlas");
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(patch)))
                {
                    // Patch layout: the 4-character tag, then width, height and count as Int32,
                    // for 16 bytes of header. Each of the count records that follow is 7 bytes: an
                    // Int32 pixel index and R, G, B bytes.
                    if (new string(reader.ReadChars(4)) != "RSE1") throw new InvalidOperationException("Invalid stocking patch header");
                    int width = reader.ReadInt32(), height = reader.ReadInt32(), count = reader.ReadInt32();
                    // The exact length check rejects truncated or padded patches before any pixel
                    // is written.
                    if (width != texture.width || height != texture.height || width != 2048 || height != 2048 ||
                        count < 1 || count > 100000 || patch.Length != 16 + count * 7)
                        throw new InvalidOperationException("Invalid stocking patch dimensions");
                    var pixels = texture.GetPixels32();
                    for (int i = 0; i < count; i++)
                    {
                        int p = reader.ReadInt32();
                        if (p < 0 || p >= pixels.Length) throw new InvalidOperationException("Stocking patch index out of bounds");
                        var c = pixels[p];
                        c.r = reader.ReadByte(); c.g = reader.ReadByte(); c.b = reader.ReadByte();
                        // Records keep the source alpha, except on the backing layer, which is
                        // forced opaque.
                        if (backing) c.a = 255;
                        pixels[p] = c;
                    }
                    texture.SetPixels32(pixels); texture.Apply(true, false);
                }
                texture.name = original.name + "_SkinEdgeCorrected";
                texture.filterMode = original.filterMode; texture.wrapMode = original.wrapMode; texture.anisoLevel = original.anisoLevel;
                // Compressing and then applying with makeNoLongerReadable drops the CPU copy of
                // the pixels to save memory. After this the texture can no longer be read or
                // patched.
                texture.Compress(true); texture.Apply(false, true);
                return texture;
            }
            catch { UnityEngine.Object.Destroy(texture); throw; }
        }

        public static void Apply(GameObject prefab)
        {
            if (!prefab || !prefab.name.StartsWith("Weldaria_MoonlightWhispers", StringComparison.Ordinal)) return;
            var materials = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .Where(m => m && (m.name == "MoonlightWhispers_Body_19" || m.name == "MoonlightWhispers_Body_20")).Distinct().ToArray();
            // Both layers must be present. Material 19 gets the stocking texture and material 20
            // the skin backing.
            if (materials.Length != 2) throw new InvalidOperationException("Expected the two black stocking edge layers");
            var patch = Resource("MoonlightStockingEdge.patch");
            foreach (var material in materials)
            {
                bool backing = material.name.EndsWith("_20", StringComparison.Ordinal);
                var source = material.GetTexture("_MainTex");
                var replacement = backing ? skin : stocking;
                if (!replacement) replacement = Correct(backing ? "MoonlightStockingSkinSource.png" : "MoonlightStockingSource.png", patch, source, backing);
                if (backing) skin = replacement; else stocking = replacement;
                // The replacement is set on every colour and shade slot the shader has, so every
                // lit or shaded pass shows the corrected edge.
                foreach (var property in Properties) if (material.HasProperty(property)) material.SetTexture(property, replacement);
            }
        }
    }
}
