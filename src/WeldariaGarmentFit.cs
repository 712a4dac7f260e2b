/*
 * Drives garment blend shapes from how far the left thigh has swung from its starting pose. Awake
 * caches the hip and left leg bones, records the initial thigh-to-knee direction, and collects
 * every matching blend shape on active child renderers. Each LateUpdate then writes one shared
 * weight to all of them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace ZenreVex
{
    [DefaultExecutionOrder(330)]
    public class WeldariaGarmentFit : MonoBehaviour
    {
        readonly List<Shape> shapes = new List<Shape>();
        Transform hip, thigh, knee;
        Vector3 reference;
        struct Shape { public SkinnedMeshRenderer Renderer; public int Index; }
        void Awake()
        {
            Animator animator = GetComponent<Animator>();
            if (!animator || !animator.isHuman) return;
            hip = animator.GetBoneTransform(HumanBodyBones.Hips);
            thigh = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            knee = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            if (!hip || !thigh || !knee) return;
            reference = Direction();
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!renderer.sharedMesh) continue;
                for (int i = 0; i < renderer.sharedMesh.blendShapeCount; i++)
                {
                    if (!renderer.sharedMesh.GetBlendShapeName(i).EndsWith("WeldariaFit_LeftHip")) continue;
                    shapes.Add(new Shape { Renderer = renderer, Index = i });
                }
            }
        }
        Vector3 Direction()
        {
            // The direction is measured in hip space, so turning the whole body does not change
            // the angle; only leg movement relative to the hip does.
            return hip.InverseTransformDirection(knee.position - thigh.position).normalized;
        }
        void LateUpdate() => Step();
        public void Step()
        {
            if (!hip || !thigh || !knee) return;
            float angle = Vector3.Angle(reference, Direction());
            // Angles of 60 degrees or less give 0, and 105 or more give 100, with a smooth ease in
            // between. For example, 82.5 degrees maps to 0.5 and a weight of 50.
            float weight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(60f, 105f, angle)) * 100f;
            foreach (Shape shape in shapes) shape.Renderer.SetBlendShapeWeight(shape.Index, weight);
        }
    }
}
