/*
 * Two one-shot components log what a Weldaria model looks like at run time and then remove
 * themselves. The render audit waits two frames, then writes a single log entry. That entry lists
 * every skinned renderer under its object with its state and, for each shared material, its
 * shader, render queue, three pass switches and two float properties. The motion audit finds the
 * wings' lowest vertex in the model's space and skins it by hand each frame for up to 180 frames
 * or 8 seconds. It then logs the largest distance that vertex moved relative to the pelvis, along
 * with the largest swing the chain motion component reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;

namespace ZenreVex
{
    public sealed class WeldariaRenderDiagnostics : MonoBehaviour
    {
        private System.Collections.IEnumerator Start()
        {
            // The audit is taken two frames after Start, so changes made to renderers and
            // materials during those first frames appear in the log.
            yield return null;
            yield return null;
            var b = new StringBuilder("WELDARIA RENDER AUDIT " + name);
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                b.Append("\n" + r.name + " enabled=" + r.enabled + " active=" + r.gameObject.activeInHierarchy +
                    " layer=" + r.gameObject.layer + " scale=" + r.transform.lossyScale + " shadows=" + r.shadowCastingMode);
                foreach (var m in r.sharedMaterials)
                    b.Append("\n  " + m.name + " shader=" + m.shader.name + " supported=" + m.shader.isSupported +
                        " queue=" + m.renderQueue + " forward=" + m.GetShaderPassEnabled("ForwardOnly") +
                        " back=" + m.GetShaderPassEnabled("TransparentBackface") + " depth=" + m.GetShaderPassEnabled("TransparentDepthPrepass") +
                        " cull=" + m.GetFloat("_CullMode") + " alpha=" + m.GetFloat("_FlorenceTextureAlpha"));
            }
            Debug.Log(b.ToString());
            // Only this component is removed; the model and its renderers stay as they are.
            Destroy(this);
        }
    }

    public sealed class WeldariaRuntimeMotionAudit : MonoBehaviour
    {
        /// <summary>
        /// Blend skinning done by hand: each of the four bone weights carries the bind-space point
        /// through its bone's current world matrix times its bind pose, and the weighted results
        /// are summed into a world position for the current pose. Example: weights 0.75 and 0.25
        /// put the point three quarters of the way from the second bone's result toward the
        /// first's.
        /// </summary>
        static Vector3 Skin(SkinnedMeshRenderer r, Vector3 p, BoneWeight w)
        {
            var bones = r.bones;
            var bind = r.sharedMesh.bindposes;
            return (bones[w.boneIndex0].localToWorldMatrix * bind[w.boneIndex0]).MultiplyPoint3x4(p) * w.weight0 +
                   (bones[w.boneIndex1].localToWorldMatrix * bind[w.boneIndex1]).MultiplyPoint3x4(p) * w.weight1 +
                   (bones[w.boneIndex2].localToWorldMatrix * bind[w.boneIndex2]).MultiplyPoint3x4(p) * w.weight2 +
                   (bones[w.boneIndex3].localToWorldMatrix * bind[w.boneIndex3]).MultiplyPoint3x4(p) * w.weight3;
        }

        private System.Collections.IEnumerator Start()
        {
            // Objects whose name contains ViewModel or Shadow are not measured, and the component
            // removes itself at once.
            if (name.Contains("ViewModel") || name.Contains("Shadow")) { Destroy(this); yield break; }
            var wings = GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name.EndsWith("_Wings"));
            var pelvis = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "root.x");
            var solver = GetComponent<WeldariaChainMotion>();
            if (!wings || !pelvis || !solver) { Debug.LogError("WELDARIA WING AUDIT missing live wing renderer/pelvis/solver"); Destroy(this); yield break; }

            var vertices = wings.sharedMesh.vertices;
            var weights = wings.sharedMesh.boneWeights;
            // The tip is chosen once, as the wing vertex lowest in this object's local space in
            // the pose at Start; later frames follow that same vertex index.
            int tip = 0; float lowest = float.PositiveInfinity;
            for (int i = 0; i < vertices.Length; i++)
            {
                float y = transform.InverseTransformPoint(Skin(wings, vertices[i], weights[i])).y;
                if (y < lowest) { lowest = y; tip = i; }
            }
            // The starting point is kept in pelvis space, so walking or turning the whole body
            // does not count as travel; only movement of the wing relative to the hips does.
            var initial = pelvis.InverseTransformPoint(Skin(wings, vertices[tip], weights[tip]));
            float travel = 0, swing = 0, started = Time.realtimeSinceStartup;
            var wait = new WaitForEndOfFrame();
            int frames = 0;
            // The loop ends after 180 frames or 8 real-time seconds, whichever comes first. Each
            // test increments frames, so the logged count is one above the number of frames
            // waited.
            while (frames++ < 180 && Time.realtimeSinceStartup - started < 8f)
            {
                yield return wait;
                travel = Mathf.Max(travel, Vector3.Distance(initial, pelvis.InverseTransformPoint(Skin(wings, vertices[tip], weights[tip]))));
                // Both values are maxima over the sampled frames, not the values in the last
                // frame.
                swing = Mathf.Max(swing, solver.MaxWingSwing);
            }
            Debug.Log("WELDARIA WING AUDIT " + name + " joints=" + solver.WingJointCount + " solverEnabled=" + solver.enabled +
                " rendererEnabled=" + wings.enabled + " frames=" + frames + " observedSwingDegrees=" + swing +
                " observedTipTravelHipLocal=" + travel);
            Destroy(this);
        }
    }
}
