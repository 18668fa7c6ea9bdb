using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Xunit;

namespace CyveNix.Tests
{
    public class StartTests
    {
        // Job 1: the host loads the plugin, Awake writes every section of the settings file,
        // every hook is patched, the game boots and /professions is answered.
        [Fact]
        public void HostStartsThePluginAndAnswersProfessions()
        {
            using (HostRun host = new HostRun().Start())
            {
                host.Type("/professions");
                host.WaitFor("professions add");
                string log = host.Quit();
                Assert.Contains("Loading [CyveNix 0.9.20]", log);
                Assert.Contains("no hook off", log);
                Assert.DoesNotContain("is OFF", log);
                Assert.Contains("Professions: 0 of", log);
                string cfg = host.File("BepInEx/config/fentetor.draravo.professions.cfg");
                foreach (string section in new[] { "Professions", "Tier Gates", "Recycle N Reclaim", "Profession Benches", "Builder Bench", "Builder Hammers",
                    "Signature Powers", "Portals", "Magic", "Creatures", "Farmland", "Supply", "Bait", "Build Menu" })
                    Assert.Contains("[" + section + "]", cfg);
            }
        }

        // Job 1, hook by hook: a hook may name its target type on the class and the method on itself.
        [Fact]
        public void SafePatchTakesTheTargetTypeFromTheClass()
        {
            List<string> warnings = new List<string>();
            Assert.Equal(0, SafePatch.Apply(new Harmony("cyvenix.tests"), typeof(TargetPatches), m => warnings.Add(m)));
            Assert.Empty(warnings);
            Assert.Equal(2, Target.Value());
        }

        public static class Target
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Value() { return 1; }
        }

        [HarmonyPatch(typeof(Target))]
        static class TargetPatches
        {
            [HarmonyPatch("Value"), HarmonyPostfix]
            static void Value(ref int __result) { __result = 2; }
        }
    }
}
