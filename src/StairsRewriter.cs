using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace CartPilot
{
    // Finds the steep stretches of a planned path and rewrites them into
    // waypoints centred on the slope's NavMesh corridor, with a level
    // approach below the foot and a level exit past the top, sized to the
    // cart.
    internal static class StairsRewriter
    {
        const float SlopeDeg = 15f;   // steeper than this reads as stairs
        const float MinRise = 0.4f;   // shorter runs are ramp humps, not stairs
        const int SlopeWindow = 2;    // look two vertices ahead, not per-vertex

        internal static void Rewrite(List<Waypoint> path, CartShape shape,
            NavMeshQueryFilter f)
        {
            var runs = FindRuns(path);

            // Back to front, so rewriting a later run leaves the indices of
            // earlier runs intact.
            for (int r = runs.Count - 1; r >= 0; r--)
                RewriteRun(path, runs[r].s, runs[r].e, shape, f);
        }

        // Stretches where the slope over SlopeWindow vertices is steeper than
        // SlopeDeg. A sharp change of bearing splits a run, and a run is only
        // kept when its ends differ in height by at least MinRise.
        static List<(int s, int e)> FindRuns(List<Waypoint> path)
        {
            var runs = new List<(int, int)>();
            int open = -1;
            int lastSteep = -1;
            var openDir = Vector3.zero; // direction of the open run
            // Each window compares vertex i with vertex i + SlopeWindow, so the loop stops while
            // that vertex still exists; a path of SlopeWindow + 1 or fewer vertices yields no
            // runs.
            for (int i = 0; i + SlopeWindow < path.Count; i++)
            {
                Vector3 d = path[i + SlopeWindow].Pos - path[i].Pos;
                float run = PathPlanner.Flat(d).magnitude;
                // A window with almost no horizontal extent counts as level, which keeps vertical
                // steps from dividing by a near-zero run.
                bool steep = run > 0.01f &&
                    Mathf.Atan2(Mathf.Abs(d.y), run) * Mathf.Rad2Deg > SlopeDeg;
                if (steep)
                {
                    // A turn changes the climb direction: split there, or a
                    // sharp zig-zag averages to no bearing at all.
                    Vector3 dir = PathPlanner.Flat(d).normalized;
                    if (open < 0)
                    {
                        open = i;
                        openDir = dir;
                    }
                    else if (Vector3.Angle(dir, openDir) > 35f)
                    {
                        AddRun(path, runs, open, i);
                        // The new run starts one vertex later, so consecutive runs never share
                        // their boundary vertex.
                        open = i + 1;
                        openDir = dir;
                    }
                    // The run's end is the far vertex of the last steep window, not the window's
                    // start.
                    lastSteep = i + SlopeWindow;
                }
                else if (open >= 0 && i > lastSteep + 1)
                {
                    AddRun(path, runs, open, lastSteep);
                    open = -1;
                }
            }
            // A run still open at the end of the path is closed at its last steep vertex.
            if (open >= 0) AddRun(path, runs, open, lastSteep);
            return runs;
        }

        static void AddRun(List<Waypoint> path,
            List<(int s, int e)> runs, int s, int e)
        {
            // Example: a run from y 1.0 to y 1.3 rises 0.3 and is dropped; from 1.0 to 1.5 it is
            // kept.
            if (Mathf.Abs(path[e].Pos.y - path[s].Pos.y) >= MinRise)
                runs.Add((s, e));
        }

        static void RewriteRun(List<Waypoint> path, int s, int e,
            CartShape shape, NavMeshQueryFilter f)
        {
            Vector3 foot = path[s].Pos;
            Vector3 top = path[e].Pos;

            // Uphill direction sampled around the middle of the run.
            Vector3 mid = (foot + top) * 0.5f;
            Vector3 travel = UphillDirection(mid, top - foot);
            float align, topAlong, exit, yMin, yMax;
            // The sampled direction may point downhill on a descent, so it is flipped to agree
            // with foot to top.
            if (Vector3.Dot(PathPlanner.Flat(top - foot), travel) < 0f) travel = -travel;
            // If the sampled direction strays far from the run's own net
            // displacement, follow the displacement instead.
            Vector3 straight = PathPlanner.Flat(top - foot);
            if (straight.magnitude > 0.5f &&
                Vector3.Angle(travel, straight) > 45f)
                travel = straight.normalized;

            // Centre the corridor between the NavMesh edges either side.
            Vector3 side = Vector3.Cross(Vector3.up, travel);
            // A miss counts as the full 6, so with one edge found at 2 and the other missed the
            // centre moves 2 away from the found side.
            float left = NavMesh.Raycast(mid, mid - side * 6f, out var hl, f) ? hl.distance : 6f;
            float right = NavMesh.Raycast(mid, mid + side * 6f, out var hr, f) ? hr.distance : 6f;
            Vector3 center = mid + side * ((right - left) * 0.5f);

            // Along is a signed distance from the corridor centre along travel, so the foot is
            // usually negative and the top positive.
            float footAlong = Along(foot);
            float Along(Vector3 p) => Vector3.Dot(PathPlanner.Flat(p - center), travel);
            Vector3 Line(float along, float y)
            {
                Vector3 v = center + travel * along;
                v.y = y;
                return v;
            }
            // Points within the corridor: along it including the landings,
            // across it, and inside its height band.
            bool Inside(Vector3 p)
            {
                float a = Along(p);
                return a >= footAlong - align - 0.25f &&
                       a <= topAlong + exit + 0.25f &&
                       Mathf.Abs(Vector3.Dot(PathPlanner.Flat(p - center), side)) < 1.5f &&
                       p.y >= yMin && p.y <= yMax;
            }

            // Where the vertex heights put the floors: vertices still level
            // with the foot or the top narrow the slope's ends.
            topAlong = Along(top);
            for (int i = s; i <= e; i++)
            {
                float a = Along(path[i].Pos);
                if (Mathf.Abs(path[i].Pos.y - foot.y) < 0.15f)
                    footAlong = Mathf.Max(footAlong, a);
                if (Mathf.Abs(path[i].Pos.y - top.y) < 0.15f)
                    topAlong = Mathf.Min(topAlong, a);
            }
            float rise = Mathf.Abs(top.y - foot.y);
            // A run needs about 0.8 of horizontal length per unit of rise; a 2 m rise over less
            // than 1.6 m is treated as suspect.
            if (topAlong - footAlong < rise * 0.8f)
            {
                // Too short for its rise: fall back to the run's end points.
                footAlong = Along(foot);
                topAlong = Along(top);
            }
            if (topAlong - footAlong < rise * 0.8f)
            {
                // Still too short: leave the waypoints alone, only flag them.
                Flag(path, s, e);
                return;
            }

            // Level approach before the foot and level exit past the top,
            // sized to the cart.
            align = shape.HalfLength + 0.8f;
            exit = shape.HalfLength + 0.5f;
            var points = new List<(float along, float y, float offset, bool floor, Vector3 src)>();
            // The offset field holds the landing's signed offset: negative below the foot, positive
            // past the top, zero for path vertices.
            points.Add((footAlong - align, foot.y, -align, true, default));
            for (int i = s; i <= e; i++)
                points.Add((Along(path[i].Pos), path[i].Pos.y, 0f, false, path[i].Pos));
            points.Add((topAlong + exit, top.y, exit, true, default));
            yMin = Mathf.Min(foot.y, top.y) - 0.3f;
            yMax = Mathf.Max(foot.y, top.y) + 0.3f;

            // Widen the replaced range over neighbouring vertices that lie
            // inside the corridor. The path's first and last vertices are
            // never replaced; when the range reaches them they bound how far
            // the landings may extend.
            int lo = Mathf.Max(s, 1), hi = Mathf.Min(e, path.Count - 2);
            while (lo > 1 && Inside(path[lo - 1].Pos)) lo--;
            while (hi < path.Count - 2 && Inside(path[hi + 1].Pos)) hi++;
            // Landings beyond the fixed first or last vertex would carry the cart past that
            // endpoint, so they are skipped.
            float floorMin = lo - 1 == 0 ? Along(path[0].Pos) : float.MinValue;
            float floorMax = hi + 1 == path.Count - 1
                ? Along(path[path.Count - 1].Pos) : float.MaxValue;

            var added = new List<Waypoint>();
            foreach (var (along, y, offset, floor, src) in points)
            {
                if (along < floorMin - 0.1f || along > floorMax + 0.1f) continue;
                if (!floor)
                {
                    // A path vertex: moved onto the corridor's centre line at
                    // its own height and snapped onto the walkable mesh. Where
                    // no mesh lies close to that height it keeps its original
                    // position.
                    Vector3 onLine = Snap(Line(along, y), f, out var snapped)
                              && Mathf.Abs(snapped.y - y) < 0.5f
                        ? snapped : src;
                    added.Add(new Waypoint(onLine) { Stairs = true });
                    continue;
                }
                // A landing: tried at full distance beyond the stair's end,
                // then closer, until it lies on the mesh and the segment
                // between it and the stair's end is clear.
                float a = along - offset;
                Vector3 stairEnd = Line(a, y);
                foreach (float back in new[] { 1f, 0.6f, 0.3f })
                {
                    Vector3 farPt = Line(a + offset * back, y);
                    if (!Snap(farPt, f, out var at)) continue;
                    // A snap that slides more than 0.3 sideways has found a different floor, not
                    // this landing.
                    if (PathPlanner.Flat(at - farPt).magnitude > 0.3f) continue;
                    // The segment is always checked in travel order: from the landing up to the
                    // foot, or from the top out to the landing.
                    bool clear = offset < 0f
                        ? PathPlanner.SegmentClear(at, stairEnd, shape, 0.3f, 0.9f)
                        : PathPlanner.SegmentClear(stairEnd, at, shape, 0.3f, 0.9f);
                    if (!clear) continue;
                    added.Add(new Waypoint(at) { Stairs = true });
                    break;
                }
            }
            // On a two-vertex path lo exceeds hi and nothing is replaced.
            if (hi < lo) return;
            path.RemoveRange(lo, hi - lo + 1);
            path.InsertRange(lo, added);
            PathPlanner.Verbose($"Stairs {(top.y > foot.y ? "up" : "down")}: " +
                $"{added.Count} centered waypoints, rise {Mathf.Abs(top.y - foot.y):F1}m, " +
                $"run {topAlong - footAlong:F1}m");
        }

        // The uphill direction is the ring probe whose ground lies highest
        // above the ground of the opposite probe. A missed probe or too small
        // a difference falls back to the run's own direction.
        static Vector3 UphillDirection(Vector3 mid, Vector3 fallback)
        {
            const int n = 24;
            var h = new float[n];
            for (int k = 0; k < n; k++)
            {
                Vector3 d = Quaternion.Euler(0f, k * 360f / n, 0f) * Vector3.forward;
                // Probes start 2 above the ring and reach 4 down, so only ground within 2 of mid's
                // height is found.
                if (!Physics.Raycast(mid + d * 0.8f + Vector3.up * 2f, Vector3.down,
                    out var hit, 4f, PathPlanner.WorldMask, QueryTriggerInteraction.Ignore))
                    return Fallback(fallback);
                h[k] = hit.point.y;
            }
            int best = 0;
            float bestSpan = float.MinValue;
            for (int k = 0; k < n; k++)
            {
                float span = h[k] - h[(k + n / 2) % n];
                if (span > bestSpan) { bestSpan = span; best = k; }
            }
            // The steepest pair must differ by at least 0.2 in ground height to count as a slope.
            if (bestSpan < 0.2f) return Fallback(fallback);
            return Quaternion.Euler(0f, best * 360f / n, 0f) * Vector3.forward;
        }

        static Vector3 Fallback(Vector3 d)
        {
            Vector3 flat = PathPlanner.Flat(d).normalized;
            // The flat direction is flipped on a descent so the fallback always points uphill.
            return d.y >= 0f ? flat : -flat;
        }

        static bool Snap(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
        {
            // The search radius is 1, so a point further than that from the walkable mesh fails to
            // snap.
            bool ok = NavMesh.SamplePosition(p, out var hit, 1f, f);
            onMesh = hit.position;
            return ok;
        }

        static void Flag(List<Waypoint> path, int s, int e)
        {
            for (int i = s; i <= e; i++)
            {
                // Waypoint is copied out and written back, since changing a struct element in
                // place in a List does not stick.
                var w = path[i];
                w.Stairs = true;
                path[i] = w;
            }
        }
    }
}
