/*
 * Builds a waypoint route for a cart between two points. It asks four navigation mesh filters for
 * a path, from the roomiest down to the game's own, and prefers a complete route; failing that, it
 * keeps the partial one that ends nearest the goal. The chosen corners are pushed away from mesh
 * edges, split into roughly half-metre waypoints and passed to StairsRewriter. Each segment is
 * then checked by sweeping a cart-sized box over the world layer, and failures are repaired by
 * moving or inserting waypoints. Finally each waypoint is tagged with its side room, door
 * proximity and a choke flag, and all mesh queries share two static NavMeshPath buffers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace CartPilot
{
    // Cart-aware path generation. Try meshes baked for increasingly tight clearance in order,
    // block-check the result against the cart's whole box, and re-introduce standoff from walls.
    internal static class PathPlanner
    {
        /// <summary>
        /// Target horizontal spacing of densified waypoints; a 1.2 m flat leg becomes ceil(1.2 /
        /// 0.5) = 3 steps.
        /// </summary>
        private const float DenseStep = 0.5f;
        /// <summary>
        /// Height above the path below which obstacles are ignored by the box sweep; also reused as
        /// a horizontal tolerance for snapping, off-mesh finishes and the starting point.
        /// </summary>
        private const float StepClearance = 0.3f;
        /// <summary>
        /// Taller ignored step height used on any segment touching a stairs waypoint.
        /// </summary>
        private const float StairsStepClearance = 0.45f;
        /// <summary>
        /// Longest flat straight leg, in metres, that TryOffMeshFinish will add past a partial
        /// route's end.
        /// </summary>
        private const float MaxOffMeshLeg = 10f;
        /// <summary>
        /// Waypoints whose measured side room falls below this are flagged as chokes.
        /// </summary>
        private const float ChokeWidth = 0.5f;

        internal static readonly int WorldMask = LayerMask.GetMask("Default");
        internal static readonly int DoorMask = LayerMask.GetMask("PhysGrabObjectHinge");

        /// <summary>
        /// Shared buffer for the route under consideration; TryStartsAround overwrites it in place,
        /// which is how a rescued path reaches Plan.
        /// </summary>
        private static readonly NavMeshPath NavPath = new NavMeshPath();
        /// <summary>
        /// Scratch buffer for probing ring starts, so NavPath is only replaced once a probe has
        /// succeeded.
        /// </summary>
        private static readonly NavMeshPath AltPath = new NavMeshPath();
        /// <summary>
        /// Sideways shifts tried in order, alternating sides and growing, so the smallest shift
        /// that works wins.
        /// </summary>
        private static readonly float[] NudgeOffsets = { 0.2f, -0.2f, 0.4f, -0.4f, 0.6f, -0.6f };

        /// <summary>
        /// Returns a PlanResult with Path set on success, or Error (plus FailPoint and TooNarrow
        /// for a blocked segment) on failure; Partial stays true when only a partial route exists
        /// and no off-mesh finish was added.
        /// </summary>
        internal static PlanResult Plan(Vector3 from, Vector3 to, CartShape shape)
        {
            var result = new PlanResult();
            // Disposed when Plan returns, so every mesh query below runs inside this scope.
            using var _ = CartNavMesh.Use();

            List<Vector3> corners = null;
            NavMeshQueryFilter usedFilter = CartNavMesh.TightFilter;
            string usedMesh = null;
            // Distance from the raw goal to the end of the best partial route so far.
            float bestShort = float.MaxValue;
            // Complete routes found on each mesh, chosen between below.
            var complete = new List<(List<Vector3> corners, NavMeshQueryFilter filter, string mesh, float length)>();
            (List<Vector3> corners, NavMeshQueryFilter filter, string mesh, float length) lastResort = default;

            // Meshes from the roomiest to the game's own, which is only the last resort.
            foreach (var (filter, meshName) in new (NavMeshQueryFilter, string)[]
            {
                (CartNavMesh.ComfortableFilter, "comfortable"), (CartNavMesh.TightFilter, "tight"),
                (CartNavMesh.SqueezeFilter, "squeeze"), (CartNavMesh.GameFilter, "game"),
            })
            {
                // Both endpoints are snapped onto this mesh first; if either has no mesh nearby,
                // the mesh is skipped.
                if (!Sample(from, filter, out var fromOnMesh) || !Sample(to, filter, out var toOnMesh)) continue;
                if (!NavMesh.CalculatePath(fromOnMesh, toOnMesh, filter, NavPath)) continue;
                if (NavPath.status == NavMeshPathStatus.PathInvalid || NavPath.corners.Length < 2) continue;
                // May replace NavPath with a complete path from a nearby start, which is why the
                // status is tested again below.
                if (NavPath.status == NavMeshPathStatus.PathPartial) TryStartsAround(from, toOnMesh, filter);

                if (NavPath.status == NavMeshPathStatus.PathComplete)
                {
                    // Copied because NavPath is overwritten by the next mesh.
                    var pts = new List<Vector3>(NavPath.corners);
                    // A game mesh route through a blocked area is kept only if nothing else is found.
                    if (meshName == "game" && CartNavMesh.CrossesBlocked(pts))
                    {
                        Verbose("Game mesh route goes through a blocked area, kept as last resort.");
                        // Only one last resort can exist, since the game filter appears once in
                        // the list.
                        lastResort = (pts, filter, meshName, Length(pts));
                        continue;
                    }
                    complete.Add((pts, filter, meshName, Length(pts)));
                    continue;
                }

                // PathPartial: keep the partial route that ends closest to the goal, as long as
                // no complete route has been found.
                float shortBy = (to - NavPath.corners[NavPath.corners.Length - 1]).magnitude;
                // Partial routes stop being collected once any complete route exists; a partial
                // stored earlier is replaced below if a complete one turns up later.
                if (complete.Count == 0 && shortBy < bestShort)
                {
                    bestShort = shortBy;
                    corners = new List<Vector3>(NavPath.corners);
                    usedFilter = filter;
                    usedMesh = meshName;
                    result.Partial = true;
                }
            }

            if (complete.Count == 0 && lastResort.corners != null)
                complete.Add(lastResort);
            if (complete.Count > 0)
            {
                // Among complete routes take the roomiest mesh's one unless it is much longer
                // than the shortest.
                float shortest = float.MaxValue;
                foreach (var p in complete) shortest = Mathf.Min(shortest, p.length);
                // Find returns the first qualifying entry in mesh order, so the earliest mesh wins
                // when within 25% plus 4 m of the shortest: with a 20 m shortest, a 28 m
                // comfortable route (limit 29 m) beats a 20 m tight one. The shortest route always
                // qualifies.
                var best = complete.Find(t => t.length <= shortest * 1.25f + 4f);
                corners = best.corners;
                usedFilter = best.filter;
                usedMesh = best.mesh;
                result.Partial = false;
                bestShort = 0f;
            }

            // Reached only when no mesh produced any route at all.
            if (corners == null)
            {
                result.Error = "start or goal is too far from any walkable area";
                return result;
            }

            Verbose($"Base path on {usedMesh} mesh: {corners.Count} corners" +
                    (result.Partial ? $" (partial, {bestShort:F1}m short)" : ""));
            // A partial route may still be finished with a straight leg to the goal.
            if (result.Partial)
                TryOffMeshFinish(corners, to, shape, result);
            Verbose("Corners: " + string.Join(" ", corners));

            // Re-introduce standoff from walls.
            PushCornersOffWalls(corners, usedFilter);

            // Densify and the later repair steps use the chosen route's filter so their samples
            // land on that same mesh.
            var path = Densify(corners, usedFilter);
            StairsRewriter.Rewrite(path, shape, usedFilter);

            // Stops at the first segment that can't be cleared or repaired; the whole route is
            // discarded rather than returned partly checked.
            if (!ValidateAndRepair(path, shape, usedFilter, out var failAt, out var tooNarrow))
            {
                result.Error = $"segment blocked for a cart this size near {failAt}";
                result.FailPoint = failAt;
                result.TooNarrow = tooNarrow;
                return result;
            }

            MarkChokes(path, shape, usedFilter);

            // When the route starts more than 0.3 m (flat) from the cart, the cart's own position
            // is put in front so the first leg begins where it stands.
            if (Flat(path[0].Pos - from).magnitude > StepClearance)
                path.Insert(0, new Waypoint(from));
            result.Path = path;
            return result;
        }

        /// <summary>
        /// Sum of straight segment lengths, height included; 0 for fewer than two points.
        /// </summary>
        internal static float Length(List<Vector3> pts)
        {
            float l = 0;
            for (int i = 1; i < pts.Count; i++) l += (pts[i] - pts[i - 1]).magnitude;
            return l;
        }

        /// <summary>PathPartial often means the start sits on a cut-off scrap of mesh; try starts
        /// on rings around it and, once one reaches the goal completely, recompute the path
        /// from there.</summary>
        private static void TryStartsAround(Vector3 from, Vector3 goal, NavMeshQueryFilter f)
        {
            // Up to 16 candidates: 8 headings 45 degrees apart at 1.5 m, then at 3 m; the first
            // that passes every check wins.
            foreach (float radius in new[] { 1.5f, 3f })
                for (int i = 0; i < 8; i++)
                {
                    var cand = from + Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * radius;
                    if (!NavMesh.SamplePosition(cand, out var hit, 1f, f)) continue;
                    // Rejects candidates more than 0.4 m above or below the cart, as being on
                    // another level.
                    if (Mathf.Abs(hit.position.y - from.y) > 0.4f) continue;
                    // A ring candidate behind a wall doesn't count.
                    if (Physics.Linecast(from + Vector3.up * 0.5f, hit.position + Vector3.up * 0.5f,
                            WorldMask, QueryTriggerInteraction.Ignore)) continue;
                    if (!NavMesh.CalculatePath(hit.position, goal, f, AltPath) ||
                        AltPath.status != NavMeshPathStatus.PathComplete) continue;
                    // Recomputed into NavPath only after AltPath proved complete; if no candidate
                    // works, NavPath stays the partial path.
                    NavMesh.CalculatePath(hit.position, goal, f, NavPath);
                    Verbose($"Start moved to {hit.position} (cart was on a cut-off patch of mesh)");
                    return;
                }
        }

        /// <summary>Last-resort finish for partial routes: if the leg between the partial end and
        /// the goal (snapped to its floor) is within reach and clear for the cart's box, add the
        /// goal itself; otherwise the partial path stays.</summary>
        private static void TryOffMeshFinish(List<Vector3> corners, Vector3 goal, CartShape shape,
            PlanResult res)
        {
            // Snaps the goal onto world floor found within 2.5 m below it; with no hit the raw
            // goal is used.
            if (Physics.Raycast(goal + Vector3.up * 0.5f, Vector3.down, out var gh, 3f,
                    WorldMask, QueryTriggerInteraction.Ignore))
                goal = gh.point;
            Vector3 last = corners[corners.Count - 1];
            float run = Flat(goal - last).magnitude;
            // Legs under 0.3 m or over 10 m are left alone, and the route stays partial.
            if (run < StepClearance || run > MaxOffMeshLeg) return;
            if (!SegmentClear(last, goal, shape, StepClearance, 0.9f))
            {
                Verbose($"Off-mesh finish {last} -> {goal} blocked for the cart's size.");
                return;
            }
            corners.Add(goal);
            res.Partial = false;
            Verbose($"Off-mesh finish: +{run:F1}m straight to {goal}");
        }

        /// <summary>Find walkable floor at least 1 m below p, probing ever deeper; returns false
        /// if nothing's below (caller keeps the original point).</summary>
        internal static bool FloorBelow(Vector3 p, out Vector3 floor)
        {
            using var _ = CartNavMesh.Use();
            // Probes at growing depths, each searching 3 m around on the game mesh; a hit only
            // counts more than 1 m below p, so with p.y = 10 a point at 8.5 is taken but one at
            // 9.5 is not.
            foreach (float probe in new[] { 1.5f, 2.5f, 4f, 6f })
                if (NavMesh.SamplePosition(p + Vector3.down * probe, out var hit, 3f, CartNavMesh.GameFilter) &&
                    hit.position.y < p.y - 1f)
                {
                    floor = hit.position;
                    return true;
                }
            floor = p;
            return false;
        }

        /// <summary>Nearest mesh point to p, expanding search radius until something walkable
        /// that is not on a different floor.</summary>
        internal static bool Sample(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
        {
            // Five attempts, with radii 0.5, 1, 2, 4 and 8 m; a hit more than 1.5 m above or below
            // p counts as no hit for that radius.
            for (float dist = 0.5f; dist <= 8f; dist *= 2f)
                if (NavMesh.SamplePosition(p, out var hit, dist, f) &&
                    Mathf.Abs(hit.position.y - p.y) < 1.5f)
                {
                    onMesh = hit.position;
                    return true;
                }
            // On failure the unsnapped p is handed back.
            onMesh = p;
            return false;
        }

        private static void PushCornersOffWalls(List<Vector3> corners, NavMeshQueryFilter f)
        {
            // Target distance from mesh edges, read from configuration.
            float standoff = Cfg.PreferredExtraClearance.Value;
            // The first and last corners stay put; only interior corners move.
            for (int i = 1; i < corners.Count - 1; i++)
            {
                Vector3 c = corners[i];
                // Up to three pushes per corner; the loop stops at the first push that fails to
                // help.
                for (int k = 0; k < 3; k++)
                {
                    if (!NavMesh.FindClosestEdge(c, out var e, f)) break;
                    if (e.distance >= standoff) break;
                    // Moves along the edge normal by the shortfall (standoff 0.5 m with the edge
                    // 0.2 m away moves 0.3 m), then re-snaps within 0.3 m.
                    if (!NavMesh.SamplePosition(c + e.normal * (standoff - e.distance), out var moved,
                                                StepClearance, f)) break;
                    if (!NavMesh.FindClosestEdge(moved.position, out var e2, f)) break;
                    // A move that doesn't increase the distance to the nearest edge is rejected.
                    if (e2.distance <= e.distance) break;
                    // The moved corner must keep straight mesh visibility to both neighbours; the
                    // previous neighbour is already in its moved position.
                    if (NavMesh.Raycast(corners[i - 1], moved.position, out _, f) ||
                        NavMesh.Raycast(moved.position, corners[i + 1], out _, f)) break;
                    c = moved.position;
                }
                corners[i] = c;
            }
        }

        private static List<Waypoint> Densify(List<Vector3> corners, NavMeshQueryFilter f)
        {
            // The first corner starts the list, and each segment adds its points without its
            // start, so corners are not duplicated.
            var path = new List<Waypoint> { new Waypoint(corners[0]) };
            for (int i = 1; i < corners.Count; i++)
            {
                Vector3 a = corners[i - 1], b = corners[i];
                // At least one step, so a zero-length segment still adds its end point.
                int n = Mathf.Max(1, Mathf.CeilToInt(Flat(b - a).magnitude / DenseStep));
                for (int s = 1; s <= n; s++)
                {
                    Vector3 q = Vector3.Lerp(a, b, (float)s / n);
                    // Intermediate points take the height of the mesh right below them.
                    Vector3 probe = new Vector3(q.x, path[path.Count - 1].Pos.y, q.z);
                    // The last point of each segment (s == n) keeps the corner's own height; a
                    // sample more than 0.2 m away horizontally is ignored.
                    if (s < n && NavMesh.SamplePosition(probe, out var hit, 1f, f) &&
                        Flat(hit.position - q).magnitude < 0.2f)
                        q.y = hit.position.y;
                    path.Add(new Waypoint(q));
                }
            }
            return path;
        }

        private static bool ValidateAndRepair(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f,
            out Vector3 failAt, out bool tooNarrow)
        {
            failAt = default;
            tooNarrow = false;
            // path.Count is re-read each pass because TryStraighten may insert waypoints, which
            // are then checked in turn.
            for (int i = 0; i < path.Count - 1; i++)
            {
                // Segments touching stairs ignore taller steps and test a narrower box (80%
                // instead of 90% of the width).
                bool stairs = path[i].Stairs || path[i + 1].Stairs;
                float clear = stairs ? StairsStepClearance : StepClearance;
                float scale = stairs ? 0.8f : 0.9f;
                if (SegmentClear(path[i].Pos, path[i + 1].Pos, shape, clear, scale)) continue;
                // The cart's first point is where the cart sits, which by definition offers
                // clearance for its box.
                if (i == 0 && Flat(path[1].Pos - path[0].Pos).magnitude < 1.5f) continue;
                // Tries moving the far waypoint first, then the near one; TryNudge refuses either
                // end of the path.
                if (TryNudge(path, i + 1, shape, f, clear, scale)) continue;
                if (TryNudge(path, i, shape, f, clear, scale)) continue;
                // If nothing is hit, hit stays default and its zero point makes TryStraighten give
                // up.
                SegmentHit(path[i].Pos, path[i + 1].Pos, shape, out var hit, clear, scale);
                if (TryStraighten(path, i, hit.point, shape, f, clear, scale, out float gap)) continue;
                // TooNarrow only when a gap was measured and it is narrower than the scaled cart
                // width.
                tooNarrow = gap > 0f && gap < 2f * shape.HalfWidth * scale;
                failAt = (path[i].Pos + path[i + 1].Pos) * 0.5f;
                Plugin.Log.LogWarning($"Route rejected: segment {i} ({path[i].Pos} -> {path[i + 1].Pos}) hits " +
                    $"'{(hit.collider ? hit.collider.name : "?")}' at {hit.point}" +
                    (gap > 0f ? $", gap {gap:F2}m for a {2f * shape.HalfWidth:F2}m cart." : "."));
                return false;
            }
            return true;
        }

        /// <summary>Measure the gap around an obstruction with a ring of flat rays and line the
        /// cart up square to it with waypoints on either side.</summary>
        private static bool TryStraighten(List<Waypoint> path, int i, Vector3 hitPoint, CartShape shape,
            NavMeshQueryFilter f, float clear, float widthScale, out float gap)
        {
            gap = 0f;
            Vector3 a = path[i].Pos, b = path[i + 1].Pos;
            Vector3 seg = b - a;
            // A too-short segment, or the zero point of a missed hit, gives up at once.
            if (seg.sqrMagnitude < 0.01f || hitPoint == Vector3.zero) return false;
            // Foot is the hit point projected onto the segment, clamped to its ends.
            Vector3 foot = a + seg * Mathf.Clamp01(Vector3.Dot(hitPoint - a, seg) / seg.sqrMagnitude);
            // Rays are cast at the hit's height, held between 0.3 m and 1.2 m above the foot.
            Vector3 eye = new Vector3(foot.x, Mathf.Clamp(hitPoint.y, foot.y + StepClearance, foot.y + 1.2f), foot.z);

            // The nearest hit is one side of the gap, the nearest hit at least 130 degrees away
            // from it the other.
            const int Rays = 36;
            var hits = new Vector3?[Rays];
            int nearest = -1;
            float nearestDist = float.MaxValue;
            // 36 flat rays, 10 degrees apart, each 2 m long against the world layer.
            for (int k = 0; k < Rays; k++)
            {
                float ang = k * Mathf.PI * 2f / Rays;
                if (!Physics.Raycast(eye, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)), out var rh, 2f,
                        WorldMask, QueryTriggerInteraction.Ignore)) continue;
                hits[k] = rh.point;
                if (rh.distance < nearestDist)
                {
                    nearestDist = rh.distance;
                    nearest = k;
                }
            }
            if (nearest < 0) return false;

            Vector3? opposite = null;
            float oppositeDist = float.MaxValue;
            for (int k = 0; k < Rays; k++)
            {
                // Angular distance in ray steps, counted the short way round; 13 steps is 130
                // degrees.
                int steps = Mathf.Abs(k - nearest) % Rays;
                if (!hits[k].HasValue || Mathf.Min(steps, Rays - steps) < 13) continue;
                float dist = Flat(hits[k].Value - eye).magnitude;
                if (dist < oppositeDist)
                {
                    oppositeDist = dist;
                    opposite = hits[k];
                }
            }
            if (!opposite.HasValue) return false;

            Vector3 near = hits[nearest].Value;
            gap = Flat(opposite.Value - near).magnitude;
            // A gap narrower than the scaled cart width can't be lined up; gap stays set for the
            // caller.
            if (gap < 2f * shape.HalfWidth * widthScale)
                return false;
            Vector3 tangent = Flat(opposite.Value - near).normalized;
            // Horizontal direction across the gap, flipped to point the same way as the segment.
            Vector3 inward = Vector3.Cross(Vector3.up, tangent);
            if (Vector3.Dot(inward, seg) < 0f) inward = -inward;
            Vector3 center = (near + opposite.Value) * 0.5f;
            center.y = foot.y;
            // Waypoints go this far before and after the gap's centre, first close, then farther:
            // with HalfLength 0.6 m, 1.0 m and then 1.5 m.
            foreach (float outward in new[] { shape.HalfLength + 0.4f, shape.HalfLength + 0.9f })
            {
                // The first point must lie more than 0.1 m past a, the second more than 0.1 m
                // before b, measured along the crossing direction.
                bool fL = SampleNear(center - inward * outward, f, out Vector3 pL) && Vector3.Dot(pL - a, inward) > 0.10f;
                bool fR = SampleNear(center + inward * outward, f, out Vector3 pR) && Vector3.Dot(b - pR, inward) > 0.10f;
                // Both points are tried first, then each alone; a candidate needs a clear box
                // sweep from a through its points to b.
                foreach (var cand in new[]
                {
                    fL && fR ? new[] { pL, pR } : null,
                    fL ? new[] { pL } : null,
                    fR ? new[] { pR } : null,
                })
                {
                    if (cand == null) continue;
                    bool ok = true;
                    Vector3 prev = a;
                    foreach (var c in cand) { ok &= SegmentClear(prev, c, shape, clear, widthScale); prev = c; }
                    if (!ok || !SegmentClear(prev, b, shape, clear, widthScale)) continue;
                    for (int k = 0; k < cand.Length; k++)
                        path.Insert(i + 1 + k, new Waypoint(cand[k]) { Stairs = path[i].Stairs });
                    Verbose($"Lined up square to a {gap:F2}m gap with {cand.Length} waypoint(s)");
                    return true;
                }
            }
            return false;
        }

        // Mesh point close to p, taken from the mesh's own surface.
        private static bool SampleNear(Vector3 p, NavMeshQueryFilter f, out Vector3 onMesh)
        {
            // Accepted only if the mesh point lies within 0.3 m horizontally of p.
            bool ok = NavMesh.SamplePosition(p, out var hit, 0.5f, f) &&
                      Flat(hit.position - p).magnitude < StepClearance;
            onMesh = ok ? hit.position : p;
            return ok;
        }

        private static bool TryNudge(List<Waypoint> path, int idx, CartShape shape, NavMeshQueryFilter f,
            float clear, float widthScale)
        {
            // The first and last waypoints are never moved.
            if (idx <= 0 || idx >= path.Count - 1) return false;
            Vector3 prev = path[idx - 1].Pos, next = path[idx + 1].Pos;
            Vector3 dir = Flat(next - prev).normalized;
            // Shifts are perpendicular to the line from the previous to the next waypoint, not to
            // either segment.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            foreach (float dist in NudgeOffsets)
            {
                if (!NavMesh.SamplePosition(path[idx].Pos + side * dist, out var hit, StepClearance, f)) continue;
                var moved = hit.position;
                // NavMesh.Raycast returning true means the mesh is cut between the points, so this
                // shift is dropped.
                if (NavMesh.Raycast(prev, moved, out _, f) || NavMesh.Raycast(moved, next, out _, f)) continue;
                if (!SegmentClear(prev, moved, shape, clear, widthScale) ||
                    !SegmentClear(moved, next, shape, clear, widthScale)) continue;
                var w = path[idx];
                w.Pos = moved;
                path[idx] = w;
                Verbose($"Nudged waypoint {idx} by {dist:F1}m for clearance");
                return true;
            }
            return false;
        }

        /// <summary>Step-clearance BoxCast with a cart-sized box over the whole segment.</summary>
        internal static bool SegmentClear(Vector3 a, Vector3 b, CartShape shape,
            float stepClearance = StepClearance, float widthScale = 0.9f)
        {
            return !SegmentHit(a, b, shape, out _, stepClearance, widthScale);
        }

        internal static bool SegmentHit(Vector3 a, Vector3 b, CartShape shape, out RaycastHit hit,
            float stepClearance = StepClearance, float widthScale = 0.9f)
        {
            hit = default;
            Vector3 delta = b - a;
            float len = delta.magnitude;
            // Segments under 1 cm report no hit and leave hit at its default.
            if (len < 0.01f) return false;
            // The box spans from stepClearance up to the cart's height: Height 1.0 m with
            // clearance 0.3 m gives a half-height of 0.35 m centred 0.65 m above the path, with at
            // least 0.1 m.
            float halfHeight = Mathf.Max(0.1f, (shape.Height - stepClearance) * 0.5f);
            // A thin 0.05 m depth along the travel direction; the cast length covers the segment.
            var extents = new Vector3(shape.HalfWidth * widthScale, halfHeight, 0.05f);
            Vector3 center = Vector3.up * (stepClearance + halfHeight);
            return Physics.BoxCast(a + center, extents, delta / len, out hit,
                Quaternion.LookRotation(delta), len, WorldMask, QueryTriggerInteraction.Ignore);
        }

        private static void MarkChokes(List<Waypoint> path, CartShape shape, NavMeshQueryFilter f)
        {
            float radius = CartNavMesh.RadiusOf(f);
            // The mesh is inset by its agent radius; add back what that leaves beyond the cart.
            float embed = 2f * (radius - shape.HalfWidth);
            for (int i = 0; i < path.Count; i++)
            {
                var w = path[i];
                // Direction from the previous to the next waypoint, clamped at the path ends.
                Vector3 dir = Flat(path[Mathf.Min(i + 1, path.Count - 1)].Pos -
                                   path[Mathf.Max(i - 1, 0)].Pos).normalized;
                // Any door hinge near the cart flags the waypoint.
                w.Door = Physics.CheckSphere(w.Pos + Vector3.up * 0.8f, shape.HalfWidth + 0.4f,
                    DoorMask, QueryTriggerInteraction.Ignore);
                // A zero direction, as with a single-point path, gives 2 m of room.
                w.Room = dir == Vector3.zero ? 2f :
                    Mathf.Max(0f, SideRoom(w.Pos, Vector3.Cross(Vector3.up, dir), f) + embed);
                w.Choke = w.Door || w.Room < ChokeWidth;
                path[i] = w;
            }
        }

        private static float SideRoom(Vector3 p, Vector3 side, NavMeshQueryFilter f)
        {
            float Room(Vector3 dir)
            {
                // Each side is capped at 2 m, so SideRoom never exceeds 4 m.
                if (!NavMesh.Raycast(p, p + dir * 2f, out var hit, f)) return 2f;
                return hit.distance;
            }
            return Room(side) + Room(-side);
        }

        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        internal static void Verbose(string msg)
        {
            // Goes to the main log only when verbose logging is enabled; otherwise to the
            // diagnostic log under a verbose tag.
            if (Cfg.VerboseLog.Value) Plugin.Log.LogInfo(msg);
            else DiagLog.Write("verbose", msg);
        }
    }
}
