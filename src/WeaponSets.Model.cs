/*
 * Defines the pure rules the weapon-set code checks: which item-type numbers may fill each hand
 * and how they pair, plus lookup by unique identity.
 */
using System;
using System.Collections.Generic;

namespace RPGEquipment {
    // Stable, side-effect-free contracts used by the weapon-set system.
    static class WeaponSetRules {
        internal static bool Primary(int type)=>type==3||type==4||type==14||type==15||type==19||type==22;
        internal static bool Offhand(int type)=>type==5||type==15;
        internal static bool LocksOffhand(int type)=>type==4||type==14||type==19||type==22;
        /// <summary>
        /// An offhand of 0 means none; primary 3 takes either offhand type, and 15 takes only 5.
        /// </summary>
        internal static bool Pair(int primary,int offhand)=>Primary(primary)&&(offhand==0||(primary==3&&Offhand(offhand))||(primary==15&&offhand==5));
        internal static bool Ammo(int type)=>type==9||type==23;

        /// <summary>
        /// Returns null for an empty id, no match or more than one match, so a duplicated identity
        /// resolves to nothing.
        /// </summary>
        internal static T Unique<T>(IEnumerable<T> items,Func<T,string> identity,string id)where T:class{
            if(string.IsNullOrEmpty(id))return null;
            T found=null; foreach(var item in items){ if(identity(item)!=id)continue; if(found!=null)return null; found=item; }
            return found;
        }
    }
}
