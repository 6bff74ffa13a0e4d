// Stand-in for the game's own classes (global namespace), which cannot be had here: items,
// inventories with save and load, humanoids and the player with their equipment rules, status
// effects, damage modifiers, the action queue and the hotbar, key bindings and the small services
// the plug-in calls. Written from the plug-in's calls; members that the plug-in patches keep the
// shapes its transpilers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>
/// The game's stable hash runs two interleaved hashes over alternate characters and combines them
/// at the end; this stub uses a single pass, so its values differ from the game's for the same
/// name.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs, for keys saved or sent by name.</summary>
    public static int GetStableHashCode(this string text) { unchecked { int hash = 5381; foreach (var c in text) hash = hash * 33 ^ c; return hash; } }
}

public class StatusEffect
{
    public string m_name = "";
    public float m_armorMultiplier = 1f, m_addMaxCarryWeight;
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public void AddStatusEffect(StatusEffect effect) { if (!m_statusEffects.Contains(effect)) m_statusEffects.Add(effect); }
    public void RemoveStatusEffect(StatusEffect effect) => m_statusEffects.Remove(effect);
    public void ApplyArmorMods(ref float armor) { foreach (var effect in m_statusEffects) armor *= effect.m_armorMultiplier; }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak }
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Poison }
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison;
        static float Factor(DamageModifier m) => m == DamageModifier.Immune ? 0f : m == DamageModifier.VeryResistant ? .25f : m == DamageModifier.Resistant ? .5f : m == DamageModifier.Weak ? 1.5f : m == DamageModifier.VeryWeak ? 2f : 1f;
        /// <summary>A stronger protection replaces a weaker one; a weakness only replaces Normal.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var pair in modifiers)
            {
                var current = GetModifier(pair.m_type);
                if (current == DamageModifier.Normal || Factor(pair.m_modifier) < Factor(current)) Set(pair.m_type, pair.m_modifier);
            }
        }
        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Fire => m_fire, DamageType.Frost => m_frost, _ => m_poison
        };
        void Set(DamageType type, DamageModifier value)
        {
            switch (type) { case DamageType.Blunt: m_blunt = value; break; case DamageType.Slash: m_slash = value; break; case DamageType.Pierce: m_pierce = value; break; case DamageType.Fire: m_fire = value; break; case DamageType.Frost: m_frost = value; break; default: m_poison = value; break; }
        }
    }
}

