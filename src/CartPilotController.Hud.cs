using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        /// <summary>
        /// Every enabled controller registers itself here in OnEnable and leaves in OnDisable, so
        /// the static lookups and the HUD stacking only ever see live carts.
        /// </summary>
        internal static readonly List<CartPilotController> All = new List<CartPilotController>();

        /// <summary>
        /// Idle is the only state where FixedUpdate does no driving work; leaving or entering it is
        /// what switches the slippery colliders.
        /// </summary>
        private enum State
        {
            Idle,
            WaitMesh,
            Driving,
            Yielding,
            Reversing,
            Recovering
        }

        private PhysGrabCart cart;
        private Rigidbody rb;
        internal CartShape Shape;

        // ---- Client side ----
        private Player commander;
        private string notice;
        private float noticeUntil;

        // ---- Autopilot state ----
        private State state = State.Idle;
        private Vector3 goal;
        private Transform follow;
        private float arriveDistance;
        // Routes refused in a row (dead ends, drops ahead). Once this passes two, the next
        // problem stops the run outright.
        private int rejectedRoutes;
        /// <summary>
        /// Starts well in the past so the three-second repeat-failure check in GoTo can't fire on
        /// the first command.
        /// </summary>
        private float failTime = -10f;
        /// <summary>
        /// Starts far in the past so CarryingWhileDriving reports nothing until the cart has
        /// actually driven.
        /// </summary>
        private float lastDrivingTime = -999f;
        private Vector3 failGoal;
        private Vector3 failPos;
        private ExtractionPoint extraction;
        private bool extractionInside;
        private bool extractionStayOutside;

        private List<Waypoint> path;
        /// <summary>
        /// Index of the path segment we're on; always kept below path.Count - 1 so path[seg + 1]
        /// exists.
        /// </summary>
        private int seg;
        /// <summary>
        /// Fraction along segment seg, 0 to 1, as found by UpdateProgress.
        /// </summary>
        private float segT;
        private float offPath;
        private bool facingBack;
        private float lastPlanTime;
        private float followCheckTimer;
        private PathDebugDraw debug;

        // Yaw rate we command on the body, eased towards the wanted rate every physics step.
        private float yawCmd;
        // We're waiting for a spot that something is sitting in. Used so we say so once and
        // keep quiet instead of repeating it on every retry.
        private bool goalBlockNotified;

        // ---- HUD (one small pill with a progress bar) ----
        private float hudTotal = -1f;
        /// <summary>
        /// Remaining route length in metres; together with hudTotal it gives the progress fraction
        /// sent to the commander.
        /// </summary>
        private float hudRemaining;
        private float hudSendTime;
        private enum HudState : byte { Hidden, Driving, Arrived, NoPath }
        private HudState hud = HudState.Hidden;
        private float hudProgress;
        private float hudShown;
        private float hudMeters;
        private float hudUntil;
        private static GUIStyle hudLabel;
        // Colours for the autopilot HUD pill.
        private static readonly Color HudPanel = new Color(0.05f, 0.05f, 0.07f, 0.55f);
        private static readonly Color HudTrack = new Color(1f, 1f, 1f, 0.15f);
        private static readonly Color HudCart = new Color(1f, 0.6f, 0.15f);
        private static readonly Color HudOk = new Color(0.35f, 0.85f, 0.45f);
        private static readonly Color HudFail = new Color(0.95f, 0.3f, 0.3f);

        // ---- Collision / obstacle handling ----
        // The body test probe is lifted off the floor: we care about things a cart would actually
        // hit, not about the little lips and rug edges the nav mesh already smooths over.
        private const float ProbeLift = 0.3f;
        /// <summary>
        /// Layers that count as blockers for the body probes, the chokepoint check and the
        /// path-ahead scan.
        /// </summary>
        private static readonly int BlockerMask = LayerMask.GetMask(
            "Enemy", "Player", "PhysGrabObject", "PhysGrabObjectCart");
        /// <summary>
        /// Shared non-alloc buffers for every instance; a query that finds more than 32 colliders
        /// only sees the first 32.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Collider[] Overlaps = new Collider[32];
        // Floor layers only, for "is there ground below the next step".
        private static readonly int FloorMask = LayerMask.GetMask(
            "Default", "NavmeshOnly", "PlayerOnlyCollision");
        // What a closed door is: the same objects hinged furniture uses, just swung shut.
        private static readonly int DoorSearchMask = LayerMask.GetMask(
            "PhysGrabObjectHinge", "PhysGrabObject");

        // Walls for the diagnostic distance readout.
        private static readonly int WallMask = LayerMask.GetMask("Default");

        private Vector3 blockerPos;
        private float yieldTimer;
        private float clearTimer;
        // Last open spot on the path behind us, backed up to before waiting out a blocker.
        private Vector3 reverseTarget;
        private float reverseTimer;

        // commandedSpeed is what we're commanding right now; used to tell "waiting"
        // (stuck, fine) from "want to move but couldn't" (stuck, interesting).
        private float commandedSpeed;
        private Vector3 stuckRef;
        private float stuckTimer;
        private Vector3 lastStuckPos;
        // The spot itself is the problem, not the route getting there: anywhere off the
        // stairs, or stuck twice close together.
        private bool stuckRepeat;
        private Vector3 recoverDir;
        private float recoverTimer;

        // ---- Chokepoints ----
        // Last path index of a chokepoint we've checked and committed to passing; -1 for none.
        private int committedChoke = -1;
        private float lastStuckTime = -999f;
        // How often the path ahead is scanned for blockers.
        private const float ScanInterval = 0.25f;
        // Distance-scan for something sitting on this cart's own path (see PathAheadBlocked()).
        // The body-sized probes only catch what's right in front of us.
        private const float ScanRange = 15f;
        private float aheadScanTimer;
        private float aheadBlockedFor;

        // Extra depth below the path that still counts as floor when looking for a drop ahead.
        private const float MaxDrop = 1f;

        private Destination lastDest;
        private float diagTickTimer;
        private int cargoCount;
        private float cargoValue;
        private float cargoLogCooldown;
        // Last time the cargo snapshot was taken, so a stale one (after a pause) isn't compared.
        private float cargoSeen;
        private readonly List<PhysGrabObject> cargoBefore = new List<PhysGrabObject>();
        // Rate-limits logging of hard hits.
        private float hitLogCooldown;

        // The host keeps track of the run's progress and sends it to the commanding player.
        private void HudReset()
        {
            // A negative total marks "not measured yet", so HudSend reports zero progress until
            // HudTick has a length.
            hudTotal = -1;
            hudRemaining = 0;
        }

        private void HudSend(HudState s)
        {
            // Arrived always shows a full bar. Worked example: total 20 m with 5 m remaining gives
            // 1 - 5/20 = 0.75.
            float p = s == HudState.Arrived ? 1f
                : hudTotal > 0 ? 1f - hudRemaining / hudTotal : 0f;
            float m = s == HudState.Arrived ? 0f : hudRemaining;
            // A null commander means the host issued the command itself, so the HUD is updated
            // locally instead of by RPC.
            if (commander == null || commander.IsLocal)
                CartPilotHudRPC((byte)s, p, m);
            else
                photonView.RPC(nameof(CartPilotHudRPC), commander, (byte)s, p, m);
        }

        private void HudTick()
        {
            if (path != null && state == State.Driving)
            {
                hudRemaining = RemainingLength();
                // The run can get longer as obstacles surface, so keep the total honest
                // instead of letting the bar run backwards.
                if (hudRemaining > hudTotal) hudTotal = hudRemaining;
            }
            // Sends at most five updates a second so the commander isn't flooded with RPCs every
            // physics step.
            if (Time.time < hudSendTime) return;
            hudSendTime = Time.time + 0.2f;
            HudSend(HudState.Driving);
        }

        [PunRPC]
        private void CartPilotHudRPC(byte s, float progress, float meters)
        {
            // Restarts the animated bar from empty only when a new drive begins, not on every
            // progress update.
            if (hud != HudState.Driving && s == (byte)HudState.Driving)
                hudShown = 0f;
            hud = (HudState)s;
            hudProgress = Mathf.Clamp01(progress);
            hudMeters = meters;
            // Driving updates arrive every 0.2 s, so the 2 s expiry only hides the pill once
            // updates stop; end states linger 3 s.
            hudUntil = Time.time + (hud == HudState.Driving ? 2f : 3f);
        }

        private void OnGUI()
        {
            if (!Cfg.HudEnabled.Value || hud == HudState.Hidden) return;
            if (Time.time > hudUntil)
            {
                hud = HudState.Hidden;
                return;
            }
            // OnGUI runs once per GUI event; drawing only on Repaint keeps the easing below from
            // advancing several times per frame.
            if (Event.current.type != EventType.Repaint) return;

            // Stack the pills of several carts below each other.
            int slot = 0;
            foreach (var c in All)
            {
                // Slot is the count of visible pills earlier in All, so each cart's pill sits in
                // its own row.
                if (c == this) break;
                if (c.hud != HudState.Hidden) slot++;
            }

            float target = hud == HudState.Arrived ? 1f : hudProgress;
            // Frame-rate independent easing: about 6 per second, so each frame closes 1 - e^(-6
            // dt) of the gap.
            hudShown = Mathf.Lerp(hudShown, target, 1f - Mathf.Exp(-6f * Time.deltaTime));
            // Sizes are authored for a 1080-pixel-high screen and scale with the actual height.
            float scale = Cfg.HudScale.Value * Screen.height / 1080f;
            // Fades out over the last 0.4 s before hudUntil.
            float alpha = Mathf.Clamp01((hudUntil - Time.time) / 0.4f);
            Color accent = hud == HudState.Arrived ? HudOk : hud == HudState.NoPath ? HudFail : HudCart;
            float barLen = Cfg.HudLength.Value * scale;
            float labelW = 70f * scale;
            float pad = 12f * scale;
            float height = 26f * scale;
            float width = pad + barLen + 10f * scale + labelW;
            float x = Cfg.HudX.Value * Screen.width - width / 2f;
            float y = Cfg.HudY.Value * Screen.height + slot * (height + 6f * scale);
            float mid = y + height / 2f;
            Round(x, y, width, height, height / 2f, HudPanel, alpha);

            float barX = x + pad;
            float track = 4f * scale;
            Round(barX, mid - track / 2f, barLen, track, track / 2f, HudTrack, alpha);
            // The filled part never gets shorter than the track is thick, so at zero progress a
            // round dot still shows.
            Round(barX, mid - track / 2f, Mathf.Max(track, hudShown * barLen), track, track / 2f, accent, alpha);

            float knob = 12f * scale;
            float knobX = barX + hudShown * barLen;
            float ring = 2f * scale;
            Round(knobX - knob / 2f, mid - knob / 2f, knob, knob, knob / 2f, Color.white, alpha);
            Round(knobX - knob / 2f + ring, mid - knob / 2f + ring, knob - 2f * ring, knob - 2f * ring,
                knob / 2f, accent, alpha);

            string text = hud == HudState.Arrived ? "Arrived"
                : hud == HudState.NoPath ? "No path"
                : $"{Mathf.CeilToInt(hudMeters)} m";
            if (hudLabel == null)
                hudLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            hudLabel.fontSize = Mathf.RoundToInt(13f * scale);
            Color textColor = hud == HudState.Driving ? Color.white : accent;
            textColor.a = 0.9f * alpha;
            GUI.color = textColor;
            GUI.Label(new Rect(barX + barLen + 10f * scale, y, labelW, height), text, hudLabel);
            GUI.color = Color.white;
        }

        private static void Round(float x, float y, float w, float h, float r, Color c, float alpha)
        {
            c.a *= alpha;
            // The corner radius is capped at half the smaller side so a short rectangle rounds
            // into a pill rather than breaking.
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, 0f,
                Mathf.Min(r, w / 2f, h / 2f));
        }
    }
}
