/*
 * Tests how carts are fitted with a pilot and measured, which cart a destination key commands, and
 * how key input is filtered. Each test builds a level through the shared test base, then advances
 * the engine with Step or Seconds so that spawns, destructions and key presses take effect.
 * Results are checked mostly through logged lines and component state.
 */
using System.Linq;
using System.Reflection;
using CartPilot.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CartPilot.Tests
{
    public class CartTests : PluginTest
    {
        public CartTests(PluginFixture f) : base(f) { }

        [Fact]
        public void BigCartGetsOneMeasuredPilotAndSmallCartNone()
        {
            var level = NewLevel();
            var small = Host.Cart(new Vector3(4f, 0f, 8f), 2, small: true);
            Engine.Step();
            // Start runs a second time here by reflection, so the Single assertion shows that a
            // repeated Start adds no duplicate controller.
            typeof(PhysGrabCart).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(level.Cart.GetComponent<PhysGrabCart>(), null);
            Assert.Single(level.Cart.GetComponents<CartPilotController>());
            Assert.Null(small.GetComponent<CartPilotController>());
            Assert.True(Logged("Cart 'Cart Big' measured: halfWidth=0.55 halfLength=0.80 height=0.75 bottomY=-0.50"));
        }

        [Fact]
        public void MeasureReadsBoxAndCapsuleCollidersAndFallsBack()
        {
            var g = new GameObject("Cart");
            var rb = g.AddComponent<Rigidbody>();
            var capsule = g.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 0.6f;
            capsule.direction = 2;
            // The stub's capsule box is 1 by 1 by 1: its length along z is max(0.6, 2 × 0.5) = 1.
            // That yields half sizes 0.5 and 0.5 and a height of 1.
            var shape = CartShape.Measure(rb);
            Assert.Equal((0.5f, 0.5f, 1f), (shape.HalfWidth, shape.HalfLength, shape.Height));
            g.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 3f);
            g.transform.localScale = new Vector3(2f, 1f, 1f);
            // Scaled by 2 in x, the box is 2 by 1 by 3 in world space. That gives halfWidth 1,
            // halfLength 1.5 and a bottom at -0.5, which cover the scaled capsule too.
            shape = CartShape.Measure(rb);
            Assert.Equal((1f, 1.5f, -0.5f), (shape.HalfWidth, shape.HalfLength, shape.BottomY));

            var empty = new GameObject("Empty").AddComponent<Rigidbody>();
            var trigger = empty.gameObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            // The only collider is a trigger, and the fallback result shows that triggers are not
            // measured.
            shape = CartShape.Measure(empty);
            Assert.Equal((0.6f, 0.9f, 1f), (shape.HalfWidth, shape.HalfLength, shape.Height));
            Assert.True(Logged("Cart has no measurable colliders, using fallback size."));
        }

        [Fact]
        public void ConfiguredKeySendsTheNearestCart()
        {
            var level = NewLevel();
            var far = Host.Cart(new Vector3(20f, 0f, 5f), 2);
            Engine.Step();
            Press(Destination.Truck);
            Engine.Step();
            // Only one "-> Truck" line may appear, and the far cart must keep its x and z, so a
            // single key press commands only the level's nearer cart.
            Assert.True(Logged("Cart 'Cart Big' -> Truck at (-5.00, 0.00, 3.50)"));
            Assert.Equal(1, Host.Log.Count(l => l.Contains(" -> Truck")));
            Assert.Equal(new Vector3(20f, 0.5f, 5f), far.transform.position);
        }

        [Fact]
        public void KeysAreIgnoredWhileChatIsOpenOrSetToNone()
        {
            NewLevel();
            ChatManager.instance.chatState = ChatManager.ChatState.Active;
            // This press happens while chat is active, and the next phase presses H with the truck
            // binding set to None; neither phase may log any "->" line.
            Press(Destination.Truck);
            Engine.Step();
            ChatManager.instance.chatState = ChatManager.ChatState.Inactive;
            using (Setting(Cfg.DestinationKeys.First(k => k.dest == Destination.Truck).key, Key.None))
            {
                Keyboard.Press(Key.H);
                Engine.Step();
            }
            Assert.False(Logged("->"));
        }

        [Fact]
        public void NoCartToCommandIsLogged()
        {
            var level = NewLevel();
            Object.Destroy(level.Cart);
            // The Step lets the destruction take effect before the key is pressed.
            Engine.Step();
            Press(Destination.Extraction);
            Engine.Step();
            Assert.True(Logged("No cart to command."));
        }

        [Fact]
        public void GunInADrivingCartDoesNotMisfire()
        {
            var level = NewLevel();
            var gun = new GameObject("Gun").AddComponent<ItemGun>();
            var loose = new GameObject("Loose Gun").AddComponent<ItemGun>();
            loose.transform.position = new Vector3(6f, 0f, 2f);
            Press(Destination.Truck);
            // One second into the drive, the gun sitting in the cart must not misfire, while the
            // loose gun still does.
            Seconds(1f);
            gun.transform.position = level.Cart.GetComponent<PhysGrabCart>().inCart.position + Vector3.up * 0.2f;
            gun.Misfire();
            loose.Misfire();
            Assert.Equal((0, 1), (gun.misfires, loose.misfires));
            // After eight more seconds the drive is expected to be over, so the gun in the cart
            // misfires again.
            Seconds(8f);
            gun.transform.position = level.Cart.GetComponent<PhysGrabCart>().inCart.position;
            gun.Misfire();
            Assert.Equal(1, gun.misfires);
        }
    }
}
