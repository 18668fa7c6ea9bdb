/*
 * Starts the plugin and runs the profession choice between server and clients. Awake binds the
 * Professions settings and then each part's settings through Part, so one failing part is logged
 * and switched off alone. It then applies every [HarmonyPatch] class. Clients ask the server
 * through VP_Ask, and a host answers its own player through the same Answer path without a socket.
 * The reply's state (limit, caps, chosen, drop times) is what AllowRaise and AfterRaise use to
 * hold unchosen professions at their cap. The server keeps one record per host and name in a text
 * file. The config lock sends locked entries' values to clients that said hello with the same
 * version, and those clients put the values back whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    // The start, the log, the Professions window's state, the server's records, the join check
    // and the config lock.
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Read from the plugin's own BepInPlugin attribute, so the GUID and version used below are
        /// the ones BepInEx loads.
        /// </summary>
        private static readonly BepInPlugin s_meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
        /// <summary>
        /// Names the Harmony instance, the records file, and the first field of every config-lock
        /// line.
        /// </summary>
        internal static readonly string ModGuid = s_meta.GUID;
        internal static readonly string ModVersion = s_meta.Version.ToString();

        // Client -> server: "VP_Hello"(version), "VP_Ask"(what, profession) with what = state, pick,
        // drop or roster. Server -> client: the rest, each one string.
        private const string RpcHello = "VP_Hello";
        /// <summary>
        /// Each name is registered in OnNewConnection on the side that receives it: VP_Hello and
        /// VP_Ask on the server, the rest on the client.
        /// </summary>
        private const string RpcAsk = "VP_Ask";
        private const string RpcVersion = "VP_Version";
        private const string RpcState = "VP_State";
        private const string RpcMsg = "VP_Msg";
        private const string RpcRoster = "VP_Roster";
        private const string RpcLock = "VP_Lock";
        // The host's own player has no socket; its records use this in place of a host name.
        private const string LocalHost = "local";

        /// <summary>
        /// Lets the static lock code reach this plugin's Config.
        /// </summary>
        private static Plugin s_plugin;
        /// <summary>
        /// Null before Awake, when Warn and Note write to Unity's log with a "CyveNix: " prefix.
        /// </summary>
        private static ManualLogSource s_log;
        /// <summary>
        /// Cleared at every new client connection and set only when the server refuses this client.
        /// </summary>
        internal static string s_serverVersion;

        private static ConfigEntry<float> s_uiScale;
        private static ConfigEntry<int> s_profMax;
        private static ConfigEntry<string> s_profCaps;
        private static ConfigEntry<bool> s_profDrop;
        private static ConfigEntry<float> s_profCooldown;
        private static ConfigEntry<bool> s_profAdmin;
        private static ConfigEntry<float> s_reclaimRadius;
        private static ConfigEntry<bool> s_reclaimNoMetal;

        private static GUIStyle s_win, s_head, s_title, s_text, s_dim, s_gold, s_small, s_row, s_rowSel, s_btn;
        private static bool s_styled;
        private static bool s_open;
        private static string s_sel;
        private static string s_confirmDrop;
        private static Vector2 s_scroll;
        private static Rect s_rect;

        // The state the server sent: s_max, s_caps, s_chosen, s_canDrop, and the drop times.
        private static bool s_active;
        /// <summary>
        /// Limit of chosen professions for this player. It equals the number of professions when
        /// the server's admin bypass applies.
        /// </summary>
        private static int s_max;
        private static bool s_canDrop;
        /// <summary>
        /// s_nextDrop and s_serverNow are server Unix seconds, and s_stateAt is the local real time
        /// when they arrived. DropWait advances the server's clock by local elapsed time, so a
        /// wrong client clock does not matter.
        /// </summary>
        private static long s_nextDrop;
        private static long s_serverNow;
        private static float s_stateAt;
        private static Terminal s_term;   // the console that typed the last add/drop, for the answer
        /// <summary>
        /// The level before the current raise, written by AllowRaise and read by AfterRaise, which
        /// rely on being called in that order for the same skill.
        /// </summary>
        private static float s_raiseFrom;

        // Server: one record per Rules.Key(host, name), and the last levels seen of each.
        private static Dictionary<string, Rules.Record> s_records;
        /// <summary>
        /// Keyed like s_records. It keeps the levels last seen of players who went offline, for the
        /// roster, until the session ends.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> s_lastLevels =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

        /// <summary>
        /// Set when a locked setting changes on the server, the file is reloaded, or a client with
        /// the same version says hello. Update sends the packet at most once every 2 s.
        /// </summary>
        private static bool s_lockDirty;
        /// <summary>
        /// True while PutBack writes a value, so the SettingChanged event that write raises is not
        /// taken as a user change.
        /// </summary>
        private static bool s_puttingBack;
        /// <summary>
        /// The config file's last write time and the next time to check it, used by Update to
        /// notice edits on disk.
        /// </summary>
        private static DateTime s_cfgStamp;
        private static float s_cfgCheckAt;

        internal static bool IsActive
        {
            get { return s_active; }
        }

        internal static void Warn(string text)
        {
            if (s_log != null) s_log.LogWarning(text);
            else Debug.LogWarning("CyveNix: " + text);
        }

        internal static void Note(string text)
        {
            if (s_log != null) s_log.LogInfo(text);
            else Debug.Log("CyveNix: " + text);
        }

        // true: in the middle of the screen; false: top left.
        internal static void Say(string text, bool center)
        {
            // With no local player, as on a dedicated server, the text goes to the log instead.
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
            else Note(text);
        }

        private void Awake()
        {
            s_plugin = this;
            s_log = Logger;
            // The range makes BepInEx keep the value between 0.5 and 3.
            s_uiScale = Config.Bind("Professions", "UiScale", 1f, new ConfigDescription(
                "Size of the Professions window on top of the screen-size scaling (1 = as designed). Client only.",
                new AcceptableValueRange<float>(0.5f, 3f)));
            s_profMax = Config.Bind("Professions", "MaxProfessions", 2,
                "How many professions a player may choose. Server only: players get it from the server.");
            // Neither this nor MaxProfessions carries a lock marker. Players get them inside the
            // state packet from Answer.
            s_profCaps = Config.Bind("Professions", "Caps", Rules.DefaultCaps,
                "Level where a profession stops for a player who hasn't chosen it, 'Profession:level,...' (0-100; one not listed stops at 20). Server only: players get it from the server.");
            s_profDrop = Config.Bind("Professions", "AllowDrop", true,
                "Players may drop a chosen profession (it goes back down to its cap). Server only.");
            s_profCooldown = Config.Bind("Professions", "DropCooldownHours", 168f,
                "Hours after a drop before the player can drop another (168 = a week, 0 = no wait). Server only.");
            // When on, MaxFor gives admins, and the host's own player, as many choices as there
            // are professions.
            s_profAdmin = Config.Bind("Professions", "AdminBypass", false,
                "Players on the admin list (and a host's own player) may choose every profession. Server only.");

            // BindGates comes first: later parts read the tier levels.
            Part("Tier Gates", BindGates);
            // Each Part catches its own exception, so a part that fails to bind is reported and
            // the parts after it still bind. BindGates goes first because later parts read the
            // tier levels.
            Part("Recycle N Reclaim", BindReclaim);
            Part("Profession Benches", () => ProfessionBenches.Bind(Config));
            Part("Builder Bench", () => BuilderBench.Bind(Config));
            Part("Builder Hammers", () => Hammers.Bind(Config));
            Part("Signature Powers", () => Powers.Bind(Config));
            Part("Portals", () => Portals.Bind(Config));
            Part("Removed", () => Removed.Bind(Config));
            Part("Magic", () => Magic.Bind(Config));
            Part("Creatures", () => Creatures.Bind(Config));
            Part("Farmland", () => Farmland.Bind(Config));
            Part("Supply", () => Supply.Bind(Config));
            // Bait also registers itself right after binding, inside the same guard.
            Part("Bait", () => { Bait.Bind(Config); Bait.Register(); });
            Part("Build Menu", () => BuildMenu.Bind(Config));

            Harmony harmony = new Harmony(ModGuid);
            Type[] types;
            // When some types cannot load, the exception's Types array still lists the rest, with
            // null for the failures, which the loop skips.
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            int classes = 0, off = 0;
            foreach (Type t in types)
            {
                // GetTypes includes nested types, so nested patch classes such as SupplyPatches
                // are found. Only classes carrying the attribute directly count.
                if (t == null || !t.IsDefined(typeof(HarmonyPatch), false)) continue;
                classes++;
                // SafePatch.Apply's return is summed as the number of hooks left off, and the
                // warning below reports it.
                off += SafePatch.Apply(harmony, t, Warn);
            }
            if (off > 0) Warn(off + " hook(s) OFF (see above); the rest of " + classes + " hook classes are on.");
            else Note(classes + " hook classes patched, no hook off.");
            PatchReclaim(harmony);

            // Hooked before the first stamp is taken, and the stamp is set now so the first Update
            // does not reload an unchanged file.
            HookLock(Config);
            s_cfgStamp = ConfigStamp();
            Note("CyveNix " + ModVersion + " loaded.");
        }

        private static void Part(string name, Action bind)
        {
            try { bind(); }
            catch (Exception e) { Warn(name + ": settings not bound (" + e.GetType().Name + ": " + e.Message + ") - that part is OFF."); }
        }

        private void Update()
        {
            // Any exception goes to Api.Oops, so one failing frame does not stop later frames.
            try
            {
                Portals.ServerTick();
                Api.Publish(Player.m_localPlayer);
                float now = Time.realtimeSinceStartup;
                ZNet net = ZNet.instance;
                if (net != null && net.IsServer())
                {
                    // On a server, the first call loads the records file. Later calls return the
                    // cached dictionary.
                    Records();
                    // Locked changes and hellos that come within 2 s of the last packet are sent
                    // together in one later packet.
                    if (s_lockDirty && now - _lockPacketAt > 2f)
                    {
                        _lockPacketAt = now;
                        SendLocks();
                    }
                }
                // While the window is open and state has arrived, the roster is asked for again
                // every 10 s.
                if (s_open && s_active && net != null && now - s_rosterAsked > 10f)
                {
                    s_rosterAsked = now;
                    Ask("roster", "");
                }
                // Every 2 s the file's write time is compared. An edit on disk reloads the config,
                // which raises ConfigReloaded: gate cache reset, supply pass and lock handling.
                if (now >= s_cfgCheckAt)
                {
                    s_cfgCheckAt = now + 2f;
                    DateTime stamp = ConfigStamp();
                    if (stamp != s_cfgStamp)
                    {
                        s_cfgStamp = stamp;
                        Config.Reload();
                    }
                }
            }
            catch (Exception e) { Api.Oops("CyveNix/Plugin.Update", e); }
        }

        private DateTime ConfigStamp()
        {
            // MinValue when the file is missing, so deleting and recreating it counts as a change.
            return File.Exists(Config.ConfigFilePath) ? File.GetLastWriteTimeUtc(Config.ConfigFilePath) : DateTime.MinValue;
        }

        // ---- the window ----

        private static Texture2D Tex(Color c)
        {
            // A 1×1 texture of one colour, for window and button backgrounds.
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private static void OpenWindow()
        {
            s_open = true;
            // Setting the roster time now keeps Update's 10 s check from sending a second roster
            // request right after this one.
            s_rosterAsked = Time.realtimeSinceStartup;
            Ask("state", "");
            Ask("roster", "");
        }

        // Seconds until a drop is open again; 0 or less: open now.
        private static long DropWait()
        {
            // Server said next 1000 and now 900, and the state arrived at real time 50. At real
            // time 80 this gives 1000 − (900 + 30) = 70 s. The cast drops fractions of a second.
            return s_nextDrop - (s_serverNow + (long)(Time.realtimeSinceStartup - s_stateAt));
        }

        internal static int CapOf(string prof)
        {
            int cap;
            // 0 for an unknown profession or before any state has arrived.
            return prof != null && s_caps.TryGetValue(prof, out cap) ? cap : 0;
        }

        internal static bool HasProf(string prof)
        {
            return prof != null && s_chosen.Contains(prof);
        }

        internal static bool AdminBypass()
        {
            // Read from the limit the server sent: it is at least the number of professions when
            // MaxFor applied the bypass, or when MaxProfessions is set that high.
            return s_active && s_max >= Rules.All.Length;
        }

        internal static float LocalLevel(string prof)
        {
            Player me = Player.m_localPlayer;
            // 0 with no local player.
            Skills skills = me != null && prof != null ? me.GetSkills() : null;
            return skills != null ? skills.GetSkillLevel(SkillOf(prof)) : 0f;
        }

        private static string HoldersLine(string prof)
        {
            // s_rosterAt stays negative until the first roster arrives, since OnZNetGone sets it
            // to -999.
            if (s_rosterAt < 0f) return "Holders: asking the server...";
            List<string> l = new List<string>();
            foreach (RosterEntry e in s_roster)
            {
                int lv;
                if (!e.Levels.TryGetValue(prof, out lv)) continue;
                // A level of -1 (unknown) leaves out the number: "Ann 40, Bo (offline)".
                l.Add(e.Name + (lv >= 0 ? " " + lv.ToString(CultureInfo.InvariantCulture) : "") + (e.Online ? "" : " (offline)"));
            }
            return l.Count == 0 ? "Nobody holds " + Rules.Display(prof) + " yet." : "Held by: " + string.Join(", ", l.ToArray()) + ".";
        }

        private static void SendPick(string prof)
        {
            Ask("pick", prof);
        }

        private static void SendDrop(string prof)
        {
            Ask("drop", prof);
        }

        // A client asks the server; a host answers its own player at once, the same way.
        private static void Ask(string what, string prof)
        {
            ZNet net = ZNet.instance;
            // Without a network there is nobody to ask, so nothing happens.
            if (net == null) return;
            if (!net.IsServer())
            {
                ZRpc rpc = net.GetServerRPC();
                // Before a server connection exists the RPC is null and the request is dropped.
                if (rpc != null) rpc.Invoke(RpcAsk, what, prof ?? "");
                return;
            }
            // On a host the request is answered at once, under the LocalHost key with a null RPC,
            // so Send calls the client handlers directly.
            if (Player.m_localPlayer != null) Answer(null, LocalHost, Player.m_localPlayer.GetPlayerName(), what, prof);
        }

        private static void Client_State(ZRpc rpc, string packed)
        {
            int max;
            string caps, chosen;
            bool canDrop;
            long next, now;
            // An unreadable packet is logged and the old state is kept.
            if (!Rules.UnpackState(packed, out max, out caps, out chosen, out canDrop, out next, out now))
            {
                Warn("professions: unreadable state from the server: " + packed);
                return;
            }
            HashSet<string> old = s_chosen;
            bool was = s_active;
            s_max = max;
            // The default is 0 here because the server already filled its own default of 20 into
            // the caps it sent.
            s_caps = Rules.ParseCaps(caps, 0);
            s_chosen = new HashSet<string>(Rules.ParseList(chosen));
            s_canDrop = canDrop;
            s_nextDrop = next;
            s_serverNow = now;
            s_stateAt = Time.realtimeSinceStartup;
            // Old and was are captured before this. Only a change from an earlier state caps a
            // profession that left s_chosen, not the first state after joining. Dropping Mining at
            // level 60 with a cap of 20 sets it to 20.
            s_active = true;
            // A dropped profession goes back down to its cap.
            if (was)
                foreach (string p in old)
                    if (!s_chosen.Contains(p)) CapSkill(p);
            // The answer to a console add or drop goes to that console once, then the terminal is
            // forgotten.
            if (s_term != null)
            {
                s_term.AddString(Status());
                s_term = null;
            }
            // Raised after every state update so listeners can refresh.
            Api.RaiseChanged();
        }

        private static void Client_Msg(ZRpc rpc, string text)
        {
            // Shown in the middle of the screen, and echoed to the console that asked, if any.
            Say(text, true);
            if (s_term != null)
            {
                s_term.AddString("professions: " + text);
                s_term = null;
            }
        }

        // Lines "name|online 1/0|Prof:level,..." with level -1 when unknown.
        private static void Client_Roster(ZRpc rpc, string text)
        {
            // Each packet replaces the whole roster.
            s_roster.Clear();
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] f = line.Split('|');
                // Lines with fewer than three fields or an empty name are skipped. This includes
                // the empty text after the last newline.
                if (f.Length < 3 || f[0].Length == 0) continue;
                RosterEntry e = new RosterEntry { Name = f[0], Online = f[1] == "1" };
                foreach (string part in f[2].Split(','))
                {
                    // Example: "Ann|1|Mining:42,Fishing:-1". Parts with no name before the colon,
                    // or a level that isn't an integer, are skipped, including the empty part
                    // after a trailing comma.
                    int colon = part.IndexOf(':');
                    int lv;
                    if (colon > 0 && int.TryParse(part.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out lv))
                        e.Levels[part.Substring(0, colon)] = lv;
                }
                s_roster.Add(e);
            }
            s_rosterAt = Time.realtimeSinceStartup;
        }

        private static void Client_Version(ZRpc rpc, string version)
        {
            // This packet comes only when the server refuses the join, and it arrives before the
            // disconnect.
            s_serverVersion = version;
            Warn("the server runs CyveNix " + version + ", this is " + ModVersion + ".");
        }

        // ---- skills ----

        // The game's own skills (Fishing, Cooking, Farming) by name; a skill mod's skill by an extra
        // member of that name, else by the stable hash of the name.
        private static Skills.SkillType SkillOf(string prof)
        {
            if (Array.IndexOf(VanillaProfessionSkills, prof) >= 0) return (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), prof);
            Skills.SkillType t;
            return Enum.TryParse(prof, out t) ? t : (Skills.SkillType)prof.GetStableHashCode();
        }

        internal static string ProfOf(Skills.SkillType skill)
        {
            // The reverse map is built on the first call from Rules.All. Skills that are no
            // profession give null.
            if (s_skillProf.Count == 0)
                foreach (string p in Rules.All) s_skillProf[SkillOf(p)] = p;
            string prof;
            return s_skillProf.TryGetValue(skill, out prof) ? prof : null;
        }

        private static bool Mine(Skills skills)
        {
            // Compares the Skills object with the local player's, so raises of any other
            // character's skills pass untouched.
            return skills != null && Player.m_localPlayer != null && skills == Player.m_localPlayer.GetSkills();
        }

        internal static bool AllowRaise(Skills skills, Skills.SkillType skillType)
        {
            if (!Mine(skills)) return true;
            // Recorded before the s_active test, so AfterRaise always has the starting level.
            s_raiseFrom = skills.GetSkillLevel(skillType);
            if (!s_active) return true;
            string prof = ProfOf(skillType);
            // The raise is allowed while the profession is not limited or its level is still under
            // the cap. At cap 20, level 19.5 may raise, and a raise that overshoots is brought
            // back to 20 by AfterRaise.
            if (!Rules.Limited(prof, s_chosen) || s_raiseFrom < CapOf(prof)) return true;
            // s_toldCap remembers professions already warned about, so the message shows once per
            // spawn. It is cleared on spawn and on leaving.
            if (s_toldCap.Add(prof))
                Say(Rules.Display(prof) + " stops at level " + CapOf(prof) + ": it isn't one of your professions (Professions button in the inventory, or /professions).", false);
            return false;
        }

        internal static void AfterRaise(Skills skills, Skills.SkillType skillType)
        {
            string prof = ProfOf(skillType);
            // Skills that are no profession and raises of other characters are ignored.
            if (prof == null || !Mine(skills)) return;
            // The raise that crosses the cap ends on it.
            if (s_active && Rules.Limited(prof, s_chosen) && s_raiseFrom < CapOf(prof)) CapSkill(prof);
            // The change event fires only when the whole level changes: 19.8 to 20.1 fires it,
            // 20.1 to 20.4 does not.
            if (Mathf.FloorToInt(skills.GetSkillLevel(skillType)) != Mathf.FloorToInt(s_raiseFrom)) Api.RaiseChanged();
        }

        private static void CapSkill(string prof)
        {
            Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (skills == null) return;
            Skills.SkillType t = SkillOf(prof);
            int cap = CapOf(prof);
            foreach (Skills.Skill sk in skills.GetSkillList())
            {
                // Only a skill above its cap is touched. Level 47.3 at cap 20 becomes 20, with its
                // progress toward the next level zeroed.
                if (sk == null || sk.m_info == null || sk.m_info.m_skill != t || sk.m_level <= cap) continue;
                sk.m_level = cap;
                sk.m_accumulator = 0f;
            }
        }

        // ---- the console command ----

        internal static void RegisterCommand()
        {
            // Registers the same handler under both spellings.
            foreach (string name in new[] { "professions", "/professions" })
                new Terminal.ConsoleCommand(name, "[add|drop <profession>] - your professions: status, choose one, drop one", Command);
        }

        private static void Command(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            // The subcommand is lower-cased, so "ADD" works. No subcommand prints the status.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (sub.Length == 0) { t.AddString(Status()); return; }
            if (sub != "add" && sub != "drop") { t.AddString("professions [add|drop <profession>]"); return; }
            // Add and drop are refused until the server's state has arrived.
            if (!s_active) { t.AddString("professions: no word from the server yet."); return; }
            List<string> words = new List<string>();
            // Every remaining word is joined, so a profession name with spaces can be typed.
            // Normalize returns null for a name it doesn't know.
            for (int i = 2; i < args.Length; i++) words.Add(args[i]);
            string prof = Rules.Normalize(string.Join(" ", words.ToArray()));
            // An unknown name gets the text Rules.CanPick gives for a null profession on an empty
            // record.
            if (prof == null) { t.AddString(Rules.CanPick(new Rules.Record(), null, 0)); return; }
            // Remembered so the reply, whether Client_State or Client_Msg, is printed in this
            // console.
            s_term = t;
            if (sub == "add") SendPick(prof);
            else SendDrop(prof);
        }

        private static string Status()
        {
            if (!s_active) return "Professions: no word from the server yet.";
            List<string> mine = new List<string>(), levels = new List<string>();
            foreach (string p in Rules.All)
            {
                bool has = s_chosen.Contains(p);
                if (has) mine.Add(Rules.Display(p));
                levels.Add(Rules.Display(p) + " " + Mathf.FloorToInt(LocalLevel(p)) + (has ? " (yours)" : " (cap " + CapOf(p) + ")"));
            }
            StringBuilder sb = new StringBuilder();
            // Prints a line like "Professions: 1 of 2 - Mining".
            sb.Append("Professions: ").Append(s_chosen.Count).Append(" of ").Append(s_max)
              .Append(mine.Count > 0 ? " - " + string.Join(", ", mine.ToArray()) : "").Append('\n');
            sb.Append(string.Join(", ", levels.ToArray())).Append('\n');
            // The drop line appears only when drops are allowed and something is chosen.
            if (s_canDrop && s_chosen.Count > 0)
                sb.Append(DropWait() > 0 ? "Next drop in " + Rules.Duration(DropWait()) : "You can drop one now").Append('\n');
            string powers = Powers.Describe(Player.m_localPlayer);
            if (powers.Length > 0) sb.Append(powers).Append('\n');
            sb.Append("professions add <profession> | professions drop <profession>");
            return sb.ToString();
        }

        internal static void OnLocalSpawned(Player p)
        {
            if (p == null) return;
            // Cap warnings may show again in the new life, and the state is asked for again at
            // every spawn.
            s_toldCap.Clear();
            SkillGuard.OnSpawned(p);
            Ask("state", "");
        }

        // ---- server and client ----

        internal static void OnNewConnection(ZNet znet, ZNetPeer peer)
        {
            // A peer without an RPC gets no handlers.
            if (znet == null || peer == null || peer.m_rpc == null) return;
            ZRpc rpc = peer.m_rpc;
            // The server registers the handlers for client requests. A client registers its
            // receivers and at once sends hello with its version.
            if (znet.IsServer())
            {
                rpc.Register<string>(RpcHello, Server_Hello);
                rpc.Register<string, string>(RpcAsk, Server_Ask);
                return;
            }
            // Cleared for the new connection, so a refusal from an earlier server isn't shown.
            s_serverVersion = null;
            rpc.Register<string>(RpcVersion, Client_Version);
            rpc.Register<string>(RpcState, Client_State);
            rpc.Register<string>(RpcMsg, Client_Msg);
            rpc.Register<string>(RpcRoster, Client_Roster);
            rpc.Register<string>(RpcLock, Client_Lock);
            rpc.Register<string>("VP_Portals", Portals.Client_Portals);
            rpc.Invoke(RpcHello, ModVersion);
        }

        private static void Server_Hello(ZRpc rpc, string version)
        {
            // Hello counts only on an exact version match. A match marks the locks dirty, so the
            // new client gets the lock packet within Update's throttle.
            Conn c = s_conns.GetOrCreateValue(rpc);
            c.Hello = version == ModVersion;
            if (c.Hello) s_lockDirty = true;
        }

        // Runs before the game's own check of a joining client; false refuses it.
        internal static bool Server_AllowPeerInfo(ZNet znet, ZRpc rpc)
        {
            // Only a server checks. Elsewhere the join goes ahead.
            if (znet == null || rpc == null || !znet.IsServer()) return true;
            string host = rpc.GetSocket() != null ? rpc.GetSocket().GetHostName() : "";
            ZNetPeer peer = znet.GetPeer(rpc);
            Conn c;
            // Hello must have arrived before this point. The host and player name are stored on
            // the connection for later requests.
            if (s_conns.TryGetValue(rpc, out c) && c.Hello)
            {
                c.Host = host;
                if (peer != null) c.Name = peer.m_playerName ?? "";
                return true;
            }
            Warn("join refused: " + host + " does not run CyveNix " + ModVersion + ".");
            // The version goes out before the connection closes, for the client's error screen.
            rpc.Invoke(RpcVersion, ModVersion);
            if (peer != null) znet.Disconnect(peer);
            return false;
        }

        private static void Server_Ask(ZRpc rpc, string what, string prof)
        {
            Conn c;
            // Requests from connections with no matching hello, or no host recorded at join, are
            // ignored.
            if (rpc == null || !s_conns.TryGetValue(rpc, out c) || !c.Hello || c.Host.Length == 0) return;
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            // The name is refreshed from the peer in case it was empty at join. With no name yet,
            // no answer is sent.
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) c.Name = peer.m_playerName;
            if (c.Name.Length > 0) Answer(rpc, c.Host, c.Name, what, prof);
        }

        private static void Answer(ZRpc rpc, string host, string name, string what, string prof)
        {
            if (what == "roster")
            {
                Send(rpc, RpcRoster, Client_Roster, RosterText());
                return;
            }
            // Only pick and drop change anything, and Normalize may pass null on to Change. A
            // state request only sends the state.
            string err = what == "pick" || what == "drop" ? Change(host, name, Rules.Normalize(prof), what == "pick") : null;
            // An error goes out first. The state always follows, so the client's view matches the
            // record even after a refusal.
            if (err != null) Send(rpc, RpcMsg, Client_Msg, err);
            Rules.Record r = RecordOf(host, name);
            // Caps are parsed with 20 for an unlisted profession, matching the setting's text,
            // then packed with the player's limit, choices, drop rule and times.
            Send(rpc, RpcState, Client_State, Rules.PackState(MaxFor(host), Rules.CapsToString(Rules.ParseCaps(s_profCaps.Value, 20)),
                Rules.Join(r.Chosen), s_profDrop.Value, Rules.NextDrop(r, s_profCooldown.Value), Now()));
        }

        private static void Send(ZRpc rpc, string method, Action<ZRpc, string> local, string text)
        {
            // A null RPC means the host's own player, whose handler is called directly.
            if (rpc != null) rpc.Invoke(method, text);
            else local(null, text);
        }

        private static string Change(string host, string name, string prof, bool pick)
        {
            Rules.Record r = RecordOf(host, name);
            long now = Now();
            // Rules decides whether the change is allowed. A non-null text refuses it and the
            // record is untouched.
            string err = pick ? Rules.CanPick(r, prof, MaxFor(host)) : Rules.CanDrop(r, prof, s_profDrop.Value, s_profCooldown.Value, now);
            if (err != null) return err;
            if (pick)
            {
                r.Chosen.Add(prof);
                // Choices are kept in ordinal order, so the records file and roster list them the
                // same way each time.
                r.Chosen.Sort(StringComparer.Ordinal);
            }
            else
            {
                r.Chosen.Remove(prof);
                // The drop time feeds Rules.NextDrop for the cooldown.
                r.LastDrop = now;
            }
            // The whole records file is rewritten after every change.
            SaveRecords();
            Note("professions: " + r.Name + (pick ? " chose " : " dropped ") + prof + ".");
            return null;
        }

        private static int MaxFor(string host)
        {
            // The host's own player counts as admin. Everyone else is checked by host against the
            // game's admin list. Admin status matters only when AdminBypass is on.
            bool admin = host == LocalHost || (ZNet.instance != null && ZNet.instance.IsAdmin(host));
            return s_profAdmin.Value && admin ? Rules.All.Length : s_profMax.Value;
        }

        private static long Now()
        {
            // Unix seconds, used for drop times and sent in the state packet.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string RecordsPath()
        {
            // The file "<guid>.records.txt" sits in the BepInEx config folder.
            return Path.Combine(Paths.ConfigPath ?? "", ModGuid + ".records.txt");
        }

        private static Dictionary<string, Rules.Record> Records()
        {
            // Loaded once per session. OnZNetGone clears it so the next session reads the file
            // again.
            if (s_records != null) return s_records;
            string path = RecordsPath();
            // A missing file loads as empty text.
            try { s_records = Rules.Load(File.Exists(path) ? File.ReadAllText(path) : ""); }
            catch (Exception e)
            {
                Warn("professions: records not read from " + path + ": " + e.Message);
                // A read failure is logged and the session starts with no records.
                s_records = new Dictionary<string, Rules.Record>(StringComparer.Ordinal);
            }
            Note("professions: " + s_records.Count + " player records (" + path + ").");
            return s_records;
        }

        private static void SaveRecords()
        {
            // A failed write is only logged. The change stays in memory.
            try { File.WriteAllText(RecordsPath(), Rules.Save(Records())); }
            catch (Exception e) { Warn("professions: records not saved: " + e.Message); }
        }

        private static Rules.Record RecordOf(string host, string name)
        {
            string key = Rules.Key(host, name);
            Rules.Record r;
            // A player's first request creates the record in memory. It reaches the file with the
            // next saved change.
            if (!Records().TryGetValue(key, out r))
            {
                r = new Rules.Record { Host = Rules.Clean(host), Name = Rules.Clean(name) };
                // s_records is loaded at this point, since Records() has just run.
                s_records[key] = r;
            }
            return r;
        }

        // Every record's chosen professions with their levels: live from the players online, else
        // the last seen this session.
        private static string RosterText()
        {
            // Maps a record key to live levels. A present key with a null value means online but
            // no levels readable.
            Dictionary<string, Dictionary<string, int>> online = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            if (Player.m_localPlayer != null)
            {
                Dictionary<string, int> mine = new Dictionary<string, int>(StringComparer.Ordinal);
                // The host's own levels come from Api.PerkLevel.
                foreach (string p in Rules.All) mine[p] = Api.PerkLevel(p);
                online[Rules.Key(LocalHost, Player.m_localPlayer.GetPlayerName())] = mine;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Conn c;
                // Only peers whose hello matched are listed.
                if (peer == null || peer.m_rpc == null || !s_conns.TryGetValue(peer.m_rpc, out c) || !c.Hello) continue;
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                Dictionary<string, int> lv = null;
                if (z != null)
                {
                    lv = new Dictionary<string, int>(StringComparer.Ordinal);
                    // A remote player's levels are read from ints named "vp_lv_<profession>" on
                    // its character's ZDO, with 0 when an int is absent. Without the ZDO they stay
                    // null.
                    foreach (string p in Rules.All) lv[p] = z.GetInt("vp_lv_" + p, 0);
                }
                online[Rules.Key(c.Host, peer.m_playerName)] = lv;
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Rules.Record> kv in Records())
            {
                Dictionary<string, int> lv;
                // Online counts even when no levels could be read.
                bool on = online.TryGetValue(kv.Key, out lv);
                // Fresh levels are remembered. Otherwise the levels last seen this session are
                // used.
                if (lv != null) s_lastLevels[kv.Key] = lv;
                else s_lastLevels.TryGetValue(kv.Key, out lv);
                sb.Append(Rules.Clean(kv.Value.Name)).Append('|').Append(on ? '1' : '0').Append('|');
                foreach (string p in kv.Value.Chosen)
                {
                    int n;
                    // -1 marks an unknown level. Each list ends with a comma, which Client_Roster
                    // skips.
                    if (lv == null || !lv.TryGetValue(p, out n)) n = -1;
                    sb.Append(p).Append(':').Append(n.ToString(CultureInfo.InvariantCulture)).Append(',');
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        internal static void OnZNetGone()
        {
            // Resets every client and server session value when the network goes away, so a new
            // session starts with no state, no locks, and records read again from disk.
            s_active = false;
            s_max = 0;
            s_canDrop = false;
            s_nextDrop = 0;
            s_chosen = new HashSet<string>();
            s_caps = new Dictionary<string, int>();
            s_open = false;
            s_sel = null;
            s_confirmDrop = null;
            s_term = null;
            s_toldCap.Clear();
            s_roster.Clear();
            // -999 makes HoldersLine show "asking the server" and lets the 10 s roster check pass
            // at once.
            s_rosterAt = -999f;
            s_rosterAsked = -999f;
            s_records = null;
            s_lastLevels.Clear();
            s_locks.Clear();
            s_lockDirty = false;
            Portals.ServerReset();
            Portals.ClientReset();
            Api.RaiseChanged();
        }

        // ---- the config lock ----

        private static bool IsLocked(ConfigEntryBase e)
        {
            // Lock status comes from the description text. For example, Tier Gates > Enabled is
            // locked through "Server and client (synced)".
            string d = e != null && e.Description != null ? e.Description.Description : null;
            return d != null && (d.Contains("Synced to players by the config lock") || d.Contains("Server-locked") || d.Contains("Server and client (synced)"));
        }

        private static void HookLock(ConfigFile cfg)
        {
            // The set keeps a ConfigFile from being subscribed twice.
            if (!s_hooked.Add(cfg)) return;
            cfg.SettingChanged += (s, e) => { if (e != null) OnSetting(e.ChangedSetting); };
            cfg.ConfigReloaded += (s, e) => OnSetting(null);
        }

        // null: the whole file was reloaded.
        private static void OnSetting(ConfigEntryBase changed)
        {
            // Writes made by PutBack itself are ignored.
            if (s_puttingBack) return;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // On the server, a locked setting changing, or any reload, schedules a new lock
                // packet.
                if (changed == null || IsLocked(changed)) s_lockDirty = true;
                return;
            }
            // On a client, a locked entry that was changed, or every locked entry after a reload,
            // is set back to the server's value.
            foreach (Locked l in s_locks)
                if (changed == null || l.Entry == changed) PutBack(l);
        }

        // Lines "guid/section/key=value" of every locked entry, to each client that said hello.
        private static void SendLocks()
        {
            // Cleared first, so a change during sending marks the locks dirty again.
            s_lockDirty = false;
            StringBuilder sb = new StringBuilder();
            // Each line looks like "guid/Tier Gates/Enabled=true", holding the entry's serialized
            // value.
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in s_plugin.Config)
                if (IsLocked(kv.Value))
                    sb.Append(ModGuid).Append('/').Append(kv.Key.Section).Append('/').Append(kv.Key.Key).Append('=')
                      .Append(kv.Value.GetSerializedValue()).Append('\n');
            string packet = sb.ToString();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Conn c;
                // Only peers with a matching hello get the packet. The host's own player uses the
                // server's values already.
                if (peer != null && peer.m_rpc != null && s_conns.TryGetValue(peer.m_rpc, out c) && c.Hello) peer.m_rpc.Invoke(RpcLock, packet);
            }
        }

        private static void Client_Lock(ZRpc rpc, string packet)
        {
            // Local locked entries keyed "section/key", so only settings that are also locked here
            // can be held.
            Dictionary<string, ConfigEntryBase> mine = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in s_plugin.Config)
                if (IsLocked(kv.Value)) mine[kv.Key.Section + "/" + kv.Key.Key] = kv.Value;
            // Each packet replaces the whole set of held values.
            s_locks.Clear();
            foreach (string line in (packet ?? "").Split('\n'))
            {
                // The first '/' ends the GUID, the second ends the section, and the first '='
                // after it ends the key. The value may contain further '=' signs.
                int a = line.IndexOf('/');
                int b = a < 0 ? -1 : line.IndexOf('/', a + 1);
                int eq = b < 0 ? -1 : line.IndexOf('=', b + 1);
                ConfigEntryBase entry;
                // "guid/Tier Gates/Enabled=true" looks up "Tier Gates/Enabled" and holds "true".
                // Lines with another GUID, a key unknown here, or the wrong shape are skipped.
                if (eq < 0 || line.Substring(0, a) != ModGuid || !mine.TryGetValue(line.Substring(a + 1, eq - a - 1), out entry)) continue;
                s_locks.Add(new Locked { Guid = ModGuid, Entry = entry, Value = line.Substring(eq + 1) });
            }
            foreach (Locked l in s_locks) PutBack(l);
            Note("config lock: " + s_locks.Count + " settings held to the server's values.");
        }

        private static void PutBack(Locked l)
        {
            // A value already matching, or one that failed before, is not written again.
            if (l.Broken || l.Entry.GetSerializedValue() == l.Value) return;
            s_puttingBack = true;
            // The flag is cleared in finally, so an exception from the write cannot leave later
            // changes ignored.
            try { l.Entry.SetSerializedValue(l.Value); }
            finally { s_puttingBack = false; }
            // If the entry doesn't read back the server's text, the value is marked broken, no
            // longer held, and warned about once.
            if (l.Entry.GetSerializedValue() == l.Value) return;
            l.Broken = true;
            Warn("config lock: the server's " + l.Entry.Definition.Section + " > " + l.Entry.Definition.Key + " = '" + l.Value + "' doesn't parse here; your own value stays.");
        }
    }
}
