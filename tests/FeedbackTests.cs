/*
 * Tests what the driver is shown: big failure messages and how long they last, refusing a repeated
 * failing goal, and HUD rows with their settings. Also covers the client-to-host RPC round trip,
 * the tab-separated diagnostics file and the debug path drawing. Notice reads the big message half
 * a second after a key press. The client test switches PhotonNetwork.LocalPlayer to act as either
 * side. Settings are changed only inside using blocks, so each one is restored afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CartPilot.Example;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace CartPilot.Tests
{
    public class FeedbackTests : PluginTest
    {
        public FeedbackTests(PluginFixture f) : base(f) { }

        private static string Notice(Destination dest)
        {
            // Clearing the message first ensures a returned value comes from this press.
            SemiFunc.LastBigMessage = null;
            Press(dest);
            Seconds(0.5f);
            return SemiFunc.LastBigMessage;
        }

        [Fact]
        public void FailureIsShownAsABigMessageForThreeSeconds()
        {
            var level = NewLevel();
            UnityEngine.Object.Destroy(level.Truck);
            Engine.Step();
            Assert.Equal("Cart: can't find the truck", Notice(Destination.Truck));
            Assert.Equal("No path", Host.Hud);
            Seconds(2f);
            // Counting the 0.5 s inside Notice, the message is still being refreshed 2.5 s after
            // the press. By 3.5 s it must have stopped at least 0.4 s earlier, giving roughly
            // three seconds of display.
            Assert.True(Time.time - SemiFunc.LastBigMessageTime < 0.05f);
            Seconds(1f);
            Assert.True(Time.time - SemiFunc.LastBigMessageTime > 0.4f);
        }

        [Fact]
        public void MissingExtractionAndAHoldingPlayerAreNoticed()
        {
            var level = NewLevel();
            level.Extraction.currentState = ExtractionPoint.State.Complete;
            Assert.Equal("Cart: no extraction point available", Notice(Destination.ExtractionOpen));
            // A grabber added to the cart's grab list counts as someone holding it, and the truck
            // command is then refused.
            level.Cart.GetComponent<PhysGrabObject>().playerGrabbing.Add(level.Player.AddComponent<PhysGrabber>());
            Assert.Equal("Cart: someone is holding me", Notice(Destination.Truck));
        }

        [Fact]
        public void SameFailingGoalAgainIsRefusedAtOnce()
        {
            var level = NewLevel();
            level.Truck.transform.position = new Vector3(40f, 0f, 4f);
            Assert.Equal("Cart: no way through for me, stopped", Notice(Destination.Truck));
            // The second press on the same failing goal is answered at once with a different text.
            // After three seconds a full attempt, with the original message, is made again.
            Assert.Equal("Cart: still no way there", Notice(Destination.Truck));
            Seconds(3f);
            Assert.Equal("Cart: no way through for me, stopped", Notice(Destination.Truck));
        }

        [Fact]
        public void HudShowsMetresLeftThenArrivedThenFades()
        {
            var level = NewLevel();
            Press(Destination.Truck);
            Seconds(0.6f);
            var first = GUI.Labels.Single();
            // The third texture's width is the progress fill, which must grow as the metres left
            // in the label fall.
            var fill = GUI.Textures[2].width;
            Seconds(0.6f);
            Assert.True(int.Parse(GUI.Labels.Single().text.Split(' ')[0]) < int.Parse(first.text.Split(' ')[0]));
            Assert.EndsWith(" m", first.text);
            Assert.True(GUI.Textures[2].width > fill);
            Assert.True(Until(() => Host.Hud == "Arrived"));
            Seconds(3.1f);
            Assert.Empty(GUI.Labels);
        }

        [Fact]
        public void HudSettingsApplyAndTwoCartsGetTwoRows()
        {
            var level = NewLevel();
            Host.Cart(new Vector3(20f, 0f, 5f), 2);
            Engine.Step();
            Press(Destination.Truck);
            Engine.Step();
            level.Player.transform.position = new Vector3(19f, 0f, 8f);
            Press(Destination.Player);
            Seconds(0.5f);
            // Two carts are driving at once, so two labels must appear, one row per cart, 32
            // pixels apart from 0.08 of the screen height down.
            var rows = GUI.Labels.Select(l => l.rect.y).OrderBy(y => y).ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal(0.08f * Screen.height, rows[0], 2);
            Assert.Equal(0.08f * Screen.height + 32f, rows[1], 2);
            var x = GUI.Labels[0].rect.x;
            using (Setting(Cfg.HudScale, 2f))
            using (Setting(Cfg.HudX, 0.25f))
            using (Setting(Cfg.HudY, 0.5f))
            {
                Engine.Step();
                var label = GUI.Labels.OrderBy(l => l.rect.y).First();
                // With HudScale 2 the font size is 26, and HudY 0.5 places the top row at y 540.
                // The rows also move left compared with the default position.
                Assert.Equal(26, label.fontSize);
                Assert.Equal(540f, label.rect.y, 2);
                Assert.True(label.rect.x < x);
            }
            using (Setting(Cfg.HudLength, 400f))
            {
                Engine.Step();
                // A longer HUD bar shifts the label to the right of its default x.
                Assert.True(GUI.Labels[0].rect.x > x);
            }
            using (Setting(Cfg.HudEnabled, false))
            {
                Engine.Step();
                Assert.Empty(GUI.Labels);
                Assert.Empty(GUI.Textures);
            }
        }

        [Fact]
        public void ClientCommandReachesTheHostWhoDrivesAndAnswersByRpc()
        {
            var level = NewLevel();
            var host = PhotonNetwork.LocalPlayer;
            var client = new Player(2, "Client");
            PhotonNetwork.PlayerList.Add(client);
            PhotonNetwork.InRoom = true;
            PhotonNetwork.LocalPlayer = client;
            PhotonView.Sent.Clear();
            var start = level.Cart.transform.position;
            Press(Destination.Truck);
            Seconds(1f);
            // Each entry names the RPC and two players. The player order is reversed for the
            // host's replies, HudRPC and NotifyRPC, compared with this client command.
            Assert.Contains(("CartPilotGoToRPC", host, client), PhotonView.Sent);
            Assert.True(Logged("-> Truck"));
            // While the local player is the client, the host does not drive: the cart moves less
            // than 5 cm on the ground plane in that second.
            Assert.True(PathPlanner.Flat(level.Cart.transform.position - start).magnitude < 0.05f);

            PhotonNetwork.LocalPlayer = host;
            Assert.True(Until(() => Host.Hud == "Arrived"));
            Assert.Contains(("CartPilotHudRPC", client, host), PhotonView.Sent);
            Assert.Contains($"command\tcart=Cart Big Truck by Client", File.ReadAllText(DiagLog.FilePath));

            level.Truck.transform.position = new Vector3(40f, 0f, 4f);
            PhotonNetwork.LocalPlayer = client;
            Press(Destination.Truck);
            Engine.Step();
            PhotonNetwork.LocalPlayer = host;
            Seconds(0.5f);
            Assert.Contains(("CartPilotNotifyRPC", client, host), PhotonView.Sent);
            Assert.Equal("Cart: no way through for me, stopped", SemiFunc.LastBigMessage);

            PhotonNetwork.LocalPlayer = client;
            // Destination 7 is outside the known set, so the host only logs that it is ignoring
            // it.
            level.Cart.GetComponent<PhotonView>().RPC("CartPilotGoToRPC", RpcTarget.MasterClient, 7, Vector3.zero);
            Assert.True(Logged("Ignoring unknown destination 7 from client."));
        }

        [Fact]
        public void DiagnosticsFileGetsOneLinePerEvent()
        {
            var before = File.ReadAllLines(DiagLog.FilePath).Length;
            var level = NewLevel();
            Press(Destination.Truck);
            Seconds(6f);
            level.Truck.transform.position = new Vector3(40f, 0f, 4f);
            Press(Destination.Truck);
            Seconds(0.5f);
            // Only lines written since this test began are checked. Each one must split into five
            // tab-separated fields, with the level in field 2, the event in field 3 and its detail
            // in field 4.
            var lines = File.ReadAllLines(DiagLog.FilePath).Skip(before).Select(l => l.Split('\t')).ToList();
            Assert.All(lines, l => Assert.Equal(5, l.Length));
            Assert.All(lines, l => Assert.Equal("level=Example#0", l[2]));
            foreach (var evt in new[] { "spawn", "command", "state", "plan", "plantime", "tick", "FAIL", "log", "warning" })
                Assert.Contains(lines, l => l[3] == evt);
            Assert.Contains(lines, l => l[3] == "tick" && l[4].Contains("state=Driving dest=Truck"));
            Assert.Contains(lines, l => l[3] == "log" && l[4] == "Cart 'Cart Big' arrived.");
        }

        [Fact]
        public void DiagnosticsThatCannotBeWrittenStillLetThePluginLoad()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx"));
            // A plain file takes the name CartPilotLogs in the working directory's BepInEx folder.
            // The host assembly is then run as a separate process there, and its output must show
            // the log was disabled while the plugin still loaded.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "CartPilotLogs"), "in the way");
            var run = Process.Start(new ProcessStartInfo("dotnet", typeof(Host).Assembly.Location) { WorkingDirectory = dir, RedirectStandardOutput = true });
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Contains("Diagnostic log disabled", output);
            Assert.Contains("Cart Pilot 0.1.9 loaded.", output);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PathIsDrawnOnlyWithDrawPathOn()
        {
            var level = NewLevel();
            using (Setting(Cfg.DebugDraw, true))
            {
                Press(Destination.Extraction);
                Seconds(1f);
                var line = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Single();
                Assert.True(line.positionCount > 10);
                var markers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
                Assert.Contains(markers, m => m.material.color.Equals(Color.red));
                var lookahead = markers.Single(m => m.material.color.Equals(Color.cyan));
                // The cyan lookahead marker stays within 2.5 m of the cart both now and a second
                // later, so it moves along with the cart.
                Assert.True(PathPlanner.Flat(lookahead.transform.position - level.Cart.transform.position).magnitude < 2.5f);
                Seconds(1f);
                Assert.True(PathPlanner.Flat(lookahead.transform.position - level.Cart.transform.position).magnitude < 2.5f);
            }
            Press(Destination.Truck);
            Seconds(1f);
            // With DebugDraw back off, the next command leaves the line with no points and removes
            // every marker.
            Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<LineRenderer>().Single().positionCount);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<MeshRenderer>());
        }
    }
}