/// <summary>A binary package for saved data: values are read back in the order written.</summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer; readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public void SetPos(int position) => m_stream.Position = position;
    public void Write(int value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>An item's prefab; its Awake registers it by name so that saved items can be made again.</summary>
public class ItemDrop : MonoBehaviour
{
    static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    public ItemData m_itemData = new ItemData();
    void Awake() { m_itemData.m_dropPrefab = gameObject; s_prefabs[gameObject.name] = gameObject; }
    internal static ItemData Make(string prefab) => s_prefabs.TryGetValue(prefab, out var go) && go ? go.GetComponent<ItemDrop>().m_itemData.Clone() : null;

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Legs = 11, TwoHandedWeapon = 14, Torch = 15, Shoulder = 17, Utility = 18, Tool = 19, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }
        public class SharedData
        {
            public string m_name = "", m_setName = "", m_dlc = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_setSize;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityDrain, m_weight = 1f, m_armor, m_eitrRegenModifier, m_movementModifier, m_runStaminaModifier;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Sprite[] m_icons = new Sprite[0];
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); copy.m_equipped = false; return copy; }
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];
        public float GetArmor() => m_shared.m_armor;
        public float GetDurabilityPercentage() => m_shared.m_maxDurability <= 0f ? 1f : Math.Max(0f, Math.Min(1f, m_durability / m_shared.m_maxDurability));
        public string GetTooltip(int quality) =>
            Localization.instance.Localize(m_shared.m_name) + "\nQuality " + quality + (m_shared.m_armor > 0 ? "\nArmour " + m_shared.m_armor : "") + "\nWeight " + m_shared.m_weight +
            (m_shared.m_useDurability ? "\nDurability " + (GetDurabilityPercentage() * 100f).ToString("0") + "%" : "");
        internal bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.AmmoNonEquipable;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly string m_name;
    readonly int m_width;
    int m_height;
    /// <summary>Called when the contents change, but not for each item of a load.</summary>
    public Action m_onChanged;
    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(false, false); }
    void Changed(bool silent, bool loading) { if (!silent && !loading) m_onChanged?.Invoke(); }
    internal bool OnGrid(Vector2i cell) => cell.x >= 0 && cell.x < m_width && cell.y >= 0 && cell.y < m_height;

    /// <summary>A new stack of the prefab's item in the first free cell, row by row from the hotbar.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_durability = item.m_shared.m_maxDurability;
        return AddItem(amount, item, false) ? item : null;
    }
    /// <summary>Adds the item with the given stack, at its own cell when that cell is free and on the grid, else in the first free cell.</summary>
    public bool AddItem(int amount, ItemDrop.ItemData item, bool atSavedCell)
    {
        item.m_stack = amount;
        if (atSavedCell && (!OnGrid(item.m_gridPos) || GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != null))
        { Debug.Log("Item " + item.m_shared.m_name + " at " + item.m_gridPos.x + "," + item.m_gridPos.y + " does not fit " + m_name + " and is lost"); return false; }
        if (!atSavedCell)
        {
            var free = Enumerable.Range(0, m_width * m_height).Select(i => new Vector2i(i % m_width, i / m_width)).Where(c => GetItemAt(c.x, c.y) == null).ToArray();
            if (free.Length == 0) return false;
            item.m_gridPos = free[0];
        }
        m_inventory.Add(item); Changed(false, atSavedCell); return true;
    }
    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount; if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }
    /// <summary>Reads the items written by Save; each goes in at its saved cell through AddItem.</summary>
    public void Load(ZPackage pkg, bool replace)
    {
        if (replace) m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var prefab = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); var cell = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(), variant = pkg.ReadInt(), data = pkg.ReadInt();
            var custom = new Dictionary<string, string>(); for (int d = 0; d < data; d++) custom[pkg.ReadString()] = pkg.ReadString();
            var item = ItemDrop.Make(prefab);
            if (item == null) { Debug.Log("Unknown saved item " + prefab); continue; }
            item.m_durability = durability; item.m_gridPos = cell; item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant; item.m_customData = custom;
            AddItem(stack, item, true);
        }
        Changed(false, false);
    }
}

