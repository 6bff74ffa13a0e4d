/*
 * Lets a set-key chord on the local player's hotbar slot replace the native hotbar use; otherwise
 * it records the frame and brackets the native call with AutoShield.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace RPGEquipment {
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))] static class WeaponSetHotbar {
        static bool Prefix(Player __instance,int __0) { var plugin=Plugin.Instance;
            if(!Plugin.Ready||plugin==null||__instance!=Player.m_localPlayer)return true; int chord=Plugin.SetInputAllowed(__instance)?plugin.ChordSet():-1;
            if(plugin.IsChordHotbar(chord,__0)){plugin.HandleSetKeys(__instance);return false;} plugin.NativeHotbarFrame=Time.frameCount;AutoShield.BeginHotbar(__instance,__0);return true; }
        /// <summary>
        /// Runs after the prefix and any native call, and passes whether an exception occurred.
        /// </summary>
        static void Finalizer(Player __instance,Exception __exception){AutoShield.EndHotbar(__instance,__exception!=null);}
    }
}
