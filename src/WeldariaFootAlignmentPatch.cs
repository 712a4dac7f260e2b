/*
 * Registers a postfix on AvatarUpdater.UpdateModel. For replacements whose name starts with
 * Weldaria_ (ordinal match), it ensures the wing rest pose, aligns the feet and then the hands to
 * the player's renderer, and steps head tracking, secondary motion, chain motion and garment fit
 * in that order.
 */
using System;
using BepInEx;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
namespace ZenreVex
{
    public static class WeldariaFootAlignmentPatch
    {
        public static void Install(Harmony h)
        {
            h.Patch(
                AccessTools.Method(typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater), "UpdateModel"),
                postfix: new HarmonyMethod(typeof(WeldariaFootAlignmentPatch), "AfterPose"));
        }
        /// <summary>
        /// Parameters with three leading underscores are filled by Harmony from the patched
        /// instance's fields of those names.
        /// </summary>
        static void AfterPose(GameObject ___replacement, SkinnedMeshRenderer ___playerModelRenderer)
        {
            if (!___replacement || !___replacement.name.StartsWith("Weldaria_", StringComparison.Ordinal)) return;
            ___replacement.GetComponent<WeldariaWingRestPose>()?.Ensure();
            WeldariaFootAlignment alignment = ___replacement.GetComponent<WeldariaFootAlignment>();
            // The alignment components are added on first use, so models do not need to carry
            // them.
            if (!alignment) alignment = ___replacement.AddComponent<WeldariaFootAlignment>();
            alignment.Align(___playerModelRenderer);
            WeldariaHandAlignment hand = ___replacement.GetComponent<WeldariaHandAlignment>();
            if (!hand) hand = ___replacement.AddComponent<WeldariaHandAlignment>();
            hand.Align(___playerModelRenderer);
            ___replacement.GetComponent<WeldariaHeadTracking>()?.Step();
            ___replacement.GetComponent<WeldariaSecondaryMotion>()?.Step();
            ___replacement.GetComponent<WeldariaChainMotion>()?.Step();
            ___replacement.GetComponent<WeldariaGarmentFit>()?.Step();
        }
    }
}
