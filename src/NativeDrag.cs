using System.Reflection;
using HarmonyLib;

namespace RPGEquipment;

/// <summary>
/// The item that the game's inventory screen carries after the player picked it up from a grid;
/// the screen keeps it in private fields.
/// </summary>
internal static class NativeDrag
{
    static readonly FieldInfo item = AccessTools.Field(typeof(InventoryGui), "m_dragItem"), inventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    static readonly MethodInfo setup = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    internal static ItemDrop.ItemData Item(InventoryGui gui) => gui == null ? null : item.GetValue(gui) as ItemDrop.ItemData;
    internal static global::Inventory Inventory(InventoryGui gui) => gui == null ? null : inventory.GetValue(gui) as global::Inventory;
    internal static void Clear(InventoryGui gui) { if (gui != null) setup.Invoke(gui, new object[] { null, null, 1 }); }
}
