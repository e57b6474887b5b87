/*
 * Registers the mod with BepInEx and, on load, sets up logging, reads every setting and applies
 * all Harmony patches in the assembly. Cfg holds the bound settings as static fields that other
 * classes read directly. Those fields stay null until Bind runs, so Awake binds them before
 * patching. DestinationKeys pairs each hotkey setting with the destination it sends the cart to.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace CartPilot
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony id. BepInEx names the plugin's
        /// config file after this id, so changing it starts over with default settings.
        /// </summary>
        public const string Guid = "peldevio.cartpilot";
        public const string Name = "Cart Pilot";
        public const string Version = "0.1.9";

        /// <summary>
        /// This is static so that static helpers such as PathPlanner can write warnings without
        /// holding a plugin instance. It stays null until Awake assigns it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // Assigned first so that anything running later in startup can use Plugin.Log.
            Log = Logger;
            DiagLog.Init();
            // Binding must come before PatchAll. PathPlanner reads Cfg.VerboseLog.Value and
            // Cfg.PreferredExtraClearance.Value, and those reads would throw on unbound (null)
            // entries.
            Cfg.Bind(Config);
            new Harmony(Guid).PatchAll();
            Log.LogInfo($"{Name} {Version} loaded.");
        }
    }

    internal static class Cfg
    {
        internal static ConfigEntry<bool> ExtractionFurthestFromTruck, ExtractionClosestToCart;
        internal static ConfigEntry<float> CartRadius, ClearanceMargin, PreferredExtraClearance;
        internal static ConfigEntry<float> MaxSpeed, MinSpeed, CornerSpeed, StairsSpeed, DoorSpeed;
        internal static ConfigEntry<float> Lookahead, StairsLookahead, StairsUpAssist;
        internal static ConfigEntry<float> BlockedReplanTime, ClearTimeBeforeResume, StuckTimeout, BlockedAreaLifetime;
        internal static ConfigEntry<bool> HudEnabled;
        internal static ConfigEntry<float> HudX, HudY, HudLength, HudScale;
        internal static ConfigEntry<bool> DebugDraw, VerboseLog;

        /// <summary>
        /// Bind only appends to this list, so calling it twice would register every hotkey twice.
        /// The order of entries follows the order of the Add calls below.
        /// </summary>
        internal static readonly List<(ConfigEntry<Key> key, Destination dest)> DestinationKeys = new();

        /// <summary>
        /// For each entry, cfg.Bind returns the value stored in the config file under its section
        /// and key. The default given here is used only when the file has no such entry yet.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            DestinationKeys.Add((cfg.Bind("Keys", "ComeToPlayer", Key.F, "Cart drives to you."), Destination.Player));
            DestinationKeys.Add((cfg.Bind("Keys", "GoToExtraction", Key.G, "Cart drives to the next extraction point, presses its button and drives inside."), Destination.Extraction));
            DestinationKeys.Add((cfg.Bind("Keys", "GoToTruck", Key.H, "Cart drives back inside the truck."), Destination.Truck));
            DestinationKeys.Add((cfg.Bind("Keys", "OpenExtraction", Key.V, "Cart drives to the next extraction point and presses its button, but stays outside."), Destination.ExtractionOpen));

            ExtractionFurthestFromTruck = cfg.Bind("Extraction", "FurthestFromTruck", true,
                "Go to the unfinished extraction point furthest from the truck. Wins over ClosestToCart if both are on. An already active extraction always takes priority.");
            ExtractionClosestToCart = cfg.Bind("Extraction", "ClosestToCart", false,
                "Go to the unfinished extraction point closest to the cart. (Both off = closest to the player who pressed the key.)");

            CartRadius = cfg.Bind("Cart", "CartRadius", 0f,
                "Cart half-width in meters. 0 = measure from the cart's colliders.");
            ClearanceMargin = cfg.Bind("Cart", "ClearanceMargin", 0.15f,
                "Extra space kept between cart side and walls (added to the half-width when baking the cart NavMesh).");
            // PathPlanner moves each inner corner whose nearest mesh edge is closer than this,
            // pushing it along the edge normal by the shortfall, with up to three tries per
            // corner. For example, an edge 0.10 m away with 0.35 wanted gives a 0.25 m push. A
            // push is kept only if clearance grows and both neighbouring corners are still
            // visible.
            PreferredExtraClearance = cfg.Bind("Cart", "PreferredExtraClearance", 0.35f,
                "Routes with this much more clearance are preferred; falls back to the tight route if none exists.");

            MaxSpeed = cfg.Bind("Driving", "MaxSpeed", 4.5f, "Top speed (m/s). The game caps a pulled cart at 5.");
            MinSpeed = cfg.Bind("Driving", "MinSpeed", 0.8f, "Lowest cruising speed in tight spaces.");
            CornerSpeed = cfg.Bind("Driving", "CornerSpeed", 3f,
                "Speed through a 90 degree corner (gentler turns are faster). Raise for quicker corners, lower if it clips walls.");
            StairsSpeed = cfg.Bind("Driving", "StairsSpeed", 2f, "Speed on and right before stairs.");
            DoorSpeed = cfg.Bind("Driving", "DoorSpeed", 2.5f, "Speed near doors (the cart smashes doors in its way).");
            Lookahead = cfg.Bind("Driving", "Lookahead", 1.6f, "Pure-pursuit lookahead distance at full speed (m).");
            StairsLookahead = cfg.Bind("Driving", "StairsLookahead", 0.6f, "Lookahead on stairs. Short = follows the stair centerline strictly.");
            StairsUpAssist = cfg.Bind("Driving", "StairsUpAssist", 0.6f,
                "Fraction of cart+cargo weight countered while climbing stairs (0 = none, 1 = weightless).");

            BlockedReplanTime = cfg.Bind("Obstacles", "BlockedReplanTime", 2f,
                "Seconds the path (anywhere ahead, not just in front of the cart) stays blocked before the cart picks a new route.");
            ClearTimeBeforeResume = cfg.Bind("Obstacles", "ClearTimeBeforeResume", 1f,
                "Path must be clear this long before the cart moves again.");
            StuckTimeout = cfg.Bind("Obstacles", "StuckTimeout", 2.5f,
                "If the cart barely moves for this long while driving, it backs up and replans.");
            BlockedAreaLifetime = cfg.Bind("Obstacles", "BlockedAreaLifetime", 25f,
                "Seconds a blocked area is avoided by the planner.");

            HudEnabled = cfg.Bind("HUD", "ShowProgressLine", true,
                "Show a small line with the cart moving toward its target on the screen of whoever sent it.");
            HudX = cfg.Bind("HUD", "PositionX", 0.5f, "Horizontal center of the line, 0 = left edge, 1 = right edge.");
            HudY = cfg.Bind("HUD", "PositionY", 0.08f, "Vertical position of the line, 0 = top, 1 = bottom.");
            HudLength = cfg.Bind("HUD", "Length", 260f, "Line length in pixels (at 1080p, before Scale).");
            HudScale = cfg.Bind("HUD", "Scale", 1f, "Size of the whole thing.");

            DebugDraw = cfg.Bind("Debug", "DrawPath", false, "Draw the planned path (host only). Green = normal, yellow = stairs, red = chokepoint.");
            // When this is off, PathPlanner.Verbose does not drop planner messages. It sends them
            // to DiagLog under "verbose" instead of the BepInEx log, so the details are still
            // recorded.
            VerboseLog = cfg.Bind("Debug", "VerboseLog", false, "Log state changes and planner details.");
        }
    }
}
