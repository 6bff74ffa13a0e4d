/*
 * Lets a player wear more utility and trinket accessories than the native single slots. The worn
 * state is the m_equipped flag on each inventory item, and Harmony patches fold those extra items
 * into the game's stat queries. EquipmentActions checks a slot change and keeps the item being
 * replaced in static fields while the equip runs, so the EquipItem prefix can leave it out of the
 * slot count. Accessories.All yields every flagged accessory, and Extra also skips the items held
 * in the native fields, so each patch picks the set it needs. PanelDrag moves a UI panel and
 * stores its position in config.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GUIFramework;
using System.Collections;
using TMPro;
using Object = UnityEngine.Object;

namespace RPGEquipment
{
    internal static class EquipmentActions
    {
        /// <summary>
        /// Replacement in progress: set only while Equip commits, and put back to the prior values
        /// afterwards so a nested Equip cannot leave them stale.
        /// </summary>
        static Player replacingPlayer;
        static ItemDrop.ItemData replacingIncoming, replacingOutgoing;
        /// <summary>
        /// Used by the EquipItem prefix. Returns the outgoing item only when asked about the same
        /// player and incoming item as the Equip call in progress, otherwise null.
        /// </summary>
        internal static ItemDrop.ItemData ReplacementFor(Humanoid player, ItemDrop.ItemData incoming)
        {
            return ReferenceEquals(player, replacingPlayer) && ReferenceEquals(incoming, replacingIncoming)
                 ? replacingOutgoing : null;
        }
        /// <summary>
        /// Blocks equipment changes while dead, teleporting, attacking or dodging, and while
        /// swimming unless also on the ground.
        /// </summary>
        static bool CanChange(Player player)
        {
            return player != null && !player.IsDead() && !player.IsTeleporting() &&
                 !player.InAttack() && !player.InDodge() && (!player.IsSwimming() || player.IsOnGround());
        }
        /// <summary>
        /// Removes queued equip actions for every inventory item of this type, so an earlier queued
        /// action for the slot does not run after this change.
        /// </summary>
        static void ClearQueue(Player player, ItemDrop.ItemData.ItemType type)
        {
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_itemType == type) player.RemoveEquipAction(item);
        }
        internal static bool Equip(Player player, ItemDrop.ItemData incoming, ItemDrop.ItemData outgoing,
            ItemDrop.ItemData.ItemType type)
        {
            if (incoming == null || incoming.m_shared.m_itemType != type)
            { Plugin.Message("That item does not match this equipment slot."); return false; }
            if (!CanChange(player))
            { Plugin.Message("Cannot change equipment during this action."); return false; }
            if (!player.GetInventory().ContainsItem(incoming)) return false;
            // An outgoing item that is gone, not worn or of another type is ignored rather than
            // failing the call, and the change then proceeds as a plain equip.
            if (outgoing != null && (!player.GetInventory().ContainsItem(outgoing) || !outgoing.m_equipped ||
                 outgoing.m_shared.m_itemType != type)) outgoing = null;
            ClearQueue(player, type);
            // Saves the current replacement so the finally block can restore it, which keeps
            // nested calls correct.
            var previousPlayer = replacingPlayer; var previousIncoming = replacingIncoming; var previousOutgoing = replacingOutgoing;
            replacingPlayer = player; replacingIncoming = incoming; replacingOutgoing = outgoing;
            bool success;
            try
            {
                // Rules.CommitReplacement gets whether the incoming item was already worn and
                // whether it is the outgoing item itself. The first delegate equips with effects,
                // and the second unequips the outgoing item only if it is still flagged worn when
                // called.
                success = Rules.CommitReplacement(incoming.m_equipped, ReferenceEquals(incoming, outgoing),
                     () => player.EquipItem(incoming, true),
                     () => { if (outgoing != null && outgoing.m_equipped) player.UnequipItem(outgoing, false); });
            }
            finally { replacingPlayer = previousPlayer; replacingIncoming = previousIncoming; replacingOutgoing = previousOutgoing; }
            if (!success) Plugin.Message("Could not equip that item. Check durability and the game's equipment restrictions.");
            return success;
        }
        internal static bool Unequip(Player player, ItemDrop.ItemData item)
        {
            if (!CanChange(player)) { Plugin.Message("Cannot change equipment during this action."); return false; }
            if (item == null || !player.GetInventory().ContainsItem(item) || !item.m_equipped) return false;
            ClearQueue(player, item.m_shared.m_itemType);
            player.UnequipItem(item, true);
            // Success is read from the flag afterwards rather than assumed, so a refused unequip
            // reports false.
            return !item.m_equipped;
        }
    }

    /// <summary>
    /// Keeps accessory worn state authoritative in the player's inventory while sharing
    /// the native armor/item-data stat query methods.
    /// </summary>
    internal static class Accessories
    {
        /// <summary>
        /// Native single-slot fields. Extra reads them to skip their items, and the EquipItem
        /// transpiler matches loads of them.
        /// </summary>
        internal static readonly FieldInfo Utility = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
        internal static readonly FieldInfo Trinket = AccessTools.Field(typeof(Humanoid), "m_trinketItem");
        /// <summary>
        /// Bound once to the non-public Humanoid methods, with the instance as the first delegate
        /// parameter, so each call avoids reflection.
        /// </summary>
        static readonly Func<Humanoid, ItemDrop.ItemData, bool> hasSet = (Func<Humanoid, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
            typeof(Func<Humanoid, ItemDrop.ItemData, bool>),
            AccessTools.Method(typeof(Humanoid), "HaveSetEffect"));
        static readonly Action<Humanoid, ItemDrop.ItemData, float> drain = (Action<Humanoid, ItemDrop.ItemData, float>)Delegate.CreateDelegate(
            typeof(Action<Humanoid, ItemDrop.ItemData, float>),
            AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability"));

        /// <summary>
        /// Filter over the inventory list that foreach uses through its GetEnumerator pattern. A
        /// null Items list yields nothing, and a non-null UtilityItem or TrinketItem is skipped.
        /// </summary>
        internal struct WornItems
        {
            internal List<ItemDrop.ItemData> Items;
            internal ItemDrop.ItemData UtilityItem, TrinketItem;
            public Enumerator GetEnumerator()
            {
                return new Enumerator { Data = this, Index = -1 };
            }
            internal struct Enumerator
            {
                internal WornItems Data;
                internal int Index;
                public ItemDrop.ItemData Current { get { return Data.Items[Index]; } }
                public bool MoveNext()
                {
                    if(Data.Items==null)return false;
                    while(++Index<Data.Items.Count){
                        var item=Data.Items[Index];
                        if(item.m_equipped && IsAccessory(item) && !ReferenceEquals(item,Data.UtilityItem) && !ReferenceEquals(item,Data.TrinketItem))return true;
                    }
                    return false;
                }
            }
        }

        internal static bool IsAccessory(ItemDrop.ItemData item)
        {
            return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket);
        }

        /// <summary>
        /// Leaves both slot items null, so every flagged accessory is yielded, including those held
        /// in the native fields. Items is null when the plugin does not apply to h or h has no
        /// inventory.
        /// </summary>
        internal static WornItems All(Humanoid h)
        {
            return new WornItems { Items = !Plugin.Applies(h) || h.GetInventory() == null ? null : h.GetInventory().GetAllItems() };
        }
        /// <summary>
        /// Like All, but skips the items in the native utility and trinket fields. With three worn
        /// trinkets, one of them in m_trinketItem, it yields the other two.
        /// </summary>
        internal static WornItems Extra(Humanoid h)
        {
            var value = All(h);
            if(value.Items!=null){value.UtilityItem=Utility.GetValue(h) as ItemDrop.ItemData;
                value.TrinketItem=Trinket.GetValue(h) as ItemDrop.ItemData;}
            return value;
        }

        /// <summary>
        /// Stands in for the native unequip of the previous slot item inside EquipItem. When the
        /// plugin applies, the old item keeps its worn flag and stays on as an extra while the new
        /// item takes the native field.
        /// </summary>
        internal static void KeepPrevious(Humanoid h, ItemDrop.ItemData previous, bool effects)
        {
            if(!Plugin.Applies(h))h.UnequipItem(previous,effects);
        }

        /// <summary>
        /// Inserted by EffectsPatch. Adds each worn accessory's equip effect, and its set effect
        /// when HaveSetEffect holds, to the set the game is about to reconcile; the HashSet ignores
        /// duplicates.
        /// </summary>
        internal static void AddEffects(Humanoid h, HashSet<StatusEffect> desired)
        {
            var items = All(h);
            foreach (var item in items)
            {
                if (item.m_shared.m_equipStatusEffect != null) desired.Add(item.m_shared.m_equipStatusEffect);
                if (item.m_shared.m_setStatusEffect != null && hasSet(h, item)) desired.Add(item.m_shared.m_setStatusEffect);
            }
        }

        /// <summary>
        /// Drains only extra accessories that use durability and skips items in the native fields.
        /// Indices are walked from the end, so the loop stays in bounds if a drain call shortens
        /// the list.
        /// </summary>
        internal static void Drain(Humanoid h, float delta)
        {
            var items = Extra(h);
            if (items.Items == null) return;
            for (int i = items.Items.Count - 1; i >= 0; --i)
            {
                var item = items.Items[i];
                if (item.m_equipped && IsAccessory(item) && item.m_shared.m_useDurability &&
                    !ReferenceEquals(item, items.UtilityItem) && !ReferenceEquals(item, items.TrinketItem))
                    drain(h, item, delta);
            }
        }

        /// <summary>
        /// Called in place of SEMan.ApplyArmorMods in GetBodyArmor, with the player pushed as an
        /// extra argument. It adds every worn accessory's armor when the config option is on, then
        /// applies the armor mods to that total.
        /// </summary>
        internal static void AddArmor(SEMan seman, ref float armor, Player player)
        {
            if (Plugin.Instance!=null && Plugin.Instance.UseExtraArmourPoints.Value)
            {
                var items = All(player);
                foreach (var item in items)
                    armor += item.GetArmor();
            }
            seman.ApplyArmorMods(ref armor);
        }

        internal static void Reequip(Player player)
        {
            // Every worn flag is snapshotted and cleared first. Otherwise the EquipItem prefix
            // would report a flagged accessory as worn without equipping it, and flagged items
            // would count against their own slot limit.
            var equipped = player.GetInventory().GetEquippedItems().ToArray();
            foreach (var item in equipped)
                item.m_equipped = false;
            int restored = 0;
            foreach (var item in equipped)
            {
                // An item that cannot be equipped stays in the inventory unworn, so nothing is
                // dropped.
                if (player.EquipItem(item, false)) restored++;
                else Plugin.Log("Saved equipment remains in backpack (could not equip): " + Plugin.Prefab(item));
            }
            Plugin.Log("Restored equipped items " + restored + "/" + equipped.Length + "; no item was dropped by re-equipping.");
        }

        /// <summary>
        /// Unequips every worn accessory without effects, and runs after the native unequip-all and
        /// death-drop paths.
        /// </summary>
        internal static void UnequipAccessories(Humanoid h)
        {
            var items = All(h);
            foreach (var item in items)
                h.UnequipItem(item, false);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    static class EquipPatch
    {
        /// <summary>
        /// Only handles accessories, and an item already worn succeeds at once without running the
        /// native code. Otherwise it counts worn items of the same type, except the one being
        /// replaced, and flags a duplicate when one shares its prefab; Rules.MayEquip then decides
        /// against the configured slot count. With two utility slots and two utilities worn, one of
        /// them being replaced, the count is one.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            var item = __0;
            if (!Plugin.Applies(__instance) || !Accessories.IsAccessory(item)) return true;
            int sameType = 0; bool duplicate = false;
            var outgoing=EquipmentActions.ReplacementFor(__instance,item);
            var worn = Accessories.All(__instance);
            foreach (var wornItem in worn)
            {
                if (ReferenceEquals(wornItem, item)) { __result = true; return false; }
                if (!ReferenceEquals(wornItem,outgoing) && wornItem.m_shared.m_itemType == item.m_shared.m_itemType)
                { sameType++; if (Plugin.Prefab(wornItem) == Plugin.Prefab(item)) duplicate = true; }
            }
            int allowed = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ? Plugin.Instance.UtilitySlots.Value : Plugin.Instance.TrinketSlots.Value;
            if (!Rules.MayEquip(sameType, allowed, duplicate, Plugin.Instance.DuplicateItems.Value))
            {
                __result = false;
                if (__instance == Player.m_localPlayer) Plugin.Message(duplicate ? "That accessory is already worn." : "All slots of this type are occupied. Unequip one first.");
                return false;
            }
            return true;
        }

        static MethodInfo UnequipItem;
        static readonly MethodInfo KeepPrevious=AccessTools.Method(typeof(Accessories),"KeepPrevious");
        /// <summary>
        /// Finds native calls that unequip the item previously in m_utilityItem or m_trinketItem,
        /// recognised by that field load two instructions before the call, and makes them static
        /// calls to KeepPrevious. The stack already holds humanoid, item and flag in KeepPrevious's
        /// order. Any count other than two throws, so the patch fails to apply rather than patching
        /// the wrong place.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list=instructions.ToList(); int replaced=0;
            if(UnequipItem==null)UnequipItem=AccessTools.Method(typeof(Humanoid),"UnequipItem");
            for(int i=2;i<list.Count;i++)
                if(list[i].Calls(UnequipItem)&&list[i-2].opcode==OpCodes.Ldfld&&
                    (Equals(list[i-2].operand,Accessories.Utility)||Equals(list[i-2].operand,Accessories.Trinket))){
                    list[i].opcode=OpCodes.Call;list[i].operand=KeepPrevious;replaced++;
                }
            if(replaced!=2)throw new InvalidOperationException("Expected exactly two native accessory replacement calls.");
            return list;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
    static class EquippedPatch
    {
        /// <summary>
        /// Reports an accessory as equipped from its worn flag while it is still in the inventory,
        /// which covers extras held in no native field.
        /// </summary>
        static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            var item = __0;
            if (Plugin.Applies(__instance) && Accessories.IsAccessory(item) && item.m_equipped &&
                 __instance.GetInventory().ContainsItem(item)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class ReequipPatch
    {
        /// <summary>
        /// Replaces load-time re-equipping entirely for players the plugin applies to.
        /// </summary>
        static bool Prefix(Player __instance)
        {
            if (!Plugin.Applies(__instance)) return true;
            Accessories.Reequip(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    static class EffectsPatch
    {
        /// <summary>
        /// Inserts AddEffects(this, local 0) just before the first load of
        /// m_equipmentStatusEffects, so local 0 must hold the desired effect set there. The labels
        /// move to the new first instruction, so branches to that spot also run the call.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var tracked = AccessTools.Field(typeof(Humanoid), "m_equipmentStatusEffects");
            int tracking = list.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, tracked));
            if (tracking < 1 || list[tracking - 1].opcode != OpCodes.Ldarg_0)
                throw new InvalidOperationException("Unsupported equipment effect reconciliation layout.");

            var load = new CodeInstruction(OpCodes.Ldarg_0);
            load.labels.AddRange(list[tracking - 1].labels);
            list[tracking - 1].labels.Clear();
            list.InsertRange(tracking - 1, new[]
            {
                load,
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Accessories), "AddEffects"))
            });
            return list;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GetSetCount")]
    static class SetCountPatch
    {
        /// <summary>
        /// Adds one for each extra accessory whose set name matches, and leaves items in the native
        /// fields to the original count.
        /// </summary>
        static void Postfix(Humanoid __instance, string __0, ref int __result)
        {
            var worn = Accessories.Extra(__instance);
            foreach (var item in worn)
                if (item.m_shared.m_setName == __0) __result++;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateModifiers")]
    static class ModifiersPatch
    {
        /// <summary>
        /// Adds each extra accessory's modifier values, read by reflection from its shared data and
        /// unboxed as float, to the matching entries. The loop stops at the shorter of the two
        /// arrays.
        /// </summary>
        static void Postfix(Player __instance, FieldInfo[] ___s_equipmentModifierSourceFields, float[] ___m_equipmentModifierValues)
        {
            if (!Plugin.Applies(__instance) || ___s_equipmentModifierSourceFields == null) return;
            var worn = Accessories.Extra(__instance);
            foreach (var item in worn)
                for (int i = 0; i < Math.Min(___s_equipmentModifierSourceFields.Length, ___m_equipmentModifierValues.Length); ++i)
                    ___m_equipmentModifierValues[i] += (float)___s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    static class EitrPatch
    {
        /// <summary>
        /// Adds the eitr regeneration modifier of every worn accessory except the item in the
        /// native utility field.
        /// </summary>
        static void Postfix(Player __instance, ref float __result)
        {
            var utility = Accessories.Utility.GetValue(__instance);
            var worn = Accessories.All(__instance);
            foreach (var item in worn)
                if (!ReferenceEquals(item, utility)) __result += item.m_shared.m_eitrRegenModifier;
        }
    }

    [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
    static class ResistPatch
    {
        /// <summary>
        /// Applies the damage modifiers of every worn accessory, including the items in the native
        /// fields.
        /// </summary>
        static void Postfix(Player __instance, ref HitData.DamageModifiers __0)
        {
            var worn = Accessories.All(__instance);
            foreach (var item in worn)
                __0.Apply(item.m_shared.m_damageModifiers);
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    static class ArmorPatch
    {
        /// <summary>
        /// Turns the single ApplyArmorMods call into a call to AddArmor, with the player loaded as
        /// a third argument. The labels move to that load so jumps still reach it, and any other
        /// count of matches throws.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>(); int applied = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(AccessTools.Method(typeof(SEMan), "ApplyArmorMods")))
                {
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear(); output.Add(load);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Accessories), "AddArmor");
                    applied++;
                }
                output.Add(instruction);
            }
            if (applied != 1) throw new InvalidOperationException("Unsupported armor calculation layout.");
            return output;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight")]
    static class WeightPatch
    {
        /// <summary>
        /// Adds the weight of the extra accessories only.
        /// </summary>
        static void Postfix(Humanoid __instance, ref float __result)
        {
            var worn = Accessories.Extra(__instance);
            foreach (var item in worn)
                __result += item.m_shared.m_weight;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    static class DurabilityPatch
    {
        /// <summary>
        /// Passes the time step given to UpdateEquipment on as the drain amount.
        /// </summary>
        static void Postfix(Humanoid __instance, float __0)
        {
            Accessories.Drain(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
    static class UnequipAllPatch
    {
        static void Postfix(Humanoid __instance) { Accessories.UnequipAccessories(__instance); }
    }

    [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
    static class DeathPatch
    {
        static void Postfix(Player __instance) { Accessories.UnequipAccessories(__instance); }
    }

    /// <summary>
    /// Drags a panel by the pointer and saves its final position into the plugin's config.
    /// </summary>
    public sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal RectTransform Target;
        internal Plugin Plugin;
        Vector2 start, mouse;

        public void OnBeginDrag(PointerEventData data)
        {
            start = Target.anchoredPosition;
            mouse = data.position;
        }

        public void OnDrag(PointerEventData data)
        {
            var canvas = Target.GetComponentInParent<Canvas>();
            // Pointer movement is in screen pixels and anchoredPosition is in canvas units, so the
            // delta is divided by the scale factor. At scale 2, a 100 pixel move shifts the panel
            // 50 units.
            Target.anchoredPosition = start + (data.position - mouse) / (canvas == null ? 1f : canvas.scaleFactor);
        }

        public void OnEndDrag(PointerEventData data)
        {
            Plugin.PanelX.Value = Target.anchoredPosition.x;
            // Y is stored negated, so a panel dragged downward from its anchor gets a positive
            // PanelY.
            Plugin.PanelY.Value = -Target.anchoredPosition.y;
        }
    }
}
