using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // The cart's body as a box for probing, lifted off the floor by ProbeLift.
        private Vector3 ProbeHalfExtents(float halfZ) =>
            new Vector3(Shape.HalfWidth + 0.05f, Mathf.Max(0.1f, (Shape.Height - ProbeLift) * 0.5f), halfZ);

        /// <summary>
        /// The box's bottom sits ProbeLift above the cart's underside.
        /// </summary>
        private Vector3 ProbeCenter(Vector3 at, Vector3 half) =>
            at + Vector3.up * (Shape.BottomY + ProbeLift + half.y);

        private bool Probe(Vector3 dir, float dist, out Vector3 hitPos, out string what)
        {
            hitPos = default; what = null;
            // A thin 0.2 m deep box swept along dir, so the hit distance is measured from the
            // cart's centre.
            var half = ProbeHalfExtents(0.1f);
            int n = Physics.BoxCastNonAlloc(ProbeCenter(transform.position, half), half, dir, Hits,
                Quaternion.LookRotation(dir), dist, BlockerMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                // Zero-distance hits are shapes already overlapping when the sweep starts; those
                // are skipped.
                if (h.distance <= 0 || h.distance >= best || IgnoreCollider(h.collider)) continue;
                // A hit inside our own footprint is something we already overlap, not a blocker
                // ahead (otherwise everything would read as "blocked" once we're wedged).
                var local = transform.InverseTransformPoint(h.point);
                if (Mathf.Abs(local.x) < Shape.HalfWidth && Mathf.Abs(local.z) < Shape.HalfLength) continue;
                best = h.distance; hitPos = h.point; what = Describe(h.collider);
            }
            return what != null;
        }

        // Is anything sitting in the footprint we're about to enter? Snapshot only - the
        // room may clear between now and when we arrive.
        private bool Occupied(Vector3 at, Vector3 dir, out string what)
        {
            what = null;
            var half = ProbeHalfExtents(Shape.HalfLength + 0.2f);
            // Widened beyond the body box so something touching a corner still counts.
            half.x += 0.15f;            // corner clearance
            int n = Physics.OverlapBoxNonAlloc(ProbeCenter(at, half), half, Overlaps,
                Quaternion.LookRotation(dir), BlockerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (IgnoreCollider(Overlaps[i])) continue;
                what = Describe(Overlaps[i]);
                return true;
            }
            return false;
        }

        private bool IgnoreCollider(Collider c)
        {
            // The cart's own colliders.
            if (c.attachedRigidbody == rb || c.transform.IsChildOf(transform))
                return true;
            // Loose items the cart can simply shove aside.
            if (IsPushableItem(c)) return true;
            // The extraction point is where we're often going; it mustn't block its own approach.
            if (c.GetComponentInParent<ExtractionPoint>() != null) return true;
            // The player it's driving to is not an obstacle - it's the whole point. Anyone else
            // walking past still is.
            if (follow != null && c.gameObject.layer == LayerMask.NameToLayer("Player"))
                return PathPlanner.Flat(c.transform.position - follow.position).magnitude < 1.5f;
            return false;
        }

        // Grabbable objects that aren't valuables, players, carts or enemies are just things
        // to push, not blockers.
        private static bool IsPushableItem(Collider c)
        {
            var obj = c.GetComponentInParent<PhysGrabObject>();
            // Valuables, players, other carts and enemies stay blockers even though they are grab
            // objects.
            return obj != null
                && obj.GetComponent<ValuableObject>() == null
                && obj.GetComponent<PlayerTumble>() == null
                && obj.GetComponent<PhysGrabCart>() == null
                && c.GetComponentInParent<EnemyRigidbody>() == null;
        }

        // Readable human-ish name for whatever the probe hit, for the log.
        private static string Describe(Collider c)
        {
            string layer = "[" + c.name + "/" + LayerMask.LayerToName(c.gameObject.layer) + "]";
            var enemy = c.GetComponentInParent<EnemyParent>();
            if (enemy != null || c.GetComponentInParent<EnemyRigidbody>() != null ||
                c.GetComponentInParent<Enemy>() != null)
                return "enemy '" + (enemy != null ? enemy.enemyName : "?") + "'" + layer;
            var ply = c.GetComponentInParent<PlayerAvatar>();
            if (ply != null)
                return "player '" + ply.playerName + "'" + layer;
            if (c.gameObject.layer == LayerMask.NameToLayer("Player"))
                return "player" + layer;
            if (c.GetComponentInParent<PhysGrabCart>() != null)
                return "cart" + layer;
            var obj = c.GetComponentInParent<PhysGrabObject>();
            return obj != null ? "object '" + obj.name.Replace("(Clone)", "") + "'" + layer
                : "'" + c.name + "'" + layer;
        }
    }
}
