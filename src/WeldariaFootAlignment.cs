/*
 * Moves this humanoid model's hip vertically so that its lower sole marker matches the player's
 * lower sole reference. Align caches the bones on the first call and whenever the player renderer
 * changes, taking the reference offsets from markers on this model. Each call then places those
 * offsets in the player's foot bones and shifts the hip by the height difference.
 */
using System.Linq;
using UnityEngine;

namespace ZenreVex
{
    // Anchors against the lowest reference-sole pair.
    public class WeldariaFootAlignment : MonoBehaviour
    {
        public float LastCorrection { get; private set; }
        private Transform hip;
        private Transform leftSole, rightSole, playerLeft, playerRight;
        private Vector3 leftReference, rightReference;
        private SkinnedMeshRenderer source;
        private bool ready;

        public void Align(SkinnedMeshRenderer player)
        {
            if (!player) return;
            // Setup runs again on every call while any required bone is missing.
            if (!ready || source != player)
            {
                source = player;
                Animator animator = GetComponent<Animator>();
                if (!animator || !animator.isHuman) return;
                hip = animator.GetBoneTransform(HumanBodyBones.Hips);
                Transform[] me = GetComponentsInChildren<Transform>(true);
                leftSole = me.FirstOrDefault(t => t.name == "WeldariaSole.L");
                rightSole = me.FirstOrDefault(t => t.name == "WeldariaSole.R");
                Transform le = me.FirstOrDefault(
                    t => t.name == "EmployeeSoleReference.L");
                Transform re = me.FirstOrDefault(
                    t => t.name == "EmployeeSoleReference.R");
                playerLeft = player.bones.FirstOrDefault(t => t.name == "foot.L");
                playerRight = player.bones.FirstOrDefault(t => t.name == "foot.R");
                ready = hip && leftSole && rightSole && le && re &&
                        playerLeft && playerRight;
                if (!ready) return;
                leftReference = le.localPosition;
                rightReference = re.localPosition;
            }

            // Example: player references at y 0.10 and 0.12 and model soles at 0.15 and 0.14 give
            // target 0.10 and current 0.14, so the hip moves down 0.04.
            float target = Mathf.Min(playerLeft.TransformPoint(leftReference).y,
                                     playerRight.TransformPoint(rightReference).y);
            float current = Mathf.Min(leftSole.position.y, rightSole.position.y);
            LastCorrection = target - current;
            // A non-finite result is still stored in LastCorrection, but the hip is left alone.
            if (float.IsNaN(LastCorrection) || float.IsInfinity(LastCorrection))
                return;
            hip.position += Vector3.up * LastCorrection;
        }
    }
}
