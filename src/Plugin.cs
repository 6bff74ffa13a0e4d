/*
 * Loads the plug-in's settings and runs its per-frame work. Awake binds every setting and then
 * applies all Harmony patches of the assembly; Ready turns true only when patching finishes
 * without an exception, and a failure removes every patch under this id so the game keeps its own
 * behaviour. While Ready, Update keeps a single EquipmentPanel tied to the current InventoryGui,
 * ticks it, and then reads the weapon-set and quick-slot keys when input is allowed. A quick-slot
 * assignment is stored in the item's own custom data. OnDestroy disposes the panel, removes the
 * patches and clears the shared state.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RPGEquipment;

/// <summary>
/// The loader's entry point: binds the config, applies every patch, owns the equipment panel and
/// reads the weapon-set and quick-slot keys.
/// </summary>
[BepInPlugin(Guid, "RPG Equipment", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchAll(Guid) removes only this plug-in's patches.
    /// </summary>
    internal const string Guid = "au.quarazo.rpgequipment";
    /// <summary>
    /// The custom-data key under which an item keeps its quick-slot index as text: "0", "1" or "2".
    /// </summary>
    const string QuickKey = "au.quarazo.rpgequipment.quick";
    internal static Plugin Instance { get; private set; }
    /// <summary>Set once the config is bound and every patch applied; false leaves the game as it is.</summary>
    internal static bool Ready { get; private set; }
    internal ConfigEntry<float> PanelX, PanelY;
    internal ConfigEntry<bool> ShowPanel, DuplicateItems, UseExtraArmourPoints, AutoShieldEquip;
    internal ConfigEntry<int> TrinketSlots, UtilitySlots, ExtraRows;
    internal ConfigEntry<string> PreferredUtilityVisual, BeltVisualPrefabs;
    /// <summary>
    /// Index 0 of SetKeys is weapon set 1 and index 1 is set 2; QuickKeys index 0 is quick slot 1,
    /// and so on.
    /// </summary>
    internal ConfigEntry<KeyboardShortcut>[] SetKeys, QuickKeys;
    /// <summary>
    /// KeyRevision rises by one on each successful key change, so a reader can tell that key labels
    /// are out of date. When NativeHotbarFrame equals the current frame, Update skips
    /// HandleSetKeys; -1 means no frame.
    /// </summary>
    internal int KeyRevision, NativeHotbarFrame = -1;
    /// <summary>
    /// failedGui is the screen whose panel could not be built, so the build is not retried on every
    /// frame. setKeyFrame is the last frame in which a set switch ran.
    /// </summary>
    Harmony harmony; EquipmentPanel panel; InventoryGui failedGui; int setKeyFrame = -1;

    void Awake()
    {
        Instance = this;
        PanelX = Config.Bind("Panel", "PanelX", 20f, "Distance of the equipment panel from the left of the inventory screen.");
        PanelY = Config.Bind("Panel", "PanelY", 20f, "Distance of the equipment panel from the top of the inventory screen.");
        ShowPanel = Config.Bind("Panel", "ShowPanel", true, "Show the equipment panel while the inventory is open.");
        TrinketSlots = Config.Bind("Slots", "TrinketSlots", 3, "How many trinkets can be worn at once.");
        UtilitySlots = Config.Bind("Slots", "UtilitySlots", 3, "How many utility items can be worn at once.");
        DuplicateItems = Config.Bind("Slots", "DuplicateItems", false, "Allow the same trinket or utility item to be worn more than once.");
        UseExtraArmourPoints = Config.Bind("Slots", "UseExtraArmourPoints", true, "Add the armour of every worn trinket and utility item.");
        ExtraRows = Config.Bind("Inventory", "ExtraRows", 1, "Rows added to the player's backpack.");
        PreferredUtilityVisual = Config.Bind("Visuals", "PreferredUtilityVisual", "", "Prefab name of the belt shown when several belts are worn.");
        BeltVisualPrefabs = Config.Bind("Visuals", "BeltVisualPrefabs", "BeltStrength", "Comma list of the utility prefabs that are belts.");
        // The defaults are Left Alt + 1 for set 1 and Left Alt + 2 for set 2, because
        // KeyCode.Alpha0 + i is the digit key i.
        SetKeys = new[] { 1, 2 }.Select(i => Config.Bind("Keys", "WeaponSet" + i, new KeyboardShortcut(KeyCode.Alpha0 + i, KeyCode.LeftAlt), "Equip weapon set " + i + ", or stow it when it is held.")).ToArray();
        // Quick keys start empty, and an empty shortcut never reports IsDown, so quick slots do
        // nothing from the keyboard until the player sets a key.
        QuickKeys = new[] { 1, 2, 3 }.Select(i => Config.Bind("Keys", "QuickSlot" + i, KeyboardShortcut.Empty, "Use the item of quick slot " + i + ".")).ToArray();
        AutoShieldEquip = Config.Bind("AutoShield", "Enabled", true, "Put the last used shield on after a one-handed weapon is taken from the hotbar.");
        harmony = new Harmony(Guid);
        // PatchAll may have applied some patches before it throws; the catch removes them all so
        // that Ready stays false with nothing patched.
        try { harmony.PatchAll(typeof(Plugin).Assembly); Ready = true; Log("RPG Equipment ready: " + harmony.GetPatchedMethods().Count() + " methods patched."); }
        catch (Exception e) { harmony.UnpatchAll(Guid); Logger.LogError("RPG Equipment could not patch the game and stays inactive: " + e); }
    }

    void Update()
    {
        if (!Ready) return;
        var gui = InventoryGui.instance;
        // A new inventory screen, or a destroyed one that compares equal to null, disposes the old
        // panel before a new one is built for the current screen.
        if (panel != null && panel.Gui != gui) { panel.Dispose(); panel = null; }
        // Each screen object gets one attempt to build a panel; after a failure, failedGui stops
        // any further attempts until the screen object changes.
        if (panel == null && gui != null && gui != failedGui)
            try { panel = new EquipmentPanel(gui, this); }
            catch (Exception e) { failedGui = gui; Log("Equipment panel unavailable: " + e.Message); }
        // The tick runs before the input checks and may receive a null player.
        panel?.Tick(Player.m_localPlayer);
        var player = Player.m_localPlayer;
        if (!SetInputAllowed(player)) return;
        // Skipped when the hotbar path already handled a set key in this frame; HandleSetKeys also
        // guards against a second switch in the same frame.
        if (NativeHotbarFrame != Time.frameCount) HandleSetKeys(player);
        // Every quick key that went down this frame fires, so two slots can be used in the same
        // frame.
        for (int i = 0; i < QuickKeys.Length; i++) if (QuickKeys[i].Value.IsDown()) UseQuick(player, i);
    }

    void OnDestroy()
    {
        panel?.Dispose(); panel = null; harmony?.UnpatchAll(Guid); InventorySafety.Clear(); Ready = false;
        if (Instance == this) Instance = null;
    }

    internal static void Log(string text) => Instance?.Logger.LogInfo(text);
    /// <summary>
    /// Without a HUD the message is dropped.
    /// </summary>
    internal static void Message(string text) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(text); }
    /// <summary>
    /// Only the local player is affected, and only after patching succeeded.
    /// </summary>
    internal static bool Applies(Humanoid h) => Ready && h != null && h == Player.m_localPlayer;
    /// <summary>
    /// Without a drop prefab, the item's shared name is used instead, for example "$SwordIron".
    /// </summary>
    internal static string Prefab(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
    /// <summary>Asks HotkeyInput first, every time, so that it sees each frame of text entry.</summary>
    internal static bool SetInputAllowed(Player p) => !HotkeyInput.Blocked() && p != null && p == Player.m_localPlayer && !p.IsDead();
    internal static bool AutoShieldEnabled => Instance != null && Instance.AutoShieldEquip.Value;

    /// <summary>
    /// Returns the first set whose shortcut went down this frame, or -1. IsDown requires exactly
    /// the configured modifiers, so a bare 1 does not match Alt + 1.
    /// </summary>
    internal int ChordSet() { for (int i = 0; i < SetKeys.Length; i++) if (SetKeys[i].Value.IsDown()) return i; return -1; }
    /// <summary>
    /// With the default keys, chord 0 and hotbar index 1 give true because set 1's main key is
    /// Alpha1; chord 0 with index 2 gives false, and an index outside 1 to 8 always gives false.
    /// </summary>
    internal bool IsChordHotbar(int chord, int hotbarIndex) => chord >= 0 && hotbarIndex >= 1 && hotbarIndex <= 8 && SetKeys[chord].Value.MainKey == KeyCode.Alpha0 + hotbarIndex;
    /// <summary>Both the hotbar prefix and Update may see the same press; only the first switches.</summary>
    internal void HandleSetKeys(Player p)
    {
        int set = ChordSet();
        if (set < 0 || setKeyFrame == Time.frameCount) return;
        setKeyFrame = Time.frameCount; WeaponSets.Switch(p, set, true);
    }

    /// <summary>
    /// An unset key shows "Set key"; otherwise the label is the shortcut text, for example "LeftAlt
    /// + Alpha1".
    /// </summary>
    internal string KeyLabel(int quick) => QuickKeys[quick].Value.MainKey == KeyCode.None ? "Set key" : QuickKeys[quick].Value.ToString();
    /// <summary>
    /// Returns null on success, or a message for the player when the game already uses the key; in
    /// that case the setting is left unchanged. KeyCode.None clears the slot.
    /// </summary>
    internal string SetKey(int quick, KeyCode key, KeyCode[] modifiers)
    {
        var used = key == KeyCode.None ? null : KeyBindings.GameConflict(key);
        if (used != null) return key + " is taken by the game: " + used + ".";
        // Setting Value saves the config file, but only when the shortcut actually differs.
        QuickKeys[quick].Value = key == KeyCode.None ? KeyboardShortcut.Empty : new KeyboardShortcut(key, modifiers);
        KeyRevision++; return null;
    }

    /// <summary>
    /// The stored value is compared as text, so quick slot 0 matches only "0".
    /// </summary>
    static bool InQuick(ItemDrop.ItemData item, int quick) => item.m_customData.TryGetValue(QuickKey, out var slot) && slot == quick.ToString();
    internal static void AssignQuick(Player p, int quick, ItemDrop.ItemData item)
    {
        // Every other item tagged with this slot loses the tag, so each slot holds at most one
        // item; passing a null item just empties the slot. Each item has only one tag key, so
        // assigning it also moves it out of any other quick slot.
        foreach (var held in p.GetInventory().GetAllItems()) if (InQuick(held, quick)) held.m_customData.Remove(QuickKey);
        if (item != null) item.m_customData[QuickKey] = quick.ToString();
        InventorySafety.Changed(p.GetInventory());
    }
    internal static void UseQuick(Player p, int quick)
    {
        // When several items carry the tag, the first one in inventory order is used.
        var item = p.GetInventory().GetAllItems().FirstOrDefault(i => InQuick(i, quick));
        // The message counts from 1, so index 0 is reported as "Quick slot 1".
        if (item == null) Message("Quick slot " + (quick + 1) + " is empty.");
        else p.UseItem(p.GetInventory(), item);
    }
}
