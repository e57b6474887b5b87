using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;

namespace CartPilot;

// The cart bakes its own meshes beside the game's, one per clearance, from the same sources the game's surface uses:
//
//   Comfortable  the cart's radius plus the preferred extra clearance
//   Tight        the cart's radius
//   Squeeze      half the cart's radius, but never under 0.25m
internal static class CartNavMesh
{
    private class Layer
    {
        public string Name;
        public float Radius;
        public NavMeshData Data;
        public NavMeshDataInstance Instance;
        public AsyncOperation Op;
        public int AgentTypeId = -1;
    }

    private static readonly Layer Comfortable = new() { Name = "comfortable" };
    private static readonly Layer Tight = new() { Name = "tight" };
    private static readonly Layer Squeeze = new() { Name = "squeeze" };
    private static readonly Layer[] Layers = { Comfortable, Tight, Squeeze };

    internal static bool Busy => Array.Exists(Layers, l => IsRunning(l.Op));
    internal static bool Ready => !Busy && Array.TrueForAll(Layers, l => l.Data != null);

    internal static NavMeshQueryFilter ComfortableFilter => Filter(Comfortable);
    internal static NavMeshQueryFilter TightFilter => Filter(Tight);
    internal static NavMeshQueryFilter SqueezeFilter => Filter(Squeeze);
    internal static NavMeshQueryFilter GameFilter
    {
        get
        {
            var s = GameSurface();
            return new NavMeshQueryFilter { agentTypeID = s != null ? s.agentTypeID : 0, areaMask = -1 };
        }
    }

    private static NavMeshQueryFilter Filter(Layer l) =>
        new() { agentTypeID = l.AgentTypeId, areaMask = -1 };

    internal static float TightRadius => Tight.Radius;

    // the clearance a filter's mesh was baked with; an agent type that is not the cart's asks the game's settings
    internal static float RadiusOf(NavMeshQueryFilter f)
    {
        if (f.agentTypeID == Comfortable.AgentTypeId)
        {
            return Comfortable.Radius;
        }
        if (f.agentTypeID == Squeeze.AgentTypeId)
        {
            return Squeeze.Radius;
        }
        if (f.agentTypeID == Tight.AgentTypeId)
        {
            return Tight.Radius;
        }
        // Unknown agent types, including the game's own, report the radius from their navigation
        // settings.
        return NavMesh.GetSettingsByID(f.agentTypeID).agentRadius;
    }

    private static bool IsRunning(AsyncOperation op) => op != null && !op.isDone;

    // rebakes the cart's layers when the level, the radius or the extra clearance changed; false until they are done
    internal static bool EnsureBaked(float radius, float maxGap)
    {
        var surface = GameSurface();
        if (surface == null || surface.navMeshData == null)
        {
            return false;
        }

        var extra = Cfg.PreferredExtraClearance.Value;

        // While a bake is still running the request is left for a later call, because the layers'
        // data would be rebuilt mid-operation.
        if ((surface.navMeshData != bakedFromGameData || !Mathf.Approximately(radius, bakedRadius) ||
             !Mathf.Approximately(extra, bakedExtra)) && !Busy)
        {
            if (surface.navMeshData != bakedFromGameData)
            {
                Blocked.Clear();     // a blockage follows the terrain: a new level is a new map
            }
            bakedFromGameData = surface.navMeshData;
            bakedRadius = radius;
            bakedExtra = extra;
            linksResolved = false;     // link ends are sampled at each layer's radius
            Comfortable.Radius = radius + extra;    // the preferred sits a little further off the walls
            Tight.Radius = radius;
            Squeeze.Radius = Mathf.Max(0.25f, radius * 0.5f);

            foreach (var l in Layers)
            {
                // Clearing Data makes Ready false until the new bake finishes, and makes Rebuild
                // create fresh data for the new level.
                l.Data = null;
            }
            baseSources = CollectSources(surface);
            // A volume surface bakes only its own box; otherwise the bounds span all its sources.
            baseBounds = surface.collectObjects == CollectObjects.Volume
                ? new Bounds(surface.center, new Vector3(Mathf.Abs(surface.size.x), Mathf.Abs(surface.size.y), Mathf.Abs(surface.size.z)))
                : CalculateWorldBounds(surface, baseSources);

            Rebuild(surface);
            Plugin.Log.LogInfo($"Baking cart NavMesh (tight r={Tight.Radius:F2}, comfortable r={Comfortable.Radius:F2})...");
            return false;
        }

        if (Ready && useDepth == 0)
        {
            // with none of the cart's layers added, the triangulation is the game's mesh alone
            if (gapsFromGameData != bakedFromGameData || !Mathf.Approximately(maxGap, gapsMax))
            {
                gapsFromGameData = bakedFromGameData;
                gapsMax = maxGap;
                FindGaps(maxGap);
            }
        }
        return Ready;
    }

