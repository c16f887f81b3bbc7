/*
 * Loads the embedded asset bundle, registers four pal stone items with Jotunn and builds three
 * buff status effects that carry attached visual effects. ItemReg runs AddItems once and then
 * unsubscribes itself. AddItems creates any missing stones from bundle prefabs, with recipes
 * parsed from config strings, reapplies durability settings and builds the effects through the
 * plugin's PrefabManager instance. UpdateItems later rebuilds each stone's recipe directly in
 * ObjectDB from the current config. Awake must run first, because it fills the static bundle and
 * badge sprite that every other method reads.
 */
using BepInEx;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace PortablePals
{
   public class PrefabManager : MonoBehaviour
   {
      /// <summary>
      /// Inactive holder under Plugin.Root, so effect clones parented here stay dormant in the
      /// scene and act as templates.
      /// </summary>
      public GameObject Root;
      private static AssetBundle PP_Assets;

      /// <summary>
      /// Taken from the sub-assets loaded for the overlay image; element 1 is cast to Sprite, so a
      /// different asset layout throws in Awake.
      /// </summary>
      public static UnityEngine.Sprite CapturedBadge;

      /// <summary>
      /// Created when the component is constructed, but left blank until addEffects fills their
      /// effects, names and timings.
      /// </summary>
      public SE_Stats SE_SpeedBuff = ScriptableObject.CreateInstance<SE_Stats>();
      public SE_Stats SE_ArmorBuff = ScriptableObject.CreateInstance<SE_Stats>();
      public SE_Stats SE_HealBuff = ScriptableObject.CreateInstance<SE_Stats>();

      private void Awake()
      {
         //create prefab holder
         Root = new GameObject("PrefabList");
         Root.transform.SetParent(Plugin.Root.transform);
         // Deactivating the root keeps every child clone from running its own scripts.
         Root.SetActive(false);

         PP_Assets = AssetUtils.LoadAssetBundleFromResources("portablepals", Assembly.GetExecutingAssembly());

         //badge overlay
         var objs = PP_Assets.LoadAssetWithSubAssets(Plugin.assetPath + "PalStone_Icon_overlay.png");
         CapturedBadge = (Sprite)objs[1];

      }
      //make assets avaliable to other classes
      public static AssetBundle getAssetBundle()
      {
         return PP_Assets;
      }



      /// <summary>
      /// Removing the handler after the first run means later vanilla-prefab events do not register
      /// the items again.
      /// </summary>
      public static void ItemReg()
      {
         DBG.blogDebug("ItemReg");
         AddItems();
         Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= ItemReg;
      }

      public static void ItemRegFromServer()
      {
         UpdateItems();
      }

      public static void AddItems()
      {
         addPortablePalStone();
         addSpeedPalStone();
         addArmourPalStone();
         addHealPalStone();

         Plugin.prefabManager.addEffects();
         
      }

      //updates item recipe
      public static void UpdateItems()
      {
         DBG.blogDebug("Updating recipes for palstones");
         // Recipes cannot be rebuilt without the scene, because the crafting station prefab is
         // looked up through ZNetScene.
         if (ZNetScene.instance == null)
         {
            DBG.blogDebug("zns is null");
            return;
         }

         ResetPalStoneRecipe(Plugin.recipe.Value, "PalStone");
         ResetPalStoneRecipe(Plugin.recipe_Armor.Value, "PalStoneArmour");
         ResetPalStoneRecipe(Plugin.recipe_Heal.Value, "PalStoneHeal");
         ResetPalStoneRecipe(Plugin.recipe_Speed.Value, "PalStoneSpeed");

         
      }

      /// <summary>
      /// Builds a fresh recipe for one stone. It returns null, and leaves any existing recipe in
      /// place, if the item, the station or any single ingredient cannot be found.
      /// </summary>
      private static Recipe ResetPalStoneRecipe(string recipeConfig, string item)
      {
         var itemPrefab = ObjectDB.instance.GetItemPrefab(item);
         if (itemPrefab == null || !itemPrefab.TryGetComponent<ItemDrop>(out var itemDrop))
         {
            DBG.blogWarning(item + " is null or does not have itemDrop");
            return null;
         }

         var newRecipe = ScriptableObject.CreateInstance<Recipe>();
         newRecipe.name = "Recipe_" + item;
         newRecipe.m_item = itemDrop;

         //find station
         string[] cStation = Plugin.craftingStation.Value.Split(':');
         GameObject craftingStation = ZNetScene.instance.GetPrefab(cStation[0]);
         if (craftingStation == null || !craftingStation.TryGetComponent<CraftingStation>(out var station))
         {
            DBG.blogWarning("invalid crafting station: " + cStation[0]);
            return null;
         }

         newRecipe.m_craftingStation = station;
         newRecipe.m_repairStation = station;

         if(cStation.Length > 1 && int.TryParse(cStation[1], out int minLvl))
         {
            newRecipe.m_minStationLevel = minLvl;
         }
         else
         {
            newRecipe.m_minStationLevel = 5;
         }

         //split recipe into "item:amt,item:amt,..."
         var mats = recipeConfig.Split(',');
         // The amount is reset for each entry, so "Stone:4,Resin" gives Stone 4 and Resin 1.
         int amt = 1;
         List<Piece.Requirement> list = new List<Piece.Requirement>();
         for (int i = 0; i < mats.Length; i++)
         {
            var split = mats[i].Split(':');
            if (split.Length == 2 && int.TryParse(split[1], out int val))
            {
               amt = val;
            }
            else
            {
               amt = 1;
            }

            var require = makeRequirment(split[0], amt);
            if (require == null)
            {
               // A single unknown ingredient abandons the whole rebuild before anything is removed
               // or injected.
               return null;
            }
            list.Add(require);
         }
         newRecipe.m_resources = list.ToArray();

         //Remove and old recipe
         if (ItemManager.Instance.GetRecipe(newRecipe.name) != null)
         {
            // Removing the old recipe by name from both Jotunn and ObjectDB ensures that only one
            // "Recipe_" entry for the item remains.
            ItemManager.Instance.RemoveRecipe(newRecipe.name);
         }
         // A recipe injected by an earlier update is not known to the ItemManager.
         ObjectDB.instance.m_recipes.RemoveAll(r => r.name == newRecipe.name);

         //Inject new recipe
         ObjectDB.instance.m_recipes.Add(newRecipe);


         //Apply config changes to palstone
         SetDurability(ref itemDrop.m_itemData);

         return newRecipe;

      }

      private static Piece.Requirement makeRequirment(string itemStr, int amt)
      {
         var require = new Piece.Requirement();

         GameObject materialPrefab = ObjectDB.instance.GetItemPrefab(itemStr);
         if (!materialPrefab || !materialPrefab.TryGetComponent<ItemDrop>(out var materialDrop))
         {
            DBG.blogDebug("Ingredient: " + itemStr + " is not found");
            return null;
         }

         require.m_amount = amt;
         // The per-level cost is 75% of the base amount, rounded, so an amount of 4 gives 3 per
         // level.
         require.m_amountPerLevel = Mathf.RoundToInt(amt * 0.75f); //cost reduction
         require.m_resItem = materialDrop;

         return require;
      }
      /// <summary>
      /// Parses the same "item:amt" format into a Jotunn ItemConfig for first registration.
      /// Ingredient names are passed through unchecked, and station parsing needs exactly two
      /// parts.
      /// </summary>
      private static ItemConfig makePalStoneRecipe(string recipeConfig)
      {
         ItemConfig config = new ItemConfig();

         //split recipe into "item:amt,item:amt,..."
         var mats = recipeConfig.Split(',');
         for (int i = 0; i < mats.Length; i++)
         {
            var split = mats[i].Split(':');
            if (split.Length == 2 && int.TryParse(split[1], out int val))
            {
               config.AddRequirement(new RequirementConfig(split[0], val));
            }
            else
            {
               config.AddRequirement(new RequirementConfig(split[0], 1));
            }
         }

         //split craftingstation into "station:lvl"
         var cStation = Plugin.craftingStation.Value.Split(':');
         if (cStation.Length == 2 && int.TryParse(cStation[1], out int lvl))
         {
            config.CraftingStation = cStation[0];
            config.MinStationLevel = lvl;
            config.RepairStation = cStation[0];
         }
         else
         {
            config.CraftingStation = cStation[0];
            config.RepairStation = cStation[0];
            config.MinStationLevel = 5;
         }
         return config;
      }

      /// <summary>
      /// Looks the item up by name first, so repeated calls do not register a duplicate. Durability
      /// is set whether or not the item was just created. The other three add methods follow the
      /// same pattern.
      /// </summary>
      public static void addPortablePalStone()
      {
         var palStone = ItemManager.Instance.GetItem("PalStone");

         if (palStone == null)
         {
            DBG.blogDebug("Adding recipe for Pal Stone");
            GameObject asset = PP_Assets.LoadAsset<GameObject>(Plugin.assetPath + "Palstone.prefab");
            DBG.blogDebug("Loaded from assets");

            // Jotunn resolves the prefab's mock references to their vanilla counterparts before
            // the item is built.
            PrefabExtension.FixReferences(asset, true);

            palStone = new CustomItem(asset, true, makePalStoneRecipe(Plugin.recipe.Value));

            ItemManager.Instance.AddItem(palStone);
         }

         SetDurability(ref palStone.ItemDrop.m_itemData);

      }

      public static void addSpeedPalStone()
      {
         var palStoneSpeed = ItemManager.Instance.GetItem("PalStoneSpeed");

         if (palStoneSpeed == null)
         {
            DBG.blogDebug("Adding recipe for Pal Stone Speed");
            GameObject asset = PP_Assets.LoadAsset<GameObject>(Plugin.assetPath + "PalStoneSpeed.prefab");
            PrefabExtension.FixReferences(asset, true);
            DBG.blogDebug("Loaded from assets");
            DBG.blogDebug("Set Name");

            palStoneSpeed = new CustomItem(asset, true, makePalStoneRecipe(Plugin.recipe_Speed.Value));

            ItemManager.Instance.AddItem(palStoneSpeed);

            DBG.blogDebug("Added Item");

         }
         SetDurability(ref palStoneSpeed.ItemDrop.m_itemData);



      }

      public static void addArmourPalStone()
      {
         var palStoneArmour = ItemManager.Instance.GetItem("PalStoneArmour");

         if (palStoneArmour == null)
         {
            DBG.blogDebug("Adding recipe for Pal Stone Armour");
            GameObject asset = PP_Assets.LoadAsset<GameObject>(Plugin.assetPath + "PalStoneArmour.prefab");
            PrefabExtension.FixReferences(asset, true);

            palStoneArmour = new CustomItem(asset, true, makePalStoneRecipe(Plugin.recipe_Armor.Value));

            ItemManager.Instance.AddItem(palStoneArmour);

         }

         SetDurability(ref palStoneArmour.ItemDrop.m_itemData);



      }

      public static void addHealPalStone()
      {
         var palStoneHeal = ItemManager.Instance.GetItem("PalStoneHeal");

         if (palStoneHeal == null)
         {
            DBG.blogDebug("Adding recipe for Pal Stone Heal");
            GameObject asset = PP_Assets.LoadAsset<GameObject>(Plugin.assetPath + "PalStoneHeal.prefab");
            PrefabExtension.FixReferences(asset, true);
            palStoneHeal = new CustomItem(asset, true, makePalStoneRecipe(Plugin.recipe_Heal.Value));

            ItemManager.Instance.AddItem(palStoneHeal);

         }

         SetDurability(ref palStoneHeal.ItemDrop.m_itemData);

      }

      /// <summary>
      /// Any shared name other than the base stone token counts as tier 2.
      /// </summary>
      private static bool isTier2Palstone(string name)
      {
         return name != "$palstone_base";
      }

      /// <summary>
      /// Applies the durability config to an item. With durability 100 and T2Durability 1.5, a
      /// tier-2 stone gets a maximum of 150 and the base stone 100. A value of zero or less turns
      /// durability off entirely. When destroyOnBreak is set, it overrides the repairable option.
      /// </summary>
      public static void SetDurability(ref ItemDrop.ItemData itemData)
      {
         float T2_dura_mod = isTier2Palstone(itemData.m_shared.m_name) ? Plugin.T2Durability.Value : 1f;
         if (Plugin.durability.Value > 0)
         {
            itemData.m_shared.m_maxDurability = Plugin.durability.Value * T2_dura_mod;
            itemData.m_shared.m_useDurability = true;
         }
         else
         {
            itemData.m_shared.m_useDurability = false;
         }
         if (Plugin.destroyOnBreak.Value)
         {
            itemData.m_shared.m_canBeReparied = false;
            itemData.m_shared.m_destroyBroken = true;
         }
         else
         {
            if (Plugin.repairable.Value)
            {
               itemData.m_shared.m_canBeReparied = true;
            }
            else
            {
               itemData.m_shared.m_canBeReparied = false;
            }
         }

         //for always show durability, force 19
         itemData.m_shared.m_attachOverride = ItemDrop.ItemData.ItemType.Tool;
      }

      /// <summary>
      /// Clones three child effects of the release-effects prefab under Root and makes each clone
      /// the single attached start effect of one buff. It then registers the clones with Jotunn's
      /// prefab manager. The speed modifier is one plus the configured increase, so 0.25 gives
      /// 1.25. The heal buff's duration is fixed at 10.
      /// </summary>
      private void addEffects()
      {
         var rel_effs = PP_Assets.LoadAsset<GameObject>(Plugin.assetPath + "vfx_ReleaseEffects.prefab");
         var rel_transform = rel_effs.transform;

         var speed_effs = GameObject.Instantiate(rel_transform.Find("vfx_SpeedRelease").gameObject, Root.transform);

         SE_SpeedBuff.m_startEffects.m_effectPrefabs = NewStickyEffect();
         SE_SpeedBuff.m_startEffects.m_effectPrefabs[0].m_prefab = speed_effs;

         SE_SpeedBuff.name = "SE_PPSpeed";
         SE_SpeedBuff.m_ttl = Plugin.Speed_buffLength.Value;
         SE_SpeedBuff.m_speedModifier = 1 + Plugin.speedIncrease.Value;

         var heal_effs = GameObject.Instantiate(rel_transform.Find("vfx_HealRelease").gameObject, Root.transform);
         SE_HealBuff.m_startEffects.m_effectPrefabs = NewStickyEffect();
         SE_HealBuff.m_startEffects.m_effectPrefabs[0].m_prefab = heal_effs;

         SE_HealBuff.name = "SE_PPHeal";
         SE_HealBuff.m_ttl = 10;

         var arm_effs = GameObject.Instantiate(rel_transform.Find("vfx_ArmourRelease").gameObject, Root.transform);
         SE_ArmorBuff.m_startEffects.m_effectPrefabs = NewStickyEffect();
         SE_ArmorBuff.m_startEffects.m_effectPrefabs[0].m_prefab = arm_effs;

         SE_ArmorBuff.name = "SE_PPArmour";
         SE_ArmorBuff.m_ttl = Plugin.Armor_buffLength.Value;
         // A new list replaces any existing damage modifiers, so the armour buff carries exactly
         // one resistance entry.
         SE_ArmorBuff.m_mods = new List<HitData.DamageModPair>();

         HitData.DamageModPair armorEffect = new HitData.DamageModPair();
         armorEffect.m_type = (HitData.DamageType)1024;
         armorEffect.m_modifier = HitData.DamageModifier.VeryResistant;
         SE_ArmorBuff.m_mods.Add(armorEffect);


         Jotunn.Managers.PrefabManager.Instance.AddPrefab(speed_effs);
         Jotunn.Managers.PrefabManager.Instance.AddPrefab(heal_effs);
         Jotunn.Managers.PrefabManager.Instance.AddPrefab(arm_effs);
      }

      /// <summary>
      /// Returns a one-element effect array whose entry attaches to the target and follows its
      /// rotation and scale. The caller supplies the prefab.
      /// </summary>
      private EffectList.EffectData[] NewStickyEffect()
      {
         var newPrefabs = new EffectList.EffectData[1];

         newPrefabs[0] = new EffectList.EffectData();
         var prefab = newPrefabs[0];

         prefab.m_attach = true;
         prefab.m_inheritParentRotation = true;
         prefab.m_inheritParentScale = true;
         prefab.m_scale = true;

         return newPrefabs;
      }
   }
}
