/*
 * Checks the accessory slots the plug-in adds to the player: three trinket slots, refusal of an
 * accessory already worn unless duplicates are allowed, stats and effects summed over every worn
 * piece, equipment kept through save and load and removed at death, and which belt the character
 * shows. Each test spawns a fresh player through Host and gives it items built on the spot.
 * Settings changed on the plug-in are put back in finally blocks, because the plug-in is loaded
 * once and shared by all tests, which run one at a time.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace RPGEquipment.Tests;

public class AccessoryTests
{
    [Fact]
    public void AccessoriesFillTheirSlotsAndRefuseMoreOrTheSameAgain()
    {
        // Four charms for three trinket slots, so the last must be refused with the message
        // checked below.
        var player = Host.Spawn(); var charms = Enumerable.Range(1, 4).Select(i => player.Give("Charm" + i, Type.Trinket)).ToArray();
        Assert.All(charms.Take(3), c => Assert.True(player.EquipItem(c)));
        Assert.False(player.EquipItem(charms[3]));
        Assert.Contains("All slots of this type are occupied. Unequip one first.", Host.Messages);
        Assert.Equal(3, player.GetInventory().GetEquippedItems().Count);
        // Two items from one prefab count as the same accessory, so the second is refused while
        // DuplicateItems is off.
        var belt = player.Give("BeltStrength", Type.Utility); var again = player.Give("BeltStrength", Type.Utility);
        Assert.True(player.EquipItem(belt));
        Assert.False(player.EquipItem(again));
        Assert.Contains("That accessory is already worn.", Host.Messages);
        // With DuplicateItems on, the copy goes on as well and the first belt stays worn.
        Host.Plugin.DuplicateItems.Value = true;
        try { Assert.True(player.EquipItem(again)); Assert.True(belt.m_equipped); }
        finally { Host.Plugin.DuplicateItems.Value = false; }
    }

    [Fact]
    public void EveryWornAccessoryCounts()
    {
        var player = Host.Spawn(); var warm = new StatusEffect { m_name = "Warm" }; var bones = new StatusEffect { m_name = "Bone set" };
        // Every charm carries the same weight, eitr regen, movement and Bone set entry, so each
        // total below is three times that value; durability use is turned on only for a positive
        // drain.
        ItemDrop.ItemData Charm(string name, float armour, float drain) => player.Give(name, Type.Trinket, s =>
        {
            s.m_armor = armour; s.m_weight = 2; s.m_eitrRegenModifier = .1f; s.m_movementModifier = -.05f; s.m_setName = "Bone"; s.m_setSize = 3; s.m_setStatusEffect = bones;
            s.m_useDurability = drain > 0; s.m_durabilityDrain = drain;
        });
        var charms = new[] { Charm("CharmA", 1, 10), Charm("CharmB", 2, 10), Charm("CharmC", 0, 0) };
        charms[2].m_shared.m_equipStatusEffect = warm;
        charms[2].m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant });
        foreach (var charm in charms) player.EquipItem(charm);
        // Armour sums 1 + 2 + 0 = 3, weight 3 × 2 = 6, eitr regen 3 × .1 = .3 and movement 3 ×
        // -.05 = -.15; three Bone pieces make the set count 3.
        Assert.Equal(3f, player.GetBodyArmor());
        Assert.Equal(6f, player.GetEquipmentWeight());
        Assert.Equal(.3f, player.GetEquipmentEitrRegenModifier(), 4);
        Assert.Equal(-.15f, player.GetEquipmentModifier(0), 4);
        Assert.Equal(3, player.GetSetCount("Bone"));
        Assert.Contains(warm, player.GetSEMan().m_statusEffects); Assert.Contains(bones, player.GetSEMan().m_statusEffects);
        // Only CharmC has fire resistance, yet it must appear in the player's armour damage
        // modifiers.
        var mods = new HitData.DamageModifiers(); player.ApplyArmorDamageMods(ref mods);
        Assert.Equal(HitData.DamageModifier.Resistant, mods.m_fire);
        // Two frames drain the two charms with drain 10; CharmC uses no durability and is left
        // unchecked.
        Engine.Frames(2);
        Assert.All(charms.Take(2), c => Assert.Equal(99f, c.m_durability, 3));
        // With extra armour points off, the accessories' armour no longer counts, leaving 0.
        Host.Plugin.UseExtraArmourPoints.Value = false;
        try { Assert.Equal(0f, player.GetBodyArmor()); } finally { Host.Plugin.UseExtraArmourPoints.Value = true; }
        player.UnequipAllItems();
        Assert.Empty(player.GetInventory().GetEquippedItems());
        Assert.Empty(player.GetSEMan().m_statusEffects);
    }

    [Fact]
    public void WornAccessoriesAreWornAgainAfterLoadAndComeOffAtDeath()
    {
        var player = Host.Spawn();
        var worn = new[] { player.Give("CharmA", Type.Trinket), player.Give("CharmB", Type.Trinket), player.Give("BeltStrength", Type.Utility), player.Give("BeltTravel", Type.Utility) };
        foreach (var item in worn) player.EquipItem(item);
        // The package is rewound so Load reads from its start.
        var pkg = new ZPackage(); player.Save(pkg); pkg.SetPos(0);
        var loaded = Host.Spawn(); loaded.Load(pkg);
        var items = loaded.GetInventory().GetAllItems();
        Assert.Equal(4, items.Count);
        Assert.All(items, i => Assert.True(i.m_equipped && loaded.IsItemEquiped(i)));
        loaded.OnDeath();
        Assert.Empty(loaded.GetInventory().GetEquippedItems());
    }

    [Fact]
    public void PreferredBeltIsShownAndOtherUtilitiesAsTheGameChose()
    {
        var player = Host.Spawn(); var shown = player.GetComponent<VisEquipment>();
        // Both belts are listed as belt visuals and BeltTravel is preferred, so it stays shown
        // even though BeltStrength is equipped after it; Lantern is not in the list and replaces
        // the shown item, as the game would.
        Host.Plugin.BeltVisualPrefabs.Value = "BeltStrength, BeltTravel"; Host.Plugin.PreferredUtilityVisual.Value = "BeltTravel";
        try
        {
            player.EquipItem(player.Give("BeltTravel", Type.Utility)); player.EquipItem(player.Give("BeltStrength", Type.Utility));
            Assert.Equal("BeltTravel".GetStableHashCode(), shown.m_currentUtilityItemHash);
            player.EquipItem(player.Give("Lantern", Type.Utility));
            Assert.Equal("Lantern".GetStableHashCode(), shown.m_currentUtilityItemHash);
        }
        finally { Host.Plugin.BeltVisualPrefabs.Value = "BeltStrength"; Host.Plugin.PreferredUtilityVisual.Value = ""; }
    }
}
