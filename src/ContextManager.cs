/*
 * Decides whether a creature that is not tamed may use the flee behaviour. It checks a lowercase
 * prefab-name blacklist and then, where the synced settings enable them, three exclusions: being
 * indoors, any active random event, and a boss within 100 metres. The blacklist is parsed from the
 * comma-separated setting into a set on first use, and is rebuilt only when RefreshFleeBlacklist
 * is called again, so later changes to the setting need that call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace TorvaNex
{
    public static class ContextManager
    {
        /// <summary>
        /// Null until first built, which IsAvoidanceActive does lazily. It holds trimmed,
        /// lowercased names, so every lookup must be lowercased too.
        /// </summary>
        private static HashSet<string> s_fleeBlacklistSet = null;

        // Rebuilds our fast blacklist cache from SyncedConfig
        public static void RefreshFleeBlacklist()
        {
            // A new set replaces the old one instead of being cleared, so names from an earlier
            // list never survive. Example: " Wolf, ,Bat_Swamp" yields {"wolf", "bat_swamp"}, and
            // the blank entry is dropped.
            s_fleeBlacklistSet = new HashSet<string>();
            string list = SyncedConfig.FleeBlacklist;
            if (!string.IsNullOrEmpty(list))
            {
                var parts = list.Split(',');
                foreach (var part in parts)
                {
                    string cleaned = part.Trim().ToLower();
                    if (!string.IsNullOrEmpty(cleaned))
                    {
                        s_fleeBlacklistSet.Add(cleaned);
                    }
                }
            }
        }

        // Master condition to determine if the enemy is in normal patrol mode (courage is active)
        public static bool IsAvoidanceActive(Character enemy)
        {
            if (enemy == null) return false;

            // Tamed creatures never flee from players (they are companions or livestock)
            if (enemy.IsTamed())
            {
                return false;
            }

            if (s_fleeBlacklistSet == null)
            {
                RefreshFleeBlacklist();
            }

            // Lowercased to match the entries built by RefreshFleeBlacklist.
            string prefab = Utils.GetPrefabName(enemy.gameObject).ToLower();
            if (s_fleeBlacklistSet.Contains(prefab))
            {
                return false;
            }
            // 1. Dungeon Exclusion
            if (SyncedConfig.DungeonsExcluded)
            {
                // Either the creature or the local player being indoors is enough to suspend
                // fleeing.
                if (enemy.InInterior() || (Player.m_localPlayer != null && Player.m_localPlayer.InInterior()))
                {
                    return false;
                }
            }

            // 2. Raid Exclusion
            if (SyncedConfig.RaidsExcluded && RandEventSystem.instance != null)
            {
                // Any current event counts, wherever it is, because its position is not checked.
                var currentEvent = RandEventSystem.instance.GetCurrentRandomEvent();
                if (currentEvent != null)
                {
                    return false;
                }
            }

            // 3. Boss Exclusion (Global search for nearby boss within 100m of the enemy)
            if (SyncedConfig.ActiveBossesExcluded)
            {
                foreach (var other in Character.GetAllCharacters())
                {
                    if (other != null && other.IsBoss())
                    {
                        // Distance is measured from this creature, and every loaded character is
                        // scanned on each call.
                        float distToBoss = Vector3.Distance(enemy.transform.position, other.transform.position);
                        if (distToBoss < 100f)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
