using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace ZenreVex;

/// <summary>
/// While a Weldaria body is worn, the helmet light shines from the model's head rather than from
/// inside it.
/// </summary>
public static class WeldariaLightingControl
{
    private sealed class Held
    {
        public GameObject Model;
        public Transform Head;
        public Vector3 Rest;
    }

    private static readonly Dictionary<PlayerControllerB, Held> held = new();

    public static void Install(Harmony harmony)
    {
        var patch = new HarmonyMethod(typeof(WeldariaLightingControl), nameof(AfterLateUpdate)) { priority = Priority.Low };
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "LateUpdate"), postfix: patch);
    }

    private static void AfterLateUpdate(PlayerControllerB __instance)
    {
        Light light = __instance ? __instance.helmetLight : null;
        if (!light) return;
        WeldariaBody body = __instance.GetComponent<WeldariaBody>();
        GameObject model = body && body.IsActive ? body.replacementModel : null;
        // When the worn model ends or changes, the light first goes back to the local position it
        // had before.
        if (held.TryGetValue(__instance, out Held state) && (!model || state.Model != model))
        {
            light.transform.localPosition = state.Rest;
            held.Remove(__instance);
            state = null;
        }
        if (!model) return;
        if (state == null)
            held[__instance] = state = new Held
            {
                Model = model,
                Head = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "head.x"),
                Rest = light.transform.localPosition
            };
        if (state.Head) light.transform.position = state.Head.position;
    }
}
