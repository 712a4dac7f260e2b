/*
 * Maps a global index to a stored position and rotation, subtracting a fixed base so that index
 * 16850 reads entry zero.
 */
using UnityEngine;

namespace ZenreVex;

internal static partial class WeldariaOrnamentRest
{
    private const int First = 16850;

    internal static bool TryGet(int index, out Vector3 point, out Quaternion turn)
    {
        int offset = index - First;
        // An index outside the table returns false, with a zero vector and an identity rotation.
        if (offset < 0 || offset >= Points.Length)
        {
            point = Vector3.zero;
            turn = Quaternion.identity;
            return false;
        }

        point = Points[offset];
        turn = Turns[offset];
        return true;
    }
}
