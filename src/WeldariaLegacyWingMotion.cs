/*
 * Adds spring-driven secondary swing to the wing bones listed in a WeldariaLegacyWingLayout on the
 * same object. Initialize snaps each bone to its stored rest pose and gives it stiffness values
 * chosen by name. Step advances once per frame, turning the object's smoothed velocity and each
 * parent's rotation change into a target Euler offset. It then integrates a damped spring toward
 * that target in small substeps. Repeat calls in the same frame only rewrite the stored rotations,
 * and large jumps zero the springs.
 */
using System.Linq;
using UnityEngine;
namespace ZenreVex;

[DefaultExecutionOrder(311)]
public sealed class WeldariaLegacyWingMotion : MonoBehaviour
{
    public int JointCount => joints == null ? 0 : joints.Length;
    public float MaxSwing { get; private set; }

    private class Joint
    {
        public Transform Bone;
        public Quaternion Rest, PreviousParent, Applied;
        public Vector3 Offset, Velocity;
        /// <summary>
        /// Limit caps the offset in degrees. Response scales parent angular speed and Travel scales
        /// linear velocity into the target, while Frequency and Damping shape the spring.
        /// </summary>
        public float Limit, Frequency, Response, Damping, Travel;
    }

    private WeldariaLegacyWingLayout layout;
    private Joint[] joints;
    private int lastFrame = -1;
    private Vector3 previousPosition, filteredVelocity;
    private Quaternion previousRotation;
    public void Initialize()
    {
        if (joints != null) return;
        layout = GetComponent<WeldariaLegacyWingLayout>();
        if (!layout) return;
        joints = new Joint[layout.Bones.Length];
        for (int i = 0; i < joints.Length; i++)
        {
            Transform bone = layout.Bones[i];
            // Names containing "Yu" get smaller limits, slower response and less travel. Among the
            // others, names ending "01" are limited to 10° instead of 18°.
            bool tail = bone.name.Contains("Yu");
            // Positions and Rotations are indexed like Bones, so they must be at least as long.
            bone.localPosition = layout.Positions[i];
            bone.localRotation = layout.Rotations[i];
            joints[i] = new Joint {
                Bone = bone, Rest = bone.localRotation, Applied = bone.localRotation,
                PreviousParent = bone.parent.rotation,
                Limit = tail ? 7f : bone.name.EndsWith("01") ? 10f : 18f,
                Frequency = tail ? 7f : 6f,
                Response = tail ? 0.035f : 0.1f,
                Damping = 0.85f,
                Travel = tail ? 4f : 10f
            };
        }
        previousPosition = transform.position;
        previousRotation = transform.rotation;
    }
    public void Step()
    {
        Initialize();
        if (joints == null) return;
        // Positions are reset on every call, including the early-return paths below.
        for (int i = 0; i < joints.Length; i++) joints[i].Bone.localPosition = layout.Positions[i];
        // A second call in the same frame reapplies the stored rotations without advancing the
        // springs.
        if (lastFrame == Time.frameCount)
        {
            foreach (Joint j in joints) j.Bone.localRotation = j.Applied;
            return;
        }
        // lastFrame is -1 before the first step and after OnDisable, which forces the teleport
        // path below.
        bool first = lastFrame < 0;
        lastFrame = Time.frameCount;
        float dt = Mathf.Min(Time.deltaTime, 0.04f);
        // A zero dt, such as a paused game, skips the update after lastFrame is already marked.
        if (dt <= 0f) return;
        Vector3 displacement = transform.position - previousPosition;
        // A move of more than 1.5 units or a turn of more than 80° within one frame counts as a
        // jump.
        bool teleport = first || displacement.sqrMagnitude > 1.5f * 1.5f ||
                        Quaternion.Angle(previousRotation, transform.rotation) > 80f;
        Vector3 velocity = teleport ? Vector3.zero : Vector3.ClampMagnitude(displacement / dt, 4f);
        // At dt = 1/60 the filter moves 1 - e^-0.2 ≈ 18% toward the new velocity each frame.
        filteredVelocity = Vector3.Lerp(filteredVelocity, velocity, 1f - Mathf.Exp(-dt * 12f));
        previousPosition = transform.position;
        previousRotation = transform.rotation;
        MaxSwing = 0f;
        foreach (Joint j in joints)
        {
            Quaternion parent = j.Bone.parent.rotation;
            Quaternion delta = Quaternion.Inverse(j.PreviousParent) * parent;
            // Flipping to w ≥ 0 picks the short way round, so the angle stays within 180°.
            if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            if (float.IsNaN(axis.x) || float.IsInfinity(axis.x)) axis = Vector3.zero;
            Vector3 localVelocity = j.Bone.parent.InverseTransformDirection(filteredVelocity);
            // The target swings opposite the parent's turn rate. For example, a parent turn of 2°
            // in 1/60 s is 120°/s, times 0.1 gives 12°, clamped to the limit. Forward and sideways
            // velocity in parent space add a trailing tilt on top.
            Vector3 target = Vector3.ClampMagnitude((-axis * (angle / dt) * j.Response) +
                new Vector3(localVelocity.z, -localVelocity.x, localVelocity.x) * j.Travel, j.Limit);
            if (teleport) { j.Offset = Vector3.zero; j.Velocity = Vector3.zero; target = Vector3.zero; }
            // Substeps are at most 0.008 s. The 0.04 cap gives 5 substeps, and 1/60 gives 3
            // substeps of about 0.0056 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
            float subDt = dt / steps;
            for (int step = 0; step < steps; step++)
            {
                // Velocity is updated first and then used for position: acceleration is Frequency²
                // times the gap to the target, minus Damping times Frequency times velocity.
                j.Velocity += ((target - j.Offset) * j.Frequency * j.Frequency - j.Velocity * (j.Damping * j.Frequency)) * subDt;
                j.Offset += j.Velocity * subDt;
            }
            j.Offset = Vector3.ClampMagnitude(j.Offset, j.Limit);
            j.Bone.localRotation = j.Rest * Quaternion.Euler(j.Offset);
            j.Applied = j.Bone.localRotation;
            j.PreviousParent = parent;
            MaxSwing = Mathf.Max(MaxSwing, j.Offset.magnitude);
        }
    }
    void OnDisable()
    {
        // The next Step after re-enable is treated as a first step, so the springs restart from
        // rest.
        lastFrame = -1;
        if (joints == null) return;
        foreach (Joint j in joints)
        {
            j.Bone.localRotation = j.Rest;
            j.Applied = j.Rest;
            j.Offset = Vector3.zero;
            j.Velocity = Vector3.zero;
        }
    }
}
