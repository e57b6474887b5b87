/*
 * Drives the cart through a test level while things get in its way, and checks the yield, reverse,
 * replan and stop decisions through log lines, the HUD text and the cart's position. Each test
 * builds a level and places enemies or items with the helpers. It presses a destination key and
 * then steps the engine with Until or Seconds until a condition holds. Logged searches Host.Log,
 * so most checks only look for a phrase the planner writes.
 */
using System;
using System.Linq;
using CartPilot.Example;
using UnityEngine;
using Xunit;

namespace CartPilot.Tests
{
    public class OnTheWayTests : PluginTest
    {
        public OnTheWayTests(PluginFixture f) : base(f) { }

        /// <summary>
        /// An enemy starts as a player body so that it has a collider. Removing its PlayerAvatar
        /// stops it counting as a player. The layer and the EnemyParent name "Duck" are what the
        /// yield log prints.
        /// </summary>
        private static GameObject Enemy(Vector3 at)
        {
            var g = Host.Player("Enemy", at);
            g.layer = LayerMask.NameToLayer("Enemy");
            UnityEngine.Object.Destroy(g.GetComponent<PlayerAvatar>());
            g.AddComponent<EnemyParent>().enemyName = "Duck";
            return g;
        }

        /// <summary>
        /// A 0.4 m cube on the PhysGrabObject layer with a rigidbody. With valuable set, it also
        /// carries a ValuableObject worth 500, which is the only difference the last test varies.
        /// </summary>
        private static GameObject Item(Vector3 at, bool valuable)
        {
            var g = Host.Box("Item", at, at + new Vector3(0.4f, 0.4f, 0.4f), "PhysGrabObject");
            g.AddComponent<Rigidbody>();
            g.AddComponent<PhysGrabObject>();
            if (valuable) g.AddComponent<ValuableObject>().dollarValueCurrent = 500f;
            return g;
        }

        private static bool Arrived() => Host.Hud == "Arrived";

        [Fact]
        public void CartYieldsToAnEnemyAndResumesWhenClear()
        {
            var level = NewLevel();
            var enemy = Enemy(new Vector3(-0.5f, 0f, 3.3f));
            Press(Destination.Truck);
            Assert.True(Until(() => Logged("yielding: enemy 'Duck'")));
            // Half a second is well short of the 2 s wait that the lasting-blocker test shows in
            // "Blocked for 2s". Removing the enemy now must end the wait by resuming, never by
            // replanning.
            Seconds(0.5f);
            enemy.SetActive(false);
            Assert.True(Until(Arrived));
            Assert.True(Logged("path clear, resuming."));
            Assert.False(Logged("replanning around it"));
        }

        [Fact]
        public void CloseBlockerInAChokeIsBackedAwayFrom()
        {
            var level = NewLevel();
            // The state transitions such as "Driving -> Reversing" only reach the log with
            // VerboseLog on. The using block restores the setting afterwards.
            using var _ = Setting(Cfg.VerboseLog, true);
            Press(Destination.Extraction);
            Assert.True(Until(() => level.Cart.transform.position.x > 12.4f));
            // The enemy is placed 1.6 m ahead on +x, the direction the cart is driving, once the
            // cart is past x = 12.4.
            Enemy(level.Cart.transform.position + new Vector3(1.6f, 0f, 0f));
            Assert.True(Until(() => Logged("Yielding -> Reversing") || Logged("Reversing -> Yielding")));
            Assert.True(Logged("Driving -> Reversing"));
        }

        [Fact]
        public void LastingBlockerIsBlockedAndDrivenRound()
        {
            var level = NewLevel();
            Enemy(new Vector3(6f, 0f, 4f));
            Press(Destination.Extraction);
            Assert.True(Until(() => level.Extraction.currentState == ExtractionPoint.State.Active));
            // The enemy stays put, so activating the extraction point requires the 2 s escalation
            // to a blocked area and a route around it.
            Assert.True(Logged("Blocked for 2s, replanning around it."));
            Assert.True(Logged("Blocked area at "));
        }

        [Fact]
        public void BlockerAtTheGoalIsWaitedOutWithOneNotice()
        {
            var level = NewLevel();
            Enemy(level.Truck.transform.position + new Vector3(0.5f, 0f, 0f));
            Press(Destination.Truck);
            // Waiting for the still-waiting line twice shows the wait repeats. The spoken notice
            // must still appear only once, and no blocked area may be made at the goal.
            Assert.True(Until(() => Host.Log.Count(l => l.Contains("Blocker is at the goal itself; still waiting.")) >= 2));
            Assert.Equal(1, Host.Log.Count(l => l.Contains("something is in my spot, waiting")));
            Assert.False(Logged("Blocked area at "));
        }

