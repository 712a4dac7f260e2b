using System.Linq;
using UnityEngine;
namespace ZenreVex;

public static class NaturalEyeSockets
{
    /// <summary>
    /// Moves each eye bone that is not under the head bone beneath it, keeping its world pose, so
    /// the eyes stay in their sockets when the head turns.
    /// </summary>
    public static void Ensure(GameObject model)
    {
        if (!model) return;
        Transform[] bones = model.GetComponentsInChildren<Transform>(true);
        Transform head = bones.FirstOrDefault(t => t.name == "head.x");
        Transform[] eyes = { bones.FirstOrDefault(t => t.name == "Skn_L_Eye"), bones.FirstOrDefault(t => t.name == "Skn_R_Eye") };
        // A model without the head or an eye is left alone.
        if (!head || eyes.Any(eye => !eye)) return;
        foreach (Transform eye in eyes)
            if (!eye.IsChildOf(head)) eye.SetParent(head, true);
    }
}
