/*
 * Lifts the local player's camera container, first-person arms and visor by a fixed world-space
 * amount while a model replacement is active, and puts them back before the game's own code reads
 * them. Harmony prefixes on the player's Update and LateUpdate undo the shift, and postfixes
 * reapply it, so game logic sees unshifted positions while the frame renders shifted ones.
 * WeldariaCameraHeightOffset holds the per-transform record of what was written.
 * WeldariaHeightBinding on the model object tells the player component when that model is disabled
 * or destroyed.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace ZenreVex
{
    public sealed class WeldariaCameraHeightOffset
    {
        /// <summary>
        /// World-space lift in Unity units, added along world up rather than the target's local up.
        /// </summary>
        public const float AddedHeight = 0.1f;

        /// <summary>
        /// Counts only the shifts recorded by the last Apply that Restore has not yet cleared.
        /// </summary>
        public int ShiftedTransformCount { get { return shifts.Count; } }

        /// <summary>
        /// Undoes every recorded shift and then forgets them all. A transform that was destroyed,
        /// reparented, or whose local position no longer matches what Apply wrote is left alone.
        /// The threshold 1e-10 on the squared distance is a tolerance of about 1e-5 units, so a
        /// position the game has since overwritten is not clobbered with a stale base.
        /// </summary>
        public void Restore()
        {
            foreach (Shift shift in shifts)
            {
                if (shift.Target && shift.Target.parent == shift.Parent &&
                    (shift.Target.localPosition - shift.WrittenLocal).sqrMagnitude < 1e-10f)
                    shift.Target.localPosition = shift.BaseLocal;
            }
            shifts.Clear();
        }

        /// <summary>
        /// Always restores first, so offsets never stack across calls. With active false it leaves
        /// everything unshifted.
        /// </summary>
        public void Apply(bool active, params Transform[] candidates)
        {
            Restore();
            targets.Clear();
            if (!active)
                return;

            // Skips null and duplicate candidates, and any candidate lying below another
            // candidate. Moving the ancestor already carries the child, so shifting both would
            // lift the child twice.
            foreach (Transform candidate in candidates)
            {
                if (!candidate || targets.Contains(candidate))
                    continue;

                bool descendant = false;
                foreach (Transform other in candidates)
                {
                    // IsChildOf is true for the transform itself, so the other != candidate test
                    // stops a candidate from excluding itself.
                    if (other && other != candidate && candidate.IsChildOf(other))
                    {
                        descendant = true;
                        break;
                    }
                }
                if (!descendant)
                    targets.Add(candidate);
            }

            foreach (Transform target in targets)
            {
                Transform parent = target.parent;
                Vector3 before = target.localPosition;
                // Converts the world lift into the parent's local space, so a rotated or scaled
                // parent still yields exactly AddedHeight upward in world space. A parent scaled
                // by 2 gives a local offset of 0.05.
                Vector3 offset = parent ? parent.InverseTransformVector(Vector3.up * AddedHeight) :
                    Vector3.up * AddedHeight;
                // A degenerate parent, such as one with zero scale, can make the inverse produce
                // NaN or infinity. Only the y component is checked, and such a target is skipped
                // without recording a shift.
                if (float.IsNaN(offset.y) || float.IsInfinity(offset.y))
                    continue;

                target.localPosition = before + offset;
                shifts.Add(new Shift
                {
                    Target = target,
                    Parent = parent,
                    BaseLocal = before,
                    WrittenLocal = target.localPosition
                });
            }
        }

        /// <summary>
        /// BaseLocal is the position to restore. WrittenLocal is what Apply wrote and is later
        /// compared to detect outside changes. Parent detects reparenting.
        /// </summary>
        private struct Shift
        {
            public Transform Target;
            public Transform Parent;
            public Vector3 BaseLocal;
            public Vector3 WrittenLocal;
        }

        private readonly List<Shift> shifts = new List<Shift>();
        private readonly List<Transform> targets = new List<Transform>();
    }

    public sealed class WeldariaPlayerHeight : MonoBehaviour
    {
        private readonly WeldariaCameraHeightOffset offset = new WeldariaCameraHeightOffset();
        /// <summary>
        /// Reused every Apply to avoid allocating. It holds camera container, arms, then visor.
        /// </summary>
        private readonly Transform[] targets = new Transform[3];
        /// <summary>
        /// Registry of all attached components, so RestoreAll can undo every offset at once.
        /// OnDestroy removes entries.
        /// </summary>
        private static readonly HashSet<WeldariaPlayerHeight> instances =
            new HashSet<WeldariaPlayerHeight>();
        private PlayerControllerB player;
        private BodyReplacementBase body;
        private GameObject model;

        /// <summary>
        /// Only acts for the locally owned player. It reuses an existing component, restores any
        /// old offset, and rebinds it to the new body and model. A binding is added to the model
        /// each call, so the model's own disable and destroy events reach this instance.
        /// </summary>
        public static void Attach(PlayerControllerB player, BodyReplacementBase body,
            GameObject model)
        {
            if (!player || !player.IsOwner || !body || !model)
                return;
            WeldariaPlayerHeight instance = player.GetComponent<WeldariaPlayerHeight>();
            if (!instance) instance = player.gameObject.AddComponent<WeldariaPlayerHeight>();
            instance.offset.Restore();
            instance.player = player;
            instance.body = body;
            instance.model = model;
            instances.Add(instance);
            WeldariaHeightBinding binding = model.AddComponent<WeldariaHeightBinding>();
            binding.Owner = instance;
            binding.Model = model;
        }

        /// <summary>
        /// Any false link, such as death, free camera, a disabled camera, or an inactive body or
        /// model, makes Apply and Update undo the offset instead of applying it.
        /// </summary>
        private bool IsActive
        {
            get
            {
                return player && player.IsOwner && player.isPlayerControlled &&
                    !player.isPlayerDead && !player.isFreeCamera && player.gameplayCamera &&
                    player.gameplayCamera.enabled && player.gameplayCamera.gameObject.activeInHierarchy &&
                    body && body.isActiveAndEnabled && body.IsActive && model &&
                    model.activeInHierarchy;
            }
        }

        public void Restore()
        {
            offset.Restore();
        }

        public void Apply()
        {
            if (!IsActive)
            {
                offset.Restore();
                return;
            }

            // Falls back to the gameplay camera's own transform when the player has no camera
            // container.
            Transform cameraContainer = player.cameraContainerTransform ? player.cameraContainerTransform :
                player.gameplayCamera.transform;
            targets[0] = cameraContainer;
            targets[1] = player.localArmsTransform;
            targets[2] = player.localVisor;
            offset.Apply(true, targets);
        }

        /// <summary>
        /// Ignores models other than the bound one, so a stale binding from an earlier model cannot
        /// clear the current body. Clearing body and model keeps IsActive false until the next
        /// Attach.
        /// </summary>
        internal void Release(GameObject releasedModel)
        {
            if (model != releasedModel)
                return;
            offset.Restore();
            body = null;
            model = null;
        }

        /// <summary>
        /// Only undoes the offset and keeps the binding. Apply reapplies it on a later frame once
        /// IsActive is true again.
        /// </summary>
        internal void Suspend(GameObject suspendedModel)
        {
            if (model == suspendedModel)
                offset.Restore();
        }

        /// <summary>
        /// Covers frames where the patched postfix does not run or the state turned inactive
        /// between frames.
        /// </summary>
        private void Update()
        {
            if (!IsActive)
                offset.Restore();
        }

        private void OnDisable() { offset.Restore(); }

        private void OnDestroy()
        {
            offset.Restore();
            instances.Remove(this);
        }

        public static void RestoreAll()
        {
            foreach (WeldariaPlayerHeight instance in instances)
            {
                if (instance) instance.offset.Restore();
            }
        }

        /// <summary>
        /// Restore runs as a First-priority prefix so other prefixes on these methods see unshifted
        /// transforms. Apply runs as a postfix after the game has posed the player.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            foreach (string method in new string[] { "Update", "LateUpdate" })
            {
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), method),
                    prefix: new HarmonyMethod(typeof(WeldariaPlayerHeight), "BeforePose") { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(WeldariaPlayerHeight), "AfterPose"));
            }

            // These methods only get the restoring prefix, so death, spawning, teleporting and
            // teardown act on unshifted positions. The next Update or LateUpdate postfix reapplies
            // the offset if still active.
            foreach (string method in new string[] {
                "KillPlayer", "OnDisable", "OnDestroy",
                "SpawnPlayerAnimation", "TeleportPlayer" })
            {
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), method),
                    prefix: new HarmonyMethod(typeof(WeldariaPlayerHeight), "BeforePose") { priority = Priority.First });
            }

            // Catches body removal even when the model binding does not fire first, matching by
            // body rather than by model.
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(WeldariaPlayerHeight), "BeforeBodyRemoved") { priority = Priority.First });
        }

        private static void BeforePose(PlayerControllerB __instance)
        {
            if (__instance) __instance.GetComponent<WeldariaPlayerHeight>()?.Restore();
        }

        private static void AfterPose(PlayerControllerB __instance)
        {
            if (__instance) __instance.GetComponent<WeldariaPlayerHeight>()?.Apply();
        }

        private static void BeforeBodyRemoved(BodyReplacementBase __instance)
        {
            if (!__instance || !__instance.controller) return;
            WeldariaPlayerHeight instance = __instance.controller.GetComponent<WeldariaPlayerHeight>();
            if (instance && instance.body == __instance)
            {
                instance.offset.Restore();
                instance.body = null;
                instance.model = null;
            }
        }
    }

    /// <summary>
    /// Lives on the model object and forwards its lifecycle to the owning player component.
    /// </summary>
    public sealed class WeldariaHeightBinding : MonoBehaviour
    {
        internal WeldariaPlayerHeight Owner;
        internal GameObject Model;

        private void OnDisable() { if (Owner) Owner.Suspend(Model); }
        private void OnDestroy() { if (Owner) Owner.Release(Model); }
    }
}
