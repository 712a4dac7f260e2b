/*
 * Stores the wing renderers and, by index, the rest positions and rotations that
 * WeldariaLegacyWingMotion uses.
 */
using System;
using UnityEngine;
namespace ZenreVex;

public sealed class WeldariaLegacyWingLayout : MonoBehaviour
{
    public SkinnedMeshRenderer Renderer, Ornaments;
    public Transform[] Bones = Array.Empty<Transform>();
    public Vector3[] Positions = Array.Empty<Vector3>();
    public Quaternion[] Rotations = Array.Empty<Quaternion>();
}
