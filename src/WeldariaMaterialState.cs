/*
 * Prepares a model's skinned materials for rendering. Every skinned renderer is set to four bones
 * per vertex. Each distinct material flagged as both transparent and texture-alpha is configured
 * for alpha blending in queue 3000, with its depth and shadow passes off. All other materials go
 * to the opaque or cutout queue depending on their alpha-test keyword.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace ZenreVex;

public static class WeldariaMaterialState
{
    /// <summary>
    /// Missing properties are skipped, so the same calls work across materials using different
    /// shaders.
    /// </summary>
    private static void Set(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

    /// <summary>Alpha-textured transparent materials get alpha blending; all others use opaque or cutout queues.</summary>
    public static void Apply(GameObject model)
    {
        var visited = new System.Collections.Generic.HashSet<Material>();
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            renderer.quality = SkinQuality.Bone4;
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            foreach (var material in renderer.sharedMaterials)
        {
            // A material shared by several renderers is processed only once.
            if (!material || !visited.Add(material)) continue;
            // Both flags must be present and above 0.5; a missing property sends the material down
            // the opaque path.
            if (material.HasProperty("_SurfaceType") && material.GetFloat("_SurfaceType") > .5f &&
                material.HasProperty("_FlorenceTextureAlpha") && material.GetFloat("_FlorenceTextureAlpha") > .5f)
            {
                Set(material, "_SurfaceType", 1);
                Set(material, "_ZWrite", 0);
                Set(material, "_ZWriteMode", 0);
                Set(material, "_TransparentZWrite", 0);
                Set(material, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                Set(material, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                Set(material, "_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                Set(material, "_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Names starting "SeashadePasSeul_" get the sheer flag and 0.66 opacity, while all
                // other transparent materials get the flag cleared.
                Set(material, "_FlorenceSheer", material.name.StartsWith("SeashadePasSeul_") ? 1 : 0);
                if (material.name.StartsWith("SeashadePasSeul_")) Set(material, "_FlorenceSheerOpacity", .66f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_BLENDMODE_ALPHA");
                material.renderQueue = 3000;
                material.SetOverrideTag("RenderType", "Transparent");
                material.SetShaderPassEnabled("TransparentDepthPrepass", false);
                material.SetShaderPassEnabled("TransparentDepthPostpass", false);
                material.SetShaderPassEnabled("DepthForwardOnly", false);
                material.SetShaderPassEnabled("DepthOnly", false);
                // Disabling the depth and shadow passes leaves transparent parts out of depth and
                // shadow output.
                material.SetShaderPassEnabled("ShadowCaster", false);
            }
            else
            {
                bool cut = material.IsKeywordEnabled("_ALPHATEST_ON");
                // Cutout materials draw at 2450, after opaque materials at 2000.
                material.renderQueue = cut ? 2450 : 2000;
                material.SetOverrideTag("RenderType", cut ? "TransparentCutout" : "Opaque");
            }
            // Both branches end up forward-only, with GBuffer off.
            material.SetShaderPassEnabled("ForwardOnly", true);
            material.SetShaderPassEnabled("GBuffer", false);
        }
    }
}
