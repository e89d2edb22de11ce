/*
 * Exercises the loaded plugin end to end through the fake scene that World builds. Each test
 * advances one frame with MonoBehaviour.RunFrame and then reads the creature hover text, the
 * labels collected in GUI.Drawn, the settings file on disk or the hunt-mode flag. Each test also
 * opens its own World in a using, so that scene objects and static plugin state are torn down
 * before the next test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace TorvaNex.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingPatchesTheGameAndDestroyingThePluginUndoesIt()
        {
            using var world = new World();
            world.AddPlayer();
            Character greyling = world.AddCreature("Greyling", 10f, 0f, 20f);
            MonoBehaviour.RunFrame();
            // The courage line is appended below the creature's name, and its 20.0 matches the 20
            // max health given to the greyling.
            Assert.StartsWith("Greyling\n[Odin's Otti] Courage: 20.0", greyling.GetHoverText());
            // 30.0 is the threat of a bare player at 50 max health, as World.AddPlayer describes.
            Assert.Contains(GUI.Drawn, d => d.text != null && d.text.StartsWith("Player Threat: 30.0"));

            // Destroying the plugin's object must remove its effects: the next frame shows the
            // bare name and draws no label.
            world.Unload();
            MonoBehaviour.RunFrame();
            Assert.Equal("Greyling", greyling.GetHoverText());
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void SettingsFileHoldsEverySettingAndAnEditedValueIsUsedAtTheNextLoad()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", OdinOttiPlugin.PluginGUID + ".cfg");
            // Loading the plugin once through a World is what writes the file read below; the
            // using-less Dispose clears the scene at once.
            new World().Dispose();
            string[] lines = File.ReadAllLines(path);
            // Section headers must appear in exactly this order.
            Assert.Equal(new[] { "[General]", "[Spawner]", "[Skills]", "[Threat]", "[Exclusions]", "[Debug]", "[Tamed]" }, lines.Where(l => l.StartsWith("[")));
            // Counts only uncommented "key = value" lines, so all 20 settings must be written out.
            Assert.Equal(20, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("DebugHudX = -280", lines);
            try
            {
                // The edited file is read when the next World loads the plugin, so disabling the
                // HUD here must hide both the courage line and the label.
                File.WriteAllLines(path, lines.Select(l => l == "ShowDebugHud = true" ? "ShowDebugHud = false" : l));
                using var world = new World();
                world.AddPlayer();
                Character greyling = world.AddCreature("Greyling", 10f, 0f, 20f);
                MonoBehaviour.RunFrame();
                Assert.Equal("Greyling", greyling.GetHoverText());
                Assert.Empty(GUI.Drawn);
            }
            finally
            {
                // Deleting the file lets later tests start from freshly written defaults.
                File.Delete(path);
            }
        }

        [Fact]
        public void HudShowsThreatFiguresAtTheConfiguredPositionWhileEnabled()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            // A tamed wolf of 40 max health two units away supplies the 40.0 companion threat, and
            // the total adds it to the player's own.
            world.AddCreature("Wolf", 2f, 0f, 40f).m_tamed = true;
            MonoBehaviour.RunFrame();
            float threat = ThreatManager.CalculatePlayerThreat(player);
            var label = Assert.Single(GUI.Drawn, d => d.text != null);
            Assert.Equal($"Player Threat: {threat:F1}\nCompanion Threat: 40.0\nTotal Group Threat: {threat + 40f:F1}\nHunt Mode: OFF", label.text);
            Assert.Equal((1640f, 420f), (label.rect.x, label.rect.y));

            // Changing the entry at runtime takes effect on the very next frame, with no reload.
            OdinOttiPlugin.ShowDebugHud.Value = false;
            MonoBehaviour.RunFrame();
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void BoundHotkeyTogglesHuntMode()
        {
            using var world = new World();
            MessageHud hud = world.AddObject<MessageHud>("MessageHud", 0f, 0f);
            // Before the hotkey is bound, pressing H must leave hunt mode off.
            Input.Press(KeyCode.H);
            MonoBehaviour.RunFrame();
            Assert.False(ThreatManager.s_huntModeActive);

            // Once bound, each press flips the flag, and the MessageHud added above receives the
            // announcement.
            OdinOttiPlugin.HuntModeHotkey.Value = new KeyboardShortcut(KeyCode.H);
            Input.Press(KeyCode.H);
            MonoBehaviour.RunFrame();
            Assert.True(ThreatManager.s_huntModeActive);
            Assert.Equal("Odin's Otti - Hunt Mode: ON", hud.m_shownMessage);
            Input.Press(KeyCode.H);
            MonoBehaviour.RunFrame();
            Assert.False(ThreatManager.s_huntModeActive);
        }
    }
}
