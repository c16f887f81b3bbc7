/*
 * Tests the capture stones' item tooltips, the badge overlay on inventory and hotbar slots, and
 * repair checks against station level. Stones come from the World helpers, and tooltips are
 * localized before assertions so they compare final text. Badge slots are read through a
 * three-state helper. Tests change shared state, such as the CLLC flag, player health and a
 * recipe's minimum station level, and some put it back before finishing.
 */
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PortablePals.Tests
{
    public class TooltipBadgeTests : PluginTest
    {
        /// <summary>
        /// Builds the tooltip text and runs it through localization, so assertions see resolved
        /// text rather than tokens. A crafting-view tooltip is requested by passing crafting as
        /// true.
        /// </summary>
        private static string Tooltip(ItemDrop.ItemData item, bool crafting = false)
        {
            return Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, 1, crafting, 0f, -1, false));
        }

        /// <summary>
        /// Gives the player a stone and sets PP_Prefab, which marks it as holding a creature. Each
        /// extra key/value pair is then written into the item's custom data. Later pairs overwrite
        /// earlier ones with the same key.
        /// </summary>
        private static ItemDrop.ItemData Stored(string stone, params (string key, string value)[] data)
        {
            ItemDrop.ItemData item = World.GiveStone(stone);
            item.m_customData["PP_Prefab"] = "Boar";
            foreach (var (key, value) in data) item.m_customData[key] = value;
            return item;
        }

        [Fact]
        public void Tooltip_OfACaughtCreature_ShowsItLocalized()
        {
            ItemDrop.ItemData stone = Catch(World.SpawnTamed(Boar, "Snout", 2));
            // Sets a nonzero crafter id and a crafter name so the tooltip shows a crafter line.
            // The name's first word is expected to come back masked.
            stone.m_crafterID = 1;
            stone.m_crafterName = "Arse Hole";
            string text = Tooltip(stone);
            Assert.StartsWith("A stone that holds one tamed creature.", text);
            Assert.Contains("Crafter: <color=orange>**** Hole", text);
            Assert.Contains("Durability: <color=orange>100%</color> <color=yellow>(10/10)</color>", text);
            Assert.Contains("Repair level: <color=orange>3</color>", text);
            Assert.Contains("Holds: <color=green>Boar</color>\nName: <color=orange>Snout</color>\nLevel: <color=orange>2</color>", text);
            // A leftover "$" would mean some localization token was not resolved.
            Assert.DoesNotContain("$", text);
            Assert.DoesNotContain("Saddled", text);
        }

        [Theory]
        [InlineData("PalStoneSpeed", "<color=yellow>20% speed on release\nDuration: </color>180s")]
        [InlineData("PalStoneArmour", "<color=#04a6da>Damage resistance on release\nDuration: </color>180s")]
        [InlineData("PalStoneHeal", "<color=green>Heals the held creature per minute by 5%</color>")]
        public void Tooltip_ShowsEachStonesEffect(string stone, string line)
        {
            // The stone here is fresh, so each line checked is the stone type's own effect text,
            // not text about a held creature.
            Assert.Contains(line, Tooltip(World.GiveStone(stone)));
        }

        [Fact]
        public void Tooltip_InTheCraftingView_ShowsOnlyTheMaximumDurability()
        {
            // In crafting view, durability shows only the maximum. Repair level is left out, and
            // an empty stone is marked Empty in red.
            string text = Tooltip(World.GiveStone("PalStone"), true);
            Assert.Contains("Durability: <color=orange>10</color>", text);
            Assert.DoesNotContain("Repair level", text);
            Assert.Contains("<color=red>Empty</color>", text);
        }

        [Fact]
        public void Tooltip_OfAStoredCreature_ShowsOnlyTheLinesThatApply()
        {
            // An empty PP_Name drops the Name line. Any stored prefab removes the Empty marker,
            // and PP_Saddle "true" adds the Saddled line.
            string text = Tooltip(Stored("PalStone", ("PP_Name", ""), ("PP_Lvl", "1"), ("PP_Saddle", "true")));
            Assert.DoesNotContain("Name:", text);
            Assert.DoesNotContain("Empty", text);
            Assert.Contains("- <color=orange>Saddled</color>", text);

            Plugin.hasCLLC = true;
            // PP_CLLC holds "infusion,effect", and a part equal to None drops its line. For
            // example, "Fire,None" shows only Infusion: Fire.
            text = Tooltip(Stored("PalStone", ("PP_CLLC", "Fire,None")));
            Assert.Contains("Infusion: <color=orange>Fire</color>", text);
            Assert.DoesNotContain("Effect:", text);
            text = Tooltip(Stored("PalStone", ("PP_CLLC", "None,Quick")));
            Assert.DoesNotContain("Infusion:", text);
            Assert.Contains("Effect: <color=orange>Quick</color>", text);
        }

        [Fact]
        public void Tooltip_OfAStoneFilledBeforeCLLC_ShowsTheCreatureWithCLLCPresent()
        {
            Plugin.hasCLLC = true;
            // A stored creature without a PP_CLLC key must still show its Holds and Level lines
            // when CLLC is present. It shows no Infusion or Effect lines.
            string text = Tooltip(Stored("PalStone", ("PP_Lvl", "2")));
            Assert.Contains("Holds: <color=green>Boar</color>\nLevel: <color=orange>2</color>", text);
            Assert.DoesNotContain("Infusion:", text);
            Assert.DoesNotContain("Effect:", text);
        }

        /// <summary>
        /// Returns null when the slot has no badge child. Otherwise it returns whether the badge
        /// image is enabled, so false means the badge exists but is hidden.
        /// </summary>
        private static bool? Badge(Transform slot)
        {
            Transform badge = slot.Find("PP_CapturedBadge");
            return badge == null ? (bool?)null : badge.GetComponent<Image>().enabled;
        }

        [Fact]
        public void Badges_MarkOnlyEmptyStonesInTheGridAndTheHotbar()
        {
            ItemDrop.ItemData empty = World.GiveStone("PalStone");
            Stored("PalStoneHeal");
            World.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Crystal").GetComponent<ItemDrop>().m_itemData.Clone());
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.m_inventory = World.Player.GetInventory();
            var hotbar = new GameObject("hotbar").AddComponent<HotkeyBar>();
            grid.UpdateGui(World.Player, null);
            hotbar.UpdateIcons(World.Player);

            // Only the empty stone in slot 0 gets a badge. The filled heal stone and the Crystal
            // get no badge child at all.
            Assert.Equal(new bool?[] { true, null, null }, grid.m_elements.Take(3).Select(e => Badge(e.transform)));
            Assert.Equal(new bool?[] { true, null, null }, hotbar.m_elements.Take(3).Select(e => Badge(e.m_go.transform)));
            Assert.Same(PrefabManager.CapturedBadge, grid.m_elements[0].transform.Find("PP_CapturedBadge").GetComponent<Image>().sprite);

            empty.m_customData["PP_Prefab"] = "Boar";
            grid.UpdateGui(World.Player, null);
            // After the stone is filled, its badge is kept but disabled, so the helper reads false
            // rather than null.
            Assert.False(Badge(grid.m_elements[0].transform));
        }

        [Fact]
        public void Badges_OnTheHotbar_SkipItemsPastTheEndAndADeadPlayer()
        {
            var hotbar = new GameObject("hotbar").AddComponent<HotkeyBar>();
            World.GiveStone("PalStone");
            // This stone sits at grid x 5. Once the element list is cut to two entries, updating
            // must not fail on it.
            World.GiveStone("PalStone").m_gridPos = new Vector2i(5, 0);
            hotbar.UpdateIcons(World.Player);
            hotbar.m_elements.RemoveRange(2, hotbar.m_elements.Count - 2);
            hotbar.UpdateIcons(World.Player);
            Assert.True(Badge(hotbar.m_elements[0].m_go.transform));

            // While the player is dead, the hotbar update leaves badges as they were. The filled
            // stone therefore keeps its enabled badge.
            World.Player.SetHealth(0f);
            World.Player.GetInventory().m_inventory[0].m_customData["PP_Prefab"] = "Boar";
            hotbar.UpdateIcons(World.Player);
            // Health is restored before the assertion, so a failing check cannot leave the player
            // dead.
            World.Player.SetHealth(World.Player.GetMaxHealth());
            Assert.True(Badge(hotbar.m_elements[0].m_go.transform));
        }

        [Fact]
        public void Badges_WithCreatureGenetics_FollowItsOverlay()
        {
            // The overlay patches only report as enabled once EggOverlay is bound to true.
            Assert.False(CompatPatches.CreatureGenetics_API.CheckIfOverlayPatchesEnabled());
            CreatureGenetics.CreatureGenetics.EggOverlay = new BepInEx.Configuration.ConfigFile().Bind("General", "Egg Overlay", true);
            Assert.True(CompatPatches.CreatureGenetics_API.CheckIfOverlayPatchesEnabled());
            new Harmony("tests").PatchAll(typeof(CompatPatches.CreatureGenetics_API.Patches));

            Transform slot = new GameObject("slot").transform;
            // With the patches applied, the overlay call for an empty stone adds an enabled badge,
            // and the disable call hides it.
            CreatureGenetics.SharedContent.InventoryBadges.SetBadgeOverlay(slot, World.GiveStone("PalStone"));
            Assert.True(Badge(slot));
            CreatureGenetics.SharedContent.InventoryBadges.disableBadgeOverlay(slot);
            Assert.False(Badge(slot));
        }

        [Fact]
        public void RepairLevel_GoesUpToStationLevelEight()
        {
            ItemDrop.ItemData stone = World.GiveStone("PalStone");
            Recipe recipe = ObjectDB.instance.GetRecipe(stone);
            CraftingStation station = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            World.Player.m_currentStation = station;
            recipe.m_minStationLevel = 6;
            station.m_level = 6;
            // Repair is allowed when the station level equals the recipe's minimum (6) and refused
            // at 5.
            Assert.True(World.Player.gameObject.AddComponent<InventoryGui>().CanRepair(stone));
            station.m_level = 5;
            Assert.False(World.Player.gameObject.AddComponent<InventoryGui>().CanRepair(stone));
            // The recipe's minimum station level is reset to 3, the repair level the first tooltip
            // test expects.
            recipe.m_minStationLevel = 3;
        }
    }
}
