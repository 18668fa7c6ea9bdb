// Stand-in console commands for the host: creatures and the world around the local player
// (spawn, tame, setkey, goto, die) and an item's tooltip as hovering it shows it.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

internal static class WorldCommands
{
    private static readonly List<Character> s_spawned = new List<Character>();

    internal static void Register()
    {
        new Terminal.ConsoleCommand("spawn", "[creature] [level] a creature four metres ahead of you", args =>
        {
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            Player me = Player.m_localPlayer;
            if (prefab == null || prefab.GetComponent<Character>() == null || me == null) { args.Context.AddString("No such creature"); return; }
            GameObject go = Object.Instantiate(prefab, me.transform.position + me.transform.forward * 4f, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            if (args.Length > 2) c.SetLevel(int.Parse(args[2], CultureInfo.InvariantCulture));
            s_spawned.Add(c);
            args.Context.AddString("Spawned " + args[1]);
        }, true);
        new Terminal.ConsoleCommand("tame", "tames the spawned creatures within 10 m", args =>
        {
            s_spawned.RemoveAll(c => c == null);
            foreach (Character c in s_spawned)
                if (Player.m_localPlayer != null && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 10f)
                {
                    c.SetTamed(true);
                    args.Context.AddString("Tamed " + Utils.GetPrefabName(c.gameObject) + ", level " + c.GetLevel());
                }
        }, true);
        new Terminal.ConsoleCommand("setkey", "[key] sets a global key", args => { ZoneSystem.instance.SetGlobalKey(args[1]); args.Context.AddString("Setting global key " + args[1]); }, true);
        new Terminal.ConsoleCommand("goto", "[x] [z] moves you there", args =>
        {
            Player.m_localPlayer.transform.position = new Vector3(float.Parse(args[1], CultureInfo.InvariantCulture), 32f, float.Parse(args[2], CultureInfo.InvariantCulture));
        }, true);
        new Terminal.ConsoleCommand("die", "a hit you don't survive", args =>
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = 100000f;
            Player.m_localPlayer.Damage(hit);
        }, true);
        new Terminal.ConsoleCommand("tooltip", "[item] the item's tooltip", args =>
        {
            GameObject item = args.Length > 1 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
            if (item == null) { args.Context.AddString("No such item"); return; }
            args.Context.AddString(item.GetComponent<ItemDrop>().m_itemData.GetTooltip());
        });
    }
}
