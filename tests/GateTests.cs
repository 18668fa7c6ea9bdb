using System.IO;
using Xunit;

namespace CyveNix.Tests
{
    // Jobs 7, 8, 10-13 and 15-18 through the host: a modded item and pieces come from the game
    // stand-in's "clone" cheat (a copy added after boot, as another mod adds it).
    public class GateTests
    {

        // Writes one setting into the saved file; the plugin reads the file again when it changes.
        static void Set(HostRun host, string key, string value)
        {
            string path = Path.Combine(host.Root, HostRun.Cfg);
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " = ")) lines[i] = key + " = " + value;
            File.WriteAllLines(path, lines);
            File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow.AddSeconds(5));
        }

        // Job 7: a modded axe, wall, ship and station are refused below their level, the recipe text
        // and the piece info say what is needed; a settings change rebuilds the gates.
        [Fact]
        public void TierGatesRefuseBelowTheLevelAndFollowTheSettings()
        {
            using (HostRun host = new HostRun().Start())
            {
                host.Type("devcommands", "clone AxeBronze IronAxe Iron:10,Wood:2 forge", "craft IronAxe",
                    "clone woodwall MarbleWall BlackMarble:12,Wood:9", "build MarbleWall", "clone Raft Longship FineWood:30,Iron:10", "build Longship",
                    "use VP_SupplyBench", "/professions add Mining", "wait 5", "raiseskill Mining 30", "use VP_SupplyBench",
                    "give Copper 2", "give Coal 4", "give Resin 2", "craft VP_MiningT1");
                host.WaitFor("Crafted Copper Flux");
                Set(host, "TierLevels", "5,15,20,30,40,50,60,70");
                Set(host, "Overrides", "MarbleWall=open");
                host.Type("wait 150", "craft IronAxe", "build MarbleWall");
                string log = host.WaitFor("Piece: Wood wall.\nBlack marble 0/12\nWood 0/9\nMissing");
                host.Quit();
                Assert.Contains("Needs the Weaponsmith at level 35 (Swamp tier).</color>\nNot your profession: it stops at 20.", log);
                Assert.Contains("Needs the Builder at level 65 (Mistlands tier).", log);
                Assert.Contains("Needs the Sailor at level 35 (Swamp tier).", log);
                Assert.Contains("Only a Miner / Lumberjack / Farmer / Angler of level 10 can use this.", log);
                Assert.Contains("Using Supply bench", log);
                Assert.Contains("Crafted Copper Flux", log);
                Assert.Contains("Needs the Weaponsmith at level 20 (Swamp tier).", log);
                Assert.Contains("Piece: Wood wall.\nBlack marble 0/12\nWood 0/9\nMissing", log.Replace("\r", ""));
            }
        }

        // Job 8: a dedicated server writes the catalog of gated items and pieces at boot.
        [Fact]
        public void DedicatedServerWritesTheCatalog()
        {
            using (HostRun host = new HostRun().Start("-server"))
            {
                string log = host.WaitFor("catalog of");
                host.Quit();
                Assert.Contains("art not loaded", log);
                string catalog = host.File("BepInEx/config/CyveNix.catalog.txt");
                Assert.Contains("item\tMiner\t25\tVP_MiningT1\tperk\tVP_SupplyBench", catalog);
                Assert.Contains("piece\tBlacksmith\t10\tVP_SmithBench\tperk\t-", catalog);
            }
        }

        // Jobs 10 and 12: modded recipes leave the workbench for their bench; a tools.json dresses a tool.
        [Fact]
        public void BenchesTakeModdedRecipesAndToolsJsonDressesATool()
        {
            using (HostRun host = new HostRun())
            {
                Directory.CreateDirectory(Path.Combine(host.Root, "BepInEx/plugins/tools"));
                File.WriteAllText(Path.Combine(host.Root, "BepInEx/plugins/tools/tools.json"),
                    "[{\"id\":\"hammer\",\"prefab\":\"Hammer\",\"obj\":\"benches/smith_bench/smith_bench.obj\",\"albedo\":\"benches/smith_bench/smith_bench.png\",\"icon\":\"benches/smith_bench/smith_bench_icon.png\"}]");
                host.Start().Type("devcommands", "give Copper 2", "give Coal 4", "give Resin 2", "use piece_workbench", "craft VP_MiningT1");
                string log = host.WaitFor("Missing requirements");
                host.Quit();
                Assert.Contains("Supply <- piece_workbench 34", log);
                Assert.Contains("tool art: 1 tool(s) dressed", log);
                Assert.Contains("Missing requirements", log);
            }
        }

        // Jobs 15-18, settings applied live: removed recipes, bait amount, supply materials, build menu names.
        [Fact]
        public void SettingsFileChangesApplyLive()
        {
            using (HostRun host = new HostRun().Start())
            {
                host.Type("devcommands", "clone AxeBronze IronAxe Iron:10,Wood:2 forge", "pieces Hammer", "wait 5");
                host.WaitFor("piece Karve");
                Set(host, "RemovedRecipes", "Hoe");
                Set(host, "Amount", "5");
                Set(host, "PerCraft", "2");
                Set(host, "Names", "woodwall=Plank Wall");
                host.Type("wait 150", "use piece_workbench", "give Wood 5", "give Stone 2", "craft Hoe", "craft IronAxe", "pieces Hammer");
                host.WaitFor("Bog Iron Flux 0/2");
                Set(host, "RemovedRecipes", "");
                host.Type("wait 150", "craft Hoe");
                string log = host.Quit();
                Assert.Contains("bait: DraravoBaitMeadows hooks Fish1 at 50%.", log);
                Assert.Contains("removed recipes: 1 switched off (Hoe).", log);
                Assert.Contains("removed recipes: 1 switched back on.", log);   // off the list, the Hoe is made again
                Assert.Contains("Crafted Hoe", log);
                Assert.Contains("bait: 2 recipes set to 5 per craft.", log);
                Assert.Contains("supply: tier materials needed by 1 modded recipes", log);
                Assert.Contains("Bog Iron Flux 0/2", log);
                Assert.Contains("piece woodwall 'Plank Wall'", log);   // a SettingChanged-only listener hears the file
            }
        }

        // Job 16: the build menu sorts by tier and hides gated pieces beyond the next tier.
        [Fact]
        public void BuildMenuHidesPiecesBeyondTheNextTier()
        {
            using (HostRun host = new HostRun().Start())
            {
                host.Type("devcommands", "clone woodwall MarbleWall BlackMarble:12,Wood:9", "clone woodwall PlankWall Wood:12", "pieces Hammer");
                string log = host.WaitFor("piece Karve");
                host.Quit();
                Assert.Contains("sorted by material tier", log);
                Assert.Contains("piece PlankWall", log);
                Assert.DoesNotContain("piece MarbleWall", log);
            }
        }
    }
}
