/*
 * Resets per-plan obstacle tracking and writes the diagnostic log. Diag records an event line
 * followed by a snapshot of the cart's state, motion, size, load, goal, path position, wall gaps
 * and nearby colliders. It does nothing while DiagLog.FilePath is null. DiagTick, called from
 * FixedUpdate on each non-Idle step, watches the cargo every step and writes a tick snapshot once
 * a second. OnCollisionEnter adds rate-limited entries for hard hits. The overlap queries share
 * the static Overlaps buffer with the navigation probes.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // Called on every fresh plan: no chokepoint committed, stuck and blocker timers restarted.
        private void ResetObstacleState()
        {
            // With -1, ChokeAheadClear checks the first chokepoint on the new path again.
            committedChoke = -1;
            // Stuck time is measured from where the new plan starts, not from before it.
            stuckRef = transform.position;
            stuckTimer = 0;
            // Blocker time counted against the old route doesn't carry over to the new one.
            aheadBlockedFor = 0;
        }

        // ---- Diagnostics ----

        private void Diag(string evt, string detail)
        {
            // Without a log file no snapshot is built, which skips its raycasts and overlap
            // queries.
            if (DiagLog.FilePath == null) return;
            try
            {
                DiagLog.Write(evt, "cart=" + name + " " + detail + " | " + Snapshot());
            }
            catch (Exception e)
            {
                // If building the snapshot throws, the event is still written, with the exception
                // message in place of the snapshot.
                DiagLog.Write(evt, "cart=" + name + " " + detail + " | snapshot failed: " + e.Message);
            }
        }

        private string Snapshot()
        {
            var sb = new StringBuilder();
            var pos = transform.position;
            var vel = rb.velocity;
            sb.Append($"state={state} dest={lastDest} pos=({pos.x:F1},{pos.y:F1},{pos.z:F1}) " +
                      $"yaw={transform.eulerAngles.y:F0} room={Room()}");
            // DeltaAngle maps the 0–360 Euler angles to ±180, so a tilt of 350 reads as -10.
            var euler = transform.eulerAngles;
            sb.Append($" speed={new Vector2(vel.x, vel.z).magnitude:F2} vy={vel.y:F2} cmdSpeed={commandedSpeed:F2} " +
                      $"spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s " +
                      $"tilt=({Mathf.DeltaAngle(0f, euler.x):F0},{Mathf.DeltaAngle(0f, euler.z):F0}) facingBack={facingBack}");

            var held = new StringBuilder();
            // Each grabbing player's name is added with a trailing comma. The heldBy field appears
            // only when someone holds the cart.
            foreach (var g in cart.physGrabObject.playerGrabbing)
                if (g != null && g.playerAvatar != null)
                    held.Append(g.playerAvatar.playerName).Append(',');
            if (held.Length > 0)
                sb.Append($" heldBy=[{held}]");
            if (follow != null)
                sb.Append($" following=({follow.position.x:F1},{follow.position.y:F1},{follow.position.z:F1})" +
                          $"@{PathPlanner.Flat(follow.position - pos).magnitude:F1}");
            sb.Append($" size=(w{Shape.HalfWidth * 2f:F2} l{Shape.HalfLength * 2f:F2} h{Shape.Height:F2}) navR={CartRadius:F2}");

            float itemMass = 0f;
            float value = 0f;
            int items = 0;
            var list = new StringBuilder();
            foreach (var it in cart.itemsInCart)
            {
                if (it == null) continue;
                items++;
                // Items without a rigidbody count as 0 kg. Only items with a ValuableObject add to
                // the value.
                float mass = it.rb != null ? it.rb.mass : 0f;
                itemMass += mass;
                var valuable = it.GetComponent<ValuableObject>();
                if (valuable != null) value += valuable.dollarValueCurrent;
                string price = valuable != null ? $":${valuable.dollarValueCurrent:F0}" : "";
                list.Append($"{it.name.Replace("(Clone)", "")}:{mass:F1}kg{price},");
            }
            sb.Append($" cartMass={rb.mass:F1} items={items} itemMass={itemMass:F1} value={value:F0} [{list}]");

            // goal keeps its last value after stopping, so it is only reported while active.
            if (state != State.Idle)
                sb.Append($" goal=({goal.x:F1},{goal.y:F1},{goal.z:F1}) goalDist={PathPlanner.Flat(goal - pos).magnitude:F1}");
            // The seg + 1 < path.Count check keeps the path[seg + 1] read in RemainingLength
            // inside the list.
            if (path != null && seg + 1 < path.Count)
                sb.Append($" seg={seg}/{path.Count - 1} offPath={offPath:F2} left={RemainingLength():F1} " +
                          $"stairs={path[seg].Stairs} choke={path[seg].Choke} door={path[seg].Door} room={path[seg].Room:F2}");
            sb.Append(" walls(f/b/l/r)=" + Wall(transform.forward) + "/" + Wall(-transform.forward) + "/" +
                      Wall(-transform.right) + "/" + Wall(transform.right));
            sb.Append(" near=[" + Nearby() + "]");
            return sb.ToString();
        }

        // Gap between the cart's side and the nearest wall in a direction, or "-" past 3m.
        private string Wall(Vector3 dir)
        {
            // Only the box's height is used here, so the rays start at the probe centre above the
            // floor.
            var half = ProbeHalfExtents(0f);
            // The ray is inset by the half width for sideways directions and by the half length
            // otherwise, so the result is the gap from the cart's side. For example, a hit 1.4 m
            // forward with HalfLength 0.9 reads 0.50. No hit within inset plus 3 m reads "-".
            float inset = Mathf.Abs(Vector3.Dot(dir, transform.right)) > 0.5f ? Shape.HalfWidth : Shape.HalfLength;
            if (!Physics.Raycast(ProbeCenter(transform.position, half), dir, out var hit, inset + 3f, WallMask,
                    QueryTriggerInteraction.Ignore))
                return "-";
            return (hit.distance - inset).ToString("F2");
        }

        private string Nearby()
        {
            var sb = new StringBuilder();
            int n = Physics.OverlapSphereNonAlloc(transform.position, Shape.HalfLength + 3f, Overlaps, BlockerMask,
                QueryTriggerInteraction.Ignore);
            // Colliders are deduplicated by rigidbody, so an object with several colliders is
            // listed once. A collider without a rigidbody stands for itself.
            var seen = new HashSet<UnityEngine.Object>();
            for (int i = 0; i < n; i++)
            {
                var c = Overlaps[i];
                if (c.attachedRigidbody == rb || c.transform.IsChildOf(transform)) continue;
                var obj = c.GetComponentInParent<PhysGrabObject>();
                // Carried items are left out, since they always sit within the radius.
                if (obj != null && cart.itemsInCart.Contains(obj)) continue;
                if (!seen.Add(c.attachedRigidbody != null ? (UnityEngine.Object)c.attachedRigidbody : c)) continue;
                // The distance is measured flat, from the cart's centre to the nearest point of
                // the collider's bounds.
                var closest = c.bounds.ClosestPoint(transform.position);
                sb.Append($"{Describe(c)}{(IsPushableItem(c) ? "(push)" : "")}{(IgnoreCollider(c) ? "(ignored)" : "")}" +
                          $"@{PathPlanner.Flat(closest - transform.position).magnitude:F1},");
            }
            return sb.ToString();
        }

        private string Room()
        {
            // The mask -1 and QueryTriggerInteraction.Collide let trigger room volumes be found.
            // The first overlap with a RoomVolume gives the answer.
            int n = Physics.OverlapSphereNonAlloc(transform.position, 0.2f, Overlaps, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var room = Overlaps[i].GetComponentInParent<RoomVolume>();
                if (room == null) continue;
                var module = room.GetComponentInParent<Module>();
                string label = (module != null ? module.name : room.name).Replace("(Clone)", "").Trim().Replace(' ', '_');
                // A room flagged as truck is reported as truck even if it is also flagged as
                // extraction.
                if (room.Truck) return label + "(truck)";
                if (room.Extraction) return label + "(extraction)";
                return label;
            }
            return "?";
        }

        private void DiagTick()
        {
            // Cargo is checked on every step, while the full snapshot tick is limited to once per
            // second.
            CargoWatch();
            if ((diagTickTimer -= Time.fixedDeltaTime) > 0f) return;
            diagTickTimer = 1f;
            Diag("tick", "");
        }

        // ---- Cargo: log items lost from the cart while driving ----

        private void CargoWatch()
        {
            int count = 0;
            float value = 0f;
            foreach (var it in cart.itemsInCart)
            {
                if (it == null) continue;
                ++count;
                var valuable = it.GetComponent<ValuableObject>();
                if (valuable != null) value += valuable.dollarValueCurrent;
            }
            // After a pause the last snapshot is stale and not worth comparing with.
            bool stale = Time.time - cargoSeen > 0.2f;
            // DiagTick only runs while driving, so after an Idle spell the gap exceeds 0.2 s and
            // that step only refreshes the baseline.
            cargoSeen = Time.time;
            // A loss means fewer items, or a value drop of more than 1. For example, 500 to 499.5
            // is ignored and 500 to 498 is logged.
            bool cargoLosing = !stale && (count < cargoCount || value < cargoValue - 1f);
            cargoLogCooldown -= Time.fixedDeltaTime;
            // During the cooldown a loss returns before the baseline is updated. The next logged
            // entry therefore compares against the snapshot from before the loss and lists
            // everything lost in between.
            if (cargoLosing && cargoLogCooldown > 0) return;
            if (cargoLosing)
            {
                cargoLogCooldown = 0.5f;
                var left = new StringBuilder();
                // Items that left the cart are listed with their flat distance from it. Items that
                // no longer exist are listed as destroyed.
                foreach (var it in cargoBefore)
                {
                    if (it != null && !cart.itemsInCart.Contains(it))
                        left.Append($"{it.name.Replace("(Clone)", "")}@{PathPlanner.Flat(it.transform.position - transform.position).magnitude:F1}m,");
                    else if (it == null)
                        left.Append("(destroyed),");
                }
                Diag("CARGO", $"items {cargoCount}->{count} value {cargoValue:F0}->{value:F0} " +
                         $"left=[{left}] spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s " +
                         $"speed={PathPlanner.Flat(rb.velocity).magnitude:F2}");
            }
            cargoCount = count;
            cargoValue = value;
            cargoBefore.Clear();
            cargoBefore.AddRange(cart.itemsInCart);
        }

        // Logs hard hits against anything but our own load while the autopilot drives.
        private void OnCollisionEnter(Collision c)
        {
            // Hits are logged only while driving, with a log file set, and outside the cooldown.
            if (state == State.Idle || DiagLog.FilePath == null || Time.time < hitLogCooldown) return;
            float speed = c.relativeVelocity.magnitude;
            // Contacts with a relative speed under 1.5 are not logged.
            if (speed < 1.5f) return;
            var obj = c.collider.GetComponentInParent<PhysGrabObject>();
            if (obj != null && cart.itemsInCart.Contains(obj)) return;
            // The 0.25 s cooldown starts only after a hit passes every filter, limiting the log to
            // about four hits a second.
            hitLogCooldown = Time.time + ScanInterval;
            // Falls back to the other body's position when the collision reports no contact
            // points.
            var at = c.contactCount > 0 ? c.GetContact(0).point : c.transform.position;
            Diag("HIT", $"{Describe(c.collider)} relSpeed={speed:F2} impulse={c.impulse.magnitude:F1} " +
                        $"at=({at.x:F1},{at.y:F1},{at.z:F1})");
        }
    }
}
