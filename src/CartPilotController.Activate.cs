/*
 * Receives autopilot commands, picks a destination and runs the per-step state machine on the
 * host. Awake caches the cart and its rigidbody, and Start measures the cart's shape. Enabled
 * carts sit in the shared All list, which the static lookups and the HUD stacking scan. A command
 * travels from SendCommand, through an RPC to the master client when needed, into GoTo. GoTo
 * resolves a goal point or a followed transform and sets WaitMesh. FixedUpdate then runs only on
 * the master client or in single player and dispatches each physics step by state. Failures reach
 * the commanding player through Notify.
 */
using System;
using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        private void Awake()
        {
            cart  = GetComponent<PhysGrabCart>();
            rb    = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            // Start runs after Awake, so rb is already set here. CartRadius, MaxGap and the body
            // probes all read Shape.
            Shape = CartShape.Measure(rb);
            Plugin.Log.LogInfo($"Cart '{name}' measured: {Shape}");
            Diag("spawn", "");
        }

        /// <summary>
        /// Keeps All in step with the active carts, so a disabled cart is neither returned by
        /// Nearest nor checked by CarryingWhileDriving.
        /// </summary>
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        // True if any of our carts has been under autopilot within the last two seconds and
        // `pos` lies in its load area.
        internal static bool CarryingWhileDriving(Vector3 pos)
        {
            foreach (var c in All)
            {
                // FixedUpdate stamps lastDrivingTime on every non-Idle step, so a cart that
                // stopped under two seconds ago still counts. Carts without an inCart transform
                // are skipped.
                if (Time.time - c.lastDrivingTime > 2f || c.cart.inCart == null)
                    continue;
                // The test runs in inCart's local space. For example, a point 0.5 m to the side
                // and 1 m up counts, and one 0.7 m to the side does not.
                var local = c.cart.inCart.InverseTransformPoint(pos);
                if (Mathf.Abs(local.x) < 0.6f && Mathf.Abs(local.z) < 0.6f
                    && local.y > -0.6f && local.y < 1.5f)
                    return true;
            }
            return false;
        }

        // Nearest of our carts to a point.
        internal static CartPilotController Nearest(Vector3 pos)
        {
            // Returns null when All is empty. Squared distances rank the same as distances, and on
            // a tie the earlier cart in the list is kept.
            CartPilotController best = null;
            float bestD = float.MaxValue;
            foreach (var c in All)
            {
                var sd = (c.transform.position - pos).sqrMagnitude;
                if (sd < bestD) { bestD = sd; best = c; }
            }
            return best;
        }

        // Client side: ask the host's copy of this cart to go somewhere.
        internal void SendCommand(Destination dest, Vector3 playerPos)
        {
            // On the host the handler is called directly with a default PhotonMessageInfo, so
            // commander becomes null, which Notify and HudSend treat as local. A client's call
            // goes only to the master client.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                CartPilotGoToRPC((int)dest, playerPos, default);
            else
                photonView.RPC(nameof(CartPilotGoToRPC), RpcTarget.MasterClient, (int)dest, playerPos);
        }

        [PunRPC]
        private void CartPilotGoToRPC(int dest, Vector3 playerPos, PhotonMessageInfo info = default)
        {
            // The handler only acts on the master client or in single player.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // dest arrives from a client as a plain int, so it is checked before the cast. An
            // undefined value is logged and dropped.
            if (!Enum.IsDefined(typeof(Destination), dest))
            {
                Plugin.Log.LogWarning($"Ignoring unknown destination {dest} from client.");
                return;
            }
            // Each command overwrites commander, so notices and HUD updates go to whoever
            // commanded last.
            commander = info.Sender;
            GoTo((Destination)dest, playerPos);
        }

        private void Notify(string message)
        {
            Plugin.Log.LogWarning($"Cart '{name}': {message}");
            Diag("FAIL", message);
            if (commander == null || commander.IsLocal)
                CartPilotNotifyRPC(message);
            else
                photonView.RPC(nameof(CartPilotNotifyRPC), commander, message);
        }

        [PunRPC]
        private void CartPilotNotifyRPC(string message)
        {
            notice = "Cart: " + message;
            noticeUntil = Time.time + 3f;
        }

        private void Update()
        {
            // The message is re-issued every frame until noticeUntil passes. notice itself is
            // never cleared.
            if (notice != null && Time.time < noticeUntil)
                SemiFunc.UIBigMessage(notice, "{:O}", 20f, Color.white, new Color(1f, 0.55f, 0f));
        }

        private void GoTo(Destination dest, Vector3 playerPos)
        {
            // Set before the refusal checks, so diagnostics show the requested destination even
            // when it is refused.
            lastDest = dest;
            Diag("command", $"{dest} by {(commander == null ? "host" : commander.NickName)}");
            if (BeingHandled())
            {
                Notify("someone is holding me");
                return;
            }
            // extraction state is cleared first because ResolveDestination sets it again only for
            // the two extraction destinations.
            HudReset();
            extraction = null;
            extractionInside = false;
            if (!ResolveDestination(dest, playerPos, out goal, out follow))
            {
                string why = dest == Destination.Extraction || dest == Destination.ExtractionOpen
                    ? "no extraction point available"
                    : "can't find the " + dest.ToString().ToLower();
                Notify(why);
                HudSend(HudState.NoPath);
                return;
            }
            // The same goal again from the same spot right after it failed: don't grind through it.
            if (Time.time - failTime < 3f && (goal - failGoal).magnitude < 1f
                && (transform.position - failPos).magnitude < 0.5f)
            {
                // failTime, failGoal and failPos are recorded by Stop on a NoPath result. For
                // example, after a failure at t=10, the same goal asked at t=12 from a spot 0.2 m
                // away is refused, while at t=13 it is planned again.
                Notify("still no way there");
                HudSend(HudState.NoPath);
                return;
            }
            Plugin.Log.LogInfo($"Cart '{name}' -> {dest} at {goal}");
            // When following, the cart stops short of the player. For example, HalfLength 0.9
            // gives 2.1 m, while fixed goals use 0.8 m.
            arriveDistance = follow != null ? Shape.HalfLength + 1.2f : 0.8f;
            // Reset per command so rejections from an earlier run don't count toward the limit of
            // more than two.
            rejectedRoutes = 0;
            // Planning waits for FixedUpdate: WaitMesh calls Replan only once the nav mesh is
            // baked for this cart's radius and gap.
            SetState(State.WaitMesh);
        }

        /// <summary>
        /// A positive configured radius replaces the measured half width, and the margin is added
        /// either way. For example, a half width of 0.5 with a margin of 0.2 gives 0.7.
        /// </summary>
        private float CartRadius =>
            (Cfg.CartRadius.Value > 0f ? Cfg.CartRadius.Value : Shape.HalfWidth) + Cfg.ClearanceMargin.Value;

        private void SetState(State s)
        {
            if (s != state)
            {
                PathPlanner.Verbose($"Cart '{name}': {state} -> {s}");
                Diag("state", $"{state}->{s}");
            }
            // Friction is swapped only when crossing into or out of Idle, not on moves between the
            // active states.
            if ((s == State.Idle) != (state == State.Idle))
                SetSlippery(s != State.Idle);
            state = s;
        }

        // Low-friction colliders while the autopilot drives; the normal ones back once parked.
        private void SetSlippery(bool on)
        {
            // Leaving autopilot restores the normal materials only while the cart is Locked. In
            // any other state the materials are left as they are.
            if (!on && cart.currentState != PhysGrabCart.State.Locked) return;
            foreach (var c in cart.capsuleColliders)
                c.material = on ? cart.physMaterialSlippery : cart.physMaterialNormal;
            foreach (var c in cart.cartInside)
                c.material = on ? SemiFunc.PhysicMaterialPhysGrabObject() : cart.physMaterialNormal;
        }

        private void OnDestroy()
        {
            // debug is created lazily by the first Replan, so it can still be null here.
            debug?.Destroy();
        }

        private void FixedUpdate()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Runs before the Idle check, so it ticks on every physics step on the host, not just
            // while driving.
            CartNavMesh.Tick();
            if (state == State.Idle) return;

            lastDrivingTime = Time.time;
            DiagTick();
            HudTick();
            // Stopping with Hidden skips the failure record that Stop keeps for NoPath.
            if (BeingHandled())
            {
                Plugin.Log.LogInfo("Player took the cart, stopping.");
                Stop(HudState.Hidden);
                return;
            }

            switch (state)
            {
                case State.WaitMesh:
                    // Until EnsureBaked returns true the state stays WaitMesh and is checked again
                    // on the next step.
                    if (CartNavMesh.EnsureBaked(CartRadius, MaxGap))
                        Replan();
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

        private void Stop(HudState result = HudState.NoPath)
        {
            SetState(State.Idle);
            path = null;
            debug?.Clear();
            // Only horizontal motion is cancelled, so the cart can still settle under gravity.
            rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
            rb.angularVelocity = Vector3.zero;
            yawCmd = 0f;
            // The default NoPath result records where and when the run failed, which GoTo uses to
            // refuse an immediate repeat. For a followed player the stored goal is where the
            // player stands.
            if (result == HudState.NoPath)
            {
                failTime = Time.time;
                failGoal = follow != null ? follow.position : goal;
                failPos = transform.position;
            }
            HudSend(result);
        }

        private bool ResolveDestination(Destination dest, Vector3 playerPos, out Vector3 goal, out Transform follow)
        {
            goal = default;
            follow = null;
            switch (dest)
            {
                case Destination.Player:
                    // Picks the player nearest the position sent with the command, not the one
                    // nearest the cart.
                    var player = NearestPlayer(playerPos);
                    if (player == null) return false;
                    follow = player.transform;
                    goal = follow.position;
                    return true;
                case Destination.Extraction:
                case Destination.ExtractionOpen:
                    var ep = PickExtraction(playerPos);
                    if (ep == null) return false;
                    // Stop in front of it first, to press the button.
                    goal = ep.transform.position + ep.transform.forward * 4f;
                    extraction = ep;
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
            PlayerAvatar best = null;
            float bestD = float.MaxValue;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null || p.isDisabled) continue;
                float d = (p.transform.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        private static Transform TruckTransform()
        {
            // The safety spawn point is preferred, and the healer is the fallback. Returns null if
            // neither exists.
            if (TruckSafetySpawnPoint.instance != null) return TruckSafetySpawnPoint.instance.transform;
            if (TruckHealer.instance != null) return TruckHealer.instance.transform;
            return null;
        }

        // An extraction that's already running wins; otherwise the nearest idle, unlocked one
        // (or the one furthest from the truck, if so configured).
        private ExtractionPoint PickExtraction(Vector3 playerPos)
        {
            var director = RoundDirector.instance;
            if (director == null) return null;
            var truck = TruckTransform();
            // Furthest mode needs both the setting and a truck. Without a truck it ranks by
            // distance from `from` and logs a warning.
            bool furthest = Cfg.ExtractionFurthestFromTruck.Value && truck != null;
            var truckPos = furthest ? truck.position : default;
            if (Cfg.ExtractionFurthestFromTruck.Value && truck == null)
                Plugin.Log.LogWarning("No truck found; picking extraction by player distance.");
            var from = Cfg.ExtractionClosestToCart.Value ? transform.position : playerPos;

            ExtractionPoint best = null;
            float bestScore = float.MaxValue;
            foreach (var go in director.extractionPointList)
            {
                if (go == null) continue;
                var ep = go.GetComponent<ExtractionPoint>();
                if (ep == null) continue;
                // The first Active point in the list returns at once, before the remaining points
                // are scored.
                if (ep.currentState == ExtractionPoint.State.Active) return ep;
                if (ep.currentState != ExtractionPoint.State.Idle || ep.isLocked) continue;
                // The lowest score wins, so furthest mode negates the squared distance. For
                // example, points 10 m and 20 m from the truck score -100 and -400, and the 20 m
                // one is picked.
                float score = furthest
                    ? -(ep.transform.position - truckPos).sqrMagnitude
                    : (ep.transform.position - from).sqrMagnitude;
                if (score < bestScore) { bestScore = score; best = ep; }
            }
            // Null when no point is Active and none is both Idle and unlocked.
            return best;
        }
    }
}
