/*
 * Checks the plugin's lifecycle. The three gem staffs are registered as clones of the vanilla
 * cluster bomb staff, and a missing vanilla prefab fails registration before anything is added.
 * Destroying the plugin removes its Harmony patches and its prefab event subscription. Config
 * values are clamped and are applied at once to the registered staffs.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using StaffsOfFracturing.Blood;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.Lightning;
using StaffsOfFracturing.Plugin;
using StaffsOfFracturing.Poison;
using UnityEngine;
using Xunit;

namespace StaffsOfFracturing.Tests;

public class PluginTests
{
    [Fact]
    public void StartRegistersTheThreeStaffsAndLeavesTheVanillaStaffAlone()
    {
        World.Start();
        var expected = new (string Gem, string Name, string Stone, Type Behaviour)[]
        {
            ("Iolite", "Iolite Staff of Fracturing", "GemstoneBlue", typeof(LightningBallBehaviour)),
            ("Jade", "Jade Staff of Fracturing", "GemstoneGreen", typeof(PoisonBallBehaviour)),
            ("Bloodstone", "Bloodstone Staff of Fracturing", "GemstoneRed", typeof(BloodBallBehaviour))
        };
        foreach (var staff in expected)
        {
            CustomItem item = ItemManager.Instance.GetItem("SOF_StaffFracturing" + staff.Gem);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Assert.Equal(staff.Name, LocalizationManager.Instance.TryTranslate(shared.m_name));
            Assert.Equal(CraftingStations.GaldrTable, item.Recipe.CraftingStation);
            Assert.Equal(2, item.Recipe.MinStationLevel);
            // Each upgrade level needs 5 more FlametalNew and one more gemstone, but no further
            // vanilla staff.
            Assert.Equal(new[] { ("StaffClusterbomb", 1, 0), ("FlametalNew", 5, 5), (staff.Stone, 1, 1) },
                item.Recipe.Requirements.Select(r => (r.Item, r.Amount, r.AmountPerLevel)));
            // Each staff fires its own _Projectile prefab, which spawns that gem's _Ball on hit,
            // with the gem's behaviour attached.
            GameObject primary = shared.m_attack.m_attackProjectile;
            Assert.Equal("SOF_StaffFracturing" + staff.Gem + "_Projectile", primary.name);
            GameObject ball = primary.GetComponent<Projectile>().m_spawnOnHit;
            Assert.Equal("SOF_StaffFracturing" + staff.Gem + "_Ball", ball.name);
            Assert.NotNull(ball.GetComponent(staff.Behaviour));
        }
        // The vanilla staff still fires the vanilla projectile and splinter and keeps its 20
        // blunt, so the mod cloned it instead of editing it.
        ItemDrop.ItemData.SharedData vanilla = PrefabManager.Instance.GetPrefab("StaffClusterbomb").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("staff_clusterbombstaff_projectile", vanilla.m_attack.m_attackProjectile.name);
        Assert.Equal("staff_clusterbombstaff_splinter_projectile", vanilla.m_attack.m_attackProjectile.GetComponent<Projectile>().m_spawnOnHit.name);
        Assert.Equal(20f, vanilla.m_damages.m_blunt);
    }

    [Fact]
    public void AMissingVanillaPrefabFailsRegistrationBeforeAnythingIsAddedAndIsLogged()
    {
        var log = new StringWriter();
        // Console output is captured to read the plugin's log, and the finally block restores it
        // even if Start throws.
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            // Removing vfx_Poison between plugin load and the prefabs event makes one lookup fail;
            // afterwards no SOF_ prefab may be in the scene.
            World.Start(beforeRegistration: () => ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "vfx_Poison"));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Content registration failed", log.ToString());
        Assert.Contains("vfx_Poison", log.ToString());
        Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p.name.StartsWith("SOF_"));
    }

    [Fact]
    public void DestroyingThePluginUnsubscribesAndUnpatches()
    {
        StaffsOfFracturingPlugin plugin = World.Start();
        Assert.True(Harmony.HasAnyPatches(StaffsOfFracturingPlugin.ModGuid));
        // DestroyImmediate runs the plugin's teardown at once, so the patches can be checked on
        // the next line.
        UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        Assert.False(Harmony.HasAnyPatches(StaffsOfFracturingPlugin.ModGuid));
        int before = ZNetScene.instance.m_prefabs.Count;
        // With the once-only flag cleared, only the dropped subscription can stop a second
        // registration when the event is raised again.
        World.ForgetRegistration();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        Assert.Equal(before, ZNetScene.instance.m_prefabs.Count);
    }

    [Fact]
    public void ConfigIsClampedAndBalanceChangesRewriteTheStaffDamage()
    {
        // The config file is written before load: 500 is clamped to 80 and 0 shrapnel to 1; values
        // set later in code are clamped too, so 7 becomes 1.
        World.Start("[Lightning]\nLightningDamage = 500\n[Blood]\nShrapnelCount = 0\n");
        Assert.Equal(80f, ModConfig.LightningDamage.Value);
        Assert.Equal(1, ModConfig.ShrapnelCount.Value);
        ModConfig.BallChainChance.Value = 7f;
        Assert.Equal(1f, ModConfig.BallChainChance.Value);

        ItemDrop.ItemData.SharedData iolite = World.Staff("Iolite").m_shared;
        // Per-level damage is a quarter of the base, so 80 gives 20 and 30 gives 7.5, and the
        // Iolite item already held is rewritten as soon as the setting changes.
        Assert.Equal((80f, 20f), (iolite.m_damages.m_lightning, iolite.m_damagesPerLevel.m_lightning));
        ModConfig.LightningDamage.Value = 30f;
        Assert.Equal((30f, 7.5f), (iolite.m_damages.m_lightning, iolite.m_damagesPerLevel.m_lightning));
        ModConfig.PoisonDamage.Value = 20f;
        ItemDrop.ItemData.SharedData jade = World.Staff("Jade").m_shared;
        Assert.Equal((20f, 5f, 8f), (jade.m_damages.m_poison, jade.m_damagesPerLevel.m_poison, jade.m_damages.m_blunt));
        ModConfig.BloodExplosionBluntDamage.Value = 40f;
        ItemDrop.ItemData.SharedData blood = World.Staff("Bloodstone").m_shared;
        Assert.Equal((40f, 10f), (blood.m_damages.m_blunt, blood.m_damagesPerLevel.m_blunt));
    }
}
