/*
 * xUnit tests that start RPG Equipment through the test host and check the defaults it writes to
 * its config file and the ready line in the BepInEx log. They also check that when another plugin
 * registered under the Equip Offhand GUID is loaded, weapon-set switching is refused with a
 * message while trinket equipping keeps working. The empty OffhandPlugin exists for that second
 * test, which loads it through the Chainloader and removes it again in a finally block.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace RPGEquipment.Tests;

/// <summary>
/// Only the GUID in this attribute matters; the class has no members, and the Chainloader registers
/// it under that key in PluginInfos.
/// </summary>
[BepInPlugin("innocreator.equipoffhand", "Equip Offhand", "1.0.0")]
public sealed class OffhandPlugin : BaseUnityPlugin { }

public class LoadTests
{
    [Fact]
    public void LoaderStartsThePluginWithEveryConfigEntryAndPatch()
    {
        Host.Spawn();
        Assert.True(Plugin.Ready);
        var config = File.ReadAllText(Host.Plugin.Config.ConfigFilePath);
        // Each pair names a config key and its expected default text.
        foreach (var (key, value) in new[] { ("PanelX", "20"), ("PanelY", "20"), ("ShowPanel", "true"), ("TrinketSlots", "3"), ("UtilitySlots", "3"), ("DuplicateItems", "false"),
            ("UseExtraArmourPoints", "true"), ("ExtraRows", "1"), ("PreferredUtilityVisual", ""), ("BeltVisualPrefabs", "BeltStrength"), ("WeaponSet1", "LeftAlt + Alpha1"),
            ("WeaponSet2", "LeftAlt + Alpha2"), ("QuickSlot1", "Not set"), ("QuickSlot2", "Not set"), ("QuickSlot3", "Not set"), ("Enabled", "true") })
            Assert.Matches("# Default value: " + Regex.Escape(value) + "\r?\n" + key + " = ", config);
        Assert.Contains("RPG Equipment ready", File.ReadAllText(Paths.LogPath));
    }

    [Fact]
    public void EquipOffhandLoadedStopsOnlySetSwitching()
    {
        var player = Host.Spawn(); var sword = player.Give("SwordIron", Type.OneHandedWeapon);
        var charms = new[] { player.Give("CharmA", Type.Trinket), player.Give("CharmB", Type.Trinket) };
        // Set index 0 is the set bound to Alt+1, and false selects the primary hand, so this gives
        // the press below a sword to equip.
        WeaponSets.Assign(player, 0, false, sword);
        // The plugin is loaded after the assignment, so the refusal comes from the switch itself
        // rather than from assigning.
        Chainloader.LoadPlugins(typeof(OffhandPlugin).Assembly);
        try
        {
            Engine.Press(KeyCode.Alpha1, KeyCode.LeftAlt);
            Assert.Null(player.RightItem);
            Assert.Contains("Disable Equip Offhand before using weapon sets. Backpack features remain available.", Host.Messages);
            Assert.All(charms, c => Assert.True(player.EquipItem(c)));
            Assert.All(charms, c => Assert.True(c.m_equipped));
        }
        finally { Object.Destroy(Chainloader.PluginInfos["innocreator.equipoffhand"].Instance); Chainloader.PluginInfos.Remove("innocreator.equipoffhand"); }
    }
}
