/*
 * Declares the mod's balance settings as BepInEx config entries in three sections, Lightning,
 * Poison and Blood, and clamps each one to a range with AcceptableValueRange. Bind must run before
 * anything reads these properties, because they stay null until it does. After binding, a change
 * to any of the four damage entries that are stored on the staff items calls
 * ContentRegistry.RefreshDisplayedDamage, so the items' damage values follow the config. Entries
 * without that subscription are not pushed anywhere, and code that needs them reads .Value when it
 * uses them.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
namespace StaffsOfFracturing.Configuration
{
    internal static class ModConfig
    {
        /// <summary>
        /// Every property here is assigned only inside Bind, because the setters are private, so
        /// each one reads as null until Bind has run.
        /// </summary>
        internal static ConfigEntry<float> EnemyChainChance { get; private set; }
        internal static ConfigEntry<float> BallChainChance { get; private set; }
        internal static ConfigEntry<float> LightningDamage { get; private set; }
        internal static ConfigEntry<float> ChainRange { get; private set; }
        internal static ConfigEntry<float> LightningWebDamage { get; private set; }
        internal static ConfigEntry<float> LightningWebHitCooldown { get; private set; }
        internal static ConfigEntry<float> PoisonExplosionRadius { get; private set; }
        internal static ConfigEntry<float> PoisonBluntDamage { get; private set; }
        internal static ConfigEntry<float> PoisonDamage { get; private set; }
        internal static ConfigEntry<float> PoisonDuration { get; private set; }
        internal static ConfigEntry<float> ImmobilizeChance { get; private set; }
        internal static ConfigEntry<float> ImmobilizeCheckInterval { get; private set; }
        internal static ConfigEntry<float> BloodExplosionRadius { get; private set; }
        internal static ConfigEntry<float> BloodExplosionBluntDamage { get; private set; }
        internal static ConfigEntry<int> ShrapnelCount { get; private set; }
        internal static ConfigEntry<float> ShrapnelPierceDamage { get; private set; }
        internal static ConfigEntry<float> ShrapnelVelocity { get; private set; }
        internal static ConfigEntry<float> ShrapnelSpeedMultiplier { get; private set; }
        internal static ConfigEntry<float> ShrapnelLifetime { get; private set; }

        /// <summary>
        /// Binds every entry with its default value and its allowed range, then hooks the
        /// tooltip-relevant damage entries. Call it once with the plugin's ConfigFile before any
        /// gameplay code reads a property.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Values between 0 and 1 are treated as probabilities, so 0.25 means one chance in
            // four.
            EnemyChainChance = Bind(config, "Lightning", "EnemyChainChance", 0.25f,
                "Independent chance that a lightning-ball enemy hit arcs once to the nearest other enemy.", 0f, 1f);
            BallChainChance = Bind(config, "Lightning", "BallChainChance", 0.25f,
                "Independent chance for each unordered pair of balls from one shot to form a web link.", 0f, 1f);
            LightningDamage = Bind(config, "Lightning", "LightningDamage", 18f,
                "Base lightning damage dealt by each fracture ball and a successful enemy chain.", 1f, 80f);
            // LightningWebCoordinator allows links up to ChainRange × 1.5, so the default of 8
            // permits web links of up to 12 m.
            ChainRange = Bind(config, "Lightning", "ChainRange", 8f,
                "Maximum enemy-chain range in metres; also bounds web-link length.", 2f, 20f);
            LightningWebDamage = Bind(config, "Lightning", "LightningWebDamage", 4f,
                "Lightning damage from intersecting a ball-to-ball web segment.", 0f, 30f);
            LightningWebHitCooldown = Bind(config, "Lightning", "LightningWebHitCooldown", 0.35f,
                "Minimum seconds before the same target may be damaged by another link from the shot.", 0.1f, 2f);
            PoisonExplosionRadius = Bind(config, "Poison", "ExplosionRadius", 3.5f,
                "Radius in metres of each Jade fracture-ball detonation and its lingering haze.", 1f, 6f);
            PoisonBluntDamage = Bind(config, "Poison", "BluntDamage", 8f,
                "Base blunt damage dealt by each Jade fracture-ball explosion.", 0f, 50f);
            PoisonDamage = Bind(config, "Poison", "PoisonDamage", 12f,
                "Base native poison damage applied by each Jade fracture-ball explosion.", 0f, 60f);
            PoisonDuration = Bind(config, "Poison", "PoisonDuration", 5f,
                "Lifetime in seconds of each poison-control area and its immobilization checks.", 1f, 12f);
            ImmobilizeChance = Bind(config, "Poison", "ImmobilizeChance", 0.2f,
                "Independent chance per affected enemy per check to apply Valheim's Immobilized effect.", 0f, 1f);
            ImmobilizeCheckInterval = Bind(config, "Poison", "ImmobilizeCheckInterval", 1f,
                "Seconds between per-enemy immobilization checks.", 0.25f, 3f);
            BloodExplosionRadius = Bind(config, "Blood", "ExplosionRadius", 2.25f,
                "Radius in metres of each Bloodstone fracture-ball blunt explosion.", 0.75f, 5f);
            BloodExplosionBluntDamage = Bind(config, "Blood", "ExplosionBluntDamage", 12f,
                "Base blunt damage dealt by each Bloodstone fracture-ball explosion.", 0f, 60f);
            // This entry is an int, so it bypasses the float-only helper below and calls
            // BindConfigInOrder directly with the same flags and a 1–8 range.
            ShrapnelCount = config.BindConfigInOrder("Blood", "ShrapnelCount", 5,
                "Number of non-recursive projectiles launched by each detonation.",
                true, true, true, new AcceptableValueRange<int>(1, 8), null, null);
            ShrapnelPierceDamage = Bind(config, "Blood", "ShrapnelPierceDamage", 7f,
                "Base pierce damage dealt by each shrapnel projectile.", 0f, 40f);
            ShrapnelVelocity = Bind(config, "Blood", "ShrapnelVelocity", 28f,
                "Base launch velocity of Bloodstone shrapnel in metres per second, before ShrapnelSpeedMultiplier.", 8f, 55f);
            ShrapnelSpeedMultiplier = Bind(config, "Blood", "ShrapnelSpeedMultiplier", 2f,
                "Multiplies ShrapnelVelocity: 1 keeps the original speed, 1.5 is 50% faster, and 2 is 100% faster. Projectile lifetime is unchanged.", 1f, 2f);
            ShrapnelLifetime = Bind(config, "Blood", "ShrapnelLifetime", 1.6f,
                "Lifetime of each shrapnel projectile in seconds.", 0.4f, 4f);
            // Only these four entries are subscribed because they are exactly the values
            // RefreshDisplayedDamage writes into the items' shared data. Adding a new item-stored
            // damage setting needs a matching subscription here.
            SubscribeBalanceRefresh(LightningDamage);
            SubscribeBalanceRefresh(PoisonBluntDamage);
            SubscribeBalanceRefresh(PoisonDamage);
            SubscribeBalanceRefresh(BloodExplosionBluntDamage);
        }

        /// <summary>
        /// Wraps BindConfigInOrder for float entries so every float setting gets the same flags and
        /// an inclusive minimum–maximum range. Each default passed in above lies inside its own
        /// range.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile config, string section, string key,
            float defaultValue, string description, float minimum, float maximum)
        {
            return config.BindConfigInOrder(section, key, defaultValue, description,
                true, true, true, new AcceptableValueRange<float>(minimum, maximum), null, null);
        }

        /// <summary>
        /// The handler ignores which entry changed, because RefreshDisplayedDamage re-reads all
        /// four values anyway. If a setting changes before ContentRegistry.RegisterAll has created
        /// the items, the refresh finds no items and does nothing.
        /// </summary>
        private static void SubscribeBalanceRefresh<T>(ConfigEntry<T> entry)
        {
            entry.SettingChanged += (_, __) =>
            {
                StaffsOfFracturing.Items.ContentRegistry.RefreshDisplayedDamage();
            };
        }
    }
}
