/*
 * Warrior Swing through the game as it runs: the loader creates the plugin, the client connects,
 * frames run while the sword hand moves across real milliseconds, and the Swordboard reports the
 * swing its own detection found, corrected or not by the plugin.
 */
using System;
using System.Threading;
using ExtUI;
using MagicalActual;
using UnityEngine;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// Frames run with real Thread.Sleep gaps, so the plugin sees genuine millisecond intervals
    /// between hand samples.
    /// </summary>
    public class QuaroVikTests
    {
        private const string Guid = "tordatro.warriorswing";

        /// <summary>
        /// Finds the board under the avatar, including inactive children, after starting as the
        /// Swordboard class.
        /// </summary>
        private static Swordboard Board(TestGame game, string config, string address)
        {
            game.Config(Guid, config);
            game.Start("Swordboard");
            game.Connect(address);
            return game.Player.myPlayerAvatar.GetComponentInChildren<Swordboard>(true);
        }

        /// <summary>
        /// Offsets are added to the resting position (0.25, 1.2, 0.3), and each frame is followed
        /// by sleepMs of real time.
        /// </summary>
        private static void Move(Swordboard board, float x, float y, int frames, int sleepMs)
        {
            board.primaryController.transform.localPosition = new Vector3(0.25f + x, 1.2f + y, 0.3f);
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Step();
                Thread.Sleep(sleepMs);
            }
        }

        /// <summary>
        /// Holds the hand still for eight frames 20 ms apart, then runs before and sets the board's
        /// own detected direction. It then moves by (x, y) in a single frame and returns the
        /// direction the board reports after any correction.
        /// </summary>
        private static int Swing(Swordboard board, int reported, float x, float y, Action before = null)
        {
            Move(board, 0f, 0f, 8, 20);
            if (before != null) before();
            board.detectedSwing = reported;
            Move(board, x, y, 1, 0);
            return board.reportedDirection;
        }

        [Theory]
        [InlineData("other.example:3000", true, 0)]
        [InlineData("mod.tordatro.example:3001", true, 0)]
        [InlineData(TestGame.TordaTro, false, 0)]
        [InlineData(TestGame.TordaTro, true, 2)]
        public void CorrectsOnlyOnItsServerWhileEnabled(string address, bool enabled, int expected)
        {
            using (TestGame game = new TestGame())
            {
                // bool.ToString writes True or False. A rise reported as 0 becomes 2 only on the
                // plugin's host and port with Enabled true.
                Swordboard board = Board(game, "[General]\nEnabled = " + enabled + "\n", address);
                Assert.Equal(expected, Swing(board, 0, 0.05f, 0.25f));
            }
        }

        [Fact]
        public void RiseIsLoggedAsUpAndEachDropForgetsTheHand()
        {
            using (TestGame game = new TestGame())
            {
                // A rise of 0.25 reported as 0 comes out as 2, and the log shows both movement
                // components to three decimals.
                Swordboard board = Board(game, "[Logging]\nLogEveryReportedSwing = true\n", TestGame.TordaTro);
                Assert.Equal(2, Swing(board, 0, 0.05f, 0.25f));
                Assert.Contains("WarriorSwing Client: 0 | Final: 2 horizontal=0.050 vertical=0.250", game.Log);

                // Switching hands twice, disabling and re-arming the primary weapon, or connecting
                // again each clear the hand's history. The next swing then stays 0 and is logged
                // with movement unavailable.
                Action[] drops =
                {
                    () => { board.SwitchWeaponHand(); board.SwitchWeaponHand(); },
                    () => { board.DisablePrimaryWeapon(); board.primaryActive = true; board.sword.SetActive(true); },
                    () => InterfaceAPI.ConnectToServer(TestGame.TordaTro)
                };
                foreach (Action drop in drops) Assert.Equal(0, Swing(board, 0, 0.05f, 0.25f, drop));
                Assert.Contains("WarriorSwing Client: 0 | Final: 0 movement=unavailable", game.Log);
            }
        }

        // dip: the hand drops this far ~60 ms before the swing (the peak rule); pauseMs: no frames
        // run for that long before it, so the history holds nothing 60..220 ms old.
        [Theory]
        [InlineData(0, 0.05f, 0.25f, 0f, 0, 2)]
        [InlineData(1, -0.2f, 0.06f, 0.06f, 0, 2)]
        [InlineData(1, 0.25f, 0f, 0f, 0, 0)]
        [InlineData(0, -0.25f, 0f, 0f, 0, 1)]
        [InlineData(0, 0.05f, 0.25f, 0f, 320, 0)]
        [InlineData(2, -0.25f, 0f, 0f, 0, 2)]
        [InlineData(3, 0.25f, 0f, 0f, 0, 3)]
        public void SwingFollowsTheHandsMovement(int reported, float x, float y, float dip, int pauseMs, int expected)
        {
            // A rise turns 0 into 2, and a move left and up after a dip turns 1 into 2. A move
            // right turns 1 into 0, and a move left turns 0 into 1. After a 320 ms pause a rise
            // leaves 0. A reported 2 stays for a left move and 3 for a right one.
            using (TestGame game = new TestGame())
            {
                Swordboard board = Board(game, "", TestGame.TordaTro);
                Action before = delegate
                {
                    // The 62 ms sleep after the dip frame makes that sample about 60 ms old when
                    // the swing frame runs.
                    if (dip > 0f) Move(board, 0f, -dip, 1, 62);
                    Thread.Sleep(pauseMs);
                };
                Assert.Equal(expected, Swing(board, reported, x, y, before));
            }
        }
    }
}
