using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // Target-speed policy (corners, narrow rooms, stairs, doors, braking for the goal) and
        // the path measurements it leans on.
        private float TargetSpeed(float remaining, bool stairs)
        {
            var f = Cfg.MaxSpeed.Value;

            // Slow down for the bend in the next few metres.
            var a = PointAhead(0f);
            var b = PointAhead(1f);
            var c = PointAhead(3f);
            float bend = Vector3.Angle(PathPlanner.Flat(b - a), PathPlanner.Flat(c - b));
            // Example: a 45 degree bend sits halfway between max speed and corner speed; 90 or
            // more gives corner speed.
            float speed = Mathf.Lerp(f, Mathf.Min(f, Cfg.CornerSpeed.Value), Mathf.Clamp01(bend / 90f));

            // Less room around the path, less speed.
            speed *= Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(path[seg].Room * 0.5f));
            if (stairs) speed = Mathf.Min(speed, Cfg.StairsSpeed.Value);
            if (DoorNear(2.5f)) speed = Mathf.Min(speed, Cfg.DoorSpeed.Value);

            // Brake for the goal.
            speed = Mathf.Min(speed, Mathf.Sqrt(4f * Mathf.Max(0f, remaining - arriveDistance)) + ProbeLift);
            // The floor is the configured minimum, but never more than 0.5 m/s.
            return Mathf.Max(speed, Mathf.Min(Cfg.MinSpeed.Value, 0.5f));
        }

        // Finds the segment nearest to the cart within the next few, and how far off the path we are.
        private void UpdateProgress()
        {
            var pos = PathPlanner.Flat(transform.position);
            float best = float.MaxValue;
            // Searches only the next ten segments, so the cart can't jump to a far part of a route
            // that loops back close by.
            int last = Mathf.Min(seg + 10, path.Count - 1);
            for (int i = seg; i < last; i++)
            {
                var p0 = PathPlanner.Flat(path[i].Pos);
                var d = PathPlanner.Flat(path[i + 1].Pos) - p0;
                float t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(pos - p0, d) / d.sqrMagnitude) : 0f;
                float off = (p0 + d * t - pos).magnitude;
                if (off < best)
                {
                    best = off;
                    seg = i;
                    segT = t;
                }
            }
            offPath = best;
        }

        // The point `dist` metres further along the path from our place on it.
        private Vector3 PointAhead(float dist)
        {
            // Needs seg + 1 to exist; the walk measures flat distance and falls back to the
            // route's end when it runs out.
            var a = Vector3.Lerp(path[seg].Pos, path[seg + 1].Pos, segT);
            for (int i = seg + 1; i < path.Count; i++)
            {
                var c = path[i].Pos;
                float d = PathPlanner.Flat(c - a).magnitude;
                if (d >= dist && d > 0f)
                    return Vector3.Lerp(a, c, dist / d);
                dist -= d;
                a = c;
            }
            return path[path.Count - 1].Pos;
        }

        private float RemainingLength()
        {
            // Counted from the cart itself to the next waypoint, then along the rest of the route.
            float len = PathPlanner.Flat(path[seg + 1].Pos - transform.position).magnitude;
            for (int i = seg + 1; i < path.Count - 1; i++)
                len += PathPlanner.Flat(path[i + 1].Pos - path[i].Pos).magnitude;
            return len;
        }

        private static float PathLength(List<Waypoint> p)
        {
            float len = 0f;
            for (int i = 1; i < p.Count; i++)
                len += PathPlanner.Flat(p[i].Pos - p[i - 1].Pos).magnitude;
            return len;
        }

        // Widest gap in the floor the cart can roll across.
        private float MaxGap => Shape.HalfLength * 0.9f;

        private bool StairsNear(float ahead) => AnyAhead(ahead, w => w.Stairs);

        private bool DoorNear(float ahead) => AnyAhead(ahead, w => w.Door);

        private bool AnyAhead(float ahead, Func<Waypoint, bool> pred)
        {
            var pos = PathPlanner.Flat(transform.position);
            for (int i = seg; i < path.Count; i++)
            {
                // The current and next waypoints are always checked, however far away they are.
                if (PathPlanner.Flat(path[i].Pos - pos).magnitude > ahead && i > seg + 1) break;
                if (pred(path[i])) return true;
            }
            return false;
        }
    }
}
