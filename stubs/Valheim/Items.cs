// Stand-in for the game's item and effect data (ItemDrop, Attack, EffectList, TimedDestruction,
// ZSyncTransform) and its string hash: not the game.
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;

        [Serializable]
        public class SharedData
        {
            public string m_name;
            public string m_description;
            public Sprite[] m_icons;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Skills.SkillType m_skillType;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance;
            public bool m_projectileToolTip;
        }
    }
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled;
        public int m_variant;
        public bool m_attach;
        public bool m_follow;
        public bool m_randomRotation;
    }

    /// <summary>
    /// The game's Create also uses m_variant, m_attach, m_follow and m_randomRotation; this stub
    /// ignores them and places every enabled prefab at basePos with baseRot.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        return Array.ConvertAll(Array.FindAll(m_effectPrefabs, effect => effect.m_enabled && effect.m_prefab),
            effect => UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
    }
}

/// <summary>With m_triggerOnAwake, the owner destroys the object through ZNetScene after m_timeout.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout;
    public bool m_triggerOnAwake;
    private float m_destroyAt = float.MaxValue;

    private void Awake()
    {
        if (m_triggerOnAwake) m_destroyAt = Time.time + m_timeout;
    }

    private void Update()
    {
        if (Time.time < m_destroyAt) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view && !view.IsOwner()) return;
        m_destroyAt = float.MaxValue;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class ZSyncTransform : MonoBehaviour { }

public static class StringExtensionMethods
{
    /// <summary>A fixed, deterministic hash (FNV-1a), the same in every process.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // Valheim's own GetStableHashCode uses a different algorithm, so hashes made here
            // match only other hashes made by this stub, not the game's values.
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
