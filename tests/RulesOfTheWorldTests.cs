using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CyveNix.Tests
{
    // Jobs 19-22 and 24 through the host: magic, creatures, farmland/tames/skills/food, the skill
    // guard and recycling, each with the settings written before the start as a user writes them.
    public class RulesOfTheWorldTests
    {

        static HostRun Start(string cfg, params string[] args) { return new HostRun().Settings(cfg).Start(args); }

        static int Count(string text, string what) { return Regex.Matches(text, Regex.Escape(what)).Count; }

        // Job 19: an exact name wins over a pattern, armor is scaled by its override, and an
        // item taken off the list gets its factory value back as soon as the file changes.
        [Fact]
        public void MagicOverridesApplyAndLeaveLive()
        {
            using (HostRun host = Start("[Magic]\nOverrides = ArmorBronzeChest:2, Staff*:1.5, StaffFireball:0.5\n"))
            {
                host.Type("tooltip StaffFireball", "tooltip ArmorBronzeChest", "tooltip AxeBronze");
                string before = host.WaitFor("Damage: 22");
                Assert.Contains("Damage: 35", before);   // 70 x 0.5, not x 1.5
                Assert.Contains("Armor: 16", before);
                string path = Path.Combine(host.Root, HostRun.Cfg);
                File.WriteAllText(path, File.ReadAllText(path).Replace("Overrides = ArmorBronzeChest:2, Staff*:1.5, StaffFireball:0.5", "Overrides = "));
                host.WaitFor("(config reloaded)");
                host.Type("tooltip StaffFireball", "tooltip ArmorBronzeChest");
                string log = host.WaitFor("Armor: 8");
                Assert.Contains("Damage: 56", log);      // back to DamageMultiplier 0.8
                Assert.Contains("Armor: 8", log);
            }
        }

        // Job 20: a listed creature closes in and pinches, more with stars (13 at one star is
        // survived, 26 at five stars kills), and a creature's multiplier scales its hits
        // (20 x 1.3 kills a full-health player).
        [Fact]
        public void CreaturesHuntPinchAndScale()
        {
            using (HostRun host = Start("[Creatures]\nAggressive = Boar:20:10:100,Skeleton:13:10:100\nDamage = Boar:1.3\n"))
            {
                host.Type("devcommands", "spawn Skeleton 1", "wait 100", "die", "spawn Skeleton 5", "wait 100", "spawn Boar 1", "wait 100", "raiseskill Run 0");
                string log = host.Quit();
                int die = log.IndexOf("> die");
                Assert.DoesNotContain("You died", log.Substring(0, die));
                Assert.Equal(3, Count(log, "You died"));
            }
        }

        // Job 21: seasons (first match wins, the greenhouse lifts the rule), fertilizer by
        // wildcard, the seed tooltip, the tame cap by boss keys, the experience curve between
        // its points, the death skill loss, a food override and the fertilizer recipe's Ranching gate.
        [Fact]
        public void FarmlandTamesSkillsAndFood()
        {
            string cfg = "[Farmland]\nFertilizerCrops = Turnip*\nPlantingSeasons = Default=Spring;CarrotSeeds=Fall;Turnip*=Winter;TurnipSeeds=Spring\n" +
                "[Skills]\nDeathSkillLossMultiplier = 0.4\n[Food]\nOverrides = Raspberry:50/-/-/-/-\n";
            using (HostRun host = Start(cfg, "-othermods"))
            {
                host.Type("devcommands", "give CarrotSeeds 1", "build sapling_carrot", "give TurnipSeeds 1", "build sapling_turnip",
                    "growlamp", "build sapling_turnip", "give VP_Fertilizer 1", "build sapling_turnip", "tooltip TurnipSeeds", "tooltip Raspberry",
                    "spawn Boar 4", "tame", "setkey defeated_eikthyr", "spawn Neck 9", "tame",
                    "raiseskill Swords 20", "raiseskill Swords 20", "raiseskill Swords 10", "raiseskill Swords 10", "die",
                    "give LeatherScraps 2", "give BoneFragments 2", "give Resin 1", "use piece_workbench", "craft VP_Fertilizer");
                string log = host.Quit();
                Assert.Contains("can only be planted in Fall (it is Spring)", log);
                Assert.Contains("can only be planted in Winter (it is Spring)", log);
                Assert.Contains("Fertilizer 0/1", log);
                Assert.Equal(1, Count(log, "Placed Turnip seedling"));
                Assert.Contains("Plant in: Winter\nNeeds Fertilizer to plant", log.Replace("\r", ""));
                Assert.Contains("Health: 50  Stamina: 20", log);
                Assert.Contains("Tamed Boar, level 2", log);          // start: 1 star
                Assert.Contains("Tamed Neck, level 3", log);          // Eikthyr down: 2 stars
                Assert.Contains("Swords level 47.5", log);            // 40 + 10 x 0.75
                Assert.Contains("Swords level 54.25", log);           // 47.5 + 10 x 0.675 (between 40 and 60)
                Assert.Contains("Skills lowered by 10%", log);        // 25% x 0.4
                Assert.Contains("Needs the Rancher at level 25", log);
                Assert.DoesNotContain("Crafted Fertilizer", log);
            }
        }

        // Job 22: snapshots, the warning on a large drop, the listing, and restore only with
        // devcommands.
        [Fact]
        public void SkillGuardWarnsListsAndRestores()
        {
            using (HostRun host = Start("[Skills]\nDeathSkillLossMultiplier = 1\n"))
            {
                host.Type("devcommands", "raiseskill Swords 50", "vp_skills now", "die", "vp_skills now", "vp_skills",
                    "devcommands", "vp_skills restore 1", "devcommands", "vp_skills restore 1", "raiseskill Swords 0");
                string log = host.Quit();
                Assert.Contains("skill guard: large drop since", log);
                Assert.Matches("0: .* UTC - Swords 38", log);
                Assert.Matches("1: .* UTC - Swords 50", log);
                Assert.Contains("vp_skills restore needs devcommands.", log);
                Assert.Contains("vp_skills: restored 1 skills", log);
                Assert.Equal(2, Count(log, "Swords level 50"));
            }
        }

        // Job 24: with Recycle N Reclaim and Blacksmithing present, gear made of a material that
        // can't pass a portal is refused, other gear recycles into a full bag (what fits goes in,
        // the rest to the ground, Blacksmithing's postfix spared the null), and nothing recycles far out.
        [Fact]
        public void RecyclingKeepsItsRules()
        {
            using (HostRun host = Start("", "-othermods"))
            {
                host.Type("devcommands", "give AxeBronze 1", "recycle AxeBronze", "give Stone 1450", "give Wood 1", "give Hammer", "recycle Hammer",
                    "craft Hammer", "give Hammer", "goto 3000 2000", "recycle Hammer");
                string log = host.Quit();
                Assert.Contains("Blacksmithing AddItem null guard hooked", log);
                Assert.Contains("Cannot recycle Bronze axe: Made with Bronze, which cannot pass a portal", log);
                Assert.Equal(1, Count(log, "Recycled Hammer into Wood x3, Stone x2"));
                Assert.Contains("No room for Stone x2: dropped on the ground.", log);
                Assert.Contains("Wood 4/3\nStone 1450/2", log.Replace("\r", ""));
                Assert.DoesNotContain("Exception", log);
                Assert.Contains("Recycling only works within 3500 m of the world centre.", log);
            }
        }
    }
}
