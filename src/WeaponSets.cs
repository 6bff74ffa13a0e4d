/*
 * Stores each weapon-set slot as an item identity string in the player's m_customData, one key per
 * set and hand, and resolves it back to an inventory item. Identities live in each item's
 * m_customData and are regenerated when missing or shared, so Get finds an item only when exactly
 * one carries the saved id. Assign checks the slot accepts the item, saves its identity, drops an
 * off-hand the new primary cannot keep, then notifies InventorySafety and AutoShield.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Linq;

namespace RPGEquipment {
    // Weapon-set assignment, hand layout and requests into native equipment APIs.
    static partial class WeaponSets {
        internal const string ItemKey="au.quarazo.rpgequipment.weaponIdentity";
        const string SetKey="au.quarazo.rpgequipment.set.";
        /// <summary>
        /// True only while Switch runs; read elsewhere through Switching.
        /// </summary>
        static bool switching;
        internal static bool Switching=>switching;
        internal static bool Conflict=>Chainloader.PluginInfos.ContainsKey("innocreator.equipoffhand");
        static string Key(int set,bool offhand)=>SetKey+set+(offhand?".off":".main");
        internal static string Saved(Player p,int set,bool offhand)=>p.m_customData.TryGetValue(Key(set,offhand),out var id)?id:"";

        internal static string Identity(ItemDrop.ItemData item)=>item.m_customData.TryGetValue(ItemKey,out var id)?id:"";
        internal static string EnsureIdentity(Player p,ItemDrop.ItemData item){
            var id=Identity(item);
            // An empty id, or one held by any number of inventory items other than one, is
            // replaced by a new 32-hex-digit GUID, making this item its sole owner.
            if(string.IsNullOrEmpty(id)||p.GetInventory().GetAllItems().Count(i=>Identity(i)==id)!=1){id=Guid.NewGuid().ToString("N");item.m_customData[ItemKey]=id;}
            return id;
        }
        internal static ItemDrop.ItemData Get(Player p,int set,bool offhand)=>WeaponSetRules.Unique(p.GetInventory().GetAllItems(),Identity,Saved(p,set,offhand));
        internal static bool Locked(Player p,int set){var primary=Get(p,set,false);return primary!=null&&WeaponSetRules.LocksOffhand((int)primary.m_shared.m_itemType);}
        internal static bool Accepts(Player p,int set,bool offhand,ItemDrop.ItemData item){
            if(item==null)return true;int type=(int)item.m_shared.m_itemType;
            if(!offhand)return WeaponSetRules.Primary(type);
            // With no resolvable primary saved, any off-hand type is accepted; Pair applies once
            // one exists.
            var primary=Get(p,set,false);return WeaponSetRules.Offhand(type)&&(primary==null||WeaponSetRules.Pair((int)primary.m_shared.m_itemType,type));
        }
        internal static bool Assign(Player p,int set,bool offhand,ItemDrop.ItemData item){
            if(p==null||p!=Player.m_localPlayer||set<0||set>1||(item!=null&&!p.GetInventory().ContainsItem(item)))return false;
            if(!Accepts(p,set,offhand,item)){Plugin.Message("This set cannot use that item in this hand.");return false;}
            // Clearing a slot removes only that key and skips the inventory and shield
            // notifications.
            if(item==null){p.m_customData.Remove(Key(set,offhand));return true;}
            var id=EnsureIdentity(p,item);p.m_customData[Key(set,offhand)]=id;
            // A new primary clears the saved off-hand if it locks the off-hand or cannot pair with
            // the current one; an unresolved off-hand id is kept.
            if(!offhand){var off=Get(p,set,true);if(WeaponSetRules.LocksOffhand((int)item.m_shared.m_itemType)||(off!=null&&!WeaponSetRules.Pair((int)item.m_shared.m_itemType,(int)off.m_shared.m_itemType)))p.m_customData.Remove(Key(set,true));}
            InventorySafety.Changed(p.GetInventory());
            if(offhand)AutoShield.Remember(p,item);
            return true;
        }
}
}
