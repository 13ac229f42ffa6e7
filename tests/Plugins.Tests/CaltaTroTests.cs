/*
 * Warrior Collision Cleanup as the game runs it: monsters, the Warrior's collision boxes, walls and
 * grid cells built in the scene, the client connected to the plugin's server, frames and fixed
 * steps run, and the result read from the boxes, the grid's answer and the log.
 */
using MagicalActual;
using UnityEngine;
using Xunit;

namespace Plugins.Tests
{
    public class CaltaTroTests
    {
        /// <summary>
        /// Host and port must both match this address: the first theory's rows that change only the
        /// host or only the port expect the box to stay.
        /// </summary>
        private const string Server = "api.community.example:3000";

        /// <summary>
        /// Verbose logging comes first so the tests can read the plugin's "Removed Warrior box"
        /// lines; a test's own config is appended after it.
        /// </summary>
        private static TestGame Game(string config = "", string playerClass = "Runemage")
        {
            TestGame game = new TestGame();
            game.Config("tordatro.warriorcleanup", "[Logging]\nVerbose = true\n" + config);
            return game.Start(playerClass);
        }

        /// <summary>
        /// Every test object carries a BoxCollider, because Retired checks the box's collider and
        /// the grid test needs occupants with colliders.
        /// </summary>
        private static GameObject Thing(string name, Vector3 at)
        {
            GameObject thing = new GameObject(name);
            thing.transform.position = at;
            thing.AddComponent<BoxCollider>();
            return thing;
        }

        private static Monster Mob(string name, Vector3 at)
        {
            return Thing(name, at).AddComponent<Monster>();
        }

        /// <summary>
        /// With assign false only the field is set and AssignMonster is skipped; in the second test
        /// such boxes are cleared only by the FixedUpdate or periodic-sweep paths, going by the log
        /// lines it expects.
        /// </summary>
        private static WarriorCollisionBox Box(Monster target, bool assign = true)
        {
            WarriorCollisionBox box = Thing("Box", Vector3.zero).AddComponent<WarriorCollisionBox>();
            if (assign) box.AssignMonster(target);
            else box.targetMonster = target;
            return box;
        }

        /// <summary>
        /// A box counts as retired only when the component, its collider and its target are all
        /// cleared; any one left set fails the check.
        /// </summary>
        private static bool Retired(WarriorCollisionBox box)
        {
            return !box.enabled && !box.GetComponent<BoxCollider>().enabled && box.targetMonster == null;
        }

        [Theory]
        [InlineData("other.example:3000", "", false)]
        [InlineData("api.community.example:4000", "", false)]
        [InlineData(Server, "[Cleanup]\nEnabled = false\n", false)]
        [InlineData(Server, "", true)]
        public void DeadMonsterBoxIsRetiredOnlyOnTheEnabledServer(string address, string config, bool retired)
        {
            using (TestGame game = Game(config))
            {
                Monster goblin = Mob("Goblin", new Vector3(10f, 0f, 0f));
                WarriorCollisionBox box = Box(goblin);
                // The box is assigned before the client connects, and on the enabled server it is
                // still retired, so boxes made before the connection are covered.
                game.Connect(address);
                goblin.Die();
                game.Seconds(0.2f);
                Assert.Equal(retired, Retired(box));
            }
        }

        [Fact]
        public void DeadMonstersBoxesAreRetiredByEveryPathAndOrphansDestroyed()
        {
            using (TestGame game = Game())
            {
                game.Connect(Server);
                Monster[] mobs = new Monster[6];
                for (int i = 0; i < mobs.Length; i++) mobs[i] = Mob("Mob" + i, new Vector3(10f * i, 0f, 20f));
                // Each index takes one path: 0 dies by event, 1 has its monster disabled, 2 is
                // unassigned and drops to zero hit points, 3's box is inactive when its monster is
                // flagged dead, 4 is unassigned, inactive and at zero hit points, and 5 stays
                // alive as the control.
                WarriorCollisionBox[] boxes = { Box(mobs[0]), Box(mobs[1]), Box(mobs[2], false), Box(mobs[3]), Box(mobs[4], false), Box(mobs[5]) };
                boxes[3].gameObject.SetActive(false);
                // A box with no target is expected to be destroyed within the twelve frames, so it
                // then compares equal to null.
                WarriorCollisionBox orphan = Box(null);
                game.Frames(12);
                Assert.True(orphan == null);
                // No box is retired while every monster lives, not even boxes[3], whose object is
                // inactive.
                Assert.DoesNotContain(boxes, Retired);

                mobs[0].Die();
                // The death event and the disabling are checked straight after the call with no
                // frames run, so these two paths act at once.
                Assert.Contains("Removed Warrior box (MonsterDeath event): Mob0", game.Log);
                mobs[1].gameObject.SetActive(false);
                Assert.Contains("Removed Warrior box (monster disabled): Mob1", game.Log);
                mobs[2].hitPoints = 0;
                mobs[3].isDead = true;
                boxes[4].gameObject.SetActive(false);
                mobs[4].hitPoints = 0;
                // The other three are found only by polling, so play runs before their log lines
                // are checked.
                game.Seconds(0.2f);
                Assert.Contains("Removed Warrior box (FixedUpdate): Mob2", game.Log);
                Assert.Contains("Removed Warrior box (periodic sweep): Mob3", game.Log);
                Assert.Contains("Removed Warrior box (periodic sweep): Mob4", game.Log);
                Assert.All(new[] { boxes[0], boxes[1], boxes[2], boxes[3], boxes[4] }, box => Assert.True(Retired(box)));
                Assert.True(boxes[5].enabled && boxes[5].targetMonster == mobs[5]);
            }
        }

