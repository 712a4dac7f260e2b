using System.Linq;
using UnityEngine;
namespace ZenreVex;

public static class WeldariaHeightScale
{
    /// <summary>
    /// Sets the layout's world scale to the uniform scale at which the model stands HeightCm tall.
    /// </summary>
    public static void Prepare(GameObject model)
    {
        var layout = model ? model.GetComponent<WeldariaMotionLayout>() : null;
        if (!layout) return;
        Transform root = model.transform;
        Transform[] bones = model.GetComponentsInChildren<Transform>(true);
        Transform left = bones.FirstOrDefault(t => t.name == "WeldariaSole.L");
        Transform right = bones.FirstOrDefault(t => t.name == "WeldariaSole.R");
        var face = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .FirstOrDefault(r => r.name.EndsWith("_BodyFace") && r.sharedMesh);
        if (!left || !right || !face) return;
        // Everything is measured in the root's own space, so the root's current scale does not
        // enter: a second call, or a call on a copy, gives the same value.
        float sole = Mathf.Min(root.InverseTransformPoint(left.position).y, root.InverseTransformPoint(right.position).y);
        Bounds bounds = face.sharedMesh.bounds;
        float top = float.MinValue;
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
            top = Mathf.Max(top, root.InverseTransformPoint(face.transform.TransformPoint(point)).y);
        }
        float height = top - sole;
        if (height > 1e-6f) layout.WorldLocalScale = Vector3.one * (layout.HeightCm / 100f / height);
    }
}