public class VisEquipment : MonoBehaviour
{
    /// <summary>The stable hash of the shown utility item's prefab name, 0 for none.</summary>
    public int m_currentUtilityItemHash;
    public void SetUtilityItem(int hash) { m_currentUtilityItemHash = hash; }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected SEMan m_seman = new SEMan();
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    protected VisEquipment m_visEquipment;
    public float m_health = 100f;
    public bool m_attacking, m_dodging, m_teleporting, m_inCutscene, m_swimming, m_onGround = true;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public Inventory GetInventory() => m_inventory;
    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InAttack() => m_attacking;
    public bool InDodge() => m_dodging;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    /// <summary>The native equipment slots: both hands, the four armour pieces, one utility and one trinket.</summary>
    protected IEnumerable<ItemDrop.ItemData> Worn() => new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);
    static bool Is(ItemDrop.ItemData item, params ItemDrop.ItemData.ItemType[] types) => item != null && types.Contains(item.m_shared.m_itemType);

    /// <summary>
    /// Puts the item in its slot and takes off what it displaces: one-handers, two-handers and
    /// tools go right (two-handers empty the left), shields left, bows and left-handed two-handers
    /// left with the right emptied, a torch left beside a one-handed weapon, else right.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (item == null || !m_inventory.ContainsItem(item) || InAttack() || InDodge() || item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)) return false;
        var left = new[] { ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft };
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch when Is(m_rightItem, ItemDrop.ItemData.ItemType.OneHandedWeapon):
                UnequipItem(m_leftItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (Is(m_leftItem, left) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (Is(m_rightItem, ItemDrop.ItemData.ItemType.TwoHandedWeapon)) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true; SetupEquipment(); return true;
    }
    /// <summary>Takes the item off, whichever slot holds it.</summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false; SetupEquipment();
    }
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (Worn().Contains(item) || m_ammoItem == item);
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    /// <summary>Stows both hands (or only the right); false when they were already empty.</summary>
    public bool HideHandItems(bool onlyRightHand, bool animation)
    {
        if (m_leftItem == null && m_rightItem == null) return false;
        if (!onlyRightHand) UnequipItem(m_leftItem); UnequipItem(m_rightItem); return true;
    }
    public void UnequipAllItems() { foreach (var item in Worn().Append(m_ammoItem).ToArray()) UnequipItem(item, false); }
    public void DropInvalidItems()
    {
        foreach (var item in m_inventory.GetAllItems().Where(i => !m_inventory.OnGrid(i.m_gridPos)).ToArray())
        { Debug.Log("Dropped " + item.m_shared.m_name + " off the grid"); UnequipItem(item); m_inventory.RemoveItem(item, item.m_stack); }
    }

    protected virtual void SetupEquipment() { if (m_visEquipment) SetupVisEquipment(m_visEquipment, false); UpdateEquipmentStatusEffects(); }
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { visEq.SetUtilityItem(m_utilityItem?.m_dropPrefab ? m_utilityItem.m_dropPrefab.name.GetStableHashCode() : 0); }
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (var item in Worn()) if (item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
        foreach (var item in Worn()) if (HaveSetEffect(item)) wanted.Add(item.m_shared.m_setStatusEffect);
        foreach (var effect in m_equipmentStatusEffects) if (!wanted.Contains(effect)) m_seman.RemoveStatusEffect(effect);
        foreach (var effect in wanted) m_seman.AddStatusEffect(effect);
        m_equipmentStatusEffects = wanted;
    }
    protected bool HaveSetEffect(ItemDrop.ItemData item) => item.m_shared.m_setStatusEffect != null && item.m_shared.m_setName.Length > 0 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize;
    public int GetSetCount(string setName) => Worn().Count(i => i.m_shared.m_setName == setName);
    public float GetEquipmentWeight() => Worn().Sum(i => i.m_shared.m_weight);
    public void UpdateEquipment(float dt) { foreach (var item in Worn().ToArray()) if (item.m_shared.m_useDurability) DrainEquipedItemDurability(item, dt); }
    protected void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) { item.m_durability = Math.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly FieldInfo[] s_equipmentModifierSourceFields = { typeof(ItemDrop.ItemData.SharedData).GetField("m_movementModifier"), typeof(ItemDrop.ItemData.SharedData).GetField("m_runStaminaModifier") };
    readonly float[] m_equipmentModifierValues = new float[2];
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_equipDuration = .2f;
    sealed class EquipAction { internal ItemDrop.ItemData Item; internal float Left; }
    readonly List<EquipAction> m_actionQueue = new List<EquipAction>();

    /// <summary>The first player to wake is the local one.</summary>
    void Awake() { if (m_localPlayer == null) m_localPlayer = this; m_visEquipment = GetComponent<VisEquipment>(); }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    void Update()
    {
        if (this == m_localPlayer && !IsDead() && !TextInput.IsVisible())
            for (int i = 1; i <= 8; i++) if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
        UpdateActionQueue(Time.deltaTime); UpdateEquipment(Time.deltaTime);
    }
    /// <summary>Hotbar slots 1 to 8 are the backpack's first row.</summary>
    public void UseHotbarItem(int index) { var item = m_inventory.GetItemAt(index - 1, 0); if (item != null) UseItem(m_inventory, item); }
    /// <summary>Equipment is taken off at once or put on through the action queue; a consumable is eaten.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else if (!IsEquipActionQueued(item)) m_actionQueue.Add(new EquipAction { Item = item, Left = m_equipDuration }); }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        { if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect); inventory.RemoveItem(item, 1); }
    }
    /// <summary>A queued equip is the player's minor action until it is done.</summary>
    public bool InMinorAction() => m_actionQueue.Count > 0;
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_actionQueue.Any(a => a.Item == item);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.Item == item);
    public void ClearActionQueue() => m_actionQueue.Clear();
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0 || (m_actionQueue[0].Left -= dt) > 0f) return;
        var action = m_actionQueue[0]; m_actionQueue.RemoveAt(0);
        if (m_inventory.ContainsItem(action.Item)) EquipItem(action.Item);
    }

    protected override void SetupEquipment() { base.SetupEquipment(); UpdateModifiers(); }
    public void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++) m_equipmentModifierValues[i] = 0f;
        foreach (var item in Worn()) for (int i = 0; i < m_equipmentModifierValues.Length; i++) m_equipmentModifierValues[i] += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
    }
    public float GetEquipmentModifier(int index) => m_equipmentModifierValues[index];
    /// <summary>Armour of the four armour pieces, scaled by the status effects.</summary>
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }) if (item != null) armor += item.GetArmor();
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }
    /// <summary>Counts the hands, the armour and the utility item.</summary>
    public float GetEquipmentEitrRegenModifier() => Worn().Where(i => i != m_trinketItem).Sum(i => i.m_shared.m_eitrRegenModifier);
    public void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { foreach (var item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }) if (item != null) mods.Apply(item.m_shared.m_damageModifiers); }
    public float GetMaxCarryWeight() => 300f + m_seman.m_statusEffects.Sum(e => e.m_addMaxCarryWeight);
    public void EquipInventoryItems() { foreach (var item in m_inventory.GetEquippedItems()) { item.m_equipped = false; EquipItem(item, false); } }
    /// <summary>The game's own resize of the backpack.</summary>
    public void SetInventorySize(int rows) => m_inventory.SetHeight(rows);
    public void OnDeath() { m_health = 0f; UnequipDeathDropItems(); }
    public void UnequipDeathDropItems() => UnequipAllItems();

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count); foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
    }
    public void Load(ZPackage pkg)
    {
        m_customData.Clear(); int count = pkg.ReadInt(); for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg, true); DropInvalidItems(); EquipInventoryItems();
    }
}

