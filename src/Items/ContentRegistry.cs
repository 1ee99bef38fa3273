/*
 * Builds three element-themed copies of the vanilla cluster-bomb staff: one for lightning, one for
 * poison and one for blood. RegisterAll first checks that every vanilla prefab it needs exists,
 * snapshots key vanilla staff fields, and registers localization and the shared VFX. For each
 * theme it then clones the splinter projectile as a "ball" that carries that theme's behaviour,
 * clones the primary projectile so it spawns that ball, and clones the staff item so it fires that
 * primary. Afterwards it writes config-driven damage into the items, confirms that the vanilla
 * staff was left untouched, and audits the new prefabs. Any mismatch throws
 * InvalidOperationException. ModConfig calls RefreshDisplayedDamage again whenever a damage
 * setting changes.
 */
using System;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using StaffsOfFracturing.Blood;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.Localization;
using StaffsOfFracturing.Lightning;
using StaffsOfFracturing.Poison;
using StaffsOfFracturing.Utilities;
using StaffsOfFracturing.VFX;
using UnityEngine;

namespace StaffsOfFracturing.Items
{
    internal static class ContentRegistry
    {
        /// <summary>
        /// These are the vanilla prefab names used as clone sources; the snapshot audit checks the
        /// staff and primary-projectile entries.
        /// </summary>
        private const string VanillaStaff = "StaffClusterbomb";
        private const string VanillaPrimary = "staff_clusterbombstaff_projectile";
        private const string VanillaSecondary = "staff_clusterbombstaff_splinter_projectile";
        /// <summary>
        /// Makes RegisterAll run only once. It is set only after all three variants have been
        /// created without throwing.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// These stay null until CreateVariant returns. RefreshDisplayedDamage uses ?. so that it
        /// skips any item not yet created.
        /// </summary>
        private static CustomItem ioliteItem, jadeItem, bloodstoneItem;
        private static ManualLogSource Log
        { get { return Plugin.StaffsOfFracturingPlugin.Instance.ModLogger; } }

        /// <summary>
        /// These pass through to prefabs that VfxFactory.BuildSharedPrefabs creates, so they are
        /// only meaningful after RegisterAll has reached that step.
        /// </summary>
        internal static GameObject PoisonZonePrefab
        { get { return VfxFactory.PoisonZonePrefab; } }

        internal static GameObject BloodShrapnelPrefab
        { get { return VfxFactory.BloodShrapnelPrefab; } }

        /// <summary>
        /// The order of steps matters here. Validation comes first so that a missing prefab fails
        /// before anything is cloned. The snapshot is taken before cloning so the audit compares
        /// against the untouched vanilla state. Shared prefabs are built before the audit, which
        /// reads VfxFactory.LightningArcPrefab and the poison zone.
        /// </summary>
        internal static void RegisterAll()
        {
            if (registered) return;
            ValidateVanillaDependencies();
            VanillaSnapshot snapshot = VanillaSnapshot.Capture();
            EnglishLocalization.Register();
            VfxFactory.BuildSharedPrefabs();
            ioliteItem = CreateVariant(new VariantDefinition("SOF_StaffFracturingIolite",
                "SOF_StaffFracturingIolite_Projectile", "SOF_StaffFracturingIolite_Ball",
                "$sof_staff_iolite", "$sof_staff_iolite_desc",
                "GemstoneBlue", ElementTheme.Lightning));
            jadeItem = CreateVariant(new VariantDefinition("SOF_StaffFracturingJade",
                "SOF_StaffFracturingJade_Projectile", "SOF_StaffFracturingJade_Ball",
                "$sof_staff_jade", "$sof_staff_jade_desc",
                "GemstoneGreen", ElementTheme.Poison));
            bloodstoneItem = CreateVariant(new VariantDefinition("SOF_StaffFracturingBloodstone",
                "SOF_StaffFracturingBloodstone_Projectile", "SOF_StaffFracturingBloodstone_Ball",
                "$sof_staff_bloodstone", "$sof_staff_bloodstone_desc",
                "GemstoneRed", ElementTheme.Blood));
            registered = true;
            // CreateVariant never sets damage, so until this call each clone carries the vanilla
            // staff's damage values.
            RefreshDisplayedDamage();
            // Throws if creating the clones altered the vanilla staff's shared data, its name, its
            // blunt or fire damage, or the projectile wiring.
            snapshot.AssertUnchanged();
            AuditCustomContent();
            Log.LogInfo("Registered three gemstone staffs, six fracture prefabs, " +
                "bounded network VFX, recipes and localization.");
        }

