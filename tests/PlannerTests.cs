/*
 * Tests the path planner on small baked scenes. Each test lays out floors, walls, steps or doors,
 * then calls Host.Generate and Bake. It either calls PathPlanner.Plan directly with a fixed cart
 * shape and inspects the waypoints, or presses a destination key and reads the big message the
 * plugin shows. Blocked areas go through CartNavMesh, which must be baked again before planning
 * sees them.
 */
using System.Linq;
using CartPilot.Example;
using UnityEngine;
using Xunit;

namespace CartPilot.Tests
{
    public class PlannerTests : PluginTest
    {
        /// <summary>
        /// The cart is 1.1 m wide and 1.6 m long. Direct Plan calls use this shape, and Bake
        /// derives its second argument from it.
        /// </summary>
        private static readonly CartShape Shape = new() { HalfWidth = 0.55f, HalfLength = 0.8f, Height = 0.75f, BottomY = -0.5f };

        public PlannerTests(PluginFixture f) : base(f) { }

        private static void Wall(float x0, float z0, float x1, float z1, float height = 3f) =>
            Host.Box("Wall", new Vector3(x0, 0f, z0), new Vector3(x1, height, z1));

        // A walled 12 x 8 m room with its floor's top at y = 0, then whatever the test adds, baked.
        private static void Room(System.Action inside)
        {
            Host.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(12f, 0f, 8f));
            Wall(-0.2f, -0.2f, 12.2f, 0f);
            Wall(-0.2f, 8f, 12.2f, 8.2f);
            Wall(-0.2f, 0f, 0f, 8f);
            Wall(12f, 0f, 12.2f, 8f);
            inside();
            Host.Generate();
            Bake();
        }

        /// <summary>
        /// EnsureBaked is called with 0.7 and 0.72 (0.8 × 0.9), and the engine is stepped until it
        /// returns true, so the bake may take several frames.
        /// </summary>
        private static void Bake()
        {
            while (!CartNavMesh.EnsureBaked(0.7f, Shape.HalfLength * 0.9f)) Engine.Step();
        }

        private static PlanResult Plan(Vector3 from, Vector3 to) => PathPlanner.Plan(from, to, Shape);

        /// <summary>
        /// True when any segment between consecutive waypoints comes within the given distance of
        /// the point. Tests use it with 1 m to show a route stays clear and with 0.5 m to show it
        /// goes through.
        /// </summary>
        private static bool Passes(PlanResult r, Vector3 near, float within) =>
            r.Path.Zip(r.Path.Skip(1)).Any(s => Distance(near, s.First.Pos, s.Second.Pos) < within);

        /// <summary>
        /// Distance from p to segment ab after flattening all three points. The projection t is
        /// clamped to 0..1 so the nearest point stays on the segment. For p (6,0,4) and a segment
        /// from (2,0,4) to (10,0,4): ab = (8,0,0), t = 32/64 = 0.5, and the distance is 0. The 1e-6
        /// floor keeps a zero-length segment from dividing by zero; t is then 0 and the result is
        /// the distance to a.
        /// </summary>
        private static float Distance(Vector3 p, Vector3 a, Vector3 b)
        {
            p = PathPlanner.Flat(p);
            a = PathPlanner.Flat(a);
            var ab = PathPlanner.Flat(b) - a;
            var t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
            return (a + ab * t - p).magnitude;
        }

        [Fact]
        public void RouteBendsAroundAWall()
        {
            // The wall runs from z 0 to 6 in an 8 m deep room, so the only way past is the 2 m gap
            // above z = 6.
            Room(() => Wall(5.9f, 0f, 6.1f, 6f));
            var r = Plan(new Vector3(2f, 0f, 2f), new Vector3(10f, 0f, 2f));
            Assert.False(r.Partial);
            Assert.Contains(r.Path, w => w.Pos.z > 6f);
            // Every leg must also clear the cart's full shape, not just the path.
            for (var i = 1; i < r.Path.Count; i++)
                Assert.True(PathPlanner.SegmentClear(r.Path[i - 1].Pos, r.Path[i].Pos, Shape));
        }

