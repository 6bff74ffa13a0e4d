/*
 * UI tests that drive the equipment panel through the host's Open, Click, Carry and Choose helpers
 * and the engine's frame, drag and hover calls. The panel must show only while the inventory is
 * open, the ShowPanel option is on and the player is alive. Its title bar writes drag offsets back
 * into PanelX and PanelY. Slots equip a carried item of the right type, unequip on a plain click
 * or a drag back into the grid, and open a paged picker on right-click.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Right = UnityEngine.EventSystems.PointerEventData.InputButton;
using Type = ItemDrop.ItemData.ItemType;

namespace RPGEquipment.Tests;

public class PanelTests
{
    [Fact]
    public void PanelShowsWithTheInventoryAndMovesByItsTitleBar()
    {
        var player = Host.Spawn(); player.EquipItem(player.Give("HelmetBronze", Type.Helmet, s => s.m_armor = 4));
        // Letting frames pass with the inventory closed proves the panel stays hidden on its own.
        Engine.Frames(3);
        Assert.False(Host.PanelShown);
        Host.Open();
        Assert.True(Host.PanelShown);
        Assert.Contains("Armour 4  |  300", Host.Texts);
        // The grid is 8 wide and 5 tall: 4 base rows plus the default ExtraRows of 1, matching
        // Rules.Height(4, 1, no cells) = 5.
        Assert.Equal(8 * 5, Host.Gui.m_playerGrid.m_elements.Count);
        Engine.Drag(Host.Gui.GetComponentsInChildren<PanelDrag>().Single().gameObject, null, new Vector2(30, -40));
        // From the default 20,20, a drag of (30, -40) gives 50,60, so X follows the pointer
        // directly while Y grows as the pointer moves down.
        Assert.Equal((50f, 60f), (Host.Plugin.PanelX.Value, Host.Plugin.PanelY.Value));
        // This restores the 20,20 defaults.
        Host.Plugin.PanelX.Value = Host.Plugin.PanelY.Value = 20;
        Host.Plugin.ShowPanel.Value = false; Engine.Frames(3);
        Assert.False(Host.PanelShown);
        Host.Plugin.ShowPanel.Value = true; Engine.Frames(3);
        Assert.True(Host.PanelShown);
        player.OnDeath(); Engine.Frames(3);
        Assert.False(Host.PanelShown);
    }

    [Fact]
    public void CarriedGearIsWornFromItsSlotAndTakenOffByAClick()
    {
        var player = Host.Spawn(); var helmet = player.Give("HelmetBronze", Type.Helmet); var chest = player.Give("ArmorBronzeChest", Type.Chest);
        Host.Open();
        Host.Carry(chest); Host.Click("Head");
        Assert.False(chest.m_equipped);
        Assert.Contains("That item does not match this equipment slot.", Host.Messages);
        Host.Carry(chest);
        Host.Carry(helmet); Host.Click("Head");
        Assert.True(helmet.m_equipped);
        Assert.Equal("HelmetBronze", Host.Shown("Head"));
        // With nothing carried, clicking a filled slot takes its item off and empties the slot
        // display.
        Host.Click("Head");
        Assert.False(helmet.m_equipped);
        Assert.Null(Host.Shown("Head"));
    }

    [Fact]
    public void PickerPagesMatchingItemsAndDraggingBackUnequips()
    {
        var player = Host.Spawn(); var capes = Enumerable.Range(1, 6).Select(i => player.Give("Cape" + i, Type.Shoulder)).ToArray(); player.Give("SwordIron", Type.OneHandedWeapon);
        Host.Open();
        Host.Click("Cape", Right.Right);
        // Six capes split five per page into two pages. The sword is left out because its type
        // does not fit the Cape slot.
        Assert.Contains("1 / 2", Host.Texts);
        Assert.Contains("Cape5", Host.Texts);
        Assert.DoesNotContain("Cape6", Host.Texts); Assert.DoesNotContain("SwordIron", Host.Texts);
        Host.Choose(">"); Host.Choose("Cape6");
        Assert.True(capes[5].m_equipped);
        Assert.Equal("Cape6", Host.Shown("Cape"));
        var slot = Host.Slot("Cape");
        Engine.Hover(slot.gameObject, true);
        Assert.Same(slot.m_tooltip, UITooltip.m_current);
        Assert.Contains("Drag back to backpack: unequip", slot.m_tooltip.m_text);
        // Dropping the slot onto a backpack grid cell unequips the cape.
        Engine.Drag(slot.gameObject, Host.Gui.m_playerGrid.m_elements[12].gameObject, Vector2.zero);
        Assert.False(capes[5].m_equipped);
    }

    [Fact]
    public void AmmoSlotSelectsTheChosenOrDroppedAmmo()
    {
        var player = Host.Spawn(); var wood = player.Give("ArrowWood", Type.Ammo, stack: 20); var flint = player.Give("ArrowFlint", Type.Ammo, stack: 20);
        Host.Open();
        // Picker entries for stackable items carry the stack size, so the label must read
        // "ArrowFlint x20".
        Host.Click("Selected ammo", Right.Right); Host.Choose("ArrowFlint x20");
        Assert.Same(flint, player.GetAmmoItem());
        // Dropping carried ammo on the slot selects it as well, replacing the choice made in the
        // picker.
        Host.Carry(wood); Host.Click("Selected ammo");
        Assert.Same(wood, player.GetAmmoItem());
        Assert.Equal("ArrowWood", Host.Shown("Selected ammo"));
    }
}
