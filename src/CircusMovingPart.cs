/*
 * Poses one transform for a given time in seconds. The motion is chosen by Kind and built from the
 * rest pose, Index and, for mummy parts, a CircusPatrol, so the same time always yields the same
 * pose. A null target is ignored.
 */
using System;
using UnityEngine;

namespace CircusLabyrinth;

/// <summary>A transform animated continuously from the persistent network course time.</summary>
public sealed class CircusMovingPart(Transform target, CircusMotionKind kind, int index)
{
    public Transform Target = target;
    public CircusMotionKind Kind = kind;
    public Vector3 RestPosition = target.localPosition, RestScale = target.localScale;
    public Quaternion RestRotation = target.localRotation;
    public int Index = index;
    public CircusPatrol Patrol;

    public void Apply(double seconds)
    {
        if (Target == null) return;
        if (Kind == CircusMotionKind.Mummy)
        {
            // Each mummy is shifted 17 seconds per Index along its route.
            CircusPatrolPose pose = Patrol.Sample(seconds + Index * 17);
            Target.localPosition = pose.Position;
            // The figure faces against the route direction.
            Target.localRotation = Quaternion.Euler(0, Mathf.Atan2(-pose.Direction.x, -pose.Direction.z) * Mathf.Rad2Deg, 0);
        }
        else if (Kind == CircusMotionKind.MummyLeg || Kind == CircusMotionKind.MummyArm)
        {
            // Limbs sample their body's route; alternate pair phases make the
            // walk readable from a distance.
            bool walking = Patrol.Sample(seconds + (Index / 2) * 17).Walking;
            // Index / 2 picks the body, so limbs 4 and 5 follow mummy 2. Odd indices swing half a
            // cycle (pi) behind, legs through 19 degrees and arms through 12, and arms also roll
            // up to 4 degrees.
            double pair = Index % 2 * Math.PI;
            float sway = walking ? (float)Math.Sin(seconds * 2.6 + pair) * (Kind == CircusMotionKind.MummyLeg ? 19 : 12) : 0;
            float arm = Kind == CircusMotionKind.MummyArm ? (float)Math.Sin(seconds * .65 + Index) * 4 : 0;
            Target.localRotation = RestRotation * Quaternion.Euler(sway, 0, arm);
        }
        else if (Kind == CircusMotionKind.ClownWave)
        {
            // Clowns roll up to 24 degrees and turn up to 12, with a phase that shifts per Index.
            float roll = (float)Math.Sin(seconds * 2.1 + Index * 1.7) * 24;
            Target.localRotation = RestRotation * Quaternion.Euler(0, (float)Math.Sin(seconds * .8 + Index) * 12, roll);
        }
        else if (Kind == CircusMotionKind.Eye) Target.localScale = new(RestScale.x, RestScale.y * CircusTiming.EyeOpening(seconds, Index), RestScale.z);
        else if (Kind == CircusMotionKind.Horse) Target.localPosition = RestPosition + Vector3.up * (float)(Math.Sin(seconds * 1.1 + Index * .8) * .18);
        else
        {
            // Carousel parts turn about y; every other remaining kind turns about z, with Gondola
            // taking the negated angle.
            bool vertical = Kind != CircusMotionKind.Carousel;
            float angle = CircusTiming.RideAngle(seconds, vertical) * (Kind == CircusMotionKind.Gondola ? -1 : 1);
            Target.localRotation = RestRotation * Quaternion.Euler(0, vertical ? 0 : angle, vertical ? angle : 0);
        }
    }
}