    #region gap links

    // a small drop-free gap in the floor: A and B are its two rims, Out points from A's side across to B's
    private struct Gap
    {
        public Vector3 A;
        public Vector3 B;
        public Vector3 Out;
    }

    private static readonly List<Gap> Gaps = new();
    private static float gapsMax = -1f;
    private static readonly List<NavMeshLinkData> LinkData = new();
    private static readonly List<NavMeshLinkInstance> LinkInstances = new();
    private static readonly NavMeshPath LinkCheck = new();

    private static Vector3Int Key(Vector3 p) => Vector3Int.RoundToInt(p * 50f);

    // solid floor straight below p, within a short distance of the height y
    private static bool FloorAt(Vector3 p, float y, out float hitY)
    {
        hitY = 0f;
        if (!Physics.Raycast(new Vector3(p.x, y + 0.5f, p.z), Vector3.down, out var hit, 0.8f, PathPlanner.WorldMask,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        hitY = hit.point.y;
        return true;
    }

    // walks the border of the game's mesh and looks outward for a short stretch without floor followed by floor
    // at the same height again
    private static void FindGaps(float maxGap)
    {
        Gaps.Clear();
        LinkData.Clear();
        linksResolved = false;
        // Below 0.2m the scan could never close a gap, since floor within that distance would only
        // show as a step; with the lists cleared there are simply no links.
        if (maxGap < 0.2f)
        {
            return;
        }

        var triangulation = NavMesh.CalculateTriangulation();
        var vertices = triangulation.vertices;
        var indices = triangulation.indices;

        // every edge by its rounded ends: the corners of the first triangle that has it, and how many triangles share it
        var edges = new Dictionary<(Vector3Int, Vector3Int), (int A, int B, int Opposite, int Count)>();
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var ia = indices[t + k];
                var ib = indices[t + (k + 1) % 3];
                var io = indices[t + (k + 2) % 3];
                var ka = Key(vertices[ia]);
                var kb = Key(vertices[ib]);
                // Orders the two rounded ends so an edge gets the same key from both of its
                // triangles, whichever way round each one lists it.
                var key = ka.x > kb.x || ka.x == kb.x && (ka.y > kb.y || ka.y == kb.y && ka.z > kb.z) ? (kb, ka) : (ka, kb);
                // The first triangle to list an edge keeps its corners, so A, B and Opposite
                // always come from the same triangle and the outward test below stays consistent.
                edges[key] = edges.TryGetValue(key, out var seen)
                    ? (seen.A, seen.B, seen.Opposite, seen.Count + 1)
                    : (ia, ib, io, 1);
            }
        }

        foreach (var edge in edges.Values)
        {
            if (edge.Count != 1)
            {
                continue;    // only the border of the mesh
            }

            var start = vertices[edge.A];
            var along = PathPlanner.Flat(vertices[edge.B] - start);
            var length = along.magnitude;
            if (length < 0.05f)
            {
                continue;
            }
            along /= length;
            var outward = Vector3.Cross(Vector3.up, along);
            // The third corner of the triangle lies on the inner side of a border edge, so the
            // perpendicular is flipped to point away from it.
            if (Vector3.Dot(outward, PathPlanner.Flat(vertices[edge.Opposite] - start)) > 0f)
            {
                outward = -outward;
            }

            // Samples one metre apart, starting half a metre in or at the middle of short edges: a
            // 1.6m edge is probed once, at 0.5m.
            for (var s = Mathf.Min(0.5f, length * 0.5f); s < length; s++)
            {
                var p = start + along * s;
                // Floor 0.7m out means this stretch of border has no hole right beside it.
                if (FloorAt(p + outward * 0.7f, p.y, out _))
                {
                    continue;
                }

                var gapStart = -1f;
                var gapEnd = -1f;
                // Scans in 0.1m steps far enough to pass a gap of maxGap beyond the 0.7m first
                // probe: with maxGap 0.5 it reaches 1.4m.
                for (var d = 0f; d <= 0.7f + maxGap + 0.2f; d += 0.1f)
                {
                    // Floor more than 0.2m above or below the rim does not count, so steps and
                    // drops are never taken as gaps.
                    var floor = FloorAt(p + outward * d, p.y, out var floorY) && Mathf.Abs(floorY - p.y) < 0.2f;
                    if (gapStart < 0f)
                    {
                        if (!floor)
                        {
                            gapStart = d;
                        }
                    }
                    else if (floor)
                    {
                        gapEnd = d;
                        break;
                    }
                }
                // Both a missing rim and a gap wider than maxGap are skipped, so only closed gaps
                // within the limit are linked.
                if (gapStart < 0f || gapEnd < 0f || gapEnd - gapStart > maxGap)
                {
                    continue;
                }

                // A starts 0.1m back from the first empty sample, which keeps it on solid floor.
                var a = p + outward * Mathf.Max(0f, gapStart - 0.1f);
                var b = p + outward * gapEnd;
                // A clear line 0.4m up, reaching 0.3m past B, keeps gaps with a wall or obstacle
                // across them out.
                if (Physics.Linecast(a + Vector3.up * 0.4f, b + outward * 0.3f + Vector3.up * 0.4f, PathPlanner.WorldMask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                var mid = (a + b) * 0.5f;
                // Gaps whose middles lie within 0.8m of one already found are dropped, so
                // neighbouring samples of one gap give a single link.
                if (!Gaps.Exists(g => ((g.A + g.B) * 0.5f - mid).sqrMagnitude < 0.8f * 0.8f))
                {
                    Gaps.Add(new Gap { A = a, B = b, Out = outward });
                }
            }
        }

        Plugin.Log.LogInfo($"Small floor gaps the cart can roll over: {Gaps.Count}");
        foreach (var g in Gaps)
        {
            PathPlanner.Verbose($"Gap {g.A} -> {g.B} ({PathPlanner.Flat(g.B - g.A).magnitude:F2}m)");
        }
    }

    // one link per layer and gap, unless that layer already joins both sides with a short path
    private static void ResolveLinks()
    {
        // Set before the work, so only a rebake or FindGaps resetting it makes the next scope
        // resolve again.
        linksResolved = true;
        LinkData.Clear();
        foreach (var l in Layers)
        {
            var filter = Filter(l);
            foreach (var g in Gaps)
            {
                // Each end is pushed back from the rim by the layer's radius plus 0.2m, because a
                // mesh baked with that clearance stops that far from the edge.
                if (!NavMesh.SamplePosition(g.A - g.Out * (l.Radius + 0.2f), out var from, 0.5f, filter) ||
                    !NavMesh.SamplePosition(g.B + g.Out * (l.Radius + 0.2f), out var to, 0.5f, filter))
                {
                    continue;
                }
                // A complete path under 6m across this layer already connects the two rims, so a
                // link would only add a shortcut it does not need.
                if (NavMesh.CalculatePath(from.position, to.position, filter, LinkCheck) &&
                    LinkCheck.status == NavMeshPathStatus.PathComplete &&
                    PathPlanner.Length(new List<Vector3>(LinkCheck.corners)) < 6f)
                {
                    continue;
                }
                LinkData.Add(new NavMeshLinkData
                {
                    startPosition = from.position,
                    endPosition = to.position,
                    width = 0f,
                    bidirectional = true,
                    costModifier = -1f,
                    area = 0,
                    agentTypeID = l.AgentTypeId
                });
            }
        }
        Plugin.Log.LogInfo($"Gap links on cart meshes: {LinkData.Count}");
    }

    #endregion

    #region blocked areas

    // spots the cart got stuck at: baked as not walkable until they expire
    private struct BlockedArea
    {
        public Vector3 Pos;
        public float Radius;
        public float Expires;
    }

    private static readonly List<BlockedArea> Blocked = new();

    internal static void AddBlockedArea(Vector3 pos, float radius)
    {
        Blocked.Add(new BlockedArea { Pos = pos, Radius = radius, Expires = Time.time + Cfg.BlockedAreaLifetime.Value });
        Plugin.Log.LogInfo($"Blocked area at {pos} r={radius:F1} for {Cfg.BlockedAreaLifetime.Value:F0}s");
        pendingRebuild = true;
        Tick();
    }

    // true when the route's polyline passes within a live blocked area's radius, measured flat
    internal static bool CrossesBlocked(List<Vector3> points)
    {
        foreach (var b in Blocked)
        {
            if (b.Expires < Time.time)
            {
                continue;
            }
            var center = PathPlanner.Flat(b.Pos);
            for (var i = 1; i < points.Count; i++)
            {
                var a = PathPlanner.Flat(points[i - 1]);
                var ab = PathPlanner.Flat(points[i]) - a;
                var t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - a, ab) / ab.sqrMagnitude) : 0f;
                if ((a + ab * t - center).magnitude < b.Radius)
                {
                    return true;
                }
            }
        }
        return false;
    }

