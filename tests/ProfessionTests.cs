/*
 * Runs the professions mod end to end the way a player would. Most tests start the example host
 * through HostRun, type console lines into it, and search the log that WaitFor or Quit returns.
 * The window tests split that log at each "> window" echo. The last test instead loads the plugins
 * through Chainloader and boots the game inside the test process with GameMain.Boot, stepping
 * frames by hand with Frames.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CyveNix.Tests
{
    // Jobs 2, 3, 6 and 9 through the example host, as a player runs them.
    public class ProfessionTests
    {

        /// <summary>
        /// Puts the given lines under a [Professions] header and starts a host with that settings
        /// text, so each setting line passed in must end with its own "\n".
        /// </summary>
        static HostRun WithSettings(string professions) { return new HostRun().Settings("[Professions]\n" + professions).Start(); }

        /// <summary>
        /// Regex.Escape makes the part match literally, so characters such as "(" or "+" count as
        /// themselves, and the count is of non-overlapping matches.
        /// </summary>
        static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

        // Job 2, the window: the button, the list, Choose, Drop, Cancel and Confirm drop.
        [Fact]
        public void WindowChoosesAndDropsThroughTheServer()
        {
            using (HostRun host = new HostRun().Start())
            {
                // There are five "window" lines: after opening the list, after Choose, after Drop,
                // after Cancel, and after Drop followed by Confirm drop.
                host.Type("inventory", "click Professions", "wait 3", "window", "click Choose", "wait 3", "window", "click Drop", "wait 2", "window",
                    "click Cancel", "wait 2", "window", "click Drop", "wait 2", "click Confirm drop", "wait 3", "window");
                string log = host.Quit();
                // w[0] is everything before the first echo, and w[k] is the k-th window followed
                // by whatever the next typed lines logged. That is why "chose" shows up in w[1]
                // and "dropped" in w[4].
                string[] w = log.Split("> window");
                // With no settings, Sailing's default cap is 10 and Blacksmithing's is 20, as
                // RulesTests also checks.
                Assert.Contains("| Sailing   0  <color=#8c857a>cap 10</color>", w[1]);
                Assert.Contains("Player chose Blacksmithing.", w[1]);
                Assert.Contains("| <b>Blacksmithing</b>   0  <color=#ffd27a>yours</color>", w[2]);
                // Removing "\r" lets this two-line match hold whether the log ends lines with \r\n
                // or with \n.
                Assert.Contains("| Confirm drop\n| Cancel", w[3].Replace("\r", ""));
                Assert.Contains("| Drop", w[4]);
                // After Cancel the window is back to its plain Drop button.
                Assert.DoesNotContain("| Confirm drop", w[4]);
                Assert.Contains("Player dropped Blacksmithing.", w[4]);
                Assert.Contains("| Blacksmithing   0  <color=#8c857a>cap 20</color>", w[5]);
                // The count is back to 0 chosen out of the default maximum of 2.
                Assert.Contains("| You have 0 of 2.", w[5]);
            }
        }

        // Job 2, /professions: aliases, the maximum, the cooldown, an unknown word; the record survives a restart.
        [Fact]
        public void ConsoleChoosesDropsAndTheRecordSurvivesARestart()
        {
            using (HostRun host = new HostRun().Start())
            {
                // miner and chef are aliases for Mining and Cooking, and the list is given in name
                // order. farm is refused at the maximum, dropping Mining starts the cooldown so
                // the Cooking drop is refused, and tailor is unknown.
                host.Type("/professions", "professions add miner", "professions add chef", "professions add farm",
                    "professions drop mining", "professions drop cook", "professions add tailor");
                // The unknown-word reply is the last output, so waiting for it means every earlier
                // reply is already in the log.
                string log = host.WaitFor("Unknown profession");
                Assert.Contains("Professions: 2 of 2 - Cooking, Mining", log);
                Assert.Contains("professions: You already have 2 professions (Cooking, Mining).", log);
                Assert.Contains("Professions: 1 of 2 - Cooking", log);
                Assert.Contains("professions: You can drop a profession again in 7d 0h.", log);
                Assert.Contains("Unknown profession. Choose from: Blacksmithing, Building", log);
                host.Quit();
                // Starting the same HostRun again restarts the host. The "\n" in the next check
                // proves that only Cooking survived the restart.
                host.Start().Type("/professions");
                Assert.Contains("Professions: 1 of 2 - Cooking\n", host.WaitFor("of 2 -").Replace("\r", ""));
                // The 7d 0h cooldown left from the Mining drop is kept across the restart as well.
                Assert.Contains("Next drop in 7d 0h", host.Quit());
            }
        }

        // Job 2, the settings: caps by alias, drops switched off, the admin bypass for the host's player.
        [Fact]
        public void SettingsGiveCapsDropsAndTheAdminBypass()
        {
            using (HostRun host = WithSettings("Caps = farmer:5\nAllowDrop = false\nAdminBypass = true\n"))
            {
                // raiseskill runs before the add, while Farming is still unchosen, so it stops at
                // the cap of 5 set through the alias farmer.
                host.Type("raiseskill Farming 9", "professions add farming", "professions drop farming", "inventory", "click Professions", "wait 3", "window", "echo done");
                string log = host.WaitFor("> echo done");
                // With the admin bypass, the host's player is shown a maximum of 12, one for each
                // profession, rather than the default of 2.
                Assert.Contains("Professions: 1 of 12 - Farming", log);
                Assert.Contains("Professions can't be dropped on this server.", log);
                Assert.Contains("Farming level 5", log);
                Assert.Contains("(admin: every profession allowed)", log);
            }
        }

        // Job 3: an unchosen skill stops at its cap, told once; chosen it goes on, dropped it comes back.
        [Fact]
        public void CapStopsAnUnchosenSkillAndTellsOnce()
        {
            using (HostRun host = new HostRun().Start())
            {
                // The default cap is 20, so 30 stops at 20. The two later raises hit the cap
                // again, yet the notice must appear only once. After the add, 5 more reaches 25,
                // and the drop brings it back to the cap.
                host.Type("raiseskill Farming 30", "raiseskill Farming", "raiseskill Farming", "professions add farmer",
                    "raiseskill Farming 5", "professions drop farmer", "/professions");
                string log = host.WaitFor("Next drop");
                Assert.Contains("Farming level 20\n", log.Replace("\r", ""));
                Assert.Equal(1, Count(log, "Farming stops at level 20: it isn't one of your professions"));
                Assert.Contains("Farming level 25", log);
                // Searching only after the last "dropped Farming" makes sure earlier listings
                // can't satisfy this match. If that text is missing, LastIndexOf gives -1 and
                // Substring throws.
                Assert.Contains("Farming 20 (cap 20)", log.Substring(log.LastIndexOf("dropped Farming", StringComparison.Ordinal)));
            }
        }

        // Job 6: the window names the holders with their levels (a client's from its ZDO), online or not.
        [Fact]
        public void HoldersNameEachPlayerWithLevelOnlineOrNot()
        {
            using (HostRun host = new HostRun().Start())
            using (HostRun client = new HostRun())
            {
                host.Type("professions add farming");
                host.WaitFor("of 2 - Farming");
                // The client joins the host's port under the name Ada and holds Farming at 12. The
                // host player holds it at 0.
                client.Start("-connect", "127.0.0.1:" + host.Port, "-name", "Ada").Type("wait 50", "professions add farmer", "raiseskill Farming 12", "wait 300");
                client.WaitFor("Farming level 12");
                // The click picks the host's own Farming row by its exact text, and the wait gives
                // the host time to receive Ada's level.
                host.Type("inventory", "click Professions", "wait 3", "click <b>Farming</b>   0  <color=#ffd27a>yours</color>", "wait 600", "window");
                Assert.Contains("| Held by: Player 0, Ada 12.", host.WaitFor("Held by"));
                client.Quit();
                // After the client quits, Ada must still be listed with her last level, now marked
                // offline.
                host.Type("wait 550", "window");
                Assert.Contains("| Held by: Player 0, Ada 12 (offline).", host.WaitFor("(offline)"));
            }
        }

        // Job 9: the game's methods return the stats changed by the levels (50: half of each power).
        [Fact]
        public void SignaturePowersChangeTheGamesStats()
        {
            using (HostRun host = WithSettings("MaxProfessions = 12\n"))
            {
                // MaxProfessions = 12 lets all eight be chosen, and each is raised to 50.
                foreach (string p in new[] { "Exploration", "Weaponsmithing", "Building", "Fishing", "Jewelcrafting", "Ranching", "Sailing", "Cooking" })
                    host.Type("professions add " + p, "raiseskill " + p + " 50");
                // Blacksmithing is raised without being chosen, so it reaches only its default cap
                // of 20.
                host.Type("raiseskill Blacksmithing 20", "playerstats", "eat Honey", "/professions");
                string log = host.Quit();
                Assert.Contains("run 1.05 armor 0 attack 92.5 block 92.5 swim 85 fall 75 speed 1 health regen 1.05 stamina regen 1.075 eitr regen 1.075", log);
                Assert.Contains("eat Honey: True, time 945", log);
                Assert.Contains("Fleet foot +5% run speed\nWeapon discipline", log.Replace("\r", ""));
                Assert.DoesNotContain("Fitted armor +", log);
            }
        }

        // Job 14: a test calls the Api as a mod that references the plugin does, in the game's
        // process: the game boots here as the host boots it (once: the patches stay on).
        [Fact]
        public void ApiServesOtherModsInProcess()
        {
            // A unique folder under the temp path keeps separate runs from sharing plugins or
            // config.
            string root = Path.Combine(Path.GetTempPath(), "cyvenix-api-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "plugins");
            Directory.CreateDirectory(plugins);
            string host = Path.GetDirectoryName(HostRun.HostDll());
            File.Copy(Path.Combine(host, "othermods/OtherMods.dll"), Path.Combine(plugins, "OtherMods.dll"));
            File.Copy(typeof(Api).Assembly.Location, Path.Combine(plugins, "CyveNix.dll"));
            // 40000 + ProcessId % 20000 keeps the port between 40000 and 59999, so processes whose
            // ids differ modulo 20000 get different ports.
            UnityEngine.Engine.Args = new[] { "-port", (40000 + Environment.ProcessId % 20000).ToString() };
            BepInEx.Bootstrap.Chainloader.Start(plugins, Path.Combine(root, "config"));
            int changed = 0;
            bool ran = false;
            // The first subscriber always throws. The count checked later still has to rise, so
            // Api must keep calling the other subscribers after one fails.
            Api.Changed += () => throw new InvalidOperationException("a bad subscriber");
            Api.Changed += () => changed++;
            // Perks are given out of order (30, then 10). The window check below expects them
            // sorted by level, 10 first.
            Api.RegisterLadder("chef", "PerkMod", "Grow more.", new Api.Perk(30, "Green thumb", "double crops"), new Api.Perk(10, "Seeds", "seeds back"));
            Content.AddAction("cook", 10, "Bless the field", () => { ran = true; return null; });
            StatusEffect blessed = UnityEngine.ScriptableObject.CreateInstance<StatusEffect>();
            Content.AddStatusEffect(blessed);
            try
            {
                GameMain.Boot(UnityEngine.Engine.Args);
                // A few frames let the plugin become Active after the boot.
                Frames(3);
                Assert.True(Api.Active);
                int before = changed;
                global::Console.instance.TryRunCommand("professions add cook");
                global::Console.instance.TryRunCommand("raiseskill Cooking 12");
                // Choosing Cooking and raising it are two changes, so Changed must fire exactly
                // twice.
                Assert.Equal(before + 2, changed);
                Assert.True(Api.Has("Cooking") && Api.Level("Cooking") == 12f);
                Assert.Equal(12, Api.PerkLevelOf(Player.m_localPlayer, "Cooking"));
                // At level 12, the level-10 perk is held and the level-30 perk is not.
                Assert.True(Api.HasPerk("Cooking", 10) && !Api.HasPerk("Cooking", 30));
                Assert.Equal(0, Api.PerkLevel("Farming"));
                Assert.Equal((10, 2), (Api.TierLevel(0), Api.BiomeTier(Heightmap.Biome.Swamp)));
                // 300 frames of 0.02 s give the player's ZDO time to carry the level; -1 is the
                // value returned when the key is absent.
                Frames(300);
                Assert.Equal(12, Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().GetInt("vp_lv_Cooking", -1));

                // Opening the inventory puts the Professions button on screen, and the row is then
                // clicked by its exact text.
                InventoryGui.instance.Show(null);
                Frames(1);
                UnityEngine.Engine.Click("Professions");
                Frames(2);
                UnityEngine.Engine.Click("<b>Cooking</b>   12  <color=#ffd27a>yours</color>");
                Frames(2);
                string w = string.Join("\n", UnityEngine.Engine.GuiTexts);
                Assert.Contains("Grow more.\n", w);
                // The ladder lists each perk level above its line, then the action registered at
                // level 10.
                Assert.Contains("10\n<b>Seeds</b>:  seeds back\n30\nGreen thumb:  double crops\nBless the field", w);
                Assert.Contains("Signature power", w);
                UnityEngine.Engine.Click("Bless the field");
                Frames(1);
                Assert.True(ran);
                Assert.Contains(blessed, ObjectDB.instance.m_StatusEffects);
                // "bless" reads as unused until it is marked, then as used.
                Assert.False(Content.UsedToday("bless"));
                Content.MarkUsedToday("bless");
                Assert.True(Content.UsedToday("bless"));

                // Groups.API.Members is reached by reflection through the loaded OtherMods
                // assembly, and Ada is added as a PlayerReference.
                System.Reflection.Assembly mods = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "OtherMods");
                object members = mods.GetType("Groups.API").GetField("Members").GetValue(null);
                members.GetType().GetMethod("Add").Invoke(members, new[] { Activator.CreateInstance(mods.GetType("Groups.PlayerReference"), "Ada") });
                Assert.Contains("Ada", Api.GroupMemberNames());
                // Only Ada is in the group, and the local player booted here is named Player,
                // since the Args carry no -name.
                Assert.False(Api.InMyGroup(Player.m_localPlayer));
            }
            finally
            {
                // Shutdown destroys the booted objects. A failed folder delete is ignored so that
                // it can't hide the test's own result.
                GameMain.Shutdown();
                try { Directory.Delete(root, true); } catch { }
            }
        }

        /// <summary>
        /// Each frame advances 0.02 s, so Frames(300) is 6 seconds of game time.
        /// </summary>
        static void Frames(int n) { for (int i = 0; i < n; i++) UnityEngine.Engine.Frame(0.02f); }
    }
}
