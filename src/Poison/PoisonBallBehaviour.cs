/*
 * Poison fracture balls deal quality-scaled blunt and poison damage over an area and spawn a
 * networked poison zone where they hit. The zone's owner keeps the caster, quality and expiry in
 * memory. At each interval it finds enemies inside the radius and rolls to immobilize each one,
 * using a per-target cooldown shared by all zones. Only the radius travels through the ZDO, so
 * other peers just scale the visual to match. The owner destroys the zone when time runs out or
 * the caster is gone.
 */
using System.Collections.Generic;
using UnityEngine;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.Items;
using StaffsOfFracturing.Projectiles;
using StaffsOfFracturing.Utilities;

namespace StaffsOfFracturing.Poison;

internal sealed class PoisonBallBehaviour : FractureBallBehaviour
{
    private const ProjectileType PoisonBallType = (ProjectileType)17410;

    protected override void OnInitialized(HitData originalHit)
    {
        // The explosion uses the same configured radius as the zone spawned on impact.
        Projectile.m_aoe = ModConfig.PoisonExplosionRadius.Value;
        Projectile.m_damage = new HitData.DamageTypes
        {
            m_blunt = DamageUtility.ScaleForQuality(ModConfig.PoisonBluntDamage.Value, ItemQuality),
            m_poison = DamageUtility.ScaleForQuality(ModConfig.PoisonDamage.Value, ItemQuality)
        };
        Projectile.m_type = PoisonBallType;
    }

    protected override void OnImpact(Collider collider, Vector3 hitPoint, bool water)
    {
        // If no zone prefab was registered, impacts spawn nothing.
        GameObject prefab = ContentRegistry.PoisonZonePrefab;
        if (!prefab)
        {
            return;
        }

        // Initialize only takes effect where this peer owns the new zone's ZNetView.
        Object.Instantiate(prefab, hitPoint, Quaternion.identity)
            .GetComponent<NetworkPoisonZone>()
            ?.Initialize(Owner, ItemQuality,
                ModConfig.PoisonExplosionRadius.Value,
                ModConfig.PoisonDuration.Value);
    }
}

internal sealed class NetworkPoisonZone : MonoBehaviour
{
    private static readonly int RadiusHash = "sof_poison_radius".GetStableHashCode();
    private static readonly int ImmobilizedHash = "Immobilized".GetStableHashCode();
    /// <summary>
    /// Scratch buffer shared by every zone. It caps each check at 64 targets, and CheckTargets
    /// nulls each slot after reading it.
    /// </summary>
    private static readonly Character[] Targets = new Character[64];
    /// <summary>
    /// Static and keyed by ZDOID, so a target standing in several overlapping zones is rolled at
    /// most once per interval overall.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> NextTargetCheck = new();

    private ZNetView networkView;
    private Character owner;
    private int itemQuality;
    private float radius;
    private float expiresAt;
    private float nextCheck;
    private bool initialized;
    private bool visualScaleApplied;

    private void Awake()
    {
        networkView = GetComponent<ZNetView>();
    }

    internal void Initialize(Character source, int quality, float areaRadius, float duration)
    {
        if (!networkView || !networkView.IsValid() || !networkView.IsOwner() || !source)
        {
            return;
        }

        owner = source;
        // A quality of 0 or less is raised to 1.
        itemQuality = Mathf.Max(1, quality);
        radius = areaRadius;
        expiresAt = Time.time + duration;
        nextCheck = Time.time + ModConfig.ImmobilizeCheckInterval.Value;
        initialized = true;

        networkView.GetZDO().Set(RadiusHash, radius);
        ApplyVisualScale(radius);
    }

    private void Update()
    {
        // This runs on every peer. The owner already scaled the visual in Initialize, so the flag
        // skips it there.
        if (!visualScaleApplied && networkView && networkView.IsValid())
        {
            float replicatedRadius = networkView.GetZDO().GetFloat(RadiusHash, 0f);
            if (replicatedRadius > 0f)
            {
                ApplyVisualScale(replicatedRadius);
            }
        }

        // Non-owners and uninitialized copies stop here and only ever do the visual step above.
        if (!initialized || !networkView || !networkView.IsValid() || !networkView.IsOwner())
        {
            return;
        }

        // The item quality and caster are in-memory only.
        if (!owner || Time.time >= expiresAt)
        {
            DestroyNetworked();
            return;
        }

        if (Time.time < nextCheck)
        {
            return;
        }

        float interval = ModConfig.ImmobilizeCheckInterval.Value;
        // The next check is timed from now, so a late frame delays later checks instead of
        // bunching them.
        nextCheck = Time.time + interval;
        CheckTargets(interval);
    }

    private void CheckTargets(float interval)
    {
        int targetCount = DamageUtility.FindEnemiesInSphere(owner, transform.position, radius, Targets);
        float now = Time.time;

        for (int i = 0; i < targetCount; i++)
        {
            Character target = Targets[i];
            Targets[i] = null;

            if (!target)
            {
                continue;
            }

            ZDOID targetId = target.GetZDOID();
            if (NextTargetCheck.TryGetValue(targetId, out float nextTargetCheck) && now < nextTargetCheck)
            {
                continue;
            }

            // The cooldown is recorded before the roll, so a failed roll also waits a full
            // interval. Already-immobilized targets are recorded too.
            NextTargetCheck[targetId] = now + interval;
            SEMan statusEffects = target.GetSEMan();
            if (!statusEffects.HaveStatusEffect(ImmobilizedHash))
            {
                float roll = Random.value;
                // With a chance of 0.25, about one roll in four applies the effect.
                if (roll <= ModConfig.ImmobilizeChance.Value)
                {
                    statusEffects.AddStatusEffect(
                        ImmobilizedHash,
                        resetTime: false,
                        itemLevel: itemQuality,
                        skillLevel: owner.GetSkillLevel(Skills.SkillType.ElementalMagic));
                }
            }
        }

        if (NextTargetCheck.Count > 256)
        {
            // Only entries whose cooldown ended more than 30 seconds ago are removed. If all
            // entries are recent, the count stays above 256 and pruning repeats on each check.
            PruneCooldowns(now - 30f);
        }
    }

    private static void PruneCooldowns(float olderThan)
    {
        // Keys are gathered first because the dictionary cannot be modified while it is being
        // enumerated.
        var stale = new List<ZDOID>();
        foreach (var pair in NextTargetCheck)
        {
            if (pair.Value < olderThan)
            {
                stale.Add(pair.Key);
            }
        }

        foreach (ZDOID staleId in stale)
        {
            NextTargetCheck.Remove(staleId);
        }
    }

    private void ApplyVisualScale(float areaRadius)
    {
        // The visual scales as radius/3.5, clamped to 0.35–1.75: radius 3.5 gives 1, radius 7
        // gives 1.75, and radius 1 gives 0.35.
        transform.localScale = Vector3.one *
            Mathf.Clamp(areaRadius / 3.5f, 0.35f, 1.75f);
        visualScaleApplied = true;
    }

    private void DestroyNetworked()
    {
        // The flag is cleared first, so Update stops working on this zone while it is being
        // destroyed.
        initialized = false;
        // When no ZNetScene instance exists, the object is destroyed locally instead.
        if (ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}
