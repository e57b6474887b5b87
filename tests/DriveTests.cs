/*
 * Drives carts end to end through the test level and checks where they stop. The tests cover the
 * truck, the extraction point with its button and door, an extraction point left open, and the
 * player. Until and Seconds advance simulated time, and arrival is read from the HUD text
 * "Arrived" or from logged goal coordinates. Flat compares positions on the ground plane only, so
 * height differences do not affect the distance checks.
 */
using System;
using CartPilot.Example;
using UnityEngine;
using Xunit;

namespace CartPilot.Tests
{
    public class DriveTests : PluginTest
    {
        public DriveTests(PluginFixture f) : base(f) { }

        /// <summary>
        /// The distance ignores height: PathPlanner.Flat is applied to the difference before taking
        /// its magnitude.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => PathPlanner.Flat(a - b).magnitude;

        private static ExtractionPoint AddExtraction(Vector3 at)
        {
            var g = new GameObject("Extraction Point");
            g.transform.position = at;
            // The point is added to the round's list before its component is attached, so the
            // extraction choice can see it.
            RoundDirector.instance.extractionPointList.Add(g);
            return g.AddComponent<ExtractionPoint>();
        }

        [Fact]
        public void TruckKeyDrivesIntoTheTruck()
        {
            var level = NewLevel();
            Press(Destination.Truck);
            Assert.True(Until(() => Host.Hud == "Arrived"));
            Assert.True(Flat(level.Cart.transform.position, level.Truck.transform.position) < 1f);
        }

        [Fact]
        public void TruckHealerStandsInForAMissingSpawnPoint()
        {
            var level = NewLevel();
            // With the truck gone, the logged goal (-6, 0, 7) equals the healer's position, so the
            // healer serves as the truck target.
            UnityEngine.Object.Destroy(level.Truck);
            var healer = new GameObject("Healer").AddComponent<TruckHealer>();
            healer.transform.position = new Vector3(-6f, 0f, 7f);
            Engine.Step();
            Press(Destination.Truck);
            Engine.Step();
            Assert.True(Logged("-> Truck at (-6.00, 0.00, 7.00)"));
        }

        [Fact]
        public void ExtractionKeyPressesTheButtonInFrontAndDrivesInside()
        {
            var level = NewLevel();
            Press(Destination.Extraction);
            // The cart first has to reach about (18, 0, 5) and turn the point Active, smashing the
            // door on the way, before it goes on inside.
            Assert.True(Until(() => level.Extraction.currentState == ExtractionPoint.State.Active));
            Assert.True(Flat(level.Cart.transform.position, new Vector3(18f, 0f, 5f)) < 1.2f);
            Assert.True(level.Door.broken);
            Assert.True(Logged("Cart 'Cart Big': smashing door 'Door'."));
            Assert.True(Until(() => Host.Hud == "Arrived"));
            Assert.True(Flat(level.Cart.transform.position, level.Extraction.transform.position) < 0.8f);
        }

        [Fact]
        public void OpenExtractionKeyPressesTheButtonAndStaysOutside()
        {
            var level = NewLevel();
            Press(Destination.ExtractionOpen);
            Assert.True(Until(() => Host.Hud == "Arrived"));
            // Unlike the Extraction key, this one must leave the cart near the button, at most 1.2
            // m from (18, 0, 5), once the HUD reads "Arrived".
            Assert.Equal(ExtractionPoint.State.Active, level.Extraction.currentState);
            Assert.True(Flat(level.Cart.transform.position, new Vector3(18f, 0f, 5f)) < 1.2f);
            Assert.True(Logged("pressed button, staying outside."));
        }

        [Fact]
        public void ExtractionIsPickedActiveFirstThenBySettings()
        {
            var level = NewLevel();
            // The level's point is furthest from the truck; this one is nearest the cart and the player.
            var near = AddExtraction(new Vector3(6f, 0f, 2f));
            var locked = AddExtraction(new Vector3(8f, 0f, 8f));
            locked.isLocked = true;
            string Picked()
            {
                // Each pick clears the log first, so Find returns only the goal line from this
                // press.
                Host.Log.Clear();
                Press(Destination.Extraction);
                Engine.Step();
                return Host.Log.Find(l => l.Contains("-> Extraction at"));
            }
            Assert.Contains("(18.00, 0.00, 5.00)", Picked());
            using (Setting(Cfg.ExtractionFurthestFromTruck, false))
            {
                // The logged goal sits 4 m along +z from an added point's position: (6, 0, 2) logs
                // as (6, 0, 6), and (8, 0, 8) later logs as (8, 0, 12).
                Assert.Contains("(6.00, 0.00, 6.00)", Picked());
                UnityEngine.Object.Destroy(level.Player);
                new GameObject("Far player").AddComponent<PlayerController>().transform.position = new Vector3(20f, 0f, 8f);
                Engine.Step();
                // With the only player moved to (20, 0, 8), the level's point wins again.
                // ExtractionClosestToCart then switches the choice back to the point next to the
                // cart.
                Assert.Contains("(18.00, 0.00, 5.00)", Picked());
                using (Setting(Cfg.ExtractionClosestToCart, true))
                    Assert.Contains("(6.00, 0.00, 6.00)", Picked());
            }
            level.Extraction.currentState = ExtractionPoint.State.Success;
            locked.currentState = ExtractionPoint.State.Active;
            // The locked point, skipped so far, is chosen as soon as it is the Active one.
            Assert.Contains("(8.00, 0.00, 12.00)", Picked());
        }

        [Fact]
        public void PlayerKeyComesStopsShortAndFollows()
        {
            var level = NewLevel();
            Press(Destination.Player);
            Seconds(0.6f);
            // The player moves during the drive, and the cart must still end between 1 and 2.5 m
            // from the player's new place, neither on top of them nor left behind.
            level.Player.transform.position = new Vector3(-0.5f, 0f, 8.5f);
            Assert.True(Until(() => Host.Hud == "Arrived"));
            var d = Flat(level.Cart.transform.position, level.Player.transform.position);
            Assert.InRange(d, 1f, 2.5f);
        }

        [Fact]
        public void PlayerOutOfReachGetsTheFloorBelow()
        {
            var level = NewLevel();
            // The shelf top is at y 1.5, and the player stands at its centre. Rebuilding the
            // navmesh makes the shelf part of the walkable data.
            Host.Box("Shelf", new Vector3(5f, 0f, 7f), new Vector3(7f, 1.5f, 9f));
            level.Surface.BuildNavMesh();
            level.Player.transform.position = new Vector3(6f, 1.5f, 8f);
            Press(Destination.Player);
            Assert.True(Until(() => Host.Hud == "Arrived"));
            Assert.True(Logged("player is up out of reach, going to the floor below"));
            Assert.True(Flat(level.Cart.transform.position, level.Player.transform.position) < 3.5f);
        }
    }
}
