/*
 * Stores the wing chain's local positions and rotations on the model and puts them back early in
 * the component's life. Capture collects the matching transforms and their values, and Awake
 * restores them. The first Ensure restores again and resets the reference pose of
 * WeldariaChainMotion. Later Ensure calls reset positions only.
 */
using System.Linq;
using UnityEngine;
namespace ZenreVex;

// Capture the exact authored local wing chain.
// Multiple transforms can share a sibling slot, so restoration is by transform identity and
// must never reorder the hierarchy.
[DefaultExecutionOrder(-10000)]
public sealed class WeldariaWingRestPose : MonoBehaviour
{
    public Transform[] Bones;
    public Vector3[] Positions;
    public Quaternion[] Rotations;
    /// <summary>
    /// Set by the first Ensure; afterwards Ensure skips the full restore and the reference reset.
    /// </summary>
    bool ready;

    public static void Capture(GameObject model)
    {
        var pose = model.GetComponent<WeldariaWingRestPose>();
        // Reuses an existing component so repeated captures overwrite rather than stack.
        if (!pose) pose = model.AddComponent<WeldariaWingRestPose>();
        pose.Bones = model.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith("Skn_") && t.name.Contains("_WingA_")).ToArray();
        pose.Positions = pose.Bones.Select(t => t.localPosition).ToArray();
        pose.Rotations = pose.Bones.Select(t => t.localRotation).ToArray();
    }
    void Awake() { Restore(); }
    void Start() { Ensure(); }

    public void Ensure()
    {
        if (ready)
        {
            RestorePositions();
            return;
        }
        Restore();
        var motion = GetComponent<WeldariaChainMotion>();
        if (motion)
            motion.ResetReferencePose();
        ready = true;
    }

    public void RestorePositions()
    {
        // Missing or mismatched arrays leave the bones untouched; destroyed bones are skipped.
        if (Bones == null || Positions == null || Bones.Length != Positions.Length) return;
        for (int i = 0; i < Bones.Length; i++)
            if (Bones[i] && Bones[i].localPosition != Positions[i])
                Bones[i].localPosition = Positions[i];
    }

    public void Restore()
    {
        if (Bones == null || Positions == null || Rotations == null
            || Bones.Length != Positions.Length || Bones.Length != Rotations.Length) return;
        for (int i = 0; i < Bones.Length; i++)
            if (Bones[i]) { Bones[i].localPosition = Positions[i]; Bones[i].localRotation = Rotations[i]; }
    }
}
