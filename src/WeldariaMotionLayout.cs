/*
 * Holds per-model motion data (world scale, height, skirt controls and deform bones) and a helper
 * that prepares height scale before applying that world scale.
 */
using UnityEngine;
namespace ZenreVex;
public sealed class WeldariaMotionLayout : MonoBehaviour
{
    /// <summary>Prepares the model's scale, then applies the layout's world scale when every axis is positive.</summary>
    public static void ApplyWorldScale(GameObject model)
    {
        // Prepare runs first and even when no layout or no valid scale is found.
        WeldariaHeightScale.Prepare(model);
        var layout = model.GetComponent<WeldariaMotionLayout>();
        if (layout && layout.WorldLocalScale.x > 0f && layout.WorldLocalScale.y > 0f && layout.WorldLocalScale.z > 0f)
            model.transform.localScale = layout.WorldLocalScale;
    }

    public Vector3 WorldLocalScale = Vector3.one;
    public float HeightCm = 143f;
    [System.Serializable]
    public class SkirtControl
    {
        public Transform Bone, Anchor;
        public Vector3 LocalTip;
        public int Depth;
    }
    public SkirtControl[] SkirtControls = new SkirtControl[0];
    public Transform[] ButtDeformBones = new Transform[0];
}
