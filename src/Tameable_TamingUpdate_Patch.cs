/*
 * Skips the taming progress update while ProvocationManager marks the creature as fleeing; in
 * every other case the original update runs.
 */
using HarmonyLib;
using UnityEngine;

namespace TorvaNex
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
    public static class Tameable_TamingUpdate_Patch
    {
        public static bool Prefix(Tameable __instance)
        {
            if (__instance == null) return true;

            Character character = __instance.GetComponent<Character>();
            if (character != null && ProvocationManager.IsFleeing(character))
            {
                return false; // Skip taming update while fleeing
            }

            return true;
        }
    }
}
