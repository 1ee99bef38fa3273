/*
 * Builds a fresh test world on each call and loads the plugin through BepInEx's Chainloader.
 * Helpers then fetch the registered staffs, spawn sturdy characters, launch fracture balls and
 * find live clones. Start must run first, because every helper reads the items and prefabs it
 * registers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using StaffsOfFracturing.Items;
using StaffsOfFracturing.Plugin;
using UnityEngine;
using UnityEngine.Rendering;

namespace StaffsOfFracturing.Tests;

/// <summary>Starts the game stand-in and loads the plugin the way the example host does.</summary>
internal static class World
{
    internal static StaffsOfFracturingPlugin Start(string config = null, GraphicsDeviceType device = GraphicsDeviceType.Null,
        Action beforeRegistration = null)
    {
        EngineLoop.Reset();
        ForgetRegistration();
        // Each world gets its own temporary directory with a BepInEx/config folder, which becomes
        // the working directory, so a config written here is the one the plugin loads and no
        // setting carries over between tests.
        string directory = Path.Combine(Path.GetTempPath(), "sof-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(directory, "BepInEx", "config"));
        Directory.SetCurrentDirectory(directory);
        if (config != null) File.WriteAllText(Path.Combine(directory, "BepInEx", "config", StaffsOfFracturingPlugin.ModGuid + ".cfg"), config);
        // Set before the plugin loads so the device check sees it; the Null default is the case in
        // which no tinting happens.
        SystemInfo.graphicsDeviceType = device;
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        var plugin = (StaffsOfFracturingPlugin)Chainloader.LoadPlugin(typeof(StaffsOfFracturingPlugin));
        // Runs after plugin load but before the prefabs event, which is the only point where a
        // test can change or remove vanilla prefabs before the mod clones or looks them up.
        beforeRegistration?.Invoke();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        return plugin;
    }

    // Registration runs once per process in the game; each test world registers anew.
    internal static void ForgetRegistration() =>
        typeof(ContentRegistry).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

    internal static ItemDrop.ItemData Staff(string gem, int quality = 1)
    {
        ItemDrop.ItemData weapon = ItemManager.Instance.GetItem("SOF_StaffFracturing" + gem).ItemDrop.m_itemData;
        // Quality is written onto the registered item's own ItemData, so it stays in effect for
        // later calls in the same world until set again.
        weapon.m_quality = quality;
        return weapon;
    }

    internal static T Spawn<T>(string name, Vector3 position) where T : Character
    {
        var character = new GameObject(name).AddComponent<T>();
        character.transform.position = position;
        // High health keeps targets alive through every hit a test deals.
        character.m_health = 10000f;
        return character;
    }

    /// <summary>A fracture ball of the staff, set up by its owner as the staff's own shot sets it up.</summary>
    internal static Projectile Ball(string gem, Player owner, Vector3 position, Vector3 velocity, int quality = 1, bool floating = false)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab("SOF_StaffFracturing" + gem + "_Ball");
        var ball = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Projectile>();
        // Without gravity a ball keeps its given velocity, or stays in place when that velocity is
        // zero.
        if (floating) ball.m_gravity = 0f;
        ball.Setup(owner, velocity, 0f, new HitData(), Staff(gem, quality), null);
        return ball;
    }

    /// <summary>
    /// Instantiated copies carry the (Clone) suffix, so a prefab with the same base name is not
    /// counted.
    /// </summary>
    internal static GameObject[] Live(string prefabName) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(go => go.name == prefabName + "(Clone)").ToArray();
}
