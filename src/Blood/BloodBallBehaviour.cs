/*
 * Sets up an exploding projectile and a ring of shrapnel when it hits. On setup it gives the
 * projectile an area radius and a quality-scaled blunt damage, both read from config. On impact it
 * spawns shards from the registered shrapnel prefab, each with quality-scaled pierce damage. Both
 * steps are overrides of FractureBallBehaviour, which provides Projectile, Owner, Weapon and
 * ItemQuality.
 */
using UnityEngine;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.Items;
using StaffsOfFracturing.Projectiles;
using StaffsOfFracturing.Utilities;
using StaffsOfFracturing.VFX;

namespace StaffsOfFracturing.Blood;

internal sealed class BloodBallBehaviour : FractureBallBehaviour
{
    protected override void OnInitialized(HitData originalHit)
    {
        Projectile.m_aoe = ModConfig.BloodExplosionRadius.Value;
        Projectile.m_damage = new HitData.DamageTypes
        {
            m_blunt = DamageUtility.ScaleForQuality(ModConfig.BloodExplosionBluntDamage.Value, ItemQuality)
        };
    }

    protected override void OnImpact(Collider collider, Vector3 hitPoint, bool water)
    {
        GameObject prefab = ContentRegistry.BloodShrapnelPrefab;
        // With no shrapnel prefab registered, the impact adds no shards.
        if (!prefab)
        {
            return;
        }

        int count = ModConfig.ShrapnelCount.Value;
        float speedMultiplier = ModConfig.ShrapnelSpeedMultiplier.Value;
        float speed = ModConfig.ShrapnelVelocity.Value * speedMultiplier;
        var hit = new HitData
        {
            m_damage = new HitData.DamageTypes
            {
                m_pierce = DamageUtility.ScaleForQuality(ModConfig.ShrapnelPierceDamage.Value, ItemQuality)
            },
            m_skill = Skills.SkillType.ElementalMagic
        };
        // The shards are spread evenly around the hit point from a random start angle, each
        // tilted slightly upward.
        float startAngle = Random.Range(0f, Mathf.PI * 2f);
        // With a count of 6 the shards are 60 degrees apart; a count of zero spawns none.
        for (int i = 0; i < count; i++)
        {
            float angle = startAngle + i * Mathf.PI * 2f / count;
            // The fixed 0.35 rise tilts every shard about 19 degrees above horizontal before the
            // direction is scaled to unit length.
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0.35f, Mathf.Sin(angle)).normalized;
            GameObject shard = Object.Instantiate(prefab, hitPoint, Quaternion.LookRotation(direction));
            Projectile projectile = shard.GetComponent<Projectile>();
            projectile.m_ttl = ModConfig.ShrapnelLifetime.Value;
            // All shards share this one HitData, and each needs a Projectile and a
            // ShrapnelMotionVisuals on the prefab.
            projectile.Setup(Owner, direction * speed, 0f, hit, Weapon, null);
            shard.GetComponent<ShrapnelMotionVisuals>().Initialize(speedMultiplier);
        }
    }
}
