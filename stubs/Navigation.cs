// Stand-in for Unity's navigation (UnityEngine.AI and Unity.AI.Navigation): a grid NavMesh baked from box sources, and its queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }

        /// <summary>The source's world box.</summary>
        internal Bounds Box => Bounds.Around(new Bounds(Vector3.zero, size), transform.MultiplyPoint3x4);
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float width { get; set; }
        public bool bidirectional { get; set; }
        public float costModifier { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public void Remove() => NavMesh.Data.Remove(id);
    }

    public struct NavMeshLinkInstance
    {
        internal int id;
        public void Remove() => NavMesh.Links.Remove(id);
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshData : Object
    {
        internal Grid grid;

        public NavMeshData() { }
        public NavMeshData(int agentTypeID) => this.agentTypeID = agentTypeID;

        public int agentTypeID { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public static class NavMeshBuilder
    {
        /// <summary>Bakes into the data in place; the operation is done when it returns.</summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.agentTypeID = settings.agentTypeID;
            // The grid ignores the data's position and rotation and reads the sources and bounds
            // as world coordinates, while Unity reads the bounds in the data's local space and
            // places the baked mesh by that position and rotation.
            data.grid = Grid.Bake(settings, sources, localBounds);
            return new AsyncOperation();
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds localBounds,
            Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData(settings.agentTypeID) { position = position, rotation = rotation };
            UpdateNavMeshDataAsync(data, settings, sources, localBounds);
            return data;
        }
    }

    public static class NavMesh
    {
        internal static readonly Dictionary<int, NavMeshData> Data = new();
        internal static readonly Dictionary<int, NavMeshLinkData> Links = new();
        private static readonly Dictionary<int, NavMeshBuildSettings> Settings = new()
        {
            [0] = new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.4f },
        };
        private static int nextId = 1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data)
        {
            var id = nextId++;
            Data[id] = data;
            return new NavMeshDataInstance { id = id };
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            var id = nextId++;
            Links[id] = link;
            return new NavMeshLinkInstance { id = id };
        }

        public static NavMeshBuildSettings CreateSettings()
        {
            var s = Settings[0];
            s.agentTypeID = nextId++;
            Settings[s.agentTypeID] = s;
            return s;
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            Settings.TryGetValue(agentTypeID, out var s) ? s : new NavMeshBuildSettings { agentTypeID = -1 };

        // The added mesh of the filter's agent type; queries see nothing else.
        private static Grid For(NavMeshQueryFilter f) =>
            Data.Values.LastOrDefault(d => d.agentTypeID == f.agentTypeID && d.grid != null)?.grid;

        /// <summary>
        /// Every query in this stub ignores the filter's areaMask, while Unity leaves out areas
        /// that are not in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            var g = For(filter);
            var c = g?.Locate(sourcePosition, maxDistance) ?? -1;
            if (c < 0) return false;
            var p = g.Closest(c, sourcePosition);
            hit = new NavMeshHit { position = p, distance = (p - sourcePosition).magnitude, normal = Vector3.up, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = Array.Empty<Vector3>();
            path.status = NavMeshPathStatus.PathInvalid;
            var g = For(filter);
            var from = g?.Locate(sourcePosition, 1f) ?? -1;
            if (from < 0) return false;
            var links = Links.Values.Where(l => l.agentTypeID == filter.agentTypeID).ToList();
            path.corners = g.FindPath(from, sourcePosition, targetPosition, links, out var complete);
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            var g = For(filter);
            var from = g?.Locate(sourcePosition, 0.5f) ?? -1;
            if (from < 0)
            {
                hit = new NavMeshHit { position = sourcePosition, hit = true };
                return true;
            }
            return g.Walk(from, sourcePosition, targetPosition, out hit);
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = default;
            var g = For(filter);
            var c = g?.Locate(sourcePosition, 1f) ?? -1;
            if (c < 0) return false;
            return g.Edge(c, g.Closest(c, sourcePosition), out hit);
        }

        /// <summary>
        /// Here every cell adds its own four corners and two triangles, no vertex is shared between
        /// cells and no areas array is filled, while Unity's triangulation shares vertices between
        /// polygons and reports the area of each triangle.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation()
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            foreach (var d in Data.Values)
                d.grid?.Triangulate(vertices, indices);
            return new NavMeshTriangulation { vertices = vertices.ToArray(), indices = indices.ToArray() };
        }
    }

    /// <summary>
    /// A height-field NavMesh: square cells, each a walkable spot at one height; a column can hold several floors.
    /// </summary>
    internal class Grid
    {
        internal const float Cell = 0.1f;
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private float minX, minZ;
        private int nx, nz;
        private float climb;
        private int[] columnStart;     // cells of column k are columnStart[k] .. columnStart[k + 1] - 1
        private int[] cx, cz;
        private float[] cy;
        private int[] next;            // 8 neighbours a cell, -1 where there is none
        private int[] edgeOf;          // nearest border cell
        private int[] edgeSide;        // the direction from that border cell that has no floor

        private int Count => cy.Length;
        private Vector3 Center(int c) => new(minX + (cx[c] + 0.5f) * Cell, cy[c], minZ + (cz[c] + 0.5f) * Cell);

        internal static Grid Bake(NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            var g = new Grid
            {
                minX = bounds.min.x, minZ = bounds.min.z, climb = s.agentClimb,
                nx = Math.Max(1, Mathf.CeilToInt(bounds.size.x / Cell)), nz = Math.Max(1, Mathf.CeilToInt(bounds.size.z / Cell)),
            };
            // Every other source counts as a solid box here, whatever its shape, and only its flat
            // top can become floor, while Unity bakes the true mesh, sphere or capsule and also
            // walks slopes up to the agent's maximum slope.
            var solids = sources.Where(x => x.shape != NavMeshBuildSourceShape.ModifierBox).Select(x => x.Box).ToList();
            // Only modifier boxes of area 1, Unity's built-in Not Walkable, change the mesh in
            // this stub, and boxes of other areas are ignored, while Unity marks their cells with
            // that area and its cost.
            var blocked = sources.Where(x => x.shape == NavMeshBuildSourceShape.ModifierBox && x.area == 1).Select(x => x.Box).ToList();

            // Walkable tops: a box's top with the agent's height free above it.
            var columns = new List<(float min, float max)>[g.nx * g.nz];
            foreach (var b in solids)
                g.Cover(b, k => (columns[k] ??= new()).Add((b.min.y, b.max.y)));
            var cells = new List<(int x, int z, float y)>();
            for (var k = 0; k < columns.Length; k++)
            {
                if (columns[k] == null) continue;
                var tops = new List<float>();
                foreach (var (_, top) in columns[k].OrderBy(v => v.max))
                {
                    if (top < bounds.min.y || top > bounds.max.y || tops.Count > 0 && top - tops[^1] < 0.01f) continue;
                    if (columns[k].Any(v => v.min < top + s.agentHeight && v.max > top + 0.01f)) continue;
                    tops.Add(top);
                }
                foreach (var top in tops) cells.Add((k % g.nx, k / g.nx, top));
            }
            g.Fill(cells);

            // Erosion by the agent radius, measured from the border cells.
            if (s.agentRadius > 0f)
            {
                var dist = g.BorderDistance(out _, out _);
                g.Fill(Enumerable.Range(0, g.Count).Where(c => dist[c] >= s.agentRadius - 1e-4f).Select(c => (g.cx[c], g.cz[c], g.cy[c])).ToList());
            }
            // Not-walkable modifier boxes cut their cells out.
            if (blocked.Count > 0)
                g.Fill(Enumerable.Range(0, g.Count).Where(c => !blocked.Any(b => b.Contains(g.Center(c) + Vector3.up * 0.01f)))
                    .Select(c => (g.cx[c], g.cz[c], g.cy[c])).ToList());
            g.BorderDistance(out g.edgeOf, out g.edgeSide);
            return g;
        }

        // Calls back for every column whose centre lies inside the box's footprint.
        private void Cover(Bounds b, Action<int> column)
        {
            var x0 = Math.Max(0, Mathf.CeilToInt((b.min.x - minX) / Cell - 0.5f));
            var x1 = Math.Min(nx - 1, Mathf.FloorToInt((b.max.x - minX) / Cell - 0.5f));
            var z0 = Math.Max(0, Mathf.CeilToInt((b.min.z - minZ) / Cell - 0.5f));
            var z1 = Math.Min(nz - 1, Mathf.FloorToInt((b.max.z - minZ) / Cell - 0.5f));
            for (var z = z0; z <= z1; z++)
                for (var x = x0; x <= x1; x++)
                    column(z * nx + x);
        }

        private void Fill(List<(int x, int z, float y)> cells)
        {
            cells.Sort((a, b) => a.z != b.z ? a.z.CompareTo(b.z) : a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            cx = cells.Select(c => c.x).ToArray();
            cz = cells.Select(c => c.z).ToArray();
            cy = cells.Select(c => c.y).ToArray();
            columnStart = new int[nx * nz + 1];
            foreach (var c in cells) columnStart[c.z * nx + c.x + 1]++;
            for (var k = 0; k < nx * nz; k++) columnStart[k + 1] += columnStart[k];
            next = new int[Count * 8];
            for (var c = 0; c < Count; c++)
                for (var d = 0; d < 4; d++)
                    next[c * 8 + d] = At(cx[c] + Dx[d], cz[c] + Dz[d], cy[c]);
            // A diagonal step needs both straight steps beside it, so no corner is cut.
            for (var c = 0; c < Count; c++)
                for (var d = 4; d < 8; d++)
                {
                    var n = At(cx[c] + Dx[d], cz[c] + Dz[d], cy[c]);
                    var a = next[c * 8 + (Dx[d] > 0 ? 0 : 1)];
                    var b = next[c * 8 + (Dz[d] > 0 ? 2 : 3)];
                    next[c * 8 + d] = n >= 0 && a >= 0 && b >= 0 && next[a * 8 + (Dz[d] > 0 ? 2 : 3)] == n && next[b * 8 + (Dx[d] > 0 ? 0 : 1)] == n ? n : -1;
                }
        }

        // The cell of a column nearest the height y within the climb, or -1.
        private int At(int x, int z, float y)
        {
            if (x < 0 || z < 0 || x >= nx || z >= nz) return -1;
            var best = -1;
            var bestDy = climb + 1e-4f;
            for (int k = z * nx + x, c = columnStart[k]; c < columnStart[k + 1]; c++)
            {
                var dy = Math.Abs(cy[c] - y);
                if (dy > bestDy) continue;
                bestDy = dy;
                best = c;
            }
            return best;
        }

        // Distance of every cell to the nearest edge of the walkable area, with that border cell and its open side.
        private float[] BorderDistance(out int[] source, out int[] side)
        {
            var dist = new float[Count];
            source = new int[Count];
            side = new int[Count];
            var queue = new PriorityQueue<int, float>();
            for (var c = 0; c < Count; c++)
            {
                dist[c] = float.MaxValue;
                for (var d = 0; d < 4; d++)
                {
                    if (next[c * 8 + d] >= 0) continue;
                    dist[c] = Cell * 0.5f;
                    source[c] = c;
                    side[c] = d;
                    queue.Enqueue(c, dist[c]);
                    break;
                }
            }
            while (queue.TryDequeue(out var c, out var dc))
            {
                if (dc > dist[c]) continue;
                for (var d = 0; d < 8; d++)
                {
                    var n = next[c * 8 + d];
                    if (n < 0) continue;
                    var nd = dc + (d < 4 ? Cell : Cell * 1.41421356f);
                    if (nd >= dist[n]) continue;
                    dist[n] = nd;
                    source[n] = source[c];
                    side[n] = side[c];
                    queue.Enqueue(n, nd);
                }
            }
            return dist;
        }

        /// <summary>The cell nearest to p, no further than max, or -1.</summary>
        internal int Locate(Vector3 p, float max)
        {
            var best = -1;
            var bestD = max * max;
            var r = Mathf.CeilToInt(max / Cell) + 1;
            var px = Mathf.FloorToInt((p.x - minX) / Cell);
            var pz = Mathf.FloorToInt((p.z - minZ) / Cell);
            for (var z = Math.Max(0, pz - r); z <= Math.Min(nz - 1, pz + r); z++)
                for (var x = Math.Max(0, px - r); x <= Math.Min(nx - 1, px + r); x++)
                    for (int k = z * nx + x, c = columnStart[k]; c < columnStart[k + 1]; c++)
                    {
                        var d = (Closest(c, p) - p).sqrMagnitude;
                        if (d > bestD) continue;
                        bestD = d;
                        best = c;
                    }
            return best;
        }

        /// <summary>The point of a cell's square nearest to p.</summary>
        internal Vector3 Closest(int c, Vector3 p)
        {
            var x0 = minX + cx[c] * Cell;
            var z0 = minZ + cz[c] * Cell;
            return new Vector3(Mathf.Clamp(p.x, x0, x0 + Cell), cy[c], Mathf.Clamp(p.z, z0, z0 + Cell));
        }

        private int Column(Vector3 p, out int x, out int z)
        {
            x = Mathf.FloorToInt((p.x - minX) / Cell);
            z = Mathf.FloorToInt((p.z - minZ) / Cell);
            return z * nx + x;
        }

        /// <summary>Walks the straight line over the mesh from cell c; true and the last point on the mesh when it leaves it.</summary>
        internal bool Walk(int c, Vector3 from, Vector3 to, out NavMeshHit hit)
        {
            var flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            var length = flat.magnitude;
            var steps = Mathf.CeilToInt(length / (Cell * 0.25f));
            var last = Closest(c, from);
            for (var i = 1; i <= steps; i++)
            {
                var p = from + flat * ((float)i / steps);
                Column(p, out var x, out var z);
                if (x != cx[c] || z != cz[c])
                {
                    var d = Direction(Math.Sign(x - cx[c]), Math.Sign(z - cz[c]));
                    var n = Math.Abs(x - cx[c]) > 1 || Math.Abs(z - cz[c]) > 1 || d < 0 ? -1 : next[c * 8 + d];
                    if (n < 0)
                    {
                        var at = new Vector3(last.x, cy[c], last.z);
                        hit = new NavMeshHit
                        {
                            position = at, hit = true, normal = -new Vector3(Dx[Math.Max(d, 0)], 0f, Dz[Math.Max(d, 0)]).normalized,
                            distance = new Vector3(at.x - from.x, 0f, at.z - from.z).magnitude,
                        };
                        return true;
                    }
                    c = n;
                }
                last = new Vector3(p.x, cy[c], p.z);
            }
            hit = new NavMeshHit { position = last, distance = length, normal = Vector3.zero };
            return false;
        }

        private static int Direction(int x, int z)
        {
            for (var d = 0; d < 8; d++)
                if (Dx[d] == x && Dz[d] == z) return d;
            return -1;
        }

        internal bool Edge(int c, Vector3 p, out NavMeshHit hit)
        {
            var b = edgeOf[c];
            var d = edgeSide[c];
            var open = new Vector3(Dx[d], 0f, Dz[d]);
            var at = Center(b) + open * (Cell * 0.5f);
            // Along the border side, the edge point closest to p.
            if (d < 2) at.z = Mathf.Clamp(p.z, at.z - Cell * 0.5f, at.z + Cell * 0.5f);
            else at.x = Mathf.Clamp(p.x, at.x - Cell * 0.5f, at.x + Cell * 0.5f);
            hit = new NavMeshHit { position = at, normal = -open, distance = new Vector3(p.x - at.x, 0f, p.z - at.z).magnitude, hit = true };
            return true;
        }

        /// <summary>A* over the cells and links; the corners of the found way, or of the way to the reachable cell nearest the target.</summary>
        internal Vector3[] FindPath(int start, Vector3 from, Vector3 to, List<NavMeshLinkData> links, out bool complete)
        {
            var goal = Locate(to, 1f);
            var jumps = new Dictionary<int, List<int>>();
            // In this stub a link only joins the cells nearest its two ends, at the plain distance
            // between those cells, and its width, costModifier and area are ignored, while Unity
            // applies all three.
            foreach (var l in links)
            {
                var a = Locate(l.startPosition, 0.5f);
                var b = Locate(l.endPosition, 0.5f);
                if (a < 0 || b < 0) continue;
                (jumps.TryGetValue(a, out var la) ? la : jumps[a] = new()).Add(b);
                if (l.bidirectional) (jumps.TryGetValue(b, out var lb) ? lb : jumps[b] = new()).Add(a);
            }
            var cost = new float[Count];
            var came = new int[Count];
            Array.Fill(cost, float.MaxValue);
            var queue = new PriorityQueue<int, float>();
            cost[start] = 0f;
            came[start] = -1;
            queue.Enqueue(start, 0f);
            var nearest = start;
            var nearestD = float.MaxValue;
            var done = new bool[Count];
            while (queue.TryDequeue(out var c, out _))
            {
                if (done[c]) continue;
                done[c] = true;
                var dGoal = (Center(c) - to).sqrMagnitude;
                if (dGoal < nearestD)
                {
                    nearestD = dGoal;
                    nearest = c;
                }
                if (c == goal) break;
                void Visit(int n)
                {
                    var nc = cost[c] + (Center(n) - Center(c)).magnitude;
                    if (nc >= cost[n]) return;
                    cost[n] = nc;
                    came[n] = c;
                    queue.Enqueue(n, nc + (Center(n) - to).magnitude);
                }
                for (var d = 0; d < 8; d++)
                    if (next[c * 8 + d] >= 0) Visit(next[c * 8 + d]);
                if (jumps.TryGetValue(c, out var js))
                    foreach (var n in js) Visit(n);
            }
            complete = goal >= 0 && done[goal];
            var end = complete ? goal : nearest;
            var cells = new List<int>();
            for (var c = end; c >= 0; c = came[c]) cells.Add(c);
            cells.Reverse();

            // Corners: from each corner, on to the furthest cell still in sight; a link's two ends are always corners.
            var corners = new List<Vector3> { Closest(start, from) };
            var anchor = 0;
            var anchorCell = start;
            for (var i = 1; i < cells.Count; i++)
            {
                var linked = Array.IndexOf(next, cells[i], cells[i - 1] * 8, 8) < 0;
                if (!linked && !Walk(anchorCell, corners[^1], Center(cells[i]), out _)) continue;
                if (i - 1 > anchor)
                {
                    corners.Add(Center(cells[i - 1]));
                    anchorCell = cells[i - 1];
                }
                anchor = i - 1;
                if (!linked) continue;
                corners.Add(Center(cells[i]));
                anchor = i;
                anchorCell = cells[i];
            }
            var last = complete ? Closest(goal, to) : Center(end);
            if (cells.Count > 1 || complete) corners.Add(last);
            return corners.ToArray();
        }

        internal void Triangulate(List<Vector3> vertices, List<int> indices)
        {
            for (var c = 0; c < Count; c++)
            {
                var o = vertices.Count;
                var x0 = minX + cx[c] * Cell;
                var z0 = minZ + cz[c] * Cell;
                vertices.Add(new Vector3(x0, cy[c], z0));
                vertices.Add(new Vector3(x0 + Cell, cy[c], z0));
                vertices.Add(new Vector3(x0 + Cell, cy[c], z0 + Cell));
                vertices.Add(new Vector3(x0, cy[c], z0 + Cell));
                indices.AddRange(new[] { o, o + 2, o + 1, o, o + 3, o + 2 });
            }
        }
    }
}

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All, Volume, Children }

    /// <summary>The level's NavMesh: bakes from the static colliders and adds its data while enabled.</summary>
    public class NavMeshSurface : MonoBehaviour
    {
        private NavMeshDataInstance instance;

        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(10f, 10f, 10f);
        public int layerMask { get; set; } = -1;
        public NavMeshData navMeshData { get; set; }

        public NavMeshBuildSettings GetBuildSettings() => NavMesh.GetSettingsByID(agentTypeID);

        public void BuildNavMesh()
        {
            var sources = CollectSources();
            var bounds = collectObjects == CollectObjects.Volume ? new Bounds(transform.TransformPoint(center), size) : CalculateWorldBounds(sources);
            instance.Remove();
            navMeshData = NavMeshBuilder.BuildNavMeshData(GetBuildSettings(), sources, bounds, transform.position, transform.rotation);
            if (isActiveAndEnabled) instance = NavMesh.AddNavMeshData(navMeshData);
        }

        private void OnEnable()
        {
            if (navMeshData != null) instance = NavMesh.AddNavMeshData(navMeshData);
        }

        private void OnDisable() => instance.Remove();

        // Every static, solid collider on the surface's layers, as a box.
        private List<NavMeshBuildSource> CollectSources()
        {
            var volume = new Bounds(transform.TransformPoint(center), size);
            // Each collider becomes its axis-aligned world bounds box here, and meshes without
            // colliders are never collected, while Unity's surface collects render meshes by
            // default and bakes their true shapes.
            return Physics.Colliders
                .Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == null && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c => collectObjects != CollectObjects.Children || c.transform.IsChildOf(transform))
                .Where(c => collectObjects != CollectObjects.Volume || c.bounds.Intersects(volume))
                .Select(c => new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box, transform = Matrix4x4.Translate(c.bounds.center), size = c.bounds.size,
                })
                .ToList();
        }

        private Bounds CalculateWorldBounds(List<NavMeshBuildSource> sources)
        {
            if (sources.Count == 0) return new Bounds(transform.position, Vector3.zero);
            var b = sources[0].Box;
            foreach (var s in sources) b.Encapsulate(s.Box);
            b.Encapsulate(b.max + Vector3.up * 2f);
            return b;
        }
    }
}