        [Fact]
        public void DoorwayTooNarrowForTheCartStopsIt()
        {
            Room(() =>
            {
                // The gap between z 3.55 and 4.45 is 0.9 m, while the doors test below passes
                // through a 1.3 m gap.
                Wall(5.9f, 0f, 6.1f, 3.55f);
                Wall(5.9f, 4.45f, 6.1f, 8f);
                Host.Cart(new Vector3(2f, 0f, 4f));
                Host.Player("Host", new Vector3(1f, 0f, 6f)).AddComponent<PlayerController>();
                new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(10f, 0f, 4f);
            });
            Press(Destination.Truck);
            Seconds(1f);
            Assert.Equal("Cart: too narrow for the cart here, stopped", SemiFunc.LastBigMessage);
        }

        [Fact]
        public void GoalFarFromAnyFloorStopsIt()
        {
            Room(() =>
            {
                Host.Cart(new Vector3(2f, 0f, 4f));
                Host.Player("Host", new Vector3(1f, 0f, 6f)).AddComponent<PlayerController>();
                // The truck is 28 m beyond the room's far wall, so there is no floor near the goal
                // to plan to.
                new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(40f, 0f, 4f);
            });
            Press(Destination.Truck);
            Seconds(1f);
            Assert.Equal("Cart: no way through for me, stopped", SemiFunc.LastBigMessage);
        }

        [Fact]
        public void GoalOffTheMeshGetsAStraightFinish()
        {
            // A table top too low for the mesh's headroom but high enough for the cart to roll under.
            Room(() => Host.Box("Table", new Vector3(6f, 1f, 2.5f), new Vector3(9f, 1.1f, 5.5f)));
            // The goal lies under the middle of the table, whose top spans 1 m to 1.1 m high. The
            // last waypoint must land within 5 cm of it.
            var goal = new Vector3(7.5f, 0f, 4f);
            var r = Plan(new Vector3(2f, 0f, 4f), goal);
            Assert.False(r.Partial);
            Assert.True((r.Path[^1].Pos - goal).magnitude < 0.05f);
        }

        [Fact]
        public void BlockedAreaIsDrivenRoundUntilItExpires()
        {
            Room(() => { });
            var from = new Vector3(2f, 0f, 4f);
            var to = new Vector3(10f, 0f, 4f);
            var block = new Vector3(6f, 0f, 4f);
            // With a 2 s lifetime, the 2.5 s wait outlasts the blocked area. Tick must then expire
            // it, and a fresh bake lets the straight route through (6,0,4) come back.
            using (Setting(Cfg.BlockedAreaLifetime, 2f))
            {
                CartNavMesh.AddBlockedArea(block, 1f);
                Bake();
                Assert.False(Passes(Plan(from, to), block, 1f));
                Seconds(2.5f);
                CartNavMesh.Tick();
                Bake();
                Assert.True(Passes(Plan(from, to), block, 0.5f));
            }
        }

        [Fact]
        public void GameMeshRouteThroughABlockedAreaIsTheLastResort()
        {
            // A short way through an opening and a long way round through another.
            Room(() =>
            {
                // In this first layout, the opening at z 1.4 to 2.8 is short, and the room's top 2
                // m past z = 6 is the long way round. With the opening blocked, the route must
                // take the long way.
                Wall(5.9f, 0f, 6.1f, 1.4f);
                Wall(5.9f, 2.8f, 6.1f, 6f);
            });
            var from = new Vector3(3f, 0f, 2f);
            var to = new Vector3(9f, 0f, 2f);
            var opening = new Vector3(6f, 0f, 2.1f);
            CartNavMesh.AddBlockedArea(opening, 1.2f);
            Bake();
            var r = Plan(from, to);
            Assert.False(r.Partial);
            Assert.False(Passes(r, opening, 1f));

            Engine.Clear();
            Room(() =>
            {
                Wall(5.9f, 0f, 6.1f, 1.4f);
                // Here the second wall reaches z = 8, so the blocked opening is the only way. The
                // plan must still be complete and go through it.
                Wall(5.9f, 2.8f, 6.1f, 8f);
            });
            CartNavMesh.AddBlockedArea(opening, 1.2f);
            Bake();
            r = Plan(from, to);
            Assert.False(r.Partial);
            Assert.True(Passes(r, opening, 0.5f));
        }

