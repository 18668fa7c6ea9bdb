using System.IO;
using Xunit;

namespace CyveNix.Tests
{
    // Jobs 13 and 11 through the host, on the plugin's own content and the small world's tools.
    public class ContentTests
    {
        // Job 13: a supply material is a copy of its base item (Coal) with its own shared data,
        // found by name in ObjectDB; the supply icons load; the plugin's tooltip line shows.
        [Fact]
        public void OwnItemsAreClonesWithTheirOwnDataAndTooltipLinesShow()
        {
            using (HostRun host = new HostRun().Start())
            {
                host.Type("devcommands", "tooltip VP_MiningT1", "tooltip Coal", "give VP_MiningT1 1", "tooltip CarrotSeeds");
                host.WaitFor("Plant in:");
                string log = host.Quit().Replace("\r", "");
                Assert.Contains("> tooltip VP_MiningT1\nBlack Forest tier material.", log);
                Assert.Contains("Only a miner of that tier can make it.\nWeight: 0.3\n", log);
                Assert.Contains("> tooltip Coal\nCoal.\nWeight: 0.5\n", log);
                Assert.DoesNotContain("No such item", log);
                Assert.Contains("Carrot seeds.\nWeight: 0.5\nPlant in: Spring, Summer, Fall", log);
                Assert.DoesNotContain("tool art: missing", log);
            }
        }

        // Job 11: settings written before the start: a piece gated to Building leaves the vanilla
        // Hammer at boot, and the extra tool named (the Cultivator) can no longer be crafted.
        [Fact]
        public void BuildingPiecesLeaveTheHammerAndExtraToolsAreRetired()
        {
            using (HostRun host = new HostRun())
            {
                host.Settings(
                    "[Tier Gates]\nOverrides = VP_TannerRack=Building:10\n\n[Builder Hammers]\nExtraTools = Cultivator\n");
                host.Start().Type("devcommands", "pieces Hammer", "use forge", "give Copper 5", "give Wood 5", "craft Cultivator");
                string log = host.WaitFor("Recipe: Cultivator");
                log = host.Quit();
                Assert.Contains("builder hammers: 1 Builder pieces on the Builder hammers (1 taken off the vanilla Hammer;", log);
                Assert.Contains("1 extra tool recipe(s) switched off.", log);
                Assert.Contains("piece VP_SmithBench", log);
                Assert.DoesNotContain("piece VP_TannerRack", log);
                Assert.Contains("Using Forge", log);
                Assert.Contains("Missing requirements", log);
                Assert.DoesNotContain("Crafted Cultivator", log);
            }
        }
    }
}
