/*
 * Returns the angle at vertex B between A and C, from 0 to 180 degrees.
 */
using UnityEngine;

public static class AngleCalculator
{
    // A--B--C，回傳度數
    public static float AngleDegrees(Vector3 A, Vector3 B, Vector3 C)
    {
        Vector3 BA = A - B;
        Vector3 BC = C - B;

        float lenBA = BA.magnitude;
        float lenBC = BC.magnitude;
        // A point coinciding with B gives 0.
        if (lenBA < 1e-8f || lenBC < 1e-8f ) return 0;

        float cos = Mathf.Clamp(Vector3.Dot(BA, BC) / (lenBA * lenBC), -1f, 1f);
        return Mathf.Acos(cos) * Mathf.Rad2Deg;
    }
}
