/*
 * Shared combat helpers: quality scaling, mapping colliders to characters, enemy checks, physics
 * searches for the nearest enemy or for all enemies in a sphere or capsule, and applying a ranged
 * hit that cannot be dodged or blocked. Every search writes into the same static collider buffer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StaffsOfFracturing.Utilities;

internal static class DamageUtility
{
    internal const float QualityStep = 0.25f;
    /// <summary>
    /// Holds at most 128 colliders per query, so extra overlaps are dropped. Each search overwrites
    /// the previous results.
    /// </summary>
    private static readonly Collider[] ColliderBuffer = new Collider[128];

    internal static float ScaleForQuality(float baseValue, int itemQuality)
    {
        // Each quality level above 1 adds 25% of the base: 10 at quality 4 gives 10 × 1.75 = 17.5,
        // and quality 0 or 1 gives the base.
        return baseValue * (1f + Mathf.Max(0, itemQuality - 1) * QualityStep);
    }

    internal static Character FindCharacter(Collider collider)
    {
        if (!collider) return null;
        GameObject hitObject = Projectile.FindHitObject(collider);
        return hitObject ? hitObject.GetComponent<Character>() : null;
    }

    internal static bool IsValidEnemy(Character owner, Character candidate)
    {
        if (!owner || !candidate || owner == candidate || candidate.IsDead()) return false;
        // Besides faction hostility, a player owner may also target any character whose AI is
        // aggravatable.
        return BaseAI.IsEnemy(owner, candidate) ||
            (candidate.GetBaseAI() && candidate.GetBaseAI().IsAggravatable() && owner.IsPlayer());
    }

    internal static Character FindNearestEnemy(Character owner, Character excluded, Vector3 origin, float radius)
    {
        // Trigger colliders are included. A character can have several colliders, so the seen set
        // counts it once.
        int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
        int count = Physics.OverlapSphereNonAlloc(origin, radius, ColliderBuffer, mask, QueryTriggerInteraction.Collide);
        Character best = null;
        float bestSqr = float.MaxValue;
        var seen = new HashSet<Character>();

        for (int i = 0; i < count; i++)
        {
            Character candidate = FindCharacter(ColliderBuffer[i]);
            if (!candidate || candidate == excluded || !seen.Add(candidate) || !IsValidEnemy(owner, candidate))
            {
                continue;
            }

            // Distance is measured to each character's center point, and squared distances are
            // compared, which avoids square roots.
            float sqr = (candidate.GetCenterPoint() - origin).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = candidate;
            }
        }

        return best;
    }

    internal static int FindEnemiesInSphere(Character owner, Vector3 origin, float radius, Character[] results)
    {
        int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
        int count = Physics.OverlapSphereNonAlloc(origin, radius, ColliderBuffer, mask, QueryTriggerInteraction.Collide);
        int enemies = 0;
        var seen = new HashSet<Character>();

        // The loop stops once results is full, and the return value is the number of entries
        // written.
        for (int i = 0; i < count && enemies < results.Length; i++)
        {
            Character candidate = FindCharacter(ColliderBuffer[i]);
            if (candidate && seen.Add(candidate) && IsValidEnemy(owner, candidate))
            {
                results[enemies++] = candidate;
            }
        }

        return enemies;
    }

    internal static int FindEnemiesAlongSegment(Character owner, Vector3 start, Vector3 end, float radius, Character[] results)
    {
        int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
        // Same filtering as the sphere search, but over a capsule of the given radius from start
        // to end.
        int count = Physics.OverlapCapsuleNonAlloc(start, end, radius, ColliderBuffer, mask, QueryTriggerInteraction.Collide);
        int enemies = 0;
        var seen = new HashSet<Character>();

        for (int i = 0; i < count && enemies < results.Length; i++)
        {
            Character candidate = FindCharacter(ColliderBuffer[i]);
            if (candidate && seen.Add(candidate) && IsValidEnemy(owner, candidate))
            {
                results[enemies++] = candidate;
            }
        }

        return enemies;
    }

    internal static void DealDamage(Character owner, Character target, Vector3 point, Vector3 direction, HitData.DamageTypes damage, Skills.SkillType skill)
    {
        // Missing owners and missing or dead targets are ignored without effect.
        if (!owner || !target || target.IsDead()) return;

        var hit = new HitData
        {
            m_damage = damage,
            m_point = point,
            m_dir = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.up,
            m_pushForce = 0f,
            m_backstabBonus = 1f,
            m_staggerMultiplier = 1f,
            m_dodgeable = false,
            m_blockable = false,
            m_ranged = true,
            m_skill = skill,
            m_skillLevel = owner.GetSkillLevel(skill),
            m_skillRaiseAmount = 0f,
            m_hitType = owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        hit.SetAttacker(owner);
        target.Damage(hit);
    }
}
