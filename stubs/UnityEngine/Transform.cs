// Stand-in for the Unity engine (UnityEngine): Transform, the hierarchy with local and world position, rotation
// and scale. Plain behaviour so the plug-in's code runs here. lossyScale is the product of the local scales.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parentT == null ? lp : parentT.TransformPoint(lp);
            set => lp = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public Vector3 up => rotation * new Vector3(0, 1, 0);
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(lp, lr, ls); return parentT == null ? m : parentT.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = lp + lr * Vector3.Scale(ls, p);
            return parentT == null ? q : parentT.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var q = lr * Vector3.Scale(ls, v);
            return parentT == null ? q : parentT.TransformVector(q);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parentT != null) v = parentT.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(lr) * v, ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public Transform parent => parentT;
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        /// <summary>
        /// Enumerates a copy of the child list, so children reparented during a foreach are all
        /// still visited. Unity's enumerator reads the live children by index, so reparenting
        /// during a foreach can skip children there.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("Cannot make " + name + " a child of its own descendant " + parent.name + "."); return; }
            bool was = go.activeInHierarchy;
            SetParentCore(parent, worldPositionStays);
            if (was != go.activeInHierarchy) Engine.RefreshTree(go);
        }
        internal void SetParentCore(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, null) ? parentT == null : ReferenceEquals(parent, parentT)) return;
            var wp = position; var wr = rotation; var ws = lossyScale;
            if (parentT != null) { go.sceneValue = root.go.sceneValue; parentT.children.Remove(this); }
            parentT = ReferenceEquals(parent, null) ? null : parent;
            parentT?.children.Add(this);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            ls = parentT == null ? ws : Divide(ws, parentT.lossyScale);
        }
    }
}
