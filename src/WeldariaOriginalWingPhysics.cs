/*
 * Simulates a character's wing bones as a chain of Unity rigid bodies and joints built from JSON
 * embedded in the assembly, in a private physics scene of its own. Initialize loads the data for
 * whichever of three ids appears in the object's name, spawns one rigid body per entry and a
 * ConfigurableJoint for each linked pair whose child body is not kinematic. Step runs that scene
 * in substeps, clamps each joint's angles to the source ranges and writes the body rotations back
 * to the bones. Body.Applied caches that result, so a second Step in the same frame only reapplies
 * it. ResetPose snaps everything back to rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace ZenreVex;
/// <summary>
/// <para>Runs the source model's native wing rigid bodies and pins along with
/// its configurable joint constraints.</para>
/// </summary>
[DefaultExecutionOrder(311)]
public sealed class WeldariaOriginalWingPhysics : MonoBehaviour
{
    [Serializable]
    public class BodyData { public string name, bone, marker; public int mode, shape, group, mask; public Vector3 size, offset; public Quaternion rotation; public float mass, linearDamping, angularDamping, bounce, friction, unit; }
    [Serializable]
    public class JointData { public string name, marker; public int a, b; public Vector3 positionMin, positionMax, rotationMin, rotationMax, positionSpring, rotationSpring, offset; public Quaternion rotation; public float sourceUnit; }
    [Serializable]
    public class Data { public BodyData[] bodies; public JointData[] joints; }
    static readonly Dictionary<string, Data> sourceData = new();
    /// <summary>
    /// Cached per id in a static dictionary, so every instance with the same id shares one Data
    /// object; an id with no matching resource gives a null stream, which the StreamReader
    /// constructor rejects.
    /// </summary>
    static Data SourceData(string id) { if (sourceData.TryGetValue(id, out var data)) return data; using var stream = typeof(WeldariaOriginalWingPhysics).Assembly.GetManifestResourceStream($"ZenreVex.WingPhysics.{id}.json"); using var reader = new StreamReader(stream); data = JsonUtility.FromJson<Data>(reader.ReadToEnd()); sourceData.Add(id, data); return data; }
    /// <summary>
    /// Wing is true when the bone name contains "WingA_"; only those bones are reset and reapplied
    /// by ApplyPose and ResetPose.
    /// </summary>
    class Body { public BodyData Data; public Transform Bone; public Rigidbody Rb; public Vector3 RestPosition; public Quaternion Rest, Applied; public bool Wing; }
    class Link { public Body A, B; public JointData Data; public Quaternion FrameA, FrameB; }
    WeldariaWingRestPose wingRestPose;
    Body[] bodies;
    Link[] links;
    Scene scene;
    GameObject container;
    PhysicsScene simulation;
    bool initialized;
    /// <summary>
    /// Frame number of the last Step; a repeated call in the same frame reapplies the cached pose
    /// instead of simulating again.
    /// </summary>
    int lastFrame = -1;
    Vector3 previousPosition;
    public int BodyCount => bodies?.Length ?? 0;
    public int JointCount => links?.Length ?? 0;
    public bool Finite { get; private set; } = true;
    public float LargestColliderRadius { get; private set; }
    public float MaxSwing { get; private set; }
    public float LastMilliseconds { get; private set; }
    public float MaxLimitErrorDegrees { get; private set; }
    public void Initialize()
    {
        if (initialized) return;
        // First throws if the object's name contains none of these ids.
        var id = new[] { "FeatheredMurmurs", "MoonlightWhispers", "SeashadePasSeul" }.First(x => name.Contains(x));
        var data = SourceData(id);
        // Bones are looked up by name, and the first transform wins when names repeat; a body
        // naming an absent bone throws KeyNotFoundException.
        var bones = GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
        wingRestPose = GetComponent<WeldariaWingRestPose>();
        wingRestPose?.RestorePositions();
        scene = SceneManager.CreateScene("Weldaria original wings " + GetInstanceID(), new CreateSceneParameters(LocalPhysicsMode.Physics3D));
        simulation = scene.GetPhysicsScene();
        container = new GameObject("Wing source rigid bodies");
        SceneManager.MoveGameObjectToScene(container, scene);
        bodies = new Body[data.bodies.Length];
        for (var i = 0; i < bodies.Length; i++)
        {
            var d = data.bodies[i];
            var bone = bones[d.bone];
            var go = new GameObject(d.bone);
            go.transform.SetParent(container.transform);
            go.transform.SetPositionAndRotation(bone.TransformPoint(d.offset), bone.rotation * d.rotation);
            // Sizes from the source are scaled by the per-body unit and by the absolute x of this
            // object's world scale.
            var scale = d.unit * Mathf.Abs(transform.lossyScale.x);
            var size = d.size * scale;
            LargestColliderRadius = Mathf.Max(LargestColliderRadius, size.x);
            if (d.shape == 0) go.AddComponent<SphereCollider>().radius = Mathf.Max(size.x, 1e-5f);
            else if (d.shape == 1) go.AddComponent<BoxCollider>().size = new Vector3(size.x, size.z, size.y) * 2;
            else { var c = go.AddComponent<CapsuleCollider>(); c.direction = 2; c.radius = Mathf.Max(size.x, 1e-5f); c.height = Mathf.Max(size.y + size.x * 2, c.radius * 2); }
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = d.mass;
            rb.drag = Damping(d.linearDamping);
            rb.angularDrag = Damping(d.angularDamping);
            // Mode 0 bodies are kinematic pins that follow their bones, and every other mode is
            // simulated.
            rb.isKinematic = d.mode == 0;
            rb.useGravity = false;
            rb.detectCollisions = false;
            rb.solverIterations = 12;
            rb.solverVelocityIterations = 8;
            rb.maxAngularVelocity = 30;
            bodies[i] = new Body { Data = d, Bone = bone, Rb = rb, RestPosition = bone.localPosition, Rest = bone.localRotation, Applied = bone.localRotation, Wing = d.bone.Contains("WingA_") };
        }
        // Joints with a negative b are dropped; links whose child is kinematic are kept but get no
        // ConfigurableJoint, and Step skips them.
        links = data.joints.Where(d => d.b >= 0).Select(d =>
        {
            var bodyA = bodies[d.a];
            var bodyB = bodies[d.b];
            var p = bodyB.Bone.TransformPoint(d.offset);
            var q = bodyB.Bone.rotation * d.rotation;
            // FrameA and FrameB hold the joint frame relative to each body, so Step can rebuild
            // the relative rotation later.
            var link = new Link { Data = d, A = bodyA, B = bodyB, FrameA = Quaternion.Inverse(bodyA.Rb.rotation) * q, FrameB = Quaternion.Inverse(bodyB.Rb.rotation) * q };
            if (bodyB.Data.mode == 0) return link;
            var joint = bodyB.Rb.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = bodyA.Rb;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = bodyB.Rb.transform.InverseTransformPoint(p);
            joint.connectedAnchor = bodyA.Rb.transform.InverseTransformPoint(p);
            joint.axis = link.FrameB * Vector3.right;
            joint.secondaryAxis = link.FrameB * Vector3.forward;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = Motion(d.rotationMin.x, d.rotationMax.x);
            joint.angularYMotion = Motion(d.rotationMin.y, d.rotationMax.y);
            joint.angularZMotion = Motion(d.rotationMin.z, d.rotationMax.z);
            // The X limits are swapped and negated because Step reads angles with the opposite
            // sign.
            joint.lowAngularXLimit = new SoftJointLimit { limit = -d.rotationMax.x * Mathf.Rad2Deg };
            joint.highAngularXLimit = new SoftJointLimit { limit = -d.rotationMin.x * Mathf.Rad2Deg };
            // Y and Z take one symmetric limit from the larger magnitude, so an uneven source
            // range is only enforced by the clamp in Step.
            joint.angularYLimit = new SoftJointLimit { limit = Mathf.Max(Mathf.Abs(d.rotationMin.y), Mathf.Abs(d.rotationMax.y)) * Mathf.Rad2Deg };
            joint.angularZLimit = new SoftJointLimit { limit = Mathf.Max(Mathf.Abs(d.rotationMin.z), Mathf.Abs(d.rotationMax.z)) * Mathf.Rad2Deg };
            joint.enableCollision = false;
            joint.enablePreprocessing = false;
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = .001f;
            joint.projectionAngle = 1;
            return link;
        }).ToArray();
        initialized = true;
        previousPosition = transform.position;
        ResetPose();
    }
    static ConfigurableJointMotion Motion(float lo, float hi) => Mathf.Abs(lo) + Mathf.Abs(hi) < 1e-7f ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
    /// <summary>
    /// Turns a per-step damping fraction into a drag rate: 0.5 gives -ln(0.5) ≈ 0.693, and 1 is
    /// held at 1e-6, giving about 13.8.
    /// </summary>
    static float Damping(float source) => -Mathf.Log(Mathf.Max(1e-6f, 1 - Mathf.Clamp01(source)));
    /// <summary>
    /// Maps Euler angles in 0..360 to -180..180, so 270 becomes -90.
    /// </summary>
    static float Signed(float value) => value > 180 ? value - 360 : value;
    public void Step(bool reset, float dt)
    {
        Initialize();
        if (!isActiveAndEnabled) return;
        wingRestPose?.RestorePositions();
        // A jump of more than 1.5 units (2.25 squared), a frame longer than 0.15 s, or an explicit
        // request resets the pose rather than simulating through it.
        if (reset || (transform.position - previousPosition).sqrMagnitude > 2.25f || Time.deltaTime > .15f) { ResetPose(); previousPosition = transform.position; lastFrame = Time.frameCount; return; }
        if (lastFrame == Time.frameCount) { ApplyPose(); return; }
        lastFrame = Time.frameCount;
        previousPosition = transform.position;
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        // Wing bones go back to rest before the pins are placed, so pins under them follow the
        // rest pose and not last frame's result.
        foreach (var b in bodies) if (b.Wing) b.Bone.localRotation = b.Rest;
        foreach (var b in bodies) if (b.Data.mode == 0) { b.Rb.position = b.Bone.TransformPoint(b.Data.offset); b.Rb.rotation = b.Bone.rotation * b.Data.rotation; }
        // dt is capped at 1/30 s and split into steps of at most 1/120 s: dt 0.02 gives ceil(2.4)
        // = 3 steps of about 0.00667 s.
        var substeps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Min(dt, .033333335f) * 120));
        var fixedStep = Mathf.Min(dt, .033333335f) / substeps;
        for (var s = 0; s < substeps; s++)
        {
            // Gravity is applied by hand, scaled by body size, because useGravity is off.
            foreach (var b in bodies) if (b.Data.mode != 0) b.Rb.AddForce(Physics.gravity * (b.Data.unit * Mathf.Abs(transform.lossyScale.x) / .08f), ForceMode.Acceleration);
            simulation.Simulate(fixedStep);
            foreach (var l in links) if (l.B.Data.mode != 0)
            {
                var frame = l.A.Rb.rotation * l.FrameA;
                var e = (Quaternion.Inverse(frame) * l.B.Rb.rotation * l.FrameB).eulerAngles;
                // Euler x, z, y are negated and reordered into the source's x, y, z axes before
                // comparing with its radian limits.
                var angle = new Vector3(-Signed(e.x), -Signed(e.z), -Signed(e.y)) * Mathf.Deg2Rad;
                var clamped = new Vector3(Mathf.Clamp(angle.x, l.Data.rotationMin.x, l.Data.rotationMax.x), Mathf.Clamp(angle.y, l.Data.rotationMin.y, l.Data.rotationMax.y), Mathf.Clamp(angle.z, l.Data.rotationMin.z, l.Data.rotationMax.z));
                // Only rotation is corrected; the rotation is rebuilt from the clamped angles by
                // the inverse of the reading above.
                if ((angle - clamped).sqrMagnitude > 1e-10f) l.B.Rb.rotation = frame * Quaternion.Euler(-clamped.x * Mathf.Rad2Deg, -clamped.z * Mathf.Rad2Deg, -clamped.y * Mathf.Rad2Deg) * Quaternion.Inverse(l.FrameB);
            }
        }
        MaxSwing = 0; MaxLimitErrorDegrees = 0;
        foreach (var b in bodies) if (b.Data.mode != 0)
        {
            // Every simulated body drives its bone's world rotation, with the body's own rotation
            // offset removed.
            b.Bone.rotation = b.Rb.rotation * Quaternion.Inverse(b.Data.rotation);
            b.Applied = b.Bone.localRotation;
            MaxSwing = Mathf.Max(MaxSwing, Quaternion.Angle(b.Rest, b.Applied));
            var q = b.Applied;
            // A NaN or infinite result clears Finite for good and resets the pose; the early
            // return leaves LastMilliseconds unchanged.
            if (float.IsNaN(q.x) || float.IsInfinity(q.x)) { Finite = false; ResetPose(); return; }
        }
        // Measures how far each joint still sits outside its range after the solver and the clamp,
        // in degrees.
        foreach (var l in links) if (l.B.Data.mode != 0)
        {
            var e = (Quaternion.Inverse(l.A.Rb.rotation * l.FrameA) * l.B.Rb.rotation * l.FrameB).eulerAngles;
            var angle = new Vector3(-Signed(e.x), -Signed(e.z), -Signed(e.y)) * Mathf.Deg2Rad;
            var clamped = new Vector3(Mathf.Clamp(angle.x, l.Data.rotationMin.x, l.Data.rotationMax.x), Mathf.Clamp(angle.y, l.Data.rotationMin.y, l.Data.rotationMax.y), Mathf.Clamp(angle.z, l.Data.rotationMin.z, l.Data.rotationMax.z));
            MaxLimitErrorDegrees = Mathf.Max(MaxLimitErrorDegrees, (angle - clamped).magnitude * Mathf.Rad2Deg);
        }
        // Mode 2 bodies take their rotation from physics, but their position is pinned back to the
        // bone.
        foreach (var b in bodies) if (b.Data.mode == 2) b.Rb.position = b.Bone.TransformPoint(b.Data.offset);
        LastMilliseconds = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000d / System.Diagnostics.Stopwatch.Frequency);
    }
    void ApplyPose() { foreach (var b in bodies) if (b.Wing) b.Bone.localRotation = b.Applied; }
    public void ResetPose()
    {
        if (bodies == null) return;
        foreach (var b in bodies) if (b.Wing) { b.Bone.localPosition = b.RestPosition; b.Bone.localRotation = b.Rest; b.Applied = b.Rest; }
        // Every body is snapped to its bone, and only non-kinematic bodies have their velocities
        // cleared.
        foreach (var b in bodies) { b.Rb.position = b.Bone.TransformPoint(b.Data.offset); b.Rb.rotation = b.Bone.rotation * b.Data.rotation; if (!b.Rb.isKinematic) { b.Rb.velocity = Vector3.zero; b.Rb.angularVelocity = Vector3.zero; } }
        MaxSwing = 0;
    }
    void OnEnable() { if (initialized) ResetPose(); }
    void OnDisable() { if (initialized) ResetPose(); }
    void OnDestroy()
    {
        if (container) Destroy(container);
        // The private physics scene is unloaded along with the component.
        if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
    }
}
