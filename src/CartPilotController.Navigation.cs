using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // Everything checked ahead of the cart each step: doors to smash, drops, blockers,
        // chokepoints and things sitting further along the route.
        private bool CheckObstacles(Vector3 travel)
        {
            // Doors are smashed before the checks so a closed door isn't seen as a drop or a
            // blocker.
            SmashDoorAhead(travel);

            if (DropAhead(travel, out var drop))
            {
                Hold();
                Plugin.Log.LogWarning($"Cart '{name}': drop ahead at {drop}, not driving off it.");
                // Shares the refused-route count with Replan, so drops and dead ends together
                // allow two retries.
                if (++rejectedRoutes > 2)
                {
                    Notify("only route has a drop, stopped");
                    Stop();
                    return true;
                }
                CartNavMesh.AddBlockedArea(drop, CartRadius);
                SetState(State.WaitMesh);
                return true;
            }

            // Look further ahead the faster we're going.
            var v = rb.velocity;
            float speed = new Vector2(v.x, v.z).magnitude;
            // Grows with speed squared, like a braking distance. Example: 3 m/s gives 0.6 + 9/6 =
            // 2.1 m past the nose.
            float reach = 0.6f + speed * speed / 6f;
            if (Probe(travel, Shape.HalfLength + reach, out var hit, out var what))
            {
                EnterYield(hit, what);
                return true;
            }
            if (!ChokeAheadClear(out var farSide))
            {
                EnterYield(farSide, "far side of chokepoint occupied");
                return true;
            }
            return PathAheadBlocked();
        }

        // Something sitting on the route further ahead for long enough: block it off and replan.
        private bool PathAheadBlocked()
        {
            // Scans once every ScanInterval instead of every step.
            if ((aheadScanTimer -= Time.fixedDeltaTime) > 0f) return false;
            aheadScanTimer = ScanInterval;
            if (!FindBlockerOnPath(out var at, out var what))
            {
                aheadBlockedFor = 0f;
                return false;
            }
            // Example: with 3 s before replanning, twelve blocked scans in a row are needed; one
            // clear scan starts the count again.
            aheadBlockedFor += ScanInterval;
            if (aheadBlockedFor < Cfg.BlockedReplanTime.Value) return false;
            aheadBlockedFor = 0f;
            // Something at the goal itself can't be routed around.
            if (PathPlanner.Flat(at - goal).magnitude < 2f) return false;
            Plugin.Log.LogInfo($"Cart '{name}': route ahead blocked by {what} at {at}, picking a new route.");
            CartNavMesh.AddBlockedArea(at, CartRadius + 0.6f);
            SetState(State.WaitMesh);
            return true;
        }

        private bool FindBlockerOnPath(out Vector3 at, out string what)
        {
            at = default;
            what = null;
            float radius = Shape.HalfWidth + 0.2f;
            // Samples every 1.5 m from 2 m ahead, up to 15 m or the end of the route.
            float range = Mathf.Min(ScanRange, RemainingLength());
            for (float d = 2f; d <= range; d += 1.5f)
            {
                var p = PointAhead(d);
                // Each sphere's bottom sits ProbeLift above the path, matching the body probe's
                // lift.
                int n = Physics.OverlapSphereNonAlloc(p + Vector3.up * (ProbeLift + radius), radius, Overlaps,
                    BlockerMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    if (IgnoreCollider(Overlaps[i])) continue;
                    at = p;
                    what = Describe(Overlaps[i]);
                    return true;
                }
            }
            return false;
        }

        // Before entering a chokepoint just ahead, make sure the spot a cart length past its
        // exit is free - otherwise we'd end up stuck inside it. Once checked, it's committed to.
        private bool ChokeAheadClear(out Vector3 farSide)
        {
            farSide = default;
            // Once inside a chokepoint, it counts as committed so it isn't checked again while
            // we're in it.
            if (path[seg].Choke) committedChoke = Mathf.Max(committedChoke, seg);

            var pos = PathPlanner.Flat(transform.position);
            int start = -1;
            for (int i = seg + 1; i < path.Count; i++)
            {
                // Only chokepoints starting within 3.5 m are checked.
                if (PathPlanner.Flat(path[i].Pos - pos).magnitude > 3.5f) break;
                if (path[i].Choke) { start = i; break; }
            }
            if (start < 0 || start <= committedChoke) return true;

            int end = start;
            while (end + 1 < path.Count && path[end + 1].Choke) end++;

            // The spot checked is the cart's full length plus half a metre past the chokepoint's
            // exit, or the route's end if that comes first.
            float left = Shape.HalfLength * 2f + 0.5f;
            int far = end;
            for (; far + 1 < path.Count && left > 0f; far++)
                left -= PathPlanner.Flat(path[far + 1].Pos - path[far].Pos).magnitude;
            farSide = path[far].Pos;

            var dir = PathPlanner.Flat(path[far].Pos - path[end].Pos);
            // If that spot is the exit itself, the chokepoint's own direction is used so the look
            // rotation has a direction.
            if (dir.sqrMagnitude < 0.01f) dir = PathPlanner.Flat(path[end].Pos - path[start].Pos);
            if (Occupied(farSide, dir, out var what))
            {
                PathPlanner.Verbose($"Chokepoint at {path[start].Pos}: far side has {what}.");
                return false;
            }
            // Later calls leave this chokepoint alone, even if the far side fills up afterwards.
            committedChoke = end;
            PathPlanner.Verbose($"Chokepoint at {path[start].Pos} clear, committing.");
            return true;
        }

        // No floor just past the nose, and none across a gap the cart could bridge either.
        private bool DropAhead(Vector3 travel, out Vector3 point)
        {
            float reach = Shape.HalfLength + 0.4f;
            // Stairs are meant to go down.
            if (StairsNear(reach + 1f))
            {
                point = default;
                return false;
            }
            point = transform.position + travel * reach + Vector3.up * Shape.BottomY;
            // A door's threshold isn't a drop.
            if (DoorAt(point + Vector3.up, 1.2f) != null) return false;

            // Allow for the path itself going down here.
            float expectedDrop = Mathf.Max(0f, point.y - PointAhead(reach).y);
            bool Floor(Vector3 p) =>
                Physics.Raycast(p + Vector3.up * 1.8f, Vector3.down, 1.8f + expectedDrop + MaxDrop,
                    FloorMask, QueryTriggerInteraction.Ignore);

            if (Floor(point)) return false;
            // Floor anywhere within MaxGap further on means a gap the cart can bridge, not a drop.
            for (float d = 0.2f; d <= MaxGap; d += 0.2f)
                if (Floor(point + travel * d)) return false;
            return true;
        }

        private static PhysGrabHinge DoorAt(Vector3 at, float radius)
        {
            int n = Physics.OverlapSphereNonAlloc(at, radius, Overlaps, DoorSearchMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var hinge = Overlaps[i].GetComponentInParent<PhysGrabHinge>();
                // Only hinges that are still intact count as doors.
                if (hinge != null && !hinge.broken && !hinge.dead)
                    return hinge;
            }
            return null;
        }

        // Doors in the way are simply broken off their hinges.
        private void SmashDoorAhead(Vector3 travel)
        {
            var door = DoorAt(transform.position + travel * (Shape.HalfLength + 0.6f), Shape.HalfWidth + ProbeLift);
            if (door == null) return;
            Plugin.Log.LogInfo($"Cart '{name}': smashing door '{door.name}'.");
            door.DestroyHinge();
        }
    }
}