        [Fact]
        public void SmallFloorGapGetsALink()
        {
            // The floors leave a 0.4 m gap between x 5.8 and 6.2 over a pit. The route can only be
            // complete if that gap gets a link.
            Host.Box("Floor A", new Vector3(0f, -0.5f, 0f), new Vector3(5.8f, 0f, 6f));
            Host.Box("Floor B", new Vector3(6.2f, -0.5f, 0f), new Vector3(12f, 0f, 6f));
            Host.Box("Pit", new Vector3(0f, -4.5f, 0f), new Vector3(12f, -4f, 6f));
            Host.Generate();
            Bake();
            var r = Plan(new Vector3(2f, 0f, 3f), new Vector3(10f, 0f, 3f));
            Assert.True(Logged("Small floor gaps the cart can roll over: "));
            Assert.False(Logged("Gap links on cart meshes: 0"));
            Assert.False(r.Partial);
            Assert.True((r.Path[^1].Pos - new Vector3(10f, 0f, 3f)).magnitude < 0.1f);
        }

        [Fact]
        public void StepsAreFlaggedAsStairs()
        {
            Room(() =>
            {
                // Five steps of 0.3 m depth and 0.2 m rise climb toward the 1.2 m landing at x =
                // 8. Step 1 spans x 7.7 to 8.0 with a top at 1.0, and step 5 spans x 6.5 to 6.8
                // with a top at 0.2.
                Host.Box("Landing", new Vector3(8f, 0f, 2f), new Vector3(12f, 1.2f, 6f));
                for (var i = 1; i <= 5; i++)
                    Host.Box("Step", new Vector3(8f - 0.3f * i, 0f, 2f), new Vector3(8.3f - 0.3f * i, 1.2f - 0.2f * i, 6f));
            });
            var r = Plan(new Vector3(2f, 0f, 4f), new Vector3(10.5f, 1.2f, 4f));
            Assert.False(r.Partial);
            // Stair flags must appear partway up the flight, between y 0.3 and 0.9, and never on
            // the flat floor before x = 4.
            Assert.Contains(r.Path, w => w.Stairs && w.Pos.y > 0.3f && w.Pos.y < 0.9f);
            Assert.DoesNotContain(r.Path, w => w.Stairs && w.Pos.x < 4f);
        }

        [Fact]
        public void StairsWiderThanTheProbeAreCentredAwayFromTheNearWall()
        {
            // Steps 12 m wide along a wall: the far edge lies beyond the side probe's reach.
            Host.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(12f, 0f, 6f));
            Host.Box("Landing", new Vector3(0f, 0f, 7.5f), new Vector3(12f, 1.2f, 12f));
            // Step i spans z from 7.5 − 0.3i to 7.8 − 0.3i across the full 12 m width. The wall at
            // x = 0 is the only side edge within reach.
            for (var i = 1; i <= 5; i++)
                Host.Box("Step", new Vector3(0f, 0f, 7.5f - 0.3f * i), new Vector3(12f, 1.2f - 0.2f * i, 7.8f - 0.3f * i));
            Wall(-0.2f, 0f, 0f, 12f);
            Host.Generate();
            Bake();
            var r = Plan(new Vector3(2f, 0f, 2f), new Vector3(2f, 1.2f, 10.5f));
            Assert.False(r.Partial);
            Assert.Contains(r.Path, w => w.Stairs && w.Pos.y > 0.3f && w.Pos.y < 0.9f);
            // No stair waypoint may lie within 2 m of the wall, so the path must keep out toward
            // the middle of the steps.
            Assert.DoesNotContain(r.Path, w => w.Stairs && w.Pos.x < 2f);
        }

        [Fact]
        public void DoorsAndTightSpotsAreFlagged()
        {
            Room(() =>
            {
                // A 1.3 m gap at x = 6 should be flagged as a choke only.
                Wall(5.9f, 0f, 6.1f, 3.35f);
                Wall(5.9f, 4.65f, 6.1f, 8f);
                // A thin kinematic hinge at x = 10 on the hinge layer should be flagged as both
                // door and choke. Nothing on the open floor before x = 4 may be flagged.
                var door = Host.Box("Door", new Vector3(9.95f, 0f, 2f), new Vector3(10.05f, 2f, 6f), "PhysGrabObjectHinge");
                door.AddComponent<Rigidbody>().isKinematic = true;
                door.AddComponent<PhysGrabHinge>();
            });
            var r = Plan(new Vector3(2f, 0f, 4f), new Vector3(11.2f, 0f, 4f));
            Assert.False(r.Partial);
            Assert.Contains(r.Path, w => w.Choke && !w.Door && Mathf.Abs(w.Pos.x - 6f) < 0.3f);
            Assert.Contains(r.Path, w => w.Door && w.Choke && Mathf.Abs(w.Pos.x - 10f) < 1f);
            Assert.DoesNotContain(r.Path, w => w.Choke && w.Pos.x < 4f);
        }
    }
}
