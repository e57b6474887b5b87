// Stand-in for Unity's physics: colliders as world-space boxes, the queries, Rigidbody integration and a fixed layer table.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicMaterial : Object
    {
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public PhysicMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape's box in the collider's own space.</summary>
        internal abstract Bounds LocalBounds { get; }

        /// <summary>Every collider is the world-space box around its shape.</summary>
        public Bounds bounds => Bounds.Around(LocalBounds, transform.TransformPoint);

        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public class Rigidbody : Component
    {
        internal Vector3 force;
        internal readonly HashSet<Collider> touching = new();
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public void AddForce(Vector3 f) => force += f;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collision
    {
        internal ContactPoint[] contacts = Array.Empty<ContactPoint>();
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider.transform;
        public GameObject gameObject => collider.gameObject;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public struct LayerMask
    {
        // The fixed layer table: Unity's built-in layers and the game's layers that the plug-in names.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "NavmeshOnly", "PlayerOnlyCollision", "Triggers",
        };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        public static int GetMask(params string[] names)
        {
            var mask = 0;
            foreach (var n in names)
            {
                var layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new();
        internal static readonly List<Rigidbody> Bodies = new();

        /// <summary>Tops no higher than this above a body's bottom are stepped onto instead of blocking.</summary>
        private const float StepHeight = 0.25f;

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q)
        {
            var triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return Colliders.Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)).ToList();
        }

        // Ray against a box: entry distance, or false when the ray misses or starts inside.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, float max, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i]) return false;
                    continue;
                }
                var t1 = (b.min[i] - o[i]) / d[i];
                var t2 = (b.max[i] - o[i]) / d[i];
                var n = Vector3.zero;
                n[i] = -Math.Sign(d[i]);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = n;
                }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0f || tmin > max) return false;
            dist = tmin;
            return true;
        }

        private static List<RaycastHit> Cast(Vector3 o, Vector3 ext, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool startHits)
        {
            var hits = new List<RaycastHit>();
            var d = dir.normalized;
            foreach (var c in Query(mask, q))
            {
                var b = c.bounds;
                b.extents += ext;
                if (b.Contains(o) && ext != Vector3.zero)
                {
                    // Unity's cast methods that return several hits give such starting overlaps a
                    // zero vector as the point, not the cast origin.
                    if (startHits) hits.Add(new RaycastHit { point = o, distance = 0f, normal = -d, collider = c });
                    continue;
                }
                if (!RayBox(o, d, b, max, out var dist, out var normal)) continue;
                var center = o + d * dist;
                hits.Add(new RaycastHit { point = c.bounds.ClosestPoint(center), distance = dist, normal = normal, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // The world box around an oriented box.
        private static Vector3 Extents(Vector3 half, Quaternion orientation) =>
            Bounds.Around(new Bounds(Vector3.zero, half * 2f), p => orientation * p).extents;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, Vector3.zero, direction, maxDistance, layerMask, q, false);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        /// <summary>Colliders the box overlaps where it starts are not reported.</summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hit, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(center, Extents(halfExtents, orientation), direction, maxDistance, layerMask, q, false);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        /// <summary>Colliders the box overlaps where it starts are reported at distance 0.</summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(center, Extents(halfExtents, orientation), direction, maxDistance, layerMask, q, true);
            var n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        private static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            var n = 0;
            foreach (var c in found)
            {
                if (n == results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        private static IEnumerable<Collider> InSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q) =>
            Query(mask, q).Where(c => (c.bounds.ClosestPoint(p) - p).sqrMagnitude <= r * r);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(InSphere(position, radius, layerMask, q), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            InSphere(position, radius, layerMask, q).Any();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Extents(halfExtents, orientation) * 2f);
            return Fill(Query(layerMask, q).Where(c => c.bounds.Intersects(box)), results);
        }

        /// <summary>Moves every body by its velocity, then pushes it out of static colliders along the least overlap.</summary>
        internal static void Step(float dt)
        {
            // Only colliders with no Rigidbody are pushed against, so bodies pass through each
            // other and through colliders under other bodies. Unity, by contrast, also resolves
            // contacts between rigidbodies.
            var statics = Colliders.Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == null).ToList();
            foreach (var rb in Bodies.ToList())
            {
                if (rb.destroyed || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                var t = rb.transform;
                rb.velocity += ((rb.useGravity ? gravity : Vector3.zero) + rb.force / rb.mass) * dt;
                rb.force = Vector3.zero;
                // Only the y component of angularVelocity turns the body, and nothing ever slows
                // it. Unity integrates all three axes and applies angular drag.
                t.rotation = Quaternion.AngleAxis(rb.angularVelocity.y * dt * Mathf.Rad2Deg, Vector3.up) * t.rotation;
                t.position += rb.velocity * dt;
                var own = rb.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == rb).ToList();
                var now = new HashSet<Collider>();
                foreach (var other in statics)
                    foreach (var mine in own)
                    {
                        var a = mine.bounds;
                        var b = other.bounds;
                        if (!a.Intersects(b)) continue;
                        var push = LeastPush(a, b);
                        if (push == Vector3.zero) continue;
                        now.Add(other);
                        var before = rb.velocity;
                        t.position += push;
                        var v = rb.velocity;
                        for (var i = 0; i < 3; i++)
                            if (push[i] != 0f && v[i] * push[i] < 0f) v[i] = 0f;
                        rb.velocity = v;
                        if (rb.touching.Contains(other)) continue;
                        var hit = new Collision
                        {
                            collider = other,
                            relativeVelocity = before,
                            impulse = (before - v) * rb.mass,
                            contacts = new[] { new ContactPoint { point = b.ClosestPoint(a.center), normal = push.normalized } },
                        };
                        // OnCollisionEnter reaches only the moving body's own behaviours, and no
                        // OnCollisionStay or OnCollisionExit is ever sent. Unity also sends
                        // collision messages to the object of the other collider.
                        foreach (var behaviour in rb.gameObject.GetComponents<MonoBehaviour>())
                            Engine.Send(behaviour, "OnCollisionEnter", hit);
                    }
                rb.touching.Clear();
                rb.touching.UnionWith(now);
            }
        }

        private static Vector3 LeastPush(Bounds a, Bounds b)
        {
            var up = b.max.y - a.min.y;
            // A body whose bottom is at most StepHeight below a static top is lifted straight onto
            // it. Unity's Rigidbody does no such step-up on its own.
            if (up <= StepHeight) return new Vector3(0f, up, 0f);
            // Least overlap, signed: positive pushes along +axis, negative along -axis.
            var least = float.MaxValue;
            var best = Vector3.zero;
            for (var i = 0; i < 3; i++)
            {
                var plus = b.max[i] - a.min[i];
                var minus = a.max[i] - b.min[i];
                if (plus > 0f && plus < least) { least = plus; best = Vector3.zero; best[i] = plus; }
                if (minus > 0f && minus < least) { least = minus; best = Vector3.zero; best[i] = -minus; }
            }
            return best;
        }
    }
}