        /// <summary>
        /// With the default config Town and GTArena10 retire the player's box; turning
        /// SuppressPlayerBoxesOutsidePvP off keeps it in Town, a null zone keeps it, and GTArena1
        /// and GTArena1-2 count as PvP while GTArena10 does not, so matching the prefix GTArena1
        /// alone would fail the last row.
        /// </summary>
        [Theory]
        [InlineData("Town", "", true)]
        [InlineData("Town", "[PvP]\nSuppressPlayerBoxesOutsidePvP = false\n", false)]
        [InlineData(null, "", false)]
        [InlineData("GTArena1", "", false)]
        [InlineData("GTArena1-2", "", false)]
        [InlineData("GTArena10", "", true)]
        public void PlayerBoxIsRetiredOnlyInAKnownZoneOutsidePvP(string zone, string config, bool retired)
        {
            using (TestGame game = Game(config))
            {
                OrbusNetManager.Instance.currentZoneName = zone;
                game.Connect(Server);
                // The target is the Monster on the local player's avatar, which makes this a
                // player box.
                WarriorCollisionBox box = Box(game.Player.myPlayerAvatar.GetComponent<Monster>());
                game.Seconds(0.5f);
                Assert.Equal(retired, Retired(box));
            }
        }

        [Fact]
        public void ZoneIsReadAfreshOnReconnect()
        {
            using (TestGame game = Game())
            {
                Monster player = game.Player.myPlayerAvatar.GetComponent<Monster>();
                OrbusNetManager.Instance.currentZoneName = "Town";
                game.Connect(Server);
                WarriorCollisionBox first = Box(player);
                game.Frames(2);
                Assert.True(Retired(first));
                // Moving to an arena and reconnecting must replace the Town reading from the first
                // connection, so the new box survives.
                OrbusNetManager.Instance.currentZoneName = "GTArena1";
                game.Connect(Server);
                WarriorCollisionBox box = Box(player);
                game.Frames(3);
                Assert.False(Retired(box));
            }
        }

        /// <summary>
        /// A cell is valid only for a Swordboard on the server when what blocks it is an NPC or a
        /// Warrior box; a player, though also a Monster, or a wall left out of the ignore list
        /// keeps it invalid.
        /// </summary>
        [Theory]
        [InlineData("Swordboard", Server, "npc", true)]
        [InlineData("Swordboard", Server, "box", true)]
        [InlineData("Swordboard", Server, "npc,wall", false)]
        [InlineData("Swordboard", Server, "player", false)]
        [InlineData("Swordboard", Server, "ignoredwall", true)]
        [InlineData("Swordboard", Server, "ignoredwall,npc", true)]
        [InlineData("Runemage", Server, "npc", false)]
        [InlineData("Swordboard", "other.example:3000", "npc", false)]
        public void WarriorWalksThroughCellsBlockedOnlyByNpcsOrBoxes(string playerClass, string address, string occupants, bool valid)
        {
            using (TestGame game = Game("", playerClass))
            {
                game.Connect(address);
                Vector3 at = new Vector3(0f, 1f, 50f);
                TerrainGrid grid = new GameObject("Grid").AddComponent<TerrainGrid>();
                GridCell cell = new GridCell { cellObject = new GameObject("Cell") };
                cell.cellObject.layer = 8;
                cell.cellObject.transform.position = new Vector3(0f, 0f, 50f);
                cell.collider = cell.cellObject.AddComponent<BoxCollider>();
                if (occupants.Contains("npc")) Mob("Npc", at);
                if (occupants.Contains("box")) Thing("Box", at).AddComponent<WarriorCollisionBox>();
                // The player is a Monster too, so only its PlayerAvatar sets it apart from the NPC
                // row.
                if (occupants.Contains("player")) Thing("Player", at).AddComponent<PlayerAvatar>().gameObject.AddComponent<Monster>();
                // "ignoredwall" also contains "wall", so both wall rows put the wall in slot 0;
                // only the count set next decides whether that slot is read.
                if (occupants.Contains("wall")) grid.ignoreEnemyCols[0] = Thing("Wall", at).GetComponent<BoxCollider>();
                // With the count at zero, as in the npc,wall row, the wall in slot 0 is not
                // ignored and the cell is invalid even with an NPC there.
                grid.numIgnoreEnemyCols = occupants.Contains("ignoredwall") ? 1 : 0;
                Assert.Equal(valid, grid.IsCellValid(cell));
            }
        }
    }
}
