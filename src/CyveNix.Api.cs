using System;
using System.Collections.Generic;

using UnityEngine;
using HarmonyLib;

using System.Reflection;

namespace CyveNix;

/// <summary>The one surface other mods use. Other mods read levels here and never name prefabs
/// or reference our code structure.
///
/// Another mod may hook this in either of two ways:
///   - reflection: find type "CyveNix.Api" in the CyveNix assembly;
///   - compile-time: reference the CyveNix assembly from your own plugin.
/// </summary>
public static class Api
{
    /// <summary>
    /// A perk shown at Level, with a name and a text.
    /// </summary>
    public sealed class Perk
    {
        public int Level;
        public string Name, Text;
        public Perk(int level, string name, string text) { Level = level; Name = name; Text = text; }
    }

    public sealed class Ladder
    {
        public string Profession, Mod, Summary;
        public List<Perk> Perks = new List<Perk>();
    }

    // Failures are counted once per distinct one - logged on the first, silently thereafter.
    private const int OopsMax = 512;
    private static readonly HashSet<string> s_oops = new HashSet<string>();

    /// <summary>
    /// Thread-safe. At most 512 distinct keys are logged. Once that many are stored, every further
    /// failure is silent.
    /// </summary>
    public static void Oops(string where, Exception ex)
    {
        if (where == null) where = "?";
        string key = OopsKey(where, ex);
        lock (s_oops)
        {
            if (s_oops.Count >= OopsMax || !s_oops.Add(key)) return;
        }
        Debug.LogWarning("Draravo: " + where + " stopped working (game update?): "
            + (ex != null ? ex.GetType().Name + ": " + ex.Message : "unknown")
            + " - this is logged once.");
    }

    // Keyed by what failed and where in our code it happened - never by the message.
    internal static string OopsKey(string where, Exception ex)
    {
        if (ex == null) return where + "|?";
        return where + "|" + ex.GetType().FullName + "|" + OopsSite(ex);
    }

    private static string OopsSite(Exception ex)
    {
        try
        {
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(ex, false);
            for (int i = 0; i < trace.FrameCount; i++)
            {
                System.Reflection.MethodBase m = trace.GetFrame(i).GetMethod();
                if (m == null || m.DeclaringType == null) continue;
                string ns = m.DeclaringType.Namespace ?? "";
                if (!ns.StartsWith("Draravo", StringComparison.Ordinal)) continue;
                return m.DeclaringType.Name + "." + m.Name;
            }
        }
        catch { }
        return "";
    }

    // Raised whenever something about us changes in a way that may affect what other mods' UIs
    // show. Each subscriber is called on its own, so one failing handler does not stop the rest.
    public static event Action Changed;

