/*
 * Checks quick-slot keys and the key handling of the plug-in. One test fills a quick slot by
 * carrying an item into it, binds a key combination in the picker, uses the item by key and by
 * click, and then unbinds it. The other test requires weapon-set and quick-slot keys to do nothing
 * while a text field holds focus. State on the shared plug-in, such as key bindings and the
 * selected object, is reset in finally.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Right = UnityEngine.EventSystems.PointerEventData.InputButton;
using Type = ItemDrop.ItemData.ItemType;

namespace RPGEquipment.Tests;

public class KeyTests
{
    [Fact]
    public void QuickSlotKeyIsBoundInThePickerAndUsesItsItem()
    {
        var player = Host.Spawn(); var mead = player.Give("MeadHealth", Type.Consumable, stack: 5);
        Host.Open();
        // Carrying the mead and clicking Quick 1 drops it into that slot; the right click then
        // opens the key picker.
        Host.Carry(mead); Host.Click("Quick 1");
        Host.Click("Quick 1", Right.Right);
        Host.Choose(">"); Host.Choose("E");
        // E is already a game key, so the picker refuses it and names the action that holds it.
        Assert.Contains("E is taken by the game: Use.", Host.Texts);
        Host.Choose("Ctrl"); Host.Choose("<"); Host.Choose("F6"); Engine.Frames(2);
        Assert.Equal("Ctrl + F6", Host.Slot("Quick 1").transform.Find("binding").GetComponent<TMP_Text>().text);
        // F6 without Ctrl must not fire the Ctrl + F6 binding, so the stack stays at 5.
        Engine.Press(KeyCode.F6);
        Assert.Equal(5, mead.m_stack);
        Engine.Press(KeyCode.F6, KeyCode.LeftControl);
        Assert.Equal(4, mead.m_stack);
        // A left click on a filled quick slot uses its item just as the key does, taking the stack
        // from 4 to 3.
        Host.Click("Quick 1");
        Assert.Equal(3, mead.m_stack);
        Host.Click("Quick 1", Right.Right); Host.Choose("Unbind");
        Assert.Equal("Set key", Host.Plugin.KeyLabel(0));
        // Quick 2 is empty, so clicking it offers the backpack's items; choosing the mead moves it
        // there and leaves Quick 1 without an icon.
        Host.Click("Quick 2"); Host.Choose("MeadHealth x3");
        Assert.Equal((null, "MeadHealth"), (Host.Shown("Quick 1"), Host.Shown("Quick 2")));
    }

    [Fact]
    public void KeysWaitWhileATextFieldHasFocus()
    {
        var player = Host.Spawn(); var sword = player.Give("SwordIron", Type.OneHandedWeapon); var shield = player.Give("ShieldWood", Type.Shield); var mead = player.Give("Mead", Type.Consumable, stack: 5);
        shield.m_gridPos = new Vector2i(0, 1); mead.m_gridPos = new Vector2i(1, 1);
        player.EquipItem(shield); player.UnequipItem(shield);
        // Quick slot 0 gets F7 with no modifier; finally sets it back to None, because the plug-in
        // outlives this test.
        WeaponSets.Assign(player, 1, false, sword); Plugin.AssignQuick(player, 0, mead); Host.Plugin.SetKey(0, KeyCode.F7, new KeyCode[0]);
        var field = new GameObject("Chat", typeof(RectTransform), typeof(TMP_InputField));
        // Selecting the chat field gives it focus; in the stub, focus depends only on the selected
        // object.
        EventSystem.current.SetSelectedGameObject(field);
        try
        {
            // Five frames give the weapon-set key time to act, yet the hands must be unchanged
            // while the field is focused.
            Engine.Press(KeyCode.Alpha1); Engine.Frames(5);
            Assert.Same(sword, player.RightItem); Assert.Null(player.LeftItem);
            Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt); Engine.Press(KeyCode.F7);
            Assert.Same(sword, player.RightItem); Assert.Equal(5, mead.m_stack);
            EventSystem.current.SetSelectedGameObject(null);
            Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt);
            Assert.Same(sword, player.RightItem);
            Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt);
            Assert.Null(player.RightItem);
        }
        finally { EventSystem.current.SetSelectedGameObject(null); Object.Destroy(field); Host.Plugin.SetKey(0, KeyCode.None, new KeyCode[0]); }
    }
}
