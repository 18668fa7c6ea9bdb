/*
 * Limits how many portals each character may own, with the server counting and the client
 * enforcing. ServerTick, at most every CountInterval seconds (never under 3), counts every ZDO of
 * a portal prefab by its creator, then sends each ready peer a "count|limit|exempt|tags" string
 * over the VP_Portals RPC. Client_Portals stores those values, Status formats them, and the
 * TryPlacePiece patches refuse a portal once the count reaches the limit and count one up after a
 * successful placement. ServerReset and ClientReset drop the cached prefab lists and the received
 * values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CyveNix
{
    // The server counts the portals each character owns and tells every client its count and
    // limit; the client refuses to place a portal beyond the limit.
    internal static class Portals
    {
        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<bool> s_adminsExempt;
        private static ConfigEntry<int> s_max;
        private static ConfigEntry<float> s_interval;
        /// <summary>
        /// Time.time at which the next count may run; ServerReset sets it to 0 so the next tick
        /// counts at once.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Names of every network prefab with a TeleportWorld component, found once and kept until
        /// ServerReset.
        /// </summary>
        private static List<string> s_prefabs;
        /// <summary>
        /// The subset of s_prefabs whose hash is not in the game's portal prefab list and so must
        /// be found by an iterative prefab search.
        /// </summary>
        private static List<string> s_slowPrefabs;
        private static bool s_exempt;
        /// <summary>
        /// Client copies of the last server message; s_limit stays -1 until one arrives, which
        /// turns off both the status line and the placement limit.
        /// </summary>
        private static int s_count = -1;
        private static int s_limit = -1;
        private static string s_tags = string.Empty;

        internal static void Bind(ConfigFile cfg)
        {
            s_on = cfg.Bind("Portals", "Enabled", true,
                "Server only. Each character may own at most MaxPerPlayer portals (every portal piece, modded ones included). Ships, not portal networks.");
            s_max = cfg.Bind("Portals", "MaxPerPlayer", 2,
                "Server only. Portals a character may own at once: one at home and one out in the world. Remove one (or let someone else build it) to place another.");
            s_adminsExempt = cfg.Bind("Portals", "AdminsExempt", true,
                "Server only. Players on the admin list are not limited.");
            s_interval = cfg.Bind("Portals", "CountInterval", 10f,
                "Server only. Seconds between portal counts.");
        }

        internal static void ServerTick()
        {
            if (s_on == null || !s_on.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            if (Time.time < s_next) return;
            // The interval is clamped to at least 3 seconds: a CountInterval of 1 still counts
            // every 3 seconds.
            s_next = Time.time + Mathf.Max(3f, s_interval.Value);
            try
            {
                if (s_prefabs == null)
                {
                    // Portal prefabs missing from the game's own portal list are found by a prefab scan.
                    s_prefabs = new List<string>();
                    if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                    {
                        foreach (GameObject p in ZNetScene.instance.m_prefabs)
                            if (p != null && p.GetComponent<TeleportWorld>() != null) s_prefabs.Add(p.name);
                    }
                    s_slowPrefabs = new List<string>();
                    List<int> indexed = Game.instance != null ? Game.instance.PortalPrefabHash : null;
                    foreach (string name in s_prefabs)
                        if (indexed == null || !indexed.Contains(name.GetStableHashCode())) s_slowPrefabs.Add(name);
                    Plugin.Note("portals: " + s_prefabs.Count + " portal prefabs: " + string.Join(", ", s_prefabs.ToArray()) +
                        (s_slowPrefabs.Count > 0 ? " (scanned: " + string.Join(", ", s_slowPrefabs.ToArray()) + ")" : ""));
                }

                Dictionary<long, List<string>> owned = new Dictionary<long, List<string>>();
                // Shared by both passes, so a portal returned by the portal list and by a prefab
                // search is counted once.
                HashSet<ZDO> seen = new HashSet<ZDO>();
                foreach (ZDO z in ZDOMan.instance.GetPortalList()) Count(z, owned, seen);
                List<ZDO> found = new List<ZDO>();
                foreach (string name in s_slowPrefabs)
                {
                    found.Clear();
                    int index = 0;
                    // The iterative search returns false until it has finished; looping here
                    // completes the whole search within this tick.
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref index)) { }
                    foreach (ZDO z in found) Count(z, owned, seen);
                }

                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Only peers with an RPC connection that report ready receive a count.
                    if (peer == null || peer.m_rpc == null || !peer.IsReady()) continue;
                    ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                    // Portals are counted by creator player ID, so a peer whose character ZDO is
                    // not found or has no player ID is skipped.
                    long playerId = character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    if (playerId == 0L) continue;
                    List<string> tags;
                    owned.TryGetValue(playerId, out tags);
                    int count = tags != null ? tags.Count : 0;
                    bool exempt = false;
                    try
                    {
                        string host = peer.m_rpc.GetSocket() != null ? peer.m_rpc.GetSocket().GetHostName() : string.Empty;
                        // Exemption is checked against the admin list by the socket's host name; a
                        // missing socket or an error leaves the peer not exempt.
                        exempt = s_adminsExempt.Value && host.Length > 0 && ZNet.instance.IsAdmin(host);
                    }
                    catch { }
                    // Example: a player owning portals tagged "home" and "mine" under a limit of 2
                    // receives "2|2|0|home, mine".
                    string msg = count.ToString(CultureInfo.InvariantCulture) + "|" +
                        s_max.Value.ToString(CultureInfo.InvariantCulture) + "|" +
                        (exempt ? "1" : "0") + "|" +
                        (tags != null ? string.Join(", ", tags.ToArray()) : string.Empty);
                    peer.m_rpc.Invoke("VP_Portals", new object[] { msg });
                }
            }
            catch (Exception e) { Plugin.Warn("portals: " + e.Message); }
        }

        private static void Count(ZDO z, Dictionary<long, List<string>> owned, HashSet<ZDO> seen)
        {
            // Null ZDOs and ones already counted this tick are ignored.
            if (z == null || !seen.Add(z)) return;
            long creator = z.GetLong(ZDOVars.s_creator, 0L);
            // Portals without a recorded creator are owned by nobody and not counted.
            if (creator == 0L) return;
            List<string> tags;
            if (!owned.TryGetValue(creator, out tags))
            {
                tags = new List<string>();
                owned[creator] = tags;
            }
            string tag = z.GetString(ZDOVars.s_tag, string.Empty);
            // Untagged portals still count and appear as "(no tag)".
            tags.Add(tag.Length > 0 ? tag : "(no tag)");
        }

        internal static void ServerReset()
        {
            s_prefabs = null;
            s_slowPrefabs = null;
            s_next = 0f;
        }

        internal static void ClientReset()
        {
            s_count = -1;
            s_limit = -1;
            s_exempt = false;
            s_tags = string.Empty;
        }

        internal static void Client_Portals(ZRpc rpc, string msg)
        {
            try
            {
                // At most four parts, so a '|' inside the tag list stays in the last part.
                string[] parts = (msg ?? string.Empty).Split(new char[] { '|' }, 4);
                // Messages with fewer than three fields leave the stored values as they were.
                if (parts.Length < 3) return;
                // A malformed number throws and is logged; fields parsed before it keep their new
                // values.
                s_count = int.Parse(parts[0], CultureInfo.InvariantCulture);
                s_limit = int.Parse(parts[1], CultureInfo.InvariantCulture);
                s_exempt = parts[2] == "1";
                s_tags = parts.Length > 3 ? parts[3] : string.Empty;
            }
            catch (Exception e) { Plugin.Warn("portals: " + e.Message); }
        }

        internal static string Status()
        {
            // Null means no count has arrived from the server yet.
            if (s_limit < 0) return null;
            return "Portals: " + s_count + " of " + s_limit + (s_exempt ? " (admin: no limit)" : "") +
                (s_tags.Length > 0 ? " - " + s_tags : "");
        }

        [HarmonyPatch]
        internal static class PortalPatches
        {
            [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix]
            private static bool TryPlacePiece(Player __instance, Piece piece, ref bool __result)
            {
                try
                {
                    // Nothing is limited before the first server message or for an exempt admin.
                    if (piece == null || __instance != Player.m_localPlayer || s_limit < 0 || s_exempt) return true;
                    if (piece.GetComponent<TeleportWorld>() == null) return true;
                    // Example: owning 2 with a limit of 2 refuses the third portal.
                    if (s_count >= s_limit)
                    {
                        __instance.Message(MessageHud.MessageType.Center,
                            "You already own " + s_count + " portal" + (s_count == 1 ? "" : "s") +
                            (s_tags.Length > 0 ? " (" + s_tags + ")" : "") + ". The limit is " + s_limit +
                            ": take one down to build another. Ships carry the rest.");
                        // Setting __result and returning false skips the vanilla placement and
                        // reports it as failed.
                        __result = false;
                        return false;
                    }
                }
                catch { }
                return true;
            }

            [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPostfix]
            private static void TryPlacePiecePost(Player __instance, Piece piece, bool __result)
            {
                try
                {
                    // After a successful placement the local count rises by one, so a further
                    // portal is refused before the next server count arrives; that count then
                    // replaces the value.
                    if (__result && piece != null && __instance == Player.m_localPlayer && s_limit >= 0 &&
                        piece.GetComponent<TeleportWorld>() != null)
                        s_count++;
                }
                catch { }
            }
        }
    }
}
