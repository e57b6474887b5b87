/*
 * Plugin entry point: on load it publishes the logger, starts the diagnostic log, binds
 * configuration and applies every Harmony patch in the assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CartPilot
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "peldevio.cartpilot";
        public const string Name = "Cart Pilot";
        public const string Version = "0.2.9";
        /// <summary>
        /// Shared logger, null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            DiagLog.Init();
            Cfg.Bind(Config);
            new Harmony(Guid).PatchAll();
            Log.LogInfo($"{Name} {Version} loaded.");
        }
    }
}
