/*
 * Registers a postfix on AvatarUpdater.UpdateModel. For replacement models named Weldaria_, it
 * ensures the wing rest pose, aligns the feet and then the hands to the player's renderer, and
 * steps head tracking, secondary motion and chain motion in that order.
 */
using HarmonyLib;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ZenreVex
{
    public static class WeldariaFootAlignmentPatch
    {
        public static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(AvatarUpdater), "UpdateModel"),
                    postfix: new HarmonyMethod(typeof(WeldariaFootAlignmentPatch),
                                               nameof(AfterPose)));
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the patched instance's fields of
        /// those names.
        /// </summary>
        static void AfterPose(GameObject ___replacement,
                              SkinnedMeshRenderer ___playerModelRenderer)
        {
            // Only acts on replacements whose name starts with "Weldaria_", compared ordinally.
            if (!___replacement ||
                !___replacement.name.StartsWith(
                    "Weldaria_", System.StringComparison.Ordinal)) return;
            ___replacement.GetComponent<WeldariaWingRestPose>()?.Ensure();
            WeldariaFootAlignment align =
                ___replacement.GetComponent<WeldariaFootAlignment>();
            if (!align) align = ___replacement.AddComponent<WeldariaFootAlignment>();
            align.Align(___playerModelRenderer);
            WeldariaHandAlignment hand =
                ___replacement.GetComponent<WeldariaHandAlignment>();
            if (!hand) hand = ___replacement.AddComponent<WeldariaHandAlignment>();
            hand.Align(___playerModelRenderer);
            ___replacement.GetComponent<WeldariaHeadTracking>()?.Step();
            ___replacement.GetComponent<WeldariaSecondaryMotion>()?.Step();
            // WeldariaChainMotion also steps from LateUpdate. Its per-frame guard makes the second
            // call in a frame only reapply the stored pose.
            ___replacement.GetComponent<WeldariaChainMotion>()?.Step();
        }
    }
}