        [Fact]
        public void ChokepointWithItsFarSideTakenIsNotEntered()
        {
            var level = NewLevel();
            var enemy = Enemy(new Vector3(16.2f, 0f, 5.2f));
            Press(Destination.Extraction);
            Assert.True(Until(() => Logged("far side of chokepoint occupied")));
            Seconds(1f);
            // One second after the notice, the cart must still be short of x = 12, so it holds
            // back instead of entering the chokepoint.
            Assert.True(level.Cart.transform.position.x < 12f);
            enemy.SetActive(false);
            Assert.True(Until(() => level.Extraction.currentState == ExtractionPoint.State.Active));
        }

        [Fact]
        public void DropIsRefusedAndTheThirdRefusalStops()
        {
            // The level is built by hand as floor A (x 0 to 6), a bridge (6 to 8), floor B (8 to
            // 14), with a pit 4 m below. The cart starts at x = 2 and the truck is at x = 12.
            Host.Box("Floor A", new Vector3(0f, -0.5f, 0f), new Vector3(6f, 0f, 6f));
            var bridge = Host.Box("Bridge", new Vector3(6f, -0.5f, 0f), new Vector3(8f, 0f, 6f));
            Host.Box("Floor B", new Vector3(8f, -0.5f, 0f), new Vector3(14f, 0f, 6f));
            Host.Box("Pit", new Vector3(0f, -4.5f, 0f), new Vector3(14f, -4f, 6f));
            var cart = Host.Cart(new Vector3(2f, 0f, 3f));
            Host.Player("Host", new Vector3(1f, 0f, 5f)).AddComponent<PlayerController>();
            new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(12f, 0f, 3f);
            Host.Generate();
            // The bridge is destroyed after Generate, so generation saw a continuous floor that is
            // no longer there. The Engine.Step lets the destroy take effect before driving starts.
            UnityEngine.Object.Destroy(bridge);
            Engine.Step();
            Press(Destination.Truck);
            Assert.True(Until(() => SemiFunc.LastBigMessage != null));
            Assert.Equal("Cart: only route has a drop, stopped", SemiFunc.LastBigMessage);
            Assert.Equal(3, Host.Log.Count(l => l.Contains("drop ahead at")));
            // The cart must be on floor A, still above y = 0.4 and short of the missing bridge at
            // x = 6, so it never went over the edge.
            Assert.True(cart.transform.position.y > 0.4f && cart.transform.position.x < 6f);
        }

        [Fact]
        public void StuckCartBacksUpBlocksTheSpotAndGoesRound()
        {
            var level = NewLevel();
            // A post the level's NavMesh leaves out and the cart's probes do not see.
            Host.Box("Post", new Vector3(5.8f, 0f, 3.6f), new Vector3(6.2f, 1.5f, 4.6f), "Ignore Raycast");
            // Leaving the Ignore Raycast layer out of the surface and rebaking keeps the post off
            // the cart's mesh, so only getting stuck reveals it. The longer 60 s limit allows time
            // for backing up and the detour.
            level.Surface.layerMask = ~LayerMask.GetMask("Ignore Raycast");
            level.Surface.BuildNavMesh();
            Press(Destination.Extraction);
            Assert.True(Until(() => level.Extraction.currentState == ExtractionPoint.State.Active, 60f));
            Assert.True(Logged("stuck (moved"));
            Assert.True(Logged("blocking this spot, backing up."));
        }

        [Fact]
        public void GrabbingTheCartStopsItAtOnce()
        {
            var level = NewLevel();
            Press(Destination.Truck);
            Seconds(0.8f);
            // Adding a grabber to playerGrabbing stands for a player taking hold of the cart. One
            // Engine.Step must be enough for the stop to be logged.
            level.Cart.GetComponent<PhysGrabObject>().playerGrabbing.Add(level.Player.AddComponent<PhysGrabber>());
            Engine.Step();
            Assert.True(Logged("Player took the cart, stopping."));
            var at = level.Cart.transform.position;
            Seconds(1f);
            // Over the next second the flattened displacement must stay under 5 cm, so the cart
            // has stopped and is not just slowing down.
            Assert.True(PathPlanner.Flat(level.Cart.transform.position - at).magnitude < 0.05f);
        }

        [Fact]
        public void LooseItemsAndCargoDoNotMakeItYieldButValuablesDo()
        {
            var level = NewLevel();
            Item(new Vector3(-0.5f, 0f, 3.1f), false);
            // The valuable is registered in itemsInCart, so it counts as cargo. Together with the
            // loose non-valuable item near the route, neither may cause any yield.
            var cargo = Item(level.Cart.transform.position, true);
            level.Cart.GetComponent<PhysGrabCart>().itemsInCart.Add(cargo.GetComponent<PhysGrabObject>());
            Press(Destination.Truck);
            Assert.True(Until(Arrived));
            Assert.False(Logged("yielding"));

            // Engine.Clear resets the scene, so the second level differs only in the roadside item
            // being valuable. The yield then names it by its GameObject name.
            Engine.Clear();
            level = NewLevel();
            Item(new Vector3(-0.5f, 0f, 3.1f), true);
            Press(Destination.Truck);
            Assert.True(Until(() => Logged("yielding: object 'Item'")));
        }
    }
}
