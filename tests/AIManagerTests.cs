/*
 * Checks the stability, hit and enemy rules by driving a fresh world from the World helpers. Each
 * test places characters along the x axis, then applies stability updates, hits, loads or timed
 * frames. Distance on x from the local player at the origin, or from a joined friend, decides who
 * counts as near. UnityEngine.Random is seeded wherever a roll decides the outcome. World.New
 * resets the shared plug-in state, which is why these tests run one at a time.
 */
using System.Linq;
using HardcoreRebalance;
using UnityEngine;
using Xunit;

public class AIManagerTests
{
    [Fact]
    public void BlockingFreezesOnlyTheLocalPlayersRegen()
    {
        Character player = World.New();
        Character remote = World.Spawn("Remote", 2f);
        Character ai = World.Spawn("AI", 3f, true);
        foreach (Character character in new[] { player, remote, ai })
        {
            character.m_stability = 50f;
            character.Blocking = true;
            character.UpdateStability();
        }
        // Only the blocking local player stays at 50. The remote and the AI are not joined to the
        // lobby, and each rises by 10 from one update even while blocking.
        Assert.Equal(50f, player.m_stability);
        Assert.Equal(60f, remote.m_stability);
        Assert.Equal(60f, ai.m_stability);

        // Once the player stops blocking, one update adds 5, not 10. This matches the base regen
        // of five that a load gives lobby members.
        player.Blocking = false;
        player.UpdateStability();
        Assert.Equal(55f, player.m_stability);
    }

    [Fact]
    public void HeavyHitsMarkTheEnemyForHealingAndHeavyPlayerHitsClearIt()
    {
        Character player = World.New();
        Character ai = World.Spawn("AI", 5f, true);

        // World.Hit takes the victim first, so here the AI hits the player. A knockback of 1 does
        // not mark the AI, but 2 does.
        World.Hit(player, ai, 10f, 1f);
        Assert.False(ai.StatusEffectMngr.HasStatusEffect("EnemyHealing"));
        World.Hit(player, ai, 10f, 2f);
        Assert.True(ai.StatusEffectMngr.HasStatusEffect("EnemyHealing"));
        // Two hits of 10 take the player from 100 to 80.
        Assert.Equal(80f, player.Stats.CurrentHealth);

        // With the roles reversed, a heavy hit by the player on the AI clears the mark.
        World.Hit(ai, player, 10f, 2f);
        Assert.False(ai.StatusEffectMngr.HasStatusEffect("EnemyHealing"));
    }

    [Fact]
    public void AIOnAIHitsLandAtAFifthNearAPlayerAndNotAtAllFarAway()
    {
        World.New();
        // All three are AI. The victim at 30 counts as near the player at 0; the one at 100 does
        // not.
        Character dealer = World.Spawn("Dealer", 35f, true);
        Character near = World.Spawn("Near", 30f, true);
        Character far = World.Spawn("Far", 100f, true);

        World.Hit(near, dealer, 10f, 0f);
        World.Hit(far, dealer, 10f, 0f);
        // A 10-damage AI hit lands as a fifth (100 to 98) on the near victim and not at all on the
        // far one.
        Assert.Equal(98f, near.Stats.CurrentHealth, 3);
        Assert.Equal(100f, far.Stats.CurrentHealth);
    }

    [Fact]
    public void BlockedHitsCostMoreAndRecoilOnTheAttacker()
    {
        Character player = World.New();
        Character ai = World.Spawn("AI", 2f, true);
        Character attacker = World.Spawn("Attacker", 3f, true);
        player.Blocking = ai.Blocking = true;

        player.StabilityHit(10f, 0f, true, attacker);
        // A blocked 10 costs the local player 14 (100 to 86) and recoils on the attacker for a
        // third of that, 14/3.
        Assert.Equal(86f, player.m_stability, 3);
        Assert.Equal(100f - 14f / 3f, attacker.m_stability, 3);

        // Reset so that the second recoil is again measured from 100.
        attacker.m_stability = 100f;
        ai.StabilityHit(10f, 0f, true, attacker);
        // A blocked 10 costs the AI 12 (100 to 88) and recoils on the attacker for half of that,
        // 6.
        Assert.Equal(88f, ai.m_stability, 3);
        Assert.Equal(94f, attacker.m_stability, 3);
    }

    [Fact]
    public void ManaDrainsStabilityCappedAtThirtyAndNeverBelowZero()
    {
        Character player = World.New();

        // At the 2.5 stability per mana shown by the next call, 20 mana would drain 50, but the
        // drain is held at 30.
        player.Stats.UseMana(null, 20f);
        Assert.Equal(80f, player.Stats.CurrentMana);
        Assert.Equal(70f, player.m_stability);
        player.Stats.UseMana(null, 4f);
        Assert.Equal(60f, player.m_stability);
        // From 5, the same 10-point drain stops at 0.
        player.m_stability = 5f;
        player.Stats.UseMana(null, 4f);
        Assert.Equal(0f, player.m_stability);
    }

