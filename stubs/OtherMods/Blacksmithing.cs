// Stand-in for the Blacksmithing mod: its durability postfix, which takes the item first.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;

namespace Blacksmithing
{
    [BepInPlugin("org.bepinex.plugins.blacksmithing", "Blacksmithing", "1.0.0")]
    public class Blacksmithing : BaseUnityPlugin
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Blacksmithing");

        public static class IncreaseDurabilityToMax
        {
            // Throws on a null item (the full-bag case the plugin guards against).
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(ItemDrop.ItemData item)
            {
                Log.LogInfo("Durability of " + Localization.instance.Localize(item.m_shared.m_name) + " raised to max.");
            }
        }
    }
}
