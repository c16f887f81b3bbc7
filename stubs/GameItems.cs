// Stand-in for the game's items (ItemDrop and its ItemData), inventories, the item database
// (ObjectDB), recipes and crafting stations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Models game items, where each ItemData holds per-copy state and points to a SharedData for its
/// item type; Clone copies the fields but gives the copy its own custom-data dictionary, so the
/// SharedData stays shared. Maximum durability grows with quality, for example 100 + (3 − 1) × 50 =
/// 200 at quality 3. Inventory puts an item in the first free grid cell, row by row. On Awake,
/// ObjectDB becomes the static instance and sets each item's drop prefab to its own prefab, which
/// DropItem instantiates.
/// </summary>
public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Puts a copy of the item into the world as its own object.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation, null).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public float m_lastAttackTime;
        public long m_crafterID;
        public string m_crafterName = "";

        public enum ItemType { None = 0, Tool = 19 }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_attachOverride;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public float m_movementModifier;
        }

        /// <summary>
        /// A copy that shares the item type's data but has its own custom data.
        /// </summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage() => Mathf.Clamp(m_durability / GetMaxDurability(), 0f, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showQuality = false)
        {
            var text = new StringBuilder(item.m_shared.m_description + "\n");
            if (item.m_shared.m_useDurability)
            {
                text.AppendFormat("\n$item_durability: <color=orange>{0}</color>", item.GetMaxDurability(qualityLevel));
            }
            return text.ToString();
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8;
    public int m_height = 4;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public void RemoveAll() => m_inventory.Clear();

    /// <summary>
    /// Puts the item in the first free slot, row by row.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int i = 0; i < m_width * m_height; i++)
        {
            var pos = new Vector2i(i % m_width, i / m_width);
            if (m_inventory.Any(other => other.m_gridPos.x == pos.x && other.m_gridPos.y == pos.y)) continue;
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        return false;
    }

    // Nothing here listens for inventory changes.
    public void Changed(bool quiet = false, bool saveToDisk = true)
    {
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_items.ForEach(item => item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public int m_level = 1;

    public int GetLevel() => m_level;
}
