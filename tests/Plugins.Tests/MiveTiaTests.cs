/*
 * Loadouts (tordatro.loadouts) as the game runs it: the loader creates the six plugins, the client
 * connects, the player opens the menu and presses the panel's buttons, and the server stand-in
 * carries out the item moves asked for, or moves items itself as a server update would.
 * Starting gear: cap 0, vest 1, boots 2, ring 3, wand 4, sword 9; helm 30, bow 31, potion 32.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExtUI;
using LNF.Network;
using MagicalActual;
using UnityEngine;
using Xunit;

namespace Plugins.Tests
{
    public class MiveTiaTests
    {
        /// <summary>
        /// The plugin's id names its config file through ConfigPath. Because Xml takes that file's
        /// folder, the id also decides where the loadouts file is read and written.
        /// </summary>
        private const string Guid = "tordatro.loadouts";
        /// <summary>
        /// The menu script line the panel is placed against;
        /// ThePanelNeedsTheContainerAnchorExactlyOnce puts it into the menu text zero, one or two
        /// times.
        /// </summary>
        private const string Anchor = "document.getElementById(\"equipment-container\").innerHtml = html;";

        private static int Moves()
        {
            return LocalServer.Received.Count(m => m.Component == "PlayerCharacterComponent" && m.Id == (byte)ManageServ.MOVEITEM);
        }

        /// <summary>
        /// Returns the base item id in a slot, or 0 when the slot is empty. After a full restore,
        /// slots 0 to 5 read 4, 5, 6, 7, 1, 0 and slot 30 reads 8.
        /// </summary>
        private static int Slot(int slot)
        {
            InventoryItem item = InterfaceAPI.inventory[slot];
            return item == null ? 0 : item.baseItem.id;
        }

        private static string Xml(TestGame game)
        {
            return Path.Combine(Path.GetDirectoryName(game.ConfigPath(Guid)), "MiveTia.xml");
        }

        /// <summary>
        /// Builds a game connected to the plugin's server with Enabled on, runs half a second of
        /// frames and opens the menu. When saved is given, a loadout for character 7001 with class
        /// weapon id 1 is written before Start, and saved supplies everything after the opening
        /// loadout tag, so the caller decides whether the XML is closed.
        /// </summary>
        private static TestGame Started(string saved = null)
        {
            TestGame game = new TestGame();
            game.Config(Guid, "[General]\nEnabled = true\n");
            if (saved != null)
                File.WriteAllText(Xml(game), "<miveTia><loadout character='7001' weapon='id=1|rarity=0|attack=0|armor=0|affixes=[]'>" + saved);
            game.Start();
            game.Connect(TestGame.TordaTro);
            game.Seconds(0.5f);
            game.Player.InitMenu();
            return game;
        }

        /// <summary>
        /// The assertion makes the test fail at once if the panel has no working Save button.
        /// </summary>
        private static TestGame Saved()
        {
            TestGame game = Started();
            Assert.True(game.Player.ClickMenu("Save Loadout"));
            return game;
        }

        /// <summary>
        /// One entry for slot 0. Several entries with alternating ids make each entry find the
        /// other item in slot 0.
        /// </summary>
        private static string Entry(int id)
        {
            return "<item slot='0' signature='id=" + id + "|rarity=0|attack=0|armor=0|affixes=[]'/>";
        }

        [Theory]
        [InlineData("mod.tordatro.example:3000", "true", true)]
        [InlineData("mod.tordatro.example:3001", "true", false)]
        [InlineData("other.example:3000", "true", false)]
        [InlineData("mod.tordatro.example:3000", "false", false)]
        public void ActiveOnlyOnItsServerWithEnabledOn(string address, string enabled, bool active)
        {
            // Only the first row, with the right host, port 3000 and Enabled true, gets a Save
            // button that answers and writes the file. Port 3001, another host or Enabled false
            // leave both results false.
            using (TestGame game = new TestGame())
            {
                game.Config(Guid, "[General]\nEnabled = " + enabled + "\n");
                game.Start().Connect(address);
                game.Player.InitMenu();
                Assert.Equal(active, game.Player.ClickMenu("Save Loadout"));
                Assert.Equal(active, File.Exists(Xml(game)));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeavingOrConnectingAnewCancelsARestore(bool leave)
        {
            using (TestGame game = Saved())
            {
                LocalServer.MoveItem(0, 30);
                LocalServer.MoveItem(1, 33);
                LocalServer.Hold = true;
                game.Player.ClickMenu("Restore Loadout");
                if (leave) InterfaceAPI.LeaveServer();
                else game.Connect(TestGame.TordaTro);
                LocalServer.Hold = false;
                game.Seconds(3f);
                // Only the move already in flight was sent; lifting Hold afterwards brings no
                // further moves.
                Assert.Contains("Loadout restore ended: Disconnected", game.Log);
                Assert.Equal(1, Moves());
            }
        }

        [Fact]
        public void TheMenuGetsThePanelBesideTheWeaponsTabOnlyOnTheServer()
        {
            // Off the server, the menu text stays exactly as loaded and no receiver component is
            // added.
            using (TestGame game = new TestGame().Start())
            {
                game.Player.InitMenu();
                Assert.Equal(game.Player.playerMenuText.text, game.Player.menuHtml);
                Assert.Null(game.Player.GetComponent<MiveTia.LoadoutMenuReceiver>());
                game.Player.ClosePlayerMenu();
                game.Connect(TestGame.TordaTro);
                game.Player.InitMenu();
                // On the server, the panel appears beside the weapon tab, together with its
                // restore script function and the component that takes the panel's clicks.
                Assert.Contains("tordatro-weapon-tab", game.Player.menuHtml);
                Assert.Contains(">Restore Loadout<", game.Player.menuHtml);
                Assert.Contains("function pfLoadoutRestore(", game.Player.menuHtml);
                Assert.NotNull(game.Player.GetComponent<MiveTia.LoadoutMenuReceiver>());
            }
        }

        [Fact]
        public void SaveKeepsTheGearLessClassWeaponsAndIsReadAtTheNextStart()
        {
            using (TestGame game = Saved())
            {
                // The first save lists slots 0 to 3 in order and leaves out slot 4's class weapon.
                // That weapon is kept instead as the loadout's weapon attribute (id 1) under
                // character 7001, and the attributes are written with double quotes.
                string first = File.ReadAllText(Xml(game));
                Assert.Equal(new[] { "0", "1", "2", "3" }, Regex.Matches(first, "slot=\"(\\d+)\"").Select(m => m.Groups[1].Value));
                Assert.Contains("character=\"7001\" weapon=\"id=1|", first);
                LocalServer.MoveItem(0, 30);
                game.Player.ClickMenu("Save Loadout");
                // Saving again keeps the previous file byte for byte as MiveTia.xml.bak.
                Assert.Equal(first, File.ReadAllText(Xml(game) + ".bak"));
                // After the restart, two seconds on the server pass with no moves, so reading the
                // file at start does not restore by itself.
                game.Stop();
                game.Start().Connect(TestGame.TordaTro);
                game.Seconds(2f);
                Assert.Equal(0, Moves());
                game.Player.InitMenu();
                game.Player.ClickMenu("Restore Loadout");
                game.Seconds(0.5f);
                // Slot 0 reading 8 shows that the second save, taken with the slot 30 item in slot
                // 0, is the one that was loaded.
                Assert.Equal(8, Slot(0));
            }
        }

        [Fact]
        public void RestoreMovesEachItemBackFromTheBagOrAnotherSlot()
        {
            using (TestGame game = Saved())
            {
                LocalServer.MoveItem(0, 30);
                LocalServer.MoveItem(1, 5);
                game.Player.ClickMenu("Restore Loadout");
                // The first move is sent as soon as the button is clicked, before any frame runs.
                Assert.Equal(new byte[] { 30, 0, 1, 0, 0, 1, 0, 0 }, LocalServer.Received.Last().Payload);
                game.Seconds(0.5f);
                // Two moves bring both items back: one from slot 30 and one from slot 5.
                Assert.Equal(2, Moves());
                Assert.Equal(new[] { 4, 5, 6, 7, 1, 0 }, Enumerable.Range(0, 6).Select(Slot));
                Assert.Equal(8, Slot(30));
            }
        }

        [Fact]
        public void AMoveNeverConfirmedStopsTheRestoreAfterTwoAndAHalfSeconds()
        {
            using (TestGame game = Saved())
            {
                LocalServer.MoveItem(0, 30);
                LocalServer.MoveItem(1, 33);
                LocalServer.Hold = true;
                game.Player.ClickMenu("Restore Loadout");
                // Nothing is reported at 2.3 seconds, and the timeout for slot 0 has fired by 2.8
                // seconds, so the limit lies between the two.
                game.Seconds(2.3f);
                Assert.DoesNotContain("not confirmed", game.Log);
                game.Seconds(0.5f);
                Assert.Contains("Loadout move not confirmed by server at slot 0", game.Log);
                LocalServer.Hold = false;
                game.Seconds(1f);
                Assert.Equal(1, Moves());
            }
        }

        [Fact]
        public void RestoreStopsAtFortyEightMoves()
        {
            // Fifty properly closed entries for slot 0 alternate ids 8 and 4, so each finds the
            // other item there and asks for a move. The cap of 48 stops the restore two entries
            // short.
            string entries = string.Concat(Enumerable.Range(0, 50).Select(i => Entry(i % 2 == 0 ? 8 : 4)));
            using (TestGame game = Started(entries + "</loadout></miveTia>"))
            {
                game.Player.ClickMenu("Restore Loadout");
                // Twelve seconds gives all 48 moves time to be confirmed one after another.
                game.Seconds(12f);
                Assert.Contains("Move safety limit reached", game.Log);
                Assert.Equal(48, Moves());
            }
        }

        [Fact]
        public void AClassWeaponChangeStopsARestore()
        {
            using (TestGame game = Saved())
            {
                LocalServer.MoveItem(0, 30);
                LocalServer.MoveItem(1, 33);
                LocalServer.Hold = true;
                game.Player.ClickMenu("Restore Loadout");
                // While the first move is held, slot 4's class weapon is swapped with slot 31. The
                // restore stops on that change and sends nothing after the move in flight.
                LocalServer.MoveItem(4, 31);
                game.Seconds(0.3f);
                LocalServer.Hold = false;
                game.Seconds(2f);
                Assert.Contains("Class weapon changed mid-restore", game.Log);
                Assert.Equal(1, Moves());
            }
        }

        [Theory]
        [InlineData(false, 4)]
        [InlineData(true, 8)]
        public void AClassWeaponThatStaysRestoresItsLoadoutUnlessTheCharacterChanged(bool otherCharacter, int cap)
        {
            using (TestGame game = Saved())
            {
                // With otherCharacter set, the avatar id is 7002 when the class weapon first
                // leaves slot 4, and it is set back to 7001 before the weapon returns.
                if (otherCharacter) game.Player.myPlayerAvatar.playerDbId = 7002;
                game.Seconds(0.5f);
                LocalServer.MoveItem(4, 31);
                game.Seconds(1.5f);
                LocalServer.MoveItem(0, 30);
                game.Player.myPlayerAvatar.playerDbId = 7001;
                LocalServer.MoveItem(4, 31);
                game.Seconds(0.7f);
                // Nothing has moved 0.7 seconds after the weapon returns. 0.5 seconds later, slot
                // 0 holds the cap (4) again for the same character, but still the slot 30 item (8)
                // if the character id changed in between.
                Assert.Equal(0, Moves());
                game.Seconds(0.5f);
                Assert.Equal(cap, Slot(0));
            }
        }

        [Theory]
        [InlineData(30, 33, 0)]
        [InlineData(5, 6, 0)]
        [InlineData(30, 5, 1)]
        public void AnAmbiguousSourceIsSkipped(int first, int second, int moves)
        {
            using (TestGame game = Saved())
            {
                // The cap leaves slot 0 for slot first, and a second item with id 4 is put in slot
                // second. Copies in slots 30 and 33, or in 5 and 6, give no move. Copies in 30 and
                // 5 still give one move.
                LocalServer.MoveItem(0, first);
                InterfaceAPI.inventory[second] = PlayerRig.Item(4);
                game.Player.ClickMenu("Restore Loadout");
                game.Seconds(0.5f);
                Assert.Equal(moves, Moves());
            }
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void ThePanelNeedsTheContainerAnchorExactlyOnce(int anchors, bool panel)
        {
            using (TestGame game = new TestGame().Start())
            {
                // Replaces the anchor with itself repeated anchors times, so 0 removes it and 2
                // doubles it, before the plugins see the text.
                string text = game.Player.playerMenuText.text.Replace(Anchor, string.Join("\n", Enumerable.Repeat(Anchor, anchors)));
                game.Player.playerMenuText = new TextAsset(text);
                game.Connect(TestGame.TordaTro);
                game.Player.InitMenu();
                Assert.Contains("tordatro-weapon-tab", game.Player.menuHtml);
                // The weapon tab appears in every case, but Save answers only when the anchor
                // occurs exactly once.
                Assert.Equal(panel, game.Player.ClickMenu("Save Loadout"));
            }
        }

        [Fact]
        public void ADamagedSaveFileIsReportedAndLeftAsItIs()
        {
            // The file gets one entry and no closing tags, so the XML is not well formed.
            using (TestGame game = Started(Entry(4)))
            {
                LocalServer.MoveItem(0, 30);
                game.Player.ClickMenu("Restore Loadout");
                game.Seconds(0.5f);
                // The read failure is logged, nothing is moved, and the file still ends with the
                // same entry.
                Assert.Contains("Could not read loadouts; existing file untouched", game.Log);
                Assert.Equal(0, Moves());
                Assert.EndsWith(Entry(4), File.ReadAllText(Xml(game)));
            }
        }
    }
}
