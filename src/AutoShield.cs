/*
 * Equips the local player's preferred shield after a one-handed weapon is picked from hotbar slots
 * 1 to 8. BeginHotbar keeps the chosen weapon as static pending state. The equip may happen at
 * once or later through the action queue, so BeginQueue and EndQueue bracket UpdateActionQueue,
 * and the EquipItem postfix acts only while one of the two windows is open. Any shield equipped
 * into the left hand is remembered by identity in the player's custom data, and hiding hand items,
 * removing a queued action or clearing the queue drops the pending state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RPGEquipment
{
    internal static class AutoShield
    {
        internal const string PreferenceKey="au.quarazo.rpgequipment.preferredShield";
        static Player pendingPlayer; static ItemDrop.ItemData pendingWeapon;
        /// <summary>
        /// applying marks the shield equip made here, so the postfix that this equip triggers
        /// returns at once.
        /// </summary>
        static bool hotbarActive,queueActive,applying;

        static bool Enabled(Player p)
        {
            return Plugin.AutoShieldEnabled && p!=null && p==Player.m_localPlayer &&
                !WeaponSets.Conflict && !WeaponSets.Switching;
        }

        internal static void Cancel()
        {
            pendingPlayer=null;pendingWeapon=null;hotbarActive=false;queueActive=false;
        }

        /// <summary>
        /// Resolves the stored identity against the current inventory through
        /// WeaponSetRules.Unique, and returns null when nothing is stored.
        /// </summary>
        internal static ItemDrop.ItemData Preferred(Player p)
        {
            string identity;
            if(p==null || !p.m_customData.TryGetValue(PreferenceKey,out identity))return null;
            return WeaponSetRules.Unique(p.GetInventory().GetAllItems(),WeaponSets.Identity,identity);
        }

        internal static void Remember(Player p,ItemDrop.ItemData shield)
        {
            if(!Enabled(p) || shield==null || shield.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.Shield ||
                !p.GetInventory().ContainsItem(shield))return;
            string identity=WeaponSets.EnsureIdentity(p,shield);
            // Skips the write and the change notice when the identity has not changed.
            string old; if(p.m_customData.TryGetValue(PreferenceKey,out old) && old==identity)return;
            p.m_customData[PreferenceKey]=identity; InventorySafety.Changed(p.GetInventory());
        }

        internal static void BeginHotbar(Player p,int index)
        {
            if(p!=Player.m_localPlayer)return;
            Cancel();
            if(!Enabled(p)||!Plugin.SetInputAllowed(p)||index<1||index>8)return;
            // The first time, a preference is seeded from the current left-hand item; Remember
            // keeps it only if it is a shield.
            if(!p.m_customData.ContainsKey(PreferenceKey))Remember(p,p.LeftItem);
            var selected=p.GetInventory().GetItemAt(index-1,0);
            // Only an unequipped, not yet queued, usable one-handed weapon starts the pending
            // state.
            if(selected==null||selected.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.OneHandedWeapon||
                selected.m_equipped||p.IsEquipActionQueued(selected)||!WeaponSets.Usable(p,selected))return;
            pendingPlayer=p;pendingWeapon=selected;hotbarActive=true;
        }

        internal static void EndHotbar(Player p,bool failed)
        {
            if(p!=pendingPlayer)return;
            hotbarActive=false;
            // A queued equip keeps the state for the action queue; otherwise there is nothing left
            // to wait for.
            if(failed||!p.IsEquipActionQueued(pendingWeapon))Cancel();
        }

        internal static void BeginQueue(Player p)
        {
            if(p!=pendingPlayer)return;
            if(!Enabled(p)||!Plugin.SetInputAllowed(p)||!p.IsEquipActionQueued(pendingWeapon)){Cancel();return;}
            queueActive=true;
        }

        internal static void EndQueue(Player p)
        {
            if(p!=pendingPlayer)return;
            queueActive=false;
            if(!p.IsEquipActionQueued(pendingWeapon))Cancel();
        }

        internal static void Equipped(Player p,ItemDrop.ItemData item,bool success)
        {
            if(applying||!Enabled(p)||item==null)return;
            if(success && ReferenceEquals(p.LeftItem,item))Remember(p,item);
            // Goes on only for the pending weapon, equipped while the hotbar press or queue
            // processing is running.
            if(p!=pendingPlayer || !ReferenceEquals(item,pendingWeapon) || (!hotbarActive&&!queueActive))return;
            Cancel();
            // The weapon must have landed in the right hand, and the player must be free to act.
            if(!success || !ReferenceEquals(p.RightItem,item) || !item.m_equipped ||
                item.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.OneHandedWeapon || !Plugin.SetInputAllowed(p) ||
                p.InAttack()||p.InDodge()||p.IsSwimming()&&!p.IsOnGround())return;
            var shield=Preferred(p);
            if(shield==null||shield.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.Shield ||
                !WeaponSets.Usable(p,shield)||ReferenceEquals(p.LeftItem,shield))return;
            applying=true;
            // A rejection or exception is logged and the weapon stays equipped. applying is
            // cleared in finally, even on an exception.
            try{if(!p.EquipItem(shield,true))Plugin.Log("Preferred shield was rejected by native equip; selected weapon retained.");}
            catch(Exception e){Plugin.Log("Preferred shield equip failed: "+e.Message);}
            finally{applying=false;}
        }
    }

    [HarmonyPatch(typeof(Humanoid),"EquipItem")]
    static class AutoShieldEquipPatch
    {
        /// <summary>
        /// Runs last, so __result already reflects the other prefixes, such as the accessory slot
        /// check. An equip without effects re-equips saved or previous items (load, restore), which
        /// is not the player's choice.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Humanoid __instance,ItemDrop.ItemData __0,bool __1,bool __result)
        {
            if(__1)AutoShield.Equipped(__instance as Player,__0,__result);
        }
    }

    [HarmonyPatch(typeof(Player),"UpdateActionQueue")]
    static class AutoShieldQueuePatch
    {
        static void Prefix(Player __instance){AutoShield.BeginQueue(__instance);}
        static void Finalizer(Player __instance){AutoShield.EndQueue(__instance);}
    }

    [HarmonyPatch(typeof(Humanoid),"HideHandItems")]
    static class AutoShieldStowPatch
    {
        static void Prefix(Humanoid __instance)
        {
            if(__instance==Player.m_localPlayer)AutoShield.Cancel();
        }
    }

    [HarmonyPatch(typeof(Player),"RemoveEquipAction")]
    static class AutoShieldCancelPatch
    {
        static void Prefix(Player __instance)
        {
            if(__instance==Player.m_localPlayer)AutoShield.Cancel();
        }
    }

    [HarmonyPatch(typeof(Player),"ClearActionQueue")]
    static class AutoShieldClearPatch
    {
        static void Prefix(Player __instance)
        {
            if(__instance==Player.m_localPlayer)AutoShield.Cancel();
        }
    }
}
