/*
 * Detects when the driving cart makes no progress and hands it to recovery. Over each StuckTimeout
 * window it measures flat movement, and too little movement switches to Recovering, backing away
 * from the travel direction. stuckRepeat tells Recover whether to rebuild the nav mesh around a
 * newly blocked spot or just replan.
 */
using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // Stuck detection: asked to move, but hardly moved over StuckTimeout. Backs up, and
        // when the spot itself is the problem, blocks it off before planning again.
        private void CheckStuck(Vector3 travel)
        {
            // Below 0.4 the cart is meant to be slow or waiting, so the window restarts instead of
            // counting.
            if (commandedSpeed < 0.4f)
            {
                stuckRef = transform.position;
                stuckTimer = 0f;
                return;
            }
            if ((stuckTimer += Time.fixedDeltaTime) < Cfg.StuckTimeout.Value)
                return;
            var dist = PathPlanner.Flat(transform.position - stuckRef).magnitude;
            stuckRef = transform.position;
            stuckTimer = 0f;
            // Moving more than ProbeLift (0.3 m) in a window counts as progress.
            if (dist > ProbeLift)
                return;

            // Off the stairs this is always true. On stairs it is true only when stuck again
            // within 20 s and 2 m of the last stuck spot.
            stuckRepeat = !StairsNear(2f) ||
                (Time.time - lastStuckTime < 20f && PathPlanner.Flat(transform.position - lastStuckPos).magnitude < 2f);
            lastStuckPos = transform.position;
            lastStuckTime = Time.time;
            Plugin.Log.LogInfo($"Cart '{name}' stuck (moved {dist:F2}m in {Cfg.StuckTimeout.Value:F1}s)" +
                     $"{(stuckRepeat ? ", blocking this spot" : "")}, backing up.");
            if (stuckRepeat)
                CartNavMesh.AddBlockedArea(transform.position + travel * (Shape.HalfLength + ProbeLift), CartRadius + 0.4f);
            recoverDir = -travel;
            recoverTimer = 0f;
            SetState(State.Recovering);
        }
    }
}
