using UnityEngine;

namespace ZenreVex;

internal static partial class WeldariaOrnamentRest
{
    // These held the rest positions and turns of the original art's trim vertices from index
    // 16850. That art is not here, and the placeholder art has no trim (no SeashadePasSeul_Body_29
    // submesh), so both arrays are empty.
    private static readonly Vector3[] Points = new Vector3[0];
    private static readonly Quaternion[] Turns = new Quaternion[0];
}
