// Stand-in for the Blacksmithing mod: its durability postfix on Inventory.AddItem, which takes the
// item that AddItem returns and reads it first.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Blacksmithing
{
    [BepInPlugin("org.bepinex.plugins.blacksmithing", "Blacksmithing", "1.0.0")]
    public class Blacksmithing : BaseUnityPlugin
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Blacksmithing");

        private void Awake()
        {
            new Harmony("org.bepinex.plugins.blacksmithing").CreateClassProcessor(typeof(IncreaseDurabilityToMax)).Patch();
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(GameObject), typeof(int))]
        public static class IncreaseDurabilityToMax
        {
            // Throws on a null item: AddItem answers null when the bag is full (the case the plugin guards against).
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(ItemDrop.ItemData __result)
            {
                Log.LogInfo("Durability of " + Localization.instance.Localize(__result.m_shared.m_name) + " raised to max.");
            }
        }
    }
}
