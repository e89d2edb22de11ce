// The host's part: BepInEx adds the plugin to a GameObject, the game lays out a world and runs
// frames. Prints the HUD, each creature's hover text and which creatures flee.
using System;
using System.IO;
using System.Linq;
using TorvaNex;
using UnityEngine;

// Creates the object at the given position and adds T, whose Awake runs at once and registers it
// in the character list; health starts full. MonsterAI is added after the character so its Awake
// finds the Character component, and players get no AI.
static T Spawn<T>(string name, Vector3 position, float maxHealth) where T : Character, new()
{
    var go = new GameObject(name);
    go.transform.position = position;
    T character = go.AddComponent<T>();
    character.m_health = character.m_maxHealth = maxHealth;
    if (!(character is Player))
    {
        go.AddComponent<MonsterAI>();
    }
    return character;
}

var manager = new GameObject("BepInEx_Manager");
// AddComponent runs the plugin's Awake immediately, before any world object exists.
manager.AddComponent<OdinOttiPlugin>();
Console.WriteLine("Settings file: " + Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", OdinOttiPlugin.PluginGUID + ".cfg"));

new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
new GameObject("MessageHud").AddComponent<MessageHud>();
// One Meadows area of radius 200 at the origin holds every creature below, the farthest being 45 m
// away.
new GameObject("Meadows").AddComponent<Heightmap>().m_radius = 200f;

Player player = Spawn<Player>("Player", Vector3.zero, 60f);
Player.m_localPlayer = player;
var sword = new ItemDrop.ItemData();
sword.m_shared.m_name = "Bronze sword";
sword.m_shared.m_skillType = Skills.SkillType.Swords;
sword.m_shared.m_damages.m_slash = 35f;
player.GetInventory().AddItem(sword, 0, 0);
player.EquipItem(sword);
// The level starts at 0 and 15 is added to it, so Swords ends at 15.
player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 15f);

Character wolf = Spawn<Character>("Wolf(Clone)", new Vector3(-3f, 0f, 0f), 80f);
wolf.m_tamed = true;
Character[] wild =
{
    Spawn<Character>("Greyling(Clone)", new Vector3(12f, 0f, 0f), 40f),
    Spawn<Character>("Greyling(Clone)", new Vector3(15f, 0f, 4f), 40f),
    Spawn<Character>("Greydwarf_Elite(Clone)", new Vector3(0f, 0f, 45f), 900f),
};
foreach (Character creature in wild)
{
    creature.m_faction = Character.Faction.ForestMonsters;
}

for (int frame = 0; frame < 5; frame++)
{
    // The H pressed here is held only during the fourth frame, because RunFrame clears pressed
    // keys at its end.
    if (frame == 3)
    {
        Input.Press(KeyCode.H);
    }
    MonoBehaviour.RunFrame();
}
Console.WriteLine($"Pressed H with HuntModeHotkey = {OdinOttiPlugin.HuntModeHotkey.Value}: hunt mode {(ThreatManager.s_huntModeActive ? "ON" : "OFF")}");

Console.WriteLine();
// GUI.Drawn is cleared at the start of each frame, so this shows the last label drawn in the fifth
// frame. Textures carry null text and are skipped.
Console.WriteLine(GUI.Drawn.Select(d => d.text).LastOrDefault(t => t != null) ?? "(no HUD drawn)");
Console.WriteLine();
foreach (Character creature in wild.Prepend(wolf))
{
    Console.WriteLine(creature.GetHoverText());
    if (!creature.IsTamed())
    {
        string state = ProvocationManager.IsFleeing(creature) ? "flees" : "holds its ground";
        Console.WriteLine($"  {state}, now at {creature.transform.position}, target: {creature.GetComponent<MonsterAI>().GetTargetCreature()?.name ?? "none"}");
    }
}

UnityEngine.Object.Destroy(manager);
