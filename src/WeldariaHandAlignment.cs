/*
 * Bends a humanoid model's arms so each upper and lower arm points along the matching segment of
 * the player's skinned arm, while keeping the hands' world orientation. Align builds the left and
 * right bone sets once per player renderer. On every call it aims the upper arm before the lower
 * arm, because turning the upper arm moves the elbow and wrist positions that the second aim
 * reads. An arm with any missing bone is skipped, and the other arm still aligns.
 */
using System.Linq;
using UnityEngine;
namespace ZenreVex
{
    public class WeldariaHandAlignment : MonoBehaviour
    {
        Arm[] arms;
        SkinnedMeshRenderer source;
        public void Align(SkinnedMeshRenderer player)
        {
            if (!player) return;
            if (arms == null || source != player)
            {
                Animator animator = GetComponent<Animator>();
                if (!animator || !animator.isHuman) return;
                source = player;
                arms = new Arm[2];
                for (int index = 0; index < 2; index++)
                {
                    bool left = index == 0;
                    string side = left ? "L" : "R";
                    arms[index] = new Arm
                    {
                        Upper = animator.GetBoneTransform(left
                            ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm),
                        Lower = animator.GetBoneTransform(left
                            ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm),
                        Hand = animator.GetBoneTransform(left
                            ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand),
                        PlayerUpper = player.bones.FirstOrDefault(t => t.name == "arm." + side + "_upper"),
                        PlayerLower = player.bones.FirstOrDefault(t => t.name == "arm." + side + "_lower"),
                        PlayerHand = player.bones.FirstOrDefault(t => t.name == "hand." + side)
                    };
                }
            }
            foreach (Arm arm in arms)
            {
                if (!arm.Upper || !arm.Lower || !arm.Hand ||
                    !arm.PlayerUpper || !arm.PlayerLower || !arm.PlayerHand) continue;
                // Rotating the parent bones would carry the hand with them, so its world rotation
                // is saved here and restored after both aims.
                Quaternion hand = arm.Hand.rotation;
                Aim(arm.Upper, arm.Lower,
                    arm.PlayerLower.position - arm.PlayerUpper.position);
                Aim(arm.Lower, arm.Hand,
                    arm.PlayerHand.position - arm.PlayerLower.position);
                arm.Hand.rotation = hand;
            }
        }
        static void Aim(Transform joint, Transform end, Vector3 direction)
        {
            Vector3 from = end.position - joint.position;
            // Near-zero vectors have no usable direction, so they are skipped. A squared length of
            // 1e-8 corresponds to a length of 0.0001.
            if (from.sqrMagnitude <= 1e-8f || direction.sqrMagnitude <= 1e-8f) return;
            // Pre-multiplying applies the shortest-arc swing in world space, turning the current
            // bone vector onto the target direction.
            joint.rotation = Quaternion.FromToRotation(from, direction) * joint.rotation;
        }
        class Arm
        {
            public Transform Upper, Lower, Hand;
            public Transform PlayerUpper, PlayerLower, PlayerHand;
        }
    }
}
