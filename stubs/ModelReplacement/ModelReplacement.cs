// Stand-in for ModelReplacementAPI (plug-in meow.ModelReplacementAPI): suit registration, the body replacement
// component and its avatar updater. Plain behaviour so the plug-in's bodies are worn and posed here.
// The employee rig is read by bone name (GameHost's rig); a model's humanoid bones come from its Animator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ModelReplacement
{
    // Each frame every player whose suit's name is registered (any casing) wears that body; another suit
    // takes it off again.
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "1.0.0")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        static ModelReplacementAPI() => Engine.Resetting += suits.Clear;

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            if (!typeof(BodyReplacementBase).IsAssignableFrom(bodyReplacementType))
                throw new ArgumentException(bodyReplacementType + " is not a BodyReplacementBase.", nameof(bodyReplacementType));
            suits[suitNameToReplace] = bodyReplacementType;
        }

        void Update()
        {
            var round = StartOfRound.Instance;
            if (!round || round.unlockablesList == null) return;
            var list = round.unlockablesList.unlockables;
            foreach (var player in FindObjectsOfType<PlayerControllerB>())
            {
                int id = player.currentSuitID;
                string name = id >= 0 && id < list.Count ? list[id]?.unlockableName : null;
                Type wanted = null;
                if (name != null) suits.TryGetValue(name, out wanted);
                var body = player.GetComponent<BodyReplacementBase>();
                if (body && body.GetType() != wanted) Destroy(body);
                else if (!body && wanted != null) player.gameObject.AddComponent(wanted);
            }
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        AvatarUpdater avatar;

        // True from the start that builds the model until the body is removed.
        public bool IsActive => avatar != null && replacementModel;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual void AddModelScripts() { }

        protected virtual void Awake() => controller = GetComponent<PlayerControllerB>();

        protected virtual void Start()
        {
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            replacementModel.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
            controller.thisPlayerModel.enabled = false;
            avatar = new AvatarUpdater(controller.thisPlayerModel, replacementModel);
            AddModelScripts();
        }

        protected virtual void LateUpdate()
        {
            if (avatar == null || !replacementModel || !controller) return;
            replacementModel.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
            avatar.UpdateModel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnDestroy()
        {
            avatar = null;
            if (replacementModel) Destroy(replacementModel);
            if (controller && controller.thisPlayerModel) controller.thisPlayerModel.enabled = true;
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    /// <summary>
    /// This stub holds only rootScale; ModelReplacementAPI's own OffsetBuilder also carries a
    /// position offset for the model's root.
    /// </summary>
    public class OffsetBuilder : MonoBehaviour
    {
        public Vector3 rootScale = Vector3.one;
    }

    // Plain posing: the model's hips go to the employee's root bone (spine), as the real updater puts them each
    // frame; each humanoid bone of the model turns by its employee bone's change of world rotation since
    // the updater was built; the model's root takes OffsetBuilder.rootScale.
    public class AvatarUpdater
    {
        protected SkinnedMeshRenderer playerModelRenderer;
        protected GameObject replacement;
        readonly List<(Transform model, Transform employee, Quaternion modelStart, Quaternion employeeStart)> pairs =
            new List<(Transform, Transform, Quaternion, Quaternion)>();
        readonly OffsetBuilder offset;
        readonly Transform hips, employeeRoot;

        public AvatarUpdater(SkinnedMeshRenderer playerModelRenderer, GameObject replacement)
        {
            this.playerModelRenderer = playerModelRenderer;
            this.replacement = replacement;
            offset = replacement.GetComponent<OffsetBuilder>();
            var animator = replacement.GetComponentInChildren<Animator>(true);
            if (!animator || !animator.isHuman) return;
            var employee = new Dictionary<string, Transform>();
            foreach (var b in playerModelRenderer.bones) if (b) employee[b.name] = b;
            foreach (var (bone, name) in Map())
            {
                var m = animator.GetBoneTransform(bone);
                if (m && employee.TryGetValue(name, out var e)) pairs.Add((m, e, m.rotation, e.rotation));
            }
            hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            employee.TryGetValue("spine", out employeeRoot);
        }

        // Parents come before their children, so each bone is set after the bones above it.
        static IEnumerable<(HumanBodyBones, string)> Map()
        {
            yield return (HumanBodyBones.Hips, "spine");
            yield return (HumanBodyBones.Spine, "spine.001");
            yield return (HumanBodyBones.Chest, "spine.002");
            yield return (HumanBodyBones.UpperChest, "spine.003");
            yield return (HumanBodyBones.Neck, "spine.004");
            yield return (HumanBodyBones.Head, "head");
            foreach (var left in new[] { true, false })
            {
                string s = left ? "L" : "R";
                yield return (left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, "thigh." + s);
                yield return (left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, "shin." + s);
                yield return (left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, "foot." + s);
                yield return (left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes, "toe." + s);
                yield return (left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, "shoulder." + s);
                yield return (left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, "arm." + s + "_upper");
                yield return (left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, "arm." + s + "_lower");
                yield return (left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, "hand." + s);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateModel()
        {
            if (!replacement || !playerModelRenderer) return;
            if (offset) replacement.transform.localScale = offset.rootScale;
            if (hips && employeeRoot) hips.position = employeeRoot.position;
            foreach (var (model, employee, modelStart, employeeStart) in pairs)
                if (model && employee) model.rotation = employee.rotation * Quaternion.Inverse(employeeStart) * modelStart;
        }
    }
}