    /// <summary>
    /// Works on a snapshot of subscribers, so changes during the loop do not affect this round.
    /// </summary>
    internal static void RaiseChanged()
    {
        Action handler = Changed;
        if (handler == null) return;
        Delegate[] subscribers;
        try { subscribers = handler.GetInvocationList(); }
        catch (Exception e) { Plugin.Warn("Changed handler list: " + e.Message); return; }
        for (int i = 0; i < subscribers.Length; i++)
        {
            Action one = subscribers[i] as Action;
            if (one == null) continue;
            try { one.Invoke(); }
            catch (Exception e)
            {
                MethodInfo m = one.Method;
                string who = m != null && m.DeclaringType != null
                    ? m.DeclaringType.FullName + "." + m.Name
                    : "?";
                Oops("Api.Changed subscriber " + who, e);
            }
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter Rules.All.
    /// </summary>
    public static string[] Professions => (string[])Rules.All.Clone();

    public static string Display(string prof) => Rules.Display(prof);

    /// <summary>True once the mod is active.</summary>
    public static bool Active => Plugin.IsActive;

    /// <summary>The level a content tier asks for, from configuration.</summary>
    public static int TierLevel(int tier) => Plugin.TierLevelFromConfig(tier);

    /// <summary>Where a biome sits in progression, 0..7.</summary>
    public static int BiomeTier(Heightmap.Biome b)
    {
        // Any value not listed, including combined flags, maps to 0.
        switch (b)
        {
            case Heightmap.Biome.Meadows: return 0;
            case Heightmap.Biome.BlackForest: case Heightmap.Biome.Ocean: return 1;
            case Heightmap.Biome.Swamp: return 2;
            case Heightmap.Biome.Mountain: return 3;
            case Heightmap.Biome.Plains: return 4;
            case Heightmap.Biome.Mistlands: return 5;
            case Heightmap.Biome.AshLands: return 6;
            case Heightmap.Biome.DeepNorth: return 7;
            default: return 0;
        }
    }

    /// <summary>The local player's standing.</summary>
    public static bool Has(string prof) => Plugin.HasProf(prof);
    public static float Level(string prof) => Plugin.LocalLevel(prof);

    /// <summary>Integer perk level; other mods compare ">= 2" rather than reaching into
    /// mechanics - `int lv = Api.PerkLevel("Carpentry"); if (lv >= 2) ...`.</summary>
    public static int PerkLevel(string prof) =>
        Plugin.IsActive && !Plugin.HasProf(prof) ? 0 : Mathf.FloorToInt(Plugin.LocalLevel(prof));

    /// <summary>True when this player may use the configured admin bypass.</summary>
    public static bool AdminBypass() => Plugin.AdminBypass();

    public static bool HasPerk(string prof, int level) => PerkLevel(prof) >= level;

    /// <summary>Level of another player, from their published data. 0 when unknown.</summary>
    public static int PerkLevelOf(Player p, string prof)
    {
        if (p == null) return 0;
        // The local player is read live. Others are read from their ZDO, and a level never
        // published reads 0.
        if (p == Player.m_localPlayer) return PerkLevel(prof);
        ZNetView nv = p.GetComponent<ZNetView>();
        ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        return zdo == null ? 0 : zdo.GetInt("vp_lv_" + prof, 0);
    }

    private static float s_nextPublish;

    internal static void Publish(Player p)
    {
        // Throttled to one publish per 5 seconds across all players. The window starts before the
        // ownership check, so a call for a non-owned player also uses it up.
        if (p == null || Time.time < s_nextPublish) return;
        s_nextPublish = Time.time + 5f;
        ZNetView nv = p.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        ZDO zdo = nv.GetZDO();
        foreach (string name in Rules.All)
        {
            int lv = PerkLevel(name);
            // Only changed values are written, and -1 forces the first write even for level 0.
            if (zdo.GetInt("vp_lv_" + name, -1) != lv) zdo.Set("vp_lv_" + name, lv);
        }
    }

    internal static readonly Dictionary<string, Ladder> Ladders =
        new Dictionary<string, Ladder>(StringComparer.Ordinal);

    /// <summary>
    /// An unknown profession is rejected with a warning. A later ladder for the same profession
    /// replaces the earlier one, whichever mod sent it.
    /// </summary>
    public static void RegisterLadder(string prof, string mod, string summary, params Perk[] perks)
    {
        if (Rules.Normalize(prof) == null) { Plugin.Warn(mod + " registered perks for unknown profession '" + prof + "'."); return; }
        Ladder l = new Ladder { Profession = Rules.Normalize(prof), Mod = mod, Summary = summary };
        l.Perks.AddRange(perks);
        // Perks are kept in rising level order.
        l.Perks.Sort((a, b) => a.Level.CompareTo(b.Level));
        Ladders[l.Profession] = l;
    }

    public static void Message(string text)
    {
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    public static void Note(string text)
    {
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
    }

    private static bool s_groupsLooked;
    private static MethodInfo s_groupPlayers;
    private static FieldInfo s_refName;

    /// <summary>Names in the group mod's group, live - empty when that mod is absent.
    /// Resolved by name so there is no hard dependency.</summary>
    public static HashSet<string> GroupMemberNames()
    {
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // Looked up only once. If the group types are missing then, the result stays empty for
            // the rest of the session.
            if (!s_groupsLooked)
            {
                s_groupsLooked = true;
                Type api = AccessTools.TypeByName("Groups.API");
                Type refType = AccessTools.TypeByName("Groups.PlayerReference");
                s_groupPlayers = api != null ? AccessTools.Method(api, "GroupPlayers") : null;
                s_refName = refType != null ? AccessTools.Field(refType, "name") : null;
            }
            if (s_groupPlayers == null || s_refName == null) return names;
            // Any failure in the group lookup returns the names gathered so far, usually none.
            System.Collections.IEnumerable list = s_groupPlayers.Invoke(null, null) as System.Collections.IEnumerable;
            if (list != null)
                foreach (object r in list)
                {
                    string n = s_refName.GetValue(r) as string;
                    if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
        }
        catch { }
        return names;
    }

    /// <summary>True when this player is in the local player's group.</summary>
    public static bool InMyGroup(Player other)
    {
        // Membership is matched by player name, and the local player never counts.
        return other != null && other != Player.m_localPlayer && GroupMemberNames().Contains(other.GetPlayerName());
    }

    /// <summary>All players within range that are in the local player's group.</summary>
    public static List<Player> GroupMembersNear(Vector3 point, float range)
    {
        List<Player> near = new List<Player>();
        Player.GetPlayersInRange(point, range, near);
        HashSet<string> names = GroupMemberNames();
        // Group names are fetched once per call. The local player is always removed.
        near.RemoveAll(p => p == null || p == Player.m_localPlayer || !names.Contains(p.GetPlayerName()));
        return near;
    }
}
