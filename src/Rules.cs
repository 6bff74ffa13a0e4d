using System;
using System.Collections.Generic;
using System.Linq;

namespace RPGEquipment;

/// <summary>A backpack cell; rows grow downwards from the hotbar row 0.</summary>
internal record struct Cell(int X, int Y);

/// <summary>
/// The inventory and accessory rules, free of game state so that they can be checked on their own.
/// </summary>
internal static class Rules
{
    internal static int Height(int baseRows, int extraRows, IEnumerable<Cell> items) => Math.Max(baseRows + extraRows, items.Select(c => c.Y + 1).DefaultIfEmpty(0).Max());

    static bool Valid(int width, Cell cell) => cell.X >= 0 && cell.X < width && cell.Y >= 0;
    static Cell FirstFree(int width, HashSet<Cell> taken)
    {
        for (int i = 0; ; i++) { var cell = new Cell(i % width, i / width); if (!taken.Contains(cell)) return cell; }
    }

    /// <summary>
    /// Every valid cell that no earlier item holds is kept first, so that a moved item never lands
    /// on a cell that a later item keeps; the others then take the first free cells in item order.
    /// </summary>
    internal static Cell[] Repair(int width, IEnumerable<Cell> items)
    {
        var cells = items.ToArray(); var result = new Cell[cells.Length]; var taken = new HashSet<Cell>(); var moved = new List<int>();
        for (int i = 0; i < cells.Length; i++) if (Valid(width, cells[i]) && taken.Add(cells[i])) result[i] = cells[i]; else moved.Add(i);
        foreach (var i in moved) { result[i] = FirstFree(width, taken); taken.Add(result[i]); }
        return result;
    }

    internal static Cell SavedCell(int width, Cell saved, IEnumerable<Cell> occupied)
    {
        var taken = new HashSet<Cell>(occupied);
        return Valid(width, saved) && !taken.Contains(saved) ? saved : FirstFree(width, taken);
    }

    internal static bool MayEquip(int sameTypeWorn, int allowed, bool duplicate, bool duplicatesAllowed) => sameTypeWorn < allowed && (!duplicate || duplicatesAllowed);

    internal static bool CommitReplacement(bool incomingEquipped, bool same, Func<bool> equip, Action unequipOutgoing)
    {
        if (incomingEquipped) return true;
        if (!equip()) return false;
        if (!same) unequipOutgoing();
        return true;
    }
}
