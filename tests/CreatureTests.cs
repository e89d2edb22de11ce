/*
 * Runs xUnit checks of how the plugin changes creature behaviour. Each test builds a World, adds a
 * player and creatures by name, position and health, then drives frames with
 * MonoBehaviour.RunFrame or hits with Character.Damage. It then asserts hover text, flee and
 * provocation state, AI targets, positions and taming progress. Each World is disposed at the end
 * of its test through using, and AI(...) comes from World through the static import. Several tests
 * write static state directly, such as plugin settings, the flee blacklist and hunt mode.
 */
using UnityEngine;
using Xunit;
using static TorvaNex.Tests.World;

namespace TorvaNex.Tests
{
    public class CreatureTests
    {
        [Fact]
        public void HoverTextShowsCourageAndThreatForWildCreaturesAndExemptsTamedOnes()
        {
            using var world = new World();
            world.AddPlayer();
            Character greyling = world.AddCreature("Greyling", 5f, 0f, 20f);
            Character wolf = world.AddCreature("Wolf", 2f, 0f, 40f);
            Character boar = world.AddCreature("Boar", -2f, 0f, 30f);
            wolf.m_tamed = boar.m_tamed = true;
            // Expected figures: courage is the 20 given to the greyling, threat is the player's 30
            // plus the tamed wolf's 40, which makes 70, and the ratio 70 / 20 = 3.50 is over the
            // 1.5 threshold. The tamed boar is not counted in the threat.
            Assert.Equal("Greyling\n[Odin's Otti] Courage: 20.0 | Threat: 70.0 (Player: 30.0, Pet: 40.0) | Ratio: 3.50 (Thresh: 1.5) | System: Active", greyling.GetHoverText());
            Assert.Equal("Wolf\n[Odin's Otti] Tamed Companion | System: Exempt", wolf.GetHoverText());
            Assert.Equal("Boar\n[Odin's Otti] Tamed Livestock | System: Exempt", boar.GetHoverText());

            // Setting Value here saves nothing to the file and only changes the running setting.
            // The hover text then falls back to the bare prefab name.
            OdinOttiPlugin.ShowDebugHud.Value = false;
            Assert.Equal("Greyling", greyling.GetHoverText());
        }

        [Fact]
        public void OutmatchedCreatureFleesWithItsTargetClearedWhileAStrongOneKeepsItsTarget()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            Character greyling = world.AddCreature("Greyling", 10f, 0f, 100f);
            Character troll = world.AddCreature("Troll", 0f, 30f, 100f);
            MonoBehaviour.RunFrame();
            Assert.Same(player, AI(greyling).GetTargetCreature());

            // Cutting max health from 100 to 10 lowers the greyling's courage while the threat
            // stays the same. On the next frame it flees, drops its target and moves past x = 10,
            // while the 100-health troll 30 m away keeps the player as its target.
            greyling.m_maxHealth = 10f;
            MonoBehaviour.RunFrame();
            Assert.True(ProvocationManager.IsFleeing(greyling));
            Assert.Null(AI(greyling).GetTargetCreature());
            Assert.True(greyling.transform.position.x > 10f);
            Assert.False(ProvocationManager.IsFleeing(troll));
            Assert.Same(player, AI(troll).GetTargetCreature());
        }

        [Theory]
        [InlineData("tamed")]
        [InlineData("blacklisted")]
        [InlineData("interior")]
        [InlineData("raid")]
        [InlineData("boss nearby")]
        [InlineData("sleeping")]
        [InlineData("sneaked past")]
        public void ExclusionsLeaveVanillaAI(string exclusion)
        {
            using var world = new World();
            Player player = world.AddPlayer();
            Character greyling = world.AddCreature("Greyling", 10f, 0f, 10f);
            switch (exclusion)
            {
                case "tamed": greyling.m_tamed = true; break;
                case "blacklisted":
                    // The mixed case and trailing space must still match Greyling. The list is
                    // re-read by hand because setting Value here raises no change event.
                    OdinOttiPlugin.FleeBlacklist.Value = "Troll, greyLING ";
                    ContextManager.RefreshFleeBlacklist();
                    break;
                case "interior": greyling.m_inInterior = true; break;
                case "raid": world.AddObject<RandEventSystem>("RandEventSystem", 0f, 0f).m_currentEvent = new RandomEvent(); break;
                // This places a boss 80 m from the greyling.
                case "boss nearby": world.AddCreature("Boss", 90f, 0f, 500f).m_boss = true; break;
                case "sleeping": AI(greyling).m_sleeping = true; break;
                case "sneaked past": player.m_crouching = true; break;
            }
            MonoBehaviour.RunFrame();
            Assert.False(ProvocationManager.IsFleeing(greyling));
            // Exact equality proves the creature was not moved at all during the frame.
            Assert.Equal(10f, greyling.transform.position.x);
        }

