/*
 * Drives a grabbable cart along a planned route, with all driving done on the master client. A
 * command from any client becomes an RPC to the master, where GoTo resolves a goal: the nearest
 * player to follow, an extraction point, or the truck. The cart then waits in WaitMesh until
 * CartNavMesh reports a baked mesh, and Replan asks PathPlanner for waypoints. FixedUpdate runs a
 * state machine: Driving steers along the waypoints, and obstacle probes switch to Yielding,
 * Reversing or Recovering, mark areas blocked on the nav mesh and force a new plan. Results go
 * back to the commanding player as notice and HUD RPCs, OnGUI draws progress bars and a cart
 * picker, and Diag writes state snapshots to a diagnostics log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CartPilot;

/// <summary>
/// Expects a PhysGrabCart and a Rigidbody on the same object, both fetched in Awake.
/// MonoBehaviourPun supplies the photonView used for RPCs and for the ViewID ordering in Numbered.
/// </summary>
internal class CartPilotController : MonoBehaviourPun
{
    /// <summary>
    /// Sent over the network as a byte in CartPilotHudRPC, so the numeric values must match on
    /// every client.
    /// </summary>
    private enum HudState : byte
    {
        Hidden = 0,
        Driving = 1,
        Arrived = 2,
        NoPath = 3,
    }

    /// <summary>
    /// In Idle, FixedUpdate returns before any driving. Every change goes through SetState, which
    /// also swaps collider materials when the cart enters or leaves Idle.
    /// </summary>
    private enum State
    {
        Idle = 0,
        WaitMesh = 1,
        Driving = 2,
        Yielding = 3,
        Reversing = 4,
        Recovering = 5,
    }

    /// <summary>
    /// Filled by OnEnable and emptied by OnDisable. Its order decides each cart's HUD row, and only
    /// the instance at index 0 draws the picker.
    /// </summary>
    internal static readonly List<CartPilotController> All = new();

    private static readonly Color HudPanel = new(0.05f, 0.05f, 0.07f, 0.55f);
    private static readonly Color HudTrack = new(1f, 1f, 1f, 0.15f);
    private static readonly Color HudCart = new(1f, 0.6f, 0.15f);
    private static readonly Color HudOk = new(0.35f, 0.85f, 0.45f);
    private static readonly Color HudFail = new(0.95f, 0.3f, 0.3f);

    /// <summary>
    /// Layers that count as blockers for the forward box probe, the path scan, chokepoint checks
    /// and the Nearby log.
    /// </summary>
    private static readonly int BlockerMask = LayerMask.GetMask("Enemy", "Player", "PhysGrabObject", "PhysGrabObjectCart");
    /// <summary>
    /// Hits and Overlaps are shared by every cart and every query method, so results are only valid
    /// until the next NonAlloc call. Any contacts beyond 32 are not reported.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    private static readonly Collider[] Overlaps = new Collider[32];
    /// <summary>
    /// Layers the DropAhead raycast accepts as floor.
    /// </summary>
    private static readonly int FloorMask = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
    private static readonly int DoorSearchMask = LayerMask.GetMask("PhysGrabObjectHinge", "PhysGrabObject");
    /// <summary>
    /// Used only by the Wall distances in the diagnostics snapshot.
    /// </summary>
    private static readonly int WallMask = LayerMask.GetMask("Default");

    private PhysGrabCart cart;
    private Rigidbody rb;
    /// <summary>
    /// Measured from the rigidbody in Start. HalfLength, HalfWidth, BottomY and Height size every
    /// probe and distance threshold below.
    /// </summary>
    internal CartShape Shape;

    /// <summary>
    /// Shared across all carts. Reads go through Selected, which drops a cart that has since been
    /// disabled.
    /// </summary>
    private static CartPilotController selected;
    /// <summary>
    /// Set from the sender of the last command. When it is null or the local player, notices and
    /// HUD updates are applied directly instead of being sent by RPC.
    /// </summary>
    private Player commander;
    private string notice;
    private float noticeUntil;

    private State state;
    private Vector3 goal;
    private Transform follow;
    private float arriveDistance;
    private int rejectedRoutes;
    /// <summary>
    /// Starts at -10 so that GoTo's repeat-failure check (within 3 s of failTime) cannot match
    /// before any real failure.
    /// </summary>
    private float failTime = -10f;
    /// <summary>
    /// failGoal and failPos are recorded by Stop(NoPath) and compared against the next command in
    /// GoTo.
    /// </summary>
    private Vector3 failGoal;
    private Vector3 failPos;

    /// <summary>
    /// extraction is non-null only for extraction commands. extractionInside becomes true once the
    /// button has been pressed and the cart heads for the point itself.
    /// </summary>
    private ExtractionPoint extraction;
    private bool extractionInside;
    private bool extractionStayOutside;

    /// <summary>
    /// seg is the index of the waypoint that starts the current segment, and segT is the fraction
    /// along it. Code that reads path[seg + 1] relies on seg staying below path.Count - 1.
    /// </summary>
    private List<Waypoint> path;
    private int seg;
    private float segT;
    /// <summary>
    /// Horizontal distance from the cart to the nearest path segment. It drives the off-path replan
    /// and the DRIFT log.
    /// </summary>
    private float offPath;
    private string offSide;
    /// <summary>
    /// Height of the cart above the path line at its projected point. HoldHeight and DriftWatch
    /// compare it with restHeight.
    /// </summary>
    private float pathHeight;
    /// <summary>
    /// True while the cart is driving rear-first. Steer flips it with hysteresis.
    /// </summary>
    private bool facingBack;
    private float lastPlanTime;
    private float followCheckTimer;
    private PathDebugDraw debug;
    /// <summary>
    /// Smoothed yaw rate. SetYawRate ramps it toward each new request.
    /// </summary>
    private float yawCmd;
    /// <summary>
    /// Cargo load from 0 to 1, set in Drive. It lowers speed and yaw gain and lengthens the
    /// lookahead.
    /// </summary>
    private float load;
    private bool climbing;
    private float stallTimer;
    private float stepUpTimer;
    /// <summary>
    /// Starts far in the past so CarryingWhileDriving ignores carts that have never driven.
    /// </summary>
    private float lastDrivingTime = -999f;

    /// <summary>
    /// -1 marks the route length as unknown, and HudSend reports progress 0 until HudTick records a
    /// positive total.
    /// </summary>
    private float hudTotal = -1f;
    private float hudRemaining;
    private float hudSendTime;
    private HudState hud;
    private float hudProgress;
    private float hudShown;
    private float hudMeters;
    private float hudUntil;
    private static GUIStyle hudLabel;
    /// <summary>
    /// Static, because one picker is shared by all carts.
    /// </summary>
    private static float pickerUntil;

    /// <summary>
    /// Probes start this far above the cart bottom, so floor and low edges do not register as
    /// blockers.
    /// </summary>
    private const float ProbeLift = 0.3f;

    private Vector3 blockerPos;
    private float yieldTimer;
    private float clearTimer;
    private Vector3 reverseTarget;
    private float reverseTimer;
    private float commandedSpeed;
    /// <summary>
    /// -1 means the cart has not committed to any chokepoint. Otherwise it holds the index of the
    /// last choke waypoint already cleared.
    /// </summary>
    private int committedChoke = -1;
    private Vector3 stuckRef;
    private float stuckTimer;
    private float lastStuckTime = -999f;
    private Vector3 lastStuckPos;
    private bool goalBlockNotified;
    private bool stuckRepeat;
    private Vector3 recoverDir;
    private float recoverTimer;

    /// <summary>
    /// The path scan in PathAheadBlocked runs at most once per this interval and covers up to
    /// ScanRange metres of route.
    /// </summary>
    private const float ScanInterval = 0.25f;
    private const float ScanRange = 15f;
    private float aheadScanTimer;
    private float aheadBlockedFor;

    /// <summary>
    /// Extra depth, beyond the descent the path itself expects, that DropAhead's floor ray will
    /// still accept.
    /// </summary>
    private const float MaxDrop = 1f;

    private Destination lastDest;
    private float diagTickTimer;
    private int cargoCount;
    private float cargoValue;
    private float cargoLogCooldown;
    private float cargoSeen;
    private readonly List<PhysGrabObject> cargoBefore = new();
    private float driftMax;
    private float driftStart;
    private float liftMax;
    private float liftStart;
    private bool drifting;
    private bool lifting;
    /// <summary>
    /// NaN until DriftWatch first sets it. HoldHeight treats NaN as no height correction.
    /// </summary>
    private float restHeight = float.NaN;
    private float hitLogCooldown;

    private void Awake()
    {
        cart = GetComponent<PhysGrabCart>();
        rb = GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Shape is measured here rather than in Awake, and every later size-based check reads it.
    /// </summary>
    private void Start()
    {
        Shape = CartShape.Measure(rb);
        Plugin.Log.LogInfo($"Cart '{name}' measured: {Shape}");
        Diag("spawn", "");
    }

    private void OnEnable() => All.Add(this);

    private void OnDisable() => All.Remove(this);

    /// <summary>
    /// Returns true when pos lies in a box around the inCart transform of any cart that was in a
    /// non-idle state within the last 2 s. The box is ±0.6 in local x and z, and from -0.6 to 1.5
    /// in local y. For example, a point one unit straight above inCart gives local (0,1,0), which
    /// is inside.
    /// </summary>
    internal static bool CarryingWhileDriving(Vector3 pos)
    {
        foreach (var p in All)
        {
            if (Time.time - p.lastDrivingTime > 2f || p.cart.inCart == null) continue;
            var local = p.cart.inCart.InverseTransformPoint(pos);
            if (Mathf.Abs(local.x) < 0.6f && Mathf.Abs(local.z) < 0.6f && local.y > -0.6f && local.y < 1.5f) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares squared distances. Returns null when no carts are enabled, and the first cart found
    /// wins a tie.
    /// </summary>
    internal static CartPilotController Nearest(Vector3 pos)
    {
        CartPilotController nearest = null;
        var best = float.MaxValue;
        foreach (var c in All)
        {
            var d = (c.transform.position - pos).sqrMagnitude;
            if (d < best)
            {
                best = d;
                nearest = c;
            }
        }
        return nearest;
    }

    internal static CartPilotController Selected
    {
        get
        {
            if (selected == null || !All.Contains(selected)) return null;
            return selected;
        }
    }

    /// <summary>
    /// Returns a copy sorted by photon ViewID, so the picker's "Cart N" labels follow ViewID order
    /// rather than enable order.
    /// </summary>
    internal static List<CartPilotController> Numbered()
    {
        var list = new List<CartPilotController>(All);
        list.Sort((a, b) => a.photonView.ViewID.CompareTo(b.photonView.ViewID));
        return list;
    }

    /// <summary>
    /// The first press selects the cart nearest the player. Later presses step through ViewID order
    /// and wrap around: with 3 carts and index 2 selected, (2+1)%3 selects index 0. Each press
    /// shows the picker for 3 s.
    /// </summary>
    internal static void SelectNext(Vector3 playerPos)
    {
        var list = Numbered();
        if (list.Count == 0) return;
        var current = Selected;
        selected = current == null ? Nearest(playerPos) : list[(list.IndexOf(current) + 1) % list.Count];
        pickerUntil = Time.time + 3f;
    }

    /// <summary>
    /// On the host the RPC method runs directly with default message info. Clients send only the
    /// two arguments to the master client, and Photon fills in the sender info.
    /// </summary>
    internal void SendCommand(Destination dest, Vector3 playerPos)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            CartPilotGoToRPC((int)dest, playerPos, default);
            return;
        }
        photonView.RPC("CartPilotGoToRPC", RpcTarget.MasterClient, (int)dest, playerPos);
    }

    /// <summary>
    /// The master check is repeated because the method is also reached by RPC. The destination
    /// arrives as a raw int, so it is checked against the enum before the cast.
    /// </summary>
    [PunRPC]
    private void CartPilotGoToRPC(int dest, Vector3 playerPos, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!Enum.IsDefined(typeof(Destination), dest))
        {
            Plugin.Log.LogWarning($"Ignoring unknown destination {dest} from client.");
            return;
        }
        commander = info.Sender;
        GoTo((Destination)dest, playerPos);
    }

    /// <summary>
    /// Logs the message, records a FAIL diagnostic, and shows it on the commanding player's screen.
    /// </summary>
    private void Notify(string message)
    {
        Plugin.Log.LogWarning($"Cart '{name}': {message}");
        Diag("FAIL", message);
        if (commander == null || commander.IsLocal)
        {
            CartPilotNotifyRPC(message);
            return;
        }
        photonView.RPC("CartPilotNotifyRPC", commander, message);
    }

    /// <summary>
    /// Stores the text for 3 s. Update then redraws it every frame on the client that received it.
    /// </summary>
    [PunRPC]
    private void CartPilotNotifyRPC(string message)
    {
        notice = "Cart: " + message;
        noticeUntil = Time.time + 3f;
    }

    private void Update()
    {
        if (notice != null && Time.time < noticeUntil)
            SemiFunc.UIBigMessage(notice, "{:O}", 20f, Color.white, new Color(1f, 0.55f, 0f));
    }

    /// <summary>
    /// Order matters here. HUD and extraction state are cleared before ResolveDestination, because
    /// that call sets extraction again for extraction targets.
    /// </summary>
    private void GoTo(Destination dest, Vector3 playerPos)
    {
        lastDest = dest;
        Diag("command", $"{dest} by {(commander == null ? "host" : commander.NickName)}");
        if (BeingHandled())
        {
            Notify("someone is holding me");
            return;
        }
        HudReset();
        extraction = null;
        extractionInside = false;
        if (!ResolveDestination(dest, playerPos, out goal, out follow))
        {
            var message = dest == Destination.Extraction || dest == Destination.ExtractionOpen
                ? "no extraction point available"
                : "can't find the " + dest.ToString().ToLower();
            Notify(message);
            HudSend(HudState.NoPath);
            return;
        }
        // Refuses at once when a NoPath stop happened under 3 s ago for a goal within 1 m of this
        // one, and the cart has moved less than 0.5 m since. This avoids rebaking for a route that
        // just failed.
        if (Time.time - failTime < 3f && (goal - failGoal).magnitude < 1f && (transform.position - failPos).magnitude < 0.5f)
        {
            Notify("still no way there");
            HudSend(HudState.NoPath);
            return;
        }
        Plugin.Log.LogInfo($"Cart '{name}' -> {dest} at {goal}");
        // A followed player is approached only to the cart's half length plus 1.2 m. Fixed goals
        // use 0.8 m.
        arriveDistance = follow != null ? Shape.HalfLength + 1.2f : 0.8f;
        rejectedRoutes = 0;
        SetState(State.WaitMesh);
    }

    /// <summary>
    /// A positive configured radius replaces the measured half width, and the clearance margin is
    /// always added. For example, half width 0.5 with margin 0.2 gives 0.7.
    /// </summary>
    private float CartRadius =>
        (Cfg.CartRadius.Value > 0f ? Cfg.CartRadius.Value : Shape.HalfWidth) + Cfg.ClearanceMargin.Value;

    /// <summary>
    /// Logs only real changes. Slippery materials are switched only when the cart crosses between
    /// Idle and any active state.
    /// </summary>
    private void SetState(State s)
    {
        if (s != state)
        {
            PathPlanner.Verbose($"Cart '{name}': {state} -> {s}");
            Diag("state", $"{state}->{s}");
        }
        if ((s == State.Idle) != (state == State.Idle))
            SetSlippery(s != State.Idle);
        state = s;
    }

    /// <summary>
    /// Turning on swaps capsule colliders to the slippery material and inner colliders to the
    /// grab-object material. Turning off restores the normal material only when the cart's own
    /// state is Locked.
    /// </summary>
    private void SetSlippery(bool on)
    {
        if (!on && cart.currentState != PhysGrabCart.State.Locked) return;
        foreach (var collider in cart.capsuleColliders)
            collider.material = on ? cart.physMaterialSlippery : cart.physMaterialNormal;
        foreach (var collider in cart.cartInside)
            collider.material = on ? SemiFunc.PhysicMaterialPhysGrabObject() : cart.physMaterialNormal;
    }

    private void OnDestroy()
    {
        debug?.Destroy();
    }

    /// <summary>
    /// Runs only on the master client. CartNavMesh.Tick is called every physics step even while
    /// Idle, and lastDrivingTime is refreshed in every non-idle state.
    /// </summary>
    private void FixedUpdate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        CartNavMesh.Tick();
        if (state == State.Idle) return;
        lastDrivingTime = Time.time;
        DiagTick();
        HudTick();
        // A player grabbing the cart cancels the drive with a hidden HUD, so Stop records no
        // failure.
        if (BeingHandled())
        {
            Plugin.Log.LogInfo("Player took the cart, stopping.");
            Stop(HudState.Hidden);
            return;
        }
        switch (state)
        {
            case State.WaitMesh:
                // Polled each step until the mesh baked for this radius and gap is ready, then a
                // route is planned.
                if (CartNavMesh.EnsureBaked(CartRadius, MaxGap)) Replan();
                break;
            case State.Driving:
                Drive();
                break;
            case State.Yielding:
                Yield();
                break;
            case State.Reversing:
                Reverse();
                break;
            case State.Recovering:
                Recover();
                break;
        }
    }

    private bool BeingHandled() => cart.physGrabObject.playerGrabbing.Count > 0;

    /// <summary>
    /// Clears horizontal velocity and spin but keeps vertical velocity, so the cart still falls or
    /// settles. Only a NoPath result records the failure data GoTo checks.
    /// </summary>
    private void Stop(HudState result = HudState.NoPath)
    {
        SetState(State.Idle);
        path = null;
        debug?.Clear();
        rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
        rb.angularVelocity = Vector3.zero;
        yawCmd = 0f;
        if (result == HudState.NoPath)
        {
            failTime = Time.time;
            failGoal = follow != null ? follow.position : goal;
            failPos = transform.position;
        }
        HudSend(result);
    }

    /// <summary>
    /// Plans from the cart's bottom point. When following, the goal is refreshed to the player's
    /// current position first.
    /// </summary>
    private void Replan(bool sticky = false)
    {
        lastPlanTime = Time.time;
        var oldGoal = goal;
        if (follow != null) goal = follow.position;
        var start = transform.position + Vector3.up * Shape.BottomY;
        var watch = Stopwatch.StartNew();
        var result = PathPlanner.Plan(start, goal, Shape);
        // Handles a followed player standing above reach. If the route is unreached and ends more
        // than 1 m below the player, or there is none, the floor below the player is tried and
        // used as the new goal if reachable.
        if (follow != null && Unreached(result, goal) &&
            (result.Path == null || result.Path[result.Path.Count - 1].Pos.y < goal.y - 1f) &&
            PathPlanner.FloorBelow(goal, out var floor))
        {
            var floorResult = PathPlanner.Plan(start, floor, Shape);
            if (!Unreached(floorResult, floor))
            {
                Plugin.Log.LogInfo($"Cart '{name}': player is up out of reach, going to the floor below at {floor}.");
                result = floorResult;
                goal = floor;
            }
        }
        Diag("plantime", $"{watch.Elapsed.TotalMilliseconds:F1}ms");

        // A sticky replan keeps the old route unless the new one is complete and no longer than
        // the remaining length plus the goal's movement plus 4 m. For example, 10 m left and a 3 m
        // move give a 17 m budget, so an 18 m route is rejected and the old goal restored.
        if (sticky && path != null)
        {
            var budget = RemainingLength() + PathPlanner.Flat(goal - oldGoal).magnitude + 4f;
            if (result.Path == null || result.Partial || PathLength(result.Path) > budget)
            {
                PathPlanner.Verbose("Player moved; new route is longer or worse, keeping the current one.");
                goal = oldGoal;
                return;
            }
        }

        // With no fail point, or a too-narrow rejection, the cart stops. Otherwise the fail point
        // is blocked on the mesh and it waits for a rebake. rejectedRoutes counts from GoTo and is
        // shared with DropAhead, so the third rejection stops the cart.
        if (result.Path == null)
        {
            Plugin.Log.LogWarning($"Cart '{name}': route rejected ({result.Error}).");
            if (!result.FailPoint.HasValue)
            {
                Notify("no way through for me, stopped");
                Stop(HudState.NoPath);
                return;
            }
            if (result.TooNarrow)
            {
                Notify("too narrow for the cart here, stopped");
                Stop(HudState.NoPath);
                return;
            }
            if (++rejectedRoutes > 2)
            {
                Notify("no way through for me, stopped");
                Stop(HudState.NoPath);
                return;
            }
            CartNavMesh.AddBlockedArea(result.FailPoint.Value, CartRadius + 0.5f);
            SetState(State.WaitMesh);
            return;
        }

        if (result.Partial)
            Plugin.Log.LogInfo("Goal not fully reachable for the cart; driving as close as possible.");
        // A partial route under 1 m long, with the goal still more than arriveDistance + 1 m away,
        // means the cart cannot move any closer.
        if (result.Partial && PathLength(result.Path) < 1f &&
            PathPlanner.Flat(goal - transform.position).magnitude > arriveDistance + 1f)
        {
            Notify("can't get any closer, stopped");
            Stop(HudState.NoPath);
            return;
        }

        // A new route always restarts progress at the first segment and clears chokepoint and
        // stuck tracking.
        path = result.Path;
        seg = 0;
        segT = 0f;
        ResetObstacleState();
        debug ??= new PathDebugDraw();
        debug.SetPath(path);
        Diag("plan", $"ok waypoints={path.Count} partial={result.Partial}");
        SetState(State.Driving);
    }

    /// <summary>
    /// A null path counts as unreached only when the planner gave no fail point. A partial path
    /// counts when its last waypoint is over 1.5 m from the target, and a complete path never does.
    /// </summary>
    private static bool Unreached(PlanResult r, Vector3 target)
    {
        if (r.Path == null) return !r.FailPoint.HasValue;
        if (r.Partial) return (r.Path[r.Path.Count - 1].Pos - target).magnitude > 1.5f;
        return false;
    }

    /// <summary>
    /// The per-step order is: progress, replan triggers, arrival, speed and lookahead, obstacles,
    /// then steering, height and the stuck check. An early return skips everything after it for
    /// this step.
    /// </summary>
    private void Drive()
    {
        UpdateProgress();
        // The 0.5 s gap since the last plan keeps an off-path cart from replanning on every
        // physics step.
        if (offPath > 1.2f && Time.time - lastPlanTime > 0.5f)
        {
            PathPlanner.Verbose($"Off path by {offPath:F1}m, replanning.");
            Replan();
            return;
        }
        // Every 2 s, a followed player who has moved more than 3 m from the planned goal triggers
        // a sticky replan.
        if (follow != null && (followCheckTimer -= Time.fixedDeltaTime) < 0f)
        {
            followCheckTimer = 2f;
            if (PathPlanner.Flat(follow.position - goal).magnitude > 3f)
            {
                Replan(true);
                return;
            }
        }

        var remaining = RemainingLength();
        // Reaching a followed player directly counts as arrival even with route left, but only
        // when the height difference is under 1.5 m.
        if (follow != null &&
            PathPlanner.Flat(follow.position - transform.position).magnitude < arriveDistance + 0.3f &&
            Mathf.Abs(follow.position.y - transform.position.y) < 1.5f)
            remaining = 0f;

        // A route that ends away from the goal, such as a partial one, is driven to within 0.5 m
        // of its end. The distance check below then decides between arrival and failure.
        var endsAtGoal = PathPlanner.Flat(path[path.Count - 1].Pos - goal).magnitude < 1f;
        if (remaining < (endsAtGoal ? arriveDistance : 0.5f))
        {
            // For extraction, the first stop is the staging point 4 m in front of it. There the
            // button is pressed, and the cart either stays or replans into the point with a 0.5 m
            // arrival distance.
            if (extraction != null && PathPlanner.Flat(goal - transform.position).magnitude > 3f)
            {
                Notify("can't reach the extraction, stopped");
                Stop(HudState.NoPath);
                return;
            }
            if (extraction != null && !extractionInside)
            {
                extraction.OnClick();
                if (extractionStayOutside)
                {
                    Plugin.Log.LogInfo($"Cart '{name}' at extraction: pressed button, staying outside.");
                    Stop(HudState.Arrived);
                    return;
                }
                Plugin.Log.LogInfo($"Cart '{name}' at extraction: pressed button, driving inside.");
                extractionInside = true;
                goal = extraction.transform.position;
                arriveDistance = 0.5f;
                Replan();
                return;
            }
            // If the followed player walked off at about the same height while the cart reached
            // the end, it replans instead of arriving. The 1 s gap since the last plan stops this
            // from repeating every step.
            if (follow != null && endsAtGoal && Time.time - lastPlanTime > 1f &&
                PathPlanner.Flat(follow.position - transform.position).magnitude > arriveDistance + 2f &&
                Mathf.Abs(follow.position.y - goal.y) < 1.5f)
            {
                Replan();
                return;
            }
            var left = PathPlanner.Flat(goal - transform.position).magnitude;
            if (left > arriveDistance + 1f)
            {
                Plugin.Log.LogInfo($"Cart '{name}' route ended {left:F1}m from target.");
                Notify("can't get any closer, stopped");
                Stop(HudState.NoPath);
                return;
            }
            Plugin.Log.LogInfo($"Cart '{name}' arrived.");
            Stop(HudState.Arrived);
            return;
        }

        var stairs = StairsNear(1.5f);
        var speed = TargetSpeed(remaining, stairs);
        // Load is the cargo mass as a fraction of the cart's own mass, divided by 5 and clamped. A
        // 2 kg cart holding 6 kg gives 0.6, which scales speed by 0.85 and lookahead by 1.36.
        load = Mathf.Clamp01((CargoMass() - rb.mass) / Mathf.Max(0.1f, rb.mass) / 5f);
        speed *= Mathf.Lerp(1f, 0.75f, load);
        // On stairs the configured stairs lookahead is used as is. Otherwise the lookahead grows
        // from 0.8 m toward the configured value as speed approaches MaxSpeed.
        var lookahead = stairs
            ? Cfg.StairsLookahead.Value
            : Mathf.Lerp(0.8f, Cfg.Lookahead.Value, speed / Mathf.Max(0.1f, Cfg.MaxSpeed.Value)) * (1f + 0.6f * load);
        var target = PointAhead(lookahead);
        debug?.SetLookahead(target);
        var travel = PathPlanner.Flat(target - transform.position).normalized;
        // CheckObstacles may already have changed state or velocity, so steering is skipped for
        // this step.
        if (CheckObstacles(travel)) return;
        // The cart counts as climbing when stairs are near or the path rises more than 5 cm over
        // the next 1.2 m. This raises the acceleration in ApplyVelocity and the minimum slope
        // speed in HoldHeight.
        climbing = stairs || PointAhead(1.2f).y > PointAhead(0f).y + 0.05f;
        Steer(target, speed);
        HoldHeight();
        CheckStuck(travel);
    }

    /// <summary>
    /// The cart starts driving rear-first once the target is over 120° from its nose, and switches
    /// back under 60°. The heading error is then measured from whichever end leads.
    /// </summary>
    private void Steer(Vector3 target, float speed)
    {
        var dir = PathPlanner.Flat(target - transform.position);
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();
        var forward = PathPlanner.Flat(transform.forward).normalized;
        var angle = Vector3.Angle(forward, dir);
        if (facingBack ? angle < 60f : angle > 120f) facingBack = !facingBack;
        var error = Vector3.SignedAngle(facingBack ? -forward : forward, dir, Vector3.up);
        // Yaw gain falls from 6 to 3 per radian as load rises, and the rate is clamped to ±4 rad/s
        // before SetYawRate limits it further.
        var yawRate = Mathf.Clamp(error * Mathf.Deg2Rad * Mathf.Lerp(6f, 3f, load), -4f, 4f);
        SetYawRate(yawRate);
        // Full speed up to 25° of error, falling to zero at 75°. For example, 50° gives 1 - 25/50
        // = 0.5, so half speed. Velocity points at the target, not along the cart's heading.
        var alignment = Mathf.Clamp01(1f - (Mathf.Abs(error) - 25f) / 50f);
        commandedSpeed = speed * alignment;
        ApplyVelocity(dir * commandedSpeed);
    }

    /// <summary>
    /// Includes the cart's own rigidbody mass.
    /// </summary>
    private float CargoMass()
    {
        var mass = rb.mass;
        foreach (var item in cart.itemsInCart)
        {
            if (item != null && item.rb != null) mass += item.rb.mass;
        }
        return mass;
    }

    /// <summary>
    /// The limit is the smaller of 1.5/HalfLength and 3/speed. With a 0.75 half length at 2 m/s
    /// that gives min(2, 1.5) = 1.5 rad/s. The command ramps at 2.5 rad/s² and replaces all angular
    /// velocity with pure yaw.
    /// </summary>
    private void SetYawRate(float yawRate)
    {
        var speed = PathPlanner.Flat(rb.velocity).magnitude;
        var limit = Mathf.Min(1.5f / Mathf.Max(0.5f, Shape.HalfLength), 3f / Mathf.Max(0.1f, speed));
        yawRate = Mathf.Clamp(yawRate, -limit, limit);
        yawCmd = Mathf.MoveTowards(yawCmd, yawRate, 2.5f * Time.fixedDeltaTime);
        rb.angularVelocity = new Vector3(0f, yawCmd, 0f);
    }

    /// <summary>
    /// Moves only the horizontal velocity toward the request, at 10 m/s², or 30 m/s² while climbing
    /// in Driving. Vertical velocity is left to HoldHeight and gravity.
    /// </summary>
    private void ApplyVelocity(Vector3 horizontal)
    {
        var velocity = rb.velocity;
        var accel = state == State.Driving && climbing ? 30f : 10f;
        var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), horizontal, accel * Time.fixedDeltaTime);
        rb.velocity = new Vector3(flat.x, velocity.y, flat.z);
    }

    /// <summary>
    /// Slows for the turn between the path 0–1 m and 1–3 m ahead, reaching CornerSpeed at 90° or
    /// more. A waypoint's Room value scales speed from half at 0 to full at 2 or more.
    /// </summary>
    private float TargetSpeed(float remaining, bool stairs)
    {
        var max = Cfg.MaxSpeed.Value;
        var p0 = PointAhead(0f);
        var p1 = PointAhead(1f);
        var p3 = PointAhead(3f);
        var turn = Vector3.Angle(PathPlanner.Flat(p1 - p0), PathPlanner.Flat(p3 - p1));
        var speed = Mathf.Lerp(max, Mathf.Min(max, Cfg.CornerSpeed.Value), Mathf.Clamp01(turn / 90f));
        speed *= Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(path[seg].Room * 0.5f));
        if (stairs) speed = Mathf.Min(speed, Cfg.StairsSpeed.Value);
        if (DoorNear(2.5f)) speed = Mathf.Min(speed, Cfg.DoorSpeed.Value);
        // Braking curve toward the stop: 1 m past arriveDistance allows sqrt(4) + 0.3 = 2.3 m/s.
        // The final floor is MinSpeed, capped at 0.5.
        speed = Mathf.Min(speed, Mathf.Sqrt(4f * Mathf.Max(0f, remaining - arriveDistance)) + 0.3f);
        return Mathf.Max(speed, Mathf.Min(Cfg.MinSpeed.Value, 0.5f));
    }

    /// <summary>
    /// The target vertical speed follows the path slope at the commanded speed, plus a correction
    /// that pulls pathHeight back to restHeight. For example, 0.25 m above rest gives -(0.2)·3 =
    /// -0.6 m/s.
    /// </summary>
    private void HoldHeight()
    {
        var here = PointAhead(0f);
        var ahead = PointAhead(1.2f);
        var run = PathPlanner.Flat(ahead - here).magnitude;
        var slopeSpeed = run > 0.05f ? Mathf.Max(commandedSpeed, climbing ? 1f : 0f) * (ahead.y - here.y) / run : 0f;
        var above = float.IsNaN(restHeight) ? 0f : pathHeight - restHeight;
        var correction = above > 0.15f ? -(above - 0.05f) * 3f : above < -0.05f ? -above * 4f : 0f;
        var targetVy = Mathf.Clamp(slopeSpeed + correction, -2f, 3f);
        var flatSpeed = PathPlanner.Flat(rb.velocity).magnitude;
        // If the cart is commanded above 0.4 m/s but moves under 0.2 m/s for 0.5 s while not
        // already lifted, it gets 0.25 s of at least 1.2 m/s upward to get over a low edge.
        stallTimer = commandedSpeed > 0.4f && flatSpeed < 0.2f ? stallTimer + Time.fixedDeltaTime : 0f;
        if (stallTimer > 0.5f && stepUpTimer <= 0f && above < 0.3f)
        {
            stepUpTimer = 0.25f;
            stallTimer = 0f;
            Diag("STEP", $"stalled at a low edge, stepping up above={above:F2}");
        }
        if (stepUpTimer > 0f)
        {
            stepUpTimer -= Time.fixedDeltaTime;
            targetVy = Mathf.Max(targetVy, 1.2f);
        }
        rb.velocity = new Vector3(rb.velocity.x, Mathf.MoveTowards(rb.velocity.y, targetVy, 15f * Time.fixedDeltaTime), rb.velocity.z);
        // A constant upward force equal to the configured fraction of the cart's total weight,
        // cargo included.
        if (Cfg.StairsUpAssist.Value > 0f)
            rb.AddForce(Vector3.up * (Cfg.StairsUpAssist.Value * CargoMass() * -Physics.gravity.y));
    }

    /// <summary>
    /// Checks only the up to ten segments from seg onward, so this method never moves seg backward.
    /// Distances are flat, and offSide comes from the sign of the cross product.
    /// </summary>
    private void UpdateProgress()
    {
        var pos = PathPlanner.Flat(transform.position);
        var best = float.MaxValue;
        var end = Mathf.Min(seg + 10, path.Count - 1);
        for (var i = seg; i < end; i++)
        {
            var a = PathPlanner.Flat(path[i].Pos);
            var ab = PathPlanner.Flat(path[i + 1].Pos) - a;
            var t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(pos - a, ab) / ab.sqrMagnitude) : 0f;
            var dist = (a + ab * t - pos).magnitude;
            if (dist < best)
            {
                best = dist;
                seg = i;
                segT = t;
                offSide = Vector3.Cross(ab, pos - a - ab * t).y > 0f ? "right" : "left";
            }
        }
        offPath = best;
        pathHeight = transform.position.y - Mathf.Lerp(path[seg].Pos.y, path[seg + 1].Pos.y, segT);
    }

    /// <summary>
    /// Walks the given horizontal distance along the path from the cart's projected point and
    /// returns the interpolated 3D point. A distance of 0 returns the projection, and distances
    /// past the end return the last waypoint.
    /// </summary>
    private Vector3 PointAhead(float dist)
    {
        var from = Vector3.Lerp(path[seg].Pos, path[seg + 1].Pos, segT);
        for (var i = seg + 1; i < path.Count; i++)
        {
            var to = path[i].Pos;
            var len = PathPlanner.Flat(to - from).magnitude;
            if (len >= dist && len > 0f) return Vector3.Lerp(from, to, dist / len);
            dist -= len;
            from = to;
        }
        return path[path.Count - 1].Pos;
    }

    /// <summary>
    /// Flat distance from the cart to the next waypoint, plus all later segments.
    /// </summary>
    private float RemainingLength()
    {
        var total = PathPlanner.Flat(path[seg + 1].Pos - transform.position).magnitude;
        for (var i = seg + 1; i < path.Count - 1; i++)
            total += PathPlanner.Flat(path[i + 1].Pos - path[i].Pos).magnitude;
        return total;
    }

    private static float PathLength(List<Waypoint> p)
    {
        var total = 0f;
        for (var i = 1; i < p.Count; i++)
            total += PathPlanner.Flat(p[i].Pos - p[i - 1].Pos).magnitude;
        return total;
    }

    /// <summary>
    /// The gap the mesh bake is told to bridge, which is also how far DropAhead searches forward
    /// for floor.
    /// </summary>
    private float MaxGap => Shape.HalfLength * 0.9f;

    private bool StairsNear(float ahead) => AnyAhead(ahead, w => w.Stairs);

    private bool DoorNear(float ahead) => AnyAhead(ahead, w => w.Door);

    /// <summary>
    /// Always tests the waypoints at seg and seg + 1, then stops at the first later waypoint
    /// farther than ahead.
    /// </summary>
    private bool AnyAhead(float ahead, Func<Waypoint, bool> pred)
    {
        var pos = PathPlanner.Flat(transform.position);
        for (var i = seg; i < path.Count; i++)
        {
            if (PathPlanner.Flat(path[i].Pos - pos).magnitude > ahead && i > seg + 1) break;
            if (pred(path[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// The extraction goal is a staging point 4 m along the extraction's forward axis.
    /// ExtractionOpen differs only in that the cart stays outside after pressing.
    /// </summary>
    private bool ResolveDestination(Destination dest, Vector3 playerPos, out Vector3 goal, out Transform follow)
    {
        goal = default;
        follow = null;
        switch (dest)
        {
            case Destination.Player:
                var player = NearestPlayer(playerPos);
                if (player == null) return false;
                follow = player.transform;
                goal = follow.position;
                return true;
            case Destination.Extraction:
            case Destination.ExtractionOpen:
                var point = PickExtraction(playerPos);
                if (point == null) return false;
                goal = point.transform.position + point.transform.forward * 4f;
                extraction = point;
                extractionStayOutside = dest == Destination.ExtractionOpen;
                return true;
            case Destination.Truck:
                var truck = TruckTransform();
                if (truck == null) return false;
                goal = truck.position;
                return true;
            default:
                return false;
        }
    }

    private static PlayerAvatar NearestPlayer(Vector3 pos)
    {
        PlayerAvatar nearest = null;
        var best = float.MaxValue;
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (player == null || player.isDisabled) continue;
            var d = (player.transform.position - pos).sqrMagnitude;
            if (d < best)
            {
                best = d;
                nearest = player;
            }
        }
        return nearest;
    }

    /// <summary>
    /// The truck safety spawn point is preferred, with the truck healer as fallback. Returns null
    /// when neither exists.
    /// </summary>
    private static Transform TruckTransform()
    {
        if (TruckSafetySpawnPoint.instance != null) return TruckSafetySpawnPoint.instance.transform;
        if (TruckHealer.instance != null) return TruckHealer.instance.transform;
        return null;
    }

    /// <summary>
    /// An Active extraction point is returned as soon as it is seen. Otherwise the best Idle,
    /// unlocked point wins: the farthest from the truck (by minimising negative squared distance)
    /// when configured and a truck exists, else the nearest to the cart or the player.
    /// </summary>
    private ExtractionPoint PickExtraction(Vector3 playerPos)
    {
        var director = RoundDirector.instance;
        if (director == null) return null;
        var truck = TruckTransform();
        var furthestFromTruck = Cfg.ExtractionFurthestFromTruck.Value && truck != null;
        var truckPos = furthestFromTruck ? truck.position : default;
        if (Cfg.ExtractionFurthestFromTruck.Value && truck == null)
            Plugin.Log.LogWarning("No truck found; picking extraction by player distance.");
        var from = Cfg.ExtractionClosestToCart.Value ? transform.position : playerPos;
        ExtractionPoint best = null;
        var bestScore = float.MaxValue;
        foreach (var go in director.extractionPointList)
        {
            if (go == null) continue;
            var point = go.GetComponent<ExtractionPoint>();
            if (point == null) continue;
            if (point.currentState == ExtractionPoint.State.Active) return point;
            if (point.currentState != ExtractionPoint.State.Idle || point.isLocked) continue;
            var score = furthestFromTruck
                ? -(point.transform.position - truckPos).sqrMagnitude
                : (point.transform.position - from).sqrMagnitude;
            if (score < bestScore)
            {
                bestScore = score;
                best = point;
            }
        }
        return best;
    }

    private void HudReset()
    {
        hudTotal = -1f;
        hudRemaining = 0f;
    }

    /// <summary>
    /// Progress is 1 - remaining/total, where total is the largest remaining length seen. For
    /// example, total 20 and remaining 5 give 0.75. Arrival always reports full progress and 0 m.
    /// </summary>
    private void HudSend(HudState s)
    {
        var progress = s == HudState.Arrived ? 1f : hudTotal > 0f ? 1f - hudRemaining / hudTotal : 0f;
        var meters = s == HudState.Arrived ? 0f : hudRemaining;
        if (commander == null || commander.IsLocal)
        {
            CartPilotHudRPC((byte)s, progress, meters);
            return;
        }
        photonView.RPC("CartPilotHudRPC", commander, (byte)s, progress, meters);
    }

    /// <summary>
    /// Called only while non-idle, and sends a Driving update at most every 0.2 s. The total only
    /// ever grows.
    /// </summary>
    private void HudTick()
    {
        if (path != null && state == State.Driving)
        {
            hudRemaining = RemainingLength();
            if (hudRemaining > hudTotal) hudTotal = hudRemaining;
        }
        if (Time.time < hudSendTime) return;
        hudSendTime = Time.time + 0.2f;
        HudSend(HudState.Driving);
    }

    /// <summary>
    /// A new drive resets the animated fill. The display expires 2 s after the last Driving update,
    /// or 3 s after a final state.
    /// </summary>
    [PunRPC]
    private void CartPilotHudRPC(byte s, float progress, float meters)
    {
        if (hud != HudState.Driving && s == (byte)HudState.Driving) hudShown = 0f;
        hud = (HudState)s;
        hudProgress = Mathf.Clamp01(progress);
        hudMeters = meters;
        hudUntil = Time.time + (hud == HudState.Driving ? 2f : 3f);
    }

    /// <summary>
    /// The picker is drawn once, by the first cart in All, and only in Repaint events. The hidden
    /// check runs for every GUI event, so an expired HUD is cleared even without a repaint.
    /// </summary>
    private void OnGUI()
    {
        if (Time.time < pickerUntil && All.Count > 0 && All[0] == this && Event.current.type == EventType.Repaint)
            DrawPicker();
        if (!Cfg.HudEnabled.Value || hud == HudState.Hidden) return;
        if (Time.time > hudUntil)
        {
            hud = HudState.Hidden;
            return;
        }
        if (Event.current.type != EventType.Repaint) return;

        // The row index is the number of earlier carts in All with a visible HUD, so active bars
        // stack without gaps.
        var row = 0;
        foreach (var other in All)
        {
            if (other == this) break;
            if (other.hud != HudState.Hidden) row++;
        }

        var target = hud == HudState.Arrived ? 1f : hudProgress;
        // Exponential easing toward the target, independent of frame rate. Sizes scale with screen
        // height relative to 1080 pixels, and alpha fades over the last 0.4 s.
        hudShown = Mathf.Lerp(hudShown, target, 1f - Mathf.Exp(-6f * Time.deltaTime));
        var scale = Cfg.HudScale.Value * Screen.height / 1080f;
        var alpha = Mathf.Clamp01((hudUntil - Time.time) / 0.4f);
        var color = hud == HudState.Arrived ? HudOk : hud == HudState.NoPath ? HudFail : HudCart;
        var barLength = Cfg.HudLength.Value * scale;
        var labelWidth = 70f * scale;
        var pad = 12f * scale;
        var height = 26f * scale;
        var width = pad + barLength + 10f * scale + labelWidth;
        var x = Cfg.HudX.Value * Screen.width - width / 2f;
        var y = Cfg.HudY.Value * Screen.height + row * (height + 6f * scale);
        var midY = y + height / 2f;
        Round(x, y, width, height, height / 2f, HudPanel, alpha);

        var barX = x + pad;
        var thickness = 4f * scale;
        Round(barX, midY - thickness / 2f, barLength, thickness, thickness / 2f, HudTrack, alpha);
        Round(barX, midY - thickness / 2f, Mathf.Max(thickness, hudShown * barLength), thickness, thickness / 2f, color, alpha);

        var knob = 12f * scale;
        var knobX = barX + hudShown * barLength;
        var rim = 2f * scale;
        Round(knobX - knob / 2f, midY - knob / 2f, knob, knob, knob / 2f, Color.white, alpha);
        Round(knobX - knob / 2f + rim, midY - knob / 2f + rim, knob - 2f * rim, knob - 2f * rim, knob / 2f, color, alpha);

        var text = hud == HudState.Arrived ? "Arrived" : hud == HudState.NoPath ? "No path" : $"{Mathf.CeilToInt(hudMeters)} m";
        if (hudLabel == null)
            hudLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
        hudLabel.fontSize = Mathf.RoundToInt(13f * scale);
        var textColor = hud == HudState.Driving ? Color.white : color;
        textColor.a = 0.9f * alpha;
        GUI.color = textColor;
        GUI.Label(new Rect(barX + barLength + 10f * scale, y, labelWidth, height), text, hudLabel);
        GUI.color = Color.white;
    }

    /// <summary>
    /// Rows follow ViewID order and show each cart's haulCurrent on the right. The shared label
    /// style's alignment is reset afterwards because the HUD reuses it.
    /// </summary>
    private static void DrawPicker()
    {
        var carts = Numbered();
        var current = Selected;
        var scale = Cfg.HudScale.Value * Screen.height / 1080f;
        var alpha = Mathf.Clamp01((pickerUntil - Time.time) / 0.4f);
        var rowHeight = 24f * scale;
        var pad = 10f * scale;
        var width = 170f * scale;
        var height = pad * 2f + rowHeight * carts.Count;
        var x = Cfg.HudX.Value * Screen.width - width / 2f;
        var y = Cfg.HudY.Value * Screen.height + 40f * scale;
        Round(x, y, width, height, 12f * scale, HudPanel, alpha);
        if (hudLabel == null)
            hudLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
        hudLabel.fontSize = Mathf.RoundToInt(13f * scale);
        for (var i = 0; i < carts.Count; i++)
        {
            var rowY = y + pad + i * rowHeight;
            var isSelected = carts[i] == current;
            if (isSelected)
                Round(x + 4f * scale, rowY, width - 8f * scale, rowHeight, rowHeight / 2f, new Color(HudCart.r, HudCart.g, HudCart.b, 0.25f), alpha);
            var textColor = isSelected ? HudCart : Color.white;
            textColor.a = (isSelected ? 1f : 0.7f) * alpha;
            GUI.color = textColor;
            hudLabel.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x + pad + 4f * scale, rowY, width, rowHeight), $"Cart {i + 1}", hudLabel);
            hudLabel.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(x, rowY, width - pad - 4f * scale, rowHeight), string.Format("${0:N0}", carts[i].cart.haulCurrent), hudLabel);
        }
        hudLabel.alignment = TextAnchor.MiddleLeft;
        GUI.color = Color.white;
    }

    /// <summary>
    /// Draws a rounded rectangle through DrawTexture's border radius, clamped to half the smaller
    /// side so thin bars become pills.
    /// </summary>
    private static void Round(float x, float y, float w, float h, float r, Color c, float alpha)
    {
        c.a *= alpha;
        GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, 0f, Mathf.Min(r, w / 2f, h / 2f));
    }

    private void ResetObstacleState()
    {
        committedChoke = -1;
        stuckRef = transform.position;
        stuckTimer = 0f;
        aheadBlockedFor = 0f;
    }

    /// <summary>
    /// Runs in order: door smash (never ends the step), drop check, forward probe, chokepoint far
    /// side, periodic path scan. Probe reach is half length plus 0.6 + v²/6, so 2 m/s adds about
    /// 1.27 m.
    /// </summary>
    private bool CheckObstacles(Vector3 travel)
    {
        SmashDoorAhead(travel);
        // A drop counts against the same rejectedRoutes limit as planner rejections. The drop
        // point is blocked on the mesh and the cart waits for a rebake.
        if (DropAhead(travel, out var drop))
        {
            Hold();
            Plugin.Log.LogWarning($"Cart '{name}': drop ahead at {drop}, not driving off it.");
            if (++rejectedRoutes > 2)
            {
                Notify("only route has a drop, stopped");
                Stop(HudState.NoPath);
                return true;
            }
            CartNavMesh.AddBlockedArea(drop, CartRadius);
            SetState(State.WaitMesh);
            return true;
        }
        var velocity = rb.velocity;
        var speed = new Vector2(velocity.x, velocity.z).magnitude;
        var brake = 0.6f + speed * speed / 6f;
        if (Probe(travel, Shape.HalfLength + brake, out var hitPos, out var what))
        {
            EnterYield(hitPos, what);
            return true;
        }
        if (!ChokeAheadClear(out var farSide))
        {
            EnterYield(farSide, "far side of chokepoint occupied");
            return true;
        }
        return PathAheadBlocked();
    }

    /// <summary>
    /// The blocked time grows only over consecutive blocked scans, and any clear scan resets it.
    /// With BlockedReplanTime 2 that takes 8 scans. A blocker within 2 m of the goal never causes a
    /// replan.
    /// </summary>
    private bool PathAheadBlocked()
    {
        if ((aheadScanTimer -= Time.fixedDeltaTime) > 0f) return false;
        aheadScanTimer = ScanInterval;
        if (!FindBlockerOnPath(out var at, out var what))
        {
            aheadBlockedFor = 0f;
            return false;
        }
        aheadBlockedFor += ScanInterval;
        if (aheadBlockedFor < Cfg.BlockedReplanTime.Value) return false;
        aheadBlockedFor = 0f;
        if (PathPlanner.Flat(at - goal).magnitude < 2f) return false;
        Plugin.Log.LogInfo($"Cart '{name}': route ahead blocked by {what} at {at}, picking a new route.");
        CartNavMesh.AddBlockedArea(at, CartRadius + 0.6f);
        SetState(State.WaitMesh);
        return true;
    }

    /// <summary>
    /// Tests spheres every 1.5 m from 2 m out to the smaller of 15 m and the remaining length. Each
    /// sphere is lifted so its bottom sits ProbeLift above the path, and the first non-ignored
    /// collider is returned.
    /// </summary>
    private bool FindBlockerOnPath(out Vector3 at, out string what)
    {
        at = default;
        what = null;
        var radius = Shape.HalfWidth + 0.2f;
        var range = Mathf.Min(ScanRange, RemainingLength());
        for (var d = 2f; d <= range; d += 1.5f)
        {
            var point = PointAhead(d);
            var count = Physics.OverlapSphereNonAlloc(point + Vector3.up * (ProbeLift + radius), radius, Overlaps, BlockerMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                if (IgnoreCollider(Overlaps[i])) continue;
                at = point;
                what = Describe(Overlaps[i]);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks for a choke waypoint within 3.5 m ahead. If found, it checks a cart-sized box just
    /// past the choke's end, at least one cart length plus 0.5 m of path beyond it. Once that is
    /// clear, the cart commits and does not recheck that choke while inside.
    /// </summary>
    private bool ChokeAheadClear(out Vector3 farSide)
    {
        farSide = default;
        // Standing on a choke waypoint marks it committed, so a cart already inside never stops to
        // check it.
        if (path[seg].Choke) committedChoke = Mathf.Max(committedChoke, seg);
        var pos = PathPlanner.Flat(transform.position);
        var chokeStart = -1;
        for (var i = seg + 1; i < path.Count; i++)
        {
            if (PathPlanner.Flat(path[i].Pos - pos).magnitude > 3.5f) break;
            if (path[i].Choke)
            {
                chokeStart = i;
                break;
            }
        }
        if (chokeStart < 0 || chokeStart <= committedChoke) return true;

        var chokeEnd = chokeStart;
        while (chokeEnd + 1 < path.Count && path[chokeEnd + 1].Choke) chokeEnd++;

        var needed = Shape.HalfLength * 2f + 0.5f;
        var far = chokeEnd;
        for (; far + 1 < path.Count && needed > 0f; far++)
            needed -= PathPlanner.Flat(path[far + 1].Pos - path[far].Pos).magnitude;

        farSide = path[far].Pos;
        var dir = PathPlanner.Flat(path[far].Pos - path[chokeEnd].Pos);
        if (dir.sqrMagnitude < 0.01f) dir = PathPlanner.Flat(path[chokeEnd].Pos - path[chokeStart].Pos);
        if (Occupied(farSide, dir, out var what))
        {
            PathPlanner.Verbose($"Chokepoint at {path[chokeStart].Pos}: far side has {what}.");
            return false;
        }
        committedChoke = chokeEnd;
        PathPlanner.Verbose($"Chokepoint at {path[chokeStart].Pos} clear, committing.");
        return true;
    }

    /// <summary>
    /// While commanded at least 0.4 m/s, progress is measured once per StuckTimeout, and 0.3 m or
    /// less counts as stuck. Away from stairs every stuck counts as a repeat. Near stairs it counts
    /// only when stuck again within 20 s and 2 m of the last spot.
    /// </summary>
    private void CheckStuck(Vector3 travel)
    {
        if (commandedSpeed < 0.4f)
        {
            stuckRef = transform.position;
            stuckTimer = 0f;
            return;
        }
        if ((stuckTimer += Time.fixedDeltaTime) < Cfg.StuckTimeout.Value) return;
        var moved = PathPlanner.Flat(transform.position - stuckRef).magnitude;
        stuckRef = transform.position;
        stuckTimer = 0f;
        if (moved > 0.3f) return;
        stuckRepeat = !StairsNear(2f) ||
                      (Time.time - lastStuckTime < 20f && PathPlanner.Flat(transform.position - lastStuckPos).magnitude < 2f);
        lastStuckPos = transform.position;
        lastStuckTime = Time.time;
        Plugin.Log.LogInfo($"Cart '{name}' stuck (moved {moved:F2}m in {Cfg.StuckTimeout.Value:F1}s){(stuckRepeat ? ", blocking this spot" : "")}, backing up.");
        // Blocks the area just in front so the next plan avoids it. A non-repeat stuck only backs
        // up and replans.
        if (stuckRepeat)
            CartNavMesh.AddBlockedArea(transform.position + travel * (Shape.HalfLength + 0.3f), CartRadius + 0.4f);
        recoverDir = -travel;
        recoverTimer = 0f;
        SetState(State.Recovering);
    }

    /// <summary>
    /// If the blocker is within half length plus 1 m, or the cart is on a choke waypoint, the cart
    /// first backs to the last safe waypoint. Without such a waypoint it simply waits in place.
    /// </summary>
    private void EnterYield(Vector3 at, string why)
    {
        blockerPos = at;
        yieldTimer = clearTimer = 0f;
        goalBlockNotified = false;
        Plugin.Log.LogInfo($"Cart '{name}' yielding: {why} at {at}.");
        if ((PathPlanner.Flat(at - transform.position).magnitude < Shape.HalfLength + 1f || path[seg].Choke) &&
            FindLastSafe(out reverseTarget))
        {
            reverseTimer = 0f;
            SetState(State.Reversing);
            return;
        }
        SetState(State.Yielding);
    }

    /// <summary>
    /// Resumes only after the way ahead has been clear for ClearTimeBeforeResume in a row. After
    /// BlockedReplanTime, the blocker's area is blocked on the mesh, unless the blocker sits at the
    /// goal, in which case the player is notified once.
    /// </summary>
    private void Yield()
    {
        Hold();
        yieldTimer += Time.fixedDeltaTime;
        var dir = PathPlanner.Flat(PointAhead(1.5f) - transform.position).normalized;
        var dist = Mathf.Max(Shape.HalfLength + 1.5f, PathPlanner.Flat(blockerPos - transform.position).magnitude + 0.5f);
        var clear = dir != Vector3.zero && !Probe(dir, dist, out _, out _) && ChokeAheadClear(out _);
        clearTimer = clear ? clearTimer + Time.fixedDeltaTime : 0f;
        if (clearTimer >= Cfg.ClearTimeBeforeResume.Value)
        {
            Plugin.Log.LogInfo($"Cart '{name}' path clear, resuming.");
            // Winds progress back 12 waypoints, because UpdateProgress only searches forward from
            // seg and the cart may now be behind it.
            seg = Mathf.Max(0, seg - 12);
            committedChoke = -1;
            stuckRef = transform.position;
            stuckTimer = 0f;
            SetState(State.Driving);
            return;
        }
        if (yieldTimer < Cfg.BlockedReplanTime.Value) return;
        yieldTimer = 0f;
        if (PathPlanner.Flat(blockerPos - goal).magnitude < 2f)
        {
            Plugin.Log.LogInfo("Blocker is at the goal itself; still waiting.");
            if (!goalBlockNotified) Notify("something is in my spot, waiting");
            goalBlockNotified = true;
            return;
        }
        Plugin.Log.LogInfo($"Blocked for {Cfg.BlockedReplanTime.Value:F0}s, replanning around it.");
        CartNavMesh.AddBlockedArea(blockerPos, CartRadius + 0.6f);
        SetState(State.WaitMesh);
    }

    /// <summary>
    /// Backs toward reverseTarget at 1 m/s with yaw held at zero. Stops within 0.4 m, after 3 s, or
    /// when something is behind, then yields.
    /// </summary>
    private void Reverse()
    {
        reverseTimer += Time.fixedDeltaTime;
        var toTarget = PathPlanner.Flat(reverseTarget - transform.position);
        if (toTarget.magnitude < 0.4f || reverseTimer > 3f || Probe(toTarget.normalized, Shape.HalfLength + 0.4f, out _, out _))
        {
            SetState(State.Yielding);
            return;
        }
        SetYawRate(0f);
        ApplyVelocity(toTarget.normalized * 1f);
    }

    /// <summary>
    /// Backs along recoverDir at 1.2 m/s for up to 1 s, or until blocked. Then it waits for a
    /// rebake if an area was blocked, or replans at once.
    /// </summary>
    private void Recover()
    {
        recoverTimer += Time.fixedDeltaTime;
        var blocked = Probe(recoverDir, Shape.HalfLength + 0.4f, out _, out _);
        if (recoverTimer < 1f && !blocked)
        {
            SetYawRate(0f);
            ApplyVelocity(recoverDir * 1.2f);
            return;
        }
        Hold();
        if (stuckRepeat)
        {
            SetState(State.WaitMesh);
            return;
        }
        Replan();
    }

    private void Hold()
    {
        ApplyVelocity(Vector3.zero);
        SetYawRate(0f);
    }

    /// <summary>
    /// Walks back from seg, up to 6 m away, and returns the first non-choke waypoint at least 1 m
    /// from the cart.
    /// </summary>
    private bool FindLastSafe(out Vector3 p)
    {
        var pos = PathPlanner.Flat(transform.position);
        for (var i = seg; i >= 0; i--)
        {
            var dist = PathPlanner.Flat(path[i].Pos - pos).magnitude;
            if (dist > 6f) break;
            if (!path[i].Choke && dist >= 1f)
            {
                p = path[i].Pos;
                return true;
            }
        }
        p = default;
        return false;
    }

    /// <summary>
    /// Skipped near stairs and doors, where floor gaps are expected. Otherwise it reports a drop
    /// when no floor is found in front of the cart or anywhere in the next MaxGap metres.
    /// </summary>
    private bool DropAhead(Vector3 travel, out Vector3 point)
    {
        var reach = Shape.HalfLength + 0.4f;
        if (StairsNear(reach + 1f))
        {
            point = default;
            return false;
        }
        point = transform.position + travel * reach + Vector3.up * Shape.BottomY;
        if (DoorAt(point + Vector3.up, 1.2f) != null) return false;
        // How far the path itself descends at that point. For example, point at y 0 and path at
        // -0.5 give 0.5, so the ray reaches 1.5 m below the point.
        var expectedDrop = Mathf.Max(0f, point.y - PointAhead(reach).y);

        // Casts down from 1.8 m above p over 1.8 m + expectedDrop + MaxDrop.
        bool Floor(Vector3 p) =>
            Physics.Raycast(p + Vector3.up * 1.8f, Vector3.down, 1.8f + expectedDrop + MaxDrop, FloorMask, QueryTriggerInteraction.Ignore);

        if (Floor(point)) return false;
        // Samples forward every 0.2 m so a short gap the cart can span is not counted as a drop.
        for (var d = 0.2f; d <= MaxGap; d += 0.2f)
        {
            if (Floor(point + travel * d)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the first hinge that is neither broken nor dead. It uses the shared Overlaps buffer.
    /// </summary>
    private static PhysGrabHinge DoorAt(Vector3 at, float radius)
    {
        var count = Physics.OverlapSphereNonAlloc(at, radius, Overlaps, DoorSearchMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            var hinge = Overlaps[i].GetComponentInParent<PhysGrabHinge>();
            if (hinge != null && !hinge.broken && !hinge.dead) return hinge;
        }
        return null;
    }

    /// <summary>
    /// A live hinge just in front of the nose, within the half width plus 0.3, is destroyed.
    /// </summary>
    private void SmashDoorAhead(Vector3 travel)
    {
        var door = DoorAt(transform.position + travel * (Shape.HalfLength + 0.6f), Shape.HalfWidth + 0.3f);
        if (door == null) return;
        Plugin.Log.LogInfo($"Cart '{name}': smashing door '{door.name}'.");
        door.DestroyHinge();
    }

    /// <summary>
    /// The probe box is 5 cm wider than the cart on each side and spans from ProbeLift up to the
    /// cart's height, with a half-height of at least 0.1.
    /// </summary>
    private Vector3 ProbeHalfExtents(float halfZ) =>
        new(Shape.HalfWidth + 0.05f, Mathf.Max(0.1f, (Shape.Height - ProbeLift) * 0.5f), halfZ);

    /// <summary>
    /// Places the box so its bottom sits ProbeLift above the cart bottom.
    /// </summary>
    private Vector3 ProbeCenter(Vector3 at, Vector3 half) =>
        at + Vector3.up * (Shape.BottomY + ProbeLift + half.y);

    /// <summary>
    /// Sweeps a thin box along dir from the cart's centre. Hits at distance 0 or less (already
    /// overlapping at the start) and hits inside the cart's own footprint are skipped. The nearest
    /// remaining hit is returned.
    /// </summary>
    private bool Probe(Vector3 dir, float dist, out Vector3 hitPos, out string what)
    {
        hitPos = default;
        what = null;
        var half = ProbeHalfExtents(0.1f);
        var count = Physics.BoxCastNonAlloc(ProbeCenter(transform.position, half), half, dir, Hits, Quaternion.LookRotation(dir), dist, BlockerMask, QueryTriggerInteraction.Ignore);
        var nearest = float.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var hit = Hits[i];
            if (hit.distance <= 0f || hit.distance >= nearest || IgnoreCollider(hit.collider)) continue;
            var local = transform.InverseTransformPoint(hit.point);
            if (Mathf.Abs(local.x) < Shape.HalfWidth && Mathf.Abs(local.z) < Shape.HalfLength) continue;
            nearest = hit.distance;
            hitPos = hit.point;
            what = Describe(hit.collider);
        }
        return what != null;
    }

    /// <summary>
    /// The check box is one cart length plus 0.2 m each way, and 0.15 m wider than the probe,
    /// oriented along dir.
    /// </summary>
    private bool Occupied(Vector3 at, Vector3 dir, out string what)
    {
        what = null;
        var half = ProbeHalfExtents(Shape.HalfLength + 0.2f);
        half.x += 0.15f;
        var count = Physics.OverlapBoxNonAlloc(ProbeCenter(at, half), half, Overlaps, Quaternion.LookRotation(dir), BlockerMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            if (IgnoreCollider(Overlaps[i])) continue;
            what = Describe(Overlaps[i]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ignores the cart's own colliders, pushable items, cargo, extraction parts, and player
    /// colliders within 1.5 m of the followed target, so the followed player never stops the cart.
    /// </summary>
    private bool IgnoreCollider(Collider c)
    {
        if (c.attachedRigidbody == rb || c.transform.IsChildOf(transform)) return true;
        if (IsPushableItem(c)) return true;
        var item = c.GetComponentInParent<PhysGrabObject>();
        if (item != null && cart.itemsInCart.Contains(item)) return true;
        if (c.GetComponentInParent<ExtractionPoint>() != null) return true;
        if (follow != null && c.gameObject.layer == LayerMask.NameToLayer("Player"))
            return PathPlanner.Flat(c.transform.position - follow.position).magnitude < 1.5f;
        return false;
    }

    /// <summary>
    /// Grab objects that are not valuables, tumbling players, carts or enemy bodies. The cart
    /// drives into these instead of yielding.
    /// </summary>
    private static bool IsPushableItem(Collider c)
    {
        var item = c.GetComponentInParent<PhysGrabObject>();
        return item != null &&
               item.GetComponent<ValuableObject>() == null &&
               item.GetComponent<PlayerTumble>() == null &&
               item.GetComponent<PhysGrabCart>() == null &&
               c.GetComponentInParent<EnemyRigidbody>() == null;
    }

    /// <summary>
    /// Builds a log label that ends with the collider name and layer in brackets.
    /// </summary>
    private static string Describe(Collider c)
    {
        var tag = "[" + c.name + "/" + LayerMask.LayerToName(c.gameObject.layer) + "]";
        var enemy = c.GetComponentInParent<EnemyParent>();
        if (enemy != null || c.GetComponentInParent<EnemyRigidbody>() != null || c.GetComponentInParent<Enemy>() != null)
            return "enemy '" + (enemy != null ? enemy.enemyName : "?") + "'" + tag;
        var player = c.GetComponentInParent<PlayerAvatar>();
        if (player != null) return "player '" + player.playerName + "'" + tag;
        if (c.gameObject.layer == LayerMask.NameToLayer("Player")) return "player" + tag;
        if (c.GetComponentInParent<PhysGrabCart>() != null) return "cart" + tag;
        var item = c.GetComponentInParent<PhysGrabObject>();
        if (item == null) return "'" + c.name + "'" + tag;
        return "object '" + item.name.Replace("(Clone)", "") + "'" + tag;
    }

    /// <summary>
    /// Does nothing without a log path. A snapshot exception is caught, and the event is still
    /// written with the error message.
    /// </summary>
    private void Diag(string evt, string detail)
    {
        if (DiagLog.FilePath == null) return;
        try
        {
            DiagLog.Write(evt, "cart=" + name + " " + detail + " | " + Snapshot());
        }
        catch (Exception e)
        {
            DiagLog.Write(evt, "cart=" + name + " " + detail + " | snapshot failed: " + e.Message);
        }
    }

    private string Snapshot()
    {
        var sb = new StringBuilder();
        var pos = transform.position;
        var velocity = rb.velocity;
        sb.Append($"state={state} dest={lastDest} pos=({pos.x:F1},{pos.y:F1},{pos.z:F1}) yaw={transform.eulerAngles.y:F0} room={Room()}");
        var euler = transform.eulerAngles;
        sb.Append($" speed={new Vector2(velocity.x, velocity.z).magnitude:F2} vy={velocity.y:F2} cmdSpeed={commandedSpeed:F2} spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s tilt=({Mathf.DeltaAngle(0f, euler.x):F0},{Mathf.DeltaAngle(0f, euler.z):F0}) facingBack={facingBack}");

        var holders = new StringBuilder();
        foreach (var grabber in cart.physGrabObject.playerGrabbing)
        {
            if (grabber != null && grabber.playerAvatar != null)
                holders.Append(grabber.playerAvatar.playerName).Append(',');
        }
        if (holders.Length > 0) sb.Append($" heldBy=[{holders}]");

        if (follow != null)
            sb.Append($" following=({follow.position.x:F1},{follow.position.y:F1},{follow.position.z:F1})@{PathPlanner.Flat(follow.position - pos).magnitude:F1}");
        sb.Append($" size=(w{Shape.HalfWidth * 2f:F2} l{Shape.HalfLength * 2f:F2} h{Shape.Height:F2}) navR={CartRadius:F2}");

        var itemMass = 0f;
        var value = 0f;
        var items = 0;
        var list = new StringBuilder();
        foreach (var item in cart.itemsInCart)
        {
            if (item == null) continue;
            items++;
            var mass = item.rb != null ? item.rb.mass : 0f;
            itemMass += mass;
            var valuable = item.GetComponent<ValuableObject>();
            if (valuable != null) value += valuable.dollarValueCurrent;
            var worth = valuable != null ? string.Format(":${0:F0}", valuable.dollarValueCurrent) : "";
            list.Append($"{item.name.Replace("(Clone)", "")}:{mass:F1}kg{worth},");
        }
        sb.Append($" cartMass={rb.mass:F1} items={items} itemMass={itemMass:F1} value={value:F0} [{list}]");

        if (state != State.Idle)
            sb.Append($" goal=({goal.x:F1},{goal.y:F1},{goal.z:F1}) goalDist={PathPlanner.Flat(goal - pos).magnitude:F1}");
        if (path != null && seg + 1 < path.Count)
            sb.Append($" seg={seg}/{path.Count - 1} offPath={offPath:F2}{offSide} aboveLine={pathHeight - restHeight:F2} left={RemainingLength():F1} stairs={path[seg].Stairs} choke={path[seg].Choke} door={path[seg].Door} room={path[seg].Room:F2}");
        sb.Append(" walls(f/b/l/r)=" + Wall(transform.forward) + "/" + Wall(-transform.forward) + "/" + Wall(-transform.right) + "/" + Wall(transform.right));
        sb.Append(" near=[" + Nearby() + "]");
        return sb.ToString();
    }

    /// <summary>
    /// Free space between the cart's edge and the nearest Default-layer hit within 3 m. The side
    /// edge is used when dir runs mostly along the cart's right axis, and "-" means no hit.
    /// </summary>
    private string Wall(Vector3 dir)
    {
        var half = ProbeHalfExtents(0f);
        var edge = Mathf.Abs(Vector3.Dot(dir, transform.right)) > 0.5f ? Shape.HalfWidth : Shape.HalfLength;
        if (!Physics.Raycast(ProbeCenter(transform.position, half), dir, out var hit, edge + 3f, WallMask, QueryTriggerInteraction.Ignore))
            return "-";
        return (hit.distance - edge).ToString("F2");
    }

    /// <summary>
    /// Lists each nearby rigidbody once, deduplicating by rigidbody or by bare collider, and flags
    /// pushable and ignored ones.
    /// </summary>
    private string Nearby()
    {
        var sb = new StringBuilder();
        var count = Physics.OverlapSphereNonAlloc(transform.position, Shape.HalfLength + 3f, Overlaps, BlockerMask, QueryTriggerInteraction.Ignore);
        var seen = new HashSet<UnityEngine.Object>();
        for (var i = 0; i < count; i++)
        {
            var collider = Overlaps[i];
            if (collider.attachedRigidbody == rb || collider.transform.IsChildOf(transform)) continue;
            var item = collider.GetComponentInParent<PhysGrabObject>();
            if (item != null && cart.itemsInCart.Contains(item)) continue;
            UnityEngine.Object key = collider.attachedRigidbody != null ? collider.attachedRigidbody : collider;
            if (!seen.Add(key)) continue;
            var closest = collider.bounds.ClosestPoint(transform.position);
            sb.Append($"{Describe(collider)}{(IsPushableItem(collider) ? "(push)" : "")}{(IgnoreCollider(collider) ? "(ignored)" : "")}@{PathPlanner.Flat(closest - transform.position).magnitude:F1},");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Checks trigger colliders on all layers within 0.2 m and names the first RoomVolume's module,
    /// tagged when it is the truck or an extraction room.
    /// </summary>
    private string Room()
    {
        var count = Physics.OverlapSphereNonAlloc(transform.position, 0.2f, Overlaps, -1, QueryTriggerInteraction.Collide);
        for (var i = 0; i < count; i++)
        {
            var room = Overlaps[i].GetComponentInParent<RoomVolume>();
            if (room == null) continue;
            var module = room.GetComponentInParent<Module>();
            var roomName = (module != null ? module.name : room.name).Replace("(Clone)", "").Trim().Replace(' ', '_');
            if (room.Truck) return roomName + "(truck)";
            if (room.Extraction) return roomName + "(extraction)";
            return roomName;
        }
        return "?";
    }

    private void DiagTick()
    {
        CargoWatch();
        DriftWatch();
        if ((diagTickTimer -= Time.fixedDeltaTime) > 0f) return;
        diagTickTimer = 1f;
        Diag("tick", "");
    }

    /// <summary>
    /// restHeight slowly follows pathHeight at half-rate, except during a lift, so it tracks the
    /// cart's normal ride height for HoldHeight. Drift and lift events have start and end
    /// hysteresis (0.5/0.25 m and 0.2/0.08 m) and are skipped right after planning or while slow.
    /// </summary>
    private void DriftWatch()
    {
        if (path == null || seg + 1 >= path.Count || state != State.Driving)
        {
            drifting = lifting = false;
            restHeight = float.NaN;
            return;
        }
        var speed = PathPlanner.Flat(rb.velocity).magnitude;
        if (Time.time - lastPlanTime < 0.5f || (speed < 0.3f && !drifting && !lifting)) return;
        if (float.IsNaN(restHeight)) restHeight = pathHeight;
        var above = pathHeight - restHeight;
        if (!lifting) restHeight = Mathf.Lerp(restHeight, pathHeight, Time.fixedDeltaTime * 0.5f);
        var context = $"speed={speed:F2} load={load:F2} cmdSpeed={commandedSpeed:F2} vy={rb.velocity.y:F2} spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s stairs={path[seg].Stairs}";

        if (!drifting && offPath > 0.5f)
        {
            drifting = true;
            driftMax = 0f;
            driftStart = Time.time;
            Diag("DRIFT", $"start off={offPath:F2}{offSide} {context}");
        }
        if (drifting) driftMax = Mathf.Max(driftMax, offPath);
        if (drifting && offPath < 0.25f)
        {
            drifting = false;
            Diag("DRIFT", $"end max={driftMax:F2} for={Time.time - driftStart:F1}s {context}");
        }

        if (!lifting && above > 0.2f)
        {
            lifting = true;
            liftMax = 0f;
            liftStart = Time.time;
            Diag("LIFT", $"start above={above:F2} {context}");
        }
        if (lifting) liftMax = Mathf.Max(liftMax, above);
        if (lifting && above < 0.08f)
        {
            lifting = false;
            Diag("LIFT", $"end max={liftMax:F2} air={Time.time - liftStart:F1}s {context}");
        }
    }

    /// <summary>
    /// Compares cargo only between consecutive physics steps. A gap over 0.2 s, such as time spent
    /// idle, resets the baseline instead of reporting a loss. Losses are logged at most every 0.5
    /// s, listing items now outside the cart with their distance, or destroyed.
    /// </summary>
    private void CargoWatch()
    {
        var count = 0;
        var value = 0f;
        foreach (var item in cart.itemsInCart)
        {
            if (item == null) continue;
            count++;
            var valuable = item.GetComponent<ValuableObject>();
            if (valuable != null) value += valuable.dollarValueCurrent;
        }
        var resumed = Time.time - cargoSeen > 0.2f;
        cargoSeen = Time.time;
        var lost = !resumed && (count < cargoCount || value < cargoValue - 1f);
        cargoLogCooldown -= Time.fixedDeltaTime;
        if (lost && cargoLogCooldown > 0f) return;
        if (lost)
        {
            cargoLogCooldown = 0.5f;
            var left = new StringBuilder();
            foreach (var item in cargoBefore)
            {
                if (item != null && !cart.itemsInCart.Contains(item))
                {
                    var offset = item.transform.position - transform.position;
                    left.Append($"{item.name.Replace("(Clone)", "")}@{PathPlanner.Flat(offset).magnitude:F1}m,");
                }
                else if (item == null)
                {
                    left.Append("(destroyed),");
                }
            }
            Diag("CARGO", $"items {cargoCount}->{count} value {cargoValue:F0}->{value:F0} left=[{left}] spin={rb.angularVelocity.y * Mathf.Rad2Deg:F0}deg/s speed={PathPlanner.Flat(rb.velocity).magnitude:F2}");
        }
        cargoCount = count;
        cargoValue = value;
        cargoBefore.Clear();
        cargoBefore.AddRange(cart.itemsInCart);
    }

    /// <summary>
    /// Logs impacts of at least 1.5 m/s relative speed while driving, excluding the cart's own
    /// cargo, at most every 0.25 s.
    /// </summary>
    private void OnCollisionEnter(Collision c)
    {
        if (state == State.Idle || DiagLog.FilePath == null || Time.time < hitLogCooldown) return;
        var relSpeed = c.relativeVelocity.magnitude;
        if (relSpeed < 1.5f) return;
        var item = c.collider.GetComponentInParent<PhysGrabObject>();
        if (item != null && cart.itemsInCart.Contains(item)) return;
        hitLogCooldown = Time.time + 0.25f;
        var at = c.contactCount > 0 ? c.GetContact(0).point : c.transform.position;
        Diag("HIT", $"{Describe(c.collider)} relSpeed={relSpeed:F2} impulse={c.impulse.magnitude:F1} at=({at.x:F1},{at.y:F1},{at.z:F1})");
    }
}
