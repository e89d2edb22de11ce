/*
 * Keeps two process-wide sets of characters, one marking those that are provoked and one marking
 * those that are fleeing, and spreads provocation from a single hit to nearby members of the
 * victim's faction. ProvokeGroup is the one place that updates both flags together: it sets
 * provoked and clears fleeing for each character it touches. SetProvoked and SetFleeing on their
 * own do not keep the two flags apart. Entries leave a set only through a setter called with false
 * or through ClearAll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace TorvaNex
{
    public static class ProvocationManager
    {
        /// <summary>
        /// Because these are HashSets, each character appears at most once, and adding it again
        /// changes nothing.
        /// </summary>
        private static readonly HashSet<Character> s_provokedCharacters = new HashSet<Character>();
        private static readonly HashSet<Character> s_fleeingCharacters = new HashSet<Character>();

        public static bool IsProvoked(Character c)
        {
            // Null counts as neither provoked nor fleeing, and both setters ignore null.
            if (c == null) return false;
            return s_provokedCharacters.Contains(c);
        }

        public static void SetProvoked(Character c, bool provoked)
        {
            if (c == null) return;
            if (provoked)
            {
                s_provokedCharacters.Add(c);
            }
            else
            {
                s_provokedCharacters.Remove(c);
            }
        }

        public static bool IsFleeing(Character c)
        {
            if (c == null) return false;
            return s_fleeingCharacters.Contains(c);
        }

        public static void SetFleeing(Character c, bool fleeing)
        {
            if (c == null) return;
            if (fleeing)
            {
                s_fleeingCharacters.Add(c);
            }
            else
            {
                s_fleeingCharacters.Remove(c);
            }
        }

        public static void ClearAll()
        {
            s_provokedCharacters.Clear();
            s_fleeingCharacters.Clear();
        }

        /// <summary>
        /// Only a player or a tamed attacker starts group provocation; for any other attacker the
        /// method returns without changing any flag.
        /// </summary>
        public static void ProvokeGroup(Character attacker, Character victim)
        {
            if (victim == null || attacker == null) return;
            
            if (attacker.IsPlayer() || attacker.IsTamed())
            {
                // For a tamed attacker that is not a Player, the cast yields null and the
                // crown-mode check is skipped.
                Player p = attacker as Player;
                // In crown mode, a player's hit provokes nothing unless the victim is a boss by
                // IsBoss or belongs to the Boss faction.
                if (p != null && p.InCrownMode() && !victim.IsBoss() && victim.GetFaction() != Character.Faction.Boss)
                {
                    return;
                }

                SetProvoked(victim, true);
                SetFleeing(victim, false);
                
                // The distance check is inclusive: a same-faction character exactly 25 units from
                // the victim is provoked, and one at 25.1 is not.
                float range = 25f;
                Vector3 victimPos = victim.transform.position;
                var faction = victim.GetFaction();
                
                foreach (Character nearby in Character.GetAllCharacters())
                {
                    // Players and tamed characters are never provoked here; the victim was already
                    // handled above.
                    if (nearby != null && nearby != victim && !nearby.IsPlayer() && !nearby.IsTamed())
                    {
                        if (nearby.GetFaction() == faction)
                        {
                            if (Vector3.Distance(nearby.transform.position, victimPos) <= range)
                            {
                                SetProvoked(nearby, true);
                                SetFleeing(nearby, false);
                            }
                        }
                    }
                }
            }
        }
    }
}
