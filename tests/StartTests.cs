/*
 * Checks what plugin start-up sets up: default settings, applied patches, the registered stones
 * with their recipes, durability and release effects, and the shutdown log. The Refresh helper
 * changes the recipe and station settings and triggers a rebuild through a scene load or a config
 * sync. It returns the resulting plain-stone recipe, then restores the settings and rebuilds
 * again. The tests show that rebuilds happen on the server when ObjectDB loads and on a client
 * only after a config sync, and that an unknown name keeps the old recipe.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace PortablePals.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void Start_BindsSettingsAppliesPatchesAndLoadsTheBadge()
        {
            // Default settings are a 20 s cooldown and a level 3 workbench, and every listed
            // method must have a patch.
            Assert.Equal(20f, Plugin.cooldown.Value);
            Assert.Equal("piece_workbench:3", Plugin.craftingStation.Value);
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string method in new[] { "Attack.Start", "ItemData.GetTooltip", "ObjectDB.Awake", "Character.Awake", "ZNetView.Awake", "InventoryGui.CanRepair", "ZNetScene.Shutdown", "InventoryGrid.UpdateGui", "HotkeyBar.UpdateIcons",
                "CreatureLevelControl.PatchSize", "DNA.setTraits", "SizeModifications.SetSizeModification", "Humanoid.GiveDefaultItems" })
            {
                Assert.Contains(method, patched);
            }
            // The captured badge is loaded, and HorseMaterial and playerID are already typed in
            // the ZDO cache.
            Assert.Equal("PalStone_Icon_overlay", PrefabManager.CapturedBadge.name);
            Assert.Equal(CompatPatches.SaveZDO_API.zdoType.Int, CompatPatches.SaveZDO_API.CategorizedZDOs["HorseMaterial"]);
            Assert.Equal(CompatPatches.SaveZDO_API.zdoType.Long, CompatPatches.SaveZDO_API.CategorizedZDOs["playerID"]);
        }

        [Fact]
        public void Shutdown_LogsTheReset()
        {
            // Console output is captured while a second scene shuts down. The saved instance is
            // put back in finally so later tests keep using the test world's scene.
            ZNetScene scene = ZNetScene.instance;
            var output = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                new GameObject("other scene").AddComponent<ZNetScene>().Shutdown();
            }
            finally
            {
                System.Console.SetOut(console);
                ZNetScene.instance = scene;
            }
            Assert.Contains("Reseting PortablePals", output.ToString());
        }

        [Fact]
        public void Items_AreRegisteredWithRecipesDurabilityAndReleaseEffects()
        {
            // Each stone is both a registered item and a scene prefab, made at a level 3
            // workbench. The plain stone has 10 durability and the buff stones 20.
            foreach (string stone in new[] { "PalStone", "PalStoneSpeed", "PalStoneArmour", "PalStoneHeal" })
            {
                ItemDrop drop = ItemManager.Instance.GetItem(stone).ItemDrop;
                Assert.Same(drop.gameObject, ZNetScene.instance.GetPrefab(stone));
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + stone);
                Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
                Assert.Equal(3, recipe.m_minStationLevel);
                Assert.True(drop.m_itemData.m_shared.m_useDurability);
                Assert.Equal(stone == "PalStone" ? 10f : 20f, drop.m_itemData.m_shared.m_maxDurability);
            }
            Recipe heal = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_PalStoneHeal");
            Assert.Equal(new[] { "PalStone", "LinenThread", "DragonTear", "MeadHealthMinor" }, heal.m_resources.Select(r => r.m_resItem.name));
            // The speed effect carries its release VFX and a 1.2 speed modifier; the armour effect
            // has a single VeryResistant damage modifier.
            Assert.Equal("vfx_SpeedRelease(Clone)", Plugin.prefabManager.SE_SpeedBuff.m_startEffects.m_effectPrefabs[0].m_prefab.name);
            Assert.Equal(1.2f, Plugin.prefabManager.SE_SpeedBuff.m_speedModifier, 3);
            Assert.Equal(HitData.DamageModifier.VeryResistant, Plugin.prefabManager.SE_ArmorBuff.m_mods.Single().m_modifier);
        }

        /// <summary>
        /// Runs the host's scene load with the settings changed for the test, then restores them.
        /// </summary>
        private static Recipe Refresh(string recipe, string station, Action load)
        {
            string oldRecipe = Plugin.recipe.Value, oldStation = Plugin.craftingStation.Value;
            Plugin.recipe.Value = recipe;
            Plugin.craftingStation.Value = station;
            try
            {
                load();
                return ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_PalStone");
            }
            finally
            {
                Plugin.recipe.Value = oldRecipe;
                Plugin.craftingStation.Value = oldStation;
                // UpdateItems runs after the old settings are back, so the recipe built from them
                // replaces the test's recipe for later tests.
                PrefabManager.UpdateItems();
            }
        }

        [Fact]
        public void RecipeRefresh_OnTheServerInMain_RebuildsFromSettingsAndLoadsTranslations()
        {
            // Parts with no count or with one that does not parse, here Obsidian and LoxPelt:x,
            // take 1. The first part's amount per level is 2, and a station given without a level
            // gets level 5.
            Recipe recipe = Refresh("Crystal:3,LoxPelt:x,Obsidian", "piece_workbench", () => World.NewObjectDB());
            Assert.Equal(new[] { "Crystal", "LoxPelt", "Obsidian" }, recipe.m_resources.Select(r => r.m_resItem.name));
            Assert.Equal(new[] { 3, 1, 1 }, recipe.m_resources.Select(r => r.m_amount));
            Assert.Equal(2, recipe.m_resources[0].m_amountPerLevel);
            Assert.Equal(5, recipe.m_minStationLevel);
            Assert.Equal("Empty", Localization.instance.Localize("$pp_empty"));
        }

        [Fact]
        public void RecipeRefresh_OnAClient_WaitsForTheConfigSync()
        {
            // On a client a new ObjectDB keeps the old level 3, and only the config sync applies
            // level 2. Server status is restored in finally.
            ZNet.instance.m_isServer = false;
            try
            {
                Assert.Equal(3, Refresh("Crystal:3", "piece_workbench:2", () => World.NewObjectDB()).m_minStationLevel);
                Assert.Equal(2, Refresh("Crystal:3", "piece_workbench:2", () => SynchronizationManager.RaiseConfigurationSynchronized(false)).m_minStationLevel);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
            }
        }

        [Theory]
        [InlineData("Crystal:3,NoSuchItem:2", "piece_workbench:2")]
        [InlineData("Crystal:3", "no_such_station:2")]
        public void RecipeRefresh_WithAnUnknownName_KeepsTheOldRecipe(string recipe, string station)
        {
            // An unknown item or station leaves the very same recipe object in place.
            Recipe old = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_PalStone");
            Assert.Same(old, Refresh(recipe, station, () => SynchronizationManager.RaiseConfigurationSynchronized(false)));
        }

        [Fact]
        public void Durability_FollowsTheSettings()
        {
            // An item named $palstone_speed gets 20 durability, can be repaired and attaches as a
            // tool. A durability of 0 turns durability off, and repairable off forbids repair.
            // destroyOnBreak sets destroyBroken and forbids repair even with repairable on.
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = "$palstone_speed";
            PrefabManager.SetDurability(ref item);
            Assert.Equal(20f, item.m_shared.m_maxDurability);
            Assert.True(item.m_shared.m_canBeReparied);
            Assert.Equal(ItemDrop.ItemData.ItemType.Tool, item.m_shared.m_attachOverride);

            Plugin.durability.Value = 0;
            Plugin.repairable.Value = false;
            PrefabManager.SetDurability(ref item);
            Assert.False(item.m_shared.m_useDurability);
            Assert.False(item.m_shared.m_canBeReparied);

            Plugin.destroyOnBreak.Value = true;
            Plugin.repairable.Value = true;
            item.m_shared.m_destroyBroken = false;
            PrefabManager.SetDurability(ref item);
            Assert.False(item.m_shared.m_canBeReparied);
            Assert.True(item.m_shared.m_destroyBroken);

            // Durability and destroyOnBreak are set back for later tests; repairable is already
            // back on.
            Plugin.durability.Value = 10;
            Plugin.destroyOnBreak.Value = false;
        }
    }
}
