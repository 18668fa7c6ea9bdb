/*
 * Holds the profession rules: the twelve canonical keys, the words players may type for them,
 * per-profession caps, the pick and drop checks, and the text formats for saved records and a
 * packed state string. Player words pass through Normalize, which every parser uses, so stored and
 * compared values are canonical keys. Save writes one host|name|chosen|lastDrop line per record,
 * and Load reads it back keyed by Key(host, name). CanPick and CanDrop return null when the action
 * is allowed and otherwise the message to show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyveNix
{
    public static class Rules
    {
        /// <summary>
        /// The canonical keys. This order sets the order of CapsToString output and of the list
        /// shown for an unknown profession.
        /// </summary>
        public static readonly string[] All = { "Blacksmithing", "Building", "Cooking", "Exploration", "Farming", "Fishing", "Jewelcrafting",
            "Lumberjacking", "Mining", "Ranching", "Sailing", "Weaponsmithing" };

        // A key is stored as the profession and shown as the title: Blacksmithing is the Blacksmith,
        // Lumberjacking the Lumberjack, Jewelcrafting the Alchemist and Fishing the Angler.
        public static string Display(string prof) { return prof == "Jewelcrafting" ? "Alchemist" : prof; }
        /// <summary>
        /// Unlike Display, which renames only Jewelcrafting, this gives every listed profession a
        /// role name, and an unknown key comes back unchanged.
        /// </summary>
        public static string Title(string prof)
        {
            switch (prof)
            {
                case "Blacksmithing": return "Blacksmith";
                case "Weaponsmithing": return "Weaponsmith";
                case "Cooking": return "Cook";
                case "Farming": return "Farmer";
                case "Mining": return "Miner";
                case "Ranching": return "Rancher";
                case "Sailing": return "Sailor";
                case "Building": return "Builder";
                case "Exploration": return "Explorer";
                case "Jewelcrafting": return "Alchemist";
                case "Lumberjacking": return "Lumberjack";
                case "Fishing": return "Angler";
                default: return prof;
            }
        }

        private static readonly Dictionary<string, string> s_alias; // lower-cased "add" word -> stored profession key

        // Default per-profession caps: 20 for everything but Sailing, which is capped at 10.
        public const string DefaultCaps = "Blacksmithing:20,Building:20,Cooking:20,Exploration:20,Farming:20,Fishing:20,Jewelcrafting:20,Lumberjacking:20,Mining:20,Ranching:20,Sailing:10,Weaponsmithing:20";

        /// <summary>
        /// Trims, then looks the word up ignoring case: " Miner " gives "Mining", while null or an
        /// unknown word gives null. A spaced alias such as "mystic crafting" can match only when
        /// passed here directly, since ParseList splits on spaces.
        /// </summary>
        public static string Normalize(string s)
        {
            if (s == null) return null;
            string key;
            return s_alias.TryGetValue(s.Trim(), out key) ? key : null;
        }

        // "Farming:50,Mining:20" -> per-profession overrides; anything not listed keeps the default cap.
        // Every profession gets a cap (a missing one is NOT exempt), and a value is clamped to 0-100 so a server
        // can't switch a cap off by typing -1.
        public static Dictionary<string, int> ParseCaps(string text, int def)
        {
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.Ordinal);
            // Every profession is seeded with the clamped default first, so the result always has
            // all twelve keys.
            foreach (string n in All) d[n] = Clamp(def);
            foreach (string part in (text ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = part.IndexOf(':');
                // A part with no colon, or one that starts with the colon, is skipped.
                if (colon <= 0) continue;
                string prof = Normalize(part.Substring(0, colon));
                int n;
                // Unknown names and non-integers are ignored, and a later entry for the same
                // profession wins: "Sailing:150,sail:5" ends with Sailing at 5, while
                // "Sailing:150" alone gives 100.
                if (prof != null && int.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) d[prof] = Clamp(n);
            }
            return d;
        }

        public static string CapsToString(Dictionary<string, int> caps)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string n in All)
            {
                int c;
                // Writes professions in All order and skips any that caps lacks. A null dictionary
                // gives an empty string, and keys outside All are never written.
                if (caps == null || !caps.TryGetValue(n, out c)) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(n).Append(':').Append(c.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static int Clamp(int n) { return Math.Max(0, Math.Min(100, n)); }

        // "Farmer, fish; Anglers" -> ["Farming","Fishing"] (deduped, canonical, sorted).
        public static List<string> ParseList(string text)
        {
            List<string> list = new List<string>();
            // Splits on commas, semicolons and spaces, and words that Normalize does not know are
            // dropped without error.
            foreach (string raw in (text ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = Normalize(raw);
                if (n != null && !list.Contains(n)) list.Add(n);
            }
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        public static string Join(IEnumerable<string> list)
        {
            // Sorts a copy, so the caller's collection keeps its order, and null gives an empty
            // string.
            List<string> l = new List<string>(list ?? new string[0]);
            l.Sort(StringComparer.Ordinal);
            return string.Join(",", l.ToArray());
        }

        /// <summary>
        /// The host keeps its case but the name is lower-cased, so "Bob" and "bob" on one host
        /// share a record.
        /// </summary>
        public static string Key(string host, string name) { return Clean(host) + "|" + Clean(name).ToLowerInvariant(); }
        /// <summary>
        /// Strips '|', CR and LF so a value cannot split a saved line or field, then trims and cuts
        /// the result to 64 characters.
        /// </summary>
        public static string Clean(string s) { s = (s ?? string.Empty).Replace("|", "").Replace("\r", "").Replace("\n", "").Trim(); return s.Length > 64 ? s.Substring(0, 64) : s; }

        public static string Save(Dictionary<string, Record> records)
        {
            // Lines are ordered by dictionary key, so the same records always save to the same
            // text.
            List<string> keys = new List<string>(records.Keys);
            keys.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder();
            foreach (string k in keys)
            {
                Record r = records[k];
                sb.Append(Clean(r.Host)).Append('|').Append(Clean(r.Name)).Append('|').Append(Join(r.Chosen)).Append('|')
                  .Append(r.LastDrop.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return sb.ToString();
        }

        public static Dictionary<string, Record> Load(string text)
        {
            Dictionary<string, Record> records = new Dictionary<string, Record>(StringComparer.Ordinal);
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                // Trimming '\r' accepts CRLF text. Lines with fewer than three fields or a blank
                // host or name, such as the empty one after the last newline, are skipped.
                string[] f = line.Trim('\r').Split('|');
                if (f.Length < 3 || f[0].Trim().Length == 0 || f[1].Trim().Length == 0) continue;
                Record r = new Record { Host = Clean(f[0]), Name = Clean(f[1]), Chosen = ParseList(f[2]) };
                long ld;
                // A missing or unreadable fourth field leaves LastDrop at 0, which NextDrop treats
                // as never dropped.
                if (f.Length >= 4 && long.TryParse(f[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ld)) r.LastDrop = ld;
                // A later line with the same key replaces an earlier one.
                records[Key(r.Host, r.Name)] = r;
            }
            return records;
        }

        // A player may take a profession when it is real, they don't already have it and they are under the
        // maximum number of professions.
        public static string CanPick(Record r, string prof, int max)
        {
            // A null profession means Normalize found no match, so the reply lists every display
            // name.
            if (prof == null)
            {
                List<string> names = new List<string>();
                foreach (string p in All) names.Add(Display(p));
                return "Unknown profession. Choose from: " + string.Join(", ", names.ToArray()) + ".";
            }
            // Ownership is checked before the count, so a player at the maximum who repeats a
            // profession is told they already have it.
            if (r.Chosen.Contains(prof)) return "You already have " + Display(prof) + ".";
            if (r.Chosen.Count >= max) return "You already have " + max + " professions (" + string.Join(", ", r.Chosen.ToArray()) + ").";
            return null;
        }

        // A player may drop a profession only when the server allows it, they have it and the cooldown has
        // passed.
        public static string CanDrop(Record r, string prof, bool allowed, double cooldownHours, long now)
        {
            if (!allowed) return "Professions can't be dropped on this server.";
            if (prof == null || !r.Chosen.Contains(prof)) return "You don't have that profession.";
            // With LastDrop 1000 and a 2-hour cooldown the next drop is at 8200. At now 5000, left
            // is 3200 and the reply reads "53m". A NextDrop of 0 makes left negative, so the drop
            // is allowed.
            long left = NextDrop(r, cooldownHours) - now;
            return left > 0 ? "You can drop a profession again in " + Duration(left) + "." : null;
        }

        // When dropping a profession is open again. Zero while the account could drop now (never dropped one,
        // or the server isn't counting hours).
        public static long NextDrop(Record r, double cooldownHours)
        {
            // Hours become whole seconds, so LastDrop and now must be in seconds. A cooldown of
            // 1.5 hours adds 5400.
            return r.LastDrop <= 0 || cooldownHours <= 0 ? 0 : r.LastDrop + (long)(cooldownHours * 3600.0);
        }

        public static string Duration(long seconds)
        {
            // Shows only the two largest units: 90061 seconds reads "1d 1h", and anything under a
            // minute reads "1m".
            if (seconds >= 86400) { long d = seconds / 86400, h = (seconds % 86400) / 3600; return d + "d " + h + "h"; }
            if (seconds >= 3600) return (seconds / 3600) + "h " + ((seconds % 3600) / 60) + "m";
            return Math.Max(1, seconds / 60) + "m";
        }

        // True when the profession is one the caller does not already have.
        public static bool Limited(string prof, ICollection<string> chosen)
        {
            // A null profession is never limited, and a null chosen list counts as having none.
            return prof != null && (chosen == null || !chosen.Contains(prof));
        }

        // "max|caps|chosen|canDrop|nextDrop|now"
        public static string PackState(int max, string caps, string chosen, bool canDrop, long nextDrop, long now)
        {
            // Fields are split on '|', so caps and chosen must not contain one. Otherwise
            // UnpackState sees a count other than six fields and returns false.
            return max.ToString(CultureInfo.InvariantCulture) + "|" + caps + "|" + chosen + "|" + (canDrop ? "1" : "0") + "|" + nextDrop.ToString(CultureInfo.InvariantCulture) + "|" + now.ToString(CultureInfo.InvariantCulture);
        }
        public static bool UnpackState(string s, out int max, out string caps, out string chosen, out bool canDrop, out long nextDrop, out long now)
        {
            // On a wrong field count every output keeps these defaults. When a number fails to
            // parse, caps, chosen and canDrop are already filled in.
            max = 0; caps = ""; chosen = ""; canDrop = false; nextDrop = 0; now = 0;
            string[] f = (s ?? "").Split('|');
            if (f.Length != 6) return false;
            caps = f[1]; chosen = f[2]; canDrop = f[3] == "1";
            return int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out max) && long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out nextDrop) && long.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out now);
        }

        static Rules()
        {
            // The table compares ignoring case, so these lower-case keys also match "Farmer" or
            // "FARM". Being the static constructor, it fills the table before any member of Rules
            // runs.
            Dictionary<string, string> a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            a["blacksmithing"] = "Blacksmithing"; a["blacksmith"] = "Blacksmithing"; a["smith"] = "Blacksmithing"; a["smithing"] = "Blacksmithing"; a["armorsmith"] = "Blacksmithing"; a["armorsmithing"] = "Blacksmithing"; a["armor"] = "Blacksmithing";
            a["weaponsmithing"] = "Weaponsmithing"; a["weaponsmith"] = "Weaponsmithing"; a["weapons"] = "Weaponsmithing"; a["weapon"] = "Weaponsmithing";
            a["cooking"] = "Cooking"; a["cook"] = "Cooking"; a["chef"] = "Cooking";
            a["farming"] = "Farming"; a["farm"] = "Farming"; a["farmer"] = "Farming";
            a["mining"] = "Mining"; a["mine"] = "Mining"; a["miner"] = "Mining";
            a["ranching"] = "Ranching"; a["ranch"] = "Ranching"; a["rancher"] = "Ranching";
            a["sailing"] = "Sailing"; a["sail"] = "Sailing"; a["sailor"] = "Sailing";
            a["building"] = "Building"; a["builder"] = "Building"; a["build"] = "Building";
            a["exploration"] = "Exploration"; a["explorer"] = "Exploration"; a["explore"] = "Exploration"; a["scout"] = "Exploration";
            a["jewelcrafting"] = "Jewelcrafting"; a["alchemist"] = "Jewelcrafting"; a["jeweler"] = "Jewelcrafting"; a["jeweller"] = "Jewelcrafting"; a["jewel"] = "Jewelcrafting"; a["gems"] = "Jewelcrafting"; a["mystic"] = "Jewelcrafting"; a["mysticcrafting"] = "Jewelcrafting"; a["mystic crafting"] = "Jewelcrafting"; a["mystic_crafting"] = "Jewelcrafting"; a["wizardry"] = "Jewelcrafting";
            a["fishing"] = "Fishing"; a["fish"] = "Fishing"; a["angler"] = "Fishing"; a["angling"] = "Fishing"; a["fisher"] = "Fishing"; a["fisherman"] = "Fishing";
            a["lumberjacking"] = "Lumberjacking"; a["lumberjack"] = "Lumberjacking"; a["woodcutting"] = "Lumberjacking"; a["wood"] = "Lumberjacking";
            s_alias = a;
        }

        /// <summary>
        /// Host and Name are cleaned when loaded. After Load, Chosen holds canonical keys,
        /// deduplicated and sorted, and LastDrop is in seconds, with 0 meaning no drop recorded.
        /// </summary>
        public sealed class Record { public string Host = string.Empty; public string Name = string.Empty; public List<string> Chosen = new List<string>(); public long LastDrop; }
    }
}
