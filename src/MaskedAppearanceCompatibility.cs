using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ZenreVex;

/// <summary>
/// A masked enemy wearing a Weldaria suit shows that suit's model in place of its own body.
/// </summary>
public static class MaskedAppearanceCompatibility
{
    public static void Install(Harmony harmony)
    {
        var patch = new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(AfterSetSuit));
        harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "SetSuit", new[] { typeof(int) }), postfix: patch);
    }

    /// <summary>"Weldaria Moonlight Whispers" is worn as the prefab "Weldaria_MoonlightWhispers".</summary>
    private static string Asset(string name) => "Weldaria_" + name.Substring("Weldaria".Length).Replace(" ", "");

    private static void AfterSetSuit(MaskedPlayerEnemy __instance, int suitId)
    {
        if (!__instance) return;
        var suits = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList?.unlockables : null;
        string suit = suits != null && suitId >= 0 && suitId < suits.Count ? suits[suitId]?.unlockableName : null;
        string name = ZenreVexAvailability.Names.FirstOrDefault(n => string.Equals(n, suit, StringComparison.OrdinalIgnoreCase));
        string wanted = name == null ? null : Asset(name);
        bool shown = false;
        foreach (string asset in ZenreVexAvailability.Names.Select(Asset))
        {
            Transform copy = __instance.transform.Find(asset);
            if (!copy) continue;
            if (asset == wanted) { shown = true; continue; }
            // The copy is detached at once, so the enemy never holds two copies while the destroy
            // waits for the end of the frame.
            copy.gameObject.SetActive(false);
            copy.SetParent(null, false);
            UnityEngine.Object.Destroy(copy.gameObject);
        }
        if (wanted != null && !shown)
        {
            var prefab = Plugin.Bundle ? Plugin.Bundle.LoadAsset<GameObject>(wanted) : null;
            if (prefab)
            {
                GameObject model = UnityEngine.Object.Instantiate(prefab);
                model.name = wanted;
                model.transform.SetParent(__instance.transform, false);
                // Prepared as a worn body is.
                WeldariaMaterialState.Apply(model);
                WeldariaMotionLayout.ApplyWorldScale(model);
                shown = true;
            }
        }
        foreach (Renderer renderer in new Renderer[] { __instance.rendererLOD0, __instance.rendererLOD1, __instance.rendererLOD2 })
            if (renderer) renderer.enabled = !shown;
    }
}