public class TombStone : MonoBehaviour { }
public class Container : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory("Container", 8, 4);
    public Inventory GetInventory() => m_inventory;
    public void Load(ZPackage pkg) => m_inventory.Load(pkg, true);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public void AddWord(string key, string text) => m_words[key] = text;
    /// <summary>Replaces each $key by its word; unknown keys stay as written.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class DLCMan
{
    public static DLCMan instance { get; } = new DLCMan();
    public readonly HashSet<string> m_installedDLC = new HashSet<string>();
    public bool IsDLCInstalled(string name) => m_installedDLC.Contains(name);
}

/// <summary>The game's input settings: each action with its key binding.</summary>
public class ZInput
{
    public static ZInput instance { get; } = new ZInput();
    public class ButtonDef { public ButtonDef(InputAction action) { ButtonAction = action; } public InputAction ButtonAction { get; } }
    readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    ZInput()
    {
        var keys = new[] { ("Forward", "w"), ("Backward", "s"), ("Left", "a"), ("Right", "d"), ("Jump", "space"), ("Run", "leftShift"), ("Crouch", "leftCtrl"), ("Use", "e"), ("Hide", "r"),
            ("Sit", "x"), ("AutoRun", "q"), ("Inventory", "tab"), ("Map", "m"), ("Menu", "escape"), ("Chat", "enter") };
        foreach (var (name, key) in keys.Concat(Enumerable.Range(1, 8).Select(i => ("Hotbar" + i, i.ToString()))))
            m_buttons[name] = new ButtonDef(new InputAction(name, "<Keyboard>/" + key));
    }
    /// <summary>The input path of a key, as the bindings write it; none for gamepads or no key.</summary>
    public static string KeyCodeToPath(KeyCode keyCode, bool gamepad)
    {
        if (gamepad || keyCode == KeyCode.None) return null;
        var name = keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9 ? ((int)keyCode - (int)KeyCode.Alpha0).ToString() : keyCode == KeyCode.Return ? "enter" :
            keyCode == KeyCode.LeftControl ? "leftCtrl" : keyCode == KeyCode.RightControl ? "rightCtrl" : keyCode.ToString();
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
