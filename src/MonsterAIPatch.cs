/*
 * Harmony patches that drive the flee behaviour and keep its supporting state current. The
 * per-tick MonsterAI prefix runs only on the owning peer and works in order: it forces a flee from
 * a closest player in Crown mode, spreads provocation among same-faction allies within 20 metres,
 * and lets provoked, excluded or sleeping creatures run the normal AI. Otherwise it compares
 * scaled threat against group courage to decide on a flee. Fleeing invokes BaseAI.Flee through
 * reflection and skips the original update, and every path records the fleeing flag in
 * ProvocationManager, which the companion-targeting and taming patches read. Equipment setup and
 * skill gains clear a player's cached threat.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace TorvaNex
{
    [HarmonyPatch]
    public static class MonsterAIPatch
    {
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        public static class Character_GetHoverText_Patch
        {
            /// <summary>
            /// Appends text only while ShowDebugHud is on. Tamed creatures just show their
            /// companion or livestock status. Wild ones show the per-player CalculatePlayerThreat
            /// sum within MultiplayerRange, plus companion threat, scaled by a multiplier taken for
            /// the local player.
            /// </summary>
            public static void Postfix(Character __instance, ref string __result)
            {
                if (__instance == null || !OdinOttiPlugin.ShowDebugHud.Value) return;

                if (__instance.IsTamed())
                {
                    // Tamed entities (Combat Companions & Livestock) are exempted from the avoidance system
                    if (ThreatManager.IsCombatTamed(__instance))
                    {
                        __result += "\n[Odin's Otti] Tamed Companion | System: Exempt";
                    }
                    else
                    {
                        __result += "\n[Odin's Otti] Tamed Livestock | System: Exempt";
                    }
                    return;
                }

                // Wild enemy: display full threat ratio and courage details
                float courage = ThreatManager.CalculateEnemyGroupCourage(__instance);
                float range = SyncedConfig.MultiplayerRange;
                
                // Sum all players in Multiplayer Range
                float groupPlayerThreat = 0f;
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player != null && Vector3.Distance(__instance.transform.position, player.transform.position) <= range)
                    {
                        groupPlayerThreat += ThreatManager.CalculatePlayerThreat(player);
                    }
                }

                // Group combat tamed threat
                float groupTamedThreat = ThreatManager.CalculateGroupTamedThreat(__instance.transform.position, __instance);

                float totalGroupThreat = groupPlayerThreat + groupTamedThreat;
                float bossBiomeMult = ThreatManager.GetBossAndBiomeMultiplier(Player.m_localPlayer, __instance);
                float scaledTotalGroupThreat = totalGroupThreat * bossBiomeMult;
                // Zero courage gives a ratio of 0 instead of a division by zero. Example: threat
                // 30 times multiplier 1.2 over courage 20 gives 36 / 20 = 1.80.
                float ratio = courage > 0 ? scaledTotalGroupThreat / courage : 0f;
                string status = ContextManager.IsAvoidanceActive(__instance) ? "Active" : "Suspended (Dungeon/Raid/Boss/Blacklist)";

                // The player and pet parts are scaled by the same multiplier, so together they
                // make up the shown total.
                __result += $"\n[Odin's Otti] Courage: {courage:F1} | Threat: {scaledTotalGroupThreat:F1} (Player: {groupPlayerThreat * bossBiomeMult:F1}, Pet: {groupTamedThreat * bossBiomeMult:F1}) | Ratio: {ratio:F2} (Thresh: {SyncedConfig.ThreatThreshold:F1}) | System: {status}";
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
        public static class Humanoid_SetupEquipment_Patch
        {
            public static void Postfix(Humanoid __instance)
            {
                // Every Humanoid passes through here, but only players have a threat cache entry
                // to clear.
                if (__instance is Player player)
                {
                    ThreatManager.ClearPlayerCache(player);
                }
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        public static class Skills_RaiseSkill_Patch
        {
            public static void Postfix(Skills __instance)
            {
                // The Player is searched for on this object and its parents; a skill gain changes
                // threat, so the cache entry is cleared.
                Player player = __instance.GetComponentInParent<Player>();
                if (player != null)
                {
                    ThreatManager.ClearPlayerCache(player);
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDamaged))]
        public static class Character_OnDamaged_Patch
        {
            public static void Postfix(Character __instance, HitData hit)
            {
                // Damage with no known attacker provokes no one.
                if (__instance == null || hit == null) return;

                Character attacker = hit.GetAttacker();
                if (attacker != null)
                {
                    // Provoke nearby enemies of the same faction (Ally Assist)
                    ProvocationManager.ProvokeGroup(attacker, __instance);
                }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        public static class MonsterAI_UpdateAI_Patch
        {
            /// <summary>
            /// Returning true lets the original UpdateAI run. False, which only ExecuteFlee
            /// returns, replaces that update for this tick.
            /// </summary>
            public static bool Prefix(MonsterAI __instance, float dt)
            {
                if (__instance == null) return true;
                
                Character character = __instance.GetComponent<Character>();
                if (character == null || character.IsDead()) return true;

                ZNetView znv = __instance.GetComponent<ZNetView>();
                // Only the peer that owns the network object drives its AI, and a missing ZNetView
                // is treated as owned.
                if (znv != null && !znv.IsOwner()) return true;

                // Crown Mode Override: non-boss enemies flee from Crown holders
                Player closestPlayer = GetClosestPlayer(character.transform.position, SyncedConfig.MultiplayerRange);
                // Crown mode runs before the blacklist and exclusion checks: provocation is
                // cleared and the creature flees whatever the threat is. Bosses, by flag or by
                // faction, are left alone, and only the closest player in range is checked.
                if (closestPlayer != null && closestPlayer.InCrownMode() && !character.IsBoss() && character.GetFaction() != Character.Faction.Boss)
                {
                    ProvocationManager.SetProvoked(character, false);
                    return ExecuteFlee(__instance, character, dt, closestPlayer.transform.position);
                }

                // Provocation Check
                if (!ProvocationManager.IsProvoked(character) && __instance.IsAlerted())
                {
                    // An alerted creature that is not provoked becomes provoked if any other wild
                    // non-player creature of its faction within 20 metres already is; the first
                    // match ends the scan.
                    Character.Faction faction = character.GetFaction();
                    Vector3 pos = character.transform.position;
                    foreach (var other in Character.GetAllCharacters())
                    {
                        if (other != null && other != character && !other.IsPlayer() && !other.IsTamed())
                        {
                            if (other.GetFaction() == faction && ProvocationManager.IsProvoked(other))
                            {
                                if (Vector3.Distance(other.transform.position, pos) <= 20f)
                                {
                                    ProvocationManager.SetProvoked(character, true);
                                    break;
                                }
                            }
                        }
                    }
                }

                if (ProvocationManager.IsProvoked(character))
                {
                    // A provoked creature that is no longer alerted loses provocation and falls
                    // through to the flee checks; one that is still alerted fights using the
                    // normal AI.
                    if (!__instance.IsAlerted())
                    {
                        ProvocationManager.SetProvoked(character, false);
                    }
                    else
                    {
                        ProvocationManager.SetFleeing(character, false);
                        return true;
                    }
                }

                // Master avoidance condition evaluation
                if (!ContextManager.IsAvoidanceActive(character))
                {
                    ProvocationManager.SetFleeing(character, false);
                    return true;
                }

                // Sleeping state check
                if (__instance.IsSleeping())
                {
                    ProvocationManager.SetFleeing(character, false);
                    return true;
                }

                // Evaluated courage and threat
                float courage = ThreatManager.CalculateEnemyGroupCourage(character);
                float playerThreat = ThreatManager.CalculateGroupPlayerThreat(character.transform.position, character);
                Player referencePlayer = closestPlayer != null ? closestPlayer : Player.m_localPlayer;
                // The multiplier is computed for the closest player, or for the local player when
                // no one is in range.
                float bossBiomeMult = ThreatManager.GetBossAndBiomeMultiplier(referencePlayer, character);
                float scaledPlayerThreat = playerThreat * bossBiomeMult;
                float ratio = courage > 0 ? scaledPlayerThreat / courage : 0f;

                // Fleeing needs the ratio to strictly exceed the threshold and a player in range
                // to flee from. With a threshold of 1.5, a ratio of exactly 1.5 does not flee.
                if (ratio > SyncedConfig.ThreatThreshold)
                {
                    if (closestPlayer != null)
                    {
                        // If player is crouching and enemy is not alerted, sneak past
                        if (closestPlayer.IsCrouching() && !__instance.IsAlerted())
                        {
                            ProvocationManager.SetFleeing(character, false);
                            return true;
                        }
                        return ExecuteFlee(__instance, character, dt, closestPlayer.transform.position);
                    }
                }

                ProvocationManager.SetFleeing(character, false);
                return true;
            }

            /// <summary>
            /// Looked up once by name, including non-public members. When this is null, ExecuteFlee
            /// logs once and falls back to the normal AI.
            /// </summary>
            private static readonly MethodInfo s_fleeMethod = typeof(BaseAI).GetMethod("Flee", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            /// <summary>
            /// Shared by both failure paths, so only the first failure of either kind is logged.
            /// </summary>
            private static bool s_fleeMethodLoggedError = false;
            /// <summary>
            /// When this field is not found, the flee still happens but the target is not cleared.
            /// </summary>
            private static readonly FieldInfo s_targetCreatureField = typeof(MonsterAI).GetField("m_targetCreature", BindingFlags.NonPublic | BindingFlags.Instance);

            /// <summary>
            /// Invokes Flee with (dt, position) and returns false so the original update is
            /// skipped. An exception or a missing method clears the fleeing flag and returns true
            /// instead.
            /// </summary>
            private static bool ExecuteFlee(MonsterAI monsterAI, Character character, float dt, Vector3 fleeFromPos)
            {
                if (s_fleeMethod != null)
                {
                    try
                    {
                        s_fleeMethod.Invoke(monsterAI, new object[] { dt, fleeFromPos });
                        ProvocationManager.SetFleeing(character, true);
                        
                        // CLEAR targetCreature so that vanilla AI idle/patrol (Jump, RandomMovement) doesn't cancel our flee state!
                        if (s_targetCreatureField != null)
                        {
                            s_targetCreatureField.SetValue(monsterAI, null);
                        }

                        return false; // Skip original MonsterAI update
                    }
                    catch (Exception ex)
                    {
                        if (!s_fleeMethodLoggedError)
                        {
                            s_fleeMethodLoggedError = true;
                            OdinOttiPlugin.Log.LogError($"[Odin's Otti] Error invoking BaseAI.Flee: {ex.Message}");
                        }
                        ProvocationManager.SetFleeing(character, false);
                        return true;
                    }
                }

                if (!s_fleeMethodLoggedError)
                {
                    s_fleeMethodLoggedError = true;
                    OdinOttiPlugin.Log.LogError("[Odin's Otti] BaseAI.Flee reflection MethodInfo is null! Falling back to vanilla AI.");
                }
                ProvocationManager.SetFleeing(character, false);
                return true;
            }

            /// <summary>
            /// The best distance starts at maxRange and ties are accepted with &lt;=, so a player
            /// exactly at maxRange qualifies, and among equal distances the later player in the
            /// list wins. Returns null when no one is in range.
            /// </summary>
            private static Player GetClosestPlayer(Vector3 position, float maxRange)
            {
                Player closest = null;
                float minDist = maxRange;
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player != null)
                    {
                        float dist = Vector3.Distance(position, player.transform.position);
                        if (dist <= minDist)
                        {
                            minDist = dist;
                            closest = player;
                        }
                    }
                }
                return closest;
            }
        }

        // Hunt Mode targeting patch for combat companions
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestEnemy))]
        public static class BaseAI_FindClosestEnemy_Patch
        {
            /// <summary>
            /// The AI's owning character is read through reflection; if the field is missing, the
            /// patch does nothing.
            /// </summary>
            private static readonly FieldInfo s_characterField = typeof(BaseAI).GetField("m_character", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            /// <summary>
            /// Runs after the vanilla target choice. It affects only combat-tamed companions, and
            /// only while Hunt Mode is off.
            /// </summary>
            public static void Postfix(BaseAI __instance, ref Character __result)
            {
                if (__instance == null || __result == null) return;

                if (ThreatManager.s_huntModeActive)
                {
                    return; // In Hunt Mode companions keep fleeing targets
                }

                if (s_characterField == null) return;

                Character character = s_characterField.GetValue(__instance) as Character;
                if (character == null || !ThreatManager.IsCombatTamed(character)) return;

                // Combat companions drop targets that are fleeing and not provoked
                if (ProvocationManager.IsFleeing(__result) && !ProvocationManager.IsProvoked(__result))
                {
                    // The companion gets no target from this search.
                    __result = null;
                }
            }
        }
    }
}
