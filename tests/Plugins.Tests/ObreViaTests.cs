/*
 * UI Laser (tordatro.laser): the laser each hand's Grabber gets when it starts, the gate on the
 * configured server with the other mod's laser suspended and restored, and the presses on PowerUI
 * menus, colliders and world-space UI while the hands aim and the trigger moves.
 */
using ExtUI;
using MagicalActual;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// Dispose clears PowerUI.Input.OnResolve3D and the last touched menu, so no resolver or touch
    /// carries over into the next test.
    /// </summary>
    public class ObreViaTests
    {
        private const string Server = "game.host.example:3000";

        /// <summary>
        /// Counts clicks that reach the private ClickButton method; since it is private, it can
        /// only be called by name.
        /// </summary>
        public class Messaged : MonoBehaviour
        {
            public int clicks;
            private void ClickButton() { clicks++; }
        }

        /// <summary>
        /// A pointer click handler that also inherits ClickButton. The click count of exactly 1
        /// shows that a click arrives through one of the two paths, not both.
        /// </summary>
        public class Clicked : Messaged, IPointerClickHandler
        {
            public void OnPointerClick(PointerEventData data) { clicks++; }
        }

        private static TestGame Live()
        {
            TestGame game = new TestGame().Start();
            game.Connect(Server);
            return game;
        }

        private static GameObject Hand(bool right)
        {
            return GameObject.Find(right ? "PlayerRigv3/Controller (right)" : "PlayerRigv3/Controller (left)");
        }

        /// <summary>
        /// The other mod's menu laser, which the plugin switches off while on its server.
        /// </summary>
        private static Behaviour Other(GameObject hand) { return hand.GetComponent<OrbusLaserPointer.MenuLaser>(); }
        /// <summary>
        /// Searches inactive children too, so the beam is found even while hidden.
        /// </summary>
        private static LineRenderer Beam(GameObject hand) { return hand.GetComponentInChildren<LineRenderer>(true); }
        private static OrbusTrackedController Tracked(GameObject hand) { return hand.GetComponent<OrbusTrackedController>(); }

        /// <summary>
        /// Runs one frame so the laser sees the trigger change.
        /// </summary>
        private static void Press(TestGame game, GameObject hand, bool down)
        {
            Tracked(hand).triggerPressed = down;
            game.Frames(1);
        }

        /// <summary>
        /// Keeps the hand's rotation and takes two frames: one to press, one to release.
        /// </summary>
        private static void Click(TestGame game, GameObject hand, float x, float y)
        {
            hand.transform.position = new Vector3(x, y, 0.3f);
            Press(game, hand, true);
            Press(game, hand, false);
        }

        /// <summary>
        /// A collider 0.4 m square and 0.02 m deep on layer 19. Centred at z 1.5, its face toward
        /// the hands is at z 1.49.
        /// </summary>
        private static GameObject Box(string name, Vector3 at, Transform parent = null)
        {
            GameObject box = new GameObject(name);
            box.transform.SetParent(parent, false);
            box.transform.position = at;
            box.layer = 19;
            box.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.02f);
            return box;
        }

        /// <summary>
        /// A menu object holds Batch, which holds a box named PowerUI-BatchBox. A press on the box
        /// reports the menu object as the touched menu.
        /// </summary>
        private static BoxCollider PowerUi(string menu, Vector3 at)
        {
            Transform batch = new GameObject("Batch").transform;
            batch.SetParent(new GameObject(menu).transform, false);
            return Box("PowerUI-BatchBox", at, batch).GetComponent<BoxCollider>();
        }

        /// <summary>
        /// The canvas is scaled 0.01, so a width of 20 is 0.2 m and 40 is 0.4 m, centred at the
        /// given position.
        /// </summary>
        private static T Ui<T>(Vector3 at, float width, float height) where T : Selectable
        {
            GameObject canvas = new GameObject("Canvas");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            canvas.transform.position = at;
            canvas.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
            GameObject element = new GameObject(typeof(T).Name);
            element.AddComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            element.transform.SetParent(canvas.transform, false);
            return element.AddComponent<T>();
        }

        [Fact]
        public void OnTheServerTheOtherLasersItDisabledAreSuspendedAndRestored()
        {
            using (TestGame game = new TestGame().Start())
            {
                GameObject right = Hand(true), left = Hand(false);
                // The left laser is off before the plugin acts, and it stays off after leaving:
                // only lasers the plugin itself switched off are switched back on.
                Other(left).enabled = false;
                game.Frames(1);
                Assert.Single(right.GetComponents<ObreVia.MenuLaser>());
                game.Connect("other.example:3000");
                Assert.True(Other(right).enabled);
                game.Connect(Server);
                Assert.False(Other(right).enabled);

                // If the other laser is turned on again by hand, the plugin switches it off within
                // ten frames.
                Other(right).enabled = true;
                for (int i = 0; i < 10 && Other(right).enabled; i++) game.Frames(1);
                Assert.False(Other(right).enabled);
                // A Grabber created after connecting still gets the plugin's laser, and its other
                // laser is off after one frame.
                GameObject late = new GameObject("Controller (late)");
                late.AddComponent<OrbusLaserPointer.MenuLaser>();
                Grabber grabber = late.AddComponent<Grabber>();
                grabber.myController = late.AddComponent<OrbusTrackedController>();
                grabber.myUILaser = new GameObject("UILaser");
                game.Frames(1);
                Assert.False(Other(late).enabled);
                Assert.NotNull(late.GetComponent<ObreVia.MenuLaser>());

                InterfaceAPI.LeaveServer();
                Assert.True(Other(right).enabled && Other(late).enabled);
                Assert.False(Other(left).enabled);
            }
        }

        [Fact]
        public void APowerUiPressGoesThroughTheResolverAndLeavingReleasesIt()
        {
            using (TestGame game = Live())
            {
                GameObject right = Hand(true);
                // The box face is straight ahead of the right hand at x 0.25, y 1.2, and the beam
                // runs from z 0.35 to the face at 1.49.
                BoxCollider box = PowerUi("Menu", new Vector3(0.25f, 1.2f, 1.5f));
                game.Frames(1);
                Assert.True(Beam(right).enabled);
                Assert.Equal(new Vector3(0.25f, 1.2f, 0.35f), Beam(right).GetPosition(0));
                Assert.Equal(new Vector3(0.25f, 1.2f, 1.49f), Beam(right).GetPosition(1));

                // A press sets PowerUI's mouse down through the resolver. It records the collider,
                // the menu object and the hit point, and gives one haptic pulse.
                Press(game, right, true);
                Assert.True(PowerUI.Input.MouseIsDown && PowerUI.Input.LastResolved);
                Assert.Same(box, PowerUI.Input.LastHit.collider);
                Assert.Equal("Menu", InterfaceAPI.lastMenuTouched.name);
                Assert.Equal(new Vector3(0.25f, 1.2f, 1.49f), InterfaceAPI.lastMenuTouchPosition);
                Assert.Equal(1, Tracked(right).hapticPulses);
                // Releasing lifts the mouse button but keeps the last hit.
                Press(game, right, false);
                Assert.False(PowerUI.Input.MouseIsDown);
                Assert.Same(box, PowerUI.Input.LastHit.collider);

                // Leaving while the trigger is held releases the mouse and hides the beam by the
                // next frame.
                Press(game, right, true);
                InterfaceAPI.LeaveServer();
                game.Frames(1);
                Assert.False(PowerUI.Input.MouseIsDown);
                Assert.False(Beam(right).enabled);
            }
        }

        [Fact]
        public void CollidersAreClickedAndWorldSpaceUiIsPressedAndDragged()
        {
            using (TestGame game = Live())
            {
                GameObject right = Hand(true);
                Clicked clicked = Box("Clicked", new Vector3(0.25f, 2.2f, 1.5f)).AddComponent<Clicked>();
                Messaged messaged = Box("Messaged", new Vector3(1.5f, 1.2f, 0.3f)).AddComponent<Messaged>();
                Button button = Ui<Button>(new Vector3(0.25f, 1.2f, 1.5f), 20, 20);
                int pressed = 0;
                button.onClick.AddListener(() => pressed++);
                Scrollbar bar = Ui<Scrollbar>(new Vector3(1.25f, 0.2f, 1.5f), 40, 10);
                game.Seconds(0.4f);

                Click(game, right, 0.25f, 2.2f);
                // Turning the hand 90 degrees about y points the ray along +x, at the Messaged
                // box, whose near side is at x 1.3.
                right.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                Click(game, right, 0.25f, 1.2f);
                right.transform.rotation = Quaternion.identity;
                Click(game, right, 0.25f, 1.2f);
                // Each of the three targets takes exactly one click.
                Assert.Equal(new[] { 1, 1, 1 }, new[] { clicked.clicks, messaged.clicks, pressed });

                // The bar spans x 1.05 to 1.45, so x 1.15 is a quarter of the way across. With
                // Unity's default handle size of 0.2, that gives (0.25 - 0.1) / 0.8 = 0.1875.
                // Dragging to x 1.35, three quarters across, gives (0.75 - 0.1) / 0.8 = 0.8125,
                // even though y 0.3 lies above the 0.1 m tall bar.
                right.transform.position = new Vector3(1.15f, 0.2f, 0.3f);
                Press(game, right, true);
                Assert.Equal(0.1875f, bar.value, 0.001f);
                right.transform.position = new Vector3(1.35f, 0.3f, 0.3f);
                game.Frames(1);
                Assert.Equal(0.8125f, bar.value, 0.001f);
                // There are four pulses: one for each of the three clicks and one for pressing the
                // bar. The drag adds none.
                Assert.Equal(4, Tracked(right).hapticPulses);
            }
        }

        [Theory]
        [InlineData(1.0f, 1, 0)]
        [InlineData(1.4f, 0, 1)]
        public void TheNearerTargetTakesThePress(float boxZ, int boxClicks, int buttonClicks)
        {
            using (TestGame game = Live())
            {
                // The box face is at boxZ - 0.01 and the button at z 1.2. With boxZ 1.0 the box
                // face (0.99) is nearer and takes the click; with 1.4 (face 1.39) the button does.
                // The beam ends at whichever is nearer.
                Messaged box = Box("Box", new Vector3(0.25f, 1.2f, boxZ)).AddComponent<Messaged>();
                Button button = Ui<Button>(new Vector3(0.25f, 1.2f, 1.2f), 20, 20);
                int pressed = 0;
                button.onClick.AddListener(() => pressed++);
                game.Seconds(0.4f);
                Click(game, Hand(true), 0.25f, 1.2f);
                Assert.Equal(new[] { boxClicks, buttonClicks }, new[] { box.clicks, pressed });
                Assert.Equal(System.Math.Min(boxZ - 0.01f, 1.2f), Beam(Hand(true)).GetPosition(1).z, 0.001f);
            }
        }

        [Fact]
        public void APokeCloserThanFiveCentimetresDoesNotClick()
        {
            using (TestGame game = Live())
            {
                GameObject right = Hand(true);
                // The box face at z 0.38 lies just past the beam's start at 0.35. The beam still
                // shows, but the press gives neither a click nor a pulse.
                Messaged box = Box("Box", new Vector3(0.25f, 1.2f, 0.39f)).AddComponent<Messaged>();
                Press(game, right, true);
                Assert.True(Beam(right).enabled);
                Assert.Equal(0, box.clicks + Tracked(right).hapticPulses);
            }
        }

        [Fact]
        public void TheSliderFollowsTheRayAlongItsDirection()
        {
            using (TestGame game = Live())
            {
                GameObject right = Hand(true);
                // The 0.4 m slider spans x 0.05 to 0.45 and y 1.0 to 1.4, so the ray is 0.75 of
                // the way across and 0.625 of the way up. The enum's directions, in order
                // left-to-right, right-to-left, bottom-to-top and top-to-bottom, then give 0.75,
                // 0.25, 0.625 and 0.375.
                Slider slider = Ui<Slider>(new Vector3(0.25f, 1.2f, 1.5f), 40, 40);
                game.Seconds(0.4f);
                right.transform.position = new Vector3(0.35f, 1.25f, 0.3f);
                float[] expected = { 0.75f, 0.25f, 0.625f, 0.375f };
                for (int i = 0; i < 4; i++)
                {
                    slider.direction = (Slider.Direction)i;
                    Press(game, right, true);
                    Assert.Equal(expected[i], slider.value, 0.001f);
                    Press(game, right, false);
                }
            }
        }

        [Fact]
        public void TheSecondHandDoesNotTakeTheResolverFromAHeldPress()
        {
            using (TestGame game = Live())
            {
                GameObject right = Hand(true);
                // The right hand presses A and then aims away for five frames while still holding
                // the trigger.
                BoxCollider a = PowerUi("A", new Vector3(0.25f, 1.2f, 1.5f));
                PowerUi("B", new Vector3(-0.25f, 1.2f, 1.6f));
                Press(game, right, true);
                right.transform.position = new Vector3(5f, 1.2f, 0.3f);
                game.Frames(5);
                // The held press keeps A as the touched menu and as the last hit on release, even
                // with menu B in the scene.
                Assert.Equal("A", InterfaceAPI.lastMenuTouched.name);
                Press(game, right, false);
                Assert.Same(a, PowerUI.Input.LastHit.collider);
            }
        }
    }
}
