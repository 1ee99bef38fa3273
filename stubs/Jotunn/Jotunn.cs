// Stand-in for Jotunn, the modding library: prefab, item and localization managers, the custom
// entity and config types the mod builds, texture duplication, its logger and config extension.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
        public static void LogWarning(object data) => Log.LogWarning(data);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        /// <summary>Host: raised once the game's ZNetScene is up.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject own) && own) return own;
            return ZNetScene.instance ? ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && p.name == name) : null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            if (!m_holder)
            {
                m_holder = new GameObject("JotunnPrefabs");
                m_holder.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, m_holder.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            // A prefab added under a name already in use replaces the earlier one here; Jotunn
            // warns and keeps the first.
            m_prefabs[customPrefab.Prefab.name] = customPrefab.Prefab;
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(customPrefab.Prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly Dictionary<string, CustomItem> m_items = new Dictionary<string, CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            // Always true here, and an item under a name already in use replaces the earlier one;
            // Jotunn refuses duplicate and invalid items and returns false.
            m_items[customItem.ItemPrefab.name] = customItem;
            return true;
        }

        /// <summary>Host: the item registered under that prefab name.</summary>
        public CustomItem GetItem(string name) => m_items.TryGetValue(name, out CustomItem item) ? item : null;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;

        /// <summary>Host: the English text of a "$token", or the token itself when none is known.</summary>
        public string TryTranslate(string word) =>
            m_localization.Translations.TryGetValue(("English", word.TrimStart('$')), out string text) ? text : word;
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored in this stub; in Jotunn it makes the manager resolve the
        /// prefab's mock references.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            // Only the name and description are copied from the config here; Jotunn applies the
            // config's other shared-data settings as well and builds a recipe from the
            // requirements.
            if (ItemDrop)
            {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
                ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            }
            Recipe = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>Host: the crafting recipe, as the config gave it.</summary>
        public ItemConfig Recipe { get; }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<(string, string), string> Translations = new Dictionary<(string, string), string>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            foreach (var pair in tokenValue) Translations[(language, pair.Key)] = pair.Value;
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string GaldrTable = "piece_magetable";
    }

    public class RequirementConfig
    {
        /// <summary>
        /// recover is dropped in this stub; Jotunn keeps it as the requirement's Recover flag.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; }
        public int Amount { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds with the description and range; ordering and sync flags have no effect here.</summary>
        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced, bool sectionOrder, bool settingOrder, AcceptableValueBase acceptableValues,
            object customDrawer, object configAttributes) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }
    public enum AdminOnlyStrictness { IfOnServer }

    /// <summary>A declaration only: no peer handshake exists here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }

    /// <summary>A declaration only: no config is synchronised here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SynchronizationMode : Attribute
    {
        public SynchronizationMode(AdminOnlyStrictness strictness) { }
    }

    public static class AssetUtils
    {
        public static Texture2D DuplicateTexture(Texture2D texture)
        {
            var copy = new Texture2D(texture.width, texture.height) { name = texture.name };
            copy.SetPixels(texture.GetPixels());
            return copy;
        }

        public static Texture2D DuplicateTexture(Sprite sprite)
        {
            Rect rect = sprite.rect;
            Color[] source = sprite.texture.GetPixels();
            var copy = new Texture2D((int)rect.width, (int)rect.height) { name = sprite.texture.name };
            var pixels = new Color[copy.width * copy.height];
            for (int y = 0; y < copy.height; y++)
                for (int x = 0; x < copy.width; x++)
                    pixels[y * copy.width + x] = source[((int)rect.y + y) * sprite.texture.width + (int)rect.x + x];
            copy.SetPixels(pixels);
            return copy;
        }
    }
}
