/*
 * Overrides the worn utility visual after Humanoid sets up visible equipment. Select takes the
 * equipped utility item that has a drop prefab, favouring the one matching m_utilityItem and
 * otherwise the first found. If that item is a listed belt prefab, an equipped belt named as
 * preferred replaces it. The postfix sends the chosen prefab name's stable hash, or 0 for none, to
 * VisEquipment.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;

namespace RPGEquipment {
    // Independently select whether a belt or another utility item is worn visually.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    static class UtilityVisuals {
        internal static ItemDrop.ItemData Select(IList<ItemDrop.ItemData> items, ItemDrop.ItemData primary, string preferred, string beltPrefabs) {
            // Names are trimmed and blanks dropped, so a null list gives an empty set and the
            // first pick is returned unchanged.
            var beltNames=new HashSet<string>(); foreach(var raw in (beltPrefabs??"").Split(',')) if(raw.Trim().Length>0)beltNames.Add(raw.Trim());
            ItemDrop.ItemData fallback=null;
            foreach(var item in items) if(item!=null&&item.m_equipped&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Utility&&item.m_dropPrefab&&(fallback==null||ReferenceEquals(item,primary)))fallback=item;
            if(fallback==null||!beltNames.Contains(fallback.m_dropPrefab.name))return fallback;
            // With belts "A,B", primary A and an equipped B preferred, B is returned; a preferred
            // name outside the list never matches.
            foreach(var item in items) if(item!=null&&item.m_equipped&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Utility&&item.m_dropPrefab&&beltNames.Contains(item.m_dropPrefab.name)&&item.m_dropPrefab.name==preferred)return item;
            return fallback;
        }
        static void Postfix(Humanoid __instance, VisEquipment __0, ItemDrop.ItemData ___m_utilityItem) {
            if(!Plugin.Applies(__instance)||!__0||__instance.GetInventory()==null)return;
            var item=Select(__instance.GetInventory().GetAllItems(),___m_utilityItem,Plugin.Instance.PreferredUtilityVisual.Value,Plugin.Instance.BeltVisualPrefabs.Value);
            __0.SetUtilityItem(item==null?0:item.m_dropPrefab.name.GetStableHashCode());
        }
    }
}
