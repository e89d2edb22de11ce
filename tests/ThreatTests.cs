/*
 * Pins down ThreatManager's arithmetic with expected values traced by hand. Player threat is built
 * from armor, the best weapon found, half of max health and weighted skills, then scaled by
 * health, stamina and status effects. Enemy group courage sums nearby non-fleeing allies and
 * applies spawner and chaos bonuses. The boss-and-biome multiplier compares the player's tier with
 * the creature's biome. Player threat is cached, so tests call ClearPlayerCache or advance
 * Time.time when they need a fresh figure.
 */
using UnityEngine;
using Xunit;
using static TorvaNex.Tests.World;

namespace TorvaNex.Tests
{
    public class ThreatTests
    {
        /// <summary>
        /// Gives the player an inventory named QuickSlotInventory, so the weapon scan can be shown
        /// to include it.
        /// </summary>
        private class QuickSlots : MonoBehaviour
        {
            public Inventory m_slots = new Inventory("QuickSlotInventory");
        }

        [Fact]
        public void PlayerThreatFollowsGearAndSkillsAndIsRecomputedAfterEquipOrRaiseSkill()
        {
            using var world = new World();
            Player player = world.AddPlayer(100f);
            player.GetInventory().AddItem(Item(Skills.SkillType.Swords, damage: 30f), 0, 0);
            ItemDrop.ItemData helmet = Item(Skills.SkillType.None, armor: 20f);
            player.GetInventory().AddItem(helmet, 0, 2);
            player.EquipItem(helmet);
            player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 20f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Unarmed, 10f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Blocking, 8f);
            // Armor 20 + sword 30 + half of 100 HP; Swords 20 alone passes 70 % of the best
            // skill, defense (8 + 0 + 0 + 0) / 4: (20 * 0.8 + 2 * 0.2) * 1.5 = 24.6.
            Assert.Equal(124.6, ThreatManager.CalculatePlayerThreat(player), 3);

            ItemDrop.ItemData chest = Item(Skills.SkillType.None, armor: 10f);
            player.GetInventory().AddItem(chest, 1, 2);
            player.EquipItem(chest);
            // The 10-armor chest adds exactly 10: 124.6 + 10 = 134.6.
            Assert.Equal(134.6, ThreatManager.CalculatePlayerThreat(player), 3);

            player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 10f);
            // Swords at 30 makes the skill term (30 * 0.8 + 2 * 0.2) * 1.5 = 36.6; with armor 30,
            // sword 30 and half of 100 HP, the total is 110 + 36.6 = 146.6.
            Assert.Equal(146.6, ThreatManager.CalculatePlayerThreat(player), 3);

