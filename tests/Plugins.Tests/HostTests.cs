/*
 * Starts the game with its loader and expects six plugins loaded, each of the six listed ids
 * owning at least one Harmony patch, and the Warrior swing correction logging itself inactive on
 * another server and active on the TordaTro address.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Plugins.Tests
{
    public class HostTests
    {
        [Fact]
        public void SixPluginsLoadPatchAndActivateOnlyOnTheirServer()
        {
            using (TestGame game = new TestGame().Start())
            {
                Assert.Equal(6, Chainloader.Plugins.Count);
                // Owners of every patched method are gathered without repeats, so each id is
                // checked against the whole set.
                string[] owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToArray();
                foreach (string id in new[] { "tordatro.weaponadjustment", "tordatro.loadouts", "tordatro.warriorcleanup", "drararel.sellpricefix", "tordatro.warriorswing", "tordatro.laser" })
                    Assert.Contains(id, owners);

                game.Connect("other.example:3000");
                Assert.Contains("Connection is not verified TordaTro; Warrior swing correction inactive.", game.Log);
                game.Connect(TestGame.TordaTro);
                Assert.Contains("Verified TordaTro connection; Warrior swing correction active.", game.Log);
            }
        }
    }
}
