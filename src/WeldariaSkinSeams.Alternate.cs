/*
 * Smooths the normals of skin vertices on body-face meshes where several vertices share one
 * position, so split vertices shade as one surface. Vertices of skin submeshes are grouped by
 * rounded position, and each group's normals are replaced by their normalised average. The
 * renderer is then given a copy of the mesh carrying the new normals. A hidden marker child
 * records that the model was processed, and the return value counts the normals changed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenreVex
{
    public static class WeldariaSkinSeams
    {
        const string Marker = "_ZZZSkinNormalsJoined";

        public static int Apply(GameObject model)
        {
            // A model that already has the marker returns 0 without touching its meshes, so a
            // second call changes nothing.
            if (model.transform.Find(Marker)) return 0; int joined = 0;
            foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r.name.EndsWith("_BodyFace")) continue;
                var m = r.sharedMesh;
                var vertices = m.vertices;
                var normals = m.normals;
                if (normals.Length != vertices.Length) continue;
                var skin = new bool[vertices.Length];
                var materials = r.sharedMaterials;
                // Only vertices used by submeshes whose material has _WeldariaSkin above 0.5 take
                // part, so seams against cloth keep their hard edges.
                for (int i = 0; i < m.subMeshCount; i++)
                    if (materials[i] && materials[i].HasProperty("_WeldariaSkin") && materials[i].GetFloat("_WeldariaSkin") > .5f)
                        foreach (int v in m.GetTriangles(i)) skin[v] = true;
                var groups = new Dictionary<Vector3Int, List<int>>();
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (!skin[i]) continue;
                    var p = vertices[i];
                    // Positions are rounded to a millionth of a unit to form the key. For example,
                    // x values 0.1234564 and 0.1234561 both give 123456 and land in one group.
                    var key = new Vector3Int(Mathf.RoundToInt(p.x * 1000000), Mathf.RoundToInt(p.y * 1000000), Mathf.RoundToInt(p.z * 1000000));
                    List<int> group; if (!groups.TryGetValue(key, out group)) groups.Add(key, group = new List<int>()); group.Add(i);
                }
                foreach (var group in groups.Values) if (group.Count >= 2)
                {
                    var sum = Vector3.zero; foreach (int i in group) sum += normals[i];
                    // Normals that nearly cancel out have no usable average, so that group is left
                    // unchanged.
                    if (sum.sqrMagnitude < .001f) continue;
                    var average = sum.normalized;
                    // Only normals that differ from the average are rewritten and counted.
                    foreach (int i in group) if (Vector3.Dot(normals[i], average) < .99999f) { normals[i] = average; joined++; }
                }
                // The mesh is copied before the new normals are written, so the shared original
                // keeps its normals.
                if (joined > 0) { var copy = UnityEngine.Object.Instantiate(m); copy.name = m.name + "_JoinedSkinNormals"; copy.normals = normals; r.sharedMesh = copy; }
            }
            // The marker is added even when nothing changed, and it is inactive so it takes no
            // part in the scene.
            var marker = new GameObject(Marker); marker.transform.SetParent(model.transform, false); marker.SetActive(false);
            return joined;
        }
    }
}
