// Stand-in for the game's characters (Character, Player, BaseAI, SEMan, Skills, StatusEffect,
// HitData): not the game. Damage is plain subtraction and every hit is kept for the host to read.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, ElementalMagic }
}

public class HitData
{
    public enum HitType { EnemyHit, PlayerHit }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_pierce, m_fire, m_lightning, m_poison;

        /// <summary>
        /// The game's DamageTypes also has slash, frost, spirit and other types; this stub carries
        /// five of them, so totals and all damage arithmetic here cover only these.
        /// </summary>
        public float GetTotalDamage() => m_blunt + m_pierce + m_fire + m_lightning + m_poison;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus;
    public float m_staggerMultiplier;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker ? attacker.GetZDOID() : default; }
}

public class StatusEffect : UnityEngine.Object
{
    public int m_nameHash;
    public float m_time;
    public int m_itemLevel;
    public float m_skillLevel;
}

/// <summary>Status effects by name hash.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(effect => effect.m_nameHash == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = m_statusEffects.Find(e => e.m_nameHash == nameHash);
        if (effect != null)
        {
            if (resetTime) effect.m_time = 0f;
            return effect;
        }
        // The game builds the added status effect from a prefab in its object database by this
        // hash; this stub makes a bare StatusEffect that holds only the hash, item level and skill
        // level.
        effect = new StatusEffect { m_nameHash = nameHash, m_itemLevel = itemLevel, m_skillLevel = skillLevel };
        m_statusEffects.Add(effect);
        return effect;
    }
}

[RequireComponent(typeof(SphereCollider))]
[RequireComponent(typeof(ZNetView))]
public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    public Faction m_faction = Faction.ForestMonsters;
    public float m_health;
    /// <summary>Host: every hit taken, and the skill levels GetSkillLevel answers from.</summary>
    public readonly List<HitData> m_hits = new List<HitData>();
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    private readonly SEMan m_seman = new SEMan();
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        gameObject.layer = LayerMask.NameToLayer("character");
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public Vector3 GetCenterPoint() => transform.position;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public float GetSkillLevel(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level : 0f;

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
        m_hits.Add(hit);
    }
}

public class Player : Character
{
    public Player() { m_faction = Faction.Players; }

    public override bool IsPlayer() => true;

    /// <summary>Host: fires the weapon's attack projectile from in front of the player.</summary>
    public Projectile Fire(ItemDrop.ItemData weapon, Vector3 direction)
    {
        ItemDrop.ItemData.SharedData shared = weapon.m_shared;
        direction = direction.normalized;
        GameObject shot = Instantiate(shared.m_attack.m_attackProjectile, transform.position + direction,
            Quaternion.LookRotation(direction));
        HitData.DamageTypes damage = shared.m_damages, perLevel = shared.m_damagesPerLevel;
        int levels = weapon.m_quality - 1;
        var hit = new HitData
        {
            m_damage = new HitData.DamageTypes
            {
                m_blunt = damage.m_blunt + perLevel.m_blunt * levels,
                m_pierce = damage.m_pierce + perLevel.m_pierce * levels,
                m_fire = damage.m_fire + perLevel.m_fire * levels,
                m_lightning = damage.m_lightning + perLevel.m_lightning * levels,
                m_poison = damage.m_poison + perLevel.m_poison * levels
            },
            m_skill = shared.m_skillType
        };
        var projectile = shot.GetComponent<Projectile>();
        projectile.Setup(this, direction * shared.m_attack.m_projectileVel, 0f, hit, weapon, null);
        return projectile;
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;

    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
    public bool IsAggravatable() => m_aggravatable;
}
