/*
 * Weapon Adjustment as the player meets it: the loader creates the plugin, the client connects
 * through the game, the player opens the menu, clicks the Weapons page and turns the controllers,
 * and the weapons, the HUD, the config file and the server's messages show what it did.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ExtUI;
using LNF.Network;
using MagicalActual;
using UnityEngine;
using Xunit;

namespace Plugins.Tests
{
    public class DallaVelTests
    {
        private const string Guid = "tordatro.weaponadjustment";
        /// <summary>
        /// Weapons sit directly under these two controllers, so a hand switch shows as a weapon
        /// moving from one path to the other.
        /// </summary>
        private const string Right = "PlayerRigv3/Controller (right)", Left = "PlayerRigv3/Controller (left)";
        /// <summary>
        /// The poses the weapons should hold in each hand with no offset; left and right differ
        /// only in the sign of the Y turn.
        /// </summary>
        private static readonly Quaternion NativeRight = Quaternion.Euler(40f, 5f, 0f), NativeLeft = Quaternion.Euler(40f, -5f, 0f);
        /// <summary>
        /// The turn each RotationX = 20 line in the configs should add on top of the hand's pose.
        /// </summary>
        private static readonly Quaternion X20 = Quaternion.Euler(20f, 0f, 0f);

        /// <summary>
        /// Connects straight after start, to the plugin's own server unless a test passes another
        /// address.
        /// </summary>
        private static TestGame Game(string config, string playerClass = "Runemage", string address = TestGame.TordaTro)
        {
            TestGame game = new TestGame();
            game.Config(Guid, config);
            game.Start(playerClass);
            game.Connect(address);
            return game;
        }

        private static Transform T(TestGame game, string path)
        {
            return game.Find(path).transform;
        }

        private static void Click(TestGame game, params string[] labels)
        {
            foreach (string label in labels) Assert.True(game.Player.ClickMenu(label), label);
        }

        private static void Same(Quaternion expected, Quaternion actual)
        {
            Assert.True(Quaternion.Angle(expected, actual) < 0.1f, expected.eulerAngles + " != " + actual.eulerAngles);
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " != " + actual);
        }

        /// <summary>
        /// Reads from the section's header onward and takes the first RotationX, RotationY and
        /// RotationZ lines after it; Substring(12) drops the twelve characters of "RotationX = "
        /// before parsing with the invariant culture.
        /// </summary>
        private static Quaternion Saved(TestGame game, string section)
        {
            string[] lines = File.ReadAllLines(game.ConfigPath(Guid)).SkipWhile(l => l != "[" + section + "]").ToArray();
            float[] xyz = new[] { "X", "Y", "Z" }.Select(axis => float.Parse(lines.First(l => l.StartsWith("Rotation" + axis + " =")).Substring(12), CultureInfo.InvariantCulture)).ToArray();
            return Quaternion.Euler(xyz[0], xyz[1], xyz[2]);
        }

        /// <summary>
        /// Joins the ids of messages sent to the Runemage component, only those for one entity when
        /// given, and clears the list so the next call sees only what arrived since.
        /// </summary>
        private static string Ids(NetEntity entity = null)
        {
            string ids = string.Join(" ", LocalServer.Received.Where(m => m.Component == "Runemage" && (entity == null || m.Entity == entity)).Select(m => m.Id));
            LocalServer.Received.Clear();
            return ids;
        }

        [Fact]
        public void NewConnectionAttemptAndLeavingPutTheWeaponBack()
        {
            using (TestGame game = Game("[Wand Right]\nRotationX = 20\n"))
            {
                Transform wand = T(game, Right + "/Wand");
                game.Seconds(1f);
                Same(NativeRight * X20, wand.localRotation);
                // Connecting anywhere else must undo the offset on the same wand.
                game.Connect("other.example:3000");
                game.Seconds(1f);
                Same(NativeRight, wand.localRotation);
                game.Connect(TestGame.TordaTro);
                game.Seconds(1f);
                // The hand switch moves the wand to the left controller; leaving the server,
                // checked without running a frame, must leave it in the bare left-hand pose.
                T(game, "PlayerRigv3/Avatar/Runemage").GetComponent<Runemage>().SwitchWeaponHand();
                game.Seconds(1f);
                InterfaceAPI.LeaveServer();
                Same(NativeLeft, wand.localRotation);
            }
        }

        /// <summary>
        /// The host matches in any case, a missing port stands for the configured one (3000 unless
        /// Port says otherwise), and a user part or another host or port is rejected; Enabled =
        /// false turns the plugin off even on its server.
        /// </summary>
        [Theory]
        [InlineData("", "mod.tordatro.example", true)]
        [InlineData("", "MOD.Tordatro.example:3000", true)]
        [InlineData("", "mod.tordatro.example:3001", false)]
        [InlineData("", "user@mod.tordatro.example:3000", false)]
        [InlineData("", "other.example:3000", false)]
        [InlineData("[Server]\nPort = 4000\n", "mod.tordatro.example", true)]
        [InlineData("[Server]\nPort = 4000\n", "mod.tordatro.example:3000", false)]
        [InlineData("[General]\nEnabled = false\n", TestGame.TordaTro, false)]
        public void ActiveOnlyOnTheConfiguredHostAndPort(string config, string address, bool active)
        {
            using (TestGame game = Game(config + "[Wand Right]\nRotationX = 20\n", "Runemage", address))
            {
                game.Seconds(1f);
                Same(active ? NativeRight * X20 : NativeRight, T(game, Right + "/Wand").localRotation);
            }
        }

        [Fact]
        public void OffsetsTurnEachWeaponAboutItsGripFromItsSettledPose()
        {
            using (TestGame game = Game("[Wand Right]\nRotationX = 20\n[Sword Right]\nRotationY = 30\n[Shield Left]\nRotationX = 20\n[Bow Right]\nRotationX = 20\n", "Swordboard"))
            {
                Transform wand = T(game, Right + "/Wand"), gun = T(game, Left + "/Gun");
                // The offset goes on whatever pose the wand holds when it settles: 30° then 20°
                // about X, not NativeRight plus 20°.
                wand.localRotation = Quaternion.Euler(30f, 0f, 0f);
                // These world positions, taken before offsets, must not move, so the shield and
                // bow turn about their box and handle; the gun has no section and keeps its pose.
                Vector3 box = T(game, Left + "/Shield/ShieldBox").position, handle = T(game, Right + "/Bow/BowHandle").position;
                Quaternion gunPose = gun.localRotation;
                game.Seconds(1f);
                Same(Quaternion.Euler(30f, 0f, 0f) * X20, wand.localRotation);
                Same(NativeRight * Quaternion.Euler(0f, 30f, 0f), T(game, Right + "/Sword").localRotation);
                Same(NativeLeft * X20, T(game, Left + "/Shield").localRotation);
                Same(NativeRight * X20, T(game, Right + "/Bow").localRotation);
                Near(box, T(game, Left + "/Shield/ShieldBox").position);
                Near(handle, T(game, Right + "/Bow/BowHandle").position);
                Same(gunPose, gun.localRotation);
            }
        }

        /// <summary>
        /// The limit is capped at sixty and a negative limit acts as zero: a limit of 90 lets 75
        /// through as 60, a limit of 30 cuts -45 to -30, and -5 lets nothing through.
        /// </summary>
        [Theory]
        [InlineData(90f, 75f, 60f)]
        [InlineData(30f, -45f, -30f)]
        [InlineData(-5f, 20f, 0f)]
        public void OffsetIsClampedToTheLimitOfAtMostSixty(float limit, float offset, float applied)
        {
            using (TestGame game = Game(string.Format(CultureInfo.InvariantCulture, "[Limits]\nRotationDegrees = {0}\n[Wand Right]\nRotationX = {1}\n", limit, offset)))
            {
                game.Seconds(1f);
                Same(NativeRight * Quaternion.Euler(applied, 0f, 0f), T(game, Right + "/Wand").localRotation);
            }
        }

        [Fact]
        public void PlayerMenuGetsTheWeaponsTabOnlyOnTheServer()
        {
            using (TestGame game = Game("", "Runemage", "other.example:3000"))
            {
                game.Player.InitMenu();
                // Off the server the built menu must equal the game's menu text exactly, and no
                // receiver component is added.
                Assert.Equal(game.Player.playerMenuText.text, game.Player.menuHtml);
                Assert.Null(game.Player.GetComponent<DallaVel.CalibrationMenuReceiver>());
                game.Connect(TestGame.TordaTro);
                game.Player.InitMenu();
                Click(game, "Weapons", "Reset All");
                Assert.Contains("function pfResetAll(", game.Player.menuHtml);
                Assert.Contains(">Save Loadout<", game.Player.menuHtml);
                Assert.NotNull(game.Player.GetComponent<DallaVel.CalibrationMenuReceiver>());
            }
        }

        /// <summary>
        /// Each row breaks one anchor of the menu page, an attribute, a submenu class, the closing
        /// script tag or the blank line before the nearby-players submenu, and with any one missing
        /// no weapons markup may be added.
        /// </summary>
        [Theory]
        [InlineData("data-switchtab-graphics\"", "data-switchtab-video\"")]
        [InlineData("submenu-nearbyplayers", "submenu-friends")]
        [InlineData("</script>", "</scrip>")]
        [InlineData("</div>\n\n<div class='submenu submenu-nearbyplayers'>", "</div>\n<div class='submenu submenu-nearbyplayers'>")]
        public void MenuWithoutTheAnchorsIsLeftUntouched(string anchor, string replacement)
        {
            using (TestGame game = Game(""))
            {
                game.Player.playerMenuText = new TextAsset(game.Player.playerMenuText.text.Replace(anchor, replacement));
                game.Player.InitMenu();
                Assert.DoesNotContain("weapons", game.Player.menuHtml);
                Assert.DoesNotContain("94px", game.Player.menuHtml);
            }
        }

        [Fact]
        public void CalibrationFromThePageFreezesSavesCancelsAndResets()
        {
            using (TestGame game = Game(""))
            {
                Transform hand = T(game, Right), wand = T(game, Right + "/Wand"), sword = T(game, Right + "/Sword");
                game.Seconds(1f);
                game.Player.InitMenu();
                // The Sword button is clicked while the sword's object is inactive, and the object
                // is turned back on before the hand moves.
                sword.gameObject.SetActive(false);
                Click(game, "Weapons", "Wand", "Sword", "Start Calibration");
                sword.gameObject.SetActive(true);
                // Calibration must hold this world rotation while the hand turns 30° about Y.
                Quaternion held = wand.rotation;
                hand.localRotation = Quaternion.Euler(0f, 30f, 0f);
                game.Frames(2);
                Same(held, wand.rotation);
                Click(game, "Save Rotation");
                // The saved offset keeps the held rotation: held equals the hand's rotation times
                // NativeRight times the saved value, and the wand stays put after saving.
                Same(held, hand.rotation * NativeRight * Saved(game, "Wand Right"));
                game.Frames(2);
                Same(held, wand.rotation);

                Click(game, "Start Calibration");
                hand.localRotation = Quaternion.identity;
                game.Frames(2);
                // Cancel puts the wand back on the last saved offset, not on the pose it was held
                // in; closing the menu mid-calibration does the same.
                Click(game, "Cancel");
                Same(NativeRight * Saved(game, "Wand Right"), wand.localRotation);
                Click(game, "Start Calibration");
                hand.localRotation = Quaternion.Euler(0f, 30f, 0f);
                game.Frames(2);
                game.Player.ClosePlayerMenu();
                Same(NativeRight * Saved(game, "Wand Right"), wand.localRotation);

                game.Player.InitMenu();
                // Reset Selected takes only the sword back to NativeRight; Reset All then clears
                // the wand and writes an identity rotation to its section.
                Click(game, "Sword", "Start Calibration");
                hand.localRotation = Quaternion.identity;
                game.Frames(2);
                Click(game, "Save Rotation", "Reset Selected");
                Same(NativeRight, sword.localRotation);
                Click(game, "Reset All");
                Same(NativeRight, wand.localRotation);
                Same(Quaternion.identity, Saved(game, "Wand Right"));
            }
        }

        [Fact]
        public void SaveWithTheWeaponGoneStoresNothing()
        {
            using (TestGame game = Game(""))
            {
                game.Seconds(1f);
                game.Player.InitMenu();
                Click(game, "Wand", "Start Calibration");
                T(game, Right).localRotation = Quaternion.Euler(0f, 30f, 0f);
                game.Frames(1);
                // The wand is destroyed after calibration starts and before saving; the save must
                // leave the config file empty and log no exception.
                UnityEngine.Object.Destroy(game.Find(Right + "/Wand"));
                Click(game, "Save Rotation");
                Assert.Equal("", File.ReadAllText(game.ConfigPath(Guid)));
                Assert.DoesNotContain("Exception", game.Log);
            }
        }

        [Fact]
        public void WandStateReachesTheServerThrottledWithoutRepeatsAndBeforeEachCast()
        {
            using (TestGame game = Game(""))
            {
                // The connection alone sends this sequence of ids once, compared in the order
                // sent.
                Assert.Equal("9 8 8 10", Ids());
                T(game, Right + "/Wand").localRotation = Quaternion.Euler(10f, 0f, 0f);
                // A pose change sends nothing within ten frames and one message within two
                // seconds, so updates are throttled.
                game.Frames(10);
                Assert.Equal("", Ids());
                game.Seconds(2f);
                Assert.Equal("10", Ids());
                game.Player.InitMenu();
                Click(game, "Reset All");
                game.Frames(1);
                // Reset All resends the whole sequence on the next frame.
                Assert.Equal("9 8 8 10", Ids());
                Runemage mage = game.Find("PlayerRigv3/Avatar/Runemage").GetComponent<Runemage>();
                mage.castPreparedSpell();
                // Casting resends the sequence and then the cast's own message, so the server has
                // the wand state before each cast.
                Assert.Equal("9 8 8 10 1", Ids());
                NetEntity entity = new NetEntity();
                // The private myEntity field is replaced by reflection; within 0.3 s the full
                // sequence must be sent for the new entity.
                typeof(Runemage).GetField("myEntity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mage, entity);
                game.Seconds(0.3f);
                Assert.Equal("9 8 8 10", Ids(entity));
            }
        }

        [Fact]
        public void HandSwitchRebindsEachWeaponWithTheNewHandsPoseAndTheSameOffset()
        {
            using (TestGame game = Game("[Wand Right]\nRotationX = 20\n[Sword Right]\nRotationX = 20\n[Shield Left]\nRotationX = 20\n[Bow Right]\nRotationX = 20\n"))
            {
                game.Seconds(1f);
                Transform avatar = T(game, "PlayerRigv3/Avatar");
                avatar.Find("Runemage").GetComponent<Runemage>().SwitchWeaponHand();
                avatar.Find("Archer").GetComponent<Archer>().SwitchWeaponHand();
                avatar.Find("Swordboard").GetComponent<Swordboard>().SwitchWeaponHand();
                // Switching all three classes moves wand, bow and sword to the left controller and
                // the shield to the right one.
                game.Frames(1);
                avatar.Find("Runemage").GetComponent<Runemage>().castPreparedSpell();
                game.Frames(1);
                // One frame after the cast the wand still holds the bare left-hand pose; a frame
                // later each weapon carries its offset on the new hand's pose.
                Same(NativeLeft, T(game, Left + "/Wand").localRotation);
                game.Frames(1);
                Action<Quaternion> moved = offset =>
                {
                    foreach (string weapon in new[] { "/Wand", "/Bow", "/Sword" }) Same(NativeLeft * offset, T(game, Left + weapon).localRotation);
                    Same(NativeRight * offset, T(game, Right + "/Shield").localRotation);
                };
                moved(X20);
                game.Player.InitMenu();
                Click(game, "Reset All");
                moved(Quaternion.identity);
            }
        }

        [Fact]
        public void BowGoesNativeWhileNockedAndTheHudPivotsWithIt()
        {
            using (TestGame game = Game("[Bow Right]\nRotationX = 20\n[Logging]\nVerbose = true\n", "Archer"))
            {
                Transform bow = T(game, Right + "/Bow"), hud = T(game, "PlayerRigv3/Avatar/PlayerHud"), rating = T(game, Right + "/ShotRating");
                Vector3 hudHome = hud.position, ratingHome = rating.position;
                Archer archer = game.Find("PlayerRigv3/Avatar/Archer").GetComponent<Archer>();
                game.Seconds(1f);
                Same(NativeRight * X20, bow.localRotation);
                // The HUD turns with the bow's offset: its rotation is the bow's world rotation
                // with NativeRight undone, and the shot rating leaves its start position too.
                Same(bow.rotation * Quaternion.Inverse(NativeRight), hud.rotation);
                Assert.NotEqual(ratingHome, rating.position);

                // With an arrow nocked the bow returns to its native pose within a frame and the
                // HUD to its start position.
                archer.arrowNotched = true;
                game.Frames(1);
                Same(NativeRight, bow.localRotation);
                Near(hudHome, hud.position);
                game.Player.InitMenu();
                Click(game, "Bow", "Start Calibration");
                // Verbose logging is on in this config, so the absent line shows calibration of
                // the bow did not start while nocked.
                Assert.DoesNotContain("calibration started for Bow", game.Log);

                archer.arrowNotched = false;
                game.Frames(1);
                Same(NativeRight * X20, bow.localRotation);
                // An inactive bow sends both the HUD and the shot rating back to where they
                // started.
                bow.gameObject.SetActive(false);
                game.Frames(1);
                Near(hudHome, hud.position);
                Near(ratingHome, rating.position);
            }
        }
    }
}
