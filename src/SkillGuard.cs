/*
 * Keeps a rolling history of up to five skill-level snapshots in the local player's custom data.
 * It warns when any skill falls by more than eight levels between checks, and adds a console
 * command to list or restore those snapshots. A Player.Update postfix drives Tick, and Check
 * compares the newest stored snapshot with the current levels before shifting the history down one
 * slot and storing the new one in slot 0. Snapshots are strings of the form
 * "time|id:level,id:level," written by Capture and read back by Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    internal static class SkillGuard
    {
        const string Key = "vp_skills";
        const int Keep = 5;
        /// <summary>
        /// A drop must exceed this strictly: 30 to 21.5 (8.5) warns, while 30 to 22 (exactly 8)
        /// does not.
        /// </summary>
        const float DropWarn = 8f;
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// The game day seen at the last check; Tick uses it to label a check "day" rather than
        /// "timer".
        /// </summary>
        static int s_day = -1;
        static float s_next;

        /// <summary>
        /// Takes an immediate snapshot, then delays the first timed check by 20 seconds.
        /// </summary>
        internal static void OnSpawned(Player p) { s_day = Content.Day(); s_next = Time.time + 20f; Check(p, "spawn"); }

        internal static void Tick(Player p)
        {
            if (p == null || Time.time < s_next) return;
            // After the first check, checks repeat every 600 seconds.
            s_next = Time.time + 600f;
            int d = Content.Day(); Check(p, d != s_day ? "day" : "timer"); s_day = d;
        }

        static string Capture(Player p)
        {
            var sb = new System.Text.StringBuilder();
            // The UTC timestamp is minute precision and uses the invariant culture, so parsing
            // does not depend on the player's locale.
            sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", Inv)).Append('|');
            foreach (var sk in p.GetSkills().GetSkillList())
            {
                if (sk == null || sk.m_info == null) continue;
                // Levels keep at most two decimals. The trailing comma leaves an empty last part,
                // which Parse skips because it has no ':'.
                sb.Append((int)sk.m_info.m_skill).Append(':').Append(sk.m_level.ToString("0.##", Inv)).Append(',');
            }
            return sb.ToString();
        }
        static Dictionary<int, float> Parse(string snap, out string when)
        {
            var d = new Dictionary<int, float>();
            when = "";
            if (string.IsNullOrEmpty(snap)) return d;
            int bar = snap.IndexOf('|');
            // A snapshot that starts with '|' gets an empty time, and one with no '|' is read
            // entirely as entries.
            when = bar > 0 ? snap.Substring(0, bar) : "";
            foreach (var part in (bar >= 0 ? snap.Substring(bar + 1) : snap).Split(','))
            {
                int c = part.IndexOf(':'); int id; float lvl;
                // Entries with an empty id or an unparsable number are dropped. For a repeated id,
                // the last value wins.
                if (c > 0 && int.TryParse(part.Substring(0, c), System.Globalization.NumberStyles.Integer, Inv, out id)
                    && float.TryParse(part.Substring(c + 1), System.Globalization.NumberStyles.Float, Inv, out lvl)) d[id] = lvl;
            }
            return d;
        }
        /// <summary>
        /// Slots are keys "vp_skills:0" (newest) through "vp_skills:4"; a missing slot or missing
        /// custom data yields null.
        /// </summary>
        static string Get(Player p, int i) { string s; return p.m_customData != null && p.m_customData.TryGetValue(Key + ":" + i, out s) ? s : null; }

        static void Check(Player p, string why)
        {
            try
            {
                // Everything runs inside the try, so a failure is only logged.
                if (p == null || p.m_customData == null || p.GetSkills() == null) return;
                string now = Capture(p);
                string last = Get(p, 0);
                if (last != null)
                {
                    string when;
                    var previous = Parse(last, out when);
                    var current = Parse(now, out _);
                    var drops = new List<string>();
                    foreach (var kv in previous)
                    {
                        float level;
                        // Only losses are reported, and a skill missing from the current levels is
                        // ignored.
                        if (current.TryGetValue(kv.Key, out level) && kv.Value - level > DropWarn)
                            drops.Add(Name(kv.Key) + " " + kv.Value.ToString("0.#", Inv) + " -> " + level.ToString("0.#", Inv));
                    }
                    if (drops.Count > 0)
                    {
                        Plugin.Warn("skill guard: large drop since " + when + ": " + string.Join(", ", drops.ToArray()) + " (vp_skills restore 1 puts them back)");
                        // The in-game message names the first drop and counts the rest, e.g. "and
                        // 2 more".
                        Api.Message("Skill guard: " + drops[0] + (drops.Count > 1 ? " and " + (drops.Count - 1) + " more" : "") + " - see vp_skills.");
                    }
                    // A timer check with unchanged levels leaves the history as it is.
                    if (last.Substring(last.IndexOf('|') + 1) == now.Substring(now.IndexOf('|') + 1) && why == "timer") return;
                }
                // Copies run from the oldest end (slot 3 to 4, then down to 0 to 1), so nothing is
                // overwritten before it moves. The old slot 4 is discarded, and an empty source
                // slot leaves its target unchanged.
                for (int i = Keep - 1; i > 0; i--)
                {
                    string v = Get(p, i - 1);
                    if (v != null) p.m_customData[Key + ":" + i] = v;
                }
                p.m_customData[Key + ":0"] = now;
            }
            catch (Exception e) { Plugin.Warn("skill guard: " + e.Message); }
        }

        static string Name(int id)
        {
            var t = (Skills.SkillType)id;
            var prof = Plugin.ProfOf(t);
            // A non-null Plugin.ProfOf result takes precedence over the enum name; unknown ids
            // fall back to "skill N".
            if (prof != null) return Rules.Display(prof);
            if (Enum.IsDefined(typeof(Skills.SkillType), t)) return t.ToString();
            return "skill " + id;
        }

        static void Command(Terminal.ConsoleEventArgs args)
        {
            var c = args.Context;
            var p = Player.m_localPlayer;
            if (p == null) { c.AddString("vp_skills: no player."); return; }
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (sub == "now") { Check(p, "manual"); c.AddString("vp_skills: snapshot taken."); return; }
            if (sub == "restore")
            {
                if (!Console.instance.IsCheatsEnabled()) { c.AddString("vp_skills restore needs devcommands."); return; }
                int idx = 0;
                // A failed parse leaves idx at 0, so "restore x" uses the newest snapshot. An
                // out-of-range number reports "no snapshot".
                if (args.Length > 2) int.TryParse(args[2], System.Globalization.NumberStyles.Integer, Inv, out idx);
                string snap = Get(p, idx);
                if (snap == null) { c.AddString("vp_skills: no snapshot " + idx + "."); return; }
                string when;
                var want = Parse(snap, out when);
                int n = 0;
                foreach (var sk in p.GetSkills().GetSkillList())
                {
                    float v;
                    if (sk == null || sk.m_info == null || !want.TryGetValue((int)sk.m_info.m_skill, out v)) continue;
                    // Only skills that differ by more than 0.01 are changed. Each is clamped to
                    // 0–100 and has its accumulator reset.
                    if (Mathf.Abs(sk.m_level - v) > 0.01f) { sk.m_level = Mathf.Clamp(v, 0f, 100f); sk.m_accumulator = 0f; n++; }
                }
                c.AddString("vp_skills: restored " + n + " skills from " + when + ".");
                Plugin.Note("skill guard: restored " + n + " skills from snapshot " + idx + " (" + when + ") for " + p.GetPlayerName());
                // Stores the restored levels as the newest snapshot, so the snapshot taken before
                // the restore moves to slot 1.
                Check(p, "restore");
                return;
            }
            for (int i = 0; i < Keep; i++)
            {
                string snap = Get(p, i);
                if (snap == null) continue;
                string when;
                var d = Parse(snap, out when);
                var top = new List<KeyValuePair<int, float>>(d);
                // Sorts descending by level, so each listed line shows up to six of the highest
                // skills, rounded to whole levels.
                top.Sort((a, b) => b.Value.CompareTo(a.Value));
                var sb = new System.Text.StringBuilder();
                sb.Append(i).Append(": ").Append(when).Append(" UTC - ");
                for (int k = 0; k < Math.Min(6, top.Count); k++)
                    sb.Append(Name(top[k].Key)).Append(' ').Append(top[k].Value.ToString("0", Inv)).Append(k < Math.Min(6, top.Count) - 1 ? ", " : "");
                c.AddString(sb.ToString());
            }
            c.AddString("vp_skills now | restore [n] (devcommands)");
        }

        [HarmonyPatch]
        internal static class GuardPatches
        {
            [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
            static void Register()
            {
                // A failure here is only logged.
                try { new Terminal.ConsoleCommand(Key, "[now|restore [n]] - skill snapshots on this character (safety net)", Command); }
                catch (Exception e) { Plugin.Warn("vp_skills command not registered (console API changed?): " + e.Message); }
            }

            [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
            static void Update(Player __instance)
            {
                // Only the local player is tracked, and any exception is swallowed so
                // Player.Update is unaffected.
                try { if (__instance == Player.m_localPlayer) Tick(__instance); } catch { }
            }
        }
    }
}
