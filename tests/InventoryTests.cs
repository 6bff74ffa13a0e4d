/*
 * Checks that the backpack keeps every item. It stays at five rows after SetInventorySize(2).
 * Items placed on a negative, shared or out-of-range cell end up on distinct cells inside the
 * 8-column grid after save and load, and the negative one is logged. The open screen draws one
 * element per cell, and a grave keeps the height and items of the inventory it was saved from.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace RPGEquipment.Tests;

public class InventoryTests
{
    [Fact]
    public void BackpackKeepsEveryItemThroughResizeLoadAndGrave()
    {
        var player = Host.Spawn(); var inventory = player.GetInventory();
        Assert.Equal(5, inventory.GetHeight());
        var stones = Enumerable.Range(0, 6).Select(i => player.Give("Stone" + i, Type.Material)).ToArray();
        stones[5].m_gridPos = new Vector2i(3, 4);
        player.SetInventorySize(2);
        Assert.Equal(5, inventory.GetHeight());
        // One item goes to x -1, two share a cell and one goes to x 8, past the eight columns, so
        // loading must move each onto a free cell.
        stones[0].m_gridPos = new Vector2i(-1, 0); stones[1].m_gridPos = stones[2].m_gridPos; stones[3].m_gridPos = new Vector2i(8, 1);
        var pkg = new ZPackage(); player.Save(pkg); pkg.SetPos(0);
        var loaded = Host.Spawn(); loaded.Load(pkg);
        var cells = loaded.GetInventory().GetAllItems().Select(i => i.m_gridPos).ToArray();
        Assert.Equal(6, cells.Length);
        Assert.Equal(6, cells.Distinct().Count());
        Assert.All(cells, c => Assert.True(c.x >= 0 && c.x < 8 && c.y >= 0 && c.y < loaded.GetInventory().GetHeight()));
        Assert.Contains("Recovered saved item coordinate before native load: -1,0", File.ReadAllText(Paths.LogPath));
        Host.Open();
        Assert.Equal(8 * loaded.GetInventory().GetHeight(), Host.Gui.m_playerGrid.m_elements.Count);

        // 44 stones need more than five rows of eight (40 cells), so the grave must keep the six
        // rows it was saved with.
        var dead = new Inventory("Dead", 8, 6); var stone = new GameObject("Stone", typeof(ItemDrop));
        for (int i = 0; i < 44; i++) dead.AddItem(stone, 1);
        pkg = new ZPackage(); dead.Save(pkg); pkg.SetPos(0);
        var grave = new GameObject("Grave", typeof(Container), typeof(TombStone)).GetComponent<Container>();
        grave.Load(pkg);
        Assert.Equal(44, grave.GetInventory().GetAllItems().Count);
        Assert.Equal(6, grave.GetInventory().GetHeight());
    }
}
