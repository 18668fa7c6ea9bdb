// Stand-in for the game's API: characters, the player, creature AI, hits, status effects and skills.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    private Character m_attacker;

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public void SetAttacker(Character attacker) { m_attacker = attacker; }

    public Character GetAttacker() { return m_attacker; }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}

// The status effects on a character; none of the small world's effects changes these values.
public class SEMan
{
    private Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Ride, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    public float m_DeathLowerFactor = 0.25f;
    private readonly Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skills(Player player) { m_player = player; }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill { m_info = new SkillDef { m_skill = skillType } };
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) { return m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f; }

    public float GetSkillFactor(SkillType skillType) { return GetSkillLevel(skillType) / 100f; }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }

    // One step of the skill (m_increseStep levels) per factor, up to level 100.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        skill.m_level = Mathf.Clamp(skill.m_level + skill.m_info.m_increseStep * factor, 0f, 100f);
        if (Mathf.FloorToInt(skill.m_level) > Mathf.FloorToInt(before))
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill improved " + skillType + " (" + Mathf.FloorToInt(skill.m_level) + ")");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill s in m_skillData.Values)
        {
            s.m_level -= s.m_level * factor;
            s.m_accumulator = 0f;
        }
        m_player.Message(MessageHud.MessageType.TopLeft, "Skills lowered by " + Mathf.RoundToInt(factor * 100f) + "%");
    }

    public void OnDeath() { LowerAllSkills(m_DeathLowerFactor); }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 25f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public int m_level = 1;
    private bool m_tamed;
    protected ZNetView m_nview;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    public SEMan GetSEMan() { return m_seman; }

    public virtual bool IsPlayer() { return false; }

    public bool IsDead() { return m_health <= 0f; }

    public bool IsOwner() { return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner(); }

    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }

    public int GetLevel() { return m_level; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level) { m_level = level; }

    public bool IsTamed() { return m_tamed; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTamed(bool tamed) { m_tamed = tamed; }

    public virtual float GetBodyArmor() { return 0f; }

    /// <summary>
    /// The hit is applied at once in this process, where the game sends it as a call through the
    /// character's network view.
    /// </summary>
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    // Armor takes off half its value from the hit; a character at 0 health dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_health -= Mathf.Max(0f, hit.GetTotalDamage() - GetBodyArmor() / 2f);
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath() { Destroy(gameObject); }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    protected readonly List<ItemDrop.ItemData> m_equipped = new List<ItemDrop.ItemData>();

    public Inventory GetInventory() { return m_inventory; }

    // A build tool puts the player in placing mode with its pieces; other items replace the one of their type.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored and no equip effects play, where the game plays them.
        if (item.m_shared.m_buildPieces != null && this is Player player) player.SetPlaceMode(item.m_shared.m_buildPieces);
        m_equipped.RemoveAll(i => i.m_shared.m_itemType == item.m_shared.m_itemType);
        m_equipped.Add(item);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_stamina = 50f;
    public float m_eitr;
    internal long m_playerID;
    internal string m_playerName = "";
    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;
    private CraftingStation m_currentStation;
    private static GameObject s_ghostRoot;

    public enum RequirementMode { CanBuild, IsKnown }

    public enum PlacementStatus { Valid, Invalid }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // Foods burn down, health, stamina and eitr come back (as the status effects allow), the ghost follows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        float health = 25f, stamina = 50f, eitr = 0f;
        foreach (Food f in m_foods.ToArray())
        {
            f.m_time -= dt;
            if (f.m_time <= 0f) m_foods.Remove(f);
            else { health += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
        }
        float hm = 1f, sm = 1f, em = 1f;
        m_seman.ModifyHealthRegen(ref hm);
        m_seman.ModifyStaminaRegen(ref sm);
        m_seman.ModifyEitrRegen(ref em);
        if (!IsDead()) m_health = Mathf.Min(health, m_health + dt * hm);
        m_stamina = Mathf.Min(stamina, m_stamina + 6f * dt * sm);
        m_eitr = Mathf.Min(eitr, m_eitr + 2f * dt * em);
        if (m_placementGhost != null) UpdatePlacementGhost(false);
    }

    public override bool IsPlayer() { return true; }

    public long GetPlayerID() { return m_playerID; }

    public string GetPlayerName() { return m_playerName; }

    public Skills GetSkills() { return m_skills; }

    public List<Food> GetFoods() { return m_foods; }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < maxRange) { maxRange = d; best = p; }
        }
        return best;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    /// <summary>
    /// amount and icon are ignored and only the text is shown, whereas the game's message hud can
    /// show both.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    // The character's ZDO carries the player id, as the server reads it from a peer's character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
    }

    // The player loses skills and foods and is back at once.
    protected override void OnDeath()
    {
        m_skills.OnDeath();
        m_foods.Clear();
        m_health = 25f;
        Message(MessageHud.MessageType.Center, "You died");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }

    // A recipe can be made here when it is on, the station (at its level) is the one in use and the
    // materials are in the inventory. With discover, only whether the recipe is known.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover || !recipe.m_enabled) return recipe.m_enabled;
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name ||
            m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)))
            return false;
        foreach (Piece.Requirement r in recipe.m_resources)
            if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    // Every piece of the small world is known; building needs its station in range and the materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return true;
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        foreach (Piece.Requirement r in piece.m_resources)
            if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier);
    }

    public void SetPlaceMode(PieceTable buildPieces)
    {
        if (buildPieces != null) buildPieces.UpdateAvailable(null, this, false, false);
    }

    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    public Piece GetSelectedPiece() { return m_selectedPiece; }

    // The ghost is an inactive copy of the selected piece (so it never wakes nor joins the network).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_selectedPiece == null) return;
        if (s_ghostRoot == null)
        {
            s_ghostRoot = new GameObject("_PlacementGhosts");
            s_ghostRoot.SetActive(false);
        }
        m_placementGhost = Instantiate(m_selectedPiece.gameObject, s_ghostRoot.transform, false);
        UpdatePlacementGhost(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        // flashGuardStone is ignored and every spot counts as valid, so the ghost just sits two
        // metres ahead, where the game checks the ground, the space and protected areas before it
        // allows a placement.
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        m_placementGhost.transform.rotation = transform.rotation;
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    private void SetPlacementGhostValid(bool valid) { m_placementGhostValid = valid; }

    // Places the piece where the ghost is (two metres ahead without one), the player as its creator.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost != null)
        {
            UpdatePlacementGhost(false);
            if (m_placementStatus != PlacementStatus.Valid || !m_placementGhostValid)
            {
                Message(MessageHud.MessageType.Center, "Invalid placement");
                return false;
            }
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        GameObject go = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    // The food lasts its burn time; a food eaten again starts over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return false;
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == s.m_name);
        if (m_foods.Count >= 3) return false;
        m_foods.Add(new Food { m_item = item, m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        Message(MessageHud.MessageType.TopLeft, "Ate " + Localization.instance.Localize(s.m_name));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor()
    {
        return 1f + m_skills.GetSkillFactor(Skills.SkillType.Run) * 0.25f;
    }

    // The armor of what the player wears (quality adds its armor per level).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData i in m_equipped)
        {
            ItemDrop.ItemData.ItemType t = i.m_shared.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs ||
                t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Hands)
                armor += i.m_shared.m_armor + Mathf.Max(0, i.m_quality - 1) * i.m_shared.m_armorPerLevel;
        }
        return armor;
    }

    public bool IsSwimming()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.5f;
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    protected void Update()
    {
        if (m_character != null && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt) { return false; }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.transform.position += dir * (run ? m_character.m_runSpeed : m_character.m_walkSpeed) * Time.deltaTime;
    }
}

// The small world's creatures idle; fleeing is off while it has no threat to flee from.
public class MonsterAI : BaseAI
{
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt) { return false; }
}
