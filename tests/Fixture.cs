using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CartPilot.Example;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CartPilot.Tests
{
    /// <summary>
    /// The plug-in is loaded once per process, as in the game; the config file is written before it loads.
    /// </summary>
    public sealed class PluginFixture
    {
        /// <summary>What the plug-in logged while it loaded.</summary>
        public static string[] LoadLog;

        public PluginFixture()
        {
            var dir = Path.Combine(BepInEx.Paths.ConfigPath);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"),
                "[Keys]\nComeToPlayer = J\n\n[Driving]\n# a comment\nLookahead = 1.7\n");
            Host.LoadPlugin();
            LoadLog = Host.Log.ToArray();
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    [Collection("plugin")]
    public abstract class PluginTest
    {
        protected PluginTest(PluginFixture _)
        {
            Engine.Clear();
            PhotonNetwork.InRoom = false;
            PhotonNetwork.PlayerList.RemoveRange(1, PhotonNetwork.PlayerList.Count - 1);
            PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = PhotonNetwork.PlayerList[0];
            SemiFunc.LastBigMessage = null;
            Host.Log.Clear();
        }

        /// <summary>A new example level, its first frame run.</summary>
        protected static ExampleLevel NewLevel()
        {
            var level = Host.BuildLevel();
            Engine.Step();
            return level;
        }

        internal static Key KeyFor(Destination dest) => Cfg.DestinationKeys.First(k => k.dest == dest).key.Value;

        internal static void Press(Destination dest) => Keyboard.Press(KeyFor(dest));

        protected static void Seconds(float s) => Engine.Run(Mathf.CeilToInt(s / Time.fixedDeltaTime));

        /// <summary>Runs frames until the condition holds or the time runs out.</summary>
        protected static bool Until(Func<bool> done, float seconds = 40f)
        {
            for (var end = Time.time + seconds; Time.time < end; Engine.Step())
                if (done()) return true;
            return false;
        }

        protected static bool Logged(string text) => Host.Log.Any(l => l.Contains(text));

        internal static CartPilotController Pilot(ExampleLevel level) => level.Cart.GetComponent<CartPilotController>();

        /// <summary>Changes a setting for one test and puts it back after.</summary>
        protected static IDisposable Setting<T>(ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action undo;
            public Restore(Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }
    }
}
