/*
 * Gives each eligible skinned renderer a child "ZZZ Ink" renderer that shares its bones and draws
 * a black silhouette. Initialize finds or creates these children once, and Build fills each one
 * with a copy of the source mesh and ink copies of the source materials. In the copied mesh,
 * eligible submeshes are merged by matching texture and clip keywords, and triangle winding is
 * made to agree with the vertex normals. Every LateUpdate, Step rebuilds a pair when the source
 * mesh changes and copies visibility, layer, bounds, property block and blend-shape weights.
 * Release destroys the owned mesh and material copies before a rebuild and on destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace ZenreVex;

/// <summary>
/// Draws a black ink silhouette for each eligible skinned renderer through a child renderer
/// that shares the source's bones and mirrors its mesh, visibility and blend shapes.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class WeldariaInkOutline : MonoBehaviour
{
    /// <summary>
    /// Input is the source mesh that the silhouette was built from. Mesh and Materials are copies
    /// owned by this pair and destroyed in Release.
    /// </summary>
    private sealed class Pair
    {
        public SkinnedMeshRenderer Source, Ink;
        public Mesh Input, Mesh;
        public Material[] Materials;
        public MaterialPropertyBlock Block = new();
    }
    private readonly List<Pair> pairs = new List<Pair>();
    void Awake() => Initialize();

    /// <summary>
    /// A material missing one of these properties passes that test. Each material with _SurfaceType
    /// or _FlorenceEyeMode at 0.5 or above is excluded, and names containing "_Face_" need
    /// _WeldariaSkin above 0.5.
    /// </summary>
    private static bool Eligible(Material m)
    {
        return m && (!m.HasProperty("_SurfaceType") || m.GetFloat("_SurfaceType") < .5f) &&
               (!m.HasProperty("_FlorenceEyeMode") || m.GetFloat("_FlorenceEyeMode") < .5f) &&
               (!m.name.Contains("_Face_") || (m.HasProperty("_WeldariaSkin") && m.GetFloat("_WeldariaSkin") > .5f));
    }

    private static bool HasGeometry(SkinnedMeshRenderer r)
    {
        if (!r || !r.sharedMesh) return false;
        Material[] materials = r.sharedMaterials;
        // The loop is bounded by both the submesh count and the material count, so unmatched
        // submeshes or materials are ignored.
        for (int i = 0; i < r.sharedMesh.subMeshCount && i < materials.Length; i++)
        {
            if (Eligible(materials[i]) && r.sharedMesh.GetIndexCount(i) > 0)
                return true;
        }
        return false;
    }

    /// <summary>Create or reuse an ink renderer under each eligible skinned renderer.</summary>
    private void Initialize()
    {
        // Pairs are built only once. If no renderer qualifies, the list stays empty and every Step
        // rescans the children.
        if (pairs.Count > 0) return;
        foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Ink renderers themselves and "_Sheer_" renderers are skipped, so no ink child is
            // given ink of its own.
            if (r.name.StartsWith("ZZZ Ink") || r.name.Contains("_Sheer_") || !HasGeometry(r)) continue;
            var t = r.transform.Find("ZZZ Ink");
            var ink = t ? t.GetComponent<SkinnedMeshRenderer>() : new GameObject("ZZZ Ink").AddComponent<SkinnedMeshRenderer>();
            // The local transform is reset so the ink sits exactly on the source and only the
            // shared bones drive its deformation.
            ink.transform.SetParent(r.transform, false);
            ink.transform.localPosition = Vector3.zero;
            ink.transform.localRotation = Quaternion.identity;
            ink.transform.localScale = Vector3.one;
            ink.bones = r.bones;
            ink.rootBone = r.rootBone;
            ink.updateWhenOffscreen = r.updateWhenOffscreen;
            ink.quality = r.quality;
            ink.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ink.receiveShadows = false;
            ink.lightProbeUsage = LightProbeUsage.Off;
            ink.reflectionProbeUsage = ReflectionProbeUsage.Off;
            var pair = new Pair { Source = r, Ink = ink };
            pairs.Add(pair);
            Build(pair);
        }
    }

    /// <summary>
    /// Copying the source keeps its textures and clip settings. The copy is then switched to ink
    /// mode, drawn with One/Zero blending and written without depth.
    /// </summary>
    private static Material InkMaterial(Material source)
    {
        var m = new Material(source) { name = "ZZZ Black Outline" };
        m.SetFloat("_ZZZInkMode", 1);
        m.SetFloat("_ZZZInkPixels", .65f);
        m.SetFloat("_CullMode", 1);
        if (m.HasProperty("_CullModeForward")) m.SetFloat("_CullModeForward", 1);
        m.SetFloat("_ZWrite", 0);
        m.SetFloat("_ZWriteMode", 0);
        m.SetFloat("_SurfaceType", 0);
        m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // 2499 draws after the 2000 opaque and 2450 cutout queues that WeldariaMaterialState
        // assigns.
        m.renderQueue = 2499;
        m.SetShaderPassEnabled("ForwardOnly", true);
        // Every listed pass except ForwardOnly is disabled, so the ink draws once in forward and
        // adds no depth, shadow or motion output.
        foreach (string p in new[] { "GBuffer", "DepthForwardOnly", "DepthOnly", "ShadowCaster", "MotionVectors", "TransparentDepthPrepass", "TransparentDepthPostpass", "TransparentBackface", "SRPDefaultUnlit", "Outline" })
            m.SetShaderPassEnabled(p, false);
        return m;
    }

    private void Build(Pair p)
    {
        Release(p);
        if (!p.Source.sharedMesh) return;
        p.Input = p.Source.sharedMesh;
        Material[] materials = p.Source.sharedMaterials;
        Vector3[] vertices = p.Input.vertices, normals = p.Input.normals;
        var submeshes = new List<List<int>>();
        var shared = new List<Material>();
        for (int i = 0; i < p.Input.subMeshCount && i < materials.Length; i++)
        {
            if (!Eligible(materials[i])) continue;
            Material material = materials[i];
            int owner = -1;
            // Submeshes sharing the same _MainTex and the same three clip keywords go into one ink
            // submesh. For example, two unclipped submeshes using one texture produce a single
            // submesh with a single ink material.
            for (int j = 0; j < shared.Count; j++)
            {
                if (shared[j].GetTexture("_MainTex") == material.GetTexture("_MainTex") &&
                    shared[j].IsKeywordEnabled("_ALPHATEST_ON") == material.IsKeywordEnabled("_ALPHATEST_ON") &&
                    shared[j].IsKeywordEnabled("_IS_CLIPPING_MODE") == material.IsKeywordEnabled("_IS_CLIPPING_MODE") &&
                    shared[j].IsKeywordEnabled("_IS_CLIPPING_TRANSMODE") == material.IsKeywordEnabled("_IS_CLIPPING_TRANSMODE"))
                { owner = j; break; }
            }
            if (owner < 0) { owner = submeshes.Count; submeshes.Add(new List<int>()); shared.Add(material); }
            int[] triangles = p.Input.GetTriangles(i);
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                Vector3 faceNormal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                Vector3 vertexNormals = normals[a] + normals[b] + normals[c];
                // If the face normal points against the summed vertex normals, swapping b and c
                // flips the winding so the two agree.
                if (Vector3.Dot(faceNormal, vertexNormals) < 0f)
                {
                    int swap = b; b = c; c = swap;
                }
                submeshes[owner].Add(a); submeshes[owner].Add(b); submeshes[owner].Add(c);
            }
        }
        // With nothing eligible, no mesh is made, and Step keeps the renderer off because p.Mesh
        // is null.
        if (submeshes.Count == 0) { p.Ink.enabled = false; return; }
        // Instantiate keeps the vertices, bind poses and blend shapes, so the copy skins like the
        // source. Only its triangle lists are replaced.
        p.Mesh = Object.Instantiate(p.Input);
        p.Mesh.name = p.Input.name + "_InkSilhouette";
        p.Mesh.subMeshCount = submeshes.Count;
        for (int i = 0; i < submeshes.Count; i++) p.Mesh.SetTriangles(submeshes[i], i, false);
        p.Materials = new Material[shared.Count];
        // Ink material i matches merged submesh i, because both lists grow together at the point
        // where owner is assigned.
        for (int i = 0; i < shared.Count; i++) p.Materials[i] = InkMaterial(shared[i]);
        p.Ink.sharedMesh = p.Mesh;
        p.Ink.sharedMaterials = p.Materials;
    }

    private static void Release(Pair p)
    {
        if (p.Mesh) Object.Destroy(p.Mesh);
        if (p.Materials != null) foreach (Material m in p.Materials) if (m) Object.Destroy(m);
        p.Mesh = null;
        p.Materials = null;
    }

    /// <summary>Mirror mesh, visibility, property block and blend shape state each frame.</summary>
    public void Step()
    {
        Initialize();
        foreach (Pair p in pairs)
        {
            if (!p.Source || !p.Ink) continue;
            // The reference comparison catches a mesh swap on the source and rebuilds from the new
            // mesh.
            if (p.Input != p.Source.sharedMesh) Build(p);
            // The ink shows only when a silhouette mesh exists, the source is enabled and active,
            // and the source is not set to shadows-only.
            p.Ink.enabled = p.Mesh && p.Source.enabled && p.Source.gameObject.activeInHierarchy && p.Source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            p.Ink.gameObject.layer = p.Source.gameObject.layer;
            p.Ink.shadowCastingMode = ShadowCastingMode.Off;
            p.Ink.forceRenderingOff = p.Source.forceRenderingOff;
            // Copying the source bounds keeps both renderers culled together.
            p.Ink.localBounds = p.Source.localBounds;
            p.Source.GetPropertyBlock(p.Block);
            p.Ink.SetPropertyBlock(p.Block);
            // Indices line up because the ink mesh is a copy of Input. A weight is written only
            // when it differs from the source.
            if (p.Input)
                for (int i = 0; i < p.Input.blendShapeCount; i++)
                    if (p.Ink.GetBlendShapeWeight(i) != p.Source.GetBlendShapeWeight(i))
                        p.Ink.SetBlendShapeWeight(i, p.Source.GetBlendShapeWeight(i));
        }
    }

    void LateUpdate() => Step();
    /// <summary>
    /// Step turns the renderers back on from source visibility after the component is re-enabled.
    /// </summary>
    void OnDisable() { foreach (Pair p in pairs) if (p.Ink) p.Ink.enabled = false; }
    void OnDestroy() { foreach (Pair p in pairs) Release(p); }
}
