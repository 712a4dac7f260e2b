/*
 * Reposes an avatar's 96 wing bones onto a fixed analytic curve, and rewrites part of the body
 * mesh so its ornaments follow the new bone layout. Apply reads each wing bone's pose in model
 * space. Per side, it projects the nine main-chain bones and six hanging branches onto the curve.
 * It then writes the bones parent-first. For ornament vertices it skins them with the old and the
 * new bone palettes, and rebuilds bind-space data so the new skinning lands them at stored rest
 * positions. It also bakes a color mask. A hidden marker child makes repeated Apply calls return
 * early, and the curve and cover tables are computed once in static initializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenreVex
{
    public static class WeldariaReferenceWings
    {
        /// <summary>
        /// Position and Rotation are the authored pose relative to the model root. Target is the
        /// new model-space position, and Turn is the extra rotation applied before Rotation.
        /// </summary>
        private sealed class Pose
        {
            public Transform Bone;
            public Vector3 Position;
            public Vector3 Target;
            public Quaternion Rotation;
            public Quaternion Turn;
        }

        private const string Marker = "_ZZZReferenceWingRest";

        /// <summary>
        /// Main-chain suffixes in root-to-tip order. Their array order defines the arc parameter
        /// along the source path.
        /// </summary>
        private static readonly string[] Main = {
            "01_1", "01_2", "01_3", "02_1", "02_2", "02_3", "03_1", "03_2", "03_3"
        };

        /// <summary>
        /// Arc-length table of the right-side curve. Mirroring x does not change lengths, so it
        /// serves both sides.
        /// </summary>
        private static readonly float[] CurveLengths = Lengths();

        /// <summary>
        /// Counts ancestors up to the scene root. Apply uses it to write parents before children.
        /// </summary>
        private static int Depth(Transform t)
        {
            int depth = 0;
            while (t.parent) { depth++; t = t.parent; }
            return depth;
        }

        /// <summary>
        /// Target curve parameterized by u in 0..1, where u maps to a quarter turn. x grows with
        /// sin, z with 1 - cos, and y rises cubically. side is +1 or -1 and mirrors x only.
        /// </summary>
        private static Vector3 Curve(float u, float side)
        {
            u = Mathf.Clamp01(u);
            float a = u * Mathf.PI * 0.5f;
            return new Vector3(
                side * (0.018f + 0.308f * Mathf.Sin(a)),
                0.934f + 0.046f * u * u * u,
                -0.155f + 0.265f * (1f - Mathf.Cos(a)));
        }

        /// <summary>
        /// Derivative of Curve in x and z only. The y term is dropped so the tangent is horizontal,
        /// which matches SourceTangent and keeps FromToRotation turns about the vertical.
        /// </summary>
        private static Vector3 Tangent(float u, float side)
        {
            float a = Mathf.Clamp01(u) * Mathf.PI * 0.5f;
            return new Vector3(
                side * 0.308f * Mathf.Cos(a),
                0f,
                0.265f * Mathf.Sin(a)).normalized;
        }

        /// <summary>
        /// Projects p onto every polyline segment, clamping to its ends, and returns the arc
        /// parameter of the nearest projection. For example, a point projecting halfway along a
        /// segment spanning arc 0.2 to 0.3 returns 0.25.
        /// </summary>
        private static float Closest(Vector3 p, Vector3[] path, float[] arc)
        {
            float best = float.MaxValue, param = 0f;
            for (int i = 0; i < path.Length - 1; i++)
            {
                Vector3 a = path[i], d = path[i + 1] - a;
                float q = Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude);
                float distance = (p - a - d * q).sqrMagnitude;
                if (distance < best) { best = distance; param = Mathf.Lerp(arc[i], arc[i + 1], q); }
            }
            return param;
        }

        /// <summary>
        /// Picks the segment whose arc range holds u, capped at the last segment, and returns its
        /// direction flattened to the horizontal plane.
        /// </summary>
        private static Vector3 SourceTangent(float u, Vector3[] path, float[] arc)
        {
            int i = 0;
            while (i < path.Length - 2 && u > arc[i + 1]) i++;
            Vector3 d = path[i + 1] - path[i]; d.y = 0f;
            return d.normalized;
        }

        /// <summary>
        /// Per-bone skinning matrices mapping bind-pose mesh space into model-root space. Calling
        /// it before and after bones move gives the old and new palettes.
        /// </summary>
        private static Matrix4x4[] Palette(GameObject model, SkinnedMeshRenderer renderer)
        {
            return renderer.bones.Select((b, i) => model.transform.worldToLocalMatrix * b.localToWorldMatrix *
                renderer.sharedMesh.bindposes[i]).ToArray();
        }

        /// <summary>
        /// Linear blend skinning. It sums up to four palette matrices element by element, weighted,
        /// starting from the all-zero default and skipping zero weights.
        /// </summary>
        private static Matrix4x4 Skin(BoneWeight w, Matrix4x4[] palette)
        {
            var result = default(Matrix4x4);
            int[] bones = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
            float[] weights = { w.weight0, w.weight1, w.weight2, w.weight3 };
            for (int i = 0; i < 4; i++)
            {
                if (weights[i] <= 0f) continue;
                for (int j = 0; j < 16; j++) result[j] += palette[bones[i]][j] * weights[i];
            }
            return result;
        }

        /// <summary>
        /// Samples the curve at u = i/64 for 65 points and accumulates chord lengths. result[64] is
        /// the total length.
        /// </summary>
        private static float[] Lengths()
        {
            float[] result = new float[65];
            Vector3 prev = Curve(0f, 1f);
            for (int i = 1; i < result.Length; i++)
            {
                Vector3 current = Curve(i / 64f, 1f);
                result[i] = result[i - 1] + Vector3.Distance(prev, current);
                prev = current;
            }
            return result;
        }

        /// <summary>
        /// Inverts arc length to a curve point and its parameter u. Distances past either end
        /// continue in a straight line along the end tangent.
        /// </summary>
        private static Vector3 CurveDistance(float distance, float side, out float u)
        {
            if (distance < 0f) { u = 0f; return Curve(0f, side) + Tangent(0f, side) * distance; }
            if (distance > CurveLengths[64])
            { u = 1f; return Curve(1f, side) + Tangent(1f, side) * (distance - CurveLengths[64]); }
            int i = 0;
            while (i < 63 && distance > CurveLengths[i + 1]) i++;
            u = (i + Mathf.InverseLerp(CurveLengths[i], CurveLengths[i + 1], distance)) / 64f;
            return Curve(u, side);
        }

        private static readonly Vector3[] CoverPath = {
            new Vector3(0.01467460f, 0.98585800f, -0.04305930f),
            new Vector3(0.07400000f, 0.97400000f, -0.09900000f),
            new Vector3(0.14200000f, 0.95800000f, -0.12800000f),
            new Vector3(0.20700000f, 0.95800000f, -0.08500000f),
            new Vector3(0.25900000f, 0.98100000f, -0.02400000f),
        };

        /// <summary>
        /// Evaluates a Catmull-Rom spline through the five cover points at 129 samples. End indices
        /// are clamped, so the first and last points serve as their own neighbours. At i = 128, v
        /// is 4, so u = 3 and t = 1, which lands exactly on the last point.
        /// </summary>
        private static Vector3[] SampleCover()
        {
            Vector3[] result = new Vector3[129];
            for (int i = 0; i < result.Length; i++)
            {
                float v = i / 128f * (CoverPath.Length - 1);
                int u = Mathf.Min(CoverPath.Length - 2, (int)v);
                float t = v - u;
                Vector3 p0 = CoverPath[Mathf.Max(0, u - 1)], p1 = CoverPath[u],
                    p2 = CoverPath[u + 1], p3 = CoverPath[Mathf.Min(CoverPath.Length - 1, u + 2)];
                result[i] = 0.5f * (2f * p1 + (-p0 + p2) * t +
                    (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t +
                    (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
            }
            return result;
        }

        private static readonly Vector3[] CoverSamples = SampleCover();

        /// <summary>
        /// Cumulative chord lengths of the spline samples, used as arc length.
        /// </summary>
        private static float[] CoverLengths()
        {
            float[] result = new float[CoverSamples.Length];
            for (int i = 1; i < result.Length; i++)
                result[i] = result[i - 1] + Vector3.Distance(CoverSamples[i - 1], CoverSamples[i]);
            return result;
        }

        private static readonly float[] CoverArc = CoverLengths();

        /// <summary>
        /// Finds the sample segment holding distance, then interpolates position with an unclamped
        /// factor, so distances beyond either end extrapolate. The tangent blends the
        /// central-difference directions at the segment's two ends by the same factor.
        /// </summary>
        private static Vector3 CoverCenter(float distance, out Vector3 tangent)
        {
            int u = 0;
            while (u < CoverSamples.Length - 2 && distance > CoverArc[u + 1]) u++;
            float m = (distance - CoverArc[u]) / (CoverArc[u + 1] - CoverArc[u]);
            Vector3 before = CoverSamples[Mathf.Max(0, u - 1)], after = CoverSamples[Mathf.Min(CoverSamples.Length - 1, u + 2)];
            Vector3 p = CoverSamples[u + 1] - before, pt = p.normalized;
            p = after - CoverSamples[u];
            p = Vector3.Lerp(pt, p.normalized, m);
            tangent = p.normalized;
            return Vector3.LerpUnclamped(CoverSamples[u], CoverSamples[u + 1], m);
        }

        /// <summary>
        /// Maps a point into a frame bent along the cover spline. Left-side points are mirrored to
        /// +x first and mirrored back at the end. Projections onto the fixed axes give t as
        /// distance along the spline, and u and v as offsets. Up is world up with its tangent
        /// component removed. It is twisted toward right by an angle that eases from 0 to 1 radian
        /// as t goes from 0.1 to 0.19.
        /// </summary>
        public static Vector3 MapOrnament(Vector3 p)
        {
            float side = p.x < 0f ? -1f : 1f;
            p.x *= side;
            Vector3 o = new Vector3(0.014674595f, 0.98585800f, -0.043059334f);
            Vector3 xAxis = new Vector3(0.65448740f, 0.018649084f, -0.75584290f);
            Vector3 yAxis = new Vector3(-0.012207713f, 0.99982610f, 0.01409823f);
            Vector3 zAxis = new Vector3(0.75597440f, 0.00000000f, 0.65460120f);
            Vector3 local = p - o;
            float t = Vector3.Dot(local, xAxis), u = Vector3.Dot(local, yAxis), v = Vector3.Dot(local, zAxis);
            Vector3 tangent;
            Vector3 current = CoverCenter(t, out tangent);
            Vector3 up = (Vector3.up - tangent * Vector3.Dot(Vector3.up, tangent)).normalized;
            float twist = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.19f, t));
            Vector3 right = Vector3.Cross(tangent, up).normalized;
            up = (up * Mathf.Cos(twist) + right * Mathf.Sin(twist)).normalized;
            right = Vector3.Cross(tangent, up).normalized;
            Vector3 result = current + up * u + right * v; result.x *= side; return result;
        }

        public static void Apply(GameObject model)
        {
            // The marker child is added only after a full pass, so a model is reposed once.
            if (!model || model.transform.Find(Marker)) return;

            Transform[] bones = model.GetComponentsInChildren<Transform>(true);
            Quaternion rootRotation = model.transform.rotation;
            // ToDictionary throws on duplicate bone names. Positions and rotations are stored
            // relative to the root, so the model's placement in the world does not matter.
            Dictionary<string, Pose> poses = bones
                .Where(t => t.name.StartsWith("Skn_") && t.name.Contains("_WingA_"))
                .ToDictionary(t => t.name, t => new Pose
                {
                    Bone = t,
                    Position = model.transform.InverseTransformPoint(t.position),
                    Rotation = Quaternion.Inverse(rootRotation) * t.rotation
                });
            if (poses.Count != 96) throw new InvalidOperationException("Expected 96 authored wing bones");

            WeldariaLegacyWingLayout legacyLayout = model.GetComponent<WeldariaLegacyWingLayout>();
            // With a legacy layout that has Ornaments set, the mesh rewrite is skipped entirely.
            // The old palette must be captured here, before any bone moves.
            SkinnedMeshRenderer ornamentRenderer = legacyLayout && legacyLayout.Ornaments ? null :
                model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .FirstOrDefault(t => t.name == "SeashadePasSeul_BodyFace");
            Matrix4x4[] oldOrnamentPalette = ornamentRenderer ? Palette(model, ornamentRenderer) : null;

            foreach (string side in new string[] { "L", "R" })
            {
                float sign = side == "L" ? -1f : 1f;
                string prefix = "Skn_" + side + "_WingA_";
                // A missing main-chain bone throws from the dictionary lookup.
                var source = Main.Select(n => poses[prefix + n]).ToArray();
                Vector3[] path = source.Select(p => p.Position).ToArray();
                // Cumulative lengths normalized to 0..1, so arc[0] is 0 and the last entry is 1.
                // This is the same parameter Curve takes.
                float[] arc = new float[path.Length];
                for (int i = 1; i < arc.Length; i++) arc[i] = arc[i - 1] + Vector3.Distance(path[i], path[i - 1]);
                float total = arc[arc.Length - 1];
                for (int i = 1; i < arc.Length; i++) arc[i] /= total;
                for (int i = 0; i < Main.Length; i++)
                {
                    Pose pose = poses[prefix + Main[i]];
                    pose.Turn = Quaternion.FromToRotation(SourceTangent(arc[i], path, arc), Tangent(arc[i], sign));
                    pose.Target = Curve(arc[i], sign);
                }

                // Each branch keeps its offset from the main path, rotated by the local tangent
                // turn. The whole chain is then rigidly rotated so its root-to-tip axis points
                // almost straight down, angled slightly outward. Branch A is angled further out
                // than the others.
                foreach (char branch in new char[] { 'A', 'B', 'C', 'D', 'E', 'F' })
                {
                    string branchPrefix = prefix + "Yu" + branch + "_";
                    // Ordinal name order defines the chain, so its first bone is treated as the
                    // root and its last as the tip.
                    var chain = poses.Values.Where(p => p.Bone.name.StartsWith(branchPrefix))
                        .OrderBy(p => p.Bone.name, StringComparer.Ordinal).ToArray();
                    Vector3 root = chain[0].Position;
                    float arcPosition = Closest(root, path, arc);
                    int segment = 0;
                    while (segment < path.Length - 2 && arcPosition > arc[segment + 1]) segment++;
                    Vector3 pathPoint = Vector3.Lerp(path[segment], path[segment + 1],
                        Mathf.InverseLerp(arc[segment], arc[segment + 1], arcPosition));
                    Quaternion sourceTurn = Quaternion.FromToRotation(
                        SourceTangent(arcPosition, path, arc), Tangent(arcPosition, sign));
                    Vector3 rootTarget = Curve(arcPosition, sign) + sourceTurn * (root - pathPoint);
                    Vector3 currentAxis = chain[chain.Length - 1].Position - root;
                    Vector3 targetAxis = new Vector3(sign * (branch == 'A' ? 0.045f : 0.02f), -0.55f, 0f);
                    Quaternion turn = Quaternion.FromToRotation(currentAxis, targetAxis);
                    foreach (Pose pose in chain)
                    {
                        pose.Turn = turn;
                        pose.Target = rootTarget + turn * (pose.Position - root);
                    }
                }
            }


            // Parents are written first. Writing a parent drags its children, but each child is
            // then set to its own absolute target afterwards.
            foreach (Pose pose in poses.Values.OrderBy(p => Depth(p.Bone)))
                pose.Bone.SetPositionAndRotation(model.transform.TransformPoint(pose.Target),
                    rootRotation * pose.Turn * pose.Rotation);

            if (ornamentRenderer)
            {
                Mesh mesh = ornamentRenderer.sharedMesh;
                Vector3[] vertices = mesh.vertices, normals = mesh.normals;
                Vector4[] tangents = mesh.tangents;
                BoneWeight[] weights = mesh.boneWeights;
                // A missing or mismatched color channel starts as all white, so untouched vertices
                // keep a neutral value.
                Color[] colors = mesh.colors.Length == vertices.Length ? mesh.colors : Enumerable.Repeat(Color.white, vertices.Length).ToArray();
                bool[] include = new bool[vertices.Length];
                // Only vertices used by submeshes with the matched material are rewritten. The
                // material name is compared after removing Unity's instance suffix.
                for (int s = 0; s < ornamentRenderer.sharedMaterials.Length; s++)
                {
                    if (ornamentRenderer.sharedMaterials[s].name.Replace(" (Instance)", "") != "SeashadePasSeul_Body_29")
                        continue;
                    foreach (int i in mesh.GetTriangles(s)) include[i] = true;
                }
                Matrix4x4[] newPalette = Palette(model, ornamentRenderer);
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (!include[i]) continue;
                    // The old skin gives where the vertex sat before the bones moved. The inverse
                    // of the new skin converts stored model-space rest data back into bind space,
                    // so the new bones skin the vertex onto it.
                    Matrix4x4 oldSkin = Skin(weights[i], oldOrnamentPalette);
                    Matrix4x4 newSkin = Skin(weights[i], newPalette);
                    Matrix4x4 inverse = newSkin.inverse;
                    Vector3 old = oldSkin.MultiplyPoint3x4(vertices[i]);
                    Vector3 local;
                    Quaternion rest;
                    // Rest data is looked up by vertex index, so a mesh with a different vertex
                    // layout stops with an exception.
                    if (!WeldariaOrnamentRest.TryGet(i, out local, out rest))
                        throw new InvalidOperationException(
                            "Unexpected swimsuit ornament topology");
                    Vector3 q = new Vector3(Mathf.Abs(old.x), old.y, old.z);
                    Vector3 belt = new Vector3(0.014674595f, 0.98585800f, -0.043059334f);
                    Vector3 beltNormal = new Vector3(0.6544874f, 0.018649084f, -0.7558429f);
                    // Signed distance of the mirrored old position along a fixed plane normal. Red
                    // ramps smoothly from 0 at 0.075 to 1 at 0.125.
                    float depth = Vector3.Dot(q - belt, beltNormal);
                    colors[i].r = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.075f, 0.125f, depth));
                    vertices[i] = inverse.MultiplyPoint3x4(local);
                    // Normals and tangents take the old skinned direction, turned by the stored
                    // rest rotation, then mapped back through the new inverse. Tangent w keeps its
                    // handedness.
                    normals[i] = inverse.MultiplyVector(rest * oldSkin.MultiplyVector(normals[i])).normalized;
                    if (tangents.Length == vertices.Length)
                    {
                        Vector4 tangent = tangents[i];
                        Vector3 converted = inverse.MultiplyVector(rest * oldSkin.MultiplyVector(
                            new Vector3(tangent.x, tangent.y, tangent.z))).normalized;
                        tangents[i] = new Vector4(converted.x, converted.y, converted.z, tangent.w);
                    }
                }
                // Edits go to a copy, so the shared source mesh asset is left unchanged.
                Mesh replacement = UnityEngine.Object.Instantiate(mesh);
                replacement.vertices = vertices; replacement.normals = normals;
                replacement.colors = colors;
                if (tangents.Length == vertices.Length) replacement.tangents = tangents;
                replacement.RecalculateBounds();
                replacement.name = mesh.name + "_ReferenceCovers";
                ornamentRenderer.sharedMesh = replacement;
                WeldariaWingOrnamentFollow.Apply(model, ornamentRenderer);
            }

            WeldariaHeadpiecePalette.Apply(model);
            // Runs after all bones have reached their final poses, so the captured rest pose is
            // the reposed one.
            WeldariaWingRestPose.Capture(model);
            GameObject marker = new GameObject(Marker);
            marker.transform.SetParent(model.transform, false);
            marker.SetActive(false);
            // Doubles the local bounds extents of renderers whose names end in _Wings, keeping
            // their centers. Reposed bones can carry those meshes past their authored bounds.
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.name.EndsWith("_Wings")))
            {
                Bounds bounds = renderer.localBounds;
                bounds.extents *= 2f;
                renderer.localBounds = bounds;
            }
        }
    }
}
