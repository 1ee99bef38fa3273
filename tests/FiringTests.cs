/*
 * Fires each staff, or places its fracture ball directly in a fresh world, and checks the damage,
 * chaining, web, poison zone and shrapnel that follow. Enemies record every hit in m_hits, so
 * assertions sum or list damage by type. ModConfig values are set before the ball is spawned so
 * that its behaviour reads them. Time moves only through EngineLoop.Run and Step, so the durations
 * in each test bound when effects start and end.
 */
using System.Collections.Generic;
using System.Linq;
using StaffsOfFracturing.Configuration;
using UnityEngine;
using Xunit;

namespace StaffsOfFracturing.Tests;

public class FiringTests
{
    /// <summary>
    /// Status effects are looked up by the stable hash of their name, which is the id
    /// HaveStatusEffect takes.
    /// </summary>
    private static readonly int Immobilized = "Immobilized".GetStableHashCode();

    private static Player Caster()
    {
        World.Start();
        return World.Spawn<Player>("Player", new Vector3(0f, 1f, 0f));
    }

    private static float Total(Character target, System.Func<HitData.DamageTypes, float> type) =>
        target.m_hits.Sum(hit => type(hit.m_damage));

    [Fact]
    public void EachStaffFiredByThePlayerDamagesTheEnemiesNearItsImpactWithItsOwnTypes()
    {
        Player player = Caster();
        // Each staff gets its own lane, 30 apart, with an enemy 10 ahead, and the player is moved
        // into that lane before firing forward.
        var fired = new[] { ("Iolite", 0f), ("Jade", 30f), ("Bloodstone", 60f) };
        var packs = fired.ToDictionary(f => f.Item1, f => World.Spawn<Character>("Enemy", new Vector3(f.Item2, 1f, 10f)));
        foreach (var (gem, x) in fired)
        {
            player.transform.position = new Vector3(x, 1f, 0f);
            player.Fire(World.Staff(gem), Vector3.forward);
        }
        EngineLoop.Run(2f);
        Assert.True(Total(packs["Iolite"], d => d.m_lightning) > 0f);
        Assert.True(Total(packs["Jade"], d => d.m_poison) > 0f && Total(packs["Jade"], d => d.m_blunt) > 0f);
        Assert.True(Total(packs["Bloodstone"], d => d.m_pierce) > 0f && Total(packs["Bloodstone"], d => d.m_blunt) > 0f);
    }

    [Fact]
    public void IoliteBallHitDealsQualityScaledLightningAndChainsToTheNearestOtherEnemy()
    {
        Player player = Caster();
        Character struck = World.Spawn<Character>("Struck", new Vector3(0f, 1f, 5f));
        Character near = World.Spawn<Character>("Near", new Vector3(3f, 1f, 5f));
        Character far = World.Spawn<Character>("Far", new Vector3(-5f, 1f, 5f));
        ModConfig.EnemyChainChance.Value = 1f;
        // A chance of 1 makes the chain certain; the ball starts 2 short of Struck at speed 20
        // with no gravity, so it hits after about 0.1 s, well inside the 0.2 s run.
        World.Ball("Iolite", player, new Vector3(0f, 1f, 3f), new Vector3(0f, 0f, 20f), quality: 3, floating: true);
        EngineLoop.Run(0.2f);
        Assert.Equal(new[] { 27f }, struck.m_hits.Select(h => h.m_damage.m_lightning));
        // The chained hit repeats the full 27 and goes to Near, 3 away, rather than Far, 5 away,
        // with a single arc drawn.
        Assert.Equal(new[] { 27f }, near.m_hits.Select(h => h.m_damage.m_lightning));
        Assert.Empty(far.m_hits);
        Assert.Single(World.Live("SOF_LightningArc"));
    }