    internal static void Tick()
    {
        // Expired areas only take effect once a rebuild runs, so removing one asks for a rebuild
        // too.
        if (Blocked.RemoveAll(b => b.Expires < Time.time) > 0)
        {
            pendingRebuild = true;
        }
        // A rebuild asked for during a bake waits; pendingRebuild stays set until the layers are
        // ready.
        if (!pendingRebuild || !Ready)
        {
            return;
        }
        var surface = GameSurface();
        if (surface == null)
        {
            return;
        }
        pendingRebuild = false;
        Rebuild(surface);
    }

    #endregion

    private static NavMeshData bakedFromGameData;   // the game's baked asset the layers were built for
    private static float bakedRadius = -1f;
    private static float bakedExtra = -1f;
    private static int useDepth;
    private static NavMeshData gapsFromGameData;    // what the gaps were measured from
    private static bool linksResolved;
    private static bool pendingRebuild;

    private static List<NavMeshBuildSource> baseSources;
    private static Bounds baseBounds;

    /// <summary>
    /// Reaches the surface's non-public source collection through Harmony, so the cart bakes the
    /// same geometry as the game's mesh.
    /// </summary>
    private static readonly Func<NavMeshSurface, List<NavMeshBuildSource>> CollectSources =
        AccessTools.MethodDelegate<Func<NavMeshSurface, List<NavMeshBuildSource>>>(
            AccessTools.Method(typeof(NavMeshSurface), nameof(CollectSources)));