        /// <summary>
        /// For each created item, this replaces m_damages with the configured base damage and
        /// m_damagesPerLevel with that base times DamageUtility.QualityStep. Each new DamageTypes
        /// starts with every field at zero, so any vanilla damage type not set here (such as the
        /// staff's fire) is cleared. For example, Jade gets only blunt and poison damage, from
        /// BluntDamage and PoisonDamage.
        /// </summary>
        internal static void RefreshDisplayedDamage()
        {
            if (ioliteItem?.ItemDrop)
            {
                ItemDrop.ItemData.SharedData shared = ioliteItem.ItemDrop.m_itemData.m_shared;
                HitData.DamageTypes baseDamage = new HitData.DamageTypes
                {
                    m_lightning = ModConfig.LightningDamage.Value
                };
                SetDamage(shared, baseDamage, new HitData.DamageTypes
                {
                    m_lightning = ModConfig.LightningDamage.Value * DamageUtility.QualityStep
                });
            }
            if (jadeItem?.ItemDrop)
            {
                ItemDrop.ItemData.SharedData shared = jadeItem.ItemDrop.m_itemData.m_shared;
                HitData.DamageTypes baseDamage = new HitData.DamageTypes
                {
                    m_blunt = ModConfig.PoisonBluntDamage.Value,
                    m_poison = ModConfig.PoisonDamage.Value
                };
                SetDamage(shared, baseDamage, new HitData.DamageTypes
                {
                    m_blunt = ModConfig.PoisonBluntDamage.Value * DamageUtility.QualityStep,
                    m_poison = ModConfig.PoisonDamage.Value * DamageUtility.QualityStep
                });
            }
            if (bloodstoneItem?.ItemDrop)
            {
                ItemDrop.ItemData.SharedData shared = bloodstoneItem.ItemDrop.m_itemData.m_shared;
                HitData.DamageTypes baseDamage = new HitData.DamageTypes
                {
                    m_blunt = ModConfig.BloodExplosionBluntDamage.Value
                };
                SetDamage(shared, baseDamage, new HitData.DamageTypes
                {
                    m_blunt = ModConfig.BloodExplosionBluntDamage.Value * DamageUtility.QualityStep
                });
            }
        }

        /// <summary>
        /// The secondary projectile is cloned and registered first because the primary's
        /// m_spawnOnHit must point at it. The staff item is cloned last and made to fire the
        /// primary. The recipe uses the Galdr table at level 2. It costs one vanilla staff (with
        /// none extra per upgrade), 5 FlametalNew (plus 5 per upgrade level) and one theme gem
        /// (plus 1 per upgrade level), and all of these are recoverable.
        /// </summary>
        private static CustomItem CreateVariant(VariantDefinition definition)
        {
            GameObject secondary = CloneRequired(definition.SecondaryPrefabName, VanillaSecondary);
            ConfigureSecondary(secondary, definition.Theme);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(secondary, false));

            GameObject primary = CloneRequired(definition.PrimaryPrefabName, VanillaPrimary);
            Projectile primaryProjectile = RequireComponent<Projectile>(primary);
            primaryProjectile.m_spawnOnHit = secondary;
            primaryProjectile.m_hitEffects = VfxFactory.GetHitEffects(definition.Theme);
            VfxFactory.StyleProjectile(primary, definition.Theme, false);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(primary, false));

