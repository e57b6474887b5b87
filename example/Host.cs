using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CartPilot.Example
{
    /// <summary>The objects of the example level that a host or a test looks at.</summary>
    public class ExampleLevel
    {
        public GameObject Cart;
        public GameObject Player;
        public ExtractionPoint Extraction;
        public PhysGrabHinge Door;
        public GameObject Truck;
        public NavMeshSurface Surface;
    }

    /// <summary>
    /// Does the loader's and the game's part: loads the plug-in, builds a level, presses keys and runs frames.
    /// </summary>
    public static class Host
    {
        private static Plugin plugin;

        /// <summary>Every line the plug-in logged, as the loader's console shows it.</summary>
        public static readonly List<string> Log = new();

        private class Collector : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.ToString());
            public void Dispose() { }
        }

        /// <summary>Creates the plug-in the way the loader does: once, on its own object.</summary>
        public static Plugin LoadPlugin()
        {
            if (plugin != null) return plugin;
            BepInEx.Logging.Logger.Listeners.Add(new Collector());
            var manager = new GameObject("BepInEx_Manager");
            plugin = manager.AddComponent<Plugin>();
            return plugin;
        }

        public static GameObject Box(string name, Vector3 min, Vector3 max, string layer = "Default")
        {
            var g = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            g.transform.position = (min + max) * 0.5f;
            g.AddComponent<BoxCollider>().size = max - min;
            return g;
        }

        private static GameObject Wall(float x0, float z0, float x1, float z1) =>
            Box("Wall", new Vector3(x0, 0f, z0), new Vector3(x1, 3f, z1));

        public static GameObject Player(string name, Vector3 at)
        {
            var g = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
            g.transform.position = at;
            var body = g.AddComponent<CapsuleCollider>();
            body.radius = 0.3f;
            body.height = 1.8f;
            body.center = new Vector3(0f, 0.9f, 0f);
            g.AddComponent<Rigidbody>().isKinematic = true;
            g.AddComponent<PlayerAvatar>().playerName = name;
            return g;
        }

        /// <summary>A big cart (1.1 m wide, 1.6 m long) standing on the floor at the given spot.</summary>
        public static GameObject Cart(Vector3 at, int viewId = 1, bool small = false)
        {
            var g = new GameObject("Cart Big") { layer = LayerMask.NameToLayer("PhysGrabObjectCart") };
            g.transform.position = at + Vector3.up * 0.5f;
            var body = g.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, -0.1f, 0f);
            body.size = new Vector3(1f, 0.7f, 1.6f);
            var cart = g.AddComponent<PhysGrabCart>();
            cart.isSmallCart = small;
            cart.cartInside.Add(body);
            foreach (var side in new[] { -0.45f, 0.45f })
            {
                var rail = g.AddComponent<CapsuleCollider>();
                rail.direction = 2;
                rail.radius = 0.1f;
                rail.height = 1.6f;
                rail.center = new Vector3(side, -0.4f, 0f);
                cart.capsuleColliders.Add(rail);
            }
            g.AddComponent<Rigidbody>().mass = 10f;
            g.AddComponent<PhysGrabObject>();
            g.AddComponent<PhotonView>().ViewID = viewId;
            var inside = new GameObject("In Cart");
            inside.transform.SetParent(g.transform, false);
            inside.transform.localPosition = new Vector3(0f, -0.3f, 0f);
            cart.inCart = inside.transform;
            return g;
        }

        /// <summary>
        /// Truck room in the west, the main room with the cart and the player, a corridor with a door to the east, and
        /// the extraction room at its end. The floor's top is at y = 0.
        /// </summary>
        public static ExampleLevel BuildLevel()
        {
            var level = new ExampleLevel();
            new GameObject("Run Manager").AddComponent<RunManager>().levelCurrent = new Level { name = "Example" };
            new GameObject("Chat").AddComponent<ChatManager>();
            Box("Floor", new Vector3(-8f, -0.5f, 0f), new Vector3(26f, 0f, 10f));
            Wall(-8f, -0.2f, 26f, 0f);
            Wall(-8f, 10f, 26f, 10.2f);
            Wall(-8.2f, 0f, -8f, 10f);
            Wall(26f, 0f, 26.2f, 10f);
            Wall(-2.2f, 0f, -2f, 2f);
            Wall(-2.2f, 5f, -2f, 10f);
            Wall(10f, 0f, 10.2f, 4f);
            Wall(10f, 6.4f, 10.2f, 10f);
            Wall(10.2f, 3.8f, 16f, 4f);
            Wall(10.2f, 6.4f, 16f, 6.6f);
            Wall(16f, 0f, 16.2f, 4f);
            Wall(16f, 6.4f, 16.2f, 10f);

            var door = Box("Door", new Vector3(12.95f, 0f, 4f), new Vector3(13.05f, 2.2f, 6.4f), "PhysGrabObjectHinge");
            door.AddComponent<Rigidbody>().isKinematic = true;
            level.Door = door.AddComponent<PhysGrabHinge>();

            level.Truck = new GameObject("Truck");
            level.Truck.transform.position = new Vector3(-5f, 0f, 3.5f);
            level.Truck.AddComponent<TruckSafetySpawnPoint>();
            var truckRoom = Box("Truck Room", new Vector3(-8f, 0f, 0f), new Vector3(-2f, 3f, 10f));
            truckRoom.GetComponent<BoxCollider>().isTrigger = true;
            truckRoom.AddComponent<RoomVolume>().Truck = true;

            var point = new GameObject("Extraction Point");
            point.transform.position = new Vector3(22f, 0f, 5f);
            point.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            level.Extraction = point.AddComponent<ExtractionPoint>();
            new GameObject("Round Director").AddComponent<RoundDirector>().extractionPointList.Add(point);

            level.Player = Player("Host", new Vector3(6f, 0f, 6f));
            level.Player.AddComponent<PlayerController>();
            level.Cart = Cart(new Vector3(2f, 0f, 3f));

            level.Surface = Generate();
            return level;
        }

        /// <summary>What the game's level generator does last: bakes the level's NavMesh and marks the level generated.</summary>
        public static NavMeshSurface Generate()
        {
            var generator = new GameObject("Level Generator");
            var surface = generator.AddComponent<NavMeshSurface>();
            generator.AddComponent<LevelGenerator>();
            surface.BuildNavMesh();
            generator.GetComponent<LevelGenerator>().Generated = true;
            return surface;
        }

        /// <summary>The texts the HUD drew in the last frame.</summary>
        public static string Hud => string.Join(" | ", GUI.Labels.Select(l => l.text));

        private static bool Ended() => Hud.Contains("Arrived") || Hud.Contains("No path");

        /// <summary>
        /// Presses a key and runs frames until the HUD shows the result, the cart has stood still for 3 s, or the time
        /// limit passes.
        /// </summary>
        public static void PressAndRun(Key key, GameObject cart, float limit = 90f)
        {
            Keyboard.Press(key);
            var rb = cart.GetComponent<Rigidbody>();
            var start = Time.time;
            var still = 0f;
            var shown = Ended();
            while (Time.time - start < limit)
            {
                Engine.Step();
                // A result still on screen from the last drive does not count; a new one does.
                if (Ended() && !shown) return;
                shown = Ended();
                var v = rb.velocity;
                still = v.x * v.x + v.z * v.z < 0.0025f ? still + Time.deltaTime : 0f;
                if (still > 3f && Time.time - start > 3f) return;
            }
        }
    }
}
