using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace CartPilot
{
    /// <summary>
    /// Builds a cart-sized route: base path on the mesh, corners pushed off walls, densified,
    /// stairs rewritten, swept and repaired, then tagged with choke data.
    /// </summary>
    internal static class PathPlanner
    {
        private const float DenseStep = 0.5f;           // waypoint spacing
        private const float StepClearance = 0.3f;       // geometry below this height is ignored (steps)
        private const float StairsStepClearance = 0.45f; // the same, on stairs
        private const float MaxOffMeshLeg = 10f;        // longest straight leg off the mesh
        private const float ChokeWidth = 0.5f;

        /// <summary>
        /// Only Default-layer geometry counts as a wall for sweeps and raycasts; doors are detected
        /// separately through their hinge layer.
        /// </summary>
        internal static readonly int WorldMask = LayerMask.GetMask("Default");
        internal static readonly int DoorMask = LayerMask.GetMask("PhysGrabObjectHinge");
        /// <summary>
        /// Shared path buffers reused across calls, so planning is not reentrant and must stay on
        /// one thread.
        /// </summary>
        private static readonly NavMeshPath NavPath = new NavMeshPath();
        private static readonly NavMeshPath AltPath = new NavMeshPath();
        /// <summary>
        /// Offsets are tried nearest first and alternate sides, so the smallest sideways move that
        /// works is taken.
        /// </summary>
        private static readonly float[] NudgeOffsets = { 0.2f, -0.2f, 0.4f, -0.4f, 0.6f, -0.6f };

        internal static PlanResult Plan(Vector3 from, Vector3 to, CartShape shape)
        {
            var res = new PlanResult();
            // Holds the cart mesh for the whole plan so the mesh stays the same between queries.
            using var stable = CartNavMesh.Use();

            // Prefer routes with extra wall clearance; a route that is too tight still wins
            // if that is all there is. "Partial" is whichever failed result ends nearest the goal.
            List<Vector3> corners = null;
            NavMeshQueryFilter usedF = CartNavMesh.TightFilter;
            string usedName = null;
            float bestShort = float.MaxValue;
            var candidates = new List<(List<Vector3>, NavMeshQueryFilter, string, float)>();
            foreach (var (f, name) in new[]
            {
                (CartNavMesh.ComfortableFilter, "comfortable"),
                (CartNavMesh.TightFilter, "tight"),
                (CartNavMesh.SqueezeFilter, "squeeze"),
                (CartNavMesh.GameFilter, "game"),
            })
            {
                // Both ends must land on this filter's mesh, otherwise the filter is skipped
                // entirely.
                if (!Sample(from, f, out var s) || !Sample(to, f, out var g)) continue;
                if (!NavMesh.CalculatePath(s, g, f, NavPath)) continue;
                if (NavPath.status == NavMeshPathStatus.PathInvalid || NavPath.corners.Length < 2) continue;

                // Partial path: the cart may sit on a patch of mesh cut off from the rest,
                // so try starting from spots around it.
                if (NavPath.status == NavMeshPathStatus.PathPartial)
                    TryStartsAround(from, g, f);

                // TryStartsAround may have refilled NavPath, so the status is checked again here.
                if (NavPath.status == NavMeshPathStatus.PathComplete)
                {
                    var c = new List<Vector3>(NavPath.corners);
                    candidates.Add((c, f, name, Length(c)));
                    continue;
                }

                float dist = (to - NavPath.corners[NavPath.corners.Length - 1]).magnitude;
                // Partial results are tracked only while no complete path exists, and only the one
                // ending nearest the goal is kept.
                if (candidates.Count > 0 || dist >= bestShort) continue;
                bestShort = dist;
                corners = new List<Vector3>(NavPath.corners);
                usedF = f;
                usedName = name;
                res.Partial = true;
            }
            if (candidates.Count > 0)
            {
                // Prefer clearance, but not at any cost: take the best-cleared path that
                // is within 25% (+4m) of the shortest one.
                float shortest = float.MaxValue;
                foreach (var c in candidates) shortest = Mathf.Min(shortest, c.Item4);
                // Find returns the first match in filter order, so the roomiest mesh whose path
                // fits the length limit wins. Example: with a shortest path of 20m the limit is
                // 29m.
                var pick = candidates.Find(t => t.Item4 <= shortest * 1.25f + 4f);
                corners = pick.Item1;
                usedF = pick.Item2;
                usedName = pick.Item3;
                res.Partial = false;  // a partial earlier in the list may have set it
                // Setting this to 0 only affects the log text below, since a complete path has no
                // shortfall.
                bestShort = 0f;
            }
            if (corners == null)
            {
                res.Error = "start or goal is too far from any walkable area";
                return res;
            }
            Verbose($"Base path on {usedName} mesh: {corners.Count} corners{(res.Partial ? $" (partial, {bestShort:F1}m short)" : "")}");

            // Runs before corner pushing, so an appended off-mesh goal is treated as the endpoint
            // and never moved.
            if (res.Partial) TryOffMeshFinish(corners, to, shape, res);

            PushCornersOffWalls(corners, usedF);
            var path = Densify(corners, usedF);
            StairsRewriter.Rewrite(path, shape, usedF);
            if (!ValidateAndRepair(path, shape, usedF, out var failAt, out bool tooNarrow))
            {
                res.Error = $"segment blocked for a cart this size near {failAt}";
                res.FailPoint = failAt;
                res.TooNarrow = tooNarrow;
                return res;
            }

            MarkChokes(path, shape, usedF);
            // The path starts at the cart's mesh point; prepend the real cart position.
            if (Flat(path[0].Pos - from).magnitude > StepClearance)
                path.Insert(0, new Waypoint(from));

            res.Path = path;
            return res;
        }

        internal static float Length(List<Vector3> pts)
        {
            float d = 0f;
            for (int i = 1; i < pts.Count; i++) d += (pts[i] - pts[i - 1]).magnitude;
            return d;
        }

        // Probe around the start for a walkable spot at about the same height, in line of
        // sight, with a complete path to the goal, and re-route from there.
        private static void TryStartsAround(Vector3 from, Vector3 goal, NavMeshQueryFilter f)
        {
            // Tries 16 probes, 8 compass directions at 1.5m and then at 3m, and stops at the first
            // one that yields a complete path.
            foreach (float r in new[] { 1.5f, 3f })
            for (int i = 0; i < 8; i++)
            {
                var c = from + (Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward) * r;
                if (!NavMesh.SamplePosition(c, out var hit, 1f, f)) continue;
                // Rejects a height change over 0.4m so the new start is not on another floor.
                if (Mathf.Abs(hit.position.y - from.y) > 0.4f) continue;
                if (Physics.Linecast(from + Vector3.up * 0.5f, hit.position + Vector3.up * 0.5f, WorldMask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                if (!NavMesh.CalculatePath(hit.position, goal, f, AltPath)) continue;
                if (AltPath.status != NavMeshPathStatus.PathComplete) continue;
                // Recomputing into NavPath is required because Plan reads the result from NavPath,
                // not from AltPath.
                NavMesh.CalculatePath(hit.position, goal, f, NavPath);
                Verbose($"Start moved to {hit.position} (cart was on a cut-off patch of mesh)");
                return;
            }
        }

        // The goal is where the mesh can't reach: if there's a short clear straight leg
        // from the path's end, append the goal.
        private static void TryOffMeshFinish(List<Vector3> corners, Vector3 goal, CartShape shape,
                                             PlanResult res)
        {
            // Goal may be floating above the actual surface.
            if (Physics.Raycast(goal + Vector3.up * 0.5f, Vector3.down, out var below, 3f, WorldMask,
                    QueryTriggerInteraction.Ignore))
                goal = below.point;

            var last = corners[corners.Count - 1];
            float d = Flat(goal - last).magnitude;
            // Legs under StepClearance are already close enough; legs over 10m are not trusted as
            // a straight run.
            if (d < StepClearance || d > MaxOffMeshLeg) return;
            if (!SegmentClear(last, goal, shape))
            {
                Verbose($"Off-mesh finish {last} -> {goal} blocked for the cart's size.");
                return;
            }
            corners.Add(goal);
            // The path now ends at the goal, so it is no longer treated as partial.
            res.Partial = false;
            Verbose($"Off-mesh finish: +{d:F1}m straight to {goal}");
        }

        // A walkable floor more than 1m below p.
        internal static bool FloorBelow(Vector3 p, out Vector3 floor)
        {
            using var stable = CartNavMesh.Use();
            // Tries increasing depths and takes the first hit that is more than 1m below p; the
            // sample radius of 3m could otherwise return the floor p stands on.
            foreach (float down in new[] { 1.5f, 2.5f, 4f, 6f })
                if (NavMesh.SamplePosition(p + Vector3.down * down, out var hit, 3f, CartNavMesh.GameFilter)
                    && hit.position.y < p.y - 1f)
                {
                    floor = hit.position;
                    return true;
                }
            floor = p;
            return false;
        }

        internal static bool Sample(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
        {
            // Search radius doubles 0.5, 1, 2, 4, 8; a hit more than 1.5m above or below is
            // rejected so another floor is not used.
            for (float r = 0.5f; r <= 8f; r *= 2f)
                if (NavMesh.SamplePosition(p, out var hit, r, f) && Mathf.Abs(hit.position.y - p.y) < 1.5f)
                {
                    onMesh = hit.position;
                    return true;
                }
            onMesh = p;
            return false;
        }

        // Push inner corners away from the nearest wall toward the preferred clearance, as
        // long as the moved corner gains clearance and still sees its neighbours
        // (shortest-path corners sit flush against walls)
        private static void PushCornersOffWalls(List<Vector3> corners, NavMeshQueryFilter f)
        {
            float want = Cfg.PreferredExtraClearance.Value;
            // The endpoints are never moved, only inner corners.
            for (int i = 1; i < corners.Count - 1; i++)
            {
                var p = corners[i];
                for (int iter = 0; iter < 3; iter++)
                {
                    // At most three pushes per corner; each push must increase the distance to the
                    // edge, otherwise it stops.
                    if (!NavMesh.FindClosestEdge(p, out var e, f) || e.distance >= want) break;
                    if (!NavMesh.SamplePosition(p + e.normal * (want - e.distance), out var nudged, StepClearance, f)) break;
                    if (!NavMesh.FindClosestEdge(nudged.position, out var e2, f) || e2.distance <= e.distance) break;
                    if (NavMesh.Raycast(corners[i - 1], nudged.position, out _, f)) break;
                    if (NavMesh.Raycast(nudged.position, corners[i + 1], out _, f)) break;
                    p = nudged.position;
                }
                corners[i] = p;
            }
        }

        private static List<Waypoint> Densify(List<Vector3> corners, NavMeshQueryFilter f)
        {
            var path = new List<Waypoint> { new Waypoint(corners[0]) };
            for (int s = 1; s < corners.Count; s++)
            {
                var a = corners[s - 1];
                var b = corners[s];
                // Example: a 1.3m segment gives ceil(2.6) = 3 steps of about 0.43m; a zero-length
                // segment still adds one point.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Flat(b - a).magnitude / DenseStep));
                for (int i = 1; i <= steps; i++)
                {
                    var p = Vector3.Lerp(a, b, (float)i / steps);
                    // Intermediate points take the mesh height only where the mesh lies
                    // right below them.
                    if (i < steps && NavMesh.SamplePosition(p, out var on, 1f, f)
                        && Flat(on.position - p).magnitude < 0.2f)
                        p.y = on.position.y;
                    path.Add(new Waypoint(p));
                }
            }
            return path;
        }

        // Sweep the cart along each segment; where one hits geometry, nudge a waypoint
        // aside or line up square to the gap, and reject the path if nothing fits.
        private static bool ValidateAndRepair(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f, out Vector3 failAt, out bool tooNarrow)
        {
            failAt = default;
            tooNarrow = false;
            for (int i = 0; i < path.Count - 1; i++)
            {
                bool aOn = path[i].Stairs || path[i + 1].Stairs;
                float sc = aOn ? StairsStepClearance : StepClearance;
                // The width scale is 0.8 on stairs and 0.9 elsewhere, so the sweep there is
                // narrower than the cart.
                float ws = aOn ? 0.8f : 0.9f;
                if (SegmentClear(path[i].Pos, path[i + 1].Pos, shape, sc, ws)) continue;

                int moved = i + 1;
                // A blocked first segment under 1.5m is accepted; it starts at the cart's own
                // position and usually touches the cart's surroundings.
                if (i == 0 && (Flat(path[1].Pos - path[0].Pos).magnitude < 1.5f)) continue;
                if (TryNudge(path, moved, shape, f)) continue;
                // Only reached when moving the end fails. The start index may be 0, which TryNudge
                // rejects.
                if (TryNudge(path, i, shape, f)) continue;   // maybe the segment's start can move aside

                // Otherwise line up square to the gap with extra waypoints before crossing it.
                SegmentHit(path[i].Pos, path[i + 1].Pos, shape, out var seg, sc, ws);
                if (TryStraighten(path, i, seg.point, shape, f, sc, ws, out float gapFound)) continue;
                // Reported as too narrow only when a gap was measured and it is smaller than the
                // scaled cart width.
                tooNarrow = gapFound > 0f && gapFound < 2f * shape.HalfWidth * ws;
                failAt = (path[i].Pos + path[i + 1].Pos) * 0.5f;
                Plugin.Log.LogWarning($"Route rejected: segment {i} ({path[i].Pos} -> {path[i + 1].Pos}) hits '{(seg.collider ? seg.collider.name : "?")}' at {seg.point}"
                    + (gapFound > 0f ? $", gap {gapFound:F2}m for a {2 * shape.HalfWidth:F2}m cart." : "."));
                return false;
            }
            return true;
        }

        private static bool TryNudge(List<Waypoint> path, int idx, CartShape shape, NavMeshQueryFilter f)
        {
            // The first and last waypoints are never moved, because they are the start and the
            // goal.
            if (idx <= 0 || idx >= path.Count - 1) return false;
            var prev = path[idx - 1].Pos;
            var next = path[idx + 1].Pos;
            var dir = Flat(next - prev).normalized;
            var side = Vector3.Cross(Vector3.up, dir);
            foreach (float off in NudgeOffsets)
            {
                if (!NavMesh.SamplePosition(path[idx].Pos + side * off, out var hit, StepClearance, f)) continue;
                var p = hit.position;
                if (NavMesh.Raycast(prev, p, out _, f)) continue;
                if (NavMesh.Raycast(p, next, out _, f)) continue;
                // Same segment clearance that validation uses, so a nudge that enters a
                // doorway doesn't just trigger straighten/reject afterwards.
                if (!SegmentClear(prev, p, shape) || !SegmentClear(p, next, shape)) continue;
                var wp = path[idx];
                wp.Pos = p;
                path[idx] = wp;
                Verbose($"Nudged waypoint {idx} by {off:F1}m for clearance");
                return true;
            }
            return false;
        }

        // Find the gap around the hit (nearest wall and the nearest wall roughly opposite
        // it) and insert 1-2 waypoints so the cart crosses it square. Returns false if the
        // gap is too narrow or no line-up has clear entry and exit.
        private static bool TryStraighten(List<Waypoint> path, int i, Vector3 hitPoint, CartShape shape, NavMeshQueryFilter f, float clear, float widthScale, out float gap)
        {
            gap = 0f;
            var a = path[i].Pos;
            var b = path[i + 1].Pos;
            var dir = b - a;
            // A zero hit point means BoxCast found nothing to line up against.
            if (dir.sqrMagnitude < 0.01f || hitPoint == Vector3.zero) return false;
            var cross = a + dir * Mathf.Clamp01(Vector3.Dot(hitPoint - a, dir) / dir.sqrMagnitude);

            // Feel for walls around the hit (horizontal rays, 10° steps)
            const int rays = 36, step = 360 / rays;
            var feelers = new Vector3?[rays];
            int center = -1;
            float closest = float.MaxValue;
            // Feelers are cast between step height and 1.2m above the path, so steps and low
            // geometry are ignored.
            var eye = new Vector3(cross.x, Mathf.Clamp(hitPoint.y, cross.y + StepClearance, cross.y + 1.2f), cross.z);
            for (int k = 0; k < rays; k++)
            {
                float yaw = k * Mathf.Deg2Rad * step;
                var d = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                if (!Physics.Raycast(eye, d, out var hit, 2f, WorldMask, QueryTriggerInteraction.Ignore)) continue;
                feelers[k] = hit.point;
                if (hit.distance < closest) { closest = hit.distance; center = k; }
            }
            if (center < 0) return false;

            Vector3? pick = null;
            float pickDist = float.MaxValue;
            for (int k = 0; k < rays; k++)
            {
                // The opposite wall must be more than 120° (12 rays) away from the nearest hit, so
                // the same wall is not measured twice.
                int d = Mathf.Abs(k - center) % rays;
                if (Mathf.Min(d, rays - d) <= rays / 3 || !feelers[k].HasValue) continue;
                float dist = Flat(feelers[k].Value - eye).magnitude;
                if (dist < pickDist) { pickDist = dist; pick = feelers[k]; }
            }
            if (!pick.HasValue) return false;

            var w1 = feelers[center].Value;
            var w2 = pick.Value;
            gap = Flat(w2 - w1).magnitude;
            if (gap < 2f * shape.HalfWidth * widthScale) return false;   // cart can't fit at all

            var d1 = Flat(w2 - w1).normalized;
            var d2 = Vector3.Cross(Vector3.up, d1);
            // The crossing direction is made to point the same way as the segment.
            if (Vector3.Dot(d2, dir) < 0f) d2 = -d2;
            var wmid = (w1 + w2) * 0.5f;
            wmid.y = cross.y;

            // Line-up points on both sides of the gap's middle, first close, then further out.
            foreach (float along in new[] { shape.HalfLength + 0.4f, shape.HalfLength + 0.9f })
            {
                bool haveM = SampleNear(wmid - d2 * along, f, out var mMin);
                bool haveP = SampleNear(wmid + d2 * along, f, out var mPls);
                // The near point must lie ahead of the segment start, the far one before its end.
                if (haveM && Vector3.Dot(mMin - a, d2) <= 0.1f) haveM = false;
                if (haveP && Vector3.Dot(b - mPls, d2) <= 0.1f) haveP = false;

                // A two-point line-up is tried first, then only the entry point, then only the
                // exit point.
                foreach (var line in new[]
                {
                    haveM && haveP ? new[] { mMin, mPls } : null,
                    haveM ? new[] { mMin } : null,
                    haveP ? new[] { mPls } : null,
                })
                {
                    if (line == null) continue;
                    bool ok = true;
                    var prev = a;
                    foreach (var v in line)
                    {
                        ok &= SegmentClear(prev, v, shape, clear, widthScale);
                        prev = v;
                    }
                    if (!ok || !SegmentClear(prev, b, shape, clear, widthScale)) continue;
                    for (int j = 0; j < line.Length; j++)
                        path.Insert(i + 1 + j, new Waypoint(line[j]) { Stairs = path[i].Stairs });
                    Verbose($"Lined up square to a {gap:F2}m gap with {line.Length} waypoint(s)");
                    return true;
                }
            }
            return false;
        }

        private static bool SampleNear(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
        {
            bool ok = NavMesh.SamplePosition(p, out var hit, 0.5f, f)
                      && Flat(hit.position - p).magnitude < StepClearance;
            onMesh = ok ? hit.position : p;
            return ok;
        }

        internal static bool SegmentClear(Vector3 a, Vector3 b, CartShape shape, float stepClearance = StepClearance, float widthScale = 0.9f)
            => !SegmentHit(a, b, shape, out _, stepClearance, widthScale);

        internal static bool SegmentHit(Vector3 a, Vector3 b, CartShape shape, out RaycastHit hit, float stepClearance = StepClearance, float widthScale = 0.9f)
        {
            hit = default;
            var d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return false;
            // Sweep a box the cart's width and height, skipping the bottom slab below
            // stepClearance
            float h = Mathf.Max(0.1f, (shape.Height - stepClearance) * 0.5f);
            // The box is only 0.1m deep, so the sweep covers the cart's width, not its length.
            var half = new Vector3(shape.HalfWidth * widthScale, h, 0.05f);
            var center = Vector3.up * (stepClearance + h);
            return Physics.BoxCast(a + center, half, d / len, out hit,
                Quaternion.LookRotation(d), len, WorldMask, QueryTriggerInteraction.Ignore);
        }

        // Doorway / narrow-passage detection per waypoint: measure the room on both sides
        // along the perpendicular of the heading using NavMesh raycasts, plus the mesh's
        // clearance beyond the cart's half-width on both sides.
        private static void MarkChokes(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f)
        {
            // The baked radius is larger than the cart's half-width, so the difference on both
            // sides is added to the measured room.
            float meshClear = 2f * (CartNavMesh.RadiusOf(f) - shape.HalfWidth);
            for (int i = 0; i < path.Count; i++)
            {
                var wp = path[i];
                var dir = Flat(path[Mathf.Min(i + 1, path.Count - 1)].Pos - path[Mathf.Max(i - 1, 0)].Pos).normalized;

                // Doors: a hinge (door object) near the path always counts as a chokepoint.
                wp.Door = Physics.CheckSphere(wp.Pos + Vector3.up * 0.8f, shape.HalfWidth + 0.4f, DoorMask,
                    QueryTriggerInteraction.Ignore);

                // A waypoint with no heading, such as a duplicate point, gets 2m of room and so
                // never counts as a choke from room alone.
                wp.Room = dir != Vector3.zero
                    ? Mathf.Max(0f, SideRoom(wp.Pos, Vector3.Cross(Vector3.up, dir), f) + meshClear)
                    : 2f;
                wp.Choke = wp.Door || wp.Room < ChokeWidth;
                path[i] = wp;
            }
        }

        private static float SideRoom(Vector3 p, Vector3 side, NavMeshQueryFilter f)
        {
            float Room(Vector3 dir)
            {
                // Each side is capped at 2m, so room is at most 4m plus the mesh clearance.
                if (!NavMesh.Raycast(p, p + dir * 2f, out var wall, f)) return 2f;
                return wall.distance;
            }
            return Room(side) + Room(-side);
        }

        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        internal static void Verbose(string msg)
        {
            if (Cfg.VerboseLog.Value) Plugin.Log.LogInfo(msg);
            else DiagLog.Write("verbose", msg);
        }
    }
}
