// Stand-in for the game's API: the console (Terminal, Console), messages, the inventory and build
// huds, localization. Nothing is drawn: texts go to standard output or stay in GuiText fields.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class GuiText
{
    public string text = "";
}

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length { get { return Args.Length; } }

        public string this[int i] { get { return Args[i]; } }
    }

    // Made, it is registered: its line runs it from then on.
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        m_cheat = false;
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "switches the cheat commands on and off", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        CraftCommands.Register();
        WorldCommands.Register();
        // The local player's actions, through the game's own methods (skill mods' skills by the name's hash).
        new ConsoleCommand("raiseskill", "<skill> [factor] - Skills.RaiseSkill on the local player", args =>
        {
            Skills.SkillType t = Enum.TryParse(args[1], out Skills.SkillType s) ? s : (Skills.SkillType)args[1].GetStableHashCode();
            Player.m_localPlayer.GetSkills().RaiseSkill(t, args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 1f);
            args.Context.AddString(args[1] + " level " + Player.m_localPlayer.GetSkills().GetSkillLevel(t));
        });
        new ConsoleCommand("eat", "<item> - Player.EatFood, then the food's time left", args =>
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(args[1]).GetComponent<ItemDrop>().m_itemData;
            bool ate = Player.m_localPlayer.EatFood(item);
            Player.Food f = Player.m_localPlayer.GetFoods().Find(x => x.m_item == item);
            args.Context.AddString("eat " + args[1] + ": " + ate + ", time " + (f != null ? f.m_time : 0f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        });
        new ConsoleCommand("playerstats", "the local player's stats from the game's methods (stamina and damage of 100)", args =>
        {
            Player p = Player.m_localPlayer;
            SEMan se = p.GetSEMan();
            float attack = 100f, block = 100f, swim = 100f, fall = 100f, speed = 1f, hr = 1f, sr = 1f, er = 1f;
            se.ModifyAttackStaminaUsage(100f, ref attack);
            se.ModifyBlockStaminaUsage(100f, ref block);
            se.ModifySwimStaminaUsage(100f, ref swim);
            se.ModifyFallDamage(100f, ref fall);
            se.ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            se.ModifyHealthRegen(ref hr);
            se.ModifyStaminaRegen(ref sr);
            se.ModifyEitrRegen(ref er);
            args.Context.AddString(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "run {0:0.###} armor {1:0.###} attack {2:0.###} block {3:0.###} swim {4:0.###} fall {5:0.###} speed {6:0.###} health regen {7:0.###} stamina regen {8:0.###} eitr regen {9:0.###}",
                p.GetRunSpeedFactor(), p.GetBodyArmor(), attack, block, swim, fall, speed, hr, sr, er));
        });
    }

    // The first word names the command, with or without a leading '/'.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = (text ?? "").Trim().TrimStart('/');
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            AddString("Cheats are off: devcommands");
            return;
        }
        // As in the game, a command that throws is logged and the game goes on.
        try { cmd.RunAction(args); }
        catch (Exception e) { Debug.LogException(e); }
    }

    public void AddString(string text)
    {
        System.Console.Out.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsCheatsEnabled() { return m_cheat; }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// type is ignored, so TopLeft and Center messages print alike, while the game's hud shows them
    /// in different places on the screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        System.Console.Out.WriteLine(Localization.instance.Localize(text));
    }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public void AddWord(string key, string value) { m_words[key] = value; }

    // Each $token with a translation becomes its words; others stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, "\\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GuiText m_recipeDecription = new GuiText();
    private RecipeDataPair m_selectedRecipe;
    private bool m_visible;

    private struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe) { Recipe = recipe; }

        public Recipe Recipe { get; }
    }

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) { m_visible = true; }

    public void Hide() { m_visible = false; }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    public void SetRecipe(Recipe recipe)
    {
        m_selectedRecipe = new RecipeDataPair(recipe);
        if (Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, 0f);
    }

    // The selected recipe's description and what it needs against what the player has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe r = m_selectedRecipe.Recipe;
        if (r == null || r.m_item == null) { m_recipeDecription.text = ""; return; }
        m_recipeDecription.text = Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_description) + Needs(r.m_resources, player);
    }

    internal static string Needs(Piece.Requirement[] reqs, Player player)
    {
        string text = "";
        foreach (Piece.Requirement q in reqs)
        {
            if (q.m_resItem == null) continue;
            string name = q.m_resItem.m_itemData.m_shared.m_name;
            text += "\n" + Localization.instance.Localize(name) + " " + player.GetInventory().CountItems(name) + "/" + q.m_amount;
        }
        return text;
    }

    // Makes the selected recipe when the player has what it needs.
    public bool DoCrafting(Player player)
    {
        Recipe r = m_selectedRecipe.Recipe;
        if (r == null || !player.HaveRequirements(r, false, 1))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        player.ConsumeResources(r.m_resources, 1);
        player.GetInventory().AddItem(r.m_item.gameObject, r.m_amount);
        player.Message(MessageHud.MessageType.TopLeft, "Crafted " + Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name));
        return true;
    }

    // An item can be repaired at the station (and level) its recipe names.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        Recipe r = station != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        return item.m_shared.m_canBeReparied && r != null && r.m_craftingStation != null &&
            r.m_craftingStation.m_name == station.m_name && station.GetLevel() >= r.m_minStationLevel;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GuiText m_pieceDescription = new GuiText();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null && p.GetSelectedPiece() != null) SetupPieceInfo(p.GetSelectedPiece());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetupPieceInfo(Piece piece)
    {
        if (piece == null) { m_pieceDescription.text = ""; return; }
        m_pieceDescription.text = Localization.instance.Localize(piece.m_description) + InventoryGui.Needs(piece.m_resources, Player.m_localPlayer);
    }
}
