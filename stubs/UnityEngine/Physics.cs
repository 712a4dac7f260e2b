// Stand-in for the Unity engine (UnityEngine): rigid bodies, configurable joints and physics scenes.
// Plain behaviour so the plug-in's code runs here: PhysicsScene.Simulate integrates forces, velocity
// and drag of its scene's bodies, then turns each body held by a joint with locked linear motion
// about its joint point, so it swings like a pendulum. No collisions, no angular limits.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// This stub's ForceMode has no VelocityChange, which Unity's enum has (value 2); here every
    /// mode other than Force and Acceleration is handled as an impulse divided by mass.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum JointProjectionMode { PositionAndRotation = 1 }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed in this stub; Unity's Physics.gravity can also be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0, -9.81f, 0);
    }

    public class Rigidbody : Component
    {
        float massValue = 1;
        internal Vector3 pendingAcceleration, pendingVelocityChange;
        public float mass { get => massValue; set => massValue = Mathf.Max(value, 1e-7f); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = .05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxAngularVelocity { get; set; } = 7;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: pendingAcceleration += force / mass; break;
                case ForceMode.Acceleration: pendingAcceleration += force; break;
                default: pendingVelocityChange += force / mass; break;
            }
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        /// <summary>
        /// Only stored in this stub: Hold always uses connectedAnchor as it was set, whereas Unity
        /// works out connectedAnchor itself while this is true.
        /// </summary>
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        /// <summary>
        /// The projection settings are only stored in this stub, and neither Hold nor Simulate
        /// reads them; Unity's solver uses them to pull back a body that drifts past its joint.
        /// </summary>
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = .1f;
        public float projectionAngle { get; set; } = 180;

        internal bool LinearLocked => xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;

        // Turns the body about the joint point (the connected anchor in world space) so that its
        // own anchor lands on that point, the body's center keeping its distance from the anchor.
        internal void Hold(Rigidbody body)
        {
            var t = body.transform;
            var pivot = connectedBody ? connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;
            var lever = -(t.rotation * Vector3.Scale(anchor, t.lossyScale));
            var length = lever.magnitude;
            if (length < 1e-7f) { t.position = pivot; return; }
            var toward = t.position - pivot;
            var wanted = toward.sqrMagnitude < 1e-14f ? lever : toward * (length / toward.magnitude);
            t.SetPositionAndRotation(pivot + wanted, Quaternion.FromToRotation(lever, wanted) * t.rotation);
        }
    }

    public struct PhysicsScene
    {
        internal int handle;
        internal PhysicsScene(int handle) { this.handle = handle; }
        public bool IsValid() => SceneManager.IsPhysicsHandle(handle);

        public bool Simulate(float step)
        {
            if (!IsValid()) return false;
            var own = handle;
            var all = Object.FindObjectsOfType<Rigidbody>().Where(b => b.gameObject.scene.GetPhysicsScene().handle == own).ToArray();
            var bodies = all.Where(b => !b.isKinematic).ToArray();
            var start = new Dictionary<Rigidbody, (Vector3 p, Quaternion q)>();
            foreach (var b in bodies)
            {
                var t = b.transform;
                start[b] = (t.position, t.rotation);
                var v = b.velocity + b.pendingVelocityChange + (b.pendingAcceleration + (b.useGravity ? Physics.gravity : Vector3.zero)) * step;
                var w = b.angularVelocity / (1 + b.angularDrag * step);
                if (w.magnitude > b.maxAngularVelocity) w = w.normalized * b.maxAngularVelocity;
                b.velocity = v / (1 + b.drag * step);
                b.angularVelocity = w;
                var turn = w.magnitude * step * Mathf.Rad2Deg;
                t.SetPositionAndRotation(t.position + b.velocity * step, turn > 0 ? Quaternion.AngleAxis(turn, w.normalized) * t.rotation : t.rotation);
            }
            foreach (var b in all) b.pendingAcceleration = b.pendingVelocityChange = Vector3.zero;
            var held = bodies.SelectMany(b => b.GetComponents<ConfigurableJoint>().Where(j => j.LinearLocked).Select(j => (b, j))).ToArray();
            if (held.Length == 0 || step <= 0) return true;
            var passes = Mathf.Max(1, held.Max(h => h.b.solverIterations));
            for (var i = 0; i < passes; i++) foreach (var (b, j) in held) j.Hold(b);
            foreach (var b in held.Select(h => h.b).Distinct())
            {
                var (p, q) = start[b];
                b.velocity = (b.transform.position - p) / step;
                var d = b.transform.rotation * Quaternion.Inverse(q);
                var sign = d.w < 0 ? -1 : 1;
                var half = new Vector3(d.x, d.y, d.z) * sign;
                var m = half.magnitude;
                b.angularVelocity = m < 1e-9f ? Vector3.zero : half * (2 * Mathf.Atan2(m, d.w * sign) / (m * step));
            }
            return true;
        }
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene(SceneManager.PhysicsHandle(scene));
    }
}
