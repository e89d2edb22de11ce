// Stand-in for the game's creature AI and taming: a plain target search and flight, no pathing
// or combat.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_runSpeed = 5f;
    protected Character m_character;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    public virtual void UpdateAI(float dt)
    {
    }

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>Other sides are enemies; a tamed creature is on the players' side.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        bool aWithPlayers = a.GetFaction() == Character.Faction.Players || a.IsTamed();
        bool bWithPlayers = b.GetFaction() == Character.Faction.Players || b.IsTamed();
        if (aWithPlayers || bWithPlayers)
        {
            return aWithPlayers != bWithPlayers;
        }
        return a.GetFaction() != b.GetFaction();
    }

    public Character FindClosestEnemy(Character me, Vector3 point, float maxDistance)
    {
        Character closest = null;
        float closestDistance = maxDistance;
        foreach (Character other in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(point, other.transform.position);
            if (!other.IsDead() && IsEnemy(me, other) && distance <= closestDistance)
            {
                closest = other;
                closestDistance = distance;
            }
        }
        return closest;
    }

    protected void Flee(float dt, Vector3 from)
    {
        Vector3 away = (transform.position - from).normalized;
        transform.position += away * (m_runSpeed * dt);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    private Character m_targetCreature;

    public bool IsSleeping() => m_sleeping;
    public Character GetTargetCreature() => m_targetCreature;

    public override void UpdateAI(float dt)
    {
        m_targetCreature = FindClosestEnemy(m_character, transform.position, m_viewRange);
    }
}

public class Tameable : MonoBehaviour
{
    public int m_tamingSteps = 3;
    private int m_progress;

    public int GetTamingProgress() => m_progress;

    public void TamingUpdate()
    {
        Character character = GetComponent<Character>();
        if (character.IsTamed())
        {
            return;
        }
        m_progress++;
        character.m_tamed = m_progress >= m_tamingSteps;
    }
}

/// <summary>
/// Every view starts as owner here, so IsOwner is true unless a host clears the field, while in the
/// game ownership follows the network object's owner.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;

    public bool IsOwner() => m_owner;
}