    private static readonly Func<NavMeshSurface, List<NavMeshBuildSource>, Bounds> CalculateWorldBounds =
        AccessTools.MethodDelegate<Func<NavMeshSurface, List<NavMeshBuildSource>, Bounds>>(
            AccessTools.Method(typeof(NavMeshSurface), nameof(CalculateWorldBounds)));

    private static void Rebuild(NavMeshSurface surface)
    {
        // Copied so the blocked boxes never build up in baseSources from one rebuild to the next.
        var sources = new List<NavMeshBuildSource>(baseSources);
        foreach (var b in Blocked)
        {
            sources.Add(new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.ModifierBox,
                transform = Matrix4x4.Translate(b.Pos),
                size = new Vector3(b.Radius * 2f, 4f, b.Radius * 2f),
                area = 1    // not walkable
            });
        }

        foreach (var l in Layers)
        {
            // Each layer creates its agent type once and keeps it for every later bake.
            if (l.AgentTypeId < 0)
            {
                l.AgentTypeId = NavMesh.CreateSettings().agentTypeID;
            }
            var settings = surface.GetBuildSettings();
            settings.agentTypeID = l.AgentTypeId;
            settings.agentRadius = l.Radius;
            // Existing data is updated in place, so an instance already added keeps pointing at
            // the same data.
            if (l.Data == null)
            {
                l.Data = new NavMeshData(l.AgentTypeId)
                {
                    position = surface.transform.position,
                    rotation = surface.transform.rotation
                };
            }
            l.Op = NavMeshBuilder.UpdateNavMeshDataAsync(l.Data, settings, sources, baseBounds);
        }
    }

    private static NavMeshSurface GameSurface()
    {
        var generator = LevelGenerator.Instance;
        if (generator == null || !generator.Generated)
        {
            return null;
        }
        return generator.GetComponent<NavMeshSurface>();
    }

    /// <summary>Adds the cart's layers and gap links to the navigation system for as long as the scope stands.</summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly bool active;

        internal Scope(bool _)
        {
            active = Ready;
            // Only the outermost scope adds data and links; nested scopes just count depth, and a
            // scope opened while not ready does nothing when it ends either.
            if (!active || useDepth++ > 0)
            {
                return;
            }
            foreach (var l in Layers)
            {
                l.Instance = NavMesh.AddNavMeshData(l.Data);
            }
            if (!linksResolved)
            {
                ResolveLinks();
            }
            foreach (var d in LinkData)
            {
                LinkInstances.Add(NavMesh.AddLink(d));
            }
        }

        public void Dispose()
        {
            // Links and layers come off only when the last active scope ends.
            if (!active || --useDepth > 0)
            {
                return;
            }
            foreach (var l in LinkInstances)
            {
                l.Remove();
            }
            LinkInstances.Clear();
            foreach (var l in Layers)
            {
                l.Instance.Remove();
            }
        }
    }

    internal static Scope Use() => new(true);
}
