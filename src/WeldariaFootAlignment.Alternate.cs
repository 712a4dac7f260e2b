/*
 * Moves a humanoid model's hips up or down so its lower sole marker sits at the height the
 * player's feet give for matching reference points. Align looks up bones and markers once per
 * player renderer and caches them. Each call then measures the vertical gap and shifts the hip by
 * it. While any bone or marker is missing, nothing moves and the lookup repeats on the next call.
 */
using System.Linq;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
namespace ZenreVex
{
    public class WeldariaFootAlignment : MonoBehaviour
    {
        Transform hip, leftSole, rightSole, playerLeft, playerRight;
        Vector3 leftReference, rightReference;
        SkinnedMeshRenderer source;
        bool ready;
        public float LastCorrection { get; private set; }
        public void Align(SkinnedMeshRenderer player)
        {
            if (!player) return;
            if (!ready || source != player)
            {
                source = player;
                Animator animator = GetComponent<Animator>();
                if (!animator || !animator.isHuman) return;
                hip = animator.GetBoneTransform(HumanBodyBones.Hips);
                Transform[] transform = GetComponentsInChildren<Transform>(true);
                leftSole = transform.FirstOrDefault(t => t.name == "WeldariaSole.L");
                rightSole = transform.FirstOrDefault(t => t.name == "WeldariaSole.R");
                Transform weldariaLeft = transform.FirstOrDefault(t => t.name == "EmployeeSoleReference.L");
                Transform weldariaRight = transform.FirstOrDefault(t => t.name == "EmployeeSoleReference.R");
                playerLeft = player.bones.FirstOrDefault(t => t.name == "foot.L");
                playerRight = player.bones.FirstOrDefault(t => t.name == "foot.R");
                ready = hip && leftSole && rightSole && weldariaLeft && weldariaRight && playerLeft && playerRight;
                if (!ready) return;
                // These local offsets are later applied in the player's foot-bone space. For
                // example, an offset of (0, -0.08, 0) under an unrotated, unscaled foot at y 1.0
                // gives a player sole height of 0.92.
                leftReference = weldariaLeft.localPosition;
                rightReference = weldariaRight.localPosition;
            }
            float playerSole = Mathf.Min(
                playerLeft.TransformPoint(leftReference).y,
                playerRight.TransformPoint(rightReference).y);
            float weldariaSole = Mathf.Min(leftSole.position.y, rightSole.position.y);
            // A positive value raises the model. For example, a player sole of 0.92 and a model
            // sole of 0.90 lift the hip by 0.02.
            LastCorrection = playerSole - weldariaSole;
            if (float.IsNaN(LastCorrection) || float.IsInfinity(LastCorrection)) return;
            hip.position += Vector3.up * LastCorrection;
        }
    }
}
