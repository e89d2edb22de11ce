/*
 * Hosts the plugin for tests: it loads it as BepInEx would, builds players, creatures, items and
 * other scene objects, and tears everything down afterwards. Test parallelization is off because
 * the tests share static state: the local player, game singletons, ThreatManager and
 * ProvocationManager statics, the console and the settings file.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaNex.Tests
{
    /// <summary>
    /// Does the host's part: loads the plugin as BepInEx does, lays out a scene and clears it,
    /// with the plugin's static state, afterwards.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Records every created object so Dispose can destroy them all.
        /// </summary>
        private readonly List<GameObject> m_objects = new List<GameObject>();
        /// <summary>
        /// Kept apart so Unload can destroy the plugin alone while the scene stays.
        /// </summary>
        private readonly GameObject m_pluginObject;

        public World()
        {
            // Adding the plugin component is what loads it; the two refreshes then rebuild its
            // name sets from the current settings.
            m_pluginObject = AddObject<OdinOttiPlugin>("BepInEx_Manager", 0f, 0f).gameObject;
            ContextManager.RefreshFleeBlacklist();
            ThreatManager.RefreshCombatCompanionsSet();
        }

        public void Unload() => UnityEngine.Object.Destroy(m_pluginObject);

        public T AddObject<T>(string name, float x, float z) where T : Component, new()
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, z);
            m_objects.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>No gear or skills at 50 max health: threat 30 (5 unarmed + 25), multiplier 1.</summary>
        public Player AddPlayer(float maxHealth = 50f)
        {
            Player player = AddObject<Player>("Player", 0f, 0f);
            // Each player starts at full health.
            player.m_health = player.m_maxHealth = maxHealth;
            // The most recently added player becomes the local player.
            Player.m_localPlayer = player;
            return player;
        }

        public Character AddCreature(string name, float x, float z, float maxHealth)
        {
            // The "(Clone)" suffix matches what Unity gives instantiated prefabs.
            Character creature = AddObject<Character>(name + "(Clone)", x, z);
            creature.m_health = creature.m_maxHealth = maxHealth;
            creature.gameObject.AddComponent<MonsterAI>();
            return creature;
        }

        public static MonsterAI AI(Character creature) => creature.GetComponent<MonsterAI>();

        public static ItemDrop.ItemData Item(Skills.SkillType skill, float damage = 0f, int toolTier = 0, float armor = 0f)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_skillType = skill;
            // Damage goes only into the slash type.
            item.m_shared.m_damages.m_slash = damage;
            item.m_shared.m_toolTier = toolTier;
            item.m_shared.m_armor = armor;
            return item;
        }

        public void Dispose()
        {
            // Objects are destroyed newest first.
            for (int i = m_objects.Count - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(m_objects[i]);
            }
            // Singletons and static flags are reset so that no test sees another's world, cache or
            // hunt mode.
            ZoneSystem.instance = null;
            RandEventSystem.instance = null;
            MessageHud.instance = null;
            ProvocationManager.ClearAll();
            ThreatManager.ClearPlayerCache(null);
            ThreatManager.s_huntModeActive = false;
        }
    }
}