    [Fact]
    public void EnhancedAIRetunesEveryDetectorAndOffKeepsTheStockValues()
    {
        World.New();
        // Two detection states hang under the AI. The second is deactivated, so the asserts also
        // cover an inactive detector.
        CharacterAI ai = World.Spawn("AI", 5f, true).gameObject.AddComponent<CharacterAI>();
        AICEnemyDetection[] detections = new[] { "Idle", "Combat" }.Select(name =>
        {
            GameObject state = new GameObject(name);
            state.transform.parent = ai.transform;
            return state.AddComponent<AICEnemyDetection>();
        }).ToArray();
        detections[1].gameObject.SetActive(false);

        // With Enhanced AI on, every detector gets the same tuned values and hearing detection,
        // whether or not it is active.
        new AIPreset().ApplyToCharAI(ai);
        Assert.All(detections, detection =>
        {
            Assert.Equal(new[] { 40f, 160f, 35f, 80f, 80f, 30f, 50f, 20f, 10f },
                new[] { detection.GoodViewAngle, detection.ViewAngle, detection.LowViewRange, detection.ViewRange, detection.ViewVisDetect, detection.HearingDetect, detection.HearingDetectRange, detection.SuspiciousMult, detection.SuspiciousDelay });
            Assert.True(detection.HearingCanDetect);
        });

        // With the stored setting off, applying again puts the view angle back to 90 on both
        // detectors.
        HardcoreRebalanceBase.EnhancedAIStored = false;
        new AIPreset().ApplyToCharAI(ai);
        Assert.All(detections, detection => Assert.Equal(90f, detection.ViewAngle));
    }

    [Fact]
    public void EveryLoadSetsTheLobbysBaseStabilityRegenToFive()
    {
        Character player = World.New();
        // The friend is joined to the lobby, so the load sets its base regen as well as the
        // player's.
        Character friend = World.Join(World.Spawn("Friend", 2f));
        World.Load();

        Assert.Equal(5f, player.Stats.m_stabilityRegen.BaseValue);
        Assert.Equal(5f, friend.Stats.m_stabilityRegen.BaseValue);
    }

    [Fact]
    public void TwoSecondsAfterALoadNearbyLivingEnemiesHealToFull()
    {
        World.New();
        // Near (x=10) and Dying (x=12) are close to the player; Far (x=60) is not. Dying is left
        // with 2 health.
        Character near = World.Spawn("Near", 10f, true);
        Character far = World.Spawn("Far", 60f, true);
        Character dying = World.Spawn("Dying", 12f, true);
        near.Stats.CurrentHealth = far.Stats.CurrentHealth = 50f;
        dying.Stats.CurrentHealth = 2f;
        World.Load();

        // Run(1.5f) is 15 frames of 0.1 s, too early for the heal. One more second brings the
        // total to 2.5 s.
        World.Run(1.5f);
        Assert.Equal(50f, near.Stats.CurrentHealth);
        World.Run(1f);
        // Only the near enemy is healed to full. The far one and the one at 2 health keep their
        // health.
        Assert.Equal(100f, near.Stats.CurrentHealth);
        Assert.Equal(50f, far.Stats.CurrentHealth);
        Assert.Equal(2f, dying.Stats.CurrentHealth);
    }

    [Fact]
    public void AClientStartsNoEnemyCoroutine()
    {
        // With a non-host local player, the load starts no coroutine and nothing heals.
        World.New(host: false);
        Character near = World.Spawn("Near", 10f, true);
        near.Stats.CurrentHealth = 50f;
        World.Load();

        Assert.Equal(0, World.Plugin.RunningCoroutines);
        World.Run(3f);
        Assert.Equal(50f, near.Stats.CurrentHealth);
    }

    [Fact]
    public void HostileEnemiesWithATargetNearAPlayerSwitchToIt()
    {
        Character player = World.New();
        Character hostile = World.Spawn("Hostile", 10f, true);
        Character ally = World.Spawn("Ally", 10f, true);
        Character idle = World.Spawn("Idle", 10f, true);
        // Ally shares the player's faction 0, while the other two keep faction 1 from World.Spawn.
        ally.Faction = player.Faction;
        LockingPoint other = new LockingPoint();
        hostile.TargetingSystem.SwitchTarget(other);
        ally.TargetingSystem.SwitchTarget(other);

        // The seed makes the rolls over the 200 frames of Run(20f) repeatable.
        UnityEngine.Random.InitState(1);
        World.Run(20f);
        // Only the hostile AI that already had a target moves to the player's locking point. The
        // ally keeps its target, and the one with no target stays without.
        Assert.Same(player.LockingPoint, hostile.TargetingSystem.LockingPoint);
        Assert.Same(other, ally.TargetingSystem.LockingPoint);
        Assert.Null(idle.TargetingSystem.LockingPoint);
    }

    [Fact]
    public void ALobbyChangeRebuildsBothCachesNextFrameAndRestartsOnePullLoop()
    {
        World.New();
        World.Run(3f);
        Assert.Equal(1, World.Plugin.RunningCoroutines);

        // The friend joins at x=200, far from the local player, and the victim, dealer and hostile
        // are placed near the friend.
        Character friend = World.Join(World.Spawn("Friend", 200f));
        Character victim = World.Spawn("Victim", 220f, true);
        Character dealer = World.Spawn("Dealer", 225f, true);
        Character hostile = World.Spawn("Hostile", 210f, true);
        hostile.TargetingSystem.SwitchTarget(new LockingPoint());
        // A single 0.1 s frame is enough for the player cache to include the friend.
        World.Run(0.1f);
        Assert.Contains(friend, DeathManager.allPlayers);
        World.Hit(victim, dealer, 10f, 0f);
        // The victim is 20 from the friend, so the AI hit lands at a fifth (98) through the
        // rebuilt cache.
        Assert.Equal(98f, victim.Stats.CurrentHealth, 3);

        UnityEngine.Random.InitState(1);
        World.Run(20f);
        // After the rebuild exactly one loop still runs, and the hostile near the friend has
        // switched to the friend.
        Assert.Equal(1, World.Plugin.RunningCoroutines);
        Assert.Same(friend.LockingPoint, hostile.TargetingSystem.LockingPoint);
    }
}
