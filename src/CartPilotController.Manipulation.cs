using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // Waiting out a blocker, backing up to open floor first when it's right on us or we're
        // inside a chokepoint.
        private void EnterYield(Vector3 at, string why)
        {
            blockerPos = at;
            yieldTimer = clearTimer = 0;
            goalBlockNotified = false;
            Plugin.Log.LogInfo($"Cart '{name}' yielding: {why} at {at}.");
            // Backing up happens only when the blocker is within the cart's half length plus 1 m,
            // or the current waypoint is a chokepoint, and an open spot is found behind.
            if (PathPlanner.Flat(at - transform.position).magnitude < Shape.HalfLength + 1f || path[seg].Choke)
            {
                if (FindLastSafe(out reverseTarget))
                {
                    reverseTimer = 0;
                    SetState(State.Reversing);
                    return;
                }
            }
            SetState(State.Yielding);
        }

        private void Yield()
        {
            Hold();
            yieldTimer += Time.fixedDeltaTime;

            // Fallback direction from the path if the blocker direction is unavailable; a zero
            // direction keeps the path from reading clear.
            var ahead = PathPlanner.Flat(PointAhead(1.5f) - transform.position);
            var fwdEst = ahead.normalized;
            float checkDist = Shape.HalfLength + 1.5f;   // just past our own nose...
            ahead = PathPlanner.Flat(blockerPos - transform.position);
            // Checks from just past our nose out to just past the blocker, whichever is further.
            float blockerDist = Mathf.Max(checkDist, ahead.magnitude + 0.5f);   // ...out to just past the blocker
            bool pathClear = fwdEst != Vector3.zero
                && !Probe(fwdEst, blockerDist, out _, out _) && ChokeAheadClear(out _);
            // The path has to stay clear for the whole configured time in a row; any blocked step
            // starts the count again.
            clearTimer = pathClear ? clearTimer + Time.fixedDeltaTime : 0;
            if (clearTimer >= Cfg.ClearTimeBeforeResume.Value)
            {
                Plugin.Log.LogInfo($"Cart '{name}' path clear, resuming.");
                // Let UpdateProgress find our place again from a bit further back.
                seg = Mathf.Max(0, seg - 12);
                // The chokepoint ahead is checked again before going on.
                committedChoke = -1;
                stuckRef = transform.position;
                stuckTimer = 0;
                SetState(State.Driving);
                return;
            }

            if (yieldTimer < Cfg.BlockedReplanTime.Value) return;
            yieldTimer = 0;

            // A blocker within 2 m of the goal is waited out however long it stays.
            ahead = PathPlanner.Flat(blockerPos - goal);
            if (ahead.magnitude < 2f)
            {
                // The blocker is sitting at the goal itself, which no replan can route around.
                // Wait it out.
                Plugin.Log.LogInfo("Blocker is at the goal itself; still waiting.");
                if (!goalBlockNotified) Notify("something is in my spot, waiting");
                goalBlockNotified = true;
                return;
            }

            Plugin.Log.LogInfo($"Blocked for {Cfg.BlockedReplanTime.Value:F0}s, replanning around it.");
            CartNavMesh.AddBlockedArea(blockerPos, CartRadius + 0.6f);
            SetState(State.WaitMesh);
        }

        // ---- Reversing ----

        private void Reverse()
        {
            reverseTimer += Time.fixedDeltaTime;
            var d = PathPlanner.Flat(reverseTarget - transform.position);
            // Reversing ends on reaching the open spot, after three seconds, or when something is
            // behind.
            if (d.magnitude < 0.4f || reverseTimer > 3f || Probe(d.normalized, Shape.HalfLength + 0.4f, out _, out _))
            {
                SetState(State.Yielding);
                return;
            }

            SetYawRate(0);
            ApplyVelocity(d.normalized * 1f);
        }

        private void Recover()
        {
            recoverTimer += Time.fixedDeltaTime;
            bool blocked = Probe(recoverDir, Shape.HalfLength + 0.4f, out _, out _);
            // Back up for a second, or until something is behind us.
            if (recoverTimer < 1f && !blocked)
            {
                SetYawRate(0);
                ApplyVelocity(recoverDir * 1.2f);
                return;
            }
            Hold();
            // A spot already blocked off needs a mesh rebake first; otherwise a plain replan will
            // do.
            if (stuckRepeat) SetState(State.WaitMesh);
            else Replan();
        }

        // ---- Helpers ----

        private void Hold()
        {
            ApplyVelocity(Vector3.zero);
            SetYawRate(0);
        }

        // The last open (non-chokepoint) waypoint behind us, at least a metre away and not too far.
        private bool FindLastSafe(out Vector3 p)
        {
            var pos = PathPlanner.Flat(transform.position);
            for (int i = seg; i >= 0; i--)
            {
                float d = PathPlanner.Flat(path[i].Pos - pos).magnitude;
                // Open spots further than 6 m back are not used.
                if (d > 6f) break;
                // Waypoints closer than 1 m would leave us where we are, so they are skipped.
                if (path[i].Choke || d < 1f) continue;
                p = path[i].Pos;
                return true;
            }
            p = default;
            return false;
        }
    }
}
