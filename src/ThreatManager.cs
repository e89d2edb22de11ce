/*
 * Estimates how dangerous players and their tamed combat companions are, and how bold a hostile
 * character and its allies are. Player threat is a cached static part (armor, best weapon damage,
 * max health and skill levels from the held combat items) multiplied by a dynamic part (current
 * health, stamina and status effects) that is recomputed on every call. Group values add the
 * threat of players in range to the max health of nearby combat tamed characters, while courage
 * sums the max health of a character's non-hostile neighbours and then applies spawner and chaos
 * bonuses. GetBossAndBiomeMultiplier compares a progression tier built from boss kills, gear and
 * max health with the biome tier at the enemy's position. All state lives in static dictionaries
 * keyed by Player and in a lazily built set of companion names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TorvaNex
{
    public static class ThreatManager
    {
        public static bool s_huntModeActive = false;

        /// <summary>
        /// A null player empties the whole static cache. Only the static part is dropped; the timer
        /// and max HP entries stay, but the next CalculatePlayerThreat call still recomputes
        /// because the TryGetValue on the cache misses.
        /// </summary>
        public static void ClearPlayerCache(Player player)
        {
            if (player != null)
            {
                s_staticThreatCache.Remove(player);
            }
            else
            {
                s_staticThreatCache.Clear();
            }
        }

        /// <summary>
        /// Builds a new set and swaps it in rather than editing the old one, so config changes only
        /// take effect when this runs again. Example: " Wolf , Lox,," gives {"wolf", "lox"},
        /// because blank entries are dropped after trimming.
        /// </summary>
        public static void RefreshCombatCompanionsSet()
        {
            s_combatCompanionsSet = new HashSet<string>();
            var configVal = SyncedConfig.TamedCombatCompanions;
            if (!string.IsNullOrEmpty(configVal))
            {
                var entries = configVal.Split(',');
                foreach (var entry in entries)
                {
                    // Lowercased to match the lowercased prefab names that IsCombatTamed looks up.
                    var normalized = entry.Trim().ToLower();
                    if (!string.IsNullOrEmpty(normalized))
                    {
                        s_combatCompanionsSet.Add(normalized);
                    }
                }
            }
        }

        public static float CalculatePlayerThreat(Player player)
        {
            if (player == null || player.InGhostMode())
                return 0f;

            // Crown mode returns a fixed huge value that skips the cache and the dynamic modifier,
            // so it dominates any group sum it is added to.
            if (player.InCrownMode())
                return 99999f;

            float maxHp = player.GetMaxHealth();
            // Each player has their own timer and last max HP. Only this player's entry is dropped,
            // forcing a recompute after 3 seconds or a max HP change of more than 1.
            s_lastCacheTime.TryGetValue(player, out float lastCacheTime);
            // A player with no entry gets 0 for both values. On the first call the max HP check
            // (or, once more than three seconds of game time have passed, the timer) therefore
            // forces a fresh entry.
            s_lastCachedMaxHp.TryGetValue(player, out float lastCachedMaxHp);
            if (Time.time - lastCacheTime > 3.0f || Mathf.Abs(maxHp - lastCachedMaxHp) > 1.0f)
            {
                s_staticThreatCache.Remove(player);
                s_lastCacheTime[player] = Time.time;
                s_lastCachedMaxHp[player] = maxHp;
            }

            // The static part is only rebuilt when the block above has removed it or
            // ClearPlayerCache has dropped it.
            if (!s_staticThreatCache.TryGetValue(player, out float rawStaticThreat))
            {
                rawStaticThreat = ComputeStaticThreat(player);
                s_staticThreatCache[player] = rawStaticThreat;
            }

            // Health, stamina and status effects change often, so this factor is never cached.
            float dynamicModifier = ComputeDynamicModifier(player);

            // Example: a static threat of 200 with a player at half health (0.75), full stamina
            // (1.0) and Rested (1.1) gives 200 × 0.825 = 165.
            return rawStaticThreat * dynamicModifier;
        }

        /// <summary>
        /// Sums the threat of every player within MultiplayerRange of the position, and adds tamed
        /// threat measured from the same point. Passing an enemy only narrows the tamed part to
        /// companions that enemy treats as hostile; players are counted whatever the enemy is.
        /// </summary>
        public static float CalculateGroupPlayerThreat(Vector3 position, Character enemy = null)
        {
            float total = 0f;
            float range = SyncedConfig.MultiplayerRange;

            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && Vector3.Distance(position, player.transform.position) <= range)
                {
                    total += CalculatePlayerThreat(player);
                }
            }

            total += CalculateGroupTamedThreat(position, enemy);

            return total;
        }

        /// <summary>
        /// Tamed companions add their raw max health, not a value from CalculatePlayerThreat.
        /// Example: two wolves of 80 max HP in range give 160.
        /// </summary>
        public static float CalculateGroupTamedThreat(Vector3 position, Character enemy = null)
        {
            float total = 0f;
            float range = SyncedConfig.MultiplayerRange;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && IsCombatTamed(c) && Vector3.Distance(position, c.transform.position) <= range)
                {
                    // A companion the given enemy does not regard as an enemy adds nothing to that
                    // enemy's fight.
                    if (enemy != null && !BaseAI.IsEnemy(enemy, c))
                        continue;
                    float hp = c.GetMaxHealth();
                    total += hp;
                }
            }

            return total;
        }

        /// <summary>
        /// A null enemy returns 1.0 instead of 0, so callers that divide or compare by this value
        /// get a neutral baseline.
        /// </summary>
        public static float CalculateEnemyGroupCourage(Character enemy)
        {
            if (enemy == null)
                return 1.0f;

            float totalCourage = 0f;
            float range = 20f;

            // 1. The enemy itself & non-hostile nearby characters
            foreach (var c in Character.GetAllCharacters())
            {
                // Players and tamed characters are left out, so courage only reflects the enemy's
                // own side within a fixed 20 units.
                if (c != null && !c.IsPlayer() && !c.IsTamed() && Vector3.Distance(enemy.transform.position, c.transform.position) <= range)
                {
                    // Count the enemy itself and any character not hostile to it
                    if (c == enemy || (!BaseAI.IsEnemy(enemy, c) && !BaseAI.IsEnemy(c, enemy)))
                    {
                        // The enemy always counts itself, even while fleeing; only fleeing
                        // neighbours are skipped, as reported by ProvocationManager.
                        if (c != enemy && ProvocationManager.IsFleeing(c))
                            continue;

                        float hp = c.GetMaxHealth();
                        totalCourage += hp;
                    }
                }
            }

            // 2. Spawner Loyalty Bonus
            float spawnerBonus = 1.0f;
            if (IsNearMatchingSpawner(enemy))
            {
                spawnerBonus = SyncedConfig.SpawnerDefenseMultiplier;
            }

            // 3. Third-Party Chaos Bonus
            float chaosBonus = 1.0f;
            if (HasThirdPartyChaos(enemy))
            {
                chaosBonus = SyncedConfig.ChaosCourageBoost;
            }

            // Example: the enemy (60 HP) and one friendly neighbour (40 HP), near a spawner in its
            // own biome with SpawnerDefenseMultiplier 1.5 and no chaos, give 100 × 1.5 × 1.0 =
            // 150.
            return totalCourage * spawnerBonus * chaosBonus;
        }

        public static bool IsCombatTamed(Character c)
        {
            // Untamed characters are never companions, whatever their prefab name.
            if (c == null || !c.IsTamed()) return false;

            // Builds the set on first use, so callers need not run RefreshCombatCompanionsSet
            // first.
            if (s_combatCompanionsSet == null)
            {
                RefreshCombatCompanionsSet();
            }

            var prefabName = Utils.GetPrefabName(c.gameObject).ToLower();
            if (s_combatCompanionsSet.Contains(prefabName))
                return true;

            // These names count as companions even when the config list omits them.
            if (prefabName == "skeleton_friendly" || prefabName.Contains("spiritcaller"))
                return true;

            return false;
        }

        /// <summary>
        /// Returns 1.0 when either argument is null. Otherwise it multiplies a boss factor by a
        /// biome factor, both driven by the player tier and the tier of the enemy's biome.
        /// </summary>
        public static float GetBossAndBiomeMultiplier(Player player, Character enemy)
        {
            if (player == null || enemy == null)
                return 1.0f;

            // 1. Calculate Enemy Tier (based on biome of the enemy/encounter)
            Heightmap.Biome enemyBiome = Heightmap.FindBiome(enemy.transform.position);
            int enemyTier = GetBiomeTier(enemyBiome);

            // 2. Determine Player Progression Tier
            // Kills
            bool eikthyr = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_eikthyr")) || (player != null && player.HaveUniqueKey("defeated_eikthyr"));
            bool theElder = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_gdking")) || (player != null && player.HaveUniqueKey("defeated_gdking"));
            bool bonemass = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_bonemass")) || (player != null && player.HaveUniqueKey("defeated_bonemass"));
            bool moderOrDragon = (ZoneSystem.instance != null && (ZoneSystem.instance.GetGlobalKey("defeated_moder") || ZoneSystem.instance.GetGlobalKey("defeated_dragon"))) || 
                                 (player != null && (player.HaveUniqueKey("defeated_moder") || player.HaveUniqueKey("defeated_dragon")));
            bool yagluth = (ZoneSystem.instance != null && (ZoneSystem.instance.GetGlobalKey("defeated_yagluth") || ZoneSystem.instance.GetGlobalKey("defeated_goblinking"))) || 
                           (player != null && (player.HaveUniqueKey("defeated_yagluth") || player.HaveUniqueKey("defeated_goblinking")));
            bool queenBee = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_queen")) || (player != null && player.HaveUniqueKey("defeated_queen"));
            bool fader = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_fader")) || (player != null && player.HaveUniqueKey("defeated_fader"));
            bool deepNorthBoss = (ZoneSystem.instance != null && (ZoneSystem.instance.GetGlobalKey("defeated_frozenking") || ZoneSystem.instance.GetGlobalKey("defeated_kall") || 
                                                                  ZoneSystem.instance.GetGlobalKey("defeated_fimbulbringer") || ZoneSystem.instance.GetGlobalKey("defeated_kallfimbulbringer") || 
                                                                  ZoneSystem.instance.GetGlobalKey("defeated_deepnorth") || ZoneSystem.instance.GetGlobalKey("defeated_north"))) || 
                                  (player != null && (player.HaveUniqueKey("defeated_frozenking") || player.HaveUniqueKey("defeated_kall") || 
                                                      player.HaveUniqueKey("defeated_fimbulbringer") || player.HaveUniqueKey("defeated_kallfimbulbringer") || 
                                                      player.HaveUniqueKey("defeated_deepnorth") || player.HaveUniqueKey("defeated_north")));

            // -1 means no boss defeated. The Math.Max with gear and health tiers lifts the final
            // player tier to at least 0.
            int playerKillTier = -1;
            // Only the highest defeated boss sets the tier; earlier bosses need not be defeated. A
            // fader kill alone gives tier 6.
            if (deepNorthBoss) playerKillTier = 7;
            else if (fader) playerKillTier = 6;
            else if (queenBee) playerKillTier = 5;
            else if (yagluth) playerKillTier = 4;
            else if (moderOrDragon) playerKillTier = 3;
            else if (bonemass) playerKillTier = 2;
            else if (theElder) playerKillTier = 1;
            else if (eikthyr) playerKillTier = 0;

            // Inventory Gear tool tiers
            int playerGearTier = 0;
            // Body armor gives a gear tier from 0 to 6. A higher m_toolTier on any equipped item
            // then overrides it, because the loop below keeps the maximum.
            float armor = player.GetBodyArmor();
            if (armor >= 105f) playerGearTier = Math.Max(playerGearTier, 6);
            else if (armor >= 85f) playerGearTier = Math.Max(playerGearTier, 5);
            else if (armor >= 65f) playerGearTier = Math.Max(playerGearTier, 4);
            else if (armor >= 45f) playerGearTier = Math.Max(playerGearTier, 3);
            else if (armor >= 25f) playerGearTier = Math.Max(playerGearTier, 2);
            else if (armor >= 12f) playerGearTier = Math.Max(playerGearTier, 1);

            if (player.GetInventory() != null)
            {
                foreach (var item in player.GetInventory().GetEquippedItems())
                {
                    if (item != null && item.m_shared != null)
                    {
                        if (item.m_shared.m_toolTier > playerGearTier)
                        {
                            playerGearTier = item.m_shared.m_toolTier;
                        }
                    }
                }
            }

            // Max Health Tier
            int playerMaxHealthTier = 0;
            float maxHp = player.GetMaxHealth();
            // Example: 140 max HP is at least 130 but below 160, so the health tier is 3.
            if (maxHp >= 225f)
                playerMaxHealthTier = 6;
            else if (maxHp >= 195f)
                playerMaxHealthTier = 5;
            else if (maxHp >= 160f)
                playerMaxHealthTier = 4;
            else if (maxHp >= 130f)
                playerMaxHealthTier = 3;
            else if (maxHp >= 100f)
                playerMaxHealthTier = 2;
            else if (maxHp >= 65f)
                playerMaxHealthTier = 1;

            // The strongest of the three measures wins. Example: kill tier 1, gear tier 4 and
            // health tier 2 give a player tier of 4.
            int playerTier = Math.Max(playerKillTier, Math.Max(playerGearTier, playerMaxHealthTier));

            // 3. Calculate boss factor: one step per defeated boss at or above the enemy's tier
            float bossBaseline = 1.0f;
            float bossStep = SyncedConfig.BossDefeatedMultiplier;

            // A boss adds a step only when its tier is at or above the enemy's biome tier.
            // Example: an enemy in the Swamp (tier 2) for a player who has defeated the first
            // three bosses gets one step, from bonemass.
            if (eikthyr && enemyTier <= 0) bossBaseline += bossStep;
            if (theElder && enemyTier <= 1) bossBaseline += bossStep;
            if (bonemass && enemyTier <= 2) bossBaseline += bossStep;
            if (moderOrDragon && enemyTier <= 3) bossBaseline += bossStep;
            if (yagluth && enemyTier <= 4) bossBaseline += bossStep;
            if (queenBee && enemyTier <= 5) bossBaseline += bossStep;
            if (fader && enemyTier <= 6) bossBaseline += bossStep;
            if (deepNorthBoss && enemyTier <= 7) bossBaseline += bossStep;

            // A tier gap of 2 or more raises the boss factor to at least one step per gap tier
            int gap = playerTier - enemyTier;
            // Example: with BossDefeatedMultiplier 0.1, player tier 5 against a Meadows enemy
            // (tier 0) raises the boss factor to at least 1.5, whatever bosses were counted above.
            if (gap >= 2 && bossBaseline < 1.0f + (gap * bossStep))
            {
                bossBaseline = 1.0f + gap * bossStep;
            }

            // Biome factor from the tier gap, with a lower floor
            const float biomeFactorFloor = 0.1f;
            // A negative gap lowers this factor and the floor stops it at 0.1. Example: with
            // BiomeTierDifferenceMultiplier 0.25, player tier 0 against a Plains enemy (tier 4)
            // gives 1 - 1.0 = 0, which is raised to 0.1.
            float biomeFactor = 1.0f + (playerTier - enemyTier) * SyncedConfig.BiomeTierDifferenceMultiplier;
            if (biomeFactor < biomeFactorFloor) biomeFactor = biomeFactorFloor;

            // Example: boss factor 1.3 and a gap of 2 with multiplier 0.25 give 1.3 × 1.5 = 1.95.
            return bossBaseline * biomeFactor;
        }

        /// <summary>
        /// Called by CalculatePlayerThreat only when the cache misses. The result blends raw combat
        /// stats with skill levels from the items found by ScanHotbarAndQuickslots.
        /// </summary>
        private static float ComputeStaticThreat(Player player)
        {
            // 1. Armor Rating (Body Armor item scaling)
            float armor = player.GetBodyArmor();

            // Hotbar & Quickslot Inventory Scanning (Tools / Damage)
            var combatItems = ScanHotbarAndQuickslots(player);

            // Damage Rating: Highest Weapon Damage only
            float damage = 0f;
            // Only the single strongest item counts; carrying several weapons does not stack
            // damage.
            foreach (var item in combatItems)
            {
                float itemDmg = item.m_shared.m_damages.GetTotalDamage();

                // Zero-damage magic items (Elemental / Blood Magic) get a tier-based damage estimate
                if (itemDmg == 0f && (item.m_shared.m_skillType == Skills.SkillType.ElementalMagic || item.m_shared.m_skillType == Skills.SkillType.BloodMagic))
                {
                    // Example: a tool tier 3 staff with no listed damage is treated as 30 + 45 =
                    // 75.
                    itemDmg = 30f + (item.m_shared.m_toolTier * 15f);
                }

                if (itemDmg > damage)
                {
                    damage = itemDmg;
                }
            }

            // Sanity lower cap for unarmed player
            if (damage < 5f)
            {
                damage = 5f;
            }

            // Health Rating: STRICTLY Max Health only
            float playerMaxHealth = player.GetMaxHealth();
            // Half of max health, so 100 max HP adds 50 to the armor + damage sum.
            float health = playerMaxHealth * 0.5f;

            float staticThreat = armor + damage + health;

            // 2. Highest Progression Skill Rating (Gated by held weapon types and Unarmed)
            // Unique list of skills for weapons currently in player's quickslot/hotbar, plus Unarmed
            var applicableSkills = new List<Skills.SkillType>();
            // Each skill is listed once even when several held items share it, so it carries the
            // same weight in the average.
            foreach (var item in combatItems)
            {
                if (!applicableSkills.Contains(item.m_shared.m_skillType))
                {
                    applicableSkills.Add(item.m_shared.m_skillType);
                }
            }
            // Unarmed is always included, so even a player with no combat items has at least one
            // skill to average.
            if (!applicableSkills.Contains(Skills.SkillType.Unarmed))
            {
                applicableSkills.Add(Skills.SkillType.Unarmed);
            }

            float highestSkillLevel = 0f;
            var applicableSkillLevels = new Dictionary<Skills.SkillType, float>();
            foreach (var skillType in applicableSkills)
            {
                float lvl = player.GetSkills().GetSkillLevel(skillType);
                applicableSkillLevels[skillType] = lvl;
                if (lvl > highestSkillLevel)
                {
                    highestSkillLevel = lvl;
                }
            }

            // Only include skills that are within the configurable threshold of the player's highest skill.
            // This automatically zeroes out "dead" or very low skills (e.g. Swords at 1.0 when Unarmed is at 100.0)
            float skillThreshold = highestSkillLevel * (1f - SyncedConfig.SkillThreshold);
            float sumAppSkills = 0f;
            int countAppSkills = 0;
            foreach (var kvp in applicableSkillLevels)
            {
                if (kvp.Value > 0f && kvp.Value >= skillThreshold)
                {
                    sumAppSkills += kvp.Value;
                    countAppSkills++;
                }
            }

            float avgSkillWeapon = countAppSkills > 0 ? sumAppSkills / countAppSkills : 0f;

            // Defense Rating: Average of Blocking, Dodge, Run and Jump skill levels
            float blockingSkillLevel = player.GetSkills().GetSkillLevel(Skills.SkillType.Blocking);
            float dodgeSkillLevel = player.GetSkills().GetSkillLevel(Skills.SkillType.Dodge);
            float runSkillLevel = player.GetSkills().GetSkillLevel(Skills.SkillType.Run);
            float jumpSkillLevel = player.GetSkills().GetSkillLevel(Skills.SkillType.Jump);
            // These four defense skills are always averaged, whatever the player holds.
            float avgSkillDefense = (blockingSkillLevel + dodgeSkillLevel + runSkillLevel + jumpSkillLevel) / 4.0f;

            float skillThreat = (avgSkillWeapon * SyncedConfig.SkillWeaponWeight) + (avgSkillDefense * SyncedConfig.SkillDefenseWeight);

            // Scale skill threat to match combat stats magnitude and weight
            float w = SyncedConfig.StaticThreatWeight;
            float scaledSkillThreat = skillThreat * 1.5f;

            // Blend combat stats (damage + health + armor) and skills dynamically based on StaticThreatWeight config
            return (staticThreat * (w + 0.5f)) + (scaledSkillThreat * (1.0f - w + 0.5f));
        }

        /// <summary>
        /// Returns the product of three factors. The health and stamina factors cap at 1.0, since
        /// Mathf.Lerp clamps its fraction to 0..1, while status effects can push the total above 1.
        /// </summary>
        private static float ComputeDynamicModifier(Player player)
        {
            // Health and stamina threat fractions
            float healthFraction = player.GetHealth() / player.GetMaxHealth();
            float healthModifier = Mathf.Lerp(0.5f, 1.0f, healthFraction); // Ranging from 0.5 (near death) to 1.0 (full health)

            float stamina = player.GetStamina();
            float maxStamina = player.GetMaxStamina();
            float staminaFraction = stamina / maxStamina;
            float staminaModifier = Mathf.Lerp(0.9f, 1.0f, staminaFraction); // Ranging from 0.9 (exhausted) to 1.0 (rested)

            // Status Effects Modifiers
            float statusModifier = 1.0f;
            var seman = player.GetSEMan();
            if (seman != null)
            {
                // Positive Status Effects (buffs & food)
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Rested"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Eikthyr"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_TheElder"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Bonemass"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Moder"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Yagluth"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Queen"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Ashlands"))) statusModifier += 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_DeepNorth"))) statusModifier += 0.1f;

                // Negative Status Effects (hazards)
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Wet"))) statusModifier -= 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Cold"))) statusModifier -= 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Poison"))) statusModifier -= 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Burning"))) statusModifier -= 0.1f;
                if (seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("CorpseRun"))) statusModifier -= 0.1f;
            }

            if (statusModifier < 0.1f) statusModifier = 0.1f;

            return healthModifier * staminaModifier * statusModifier;
        }

        /// <summary>
        /// Collects combat items from the first inventory row and from any inventory held in a
        /// field of another component on the player.
        /// </summary>
        private static List<ItemDrop.ItemData> ScanHotbarAndQuickslots(Player player)
        {
            var items = new List<ItemDrop.ItemData>();
            var inventory = player.GetInventory();
            if (inventory == null) return items;

            // 1. Vanilla Hotbar (slots 0 to 7)
            // Vanilla GetItemAt returns null for empty hotbar slots — no dummies added.
            // This ensures empty hotbar slots do not contribute to threat.
            for (int i = 0; i < 8; i++)
            {
                // Row 0, columns 0 to 7, are read as the hotbar.
                var item = inventory.GetItemAt(i, 0);
                if (item != null && IsValidCombatItem(item))
                {
                    items.Add(item);
                }
            }

            // 2. Quick Slots and Equipment Slots (integrations like Qol QuickSlots, EquipmentAndQuickSlots)
            var playerComponents = player.GetComponents<MonoBehaviour>();
            foreach (var comp in playerComponents)
            {
                if (comp == null) continue;
                var type = comp.GetType();

                // Skips the player's own component so its main inventory is not scanned as a quick
                // slot container.
                if (type == typeof(Player)) continue;

                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                foreach (var field in fields)
                {
                    if (field.FieldType == typeof(Inventory))
                    {
                        var inv = (Inventory)field.GetValue(comp);
                        if (inv != null && (inv.GetName().ToLower().Contains("quick") || inv.GetName().ToLower().Contains("equip")))
                        {
                            foreach (var item in inv.GetAllItems())
                            {
                                // An item already taken from the hotbar is not added twice, so it
                                // cannot appear twice in the skill list.
                                if (item != null && IsValidCombatItem(item) && !items.Contains(item))
                                {
                                    items.Add(item);
                                }
                            }
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Returns true for any item that has damage or an attack type other than None, so a
        /// zero-damage magic item is kept if it has an attack.
        /// </summary>
        private static bool IsValidCombatItem(ItemDrop.ItemData item)
        {
            if (item == null) return false;

            // Exclude pickaxes from offensive combat stat calculations
            if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes)
            {
                return false;
            }

            bool hasDamage = item.m_shared.m_damages.GetTotalDamage() > 0f;
            bool hasAttack = item.m_shared.m_attack.m_attackType != Attack.AttackType.None;

            // Keep items with damage or with an attack
            return hasDamage || hasAttack;
        }

        /// <summary>
        /// True if any collider within SpawnerDefenseRange belongs to an object with a SpawnArea
        /// that is in the same biome as the enemy. A spawner across a biome border does not count.
        /// </summary>
        private static bool IsNearMatchingSpawner(Character enemy)
        {
            Collider[] colliders = Physics.OverlapSphere(enemy.transform.position, SyncedConfig.SpawnerDefenseRange);
            var enemyBiome = Heightmap.FindBiome(enemy.transform.position);

            foreach (var col in colliders)
            {
                if (col == null) continue;

                // GetComponentInParent also matches colliders on child objects of the spawner.
                var spawn = col.GetComponentInParent<SpawnArea>();
                if (spawn != null)
                {
                    var spawnBiome = Heightmap.FindBiome(spawn.transform.position);
                    if (spawnBiome == enemyBiome)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any non-player character within 20 units is an enemy of this enemy and is also
        /// hostile to the local player. Hostility is checked only against the local player, so on a
        /// machine with no local player this always returns false.
        /// </summary>
        private static bool HasThirdPartyChaos(Character enemy)
        {
            float checkRange = 20f;
            var player = Player.m_localPlayer;
            if (player == null) return false;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsPlayer() && c != enemy && Vector3.Distance(enemy.transform.position, c.transform.position) <= checkRange)
                {
                    if (BaseAI.IsEnemy(enemy, c) && BaseAI.IsEnemy(c, player))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Biome is a flag value, so the highest matching tier wins when several bits are set.
        /// Anything that matches none of these biomes, such as Ocean, falls to tier 0.
        /// </summary>
        private static int GetBiomeTier(Heightmap.Biome biome)
        {
            if ((biome & Heightmap.Biome.DeepNorth) != 0) return 7;
            if ((biome & Heightmap.Biome.AshLands) != 0) return 6;
            if ((biome & Heightmap.Biome.Mistlands) != 0) return 5;
            if ((biome & Heightmap.Biome.Plains) != 0) return 4;
            if ((biome & Heightmap.Biome.Mountain) != 0) return 3;
            if ((biome & Heightmap.Biome.Swamp) != 0) return 2;
            if ((biome & Heightmap.Biome.BlackForest) != 0) return 1;
            if ((biome & Heightmap.Biome.Meadows) != 0) return 0;

            return 0;
        }

        /// <summary>
        /// Static part of each player's threat, before the dynamic modifier.
        /// </summary>
        private static readonly Dictionary<Player, float> s_staticThreatCache = new Dictionary<Player, float>();
        /// <summary>
        /// Game time when each player's cache entry was last reset, used for the three-second
        /// expiry.
        /// </summary>
        private static readonly Dictionary<Player, float> s_lastCacheTime = new Dictionary<Player, float>();
        /// <summary>
        /// Max HP seen at each reset. A change of more than 1 forces a recompute before the timer
        /// runs out.
        /// </summary>
        private static readonly Dictionary<Player, float> s_lastCachedMaxHp = new Dictionary<Player, float>();
        /// <summary>
        /// Lowercased companion prefab names from config. Null until IsCombatTamed or
        /// RefreshCombatCompanionsSet first builds it.
        /// </summary>
        private static HashSet<string> s_combatCompanionsSet = null;
    }
}