            // A weapon picked up shows after 3 seconds, though another player with the same max
            // HP is computed first.
            Player other = world.AddPlayer(100f);
            ThreatManager.CalculatePlayerThreat(other);
            player.GetInventory().AddItem(Item(Skills.SkillType.Swords, damage: 40f), 1, 0);
            // Once more than 3 seconds have passed, the 40-damage sword replaces the 30 as best
            // weapon and adds 10.
            Time.time += 3.5f;
            ThreatManager.CalculatePlayerThreat(other);
            Assert.Equal(156.6, ThreatManager.CalculatePlayerThreat(player), 3);
        }

        [Fact]
        public void WeaponScanSkipsPickaxesRatesZeroDamageStavesAndCountsQuickSlots()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            player.GetInventory().AddItem(Item(Skills.SkillType.Pickaxes, damage: 100f), 0, 0);
            // The 100-damage pickaxe is skipped, so the threat stays at the bare 30.
            Assert.Equal(30f, ThreatManager.CalculatePlayerThreat(player));

            player.GetInventory().AddItem(Item(Skills.SkillType.ElementalMagic, toolTier: 3), 1, 0);
            // Clearing the cache makes the new item count now instead of after 3 seconds.
            ThreatManager.ClearPlayerCache(player);
            // The zero-damage tier-3 staff is rated at 75, which replaces the 5 unarmed base.
            Assert.Equal(25f + 75f, ThreatManager.CalculatePlayerThreat(player));

            player.gameObject.AddComponent<QuickSlots>().m_slots.AddItem(Item(Skills.SkillType.Clubs, damage: 90f), 0, 0);
            ThreatManager.ClearPlayerCache(player);
            // The quick-slot club at 90 outranks the staff's 75.
            Assert.Equal(25f + 90f, ThreatManager.CalculatePlayerThreat(player));
        }

        [Fact]
        public void HealthStaminaAndStatusEffectsScaleThreatAndModesOverrideIt()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            player.m_health = 25f;
            player.m_stamina = 50f;
            player.GetSEMan().AddStatusEffect("Rested");
            player.GetSEMan().AddStatusEffect("GP_Bonemass");
            player.GetSEMan().AddStatusEffect("Wet");
            // The bare 30 scaled by 0.75, 0.95 and 1.1 gives about 23.51.
            Assert.Equal(30.0 * 0.75 * 0.95 * 1.1, ThreatManager.CalculatePlayerThreat(player), 3);

            player.m_crownMode = true;
            // Crown mode replaces the computed figure with a fixed 99999.
            Assert.Equal(99999f, ThreatManager.CalculatePlayerThreat(player));
            player.m_ghostMode = true;
            // Ghost mode outranks crown mode and yields 0.
            Assert.Equal(0f, ThreatManager.CalculatePlayerThreat(player));
        }

        [Fact]
        public void GroupCourageCountsNonFleeingAlliesWithSpawnerAndChaosBonuses()
        {
            using var world = new World();
            world.AddPlayer();
            world.AddObject<Heightmap>("Meadows", 100f, 0f).m_radius = 12f;
            Heightmap forest = world.AddObject<Heightmap>("BlackForest", 118f, 0f);
            forest.m_biome = Heightmap.Biome.BlackForest;
            forest.m_radius = 5f;
            Character greydwarf = world.AddCreature("Greydwarf", 100f, 0f, 100f);
            world.AddCreature("Greydwarf", 110f, 0f, 50f);
            ProvocationManager.SetFleeing(world.AddCreature("Greyling", 90f, 0f, 30f), true);
            world.AddCreature("Greydwarf", 125f, 0f, 70f);
            world.AddObject<SpawnArea>("Spawner", 118f, 0f).gameObject.AddComponent<Collider>();
            // The 100 and 50 HP greydwarfs count; the fleeing greyling and the greydwarf at x=125
            // don't, and the spawner at x=118 adds nothing: 150.
            Assert.Equal(150f, ThreatManager.CalculateEnemyGroupCourage(greydwarf));

            world.AddObject<SpawnArea>("Spawner", 105f, 0f).gameObject.AddComponent<Collider>();
            // The spawner at x=105 raises the sum by half: 150 * 1.5 = 225.
            Assert.Equal(225f, ThreatManager.CalculateEnemyGroupCourage(greydwarf));

            world.AddCreature("Skeleton", 95f, 0f, 40f).m_faction = Character.Faction.Undead;
            // Adding an Undead-faction skeleton lifts the total by a fifth: 225 * 1.2 = 270.
            Assert.Equal(270.0, ThreatManager.CalculateEnemyGroupCourage(greydwarf), 3);
        }

        [Fact]
        public void ProgressionMultiplierWeighsBiomeBossesGearAndHealth()
        {
            using var world = new World();
            Player player = world.AddPlayer(100f);
            ItemDrop.ItemData pickaxe = Item(Skills.SkillType.Pickaxes, toolTier: 3);
            player.GetInventory().AddItem(pickaxe, 0, 2);
            player.EquipItem(pickaxe);
            ZoneSystem zone = world.AddObject<ZoneSystem>("ZoneSystem", 0f, 0f);
            zone.SetGlobalKey("defeated_eikthyr");
            zone.SetGlobalKey("defeated_gdking");
            // A boss key held by the player counts alongside the world's global keys.
            player.AddUniqueKey("defeated_bonemass");
            world.AddObject<Heightmap>("Swamp", 0f, 50f).m_biome = Heightmap.Biome.Swamp;
            Character draugr = world.AddCreature("Draugr", 0f, 50f, 100f);
            // Player tier 3 (tool tier) against swamp tier 2: of the three bosses only the one at
            // tier 2 adds a step, 1.15; the biome factor is 1 + 1 * 0.2.
            Assert.Equal(1.15 * 1.2, ThreatManager.GetBossAndBiomeMultiplier(player, draugr), 3);
        }

        [Fact]
        public void MultiplierFloorsForTierGaps()
        {
            using var world = new World();
            Player player = world.AddPlayer(200f);
            Heightmap area = world.AddObject<Heightmap>("Swamp", 0f, 50f);
            area.m_biome = Heightmap.Biome.Swamp;
            Character draugr = world.AddCreature("Draugr", 0f, 50f, 100f);
            // Health tier 5 against tier 2 with no boss down: the boss factor is raised to
            // 1 + 3 * 0.15, the biome factor is 1 + 3 * 0.2.
            Assert.Equal(1.45 * 1.6, ThreatManager.GetBossAndBiomeMultiplier(player, draugr), 3);

            player.m_maxHealth = 10f;
            area.m_biome = Heightmap.Biome.DeepNorth;
            // A 10-HP player in a Deep North area drops to the 0.1 floor.
            Assert.Equal(0.1, ThreatManager.GetBossAndBiomeMultiplier(player, draugr), 3);
        }
    }
}
