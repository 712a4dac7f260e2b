/*
 * Gives the duplicated skin vertices of each SkinnedMeshRenderer whose name ends in _BodyFace one
 * shared normal. Apply marks the vertices used by submeshes whose material flags _WeldariaSkin and
 * buckets them by rounded position. It averages the normals of each bucket with two or more
 * members and puts the result on a cloned mesh for that renderer. If the inactive Marker child is
 * already on the model, later calls return 0 and change nothing; otherwise the return value is the
 * number of normals moved across all matched renderers.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenreVex
{
    // The body and face body-mask are two submeshes of one mesh. Their required
    // opaque/alpha split uses duplicate vertices; without sharing one normal, the
    // cheek remains a hard clipped seam under same-bone smoothing and specular aliasing.
    public static class WeldariaSkinSeams
    {
        /// <summary>
        /// A child with this name is the only thing that stops a later call from welding the same
        /// model again.
        /// </summary>
        const string Marker = "_ZZZSkinNormalsJoined";

        public static int Apply(GameObject model)
        {
            if (model.transform.Find(Marker))
            {
                return 0;
            }
            int changed = 0;
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!renderer.name.EndsWith("_BodyFace"))
                {
                    continue;
                }
                var source = renderer.sharedMesh;
                var vertices = source.vertices;
                var normals = source.normals;
                // The normals array is indexed by vertex number below, so a mesh without exactly
                // one normal per vertex is skipped.
                if (normals.Length != vertices.Length)
                {
                    continue;
                }
                bool[] skinVertex = new bool[vertices.Length];
                var materials = renderer.sharedMaterials;
                for (int submesh = 0; submesh < source.subMeshCount; submesh++)
                {
                    // The renderer needs at least one shared material per submesh, or this
                    // indexing throws. Only submeshes whose material has _WeldariaSkin above 0.5
                    // take part.
                    if (!materials[submesh] || !materials[submesh].HasProperty("_WeldariaSkin")
                        || materials[submesh].GetFloat("_WeldariaSkin") <= 0.5f)
                    {
                        continue;
                    }
                    foreach (int index in source.GetTriangles(submesh))
                    {
                        skinVertex[index] = true;
                    }
                }
                var groups = new Dictionary<Vector3Int, List<int>>();
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    if (!skinVertex[vertex])
                    {
                        continue;
                    }
                    var point = vertices[vertex];
                    // Positions are scaled by a million and rounded, so float noise merges. For
                    // example, x of 0.1234561 and 0.1234564 both give 123456, while 0.1234564 and
                    // 0.1234566 fall on either side of a rounding edge and stay apart.
                    var key = new Vector3Int(
                        Mathf.RoundToInt(point.x * 1000000f),
                        Mathf.RoundToInt(point.y * 1000000f),
                        Mathf.RoundToInt(point.z * 1000000f));
                    if (!groups.TryGetValue(key, out var indices))
                    {
                        indices = new List<int>();
                        groups.Add(key, indices);
                    }
                    indices.Add(vertex);
                }
                foreach (var indices in groups.Values)
                {
                    if (indices.Count < 2)
                    {
                        continue;
                    }
                    var sum = Vector3.zero;
                    foreach (int index in indices)
                    {
                        sum += normals[index];
                    }
                    // Opposed normals can cancel: (0,0,1) and (0,0,-1) sum to zero. Such a group
                    // keeps its normals rather than normalizing a near-zero vector.
                    if (sum.sqrMagnitude < 0.001f)
                    {
                        continue;
                    }
                    var normal = sum.normalized;
                    foreach (int index in indices)
                    {
                        // For unit normals, 0.99999 is about 0.26 degrees, so normals already that
                        // close are neither rewritten nor counted.
                        if (Vector3.Dot(normals[index], normal) < 0.99999f)
                        {
                            normals[index] = normal;
                            changed++;
                        }
                    }
                }
                if (changed > 0)
                {
                    // The mesh is copied so the shared asset keeps its normals; only this renderer
                    // points at the copy.
                    var mesh = Object.Instantiate(source);
                    mesh.name = source.name + "_JoinedSkinNormals";
                    mesh.normals = normals;
                    renderer.sharedMesh = mesh;
                }
            }
            // The marker is added even when nothing changed, so a model with no matching renderer
            // is not scanned again either.
            var marker = new GameObject(Marker);
            marker.transform.SetParent(model.transform, false);
            marker.SetActive(false);
            return changed;
        }
    }
}
