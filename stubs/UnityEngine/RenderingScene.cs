// Stand-in for the Unity engine (UnityEngine): cameras, lights, the humanoid Animator and colliders.
// Plain data; colliders take part in no physics here.
// Stand-in only: Animator.humanBones, the humanoid bone map (pairs of HumanBodyBones and Transform) that an
// avatar would give in Unity; the asset-bundle loader fills it and Instantiate copies it with the tree.
using System;

namespace UnityEngine
{
    public enum CameraType { Game = 1 }

    public class Camera : Behaviour
    {
        public CameraType cameraType { get; } = CameraType.Game;
    }

    public class Light : Behaviour { }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, UpperChest, LastBone
    }

    [Serializable]
    public sealed class HumanBoneBinding
    {
        public HumanBodyBones bone;
        public Transform transform;
    }

    public class Animator : Behaviour
    {
        public HumanBoneBinding[] humanBones = new HumanBoneBinding[0];

        public bool isHuman => humanBones != null && humanBones.Length > 0;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException(humanBoneId + " is not a bone.");
            if (!isHuman) { Debug.LogError(name + " has no humanoid bones."); return null; }
            foreach (var b in humanBones)
                if (b != null && b.bone == humanBoneId) return b.transform ? b.transform : null;
            return null;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }
}
