/*
 * Sets up a fracture ball that deals quality-scaled lightning damage. On some hits it chains one
 * extra strike from the struck enemy to that enemy's nearest other enemy and draws an arc between
 * them. Each ball also registers with LightningWebCoordinator once it is initialized.
 */
using UnityEngine;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.Projectiles;
using StaffsOfFracturing.Utilities;
using StaffsOfFracturing.VFX;

namespace StaffsOfFracturing.Lightning;

internal sealed class LightningBallBehaviour : FractureBallBehaviour
{
    private const ProjectileType LightningBallType = (ProjectileType)147458;

    protected override void OnInitialized(HitData originalHit)
    {
        Projectile.m_aoe = 0.6f;
        Projectile.m_damage = new HitData.DamageTypes
        {
            m_lightning = DamageUtility.ScaleForQuality(ModConfig.LightningDamage.Value, ItemQuality)
        };
        Projectile.m_type = LightningBallType;

        LightningWebCoordinator.Register(this);
    }

    protected override void OnImpact(Collider collider, Vector3 hitPoint, bool water)
    {
        // Water hits never chain. Otherwise the chain fires when the roll does not exceed the
        // configured chance, so a chance of 1 always chains.
        if (water || Random.value > ModConfig.EnemyChainChance.Value)
        {
            return;
        }

        Character first = DamageUtility.FindCharacter(collider);
        if (!DamageUtility.IsValidEnemy(Owner, first))
        {
            return;
        }

        // The struck character is excluded, so the chain always lands on a different enemy within
        // ChainRange.
        Character next = DamageUtility.FindNearestEnemy(
            Owner, first, first.GetCenterPoint(), ModConfig.ChainRange.Value);
        if (!next)
        {
            return;
        }

        Vector3 from = first.GetCenterPoint() + Vector3.up * 0.15f;
        Vector3 to = next.GetCenterPoint() + Vector3.up * 0.15f;
        VfxFactory.SpawnLightningArc(from, to);

        // The chained strike repeats the ball's own scaled value, e.g. a base of 20 at quality 3
        // gives 30.
        var damage = new HitData.DamageTypes
        {
            m_lightning = DamageUtility.ScaleForQuality(ModConfig.LightningDamage.Value, ItemQuality)
        };
        DamageUtility.DealDamage(Owner, next, to, to - from, damage, Skills.SkillType.ElementalMagic);
    }
}
