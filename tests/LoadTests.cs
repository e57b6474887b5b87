/*
 * Checks that the plugin comes up correctly inside the test host. One test reads the load log, the
 * diagnostics file and the Harmony patch owners. One reads the values Cfg holds from a config file
 * prepared before loading. One runs the host assembly as a separate dotnet process in an empty
 * folder, so that the plugin has to write its config file from defaults.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using CartPilot.Example;
using HarmonyLib;
using UnityEngine.InputSystem;
using Xunit;

namespace CartPilot.Tests
{
    public class LoadTests : PluginTest
    {
        public LoadTests(PluginFixture f) : base(f) { }

        [Fact]
        public void LoadingLogsOpensTheDiagnosticsFileAndPatchesTheGame()
        {
            // PluginFixture.LoadLog holds the log captured while the shared fixture loaded the
            // plugin, so this needs no driving of its own.
            Assert.Contains("[Info   :Cart Pilot] Cart Pilot 0.1.9 loaded.", PluginFixture.LoadLog);
            Assert.StartsWith(Path.Combine(BepInEx.Paths.BepInExRootPath, "CartPilotLogs"), DiagLog.FilePath);
            Assert.Contains("\tsession\tCart Pilot 0.1.9 started", File.ReadAllText(DiagLog.FilePath));
            // Each of the three game methods must list the plugin's Guid among its patch owners,
            // so a hook that failed to apply breaks the test by name.
            foreach (var (type, method) in new[] { (typeof(PhysGrabCart), "Start"), (typeof(PlayerController), "Update"), (typeof(ItemGun), "Misfire") })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
        }

        [Fact]
        public void ConfigFileWrittenBeforeLoadingIsWhatCfgHolds()
        {
            Assert.Equal(1.7f, Cfg.Lookahead.Value);
            // The default for this key is F, as the last test shows, so reading J proves that Cfg
            // came from the prepared file and not from its defaults.
            Assert.Equal(Key.J, Cfg.DestinationKeys.First(k => k.dest == Destination.Player).key.Value);
            Assert.Equal(Key.G, Cfg.DestinationKeys.First(k => k.dest == Destination.Extraction).key.Value);
            Assert.Equal(4.5f, Cfg.MaxSpeed.Value);
        }

        [Fact]
        public void MissingConfigFileIsWrittenWithEveryDefault()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // A fresh process in an empty temporary working directory has no config file to read.
            // The plugin must therefore create BepInEx/config under that directory.
            var run = Process.Start(new ProcessStartInfo("dotnet", typeof(Host).Assembly.Location) { WorkingDirectory = dir, RedirectStandardOutput = true });
            // Reading standard output to its end before WaitForExit keeps the child from stalling
            // on a full output pipe.
            Assert.Contains("Cart Pilot 0.1.9 loaded.", run.StandardOutput.ReadToEnd());
            run.WaitForExit();
            var cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"));
            foreach (var line in new[] { "ComeToPlayer = F", "GoToExtraction = G", "GoToTruck = H", "OpenExtraction = V", "FurthestFromTruck = true",
                         "ClosestToCart = false", "CartRadius = 0", "ClearanceMargin = 0.15", "MaxSpeed = 4.5", "StairsUpAssist = 0.6",
                         "BlockedAreaLifetime = 25", "ShowProgressLine = true", "PositionY = 0.08", "Length = 260", "DrawPath = false",
                         "VerboseLog = false", "## Cart drives to you.", "[Obstacles]" })
                Assert.Contains(line, cfg);
            // Counts setting lines, meaning lines that do not start with "#" and contain " = ". A
            // setting that is added or dropped changes this count of 28, even where the list above
            // still matches.
            Assert.Equal(28, cfg.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Directory.Delete(dir, true);
        }
    }
}
