using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CartPilot.Example
{
    /// <summary>
    /// The start: loads the plug-in as the loader does, builds the example level, presses the keys named on the command
    /// line one after another, and prints the plug-in's log, the last big message and the HUD after each.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            Host.LoadPlugin();
            var level = Host.BuildLevel();
            Engine.Step();
            foreach (var arg in args)
            {
                if (!Enum.TryParse<Key>(arg, true, out var key))
                {
                    Console.Error.WriteLine($"Unknown key '{arg}'.");
                    return 2;
                }
                Console.WriteLine($"--- pressing {key}");
                Host.PressAndRun(key, level.Cart);
                var p = level.Cart.transform.position;
                Console.WriteLine($"Cart at {p}, t={Time.time:F1}s");
                Console.WriteLine($"Notice: {SemiFunc.LastBigMessage ?? "(none)"}");
                Console.WriteLine($"HUD: {Host.Hud}");
            }
            return 0;
        }
    }
}
