/*
 * Binds every setting to the BepInEx config file, applies all Harmony patches in the assembly and
 * creates a persistent object that carries the debug HUD. The static ConfigEntry fields are the
 * shared source of settings: the sync patch sends most of them to clients, and the HUD reads its
 * own display values and the Hunt Mode hotkey. Hunt Mode itself is a ThreatManager flag toggled
 * from the HUD's Update. OnDestroy removes the HUD object and then the patches.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorvaNex
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class OdinOttiPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.fenrimex.valheim.torvanex";
        public const string PluginName = "Odin's Otti";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Assigned from BepInEx's Logger at the start of Awake, so code that logs before Awake
        /// would find it null.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Static so that patches can read them without an instance. Each one stays null until
        /// Awake assigns it, once.
        /// </summary>
        public static ConfigEntry<float> ThreatThreshold;
        public static ConfigEntry<float> MultiplayerRange;
        public static ConfigEntry<float> SpawnerDefenseRange;
        public static ConfigEntry<float> SpawnerDefenseMultiplier;
        public static ConfigEntry<float> ChaosCourageBoost;
        public static ConfigEntry<float> SkillThreshold;
        public static ConfigEntry<float> StaticThreatWeight;
        public static ConfigEntry<float> SkillWeaponWeight;
        public static ConfigEntry<float> SkillDefenseWeight;
        public static ConfigEntry<float> BiomeTierDifferenceMultiplier;
        public static ConfigEntry<float> BossDefeatedMultiplier;

        public static ConfigEntry<bool> DungeonsExcluded;
        public static ConfigEntry<bool> RaidsExcluded;
        public static ConfigEntry<bool> ActiveBossesExcluded;
        public static ConfigEntry<bool> ShowDebugHud;
        public static ConfigEntry<KeyboardShortcut> HuntModeHotkey;
        public static ConfigEntry<string> TamedCombatCompanions;

        public static ConfigEntry<float> DebugHudX;
        public static ConfigEntry<float> DebugHudY;
        public static ConfigEntry<string> FleeBlacklist;

        private Harmony harmony;
        private GameObject debugHudObject;

        private void Awake()
        {
            Log = Logger;

            // Bind returns the value stored in the config file, or creates the entry with this
            // default. Section and key names form the file layout, so renaming one loses its
            // stored value.
            ThreatThreshold = Config.Bind("General", "ThreatThreshold", 1.5f, "Flee when player threat / enemy threat ratio is above this value.");
            MultiplayerRange = Config.Bind("General", "MultiplayerRange", 100f, "Radius (meters) to search for other players to sum threat.");
            SpawnerDefenseRange = Config.Bind("Spawner", "SpawnerDefenseRange", 20f, "Distance within which enemies will defend their biomes' spawners.");
            SpawnerDefenseMultiplier = Config.Bind("Spawner", "SpawnerDefenseMultiplier", 1.5f, "Courage multiplier when defending a spawner.");
            ChaosCourageBoost = Config.Bind("General", "ChaosCourageBoost", 1.2f, "Courage multiplier applied when hostile third-party factions are nearby.");
            SkillThreshold = Config.Bind("Skills", "SkillThreshold", 0.3f, "Weapon skill threshold (percentage relative to highest) to be included in threat calculation.");
            StaticThreatWeight = Config.Bind("Threat", "StaticThreatWeight", 0.5f, "Weight of gear/skills static threat (0.0 to 1.0). Dynamic threat weight is 1 - StaticThreatWeight.");
            SkillWeaponWeight = Config.Bind("Threat", "SkillWeaponWeight", 0.8f, "Weight of weapon skills in static threat calculation.");
            SkillDefenseWeight = Config.Bind("Threat", "SkillDefenseWeight", 0.2f, "Weight of defense/movement skills in static threat calculation.");
            BiomeTierDifferenceMultiplier = Config.Bind("Threat", "BiomeTierDifferenceMultiplier", 0.2f, "Multiplier increase/decrease in threat per biome tier difference.");
            BossDefeatedMultiplier = Config.Bind("Threat", "BossDefeatedMultiplier", 0.15f, "Threat multiplier added per globally defeated boss.");

            DungeonsExcluded = Config.Bind("Exclusions", "DungeonsExcluded", true, "Disable the system when player is inside instanced dungeons/interiors.");
            RaidsExcluded = Config.Bind("Exclusions", "RaidsExcluded", true, "Disable the system when a raid is active in the area.");
            ActiveBossesExcluded = Config.Bind("Exclusions", "ActiveBossesExcluded", true, "Disable the system when an active boss is in the vicinity.");
            ShowDebugHud = Config.Bind("Debug", "ShowDebugHud", true, "Display player threat in the corner and enemy courage on hover.");
            // With the default of KeyCode.None no key is bound, so Hunt Mode cannot be toggled
            // until a key is set.
            HuntModeHotkey = Config.Bind("Tamed", "HuntModeHotkey", new KeyboardShortcut(KeyCode.None), "Hotkey to toggle tamed animals' Hunt Mode. In Hunt Mode, tamed companions will hunt fleeing targets independently.");
            TamedCombatCompanions = Config.Bind("Tamed", "TamedCombatCompanions", "Wolf, Lox, Asksvin, Askvin, Moose", "Comma-separated list of tamed creature prefab names that are considered combat companions (will add to player threat and hunt). All other tamed creatures default to livestock.");

            // A negative value counts back from the right or bottom edge; see OnGUI.
            DebugHudX = Config.Bind("Debug", "DebugHudX", -280f, "Screen X position. Positive values are from the left edge; negative values are offsets from the right edge.");
            DebugHudY = Config.Bind("Debug", "DebugHudY", 420f, "Screen Y position. Positive values are from the top edge; negative values are offsets from the bottom edge.");
            // The synced copy of this string is parsed by ContextManager.RefreshFleeBlacklist into
            // a trimmed, lowercased set, so letter case and spaces after commas do not matter.
            FleeBlacklist = Config.Bind("General", "FleeBlacklist", "Deathsquito, SeekerBrood, Volture, Tick, Bat, Bat_Swamp, Skeleton, StoneGolem, Ghost, Wraith, Blob, Oozer, BlobTar, BlobMork, BlobMorkMini, Surtling, Writhan, Frysling, HexahedricPulp, ShapelessPulp, TinyPulp, Pulp", "Comma-separated list of creature prefab names that are blacklisted and will never flee from players.");

            harmony = new Harmony(PluginGUID);
            // PatchAll applies every class in this assembly marked with HarmonyPatch, nested ones
            // included.
            harmony.PatchAll();

            debugHudObject = new GameObject("OdinOttiDebugHUD");
            debugHudObject.AddComponent<OdinOttiDebugHUD>();
            // Kept across scene loads, so the HUD and the hotkey check keep running when the world
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(debugHudObject);

            Log.LogInfo("Odin's Otti Mod initialized successfully!");
        }

        private void OnDestroy()
        {
            if (debugHudObject != null)
            {
                UnityEngine.Object.Destroy(debugHudObject);
            }
            if (harmony != null)
            {
                // Removes only the patches made under this plugin's Harmony id.
                harmony.UnpatchSelf();
            }
        }
    }

    /// <summary>
    /// Handles the Hunt Mode hotkey every frame in Update and draws the local player's threat
    /// figures in OnGUI.
    /// </summary>
    public class OdinOttiDebugHUD : MonoBehaviour
    {
        private GUIStyle style;
        private Texture2D backgroundTexture;

        private void Start()
        {
            style = new GUIStyle();
            style.fontSize = 18;
            style.normal.textColor = Color.yellow;
            style.fontStyle = FontStyle.Bold;

            // A 1x1 semi-transparent texture stretched by DrawTexture gives a flat dark backdrop.
            // It is destroyed in OnDestroy because textures created in code are not freed along
            // with the object.
            backgroundTexture = new Texture2D(1, 1);
            backgroundTexture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.6f));
            backgroundTexture.Apply();
        }

        private void OnDestroy()
        {
            if (backgroundTexture != null)
            {
                UnityEngine.Object.Destroy(backgroundTexture);
            }
        }

        private void Update()
        {
            // Handle Hunt Mode toggle hotkey
            KeyboardShortcut hotkey = OdinOttiPlugin.HuntModeHotkey.Value;
            // Checked every frame even when the HUD is hidden. Each press flips the shared flag
            // that the companion-targeting patch reads.
            if (hotkey.IsDown())
            {
                ThreatManager.s_huntModeActive = !ThreatManager.s_huntModeActive;
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"Odin's Otti - Hunt Mode: {(ThreatManager.s_huntModeActive ? "ON" : "OFF")}", 0, null, false, true);
                }
            }
        }

        private void OnGUI()
        {
            if (!OdinOttiPlugin.ShowDebugHud.Value) return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            // Recomputed on every OnGUI call, and Unity can make several of those per frame.
            float playerThreat = ThreatManager.CalculatePlayerThreat(localPlayer);
            float groupTamedThreat = ThreatManager.CalculateGroupTamedThreat(localPlayer.transform.position, null);
            float totalGroupThreat = playerThreat + groupTamedThreat;
            string huntStatus = ThreatManager.s_huntModeActive ? "ON" : "OFF";

            string text = $"Player Threat: {playerThreat:F1}\nCompanion Threat: {groupTamedThreat:F1}\nTotal Group Threat: {totalGroupThreat:F1}\nHunt Mode: {huntStatus}";
            float x = OdinOttiPlugin.DebugHudX.Value;
            float y = OdinOttiPlugin.DebugHudY.Value;

            // Example: the default X of -280 on a 1920-pixel-wide screen gives 1640, which leaves
            // 280 pixels for the 270-wide label.
            if (x < 0f) x = Screen.width + x;
            if (y < 0f) y = Screen.height + y;

            if (backgroundTexture != null)
            {
                // The backdrop (290 by 110) extends 10 pixels past the 270 by 90 label on every
                // side.
                GUI.DrawTexture(new Rect(x - 10, y - 10, 290, 110), backgroundTexture);
            }

            GUI.Label(new Rect(x, y, 270, 90), text, style);
        }
    }
}
