// Stand-in for the game's world: biome areas laid out by the host, spawners, global keys,
// random events and the message HUD.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Biome m_biome = Biome.Meadows;
    public float m_radius = 32f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The biome of the first area that holds the point, else None.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap area = s_heightmaps.Find(h => Vector3.Distance(h.transform.position, point) <= h.m_radius);
        return area != null ? area.m_biome : Biome.None;
    }
}

public class SpawnArea : MonoBehaviour
{
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class RandomEvent
{
    public string m_name;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_currentEvent;

    private void Awake() => instance = this;

    public RandomEvent GetCurrentRandomEvent() => m_currentEvent;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    public string m_shownMessage;

    private void Awake() => instance = this;

    /// <summary>
    /// Only keeps the last text and ignores the other arguments, where the game shows the message
    /// on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool notifyUser, bool showOnTop)
    {
        m_shownMessage = text;
    }
}
