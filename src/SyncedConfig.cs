/*
 * Supplies each tuning value either from the local OdinOttiPlugin config entries or from a copy
 * pushed by the server, and one flag picks the source. Every property reads its synced field while
 * the flag is set and the plugin entry's Value otherwise, so callers never choose a source
 * themselves. OverrideServerConfig stores a full set of sixteen values, raises the flag, and then
 * refreshes the flee blacklist and the combat-companion set. ResetConfigToLocal lowers the flag
 * and makes the same two refresh calls.
 */
namespace TorvaNex
{
    public static class SyncedConfig
    {
        /// <summary>
        /// While this is false, the synced fields are ignored, even if they still hold values from
        /// an earlier override.
        /// </summary>
        private static bool s_isConfigSynced = false;

        private static float s_syncedThreshold;
        private static float s_syncedRange;
        private static float s_syncedSpawnerRange;
        private static float s_syncedSpawnerMult;
        private static float s_syncedChaosBoost;
        private static float s_syncedSkillThresh;
        private static float s_syncedStaticWeight;
        private static float s_syncedSkillWeapon;
        private static float s_syncedSkillDefense;
        private static float s_syncedBiomeMult;
        private static float s_syncedBossMult;
        private static bool s_syncedDungeonsExcluded;
        private static bool s_syncedRaidsExcluded;
        private static bool s_syncedActiveBossesExcluded;
        /// <summary>
        /// Both strings are stored exactly as given: this class does no parsing and no null check.
        /// </summary>
        private static string s_syncedTamedCompanions;
        private static string s_syncedFleeBlacklist;

        /// <summary>
        /// The source is chosen again on every read, so while unsynced a change to a local entry
        /// shows up at once; synced values change only through another override.
        /// </summary>
        public static float ThreatThreshold => s_isConfigSynced ? s_syncedThreshold : OdinOttiPlugin.ThreatThreshold.Value;
        public static float MultiplayerRange => s_isConfigSynced ? s_syncedRange : OdinOttiPlugin.MultiplayerRange.Value;
        public static float SpawnerDefenseRange => s_isConfigSynced ? s_syncedSpawnerRange : OdinOttiPlugin.SpawnerDefenseRange.Value;
        public static float SpawnerDefenseMultiplier => s_isConfigSynced ? s_syncedSpawnerMult : OdinOttiPlugin.SpawnerDefenseMultiplier.Value;
        public static float ChaosCourageBoost => s_isConfigSynced ? s_syncedChaosBoost : OdinOttiPlugin.ChaosCourageBoost.Value;
        public static float SkillThreshold => s_isConfigSynced ? s_syncedSkillThresh : OdinOttiPlugin.SkillThreshold.Value;
        public static float StaticThreatWeight => s_isConfigSynced ? s_syncedStaticWeight : OdinOttiPlugin.StaticThreatWeight.Value;
        public static float SkillWeaponWeight => s_isConfigSynced ? s_syncedSkillWeapon : OdinOttiPlugin.SkillWeaponWeight.Value;
        public static float SkillDefenseWeight => s_isConfigSynced ? s_syncedSkillDefense : OdinOttiPlugin.SkillDefenseWeight.Value;
        public static float BiomeTierDifferenceMultiplier => s_isConfigSynced ? s_syncedBiomeMult : OdinOttiPlugin.BiomeTierDifferenceMultiplier.Value;
        public static float BossDefeatedMultiplier => s_isConfigSynced ? s_syncedBossMult : OdinOttiPlugin.BossDefeatedMultiplier.Value;
        public static bool DungeonsExcluded => s_isConfigSynced ? s_syncedDungeonsExcluded : OdinOttiPlugin.DungeonsExcluded.Value;
        public static bool RaidsExcluded => s_isConfigSynced ? s_syncedRaidsExcluded : OdinOttiPlugin.RaidsExcluded.Value;
        public static bool ActiveBossesExcluded => s_isConfigSynced ? s_syncedActiveBossesExcluded : OdinOttiPlugin.ActiveBossesExcluded.Value;
        public static string TamedCombatCompanions => s_isConfigSynced ? s_syncedTamedCompanions : OdinOttiPlugin.TamedCombatCompanions.Value;
        public static string FleeBlacklist => s_isConfigSynced ? s_syncedFleeBlacklist : OdinOttiPlugin.FleeBlacklist.Value;

        /// <summary>
        /// Arguments are positional and map one-to-one onto the fields in the same order, so a
        /// swapped pair of floats compiles but lands in the wrong setting. There is no partial
        /// update: every field is replaced.
        /// </summary>
        public static void OverrideServerConfig(
            float threshold, float range, float spawnerRange, float spawnerMult,
            float chaosBoost, float skillThresh, float staticWeight, float skillWeapon,
            float skillDefense, float biomeMult, float bossMult,
            bool dungeons, bool raids, bool bosses, string tamed, string blacklist)
        {
            s_syncedThreshold = threshold;
            s_syncedRange = range;
            s_syncedSpawnerRange = spawnerRange;
            s_syncedSpawnerMult = spawnerMult;
            s_syncedChaosBoost = chaosBoost;
            s_syncedSkillThresh = skillThresh;
            s_syncedStaticWeight = staticWeight;
            s_syncedSkillWeapon = skillWeapon;
            s_syncedSkillDefense = skillDefense;
            s_syncedBiomeMult = biomeMult;
            s_syncedBossMult = bossMult;
            s_syncedDungeonsExcluded = dungeons;
            s_syncedRaidsExcluded = raids;
            s_syncedActiveBossesExcluded = bosses;
            s_syncedTamedCompanions = tamed;
            s_syncedFleeBlacklist = blacklist;
            // The flag is raised only after every field has been assigned.
            s_isConfigSynced = true;
            
            // As in ResetConfigToLocal, both refreshes run after the flag change, with the
            // blacklist first and the companion set second.
            ContextManager.RefreshFleeBlacklist();
            ThreatManager.RefreshCombatCompanionsSet();
        }

        public static void ResetConfigToLocal()
        {
            // The synced fields are kept, not cleared. A later override replaces all of them.
            // Refreshing afterwards rebuilds the blacklist and the combat-companion set from the
            // local values.
            s_isConfigSynced = false;
            ContextManager.RefreshFleeBlacklist();
            ThreatManager.RefreshCombatCompanionsSet();
        }
    }
}
