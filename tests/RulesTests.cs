/*
 * Tests for the pure rule helpers, run without the game. They cover repairing saved grid cells,
 * grid height, where a saved item lands, the slot-count check, the order of equip and removal when
 * replacing, and the weapon-set pairing and lookup rules.
 */
using System;
using Xunit;

namespace RPGEquipment.Tests;

public class RulesTests
{
    [Fact]
    public void RepairKeepsValidCellsAndMovesTheRestInOrder()
    {
        // With width 3, (0,0) and (2,1) are valid and keep their places. The negative cell, the
        // second (0,0) and the x=3 cell are moved in input order to the free cells found row by
        // row. That gives (1,0), then (2,0), then (0,1), so the output keeps the original order.
        var cells = Rules.Repair(3, new[] { new Cell(-1, 0), new Cell(0, 0), new Cell(0, 0), new Cell(3, 0), new Cell(2, 1) });
        Assert.Equal(new[] { new Cell(1, 0), new Cell(0, 0), new Cell(2, 0), new Cell(0, 1), new Cell(2, 1) }, cells);
    }

    [Fact]
    public void HeightAndSavedCellsNeverCutAnItemOff()
    {
        // The base of 4 rows plus 1 extra gives 5. An item at row 7 raises this to 8 so that row
        // stays inside the grid.
        Assert.Equal(5, Rules.Height(4, 1, new Cell[0]));
        Assert.Equal(8, Rules.Height(4, 1, new[] { new Cell(0, 7) }));
        Assert.Equal(new Cell(0, 9), Rules.SavedCell(2, new Cell(0, 9), new Cell[0]));
        // (0,9) is free and kept even beyond the height. The taken (0,0) moves to (1,1), the first
        // free cell. (2,0) is outside width 2 and falls to (0,0).
        Assert.Equal(new Cell(1, 1), Rules.SavedCell(2, new Cell(0, 0), new[] { new Cell(0, 0), new Cell(1, 0), new Cell(0, 1) }));
        Assert.Equal(new Cell(0, 0), Rules.SavedCell(2, new Cell(2, 0), new Cell[0]));
    }

    [Fact]
    public void MayEquipCountsSlotsAndDuplicates()
    {
        // The first argument must be below the second. If the third flag is set, equipping is
        // allowed only when the fourth is also set.
        Assert.True(Rules.MayEquip(2, 3, false, false));
        Assert.False(Rules.MayEquip(3, 3, false, true));
        Assert.False(Rules.MayEquip(1, 3, true, false));
        Assert.True(Rules.MayEquip(1, 3, true, true));
    }

    [Fact]
    public void ReplacementTakesTheOldItemOffOnlyAfterASuccessfulEquip()
    {
        int equips = 0, removals = 0;
        Func<bool> Equip(bool result) => () => { equips++; return result; };
        // A failed equip returns false and never calls the removal.
        Assert.False(Rules.CommitReplacement(false, false, Equip(false), () => removals++));
        Assert.Equal((1, 0), (equips, removals));
        // With both flags true, the result is true without calling either delegate, so the
        // counters stay at one equip and no removals.
        Assert.True(Rules.CommitReplacement(true, true, Equip(true), () => removals++));
        Assert.Equal((1, 0), (equips, removals));
        // A successful equip is followed by exactly one removal, which brings the counters to (2,
        // 1).
        Assert.True(Rules.CommitReplacement(false, false, Equip(true), () => removals++));
        Assert.Equal((2, 1), (equips, removals));
    }

    [Fact]
    public void WeaponSetRulesPairHandsAndResolveOnlyUniqueIdentities()
    {
        Assert.True(WeaponSetRules.Pair(3, 5)); Assert.True(WeaponSetRules.Pair(3, 15)); Assert.True(WeaponSetRules.Pair(15, 5));
        Assert.False(WeaponSetRules.Pair(15, 15)); Assert.False(WeaponSetRules.Pair(14, 5)); Assert.False(WeaponSetRules.Pair(5, 0));
        // Unique returns the key only when exactly one element matches it. Two matches, or none,
        // give null.
        Assert.True(WeaponSetRules.LocksOffhand(4)); Assert.False(WeaponSetRules.LocksOffhand(3));
        Assert.Equal("b", WeaponSetRules.Unique(new[] { "a", "b" }, s => s, "b"));
        Assert.Null(WeaponSetRules.Unique(new[] { "a", "a" }, s => s, "a"));
        Assert.Null(WeaponSetRules.Unique(new[] { "a" }, s => s, ""));
    }
}
