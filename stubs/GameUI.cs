// Stand-in for the game's interface: messages, the console and log, the word filter, the
// translations, the inventory grid, the hotbar and the repair check of the inventory screen.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public string m_centerMessage = "";
    public List<string> m_msgQeue = new List<string>();

    public enum MessageType { TopLeft = 1, Center = 2 }

    public void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (type == MessageType.Center) m_centerMessage = text;
        else m_msgQeue.Add(text);
    }
}

public class Terminal : MonoBehaviour
{
    public List<string> m_chatBuffer = new List<string>();

    public void Print(string text)
    {
        m_chatBuffer.Add(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    public void Awake()
    {
        instance = this;
    }
}

public static class ZLog
{
    public static void Log(object o)
    {
        System.Console.WriteLine(o);
    }
}

public static class CensorShittyWords
{
    public static HashSet<string> m_censoredWords = new HashSet<string> { "arse", "bollocks" };

    /// <summary>
    /// Replaces each listed word by asterisks; fails only on no text.
    /// </summary>
    public static bool Filter(string input, out string output, out bool replacement)
    {
        output = input;
        replacement = false;
        if (input == null) return false;
        bool replaced = false;
        output = Regex.Replace(input, @"\w+", m =>
        {
            if (!m_censoredWords.Contains(m.Value.ToLowerInvariant())) return m.Value;
            replaced = true;
            return new string('*', m.Length);
        });
        replacement = replaced;
        return true;
    }
}

/// <summary>
/// Turns each $token into its text; a token with no text is left as it is.
/// </summary>
public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "item_crafter", "Crafter" },
        { "item_durability", "Durability" },
        { "item_repairlevel", "Repair level" },
        { "item_movement_modifier", "Movement" },
    };

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class InventoryElement : MonoBehaviour
{
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    /// <summary>
    /// Makes one element a slot the first time, as children of the grid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        while (m_elements.Count < m_inventory.m_width * m_inventory.m_height)
        {
            var slot = new GameObject("element");
            slot.transform.SetParent(transform, false);
            m_elements.Add(slot.AddComponent<InventoryElement>());
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }
}

/// <summary>
/// The hotbar shows the items of the first inventory row.
/// </summary>
public class HotkeyBar : MonoBehaviour
{
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public class ElementData
    {
        public GameObject m_go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        if (!player || player.IsDead())
        {
            m_items.Clear();
            return;
        }
        m_items = player.GetInventory().GetAllItems().Where(item => item.m_gridPos.y == 0).ToList();
        while (m_elements.Count < player.GetInventory().GetWidth())
        {
            var go = new GameObject("hotkey");
            go.transform.SetParent(transform, false);
            m_elements.Add(new ElementData { m_go = go });
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>
    /// An item is repaired at a station of its recipe's level; stations count up to level 4.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (!item.m_shared.m_canBeReparied || station == null || recipe == null) return false;
        return Mathf.Min(station.GetLevel(), 4) >= recipe.m_minStationLevel;
    }
}
