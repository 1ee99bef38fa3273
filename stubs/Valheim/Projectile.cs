// Stand-in for the game's Projectile: flight under gravity and drag, the first hit along each move
// (a collider or the ground plane y = 0), damage, hit effects, m_onHit, spawn on hit, then staying
// or being destroyed; m_ttl ends it. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum ProjectileType { SplitShrapnelOnTtl }

public class Projectile : MonoBehaviour
{
    public ProjectileType m_type;
    public Action<Collider, Vector3, bool> m_onHit;
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_ttl;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    /// <summary>
    /// m_bounce, m_bounceOnWater, m_canHitWater and m_respawnItemOnHit are never read in this stub,
    /// so bouncing, water hits and dropping the item again, which the game's Projectile handles,
    /// never happen here.
    /// </summary>
    public bool m_bounce;
    public bool m_bounceOnWater;
    public bool m_onlyStopOnTerrain;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public bool m_canHitWater;
    public bool m_respawnItemOnHit;
    public bool m_showBreakMessage;
    public GameObject m_spawnOnHit;
    public bool m_spawnOnTtl;
    public int m_spawnCount;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount;
    public bool m_projectilesInheritHitData;
    public bool m_onlySpawnedProjectilesDealDamage;
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private bool m_flying, m_ended;

    /// <summary>
    /// hitNoise is ignored here, while the game's Projectile keeps it as the noise its hit makes
    /// for nearby AI.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
        ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null) m_damage = hitData.m_damage;
        m_flying = true;
    }

    public Vector3 GetVelocity() => m_vel;

    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_flying)
        {
            m_vel += Vector3.down * (m_gravity * dt);
            m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
            Vector3 from = transform.position, to = from + m_vel * dt;
            transform.position = to;
            if (FindFirstHit(from, to, out Collider collider, out Vector3 point)) OnHit(collider, point);
        }
        if (m_ended) return;
        m_ttl -= dt;
        if (m_ttl > 0f) return;
        if (m_spawnOnTtl) SpawnOnHit(transform.position);
        End();
    }

    private bool FindFirstHit(Vector3 from, Vector3 to, out Collider hit, out Vector3 point)
    {
        hit = null;
        point = to;
        float best = float.MaxValue;
        foreach (Collider collider in Collider.Live())
        {
            if (collider.transform.IsChildOf(transform) || (m_owner && collider.transform.IsChildOf(m_owner.transform))) continue;
            float t = EntryTime(from, to, collider.transform.position, collider.Reach + m_rayRadius);
            if (t < 0f || t >= best) continue;
            best = t;
            hit = collider;
        }
        if (to.y < 0f && from.y >= 0f && from.y / (from.y - to.y) < best)
        {
            best = from.y / (from.y - to.y);
            hit = null;
        }
        if (best == float.MaxValue) return false;
        point = from + (to - from) * best;
        if (hit)
        {
            Vector3 outward = (point - hit.transform.position).normalized;
            point = hit.transform.position + outward * hit.Reach;
        }
        return true;
    }

    /// <summary>The fraction of the move at which it first comes within reach, or -1.</summary>
    private static float EntryTime(Vector3 from, Vector3 to, Vector3 center, float reach)
    {
        Vector3 move = to - from, offset = from - center;
        float c = offset.sqrMagnitude - reach * reach;
        if (c <= 0f) return 0f;
        float a = move.sqrMagnitude, b = 2f * Vector3.Dot(offset, move);
        float discriminant = b * b - 4f * a * c;
        if (a <= 0f || discriminant < 0f) return -1f;
        float t = (-b - Mathf.Sqrt(discriminant)) / (2f * a);
        return t >= 0f && t <= 1f ? t : -1f;
    }

    private void OnHit(Collider collider, Vector3 point)
    {
        if (m_owner)
        {
            var targets = new List<Character>();
            if (m_aoe > 0f)
            {
                foreach (Collider near in Collider.Live().Where(c => Vector3.Distance(c.transform.position, point) <= m_aoe + c.Reach))
                    targets.Add(FindHitObject(near).GetComponent<Character>());
            }
            else if (collider)
            {
                targets.Add(FindHitObject(collider).GetComponent<Character>());
            }
            foreach (Character target in targets.Where(c => c && BaseAI.IsEnemy(m_owner, c)).Distinct())
            {
                var hit = new HitData
                {
                    m_damage = m_damage,
                    m_point = point,
                    m_dir = m_vel.normalized,
                    m_ranged = true,
                    m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None
                };
                hit.SetAttacker(m_owner);
                target.Damage(hit);
            }
        }
        m_hitEffects.Create(point, Quaternion.identity);
        // The game passes true as the last argument when the hit is on water; this stub always
        // passes false.
        m_onHit?.Invoke(collider, point, false);
        SpawnOnHit(point);
        m_flying = false;
        if (!(collider ? m_stayAfterHitDynamic : m_stayAfterHitStatic)) End();
    }

    private void SpawnOnHit(Vector3 point)
    {
        if (!m_spawnOnHit) return;
        for (int i = 0; i < m_spawnCount; i++)
        {
            GameObject spawned = Instantiate(m_spawnOnHit, point, Quaternion.identity);
            // A random upward direction at a few metres a second.
            Vector3 direction = new Vector3(UnityEngine.Random.Range(-1f, 1f), 1f, UnityEngine.Random.Range(-1f, 1f)).normalized;
            spawned.GetComponent<Projectile>()?.Setup(m_owner, direction * UnityEngine.Random.Range(3f, 6f), 0f,
                m_hitData, m_weapon, m_ammo);
        }
    }

    private void End()
    {
        m_ended = true;
        m_flying = false;
        Destroy(gameObject);
    }
}
