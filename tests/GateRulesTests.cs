using System.IO;
using Xunit;

namespace CyveNix.Tests
{
    // The rules the tier gates rest on, through the host with settings saved before the start.
    public class GateRulesTests
    {
        // Six tier levels get 10 in front and 85 behind; ExtraMaterialTiers raises a material but never
        // lowers a built-in one; an unlisted material takes the tier of its recipe; a sail station makes
        // its modded recipes the Sailor's; a station rule matches the whole name with '*'; every
        // profession allowed (MaxProfessions 12) still leaves each gate in force.
        [Fact]
        public void TiersOverridesAndStationRules()
        {
            using (HostRun host = new HostRun())
            {
                host.Settings(
                    "[Tier Gates]\nTierLevels = 20,30,40,50,60,70\nExtraMaterialTiers = 0:Iron|3:Thistle\nSailStations = forge\nStationRules = piece_work*=Building:30;forge=Cooking:5\n[Professions]\nMaxProfessions = 12\n");
                host.Start().Type("devcommands", "clone AxeBronze ThistleAxe Thistle:1 piece_workbench", "craft ThistleAxe",
                    "clone Copper Alloy Silver:1 forge", "clone AxeBronze AlloyAxe Alloy:1 piece_workbench", "craft AlloyAxe",
                    "clone AxeBronze IronSpear Iron:1 forge", "craft IronSpear", "use piece_workbench", "use forge", "use piece_cauldron");
                string log = host.WaitFor("Using Cauldron");
                host.Quit();
                Assert.Contains("ExtraMaterialTiers can't lower built-in materials, ignored for Iron stays 2.", log);
                Assert.Contains("Recipe: Bronze axe.\nThistle 0/1\n\n<color=#ffb347>Needs the Weaponsmith at level 40 (Mountains tier).", log);
                Assert.Contains("Alloy 0/1\n\n<color=#ffb347>Needs the Weaponsmith at level 40 (Mountains tier).", log);
                Assert.Contains("Needs the Sailor at level 30 (Swamp tier).", log);
                Assert.Contains("Only a Builder of level 30 can use this.", log);
                Assert.Contains("Only a Cook of level 5 can use this.", log);
                Assert.Contains("Using Cauldron", log);
            }
        }
    }
}
