/*
 * Keeps a cloth-contact companion component on the object and sets the contact-count shader value
 * to zero on every child skinned renderer, in Awake and again in each OnEnable. Its reporting
 * properties return zero, and its vertex queries report no surface vertex and return points
 * unchanged.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace ZenreVex
{
    [DisallowMultipleComponent]
    public sealed class WeldariaClothSurface : MonoBehaviour
    {
        private static readonly int ContactCountId = Shader.PropertyToID("_WeldariaContactCount");
        WeldariaClothContacts contacts;
        public int SurfaceVertexCount => 0;
        public int AddedContactVertices => 0;
        public float MaximumSubdivisionWeightLoss => 0f;
        public int RejectedSubdivisionEdges => 0;
        void Awake()
        {
            contacts = GetComponent<WeldariaClothContacts>();
            if (!contacts) contacts = gameObject.AddComponent<WeldariaClothContacts>();
            ClearVertexProjection();
        }
        void ClearVertexProjection()
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Passing true includes inactive children. Reading each renderer's current block first
            // keeps its other overrides, so only the count changes.
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderer.GetPropertyBlock(block);
                block.SetFloat(ContactCountId, 0f);
                renderer.SetPropertyBlock(block);
            }
        }
        public void Refresh()
        {
            // This only re-fetches a lost reference; unlike Awake, it never adds the component.
            if (!contacts) contacts = GetComponent<WeldariaClothContacts>();
        }
        public bool IsSurfaceVertex(SkinnedMeshRenderer renderer, int index) => false;
        public Vector3 ProjectedSurfacePoint(SkinnedMeshRenderer renderer, int index, Vector3 point)
            => point;
        void OnEnable() => ClearVertexProjection();
    }
}
