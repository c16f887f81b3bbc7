/*
 * Drives the plug-in through one scripted session and prints each result to the console.
 * World.Load comes first, and Frames.Run is called after every step, so each swing's result is
 * read only after more frames have run. The boar is checked after a 3-second run, and the release
 * after a 60-second wait plus 2 more. Before that it lists each recipe with its ingredients,
 * station and durability. ShowStone runs once on the empty stone and once after the capture, so
 * the two tooltips and badge states can be compared.
 */
using System.Linq;
using UnityEngine;
using static System.Console;

namespace Example
{
    /// <summary>
    /// Loads the plug-in as the game would, catches a tamed boar into a stone and releases it again.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            World.Load();
            Frames.Run(2f);
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                ItemDrop.ItemData item = recipe.m_item.m_itemData;
                WriteLine(recipe.name + ": " + Localization.instance.Localize(item.m_shared.m_name)
                    + " from " + string.Join(", ", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name))
                    + " at " + recipe.m_craftingStation.name + " level " + recipe.m_minStationLevel
                    + ", durability " + item.m_shared.m_maxDurability);
            }

            Character boar = World.SpawnTamed(World.CreaturePrefab("Boar"), "Snout", 2);
            // SetHealth clamps to the boar's maximum health before storing it in the ZDO, so 40 is
            // kept only if that maximum is at least 40.
            boar.SetHealth(40f);
            ItemDrop.ItemData stone = World.GiveStone("PalStoneHeal");
            ShowStone("Empty stone", stone);

            WriteLine("\nSwing at the tamed boar: " + World.Swing());
            Frames.Run(3f);
            // The cast uses Unity's object-to-bool conversion, which gives false once the
            // GameObject has been destroyed.
            WriteLine("Boar still in the world: " + (bool)boar);
            WriteLine("Stored: " + string.Join(", ", stone.m_customData.Select(kv => kv.Key + "=" + kv.Value)));
            ShowStone("Full stone", stone);

            Frames.Run(60f);
            WriteLine("\nSwing again, a minute later: " + World.Swing());
            Frames.Run(2f);
            // The creature is matched by its m_name, not by the object name, and First throws if
            // no Boar is left in the scene.
            Character released = Object.FindObjectsOfType<Character>().First(c => c.m_name == "Boar");
            WriteLine("Released: tamed " + released.IsTamed() + ", level " + released.GetLevel()
                + ", name " + released.GetComponent<Tameable>().GetText() + ", health " + released.GetHealth()
                + ", scale " + released.transform.localScale + ", buffs " + string.Join(", ", released.GetSEMan().m_statusEffects.Select(se => se.name)));
            // The dictionary indexer throws KeyNotFoundException if the stone holds no PP_Prefab
            // entry.
            WriteLine("Stone durability " + stone.m_durability + " of " + stone.GetMaxDurability() + ", stored prefab '" + stone.m_customData["PP_Prefab"] + "'");
        }

        /// <summary>
        /// The stone's tooltip as the game shows it, and whether its slots carry the empty badge.
        /// </summary>
        private static void ShowStone(string title, ItemDrop.ItemData stone)
        {
            WriteLine("\n" + title + " tooltip:\n" + Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(stone, stone.m_quality, false, 0f, -1, false)));
            var grid = new GameObject("InventoryGrid").AddComponent<InventoryGrid>();
            grid.m_inventory = World.Player.GetInventory();
            grid.UpdateGui(World.Player, null);
            var hotbar = new GameObject("HotkeyBar").AddComponent<HotkeyBar>();
            hotbar.UpdateIcons(World.Player);
            // 8 is passed as the grid width, the same as Inventory's default width, so the stone's
            // column and row select its element.
            WriteLine("Empty badge in the inventory slot: " + Badge(grid.GetElement(stone.m_gridPos.x, stone.m_gridPos.y, 8).transform)
                + ", in the hotbar: " + Badge(hotbar.m_elements[stone.m_gridPos.x].m_go.transform));
        }

        private static bool Badge(Transform slot)
        {
            // Find gives null when the slot has no child of that name, and that counts as no
            // badge.
            Transform badge = slot.Find("PP_CapturedBadge");
            return badge != null && badge.GetComponent<UnityEngine.UI.Image>().enabled;
        }
    }
}
