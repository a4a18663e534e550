/*
 * Walks along Points and back, moving at Speed and pausing Wait seconds after each leg; Sample
 * maps any time, negative included, onto that repeating cycle.
 */
using UnityEngine;

namespace CircusLabyrinth;

/// <summary>
/// Continuous ping-pong schedule. Every client computes the same place/facing
/// from the same time, so no ownership sync is needed.
/// </summary>
public sealed class CircusPatrol
{
    public readonly Vector3[] Points;
    public const float Speed = 0.85f, Wait = 3;
    private readonly double[] starts;
    private readonly double cycle;

    public CircusPatrol(Vector3[] points)
    {
        Points = points;
        // N points give 2(N - 1) legs out and back; starts holds each leg's start time, with the
        // cycle length last. Two points 1.7 apart give legs of 2 s walking plus 3 s waiting, a 10
        // s cycle.
        starts = new double[(points.Length - 1) * 2 + 1];
        for (int i = 0; i < starts.Length - 1; i++)
            starts[i + 1] = starts[i] + Vector3.Distance(At(i), At(i + 1)) / Speed + Wait;
        cycle = starts[^1];
    }

    /// <summary>
    /// Indices past the last point mirror back: with 3 points, 3 maps to 1 and 4 maps to 0.
    /// </summary>
    private Vector3 At(int i) { int last = Points.Length - 1; return Points[i <= last ? i : 2 * last - i]; }

    public CircusPatrolPose Sample(double time)
    {
        double position = ((time % cycle) + cycle) % cycle;
        int leg = 0;
        while (leg < starts.Length - 2 && position >= starts[leg + 1]) leg++;
        Vector3 a = At(leg), b = At(leg + 1);
        float travel = Vector3.Distance(a, b) / Speed;
        float local = (float)(position - starts[leg]);
        // Once the travel time has passed, the pose holds at b with Walking false until the next
        // leg starts.
        bool walking = local < travel;
        return new CircusPatrolPose
        {
            Position = Vector3.Lerp(a, b, Mathf.Clamp01(local / travel)),
            Direction = (b - a).normalized,
            Walking = walking
        };
    }
}
