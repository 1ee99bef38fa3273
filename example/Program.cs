// Plays the host's part: the game's ZNetScene, BepInEx loading the plugin, Jotunn announcing the
// vanilla prefabs, then a player firing each staff at a small pack of enemies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using StaffsOfFracturing.Plugin;
using UnityEngine;
using UnityEngine.Rendering;

internal static class Program
{
    /// <summary>
    /// Prefab names the run looks up; one the plugin never registered prints "not registered" and
    /// is skipped. The array order also sets each staff's lane through Array.IndexOf below.
    /// </summary>
    private static readonly string[] Staffs = { "SOF_StaffFracturingIolite", "SOF_StaffFracturingJade", "SOF_StaffFracturingBloodstone" };

    private static void Main()
    {
        // Invariant culture for this thread and for later ones, so formatted numbers such as the
        // "0.##" damage values use a dot whatever the machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // A client, not a headless server: styling, icons and staff-head cosmetics are built.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        // The order is scene, then plugin, then the prefab event. An event raised before
        // LoadPlugin reaches no handler that the plugin attaches while loading. The Jotunn prefab
        // lookups search ZNetScene.instance only when a scene exists.
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        Chainloader.LoadPlugin(typeof(StaffsOfFracturingPlugin));
        PrefabManager.InvokeOnVanillaPrefabsAvailable();

        foreach (string name in Staffs)
        {
            CustomItem item = ItemManager.Instance.GetItem(name);
            if (item == null)
            {
                Console.WriteLine(name + ": not registered");
                continue;
            }
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Console.WriteLine();
            Console.WriteLine($"{LocalizationManager.Instance.TryTranslate(shared.m_name)} ({name})");
            Console.WriteLine($"  {LocalizationManager.Instance.TryTranslate(shared.m_description)}");
            // Each requirement prints as amount, item and extra per level, for example "3 X
            // (+1/level)".
            Console.WriteLine($"  recipe: {item.Recipe.CraftingStation}, station level {item.Recipe.MinStationLevel}: " +
                string.Join(", ", item.Recipe.Requirements.Select(r => $"{r.Amount} {r.Item} (+{r.AmountPerLevel}/level)")));
            Console.WriteLine($"  damage: {Damage(shared.m_damages)}; per level {Damage(shared.m_damagesPerLevel)}");
            // Reports the first icon's texture name, or "none" for an empty icon array. The head
            // check relies on a missing child making Transform.Find's result test false.
            Console.WriteLine($"  icon: {(shared.m_icons.Length > 0 ? shared.m_icons[0].texture.name : "none")}; " +
                $"head root: {(item.ItemPrefab.transform.Find("attach/SOF_StaffHeadVfx") ? "SOF_StaffHeadVfx" : "missing")}");
        }

        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = new Vector3(0f, 1f, 0f);
        foreach (string name in Staffs)
        {
            CustomItem item = ItemManager.Instance.GetItem(name);
            if (item == null) continue;
            // Each staff gets its own pack, 12 m ahead of the player, around the point it aims at.
            float side = Array.IndexOf(Staffs, name) * 30f;
            // For the second staff, at index 1, side is 30, so its pack centres on (30, 0, 12).
            var target = new Vector3(side, 0f, 12f);
            var enemies = new List<Character>();
            // Three enemies stand within about 1.2 m of the target point across the ground. The
            // fourth, offset by 3 and 2, is about 3.6 m away.
            foreach (Vector3 offset in new[] { new Vector3(0f, 1f, 1.2f), new Vector3(1.2f, 1f, 0f), new Vector3(-0.8f, 1f, -0.8f), new Vector3(3f, 1f, 2f) })
            {
                var enemy = new GameObject("Greyling").AddComponent<Character>();
                enemy.transform.position = target + offset;
                enemy.m_health = 1000f;
                enemies.Add(enemy);
            }
            player.transform.position = new Vector3(side, 1f, 0f);
            // Aim runs from one metre ahead of the player to the target. With the player at (30,
            // 1, 0), this is (30, 0, 12) minus (30, 1, 1), which is (0, -1, 11).
            player.Fire(item.ItemDrop.m_itemData, target - (player.transform.position + Vector3.forward));

            // Instance IDs go into sets, so an object seen on many frames counts once. An object
            // counts even if it is gone by the end.
            var arcs = new HashSet<int>();
            var zones = new HashSet<int>();
            var shrapnel = new HashSet<int>();
            // 400 steps of 0.02 s observe 8 s of simulated time.
            for (int frame = 0; frame < 400; frame++)
            {
                EngineLoop.Step(0.02f);
                // Every transform is scanned each step. Instantiate names copies with a "(Clone)"
                // suffix, and the name matches below depend on it.
                foreach (GameObject spawned in UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject))
                {
                    if (spawned.name == "SOF_LightningArc(Clone)") arcs.Add(spawned.GetInstanceID());
                    if (spawned.name == "SOF_PoisonZone(Clone)") zones.Add(spawned.GetInstanceID());
                    if (spawned.name == "SOF_BloodShrapnel(Clone)") shrapnel.Add(spawned.GetInstanceID());
                }
            }

            Console.WriteLine();
            Console.WriteLine($"{LocalizationManager.Instance.TryTranslate(item.ItemDrop.m_itemData.m_shared.m_name)} fired:");
            for (int i = 0; i < enemies.Count; i++)
            {
                Character enemy = enemies[i];
                // Only these five damage types are summed; any other type in a hit is left out of
                // the report.
                var taken = new HitData.DamageTypes();
                foreach (HitData hit in enemy.m_hits)
                {
                    taken.m_blunt += hit.m_damage.m_blunt;
                    taken.m_pierce += hit.m_damage.m_pierce;
                    taken.m_fire += hit.m_damage.m_fire;
                    taken.m_lightning += hit.m_damage.m_lightning;
                    taken.m_poison += hit.m_damage.m_poison;
                }
                bool immobilized = enemy.GetSEMan().HaveStatusEffect("Immobilized".GetStableHashCode());
                Console.WriteLine($"  enemy {i + 1}: {enemy.m_hits.Count} hits, {Damage(taken)}" +
                    (immobilized ? ", Immobilized" : string.Empty));
            }
            Console.WriteLine($"  spawned: {arcs.Count} arcs, {zones.Count} poison zones, {shrapnel.Count} shrapnel");
            // Unity defers Destroy to the end of a frame, so one more step removes this pack
            // before the next staff's pack is built.
            foreach (Character enemy in enemies) UnityEngine.Object.Destroy(enemy.gameObject);
            EngineLoop.Step(0.02f);
        }
    }

    /// <summary>
    /// Lists, in fixed order, each type whose value is above zero, with at most two decimals. For
    /// example, 12.5 blunt and 0 pierce give "blunt 12.5", and all zeros give "none".
    /// </summary>
    private static string Damage(HitData.DamageTypes damage)
    {
        var parts = new List<string>();
        void Add(string type, float value) { if (value > 0f) parts.Add($"{type} {value:0.##}"); }
        Add("blunt", damage.m_blunt);
        Add("pierce", damage.m_pierce);
        Add("fire", damage.m_fire);
        Add("lightning", damage.m_lightning);
        Add("poison", damage.m_poison);
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }
}
