using System.Diagnostics;
using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        private void Replan(bool sticky = false)
        {
            lastPlanTime = Time.time;
            // Kept so a sticky replan can restore the goal when it keeps the old route.
            var priorGoal = goal;
            if (follow != null) goal = follow.position;

            // Planning starts at the cart's underside rather than its pivot.
            var from = transform.position + Vector3.up * Shape.BottomY;
            var sw = Stopwatch.StartNew();
            var r = PathPlanner.Plan(from, goal, Shape);

            // A player the cart can't reach, with the route failing or ending well below them,
            // is usually standing somewhere up high: drive to the floor under them instead.
            if (follow != null && Unreached(r, goal))
            {
                // A failed plan counts as reaching nowhere, so it always qualifies when there is
                // floor below the player.
                var reachedY = r.Path != null ? r.Path[r.Path.Count - 1].Pos.y : float.MinValue;
                if (reachedY < goal.y - 1f && PathPlanner.FloorBelow(goal, out var under))
                {
                    var r2 = PathPlanner.Plan(from, under, Shape);
                    if (!Unreached(r2, under))
                    {
                        Plugin.Log.LogInfo($"Cart '{name}': player is up out of reach, going to " +
                            $"the floor below at {under}.");
                        r = r2;
                        goal = under;
                    }
                }
            }
            Diag("plantime", $"{sw.Elapsed.TotalMilliseconds:F1}ms");

            // A replan that only happened because the player walked moves the goal from under the
            // cart. If the route it finds is then longer or worse, taking it just makes the cart
            // look like it lost track - keep the old one.
            if (sticky && path != null)
            {
                // The new route may be at most the current remaining length, plus how far the
                // player moved, plus 4 m. Example: 10 m left and the player moved 3 m allows a 17
                // m route.
                var keep = RemainingLength() + PathPlanner.Flat(goal - priorGoal).magnitude + 4f;
                if (r.Path == null || r.Partial || PathLength(r.Path) > keep)
                {
                    PathPlanner.Verbose("Player moved; new route is longer or worse, " +
                        "keeping the current one.");
                    goal = priorGoal;
                    return;
                }
            }

            if (r.Path == null)
            {
                Plugin.Log.LogWarning($"Cart '{name}': route rejected ({r.Error}).");
                // No failing spot means nothing to block off and try again around.
                if (r.FailPoint == null)
                {
                    Notify("no way through for me, stopped");
                    Stop();
                    return;
                }
                // Too narrow is the room telling us we can't get through, not an obstacle
                // placed in the way - blocking the spot off wouldn't help, so stop at once.
                if (r.TooNarrow)
                {
                    Notify("too narrow for the cart here, stopped");
                    Stop();
                    return;
                }
                // The count carries across replans, so the third refused route stops the run.
                if (++rejectedRoutes > 2)
                {
                    Notify("no way through for me, stopped");
                    Stop();
                    return;
                }
                // The failing spot is blocked off with room for the cart plus half a metre, and
                // the mesh is rebaked before the next try.
                CartNavMesh.AddBlockedArea(r.FailPoint.Value, CartRadius + 0.5f);
                SetState(State.WaitMesh);
                return;
            }

            if (r.Partial)
                Plugin.Log.LogInfo("Goal not fully reachable for the cart; driving as close as possible.");

            // A partial route that barely moves us while the goal is still well away means we
            // can't get any closer.
            if (r.Partial && PathLength(r.Path) < 1.0f &&
                PathPlanner.Flat(goal - transform.position).magnitude > arriveDistance + 1f)
            {
                Notify("can't get any closer, stopped");
                Stop();
                return;
            }

            path = r.Path;
            seg = 0;
            segT = 0;
            ResetObstacleState();
            if (debug == null) debug = new PathDebugDraw();
            debug.SetPath(path);
            Diag("plan", $"ok waypoints={path.Count} partial={r.Partial}");
            SetState(State.Driving);
        }

        private static bool Unreached(PlanResult r, Vector3 target)
        {
            // A partial route counts as reaching the target when its end is within 1.5 m of it.
            if (r.Path != null) return r.Partial && (r.Path[r.Path.Count - 1].Pos - target).magnitude > 1.5f;
            // Without a route, having a failing spot means a retry is still possible, so that
            // isn't treated as out of reach.
            return r.FailPoint == null;
        }

        private void Drive()
        {
            UpdateProgress();

            // The 0.5 s since the last plan stops replanning every step while the cart is still
            // off a fresh route.
            if (offPath > 1.2f && Time.time - lastPlanTime > 0.5f)
            {
                PathPlanner.Verbose($"Off path by {offPath:F1}m, replanning.");
                Replan();
                return;
            }

            if (follow != null)
            {
                // The player may have walked on since the path was built; if they've moved far
                // from where the goal was, route to wherever they are now.
                if ((followCheckTimer -= Time.fixedDeltaTime) < 0)
                {
                    // The player's position is checked every two seconds, not every step.
                    followCheckTimer = 2f;
                    if (PathPlanner.Flat(follow.position - goal).magnitude > 3f)
                    {
                        Replan(sticky: true);
                        return;
                    }
                }
            }

            var remaining = RemainingLength();
            // Already next to the player we're following: that's arriving, however long the
            // path still reads.
            if (follow != null)
            {
                bool near = PathPlanner.Flat(follow.position - transform.position).magnitude
                    < arriveDistance + ProbeLift && Mathf.Abs(follow.position.y - transform.position.y) < 1.5f;
                if (near) remaining = 0f;
            }

            // Only when the route really ends at the goal is the cart allowed to stop
            // arriveDistance short; otherwise it drives to within 0.5 m of the route's end.
            bool lastReached = PathPlanner.Flat(path[path.Count - 1].Pos - goal).magnitude < 1f;
            if (remaining < (lastReached ? arriveDistance : 0.5f))
            {
                // At the extraction we must be within 3 m of the spot in front of the button
                // before pressing it.
                if (extraction != null && PathPlanner.Flat(goal - transform.position).magnitude > 3f)
                {
                    Notify("can't reach the extraction, stopped");
                    Stop();
                    return;
                }
                if (extraction != null && !extractionInside)
                {
                    // OnClick is reached only while extractionInside is false, so the button is
                    // pressed once per run.
                    extraction.OnClick();
                    if (extractionStayOutside)
                    {
                        Plugin.Log.LogInfo($"Cart '{name}' at extraction: pressed button, staying outside.");
                        Stop(HudState.Arrived);
                        return;
                    }
                    Plugin.Log.LogInfo($"Cart '{name}' at extraction: pressed button, driving inside.");
                    extractionInside = true;
                    // The second leg goes to the extraction point's own position and stops within
                    // 0.5 m.
                    goal = extraction.transform.position;
                    arriveDistance = 0.5f;
                    Replan();
                    return;
                }

                // The player has moved away from the end of our path on the same level: go after them.
                if (follow != null && lastReached && Time.time - lastPlanTime > 1f)
                {
                    bool farAway = PathPlanner.Flat(follow.position - transform.position).magnitude
                        > arriveDistance + 2f;
                    // Only a player on the same level as the goal is chased; one who went up or
                    // down leads to the too-far check below.
                    if (farAway && Mathf.Abs(follow.position.y - goal.y) < 1.5f)
                    {
                        Replan();
                        return;
                    }
                }

                // Ended short of the goal: say so rather than reporting success.
                if (PathPlanner.Flat(goal - transform.position).magnitude > arriveDistance + 1f)
                {
                    Plugin.Log.LogInfo($"Cart '{name}' route ended {PathPlanner.Flat(goal - transform.position).magnitude:F1}m from target.");
                    Notify("can't get any closer, stopped");
                    Stop();
                    return;
                }
                Plugin.Log.LogInfo($"Cart '{name}' arrived.");
                Stop(HudState.Arrived);
                return;
            }

            bool stairs = StairsNear(1.5f);
            float targetSpeed = TargetSpeed(remaining, stairs);

            // The lookahead distance sets how tightly the cart cuts a corner: short when slow,
            // longer at speed, and a fixed one on stairs.
            float lookahead = stairs
                ? Cfg.StairsLookahead.Value
                : Mathf.Lerp(0.8f, Cfg.Lookahead.Value, targetSpeed / Mathf.Max(0.1f, Cfg.MaxSpeed.Value));
            var target = PointAhead(lookahead);
            debug?.SetLookahead(target);

            var travelDir = PathPlanner.Flat(target - transform.position).normalized;
            // When an obstacle is handled, steering and the stuck check are skipped for this step.
            if (CheckObstacles(travelDir))
                return;

            Steer(target, targetSpeed);
            if (stairs) StairsAssist();

            CheckStuck(travelDir);
        }
    }
}
