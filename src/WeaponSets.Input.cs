using HarmonyLib;
using System;
using UnityEngine;

namespace RPGEquipment {
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))] static class WeaponSetHotbar {
        static bool Prefix(Player __instance,int __0) { var p=Plugin.Instance;
            // A chord of -1 means set input is not allowed, so the hotbar press falls through to
            // native handling.
            if(!Plugin.Ready||p==null||__instance!=Player.m_localPlayer)return true; int chord=Plugin.SetInputAllowed(__instance)?p.ChordSet():-1;
            // Returning false swallows the native hotbar use when the key belongs to a set chord.
            if(p.IsChordHotbar(chord,__0)){p.HandleSetKeys(__instance);return false;} p.NativeHotbarFrame=Time.frameCount;AutoShield.BeginHotbar(__instance,__0);return true; }
        /// <summary>
        /// Runs even when the native call throws, so the hotbar session begun in the prefix is
        /// always closed, flagged as failed on exception.
        /// </summary>
        static void Finalizer(Player __instance,Exception __exception){AutoShield.EndHotbar(__instance,__exception!=null);}
    }
}
