/*
 * Keeps player and tombstone inventories tall enough to hold every item by hooking the game's own
 * calls with Harmony. Each tracked inventory maps to a State with its owner, base row count and
 * load depth, and every SetHeight call is routed through GuardHeight. While Inventory.Load runs,
 * the grid is held at 64 or more rows so saved positions fit, and SavedItem repairs each incoming
 * cell. Afterwards, AfterLoad repairs overlaps and sets the final height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RPGEquipment
{
    internal static class InventorySafety
    {
        /// <summary>
        /// Loading counts open Inventory.Load calls, and whichever of Player or Grave is set tells
        /// the owner kind.
        /// </summary>
        private sealed class State { internal Player Player; internal Container Grave; internal int BaseRows; internal int Loading; }
        private static readonly Dictionary<Inventory, State> states = new Dictionary<Inventory, State>();
        private static readonly MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// Set only while Ensure calls SetHeight, so the SetHeight prefix passes Ensure's value
        /// through instead of raising it.
        /// </summary>
        private static bool resizing;

        internal static void Clear() { states.Clear(); }

        internal static void Changed(Inventory inventory)
        {
            changed.Invoke(inventory, new object[] { false, false });
        }

        internal static void Register(Player player)
        {
            if (!Plugin.Ready || player.GetInventory() == null) return;
            var inv = player.GetInventory();
            // An existing entry is kept, so calling Register again does not reset BaseRows stored
            // by SetBase; BaseRows is at least 1 even for a zero-height grid.
            if (!states.ContainsKey(inv)) states[inv] = new State { Player = player, BaseRows = Math.Max(1, inv.GetHeight()) };
            Ensure(inv, false);
        }

        internal static void Unregister(Player player)
        {
            if (player.GetInventory() != null) states.Remove(player.GetInventory());
        }

        internal static void RegisterGrave(Container container)
        {
            if (!Plugin.Ready || container.GetComponent<TombStone>() == null || container.GetInventory() == null) return;
            // Drop entries whose owner has been destroyed.
            foreach (var entry in states.Where(s => s.Value.Player == null && s.Value.Grave == null).ToArray()) states.Remove(entry.Key);
            var inv = container.GetInventory();
            if (!states.ContainsKey(inv)) states[inv] = new State { Grave = container, BaseRows = Math.Max(1, inv.GetHeight()) };
        }

        internal static void SetBase(Player player, int rows)
        {
            Register(player);
            // Rows are clamped to 1..9, so a request of 12 stores 9 and a request of 0 stores 1.
            if (states.TryGetValue(player.GetInventory(), out var state)) state.BaseRows = Math.Max(1, Math.Min(9, rows));
        }

        internal static int GuardHeight(Inventory inv, int proposed)
        {
            if (resizing || !states.TryGetValue(inv, out var state)) return proposed;
            var finalRows = Rules.Height(state.BaseRows, state.Player == null ? 0 : Plugin.Instance.ExtraRows.Value,
                inv.GetAllItems().Select(i => new Cell(i.m_gridPos.x, i.m_gridPos.y)));
            // The result is never below the caller's value, the rows the items need, or 64 while
            // loading; for example, a proposal of 4 with items needing 6 and no load gives 6.
            return Math.Max(proposed, Math.Max(finalRows, state.Loading > 0 ? 64 : 1));
        }

        internal static void BeforeLoad(Inventory inv)
        {
            if (!states.TryGetValue(inv, out var state)) return;
            // Incremented before widening, so GuardHeight, reached through the SetHeight patch,
            // already sees the load and allows 64 rows.
            state.Loading++;
            // Widen while Inventory.Load reads the native grid.
            inv.SetHeight(Math.Max(64, inv.GetHeight()));
        }

        internal static void AfterLoad(Inventory inv)
        {
            if (!states.TryGetValue(inv, out var state)) return;
            // Clamped at zero so an unmatched call cannot drive the depth negative.
            state.Loading = Math.Max(0, state.Loading - 1);
            Ensure(inv, true);
        }

        internal static void Ensure(Inventory inv, bool repair)
        {
            if (!states.TryGetValue(inv, out var state)) return;
            if (repair)
            {
                // after[i] is paired with all[i], so Repair's result is used in the same order as
                // GetAllItems.
                var all = inv.GetAllItems();
                var after = Rules.Repair(inv.GetWidth(), all.Select(i => new Cell(i.m_gridPos.x, i.m_gridPos.y)));
                var moved = 0;
                for (var i = 0; i < all.Count; i++)
                {
                    if (after[i].X != all[i].m_gridPos.x || after[i].Y != all[i].m_gridPos.y) moved++;
                    all[i].m_gridPos = new Vector2i(after[i].X, after[i].Y);
                }
                if (moved > 0) Plugin.Log("Recovered " + moved + " invalid/overlapping saved item positions without dropping items.");
            }
            // Graves get no extra rows; players get ExtraRows on top of their base.
            var rows = Rules.Height(state.BaseRows, state.Player == null ? 0 : Plugin.Instance.ExtraRows.Value,
                inv.GetAllItems().Select(i => new Cell(i.m_gridPos.x, i.m_gridPos.y)));
            if (state.Loading > 0) rows = Math.Max(rows, 64);
            if (rows != inv.GetHeight())
            {
                var oldRows = inv.GetHeight();
                // The flag makes the SetHeight prefix return rows unchanged, so Ensure can shrink
                // the grid below 64 once loading ends; finally clears it even if SetHeight throws.
                resizing = true;
                try { inv.SetHeight(rows); }
                finally { resizing = false; }
                Plugin.Log("Inventory resize " + oldRows + " -> " + rows + " rows; items=" + inv.GetAllItems().Count + "; player=" + (state.Player != null));
            }
        }

        // Repairs the saved cell and grows the grid to fit it while loading.
        internal static void SavedItem(Inventory inv, ItemDrop.ItemData item)
        {
            if (!states.TryGetValue(inv, out var state) || state.Loading == 0 || item == null) return;
            var saved = new Cell(item.m_gridPos.x, item.m_gridPos.y);
            var repaired = Rules.SavedCell(inv.GetWidth(), saved, inv.GetAllItems().Select(i => new Cell(i.m_gridPos.x, i.m_gridPos.y)));
            item.m_gridPos = new Vector2i(repaired.X, repaired.Y);
            if (repaired.X != saved.X || repaired.Y != saved.Y)
                Plugin.Log("Recovered saved item coordinate before native load: " + saved.X + "," + saved.Y + " -> " + repaired.X + "," + repaired.Y);
            // This call passes through GuardHeight, which keeps at least 64 rows while loading, so
            // it only grows the grid for rows past that.
            if (item.m_gridPos.y >= inv.GetHeight()) inv.SetHeight(item.m_gridPos.y + 1);
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch { private static void Postfix(Player __instance) { InventorySafety.Register(__instance); } }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class PlayerDestroyPatch { private static void Prefix(Player __instance) { InventorySafety.Unregister(__instance); } }

    /// <summary>
    /// The prefix registers before the save is read, so the nested Inventory.Load finds a state;
    /// the postfix repairs positions and sets the final height.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Load")]
    internal static class PlayerLoadPatch { private static void Prefix(Player __instance) { InventorySafety.Register(__instance); } private static void Postfix(Player __instance) { InventorySafety.Ensure(__instance.GetInventory(), true); Plugin.Log("Player load complete: items=" + __instance.GetInventory().GetAllItems().Count + "; equipped=" + __instance.GetInventory().GetEquippedItems().Count + "; rows=" + __instance.GetInventory().GetHeight()); } }

    /// <summary>
    /// __0 is the game's requested row count, stored as the base.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class PlayerSizePatch { private static void Prefix(Player __instance, int __0) { InventorySafety.SetBase(__instance, __0); } }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.SetHeight))]
    internal static class HeightPatch { private static void Prefix(Inventory __instance, ref int __0) { __0 = InventorySafety.GuardHeight(__instance, __0); } }

    /// <summary>
    /// Runs only when Plugin.Applies accepts the humanoid, which is then cast to Player; positions
    /// are repaired and rows grown before the game's DropInvalidItems runs.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    internal static class InvalidDropPatch { private static void Prefix(Humanoid __instance) { if (Plugin.Applies(__instance)) { InventorySafety.Register((Player)__instance); InventorySafety.Ensure(__instance.GetInventory(), true); } } }

    /// <summary>
    /// A finalizer rather than a postfix, so the load depth drops even when Load throws.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage), typeof(bool))]
    internal static class InventoryLoadPatch { private static void Prefix(Inventory __instance) { InventorySafety.BeforeLoad(__instance); } private static void Finalizer(Inventory __instance) { InventorySafety.AfterLoad(__instance); } }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(int), typeof(ItemDrop.ItemData), typeof(bool))]
    internal static class SavedItemPatch { private static void Prefix(Inventory __instance, ItemDrop.ItemData __1) { InventorySafety.SavedItem(__instance, __1); } }

    /// <summary>
    /// Registers tombstone containers before their contents load, so the load patches treat them
    /// like player inventories.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Load")]
    internal static class GraveLoadPatch { private static void Prefix(Container __instance) { InventorySafety.RegisterGrave(__instance); } }

    // UI-only expansion to the local player's current grid height.
    [HarmonyPatch(typeof(InventoryGui), "SetInventorySize")]
    internal static class GuiSizePatch { private static void Prefix(ref int __0) { if (Plugin.Ready && Player.m_localPlayer != null) __0 = Math.Max(__0, Player.m_localPlayer.GetInventory().GetHeight()); } }
}