            ItemConfig config = new ItemConfig
            {
                Name = definition.NameToken,
                Description = definition.DescriptionToken,
                CraftingStation = CraftingStations.GaldrTable,
                RepairStation = CraftingStations.GaldrTable,
                MinStationLevel = 2,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig(VanillaStaff, 1, 0, true),
                    new RequirementConfig("FlametalNew", 5, 5, true),
                    new RequirementConfig(definition.GemPrefabName, 1, 1, true)
                }
            };
            CustomItem item = new CustomItem(definition.ItemPrefabName, VanillaStaff, config);
            // Unity's overloaded bool conversion treats a destroyed or missing prefab or component
            // as false, so this catches a failed clone before its fields are touched.
            if (!item.ItemPrefab || !item.ItemDrop)
                throw new InvalidOperationException("Could not create item '" +
                    definition.ItemPrefabName + "'.");

            ItemDrop vanilla = RequireComponent<ItemDrop>(RequiredPrefab(VanillaStaff));
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Every line below mutates shared and shared.m_attack. If the clone still referenced
            // the vanilla objects, these writes would change the vanilla staff as well, so the
            // method refuses to continue.
            if (ReferenceEquals(shared, vanilla.m_itemData.m_shared) ||
                ReferenceEquals(shared.m_attack, vanilla.m_itemData.m_shared.m_attack))
                throw new InvalidOperationException("Clone '" + definition.ItemPrefabName +
                    "' unexpectedly shares mutable item data with the vanilla staff.");

            shared.m_attack.m_attackProjectile = primary;
            shared.m_skillType = Skills.SkillType.ElementalMagic;
            shared.m_attackStatusEffect = null;
            shared.m_attackStatusEffectChance = 1f;
            shared.m_projectileToolTip = true;
            // Only the first icon is tinted. When there is one, the whole icon array is replaced
            // with a single tinted sprite; when there is none, the original icons are left in
            // place.
            Sprite vanillaIcon = shared.m_icons != null && shared.m_icons.Length != 0
                ? shared.m_icons[0] : null;
            Color themeColor = ThemeColor(definition.Theme);
            if (vanillaIcon)
                shared.m_icons = new[] { VfxStyler.CreateTintedIcon(vanillaIcon, themeColor) };
            VfxFactory.StyleStaff(item.ItemPrefab, definition.Theme);
            ItemManager.Instance.AddItem(item);
            return item;
        }

        /// <summary>
        /// Turns the cloned splinter into a terminal ball: every spawn-on-hit, spawn-on-TTL,
        /// random-spawn and item-respawn path is switched off, so the ball can never create further
        /// projectiles. AuditCustomContent later re-checks m_spawnOnHit and m_spawnOnTtl. Each
        /// theme then adds its own behaviour component.
        /// </summary>
        private static void ConfigureSecondary(GameObject secondary, ElementTheme theme)
        {
            Projectile projectile = RequireComponent<Projectile>(secondary);
            projectile.m_spawnOnHit = null;
            projectile.m_spawnOnTtl = false;
            projectile.m_spawnCount = 0;
            projectile.m_randomSpawnOnHit.Clear();
            projectile.m_randomSpawnOnHitCount = 0;
            projectile.m_respawnItemOnHit = false;
            projectile.m_projectilesInheritHitData = false;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_hitEffects = VfxFactory.GetHitEffects(theme);
            switch (theme)
            {
                case ElementTheme.Lightning:
                    // The lightning ball lives twice as long as the vanilla splinter, so a vanilla
                    // ttl of 2 s would become 4 s. A zero, negative, NaN or infinite ttl cannot be
                    // doubled into a usable lifetime, so registration stops instead.
                    float baseLifetime = projectile.m_ttl * 2f;
                    if (baseLifetime <= 0f || float.IsNaN(baseLifetime) ||
                        float.IsInfinity(baseLifetime))
                        throw new InvalidOperationException(
                            "The vanilla fracture ball has no finite positive lifetime to extend.");
                    projectile.m_ttl = baseLifetime;
                    secondary.AddComponent<LightningBallBehaviour>();
                    break;
                case ElementTheme.Poison: secondary.AddComponent<PoisonBallBehaviour>(); break;
                // Bounce and stick-after-hit are all disabled, so the blood ball does not bounce
                // or remain stuck after its first hit.
                case ElementTheme.Blood:
                    projectile.m_bounce = false;
                    projectile.m_bounceOnWater = false;
                    projectile.m_onlyStopOnTerrain = false;
                    projectile.m_stayAfterHitStatic = false;
                    projectile.m_stayAfterHitDynamic = false;
                    secondary.AddComponent<BloodBallBehaviour>();
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(theme), theme, null);
            }
            VfxFactory.StyleProjectile(secondary, theme, true);
        }

        /// <summary>
        /// Replaces both damage structs as whole values, which is why callers must fill in every
        /// damage type they want to keep.
        /// </summary>
        private static void SetDamage(ItemDrop.ItemData.SharedData shared,
            HitData.DamageTypes baseDamage, HitData.DamageTypes perLevel)
        {
            shared.m_damages = baseDamage;
            shared.m_damagesPerLevel = perLevel;
        }

        /// <summary>
        /// This list covers the clone sources, the VFX and effect prefabs, and the recipe
        /// ingredients. Any name that is absent makes RequiredPrefab throw before any cloning has
        /// happened.
        /// </summary>
        private static void ValidateVanillaDependencies()
        {
            string[] required =
            {
                VanillaStaff, VanillaPrimary, VanillaSecondary, "StaffLightning",
                "fx_chainlightning_hit", "fx_chainlightning_spread", "fx_clusterbombstaff_hit",
                "poisoncloud", "vfx_Poison", "projectile_splitner_lightning",
                "GemstoneBlue", "GemstoneGreen", "GemstoneRed", "FlametalNew"
            };
            foreach (string name in required) RequiredPrefab(name);
        }

        /// <summary>
        /// Runs after registration to re-check the finished prefabs. Each ball must carry its
        /// behaviour and spawn nothing on hit or on TTL. The shrapnel must spawn nothing and must
        /// not carry BloodBallBehaviour, or its hits could cascade into more explosions. Both
        /// temporary network effects must have a ZNetView.
        /// </summary>
        private static void AuditCustomContent()
        {
            AssertBall<LightningBallBehaviour>("SOF_StaffFracturingIolite_Ball");
            AssertBall<PoisonBallBehaviour>("SOF_StaffFracturingJade_Ball");
            AssertBall<BloodBallBehaviour>("SOF_StaffFracturingBloodstone_Ball");
            Projectile shrapnel = RequireComponent<Projectile>(BloodShrapnelPrefab);
            if (shrapnel.m_spawnOnHit || shrapnel.m_spawnOnTtl || shrapnel.m_respawnItemOnHit ||
                shrapnel.GetComponent<BloodBallBehaviour>())
                throw new InvalidOperationException("Blood shrapnel recursion guard audit failed.");
            if (!VfxFactory.LightningArcPrefab.GetComponent<ZNetView>() ||
                !PoisonZonePrefab.GetComponent<ZNetView>())
                throw new InvalidOperationException("Network VFX audit failed: a temporary effect lacks ZNetView.");
        }

        /// <summary>
        /// Looks the prefab up by name again rather than using the clone reference, so it checks
        /// what is actually registered under that name.
        /// </summary>
        private static void AssertBall<T>(string prefabName) where T : Component
        {
            GameObject prefab = RequiredPrefab(prefabName);
            Projectile projectile = RequireComponent<Projectile>(prefab);
            if (!prefab.GetComponent<T>() || projectile.m_spawnOnHit || projectile.m_spawnOnTtl)
                throw new InvalidOperationException("Fracture-ball audit failed for '" + prefabName + "'.");
        }

        /// <summary>
        /// A failed clone is turned into an exception that names both the clone and its source.
        /// </summary>
        private static GameObject CloneRequired(string name, string baseName)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (!clone) throw new InvalidOperationException("Could not clone '" + baseName + "' as '" + name + "'.");
            return clone;
        }

        private static GameObject RequiredPrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab) throw new InvalidOperationException("Required prefab '" + name +
                "' was not found in the current Valheim build.");
            return prefab;
        }

        private static T RequireComponent<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            if (!component)
                throw new InvalidOperationException("Prefab '" + gameObject.name + "' lacks required component " +
                    typeof(T).Name + ".");
            return component;
        }
        /// <summary>
        /// Any value that is not Lightning or Poison falls through to the blood colour, whereas
        /// ConfigureSecondary throws on an unknown theme.
        /// </summary>
        private static Color ThemeColor(ElementTheme theme)
        {
            switch (theme)
            {
                case ElementTheme.Lightning: return VfxStyler.Lightning;
                case ElementTheme.Poison: return VfxStyler.Poison;
                default: return VfxStyler.Blood;
            }
        }

        /// <summary>
        /// Holds the vanilla staff's shared-data reference together with copies of its name, blunt
        /// and fire damage and its attack projectile. It also holds the vanilla primary
        /// projectile's spawn target and spawn count. AssertUnchanged compares references for
        /// identity, and it compares floats with Mathf.Approximately so that tiny rounding
        /// differences do not fail the audit.
        /// </summary>
        private readonly struct VanillaSnapshot
        {
            private readonly ItemDrop.ItemData.SharedData shared;
            private readonly string name;
            private readonly float blunt, fire;
            private readonly GameObject attackProjectile, spawnedSecondary;
            private readonly int spawnCount;

            private VanillaSnapshot(ItemDrop.ItemData.SharedData shared, string name, float blunt,
                float fire, GameObject attackProjectile, GameObject spawnedSecondary, int spawnCount)
            {
                this.shared = shared; this.name = name; this.blunt = blunt; this.fire = fire;
                this.attackProjectile = attackProjectile; this.spawnedSecondary = spawnedSecondary;
                this.spawnCount = spawnCount;
            }

            internal static VanillaSnapshot Capture()
            {
                ItemDrop vanilla = RequireComponent<ItemDrop>(RequiredPrefab(VanillaStaff));
                Projectile primary = RequireComponent<Projectile>(RequiredPrefab(VanillaPrimary));
                return new VanillaSnapshot(vanilla.m_itemData.m_shared, vanilla.m_itemData.m_shared.m_name,
                    vanilla.m_itemData.m_shared.m_damages.m_blunt, vanilla.m_itemData.m_shared.m_damages.m_fire,
                    vanilla.m_itemData.m_shared.m_attack.m_attackProjectile,
                    primary.m_spawnOnHit, primary.m_spawnCount);
            }

            internal void AssertUnchanged()
            {
                ItemDrop vanilla = RequireComponent<ItemDrop>(RequiredPrefab(VanillaStaff));
                Projectile primary = RequireComponent<Projectile>(RequiredPrefab(VanillaPrimary));
                ItemDrop.ItemData.SharedData current = vanilla.m_itemData.m_shared;
                if (!ReferenceEquals(shared, current) || current.m_name != name ||
                    !Mathf.Approximately(current.m_damages.m_blunt, blunt) ||
                    !Mathf.Approximately(current.m_damages.m_fire, fire) ||
                    current.m_attack.m_attackProjectile != attackProjectile ||
                    primary.m_spawnOnHit != spawnedSecondary || primary.m_spawnCount != spawnCount)
                    throw new InvalidOperationException("The vanilla Staff of Fracturing mutation audit failed.");
            }
        }

        /// <summary>
        /// An immutable bundle of the prefab names, localization tokens, gem ingredient and theme
        /// that CreateVariant needs for one staff.
        /// </summary>
        private sealed class VariantDefinition
        {
            internal VariantDefinition(string itemPrefabName, string primaryPrefabName, string secondaryPrefabName,
                string nameToken, string descriptionToken, string gemPrefabName, ElementTheme theme)
            {
                ItemPrefabName = itemPrefabName; PrimaryPrefabName = primaryPrefabName;
                SecondaryPrefabName = secondaryPrefabName; NameToken = nameToken;
                DescriptionToken = descriptionToken; GemPrefabName = gemPrefabName; Theme = theme;
            }

            internal string ItemPrefabName { get; }
            internal string PrimaryPrefabName { get; }
            internal string SecondaryPrefabName { get; }
            internal string NameToken { get; }
            internal string DescriptionToken { get; }
            internal string GemPrefabName { get; }
            internal ElementTheme Theme { get; }
        }
    }
}