    /// <summary>
    /// Each row breaks one condition for a chain: zero chance, a hit flagged as water, or a ball
    /// that landed on the ground first. In the first two rows the ball is parked with no speed or
    /// gravity; in the third it falls at 10 and lands during the 0.3 s run.
    /// </summary>
    [Theory]
    [InlineData(0f, false, false)]
    [InlineData(1f, true, false)]
    [InlineData(1f, false, true)]
    public void IoliteChainNeedsTheChanceNeverLeavesWaterAndOnlyFollowsTheFirstHit(float chance, bool water, bool landedFirst)
    {
        Player player = Caster();
        Character struck = World.Spawn<Character>("Struck", new Vector3(0f, 1f, 5f));
        Character near = World.Spawn<Character>("Near", new Vector3(3f, 1f, 5f));
        ModConfig.EnemyChainChance.Value = chance;
        Projectile ball = World.Ball("Iolite", player, new Vector3(0f, 1f, 3f), landedFirst ? Vector3.down * 10f : Vector3.zero,
            floating: !landedFirst);
        EngineLoop.Run(0.3f);
        // The hit is delivered by calling the ball's hit callback directly with the row's water
        // flag, so none of the rows may chain from it.
        ball.m_onHit(struck.GetComponent<Collider>(), struck.transform.position, water);
        Assert.Empty(near.m_hits);
        Assert.Empty(World.Live("SOF_LightningArc"));
    }

    /// <summary>
    /// Parks quality 2 Iolite balls on the line z = 8 beside an enemy at x 0 with ball chaining
    /// certain, checks that no arc exists after 0.1 s, then runs another 0.1 s for the web to form.
    /// </summary>
    private static Character Web(float webDamage, params float[] ballsX)
    {
        Player player = Caster();
        Character enemy = World.Spawn<Character>("Enemy", new Vector3(0f, 1f, 8f));
        ModConfig.BallChainChance.Value = 1f;
        ModConfig.LightningWebDamage.Value = webDamage;
        foreach (float x in ballsX) World.Ball("Iolite", player, new Vector3(x, 1f, 8f), Vector3.zero, quality: 2, floating: true);
        EngineLoop.Run(0.1f);
        Assert.Empty(World.Live("SOF_LightningArc"));
        EngineLoop.Run(0.1f);
        return enemy;
    }

    [Fact]
    public void WebLinksAShotsBallsAndDamagesAnEnemyOnTheLinksOncePerShot()
    {
        // Balls at -3, -2 and 3 are 1, 5 and 6 apart, so all three pairs link; the enemy at x 0
        // lies on two links yet takes one hit of 5, the setting of 4 raised at quality 2.
        Character enemy = Web(4f, -3f, -2f, 3f);
        Assert.Equal(3, World.Live("SOF_LightningArc").Length);
        Assert.Equal(new[] { 5f }, enemy.m_hits.Select(h => h.m_damage.m_lightning));
    }

    [Fact]
    public void WebWithoutDamageStillShowsItsArcs()
    {
        Character enemy = Web(0f, -3f, 3f);
        Assert.Single(World.Live("SOF_LightningArc"));
        Assert.Empty(enemy.m_hits);
    }

    [Fact]
    public void WebDoesNotLinkBallsFurtherApartThanOneAndAHalfChainRanges()
    {
        // Balls 12.2 apart do not link, while balls 6 apart did above, so the limit of one and a
        // half chain ranges falls between these distances.
        Character enemy = Web(4f, -6.1f, 6.1f);
        Assert.Empty(World.Live("SOF_LightningArc"));
        Assert.Empty(enemy.m_hits);
    }

    [Fact]
    public void JadeBallDealsBluntAndPoisonAndLeavesAZoneThatImmobilizesAfterOneInterval()
    {
        Player player = Caster();
        Character enemy = World.Spawn<Character>("Enemy", new Vector3(0f, 1f, 5f));
        ModConfig.ImmobilizeChance.Value = 1f;
        World.Ball("Jade", player, new Vector3(0f, 1f, 3f), new Vector3(0f, 0f, 20f), quality: 2, floating: true);
        EngineLoop.Run(0.2f);
        // At quality 2 the ball's single direct hit deals 10 blunt and 15 poison; the zone has not
        // immobilized by 0.9 s but has by 1.1 s, which brackets the first interval.
        Assert.Equal(new[] { (10f, 15f) }, enemy.m_hits.Select(h => (h.m_damage.m_blunt, h.m_damage.m_poison)));
        Assert.Single(World.Live("SOF_PoisonZone"));
        EngineLoop.Run(0.7f);
        Assert.False(enemy.GetSEMan().HaveStatusEffect(Immobilized));
        EngineLoop.Run(0.2f);
        Assert.True(enemy.GetSEMan().HaveStatusEffect(Immobilized));
    }

