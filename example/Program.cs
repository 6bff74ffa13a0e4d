// The start: does the loader's part (load the plug-in through the chainloader) and the game's
// part (the inventory screen, the local player with a few items, some of them worn, a few frames
// with the inventory open), then prints what the player wears and what the panel shows.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RPGEquipment;
using UnityEngine;
using UnityEngine.EventSystems;
using Type = ItemDrop.ItemData.ItemType;

// Set before the plug-in loads, because its config path and the log path are both built from this
// root.
Paths.BepInExRootPath = Path.Combine(Environment.CurrentDirectory, "BepInEx");
// The log source appends, so deleting the file first means the log printed at the end holds only
// this run.
if (File.Exists(Paths.LogPath)) File.Delete(Paths.LogPath);
new GameObject("EventSystem", typeof(EventSystem));
// Plugin.Message shows text only when a message HUD exists, and the end of the run prints this
// HUD's messages.
new GameObject("Hud", typeof(MessageHud));
// Adds the Plugin component to the loader's object; the plug-in's Awake binds the config and
// applies the patches.
Chainloader.LoadPlugins(typeof(Plugin).Assembly);
// Plugin.Update finds this screen through InventoryGui.instance and builds the equipment panel for
// it.
var gui = new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).GetComponent<InventoryGui>();
// Player.Awake makes the first player the local one and picks up the VisEquipment on the same
// object; Plugin.Applies and SetInputAllowed act only on the local player.
var player = new GameObject("Player", typeof(VisEquipment), typeof(Player)).GetComponent<Player>();

// Creates a named item prefab with one icon sprite named after it, registers the display name as
// the localisation word for "$" + prefab, and adds a stack to the backpack. The stack count is
// also the maximum stack size, and the result is null when the backpack is full.
ItemDrop.ItemData Give(string prefab, string name, Type type, int stack = 1, float armor = 0)
{
    var go = new GameObject(prefab, typeof(ItemDrop)); var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_name = "$" + prefab; Localization.instance.AddWord(prefab, name); shared.m_itemType = type; shared.m_armor = armor; shared.m_maxStackSize = stack; shared.m_icons = new[] { new Sprite { name = prefab } };
    return player.GetInventory().AddItem(go, stack);
}
var sword = Give("SwordIron", "Iron sword", Type.OneHandedWeapon);
var shield = Give("ShieldWood", "Wood shield", Type.Shield);
Give("Bow", "Crude bow", Type.Bow);
var arrows = Give("ArrowWood", "Wood arrow", Type.Ammo, 50);
// Three belts and two charms are more than the game's one utility slot and one trinket slot, so
// whether all of them stay worn depends on the patched equip rules.
var worn = new[] { Give("HelmetLeather", "Leather helmet", Type.Helmet, 1, 2), Give("ArmorLeatherChest", "Leather tunic", Type.Chest, 1, 2), Give("ArmorLeatherLegs", "Leather pants", Type.Legs, 1, 2),
    Give("CapeDeerHide", "Deer hide cape", Type.Shoulder, 1, 1), Give("BeltStrength", "Strength belt", Type.Utility), Give("BeltTravel", "Travel belt", Type.Utility), Give("BeltFarming", "Farming belt", Type.Utility),
    Give("TrinketBone", "Bone charm", Type.Trinket, 1, 1), Give("TrinketAmber", "Amber charm", Type.Trinket) };
// Left unworn; the quick-slot picker later lists it as "Minor healing mead x10".
Give("Mead", "Minor healing mead", Type.Consumable, 10);
foreach (var item in worn.Append(arrows).Append(shield).Append(sword)) player.EquipItem(item);
gui.Show();
// Runs enough frames for Plugin.Update to build the panel and tick it with the screen open.
Engine.Frames(5);

// False means patching failed and the game runs without the plug-in.
Console.WriteLine("Ready: " + Plugin.Ready);
Console.WriteLine("Config: " + Plugin.Instance.Config.ConfigFilePath);
Console.WriteLine("Worn: " + string.Join(", ", player.GetInventory().GetEquippedItems().Select(i => Localization.instance.Localize(i.m_shared.m_name))));
// The unpatched game counts only the four armour pieces, 2 + 2 + 2 + 1 = 7, and the backpack
// starts with 4 rows, while ExtraRows defaults to 1.
Console.WriteLine("Armour " + player.GetBodyArmor() + ", equipment weight " + player.GetEquipmentWeight() + ", backpack rows " + player.GetInventory().GetHeight());
var panel = gui.GetComponentsInChildren<Transform>().First(t => t.name == "RPG Equipment");
// The player clicks the empty first quick slot, turns the picker's page and chooses the mead.
void Press(Func<GameObject, string> text, string wanted) => Engine.Click(panel.GetComponentsInChildren<InventoryElement>().Select(e => e.gameObject)
    .Concat(panel.GetComponentsInChildren<UnityEngine.UI.Button>().Select(b => b.gameObject)).First(g => text(g) == wanted));
// A button has no InventoryElement, so its text is null and it never matches; the slot whose first
// tooltip line is "Quick 1" is clicked.
Press(g => g.GetComponent<InventoryElement>()?.m_tooltip.m_text.Split('\n')[0], "Quick 1");
// First the ">" page button is clicked, then the mead entry, each found by the first text under
// the object.
foreach (var choice in new[] { ">", "Minor healing mead x10" }) Press(g => g.GetComponentsInChildren<TMPro.TMP_Text>().FirstOrDefault()?.text, choice);
Engine.Frames(3);
Console.WriteLine("Panel shown: " + panel.gameObject.activeInHierarchy);
foreach (var slot in panel.GetComponentsInChildren<InventoryElement>())
    Console.WriteLine("  " + slot.m_tooltip.m_text.Split('\n')[0].PadRight(16) + (slot.m_icon.enabled ? slot.m_icon.sprite.name : "-"));
Console.WriteLine("HUD: " + string.Join(" | ", MessageHud.instance.m_messages));
Console.WriteLine("Log:\n" + File.ReadAllText(Paths.LogPath));
