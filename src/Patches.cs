/*
 * Harmony hooks that hand connection, spawn, skill-raise and console events to Plugin, and add a
 * version note to the connect-error text. Each hook catches its own exceptions: a failing join
 * check lets the player in, a failing skill check lets the raise proceed, and the other hooks log
 * a warning or do nothing. ZNet_OnDestroy is the only hook without a try block.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace CyveNix
{
    // A client refused by a server running another version is told which version that is.
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError"), HarmonyPostfix]
        private static void FejdStartup_ShowConnectError(FejdStartup __instance)
        {
            try
            {
                // The note is added only once Plugin.s_serverVersion holds the server's version.
                if (Plugin.s_serverVersion == null || __instance == null || __instance.m_connectionFailedError == null)
                    return;
                // The note is appended after the vanilla error text that ShowConnectError has just
                // set.
                __instance.m_connectionFailedError.text = __instance.m_connectionFailedError.text +
                    "\n\n<color=orange>CyveNix: the server runs " + Plugin.s_serverVersion +
                    ", you have " + Plugin.ModVersion + ". Update the mod (Gale sync / Thunderstore) and try again.</color>";
            }
            catch (Exception e) { Plugin.Warn("connect error text: " + e.Message); }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
        private static void ZNet_OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            try { Plugin.OnNewConnection(__instance, peer); }
            catch (Exception e) { Plugin.Warn("connection hook failed: " + e.Message); }
        }

        // Runs before vanilla for every joining client.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            try { return Plugin.Server_AllowPeerInfo(__instance, rpc); }
            catch (Exception e) { Plugin.Warn("join check failed, player let in: " + e.Message); return true; }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPostfix]
        private static void ZNet_OnDestroy() { Plugin.OnZNetGone(); }

        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            try { Plugin.OnLocalSpawned(__instance); }
            catch (Exception e) { Plugin.Warn("spawn hook failed: " + e.Message); }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill"), HarmonyPrefix]
        private static bool Skills_RaiseSkill_Pre(Skills __instance, Skills.SkillType skillType)
        {
            // False from Plugin.AllowRaise skips the vanilla RaiseSkill, so the skill does not
            // gain; an exception lets it gain.
            try { return Plugin.AllowRaise(__instance, skillType); }
            catch { return true; }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill"), HarmonyPostfix]
        private static void Skills_RaiseSkill_Post(Skills __instance, Skills.SkillType skillType)
        {
            // Runs after every RaiseSkill call, including ones the prefix skipped.
            try { Plugin.AfterRaise(__instance, skillType); }
            catch { }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
        private static void Terminal_InitTerminal()
        {
            try { Plugin.RegisterCommand(); }
            catch (Exception e) { Plugin.Warn("could not add /professions: " + e.Message); }
        }
    }
}
