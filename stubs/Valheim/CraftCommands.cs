// Stand-in only: console commands for the player's crafting and building (craft, build, a
// tool's build menu, use a station), each through the game's own methods; the cheats "give" and
// "clone" (a copy of an item, with a recipe, or of a build piece, added as another mod adds it).
using System.Collections.Generic;
using UnityEngine;

internal static class CraftCommands
{
    private static GameObject s_mods;

    internal static void Register()
    {
        new Terminal.ConsoleCommand("give", "[item] [amount] puts items in your inventory", args =>
        {
            GameObject item = args.Length > 1 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
            if (item == null || Player.m_localPlayer == null) { args.Context.AddString("No such item"); return; }
            Player.m_localPlayer.GetInventory().AddItem(item, args.Length > 2 ? int.Parse(args[2]) : 1);
        }, true);
        new Terminal.ConsoleCommand("craft", "[item] selects the item's recipe, shows its text and crafts it", args =>
        {
            Recipe r = ObjectDB.instance == null || args.Length < 2 ? null : ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.gameObject.name == args[1]);
            if (r == null || Player.m_localPlayer == null) { args.Context.AddString("No such recipe"); return; }
            InventoryGui.instance.SetRecipe(r);
            args.Context.AddString("Recipe: " + InventoryGui.instance.m_recipeDecription.text);
            InventoryGui.instance.DoCrafting(Player.m_localPlayer);
        });
        new Terminal.ConsoleCommand("build", "[piece] selects a piece of your build tools, shows its info and places it", args =>
        {
            Piece p = args.Length > 1 ? FindPiece(args[1], out _) : null;
            if (p == null || Player.m_localPlayer == null) { args.Context.AddString("No such piece"); return; }
            Player.m_localPlayer.SetSelectedPiece(p);
            Hud.instance.SetupPieceInfo(p);
            args.Context.AddString("Piece: " + Hud.instance.m_pieceDescription.text);
            if (Player.m_localPlayer.TryPlacePiece(p)) args.Context.AddString("Placed " + Localization.instance.Localize(p.m_name));
        });
        new Terminal.ConsoleCommand("pieces", "[tool] the tool's build menu: each piece it offers you, with its tab", args =>
        {
            GameObject tool = args.Length > 1 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
            PieceTable t = tool != null ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (t == null || Player.m_localPlayer == null) { args.Context.AddString("No such tool"); return; }
            Player.m_localPlayer.SetPlaceMode(t);
            foreach (Piece p in t.GetAvailablePieces())
                args.Context.AddString("piece " + p.name + " '" + Localization.instance.Localize(p.m_name) + "' " + p.m_category);
        });
        new Terminal.ConsoleCommand("use", "[piece] a piece of that kind stands beside you and you use it", args =>
        {
            Piece p = args.Length > 1 ? FindPiece(args[1], out _) : null;
            Player me = Player.m_localPlayer;
            if (p == null || me == null) { args.Context.AddString("No such piece"); return; }
            GameObject go = Object.Instantiate(p.gameObject, me.transform.position + me.transform.forward * 2f, me.transform.rotation);
            if (me.Interact(go, false, false)) args.Context.AddString("Using " + Localization.instance.Localize(p.m_name));
        });
        new Terminal.ConsoleCommand("clone", "[base] [new] [Item:n,...] [station] adds a copy of an item (with a recipe) or of a build piece, as a mod does", args =>
        {
            if (args.Length < 4 || ObjectDB.instance == null) return;
            if (s_mods == null) { s_mods = new GameObject("_Mods"); s_mods.SetActive(false); }
            ObjectDB db = ObjectDB.instance;
            GameObject item = db.GetItemPrefab(args[1]);
            PieceTable table = null;
            Piece piece = item == null ? FindPiece(args[1], out table) : null;
            if (item == null && piece == null) { args.Context.AddString("No such item or piece"); return; }
            GameObject go = Object.Instantiate(item ?? piece.gameObject, s_mods.transform, false);
            go.name = args[2];
            if (piece != null)
            {
                go.GetComponent<Piece>().m_name = args[2];
                go.GetComponent<Piece>().m_resources = Reqs(args[3]);
                table.m_pieces.Add(go);
            }
            else
            {
                ItemDrop d = go.GetComponent<ItemDrop>();
                d.m_itemData.m_dropPrefab = go;
                d.m_itemData.m_shared.m_name = args[2];
                db.m_items.Add(go);
                db.UpdateRegisters();
                Recipe r = ScriptableObject.CreateInstance<Recipe>();
                r.name = "Recipe_" + args[2];
                r.m_item = d;
                r.m_resources = Reqs(args[3]);
                Piece station = args.Length > 4 ? FindPiece(args[4], out _) : null;
                r.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                db.m_recipes.Add(r);
            }
            args.Context.AddString("Cloned " + args[1] + " as " + args[2]);
        }, true);
    }

    // A piece on any build tool's table.
    private static Piece FindPiece(string name, out PieceTable table)
    {
        table = null;
        foreach (GameObject go in ObjectDB.instance != null ? ObjectDB.instance.m_items : new List<GameObject>())
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            PieceTable t = d != null ? d.m_itemData.m_shared.m_buildPieces : null;
            GameObject pc = t != null ? t.m_pieces.Find(x => x != null && x.name == name) : null;
            if (pc == null) continue;
            table = t;
            return pc.GetComponent<Piece>();
        }
        return null;
    }

    private static Piece.Requirement[] Reqs(string text)
    {
        List<Piece.Requirement> list = new List<Piece.Requirement>();
        foreach (string part in text.Split(','))
        {
            string[] kv = part.Split(':');
            GameObject item = ObjectDB.instance.GetItemPrefab(kv[0]);
            if (item != null) list.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = int.Parse(kv[1]), m_amountPerLevel = int.Parse(kv[1]) });
        }
        return list.ToArray();
    }
}
