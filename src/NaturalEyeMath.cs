using UnityEngine;
namespace ZenreVex;

public static class NaturalEyeMath
{
    private const float MaximumYaw = 30f, MaximumUpPitch = 20f, MaximumDownPitch = 25f;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Yaw (x) and pitch (y, up positive) of direction in the look frame, in degrees.</summary>
    public static Vector2 Target(Vector3 direction, Vector3 forward, Vector3 up)
    {
        if (!Finite(direction.x) || !Finite(direction.y) || !Finite(direction.z) || direction.sqrMagnitude < 1e-12f)
            return Vector2.zero;
        Vector3 right = Vector3.Cross(up, forward);
        float x = Vector3.Dot(direction, right), y = Vector3.Dot(direction, up), z = Vector3.Dot(direction, forward);
        return new Vector2(
            Mathf.Clamp(Mathf.Atan2(x, z) * Mathf.Rad2Deg, -MaximumYaw, MaximumYaw),
            Mathf.Clamp(Mathf.Atan2(y, Mathf.Sqrt(x * x + z * z)) * Mathf.Rad2Deg, -MaximumDownPitch, MaximumUpPitch));
    }

    /// <summary>
    /// The frame-rate independent exponential approach of WeldariaHeadTracking at 18 per second;
    /// dt is clamped at 0.1 so a hitch takes one bounded step.
    /// </summary>
    public static Vector2 Smooth(Vector2 current, Vector2 target, float deltaTime)
    {
        float blend = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, 0.1f) * 18f);
        return new Vector2(Mathf.Lerp(current.x, target.x, blend), Mathf.Lerp(current.y, target.y, blend));
    }

    public static void Apply(Transform eye, Quaternion rest, Vector3 forward, Vector3 up, Vector2 angles)
    {
        eye.localRotation = rest;
        Vector3 right = Vector3.Cross(up, forward).normalized;
        // Pitch is negated because a positive rotation about the right axis tips forward downward,
        // as in WeldariaHeadTracking.
        eye.rotation = Quaternion.AngleAxis(angles.x, up) * Quaternion.AngleAxis(-angles.y, right) * eye.rotation;
    }
}
