// Stand-in for the modding library Jotunn: custom items with their recipes, prefabs, asset bundles
// from resources, and the events it raises (vanilla prefabs available, configuration synchronized).
// The host raises the events through the Raise methods, as the library does when the game is ready.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        public static void LogMessage(object data) => s_log.LogMessage(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, while Jotunn keeps them and compares mod
        /// versions with the peers that connect.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
        }
    }

    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().Single(r => r.EndsWith(bundleName, StringComparison.Ordinal));
            using (var stream = resourceAssembly.GetManifestResourceStream(resource))
            {
                return AssetBundle.LoadFromStream(stream);
            }
        }
    }

    public static class PrefabExtension
    {
        /// <summary>
        /// Jotunn swaps placeholder references in a prefab for the game's objects; the blank
        /// placeholder bundle holds none, so nothing changes here.
        /// </summary>
        public static void FixReferences(GameObject gameObject, bool recursive)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;

        public RequirementConfig(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    public class ItemConfig
    {
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public ItemConfig ItemConfig;

        /// <summary>
        /// The fixReference argument is ignored here, while Jotunn fixes the prefab's references
        /// when it is true.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = itemPrefab;
            ItemConfig = itemConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public void AddPrefab(GameObject prefab)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization;
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static void RaiseConfigurationSynchronized(bool initial)
        {
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
        }
    }

    /// <summary>
    /// Custom items go into the prefab list and into each item database, the current one and every
    /// one that awakes later, each with a recipe named Recipe_ and the item's name.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager s_instance;
        private readonly List<CustomItem> m_items = new List<CustomItem>();
        private readonly List<Recipe> m_recipes = new List<Recipe>();

        public static ItemManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new ItemManager();
                    new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), new HarmonyMethod(typeof(ItemManager), nameof(RegisterItems)));
                }
                return s_instance;
            }
        }

        public void AddItem(CustomItem item)
        {
            m_items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance) Register(ObjectDB.instance, item);
        }

        public CustomItem GetItem(string name) => m_items.FirstOrDefault(i => i.ItemPrefab.name == name);

        /// <summary>
        /// Only the recipes this manager made are known to it, not those put in the database by
        /// others.
        /// </summary>
        public Recipe GetRecipe(string name) => m_recipes.FirstOrDefault(r => r.name == name);

        public void RemoveRecipe(string name)
        {
            Recipe recipe = GetRecipe(name);
            m_recipes.Remove(recipe);
            ObjectDB.instance.m_recipes.Remove(recipe);
        }

        private static void RegisterItems(ObjectDB __instance)
        {
            s_instance.m_items.ForEach(item => Register(__instance, item));
        }

        private static void Register(ObjectDB db, CustomItem item)
        {
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            ItemConfig config = item.ItemConfig;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            recipe.m_craftingStation = ZNetScene.instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_repairStation = ZNetScene.instance.GetPrefab(config.RepairStation)?.GetComponent<CraftingStation>();
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = config.Requirements
                .Select(r => new Piece.Requirement { m_resItem = db.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount })
                .Where(r => r.m_resItem != null).ToArray();
            db.m_recipes.RemoveAll(r => r.name == recipe.name);
            db.m_recipes.Add(recipe);
            s_instance.m_recipes.RemoveAll(r => r.name == recipe.name);
            s_instance.m_recipes.Add(recipe);
        }
    }
}
