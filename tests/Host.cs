using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Type = ItemDrop.ItemData.ItemType;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RPGEquipment.Tests;

/// <summary>The loader's and the game's part, as the example does it: the plug-in is loaded once for all tests.</summary>
static class Host
{
    internal static readonly InventoryGui Gui;
    static Host()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "rpgequipment-tests-" + Environment.ProcessId);
        new GameObject("EventSystem", typeof(EventSystem)); new GameObject("Hud", typeof(MessageHud));
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        Gui = new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).GetComponent<InventoryGui>();
    }
    internal static Plugin Plugin => Plugin.Instance;
    internal static System.Collections.Generic.List<string> Messages => MessageHud.instance.m_messages;

    /// <summary>A new local player in place of the last one, with the inventory screen closed.</summary>
    internal static Player Spawn()
    {
        Gui.Hide(); if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
        var player = new GameObject("Player", typeof(VisEquipment), typeof(Player)).GetComponent<Player>();
        Engine.Frame(); Messages.Clear(); return player;
    }
    internal static void Open() { Gui.Show(); Engine.Frames(3); }

    internal static ItemDrop.ItemData Give(this Player player, string prefab, Type type, Action<ItemDrop.ItemData.SharedData> setup = null, int stack = 1)
    {
        var go = new GameObject(prefab, typeof(ItemDrop)); var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = prefab; shared.m_itemType = type; shared.m_maxStackSize = stack; shared.m_icons = new[] { new Sprite { name = prefab } }; setup?.Invoke(shared);
        return player.GetInventory().AddItem(go, stack);
    }

    static Transform Panel => Gui.GetComponentsInChildren<Transform>(true).First(t => t.name == "RPG Equipment");
    internal static bool PanelShown => Panel.gameObject.activeInHierarchy;
    internal static InventoryElement Slot(string label) => Panel.GetComponentsInChildren<InventoryElement>().First(e => e.m_tooltip.m_text.Split('\n')[0] == label);
    internal static string Shown(string label) { var slot = Slot(label); return slot.m_icon.enabled ? slot.m_icon.sprite.name : null; }
    internal static GameObject Find(string text) => Panel.GetComponentsInChildren<Button>().First(b => b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == text)).gameObject;
    internal static string[] Texts => Panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
    /// <summary>Clicks a panel slot; two frames pass, as the panel ignores the click that follows a drop.</summary>
    internal static void Click(string label, PointerEventData.InputButton button = PointerEventData.InputButton.Left) { Engine.Click(Slot(label).gameObject, button); Engine.Frames(2); }
    internal static void Choose(string text) { Engine.Click(Find(text)); Engine.Frame(); }
    /// <summary>Picks the item up from the backpack grid, as the player does with a click on its cell.</summary>
    internal static void Carry(ItemDrop.ItemData item) =>
        Engine.Click(Gui.m_playerGrid.m_elements.First(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y).gameObject);
}
