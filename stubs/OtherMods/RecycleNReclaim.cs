// Stand-in for the Recycle N Reclaim mod: recycling an item into its recipe's materials, with the analysis step.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using Recycle_N_Reclaim.GamePatches.Recycling;
using UnityEngine;

namespace Recycle_N_Reclaim
{
    [BepInPlugin("Azumatt.Recycle_N_Reclaim", "Recycle_N_Reclaim", "1.0.0")]
    public class Recycle_N_ReclaimPlugin : BaseUnityPlugin
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Recycle_N_Reclaim");

        // The inventory's recycle button, as the console command "recycle <item>".
        private void Awake()
        {
            new Terminal.ConsoleCommand("recycle", "[item] recycles that item of your inventory", args =>
            {
                ItemDrop.ItemData item = Player.m_localPlayer == null || args.Length < 2 ? null
                    : Player.m_localPlayer.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == args[1]);
                if (item == null) args.Context.AddString("No " + (args.Length > 1 ? args[1] : "item") + " in the inventory");
                else GamePatches.Utils.InventoryRecycleItem(item);
            });
        }

        // The container's recycle button: recycles every item in it, returns how many were recycled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ContainerRecyclingTriggered(List<ItemDrop.ItemData> items)
        {
            int n = 0;
            foreach (ItemDrop.ItemData item in items)
                if (GamePatches.Utils.InventoryRecycleItem(item)) n++;
            return n;
        }
    }
}

namespace Recycle_N_Reclaim.GamePatches
{
    public static class Utils
    {
        // Analyses the item and, when nothing stands in the way, recycles it: the materials go into
        // the local player's inventory (what doesn't fit is dropped at their feet), then the item goes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InventoryRecycleItem(ItemDrop.ItemData item)
        {
            var ctx = new RecyclingAnalysisContext(item);
            Reclaimer.AnalyzeMaterialYieldForItem(ctx);
            if (ctx.RecyclingImpediments.Count > 0)
            {
                Recycle_N_ReclaimPlugin.Log.LogMessage("Cannot recycle " + Localization.instance.Localize(item.m_shared.m_name) + ": " + string.Join(" ", ctx.RecyclingImpediments));
                return false;
            }
            var parts = new List<string>();
            Player player = Player.m_localPlayer;
            foreach (KeyValuePair<string, int> y in ctx.Yield)
            {
                parts.Add(y.Key + " x" + y.Value);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(y.Key);
                if (player == null || player.GetInventory().AddItem(prefab, y.Value) != null) continue;
                Object.Instantiate(prefab, player.transform.position, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = y.Value;
                Recycle_N_ReclaimPlugin.Log.LogMessage("No room for " + y.Key + " x" + y.Value + ": dropped on the ground.");
            }
            if (player != null) player.GetInventory().RemoveItem(item);
            Recycle_N_ReclaimPlugin.Log.LogMessage("Recycled " + Localization.instance.Localize(item.m_shared.m_name) + " into " + string.Join(", ", parts));
            return true;
        }
    }
}

namespace Recycle_N_Reclaim.GamePatches.UI
{
    public class StationRecyclingTabHolder
    {
        public ItemDrop.ItemData SelectedItem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRecycleClick()
        {
            if (SelectedItem != null) Utils.InventoryRecycleItem(SelectedItem);
        }
    }
}

namespace Recycle_N_Reclaim.GamePatches.Recycling
{
    public class RecyclingAnalysisContext
    {
        public RecyclingAnalysisContext(ItemDrop.ItemData item) { Item = item; }

        public ItemDrop.ItemData Item { get; }
        public Recipe Recipe { get; set; }
        public List<string> RecyclingImpediments { get; } = new List<string>();
        public Dictionary<string, int> Yield { get; } = new Dictionary<string, int>();
    }

    public static class Reclaimer
    {
        // Finds the item's recipe and the materials recycling gives back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AnalyzeMaterialYieldForItem(RecyclingAnalysisContext analysisContext)
        {
            analysisContext.Recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(analysisContext.Item) : null;
            if (analysisContext.Recipe == null || analysisContext.Recipe.m_resources == null)
            {
                analysisContext.RecyclingImpediments.Add("No recipe for " + analysisContext.Item.m_shared.m_name + ".");
                return;
            }
            foreach (Piece.Requirement req in analysisContext.Recipe.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                string name = req.m_resItem.gameObject.name;
                int have;
                analysisContext.Yield.TryGetValue(name, out have);
                analysisContext.Yield[name] = have + req.m_amount;
            }
        }
    }
}