    [Fact]
    public void PoisonZoneWithNoChanceNeverImmobilizesAndEndsAfterItsDuration()
    {
        Player player = Caster();
        Character enemy = World.Spawn<Character>("Enemy", new Vector3(0f, 1f, 5f));
        ModConfig.ImmobilizeChance.Value = 0f;
        ModConfig.PoisonDuration.Value = 3f;
        World.Ball("Jade", player, new Vector3(0f, 1f, 3f), new Vector3(0f, 0f, 20f), floating: true);
        // The zone is still up at 2.9 s and gone by 3.2 s, matching the 3 s duration, and with
        // zero chance the enemy inside is never immobilized.
        EngineLoop.Run(2.9f);
        Assert.Single(World.Live("SOF_PoisonZone"));
        EngineLoop.Run(0.3f);
        Assert.Empty(World.Live("SOF_PoisonZone"));
        Assert.False(enemy.GetSEMan().HaveStatusEffect(Immobilized));
    }

    [Fact]
    public void PoisonZoneEndsWhenItsCasterIsGone()
    {
        Player player = Caster();
        World.Ball("Jade", player, new Vector3(0f, 1f, 3f), Vector3.down * 10f);
        EngineLoop.Run(0.5f);
        Assert.Single(World.Live("SOF_PoisonZone"));
        // Removing the caster ends the zone within 0.1 s, well before its duration is over.
        Object.Destroy(player.gameObject);
        EngineLoop.Run(0.1f);
        Assert.Empty(World.Live("SOF_PoisonZone"));
    }

    [Fact]
    public void BloodstoneBallExplodesOnceAndLaunchesItsShrapnelOnBehalfOfTheCaster()
    {
        Player player = Caster();
        Character enemy = World.Spawn<Character>("Enemy", new Vector3(0f, 1f, 5f));
        Projectile ball = World.Ball("Bloodstone", player, new Vector3(0f, 1f, 3f), new Vector3(0f, 0f, 20f), quality: 3, floating: true);
        var seen = new HashSet<GameObject>();
        // Steps for up to 50 frames until the first shrapnel appears; the set collects each
        // distinct shard object only once.
        for (int frame = 0; frame < 50 && seen.Count == 0; frame++) { EngineLoop.Step(0.02f); seen.UnionWith(World.Live("SOF_BloodShrapnel")); }

        // A destroyed Unity object converts to false, so this shows the ball removed itself after
        // exploding.
        Assert.False(ball);
        Assert.Equal(new[] { 18f }, enemy.m_hits.Select(h => h.m_damage.m_blunt));
        Assert.Equal(5, seen.Count);
        foreach (GameObject shard in seen)
        {
            Projectile projectile = shard.GetComponent<Projectile>();
            Assert.Equal(56f, projectile.GetVelocity().magnitude, 3);
            Assert.Equal(1.6f, projectile.m_ttl);
        }
        float prefabTrail = Jotunn.Managers.PrefabManager.Instance.GetPrefab("SOF_BloodShrapnel").GetComponentsInChildren<TrailRenderer>(true)[0].time;
        TrailRenderer[] trails = seen.Select(shard => shard.GetComponentsInChildren<TrailRenderer>()[0]).ToArray();
        EngineLoop.Step(0.02f);
        // One frame after launch, every shard's trail runs at half the prefab's trail time.
        Assert.All(trails, trail => Assert.Equal(prefabTrail / 2f, trail.time));
        // A hundred more frames add no new shard, so the ball exploded only once; every pierce hit
        // is 10.5 and is credited to the player's ZDOID.
        for (int frame = 0; frame < 100; frame++) { EngineLoop.Step(0.02f); seen.UnionWith(World.Live("SOF_BloodShrapnel")); }
        Assert.Equal(5, seen.Count);
        HitData[] pierce = enemy.m_hits.Where(h => h.m_damage.m_pierce > 0f).ToArray();
        Assert.NotEmpty(pierce);
        Assert.All(pierce, h => Assert.Equal((10.5f, player.GetZDOID()), (h.m_damage.m_pierce, h.m_attacker)));
    }
}
