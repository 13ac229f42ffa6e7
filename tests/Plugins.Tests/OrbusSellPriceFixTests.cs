/*
 * Sell Price Fix: prices.csv beside the plugin's DLL applied while connected to the configured
 * server (default mod.gameserver.example:3000), the original prices back afterwards, and the
 * file's rules. A test that needs another file writes it there and puts the shipped one back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExtUI;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// prices.csv is shared on disk. The assembly runs tests one at a time, so a changed file is
    /// seen only by the test that wrote it.
    /// </summary>
    public class OrbusSellPriceFixTests
    {
        private const string Server = "mod.gameserver.example:3000";
        private static readonly string Csv = Path.Combine(Path.GetDirectoryName(typeof(OrbusSellPriceFix.Plugin).Assembly.Location), "prices.csv");

        /// <summary>
        /// Returns every item's sell price in id order, so the whole table can be compared at once.
        /// </summary>
        private static int[] Prices()
        {
            return InterfaceAPI.gameItems.OrderBy(p => p.Key).Select(p => p.Value.sellsfor).ToArray();
        }

        /// <summary>
        /// A null text deletes the file. The shipped bytes are written back in finally, even when
        /// the test fails.
        /// </summary>
        private static void WithPrices(string text, Action<TestGame> run)
        {
            byte[] shipped = File.ReadAllBytes(Csv);
            try
            {
                if (text == null) File.Delete(Csv);
                else File.WriteAllText(Csv, text);
                using (TestGame game = new TestGame().Start()) run(game);
            }
            finally
            {
                File.WriteAllBytes(Csv, shipped);
            }
        }

        [Fact]
        public void ShippedPricesApplyOnTheServerAndGoBackOnLeaveNewAttemptAndUnload()
        {
            using (TestGame game = new TestGame().Start())
            {
                int[] original = Prices();
                game.Connect("mod.gameserver.example:3001");
                Assert.Equal(original, Prices());
                game.Connect(Server);
                // The shipped prices in item id order; port 3001 and another host both leave the
                // originals in place.
                Assert.Equal(new[] { 120, 45, 42, 35, 18, 10, 90, 25, 5 }, Prices());
                game.Connect("other.example:3000");
                Assert.Equal(original, Prices());
                game.Connect(Server);
                // Leaving, connecting elsewhere and stopping the loader each restore the original
                // prices.
                InterfaceAPI.LeaveServer();
                Assert.Equal(original, Prices());
                game.Connect(Server);
                Chainloader.Stop();
                Assert.Equal(original, Prices());
            }
        }

        [Fact]
        public void HeaderBlankLinesCommentsAndByteOrderMarkAreAccepted()
        {
            // A byte order mark, a header row, a blank line, a # comment and spaces around fields
            // are all accepted; " 2,7 " sets item 2 to 7.
            WithPrices("\uFEFFid,sellsfor\n\n# sword\n 2,7 \n", game =>
            {
                game.Connect(Server);
                Assert.Equal(7, InterfaceAPI.gameItems[2].sellsfor);
            });
        }

        [Theory]
        [InlineData("2,7\n1,5,6", "CSV line 2")]
        [InlineData("2,7\n0,5", "CSV line 2")]
        [InlineData("2,7\n1,-5", "CSV line 2")]
        [InlineData("2,7\n2,8", "CSV line 2")]
        [InlineData("id,sellsfor\n# none\n", "No prices found")]
        [InlineData(null, "FileNotFoundException")]
        public void BadFileChangesNothingAndLogsWhy(string text, string why)
        {
            WithPrices(text, game =>
            {
                int[] original = Prices();
                game.Connect(Server);
                Assert.Equal(original, Prices());
                Assert.Contains("original prices retained", game.Log);
                Assert.Contains(why, game.Log);
            });
        }
    }
}