        [Fact]
        public void RatioAtThresholdHoldsAndCrownModeMakesEvenAStrongCreatureFlee()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            // With the same 30 threat as in the tests above, 20 health gives 30 / 20 = 1.5,
            // exactly the threshold, so the greyling keeps its target. Crown mode then makes it
            // flee even with 5000 max health.
            Character greyling = world.AddCreature("Greyling", 10f, 0f, 20f);
            MonoBehaviour.RunFrame();
            Assert.Same(player, AI(greyling).GetTargetCreature());

            player.m_crownMode = true;
            greyling.m_maxHealth = 5000f;
            MonoBehaviour.RunFrame();
            Assert.True(ProvocationManager.IsFleeing(greyling));
        }

        [Fact]
        public void PlayerHitProvokesTheVictimsFactionWithin25Metres()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            Character victim = world.AddCreature("Greydwarf", 10f, 0f, 100f);
            // Measured from the victim at 10: near is 25 m away and is provoked, far is 26 m away
            // and is not, so the 25 m limit is inclusive.
            Character near = world.AddCreature("Greydwarf", 35f, 0f, 100f);
            Character far = world.AddCreature("Greydwarf", 36f, 0f, 100f);
            // The HitData carries no damage, so health is untouched and only the attacker and the
            // alert count.
            victim.Damage(new HitData { m_attacker = player });
            Assert.True(AI(victim).IsAlerted());
            Assert.True(ProvocationManager.IsProvoked(victim));
            Assert.True(ProvocationManager.IsProvoked(near));
            Assert.False(ProvocationManager.IsProvoked(far));
        }

        [Fact]
        public void CrownModeHitProvokesOnlyBosses()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            player.m_crownMode = true;
            Character greydwarf = world.AddCreature("Greydwarf", 10f, 0f, 100f);
            Character boss = world.AddCreature("Boss", -10f, 0f, 500f);
            boss.m_boss = true;
            boss.m_faction = Character.Faction.Boss;
            greydwarf.Damage(new HitData { m_attacker = player });
            boss.Damage(new HitData { m_attacker = player });
            Assert.False(ProvocationManager.IsProvoked(greydwarf));
            Assert.True(ProvocationManager.IsProvoked(boss));
        }

        [Fact]
        public void ProvocationSpreadsToAlertedAlliesAndLapsesWithTheAlert()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            Character leader = world.AddCreature("Greyling", 10f, 0f, 5f);
            // At 40 the ally is 30 m from the leader and stays unprovoked. Once moved to 25 (15 m
            // away) and alerted, it picks up the provocation on the next frame.
            Character ally = world.AddCreature("Greyling", 40f, 0f, 5f);
            leader.Damage(new HitData { m_attacker = player });
            Assert.False(ProvocationManager.IsProvoked(ally));

            ally.transform.position = new Vector3(25f, 0f, 0f);
            AI(ally).SetAlerted(true);
            MonoBehaviour.RunFrame();
            Assert.True(ProvocationManager.IsProvoked(ally));
            Assert.Same(player, AI(ally).GetTargetCreature());
            Assert.Same(player, AI(leader).GetTargetCreature());

            // Once the leader's alert is cleared, its provocation lapses and its 5 health leaves
            // it fleeing.
            AI(leader).SetAlerted(false);
            MonoBehaviour.RunFrame();
            Assert.False(ProvocationManager.IsProvoked(leader));
            Assert.True(ProvocationManager.IsFleeing(leader));
        }

        [Fact]
        public void CompanionsDropFleeingTargetsUnlessHuntModeIsOn()
        {
            using var world = new World();
            world.AddPlayer();
            Character wolf = world.AddCreature("Wolf", 0f, 5f, 40f);
            wolf.m_tamed = true;
            Character greyling = world.AddCreature("Greyling", 10f, 0f, 10f);
            // RunFrame updates behaviours in creation order and the wolf was added first, so two
            // frames run before the wolf's target is checked.
            MonoBehaviour.RunFrame();
            MonoBehaviour.RunFrame();
            Assert.True(ProvocationManager.IsFleeing(greyling));
            Assert.Null(AI(wolf).GetTargetCreature());

            // This is set directly and left set; nothing in this test turns it back off.
            ThreatManager.s_huntModeActive = true;
            MonoBehaviour.RunFrame();
            Assert.Same(greyling, AI(wolf).GetTargetCreature());
        }

        [Fact]
        public void TamingPausesWhileTheCreatureFlees()
        {
            using var world = new World();
            world.AddPlayer();
            Character boar = world.AddCreature("Boar", 10f, 0f, 10f);
            Tameable tameable = boar.gameObject.AddComponent<Tameable>();
            MonoBehaviour.RunFrame();
            Assert.True(ProvocationManager.IsFleeing(boar));
            tameable.TamingUpdate();
            Assert.Equal(0, tameable.GetTamingProgress());

            // Clearing the flee state lets the next TamingUpdate count, so progress goes from 0 to
            // 1.
            ProvocationManager.SetFleeing(boar, false);
            tameable.TamingUpdate();
            Assert.Equal(1, tameable.GetTamingProgress());
        }
    }
}
