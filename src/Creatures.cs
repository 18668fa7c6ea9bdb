using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
  // Non-combat creatures that hunt players by configured rules (crabs by default), driven from MonsterAI.
  internal static class Creatures
  {
    // per-instance state, keyed by AI instance id
    private static readonly Dictionary<string, Spec> s_specs = new Dictionary<string, Spec>(StringComparer.Ordinal);
    /// <summary>
    /// Next time each creature may pinch, keyed by Unity instance id. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, float> s_next = new Dictionary<int, float>();
    /// <summary>
    /// Spec per AI instance; null marks a creature that is not configured. Cleared whenever the
    /// Aggressive string changes.
    /// </summary>
    private static readonly Dictionary<int, Spec> s_byInstance = new Dictionary<int, Spec>();

    // configurable damage multiplier for everything a creature deals: applied where damage actually lands, so
    // it covers all attacks (melee, projectiles, area damage).
    private static BepInEx.Configuration.ConfigEntry<string> s_list, s_dmg;
    private static BepInEx.Configuration.ConfigEntry<float> s_perStar;
    private static string s_parsed;                 // raw value the specs were parsed from (cache key)
    private static string s_byInstanceFor;          // raw value the per-instance lookups were cached for
    private static string s_rulesFor;               // raw value the damage rules were parsed from

    private sealed class Spec { public float Damage, Range, Interval; }

    // creatures without an attack of their own, hunting on their own; add/remove entries by config (prefab:damage:range:interval)
    internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
    {
      s_list = cfg.Bind("Creatures", "Aggressive", "Animal_Crab_RtD:16:7:1.8",
        "Creatures without an attack of their own that hunt players: 'Prefab:damage:aggro range:seconds between pinches', separated by ','. Damage is slash at one star less; it grows with stars. Synced to players by the config lock.");
      s_perStar = cfg.Bind("Creatures", "DamagePerStar", 0.25f,
        "Extra damage per star for these creatures (0.25 = +25% per star, same as StarLevelSystem's).");
      s_dmg = cfg.Bind("Creatures", "Damage", "Animal_Dolphin_RtD:0.3, Neck_RtD:0.5, Skeleton*:0.7",
        "Multiplier on all damage a creature deals: 'Prefab:multiplier, Prefab:multiplier'. A name may end in * (Skeleton* = every prefab starting with Skeleton); exact names win. Applied to each hit as it lands, so creatures sharing an attack are tuned separately. 1 = unchanged. StarLevelSystem's star and distance bonuses stack underneath. Synced to players by the config lock; applies live.");
      s_dmg.SettingChanged += delegate { ApplyDamage(ZNetScene.instance, "config"); };   // changed live: re-parse now
    }

    // rules are parsed on the next hit if this does not run
    internal static void ApplyDamage(ZNetScene zs, string why) { ParseRules(why); }
    private static readonly Dictionary<string, float> s_exact = new Dictionary<string, float>(StringComparer.Ordinal);
    private static readonly List<KeyValuePair<string, float>> s_prefix = new List<KeyValuePair<string, float>>();
    private static readonly Dictionary<string, float> s_cache = new Dictionary<string, float>(StringComparer.Ordinal);

    private static void ParseRules(string why)
    {
      string raw = s_dmg != null ? s_dmg.Value ?? string.Empty : string.Empty;
      // Changes are detected by reference. A config write that produces a new string with the same
      // text still re-parses, which is harmless.
      if (ReferenceEquals(raw, s_rulesFor)) return;        // same string object: unchanged
      s_rulesFor = raw;
      s_exact.Clear(); s_prefix.Clear(); s_cache.Clear();
      foreach (string part in raw.Split(','))
      {
        string[] kv = part.Trim().Split(':');
        if (kv.Length != 2 || kv[0].Length == 0) continue;
        // Non-positive or unparsable multipliers are dropped, so a creature cannot be set to deal
        // zero or negative damage this way.
        if (!float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float m) || m <= 0f) continue;
        string name = kv[0].Trim();
        // The prefix rules keep their config order, and the first match wins. Exact names are
        // checked before any prefix.
        if (name.EndsWith("*", StringComparison.Ordinal)) s_prefix.Add(new KeyValuePair<string, float>(name.Substring(0, name.Length - 1), m));
        else s_exact[name] = m;
      }
      if (why != null) Plugin.Note("creatures: damage rules: " + s_exact.Count + " creatures, " + s_prefix.Count + " patterns (" + why + ").");
    }

    private static float MultiplierFor(string prefab)
    {
      ParseRules(null);
      // Each resolved prefab is cached, including the default 1. The cache is cleared on every
      // re-parse.
      if (s_cache.TryGetValue(prefab, out float m)) return m;
      if (!s_exact.TryGetValue(prefab, out m))
      {
        m = 1f;
        foreach (KeyValuePair<string, float> kv in s_prefix)
          if (prefab.StartsWith(kv.Key, StringComparison.Ordinal)) { m = kv.Value; break; }
      }
      s_cache[prefab] = m;
      return m;
    }

    // Creature damage, at one place that covers every attack (melee, projectiles, area): the hit carries the
    // attacker, and its damage is multiplied by the attacker's configured factor.
    internal static void ScaleHit(HitData hit)
    {
      // Returns early only when no rules are parsed and the config string is the same one those
      // empty rules came from. A changed string falls through and gets parsed by MultiplierFor.
      if (hit == null || s_dmg == null || s_exact.Count == 0 && s_prefix.Count == 0 && (object)s_dmg.Value == (object)s_rulesFor) return;
      Character attacker = hit.GetAttacker();
      if (attacker == null || attacker.IsPlayer()) return; // hits by players are left alone
      float m = MultiplierFor(Utils.GetPrefabName(attacker.gameObject));
      // A factor of 1 is skipped, so unlisted creatures keep their hits untouched.
      if (!Mathf.Approximately(m, 1f)) hit.m_damage.Modify(m);
    }

    private static Spec SpecOf(string prefab)
    {
      string raw = s_list.Value ?? string.Empty;
      if (!ReferenceEquals(raw, s_parsed))                 // same string object as last time: unchanged
      {
        s_parsed = raw;
        s_specs.Clear();
        foreach (string part in raw.Split(','))
        {
          string[] kv = part.Trim().Split(':');
          // Damage and range are parsed straight from the text without trimming, so spaces inside
          // an entry make it fail to parse. The prefab name is trimmed only at its outer edge.
          if (kv.Length >= 3 && kv[0].Length > 0
            && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dmg)
            && float.TryParse(kv[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float range))
          {
            float interval = kv.Length >= 4 && float.TryParse(kv[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float iv) ? iv : 1.8f;
            // The interval is clamped to at least 0.5 s, so a config of 0.1 still pinches at most
            // twice a second. A missing or bad interval defaults to 1.8 s.
            s_specs[kv[0]] = new Spec { Damage = dmg, Range = range, Interval = Mathf.Max(0.5f, interval) };
          }
        }
      }
      return prefab != null && s_specs.TryGetValue(prefab, out Spec spec) ? spec : null;
    }

    // Creatures with no attack of their own do not hunt: radius and damage checks in MonsterAI, after its normal
    // update so patrol and evasion still run; creatures that attack normally are left alone entirely.
    [HarmonyPatch]
    internal static class CreaturePatches
    {
      private static readonly AccessTools.FieldRef<BaseAI, Character> s_char = SafePatch.FieldRef<BaseAI, Character>("m_character", Plugin.Warn);

      [HarmonyPatch(typeof(ZNetScene), "Awake")]
      [HarmonyPostfix]
      [HarmonyPriority(Priority.Last)]
      private static void ZNetScene_Awake()
      {
        // re-read from config each world
        try { s_rulesFor = null; ParseRules("boot"); }
        catch (Exception ex) { Plugin.Warn("creatures: " + ex.Message); }
      }

      [HarmonyPatch(typeof(Character), "RPC_Damage")]
      [HarmonyPrefix]
      private static void RPC_Damage(HitData hit) { try { Creatures.ScaleHit(hit); } catch (Exception) { } }

      [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
      [HarmonyPostfix]
      private static void Update(MonsterAI __instance, float dt, ref bool __result)
      {
        try
        {
          // expire entries if the configuration changed since they were cached
          if (!ReferenceEquals(s_list.Value, s_byInstanceFor)) { s_byInstanceFor = s_list.Value; s_byInstance.Clear(); }
          int id = __instance.GetInstanceID();
          if (!s_byInstance.TryGetValue(id, out Spec spec))
          {
            spec = SpecOf(Utils.GetPrefabName(__instance.gameObject));
            s_byInstance[id] = spec;                       // null caches "not configured"
          }
          if (spec == null) return;

          Character ch = s_char(__instance);
          if (ch == null || ch.IsDead() || ch.IsTamed()) return;
          Vector3 pos = ch.transform.position;
          Player player = Player.GetClosestPlayer(pos, spec.Range);
          if (player == null || player.IsDead()) return;

          // Fleeing is turned off so the creature keeps closing in on the player instead of
          // running when hurt or unalerted.
          __instance.m_fleeIfLowHealth = 0f;
          __instance.m_fleeIfNotAlerted = false;
          Vector3 dir = player.transform.position - pos; dir.y = 0f;
          float dist = dir.magnitude;
          // The creature stops once within 1.3 m but can pinch out to 1.9 m, so it holds still
          // while biting instead of pushing into the player.
          if (dist > 1.3f) __instance.MoveTowards(dir.normalized, true);
          else __instance.MoveTowards(Vector3.zero, false);

          if (dist <= 1.9f && (!s_next.TryGetValue(id, out float due) || Time.time >= due))
          {
            s_next[id] = Time.time + spec.Interval;
            HitData hit = new HitData();
            // One star is level 1 and gets no bonus. With damage 16 and 0.25 per star, a level 3
            // creature deals 16 × 1.5 = 24 slash.
            hit.m_damage.m_slash = spec.Damage * (1f + Mathf.Max(0, ch.GetLevel() - 1) * s_perStar.Value);
            hit.m_point = player.GetCenterPoint();
            // When the creature is on top of the player, the direction has no length, so its
            // facing direction is used instead.
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : ch.transform.forward;
            hit.m_pushForce = 15f;
            // The attacker is set, so this pinch also passes through ScaleHit and gets the
            // creature's Damage multiplier.
            hit.SetAttacker(ch);
            player.Damage(hit);
          }
          __result = true;                                 // report "did something" so other AI idles don't fight us
        }
        catch (Exception) { }
      }
    }
  }
}
