/*
 * Reshapes one swimsuit model's wing mesh with a smooth offset field, feeds a face frame to a toon
 * shader each frame, and forces transparent rendering on for game cameras while any hook component
 * exists. Apply skins each wing vertex with the bones' current pose, moves it with MapRestVertex,
 * then un-skins it with the inverse of the same blended matrix, so the edit lines up only for the
 * pose the bones hold when Apply runs. WeldariaTransparentCamera instances share one static
 * reference count, saved-state list and audit set.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using static ZenreVex.Plugin;

namespace ZenreVex;

/// <summary>
/// Apply returns early once the wing mesh carries the _RootAligned suffix, so repeated calls on one
/// model edit the wings once.
/// </summary>
public static class WeldariaSwimsuitWingAlignment {
    /// <summary>
    /// Each entry's x is a distance from the centre plane (|p.x|), in increasing order; y, z and w
    /// are the offsets added to a vertex's x, y and z at that distance, interpolated linearly
    /// between entries.
    /// </summary>
    private static readonly Vector4[] Controls = [
        new(.01f, 0f, -.0065645366f, .005351915f),
        new(.02909091f, 0f, -.003159169f, .010227919f),
        new(.048181817f, 0f, .0043428056f, .010893448f),
        new(.06727273f, 0f, .008962049f, .006466908f),
        new(.086363636f, 0f, .010611727f, -.0019009017f),
        new(.10545455f, 0f, .014325426f, -.00899345f),
        new(.124545455f, 0f, .017820561f, -.022972142f),
        new(.14363636f, 0f, .019141806f, -.025472362f),
        new(.16272727f, 0f, .01978383f, -.0407148f),
        new(.18181819f, 0f, .02030127f, -.05915451f),
        new(.2009091f, 0f, .020278377f, -.06953982f),
        new(.22f, 0f, .020278377f, -.06953982f)
    ];

    /// <summary>
    /// Clamped smoothstep 3x² − 2x³: 0 at or below 0, 1 at or above 1, with zero slope at both ends
    /// so the blend leaves no crease.
    /// </summary>
    private static float Smooth(float x) {
        x = Math.Max(0, Math.Min(1, x));
        return x * x * (3 - 2 * x);
    }
    public static Vector3 MapRestVertex(Vector3 p) {
        var x = Math.Abs(p.x);
        // The search stops at the last pair, so x past .22 uses the final segment and x below .01
        // the first, where the clamped u holds the end values.
        int i = 0;
        while (i < Controls.Length - 2 && x > Controls[i + 1].x) i++;
        var a = Controls[i];
        var b = Controls[i + 1];
        var u = Math.Max(0, Math.Min(1, (x - a.x) / (b.x - a.x)));
        // Full offset applies only where y ≥ .94, |x| ≤ .22 and z ≤ −.18, fading to none at y ≤
        // .72, |x| ≥ .35 or z ≥ .12. Example: (.02, .94, −.2) gives weight 1, i = 0 and u ≈ .524,
        // so y moves by about −.0048 and z by about +.0079.
        var weight = Smooth((p.y - .72f) / .22f) * Smooth((.35f - x) / .13f) * Smooth((.12f - p.z) / .3f);
        var sign = p.x < 0 ? 1f : -1f;
        return new Vector3(p.x + weight * sign * (a.y + (b.y - a.y) * u),
            p.y + weight * (a.z + (b.z - a.z) * u),
            p.z + weight * (a.w + (b.w - a.w) * u));
    }

    /// <summary>
    /// Central-difference derivative of MapRestVertex at p: each column is the mapped point's
    /// change per unit step along that axis, and the fourth row and column stay identity so the
    /// matrix acts as a 3×3 linear map.
    /// </summary>
    private static Matrix4x4 Jacobian(Vector3 p) {
        var matrix = Matrix4x4.identity;
        const float h = .0001f;
        for (int axis = 0; axis < 3; axis++) {
            var delta = Vector3.zero;
            delta[axis] = h;
            var column = (MapRestVertex(p + delta) - MapRestVertex(p - delta)) / (2 * h);
            for (int row = 0; row < 3; row++) matrix[row, axis] = column[row];
        }
        return matrix;
    }

    public static void Apply(GameObject model) {
        if (!model || !model.name.StartsWith("Weldaria_SeashadePasSeul", StringComparison.Ordinal)) return;
        // Single throws when no renderer, or more than one, has this name.
        var skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Single(r => r.name == "SeashadePasSeul_Wings");
        var source = skinned.sharedMesh;
        if (source.name.EndsWith("_RootAligned", StringComparison.Ordinal)) return;
        var vertices = source.vertices;
        var normals = source.normals;
        var tangents = source.tangents;
        var weights = source.boneWeights;
        var bind = source.bindposes;
        // Skinning needs a weight and normal per vertex and a bind pose per bone; tangents are
        // optional and used only when their count matches.
        if (vertices.Length != weights.Length || vertices.Length != normals.Length ||
            skinned.bones.Length != bind.Length)
            throw new InvalidOperationException("Missing swimsuit wing skin data");
        var toRoot = model.transform.worldToLocalMatrix;
        // Per-bone matrices in the model root's local space: bind pose, then the bone's current
        // world transform, then world to root, so MapRestVertex receives root-local points.
        var palette = skinned.bones.Select((bone, i) => toRoot * bone.localToWorldMatrix * bind[i]).ToArray();

        for (int i = 0; i < vertices.Length; i++) {
            var w = weights[i];
            var indices = new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
            var values = new[] { w.weight0, w.weight1, w.weight2, w.weight3 };
            // Linear blend skinning: skin starts as the all-zero matrix and each bone with a
            // positive weight adds its palette matrix scaled by that weight, element by element.
            var skin = default(Matrix4x4);
            for (int k = 0; k < 4; k++) if (values[k] > 0)
                    for (int m = 0; m < 16; m++) skin[m] += palette[indices[k]][m] * values[k];
            var posed = skin.MultiplyPoint3x4(vertices[i]);
            var mapped = MapRestVertex(posed);
            // Vertices the field moves by less than about 1e-7 are kept unchanged, which also
            // skips both matrix inversions for them.
            if ((mapped - posed).sqrMagnitude < 1e-14f) continue;
            var inverse = skin.inverse;
            var mapping = Jacobian(posed);
            // The inverse blended matrix yields a bind-space vertex that the same skinning in the
            // same pose carries onto the mapped point.
            vertices[i] = inverse.MultiplyPoint3x4(mapped);
            var posedNormal = skin.MultiplyVector(normals[i]);
            // Normals go through the inverse transpose of the Jacobian to stay perpendicular to
            // the deformed surface, while tangents go through the Jacobian itself; both pass into
            // pose space and back, and the tangent's w sign is kept.
            normals[i] = inverse.MultiplyVector(mapping.inverse.transpose.MultiplyVector(posedNormal)).normalized;
            if (tangents.Length == vertices.Length) {
                var t = tangents[i];
                var mappedTangent = inverse.MultiplyVector(mapping.MultiplyVector(skin.MultiplyVector(
                    new Vector3(t.x, t.y, t.z)))).normalized;
                tangents[i] = new Vector4(mappedTangent.x, mappedTangent.y, mappedTangent.z, t.w);
            }
        }

        // Edits go into a copy so the shared source mesh stays unchanged; the copy is destroyed if
        // any assignment throws.
        var mesh = UnityEngine.Object.Instantiate(source);
        try {
            mesh.vertices = vertices;
            mesh.normals = normals;
            if (tangents.Length == vertices.Length) mesh.tangents = tangents;
            mesh.RecalculateBounds();
            mesh.name = source.name + "_RootAligned";
            skinned.sharedMesh = mesh;
            // The renderer's local bounds only grow to cover the new mesh.
            var bounds = skinned.localBounds;
            bounds.Encapsulate(mesh.bounds);
            skinned.localBounds = bounds;
        } catch {
            UnityEngine.Object.Destroy(mesh);
            throw;
        }
    }
}
/// <summary>
/// Each late update writes ZZZ_FaceFrame's world position and axes, and its distance to
/// ZZZ_FaceWidth as a half-width, into the face renderer's property block, after scripts with a
/// lower execution order.
/// </summary>
[DefaultExecutionOrder(320)]
public sealed class WeldariaToonFrame : MonoBehaviour {
    private static readonly int Center = Shader.PropertyToID("_ZZZFaceCenter");
    private static readonly int Right = Shader.PropertyToID("_ZZZFaceRight");
    private static readonly int Up = Shader.PropertyToID("_ZZZFaceUp");
    private static readonly int Forward = Shader.PropertyToID("_ZZZFaceForward");
    private static readonly int Width = Shader.PropertyToID("_ZZZFaceHalfWidth");
    private static readonly int Valid = Shader.PropertyToID("_ZZZFaceFrameValid");
    private Transform frame, width;
    private SkinnedMeshRenderer renderer;
    private MaterialPropertyBlock block;
    private void Awake() {
        var all = GetComponentsInChildren<Transform>(true);
        frame = all.FirstOrDefault(t => t.name == "ZZZ_FaceFrame");
        width = all.FirstOrDefault(t => t.name == "ZZZ_FaceWidth");
        renderer = GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .FirstOrDefault(r => r.name.EndsWith("_BodyFace"));
        if (!frame || !width || !renderer) { enabled = false; return; }
        block = new();
        renderer.GetPropertyBlock(block);
        Refresh();
    }
    private void LateUpdate() => Refresh();
    private void Refresh() {
        if (!renderer || !frame || !width) return;
        block ??= new();
        // Reading the current block first keeps other properties already set on the renderer.
        renderer.GetPropertyBlock(block);
        block.SetVector(Center, frame.position);
        block.SetVector(Right, frame.right);
        block.SetVector(Up, frame.up);
        block.SetVector(Forward, frame.forward);
        // The 1e-6 floor keeps the half-width positive when the two transforms coincide.
        block.SetFloat(Width, Mathf.Max(Vector3.Distance(frame.position, width.position), 1e-6f));
        block.SetFloat(Valid, 1f);
        renderer.SetPropertyBlock(block);
    }
}

/// <summary>
/// While any instance exists, each game camera with HD camera data gets custom frame settings with
/// transparent objects and the transparent prepass enabled for each render context, and its
/// previous values are put back when the context ends.
/// </summary>
public sealed class WeldariaTransparentCamera : MonoBehaviour {
    private struct Saved {
        public UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData data;
        public bool custom, transparent, overridden, prepass, prepassOverridden;
    }
    private static readonly System.Collections.Generic.List<Saved> saved = new(8);
    private static readonly System.Collections.Generic.HashSet<int> audited = new();
    private static int active;
    private static bool installed;
    /// <summary>
    /// The first live instance installs the static hooks and the last one to be destroyed removes
    /// them; the count is clamped so it never goes negative.
    /// </summary>
    private void Awake() { if (++active == 1) Install(); }
    private void OnDestroy() {
        active = Mathf.Max(0, active - 1);
        if (active == 0) Uninstall();
    }
    private static void Install() {
        if (installed) return;
        UnityEngine.Rendering.RenderPipelineManager.beginContextRendering += Begin;
        UnityEngine.Rendering.RenderPipelineManager.endContextRendering += End;
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += AuditCamera;
        installed = true;
    }
    private static void Uninstall() {
        // Restore runs before the installed check so saved camera settings come back even when the
        // hooks are already gone.
        Restore();
        if (!installed) return;
        UnityEngine.Rendering.RenderPipelineManager.beginContextRendering -= Begin;
        UnityEngine.Rendering.RenderPipelineManager.endContextRendering -= End;
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= AuditCamera;
        installed = false;
    }
    private static void Begin(UnityEngine.Rendering.ScriptableRenderContext context, System.Collections.Generic.List<Camera> cameras) {
        if (active == 0) return;
        // Restoring first means the values saved below are the camera's own, not ones forced in an
        // earlier context.
        Restore();
        foreach (var camera in cameras) {
            if (!camera || camera.cameraType != CameraType.Game) continue;
            var data = camera.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (!data) continue;
            saved.Add(new() {
                data = data,
                custom = data.customRenderingSettings,
                transparent = data.renderingPathCustomFrameSettings.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects),
                overridden = data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects],
                prepass = data.renderingPathCustomFrameSettings.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass),
                prepassOverridden = data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass]
            });
            data.customRenderingSettings = true;
            data.renderingPathCustomFrameSettings.SetEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects, true);
            data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects] = true;
            data.renderingPathCustomFrameSettings.SetEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass, true);
            data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass] = true;
        }
    }
    private static void End(UnityEngine.Rendering.ScriptableRenderContext context, System.Collections.Generic.List<Camera> cameras)
        => Restore();
    private static void AuditCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera) {
        // The audit set is never cleared, so each game camera is logged once per instance ID.
        if (!camera || camera.cameraType != CameraType.Game || !audited.Add(camera.GetInstanceID())) return;
        var settings = UnityEngine.Rendering.HighDefinition.HDCamera.GetOrCreate(camera).frameSettings;
        UnityEngine.Debug.Log("WELDARIA CAMERA AUDIT " + camera.name +
            " activeHooks=" + active +
            " effectiveTransparent=" + settings.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects) +
            " effectivePrepass=" + settings.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass) +
            " pipeline=" + UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline.name +
            " supportsPrepass=" + ((UnityEngine.Rendering.HighDefinition.HDRenderPipelineAsset)UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline)
                .currentPlatformRenderPipelineSettings.supportTransparentDepthPrepass);
    }
    private static void Restore() {
        foreach (var s in saved) {
            if (!s.data) continue;
            s.data.renderingPathCustomFrameSettings.SetEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects, s.transparent);
            s.data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentObjects] = s.overridden;
            s.data.renderingPathCustomFrameSettings.SetEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass, s.prepass);
            s.data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)UnityEngine.Rendering.HighDefinition.FrameSettingsField.TransparentPrepass] = s.prepassOverridden;
            s.data.customRenderingSettings = s.custom;
        }
        saved.Clear();
    }
}
