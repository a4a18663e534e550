/*
 * Describes a slide path as a polyline from UpperFloor. Sample turns progress from 0 to 1 into a
 * point by arc length, and NearestProgress does the reverse for any point. Length must equal the
 * sum of the segment lengths for the two to agree.
 */
using UnityEngine;

namespace CircusLabyrinth;

public sealed class CircusSlideGeometry
{
    public int UpperFloor;
    public Vector3[] Points;
    public float Length;

    public Vector3 Sample(float progress)
    {
        float needed = Mathf.Clamp01(progress) * Length;
        for (int i = 0; i < Points.Length - 1; i++)
        {
            float segment = (Points[i + 1] - Points[i]).magnitude;
            // Walks the segments, subtracting each length until the remaining distance falls
            // inside one.
            if (needed <= segment) return Vector3.Lerp(Points[i], Points[i + 1], needed / segment);
            needed -= segment;
        }
        return Points[^1];
    }

    public float NearestProgress(Vector3 p, out float distance)
    {
        distance = float.MaxValue;
        float walked = 0, best = 0;
        for (int i = 0; i < Points.Length - 1; i++)
        {
            Vector3 segment = Points[i + 1] - Points[i];
            // Projects p onto the segment, clamped to its ends; only a strictly smaller gap wins,
            // so ties keep the earlier segment.
            float amount = Mathf.Clamp01(Vector3.Dot(p - Points[i], segment) / segment.sqrMagnitude);
            float gap = (p - Points[i] - segment * amount).magnitude;
            if (gap < distance)
            {
                distance = gap;
                best = (walked + segment.magnitude * amount) / Length;
            }
            walked += segment.magnitude;
        }
        return best;
    }
}
