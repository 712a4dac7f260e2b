using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenreVex;

public static class WeldariaHeadpiecePalette
{
    private static readonly string[] ColorProperties = { "_BaseColor", "_Color" };

    /// <summary>Headpiece materials take the colour of the wings' first material, so the headpiece shows the wing palette.</summary>
    public static void Apply(GameObject model)
    {
        if (!model) return;
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        var wings = renderers.FirstOrDefault(r => r.name.EndsWith("_Wings"));
        Material source = wings ? wings.sharedMaterials.FirstOrDefault() : null;
        if (!source) return;
        var visited = new HashSet<Material>();
        foreach (var material in renderers.SelectMany(r => r.sharedMaterials))
        {
            if (!material || material == source || !material.name.Contains("_Headpiece") || !visited.Add(material)) continue;
            // Each colour is copied only where both materials have it.
            foreach (string property in ColorProperties)
                if (source.HasProperty(property) && material.HasProperty(property))
                    material.SetColor(property, source.GetColor(property));
        }
    }
}
