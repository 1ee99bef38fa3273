/*
 * Base class for fracture projectiles. It hooks the Projectile hit callback in Awake and receives
 * caster, weapon and hit data from a Harmony postfix on Projectile.Setup. It then runs the
 * subclass impact logic at most once per shot. Subclasses configure the projectile in
 * OnInitialized and react to the hit in OnImpact.
 */
using HarmonyLib;
using UnityEngine;

namespace StaffsOfFracturing.Projectiles;

internal abstract class FractureBallBehaviour : MonoBehaviour
{
    protected Projectile Projectile { get; private set; }
    protected Character Owner { get; private set; }
    protected ItemDrop.ItemData Weapon { get; private set; }
    protected int ItemQuality { get; private set; } = 1;
    private bool initialized;
    internal bool IsLive { get; private set; } = true;

    internal Character ShotOwner => Owner;
    internal int ShotQuality => ItemQuality;

    protected virtual void Awake()
    {
        Projectile = GetComponent<Projectile>();
        if (Projectile)
        {
            Projectile.m_onHit += HandleHit;
        }
    }

    internal void Initialize(Character owner, ItemDrop.ItemData weapon, HitData originalHit)
    {
        // Repeat calls are ignored, so owner, weapon and quality always come from the first call.
        if (initialized)
        {
            return;
        }

        initialized = true;
        Owner = owner;
        Weapon = weapon;
        // A null weapon or a quality of 0 yields 1.
        ItemQuality = weapon != null ? Mathf.Max(1, weapon.m_quality) : 1;
        OnInitialized(originalHit);
    }

    private void HandleHit(Collider collider, Vector3 hitPoint, bool water)
    {
        if (!IsLive)
        {
            return;
        }

        // Cleared before dispatch, so any later hit callback does nothing. A shot that is
        // uninitialized or has no owner uses up its hit without effect.
        IsLive = false;
        if (initialized && Owner) OnImpact(collider, hitPoint, water);
    }

    protected virtual void OnDestroy()
    {
        IsLive = false;
        if (Projectile) Projectile.m_onHit -= HandleHit;
    }

    protected abstract void OnInitialized(HitData originalHit);
    protected abstract void OnImpact(Collider collider, Vector3 hitPoint, bool water);
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup),
    typeof(Character), typeof(Vector3), typeof(float), typeof(HitData),
    typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData))]
internal static class ProjectileSetupPatch
{
    /// <summary>
    /// The __N parameters are positional: __0 is the owner, __3 the HitData and __4 the first
    /// ItemData argument of Setup.
    /// </summary>
    private static void Postfix(Projectile __instance, Character __0, HitData __3, ItemDrop.ItemData __4)
    {
        __instance.GetComponent<FractureBallBehaviour>()?.Initialize(__0, __4, __3);
    }
}
