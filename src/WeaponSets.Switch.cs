/*
 * Decides when the local player may change hands and which saved items are usable, then switches
 * sets through native equip calls. Switch validates state, usability and pairing, then either
 * returns early, stows a set already worn when toggling, or empties both hands and equips the set
 * before rechecking with Matches. Any failure restores the previous hand items where still usable,
 * and the switching flag blocks re-entry until finally clears it.
 */
using System;
using UnityEngine;

namespace RPGEquipment {
    // Transactional, native-only switching and secondary ammunition actions.
    static partial class WeaponSets {
        /// <summary>
        /// Rejects any mid-action state; a swimming player passes only when also on the ground.
        /// </summary>
        internal static bool CanChange(Player p)=>p!=null&&p==Player.m_localPlayer&&!p.IsDead()&&!p.IsTeleporting()&&!p.InCutscene()&&!p.InAttack()&&!p.InDodge()&&!p.InMinorAction()&&(!p.IsSwimming()||p.IsOnGround());
        internal static bool Usable(Player p,ItemDrop.ItemData item){
            // Durability at zero or below, or a required DLC that is not installed, makes an item
            // unusable.
            return item!=null&&p.GetInventory().ContainsItem(item)&&item.m_stack>0&&(!item.m_shared.m_useDurability||item.m_durability>0f)
                &&(string.IsNullOrEmpty(item.m_shared.m_dlc)||(DLCMan.instance!=null&&DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)));
        }
        static bool LeftPrimary(ItemDrop.ItemData item)=>item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Bow||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        /// <summary>
        /// A saved offhand id that no longer resolves fails the match. A bow or left two-hander
        /// must sit alone in the left hand; any other primary needs the right hand and the set's
        /// off-hand, or nothing, on the left.
        /// </summary>
        internal static bool Matches(Player p,int set){var primary=Get(p,set,false);var off=Get(p,set,true);if(primary==null||(!string.IsNullOrEmpty(Saved(p,set,true))&&off==null))return false;return LeftPrimary(primary)?ReferenceEquals(p.LeftItem,primary)&&p.RightItem==null:ReferenceEquals(p.RightItem,primary)&&ReferenceEquals(p.LeftItem,off);}
        internal static bool Switch(Player p,int set,bool toggle=false){
            // AutoShield is cancelled before any check, even on calls that then return false.
            AutoShield.Cancel(); if(switching||!Plugin.Ready||set<0||set>1)return false;
            if(Conflict){Plugin.Message("Disable Equip Offhand before using weapon sets. Backpack features remain available.");return false;}
            if(!CanChange(p)){Plugin.Message("Finish your current action before changing sets.");return false;}
            // Validation is skipped only when the set is worn and toggle is asked, so a worn set
            // can be stowed after its items become unusable.
            var primary=Get(p,set,false);var off=Get(p,set,true);bool match=Matches(p,set);if(!match||!toggle)if(!Usable(p,primary)||(!string.IsNullOrEmpty(Saved(p,set,true))&&!Usable(p,off))){Plugin.Message("Set "+(set+1)+": assigned item missing, ambiguous or broken. Check your backpack and reassign if needed.");return false;}
            if(!WeaponSetRules.Pair((int)primary.m_shared.m_itemType,(int?)off?.m_shared.m_itemType??0)){Plugin.Message("This weapon and off-hand combination is unsupported.");return false;}
            // Already wearing the set without toggle counts as success and changes nothing.
            if(match&&!toggle)return true;
            var oldRight=p.RightItem;var oldLeft=p.LeftItem;switching=true;
            try{
                if(match){
                    // The stow must report success and leave both hands empty; otherwise the catch
                    // block restores the old items.
                    if(toggle){if(!p.HideHandItems(false,true)||p.LeftItem!=null||p.RightItem!=null)throw new InvalidOperationException("Native hand stow rejected.");Plugin.Message("Weapon set "+(set+1)+" stowed");return true;}
                }
                // Both hands are emptied before equipping so the primary goes into a clear layout.
                if(p.LeftItem!=null)p.UnequipItem(p.LeftItem,false);
                if(p.RightItem!=null)p.UnequipItem(p.RightItem,false);
                if(!p.EquipItem(primary,true))throw new InvalidOperationException("Native primary equip rejected.");
                // Skipped when the off-hand already sits in the left hand after the primary equip.
                if(off!=null&&!ReferenceEquals(p.LeftItem,off)&&!p.EquipItem(off,true))throw new InvalidOperationException("Native off-hand equip rejected.");
                // Catches any hook that changed the hands after the native calls reported success.
                if(!Matches(p,set))throw new InvalidOperationException("Another equipment hook changed the requested hand layout.");
                Plugin.Message("Weapon set "+(set+1));return true;
            }catch(Exception e){
                Plugin.Log("Set switch failed: "+e.Message);
                try{
                    if(p.LeftItem!=null)p.UnequipItem(p.LeftItem,false);
                    if(p.RightItem!=null)p.UnequipItem(p.RightItem,false);
                    // Old items are re-equipped only if still usable; restoration errors are
                    // logged, not rethrown.
                    if(Usable(p,oldRight))p.EquipItem(oldRight,false);
                    if(Usable(p,oldLeft))p.EquipItem(oldLeft,false);
                }catch(Exception restore){Plugin.Log("Native restoration failed: "+restore);}
                Plugin.Message("Set change failed; check equipped items and LogOutput.log.");return false;
            }finally{switching=false;}
        }
        /// <summary>
        /// Ammo already selected counts as success without another equip call.
        /// </summary>
        internal static bool SelectAmmo(Player p,ItemDrop.ItemData item){return CanChange(p)&&Usable(p,item)&&WeaponSetRules.Ammo((int)item.m_shared.m_itemType)&&(ReferenceEquals(p.GetAmmoItem(),item)||p.EquipItem(item,true));}
}
}
