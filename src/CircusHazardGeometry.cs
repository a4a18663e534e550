/*
 * Holds the world placement of a hazard plan and its falling platforms, each of which tests
 * whether a point lies on its surface.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircusLabyrinth
{
    public sealed class CircusHazardGeometry
    {
        public MazeHazardPlan Plan;
        public Vector3 Center;
        public Quaternion Rotation;
        public Transform Panel;
        public readonly List<CircusFallingGeometry> FallingPlatforms = new();
    }

    public sealed class CircusFallingGeometry
    {
        public int Id;
        public CircusHazardGeometry Hazard;
        public Transform Panel;
        public Vector3 SurfaceCenter;
        public float Radius;

        public bool OnSurface(Vector3 point)
        {
            point -= SurfaceCenter;
            // A zero, negative or NaN radius uses the rectangular fragile test; otherwise the
            // point must fall inside the disc and between -0.18 and 0.26 in height.
            if (!(Radius > 0f)) return MazeHazardPlan.OnFragileSurface(point.x, point.y, point.z);
            return point.x * point.x + point.z * point.z < Radius * Radius &&
                point.y > -0.18f && point.y < 0.26f;
        }
    }
}
