/*
 * Builds the mod's shared effect prefabs once and hands them out afterwards. BuildSharedPrefabs
 * clones vanilla prefabs through Jotunn's PrefabManager, restyles them with VfxStyler colors,
 * stores each in a static property and registers it. Until it runs, every prefab property is null,
 * so SpawnLightningArc does nothing and GetHitEffects wraps null. A missing vanilla prefab or path
 * throws InvalidOperationException. StyleProjectile recolors projectiles and, for secondary
 * lightning and poison shots, parents onto them a cloned vanilla visual with its network and
 * timed-destruction components removed.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using StaffsOfFracturing.Networking;
using StaffsOfFracturing.Poison;
using UnityEngine;

namespace StaffsOfFracturing.VFX
{
    internal static class VfxFactory
    {
        /// <summary>
        /// These six properties are assigned in order by BuildSharedPrefabs; if one clone throws
        /// partway through, the properties after it stay null.
        /// </summary>
        internal static GameObject LightningArcPrefab { get; private set; }
        internal static GameObject PoisonZonePrefab { get; private set; }
        internal static GameObject BloodShrapnelPrefab { get; private set; }
        internal static GameObject LightningHitPrefab { get; private set; }
        internal static GameObject PoisonHitPrefab { get; private set; }
        internal static GameObject BloodHitPrefab { get; private set; }

        internal static void BuildSharedPrefabs()
        {
            LightningArcPrefab = Clone("SOF_LightningArc", "fx_chainlightning_spread");
            // The clone's TimedDestruction, if it has one, is set to remove each arc 0.9 s after
            // it awakes.
            var arcDestruction = LightningArcPrefab.GetComponent<TimedDestruction>();
            if (arcDestruction)
            {
                arcDestruction.m_timeout = 0.9f;
                arcDestruction.m_triggerOnAwake = true;
            }
            // The behaviour is added before registration, so every spawned arc carries it and
            // SpawnLightningArc can pass it the endpoints.
            LightningArcPrefab.AddComponent<NetworkArcBehaviour>();
            VfxStyler.StyleHierarchy(LightningArcPrefab, VfxStyler.Lightning, 2.4f, true);
            Register(LightningArcPrefab);

            PoisonZonePrefab = BuildPoisonZone();
            Register(PoisonZonePrefab);

            LightningHitPrefab = Clone("SOF_LightningHit", "fx_chainlightning_hit");
            VfxStyler.StyleHierarchy(LightningHitPrefab, VfxStyler.Lightning, 2.2f, true);
            Register(LightningHitPrefab);

            // Poison and blood hits are cloned from the same vanilla hit prefab and differ in
            // color, intensity and the poison-only particle tuning.
            PoisonHitPrefab = Clone("SOF_PoisonHit", "fx_clusterbombstaff_hit");
            VfxStyler.StyleHierarchy(PoisonHitPrefab, VfxStyler.Poison, 1.7f, true);
            VfxStyler.TuneParticles(PoisonHitPrefab, 1.35f, 0.8f, 1.1f);
            Register(PoisonHitPrefab);

            BloodHitPrefab = Clone("SOF_BloodHit", "fx_clusterbombstaff_hit");
            VfxStyler.StyleHierarchy(BloodHitPrefab, VfxStyler.Blood, 2.1f, true);
            Register(BloodHitPrefab);

            BloodShrapnelPrefab = BuildBloodShrapnel();
            Register(BloodShrapnelPrefab);
        }

        internal static void SpawnLightningArc(Vector3 start, Vector3 end)
        {
            // Skips endpoints closer than 0.1 units (squared distance under 0.01); points 0.05
            // apart give 0.0025 and are skipped. The check also keeps a zero vector out of
            // LookRotation.
            if (!LightningArcPrefab || (end - start).sqrMagnitude < 0.01f)
            {
                return;
            }

            var arc = UnityEngine.Object.Instantiate(LightningArcPrefab, start, Quaternion.LookRotation(end - start));
            arc.GetComponent<NetworkArcBehaviour>()?.Initialize(start, end);
        }

        /// <summary>
        /// A primary projectile is only recolored. A secondary shot also gets a scaled clone of a
        /// vanilla visual, for lightning and poison only, since blood has no case.
        /// </summary>
        internal static void StyleProjectile(GameObject projectile, ElementTheme theme, bool secondary)
        {
            Color color = GetColor(theme);
            VfxStyler.StyleHierarchy(projectile, color, theme == ElementTheme.Lightning ? 2.4f : 1.9f, true);
            if (!secondary)
            {
                return;
            }

            switch (theme)
            {
                case ElementTheme.Lightning:
                    // Copies attach/Loaded/Lightning from StaffLightning at 0.18 scale, then
                    // scales particle size, emission and lifetime to 0.7, 0.55 and 0.7 of the
                    // source.
                    AttachVisual(projectile.transform, "StaffLightning", "attach/Loaded/Lightning",
                        "SOF_BallLightning", Vector3.zero, Quaternion.identity, Vector3.one * 0.18f,
                        color, 0.7f, 0.55f, 0.7f);
                    break;
                case ElementTheme.Poison:
                    AttachVisual(projectile.transform, "poisoncloud", string.Empty, "SOF_BallPoison",
                        Vector3.zero, Quaternion.identity, Vector3.one * 0.22f, color, 0.42f, 0.35f, 0.65f);
                    break;
            }
        }

        internal static void StyleStaff(GameObject itemPrefab, ElementTheme theme)
        {
            StaffHeadVfx.Attach(itemPrefab, theme);
        }

        private static GameObject BuildPoisonZone()
        {
            // The chain-lightning spread prefab serves only as a base: its children are removed,
            // leaving just the root and its components.
            GameObject root = Clone("SOF_PoisonZone", "fx_chainlightning_spread");
            RemoveChildren(root.transform);

            var destruction = root.GetComponent<TimedDestruction>();
            if (destruction)
            {
                // When the clone has a TimedDestruction, the zone removes itself 12.5 s after it
                // awakes.
                destruction.m_timeout = 12.5f;
                destruction.m_triggerOnAwake = true;
            }

            // The haze is a plain, unregistered instance; parenting it under the zone root makes
            // it part of the registered zone prefab.
            GameObject haze = CloneUnregistered("poisoncloud");
            haze.name = "SOF_PoisonHaze";
            haze.transform.SetParent(root.transform, false);
            haze.transform.localPosition = Vector3.zero;
            haze.transform.localRotation = Quaternion.identity;
            haze.transform.localScale = Vector3.one;
            // The haze's own network and timed-destruction components are removed, so it exists
            // only as a child of the zone root.
            StripNetworkComponents(haze);
            VfxStyler.StyleHierarchy(haze, VfxStyler.Poison, 1.6f, true);
            VfxStyler.TuneParticles(haze, 0.8f, 0.65f, 1f);

            root.AddComponent<NetworkPoisonZone>();
            return root;
        }

        private static GameObject BuildBloodShrapnel()
        {
            // Starts from the vanilla split-shrapnel projectile and overwrites its Projectile
            // settings. GetComponent is used without a null check, so the base must carry a
            // Projectile.
            GameObject root = Clone("SOF_BloodShrapnel", "projectile_splitner_lightning");
            var projectile = root.GetComponent<Projectile>();
            projectile.m_type = ProjectileType.SplitShrapnelOnTtl;
            projectile.m_aoe = 0f;
            projectile.m_bounce = false;
            projectile.m_canHitWater = false;
            projectile.m_gravity = 4f;
            projectile.m_drag = 0.015f;
            projectile.m_rayRadius = 0.06f;
            projectile.m_ttl = 4f;
            projectile.m_respawnItemOnHit = false;
            projectile.m_showBreakMessage = false;
            // m_spawnOnHit, the random spawn list and m_spawnOnTtl are all cleared, so the copy
            // inherits no follow-up spawns from its base.
            projectile.m_spawnOnHit = null;
            projectile.m_spawnOnTtl = false;
            projectile.m_randomSpawnOnHit.Clear();
            projectile.m_randomSpawnOnHitCount = 0;
            projectile.m_projectilesInheritHitData = false;
            projectile.m_onlySpawnedProjectilesDealDamage = false;

            VfxStyler.StyleHierarchy(root, VfxStyler.Blood, 3f, true);
            VfxStyler.TuneParticles(root, 0.72f, 0.8f, 0.7f);
            VfxStyler.CompactShrapnelVisuals(root);
            root.AddComponent<ShrapnelMotionVisuals>();
            return root;
        }

        /// <summary>
        /// Instantiates the source prefab, or its child at sourcePath, under parent with the given
        /// local transform, activates it even when the source was inactive, and restyles it. A
        /// missing prefab or path throws.
        /// </summary>
        private static GameObject AttachVisual(Transform parent, string sourcePrefabName, string sourcePath,
            string name, Vector3 localPosition, Quaternion localRotation, Vector3 localScale,
            Color color, float sizeMultiplier, float emissionMultiplier, float lifetimeMultiplier)
        {
            GameObject source = RequiredPrefab(sourcePrefabName);
            Transform sourceTransform = string.IsNullOrEmpty(sourcePath) ? source.transform : source.transform.Find(sourcePath);
            if (!sourceTransform)
            {
                throw new InvalidOperationException("Required visual path '" + sourcePrefabName + "/" + sourcePath + "' was not found.");
            }

            GameObject clone = UnityEngine.Object.Instantiate(sourceTransform.gameObject, parent, false);
            clone.name = name;
            clone.transform.localPosition = localPosition;
            clone.transform.localRotation = localRotation;
            clone.transform.localScale = localScale;
            clone.SetActive(true);
            StripNetworkComponents(clone);
            VfxStyler.StyleHierarchy(clone, color, 2f, true);
            VfxStyler.TuneParticles(clone, sizeMultiplier, emissionMultiplier, lifetimeMultiplier);
            return clone;
        }

        /// <summary>
        /// DestroyImmediate removes the components at once, so the styling that follows and the
        /// returned object no longer see them; Destroy would act only at the end of the frame.
        /// </summary>
        private static void StripNetworkComponents(GameObject root)
        {
            foreach (ZSyncTransform sync in root.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(sync);
            }

            foreach (ZNetView network in root.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(network);
            }

            foreach (TimedDestruction timedDestruction in root.GetComponentsInChildren<TimedDestruction>(true))
            {
                UnityEngine.Object.DestroyImmediate(timedDestruction);
            }
        }

        private static void RemoveChildren(Transform root)
        {
            // Iterates from the last child down because each DestroyImmediate shifts later
            // indices. With three children, destroying index 0 first would make the next step at
            // index 1 skip the original second child.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
            }
        }

        private static EffectList CreateHitEffects(GameObject prefab)
        {
            // A new EffectList is built on every call. It holds one entry with variant -1 and
            // random rotation, neither attached to nor following its target.
            return new EffectList
            {
                m_effectPrefabs = new[]
                {
                    new EffectList.EffectData
                    {
                        m_prefab = prefab,
                        m_enabled = true,
                        m_variant = -1,
                        m_attach = false,
                        m_follow = false,
                        m_randomRotation = true
                    }
                }
            };
        }

        internal static EffectList GetHitEffects(ElementTheme theme)
        {
            switch (theme)
            {
                case ElementTheme.Lightning:
                    return CreateHitEffects(LightningHitPrefab);
                case ElementTheme.Poison:
                    return CreateHitEffects(PoisonHitPrefab);
                // Any theme other than lightning or poison gets the blood hit effect.
                default:
                    return CreateHitEffects(BloodHitPrefab);
            }
        }

        private static Color GetColor(ElementTheme theme)
        {
            switch (theme)
            {
                case ElementTheme.Lightning:
                    return VfxStyler.Lightning;
                case ElementTheme.Poison:
                    return VfxStyler.Poison;
                default:
                    // Every theme other than lightning or poison falls back to the blood color.
                    return VfxStyler.Blood;
            }
        }

        private static GameObject Clone(string name, string baseName)
        {
            // A falsy clone is turned into an exception, so a missing vanilla base stops the whole
            // build.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (!prefab)
            {
                throw new InvalidOperationException("Could not clone required prefab '" + baseName + "' as '" + name + "'.");
            }
            return prefab;
        }

        private static GameObject CloneUnregistered(string baseName)
        {
            // A plain Instantiate copy that is not added to the PrefabManager; it is used here
            // only as a child inside a registered prefab.
            return UnityEngine.Object.Instantiate(RequiredPrefab(baseName));
        }

        private static GameObject RequiredPrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab)
            {
                throw new InvalidOperationException("Required vanilla prefab '" + name + "' was not found.");
            }
            return prefab;
        }

        private static void Register(GameObject prefab)
        {
            // Hands the prefab to Jotunn's PrefabManager; each caller does so only after all
            // styling and components are in place.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }
    }
}
