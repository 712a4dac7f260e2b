/*
 * Turns off body-contact cloth adjustments on a model: it destroys the _WeldariaBodyContact_
 * colliders, sets the contact count shader value to zero, and zeroes the left-hip fit blend
 * shapes.
 */
using UnityEngine;

namespace ZenreVex
{
    internal static class WeldariaClothingDisabled
    {
        internal static void Apply(GameObject model)
        {
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
                if (collider.name.StartsWith("_WeldariaBodyContact_"))
                {
                    // Disabled first because Destroy only takes effect at the end of the frame.
                    collider.enabled = false;
                    Object.Destroy(collider);
                }

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            int contactCountId = Shader.PropertyToID("_WeldariaContactCount");
            foreach (SkinnedMeshRenderer renderer in
                     model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Reads the existing block so other per-renderer overrides are kept.
                renderer.GetPropertyBlock(block);
                block.SetFloat(contactCountId, 0f);
                renderer.SetPropertyBlock(block);
                if (renderer.sharedMesh)
                    for (int index = 0; index < renderer.sharedMesh.blendShapeCount; index++)
                        if (renderer.sharedMesh.GetBlendShapeName(index).
                                EndsWith("WeldariaFit_LeftHip"))
                            renderer.SetBlendShapeWeight(index, 0f);
            }
        }
    }
}
