/*
 * Tests for weapon sets: assigning hands in the panel, switching by Alt plus a number key or the
 * panel button, and stowing a set when its key is pressed again. They also check that a failed
 * switch is rolled back and reported, that assignments survive a ZPackage save and load, and that
 * the hotbar brings the last worn or assigned shield along with a weapon. A Harmony prefix
 * installed for one test makes shield equips fail, which forces the rollback path.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using Right = UnityEngine.EventSystems.PointerEventData.InputButton;
using Type = ItemDrop.ItemData.ItemType;

namespace RPGEquipment.Tests;

public class WeaponSetTests
{
    [Fact]
    public void SetsAreAssignedInThePanelAndSwitchedByKeyOrButton()
    {
        var player = Host.Spawn();
        var sword = player.Give("SwordBronze", Type.OneHandedWeapon); var shield = player.Give("ShieldBronze", Type.Shield); var axe = player.Give("Battleaxe", Type.TwoHandedWeapon);
        Host.Open();
        Host.Click("Set 1 primary", Right.Right); Host.Choose("SwordBronze");
        Host.Click("Set 1 off-hand", Right.Right); Host.Choose("ShieldBronze");
        Host.Click("Set 2 primary", Right.Right); Host.Choose("Battleaxe");
        // A two-handed primary marks the set as using both hands and locks its off-hand slot.
        Assert.Contains("Both hands", Host.Texts);
        Host.Click("Set 2 off-hand", Right.Right);
        Assert.Contains("Replace the primary weapon to unlock this off-hand slot.", Host.Messages);
        Assert.False(WeaponSets.Assign(player, 0, true, axe));
        Assert.Contains("This set cannot use that item in this hand.", Host.Messages);
        Engine.Press(KeyCode.Alpha1, KeyCode.LeftAlt);
        Assert.Same(sword, player.RightItem); Assert.Same(shield, player.LeftItem);
        // Pressing the key of the set already worn stows both hands instead of re-equipping.
        Engine.Press(KeyCode.Alpha1, KeyCode.LeftAlt);
        Assert.Null(player.RightItem); Assert.Null(player.LeftItem);
        Assert.Contains("Weapon set 1 stowed", Host.Messages);
        Host.Choose("Equip 2 [Alt + 2]");
        Assert.Same(axe, player.RightItem);
        Assert.Contains("Active 2 [Alt + 2]", Host.Texts);
        // The plain Alpha1 press in the same frame as Alt+2 leaves an action pending, so the set
        // change is refused. The sword from that hotbar press ends up in the right hand.
        Engine.Press(KeyCode.Alpha1); Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt); Engine.Frames(5);
        Assert.Contains("Finish your current action before changing sets.", Host.Messages);
        Assert.Same(sword, player.RightItem);
    }

    /// <summary>
    /// This is a Harmony prefix on EquipItem. Returning true lets the original run, while for
    /// shields it forces a false result and returns false to skip the original, so only shield
    /// equips fail.
    /// </summary>
    static bool RefuseShields(ItemDrop.ItemData __0, ref bool __result) { if (__0.m_shared.m_itemType != Type.Shield) return true; __result = false; return false; }

    [Fact]
    public void FailedSwitchRestoresTheHandsAndSetsSurviveLoad()
    {
        var player = Host.Spawn(); var club = player.Give("Club", Type.OneHandedWeapon); var sword = player.Give("SwordIron", Type.OneHandedWeapon); var shield = player.Give("ShieldWood", Type.Shield);
        WeaponSets.Assign(player, 1, false, sword); WeaponSets.Assign(player, 1, true, shield);
        player.EquipItem(club);
        var other = new Harmony("tests.refuse");
        other.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), new HarmonyMethod(typeof(WeaponSetTests), nameof(RefuseShields)));
        // The patch is removed in finally under its own id so that later tests equip normally.
        try { Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt); }
        finally { other.UnpatchAll("tests.refuse"); }
        Assert.Contains("Set change failed; check equipped items and LogOutput.log.", Host.Messages);
        // The club worn before the switch is back in the right hand and the left hand is empty
        // again.
        Assert.Same(club, player.RightItem); Assert.Null(player.LeftItem);
        // SetPos(0) rewinds the package so Load reads from the start.
        var pkg = new ZPackage(); player.Save(pkg); pkg.SetPos(0);
        var loaded = Host.Spawn(); loaded.Load(pkg);
        Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt);
        Assert.Equal(("SwordIron", "ShieldWood"), (loaded.RightItem.m_shared.m_name, loaded.LeftItem.m_shared.m_name));
        loaded.HideHandItems(false, false);
        // The loaded inventory holds the sword at the same grid cell, so removing that cell takes
        // away set 2's primary item.
        loaded.GetInventory().RemoveItem(loaded.GetInventory().GetItemAt(sword.m_gridPos.x, sword.m_gridPos.y), 1);
        Engine.Press(KeyCode.Alpha2, KeyCode.LeftAlt);
        Assert.Contains("Set 2: assigned item missing, ambiguous or broken. Check your backpack and reassign if needed.", Host.Messages);
    }

    [Fact]
    public void HotbarWeaponBringsTheRememberedShield()
    {
        var player = Host.Spawn(); var sword = player.Give("SwordIron", Type.OneHandedWeapon); var shield = player.Give("ShieldWood", Type.Shield);
        // Equipping and then removing the shield lets it be remembered for the next one-handed
        // hotbar equip.
        player.EquipItem(shield); player.UnequipItem(shield);
        Engine.Press(KeyCode.Alpha1); Engine.Frames(5);
        Assert.Same(sword, player.RightItem); Assert.Same(shield, player.LeftItem);
        player.UnequipAllItems(); Host.Plugin.AutoShieldEquip.Value = false;
        // The option is restored in finally so other tests keep the automatic shield.
        try { Engine.Press(KeyCode.Alpha1); Engine.Frames(5); } finally { Host.Plugin.AutoShieldEquip.Value = true; }
        Assert.Same(sword, player.RightItem); Assert.Null(player.LeftItem);
        player.UnequipAllItems();
        // Setting m_attacking right after the press keeps the equip from completing over the
        // following frames.
        Engine.Press(KeyCode.Alpha1); player.m_attacking = true; Engine.Frames(5);
        Assert.Null(player.RightItem); Assert.Null(player.LeftItem);
        // Set 1 gets a different shield assigned to its off-hand while the wooden one is worn.
        player.m_attacking = false; player.EquipItem(shield); WeaponSets.Assign(player, 0, true, player.Give("ShieldBronze", Type.Shield));
        var pkg = new ZPackage(); player.Save(pkg); pkg.SetPos(0);
        var loaded = Host.Spawn(); loaded.Load(pkg); loaded.UnequipAllItems();
        Engine.Press(KeyCode.Alpha1); Engine.Frames(5);
        // After loading, the shield assigned to set 1 is expected over the one last worn.
        Assert.Equal("ShieldBronze", loaded.LeftItem.m_shared.m_name);
    }
}
