/*
 * Harmony patches that give pal stones their behaviour. An ObjectDB.Awake postfix loads
 * localization once and refreshes the stone items on a server in the main scene. An Attack.Start
 * prefix intercepts attacks made with a pal stone, enforces a short gap between tries, hands the
 * attempt to CatchPal and picks the animation from its result. A tooltip postfix replaces the
 * stock text with one built from the item's custom data, and a transpiler alters a constant in
 * InventoryGui.CanRepair. Tunable values come from the static config entries on Plugin.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection.Emit;
using Jotunn.Managers;
using PortablePals;

namespace PortablePals
{
    class Patches
    {
        // animation name
        public static string catch_anim = "emote_point";
        /// <summary>
        /// Used for every pal stone attack whose result isn't 2, together with three chain levels
        /// and half animation speed.
        /// </summary>
        public static string release_anim = "knife_stab";

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AddItems(ObjectDB __instance)
        {
            // The flag lives on Plugin, so localization loads once however often ObjectDB wakes.
            if (!Plugin.localizeLoaded){
                LocalizationManager.Localizer.Load();
                Plugin.localizeLoaded = true;
            }
            // The scene name is checked first, so ZNet.instance is only read in the main scene;
            // clients fail IsServer and skip the item update.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "main" && ZNet.instance.IsServer())
            {
                DBG.blogDebug("Updating Pal Stones as Server");
                PrefabManager.UpdateItems();
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "Start")]
        private static bool Attack_Start(Attack __instance, Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon, ref float timeSinceLastAttack)
        {
            // Prefix convention: returning true lets Attack.Start run as normal and returning
            // false skips it; a null weapon passes straight through.
            if (weapon == null)
            {
                // leave method and allow orginal start called
                return true;
            }
            // only pal stones are handled here
            if (weapon.m_dropPrefab == null || !weapon.m_dropPrefab.name.Contains("PalStone"))
            {
                return true;
            }

            // for the cooldown
            if (Math.Abs(UnityEngine.Time.time - weapon.m_lastAttackTime) < 1.1f)
            {
                // Math.Abs also blocks when the stored time is ahead of now; e.g. last use at 10.0
                // and now 10.8 gives 0.8 < 1.1, so the attack is swallowed.
                return false;
            }
            // slow movement while using the stone
            weapon.m_shared.m_movementModifier = -0.05f;

            // attemptCatch's result drives everything below: 2 is a catch, 0 or less counts as
            // neither, and any other value takes the release branch.
            DBG.blogDebug("inPalStoneAttackAwake");
            // try to catch or release a creature
            int result = CatchPal.attemptCatch((Player)character, weapon);

            // if a player's attack neither caught nor released a creature
            if (character.IsPlayer() && result <= 0)
            {
                // reset attack time to allow trying the next attack again
                weapon.m_lastAttackTime = UnityEngine.Time.time;
                // set the user to be attacking
                character.m_attack = true;
                //block further attack execution
                return false;
            }

            // animation update

            // catch
            if (result == 2)
            {
                __instance.m_attackAnimation = catch_anim;
                __instance.m_attackChainLevels = 1;
                zanim.SetSpeed(4f);
                zanim.m_animator.speed = 3;
            }
            // release
            else
            {
                // Reached for any result other than 2, including non-player attackers with a
                // result of 0 or less, because the early return above applies to players only.
                __instance.m_attackAnimation = release_anim;
                __instance.m_attackChainLevels = 3;
                zanim.SetSpeed(.5f);
                zanim.m_animator.speed = .5f;
            }

            // Stamped here so the 1.1 second check above covers the next attempt.
            weapon.m_lastAttackTime = UnityEngine.Time.time;
            DBG.blogDebug("animation=" + __instance.m_attackAnimation);
            //allow further normal execution
            return true;
        }

        /// <summary>
        /// Returns the filtered text only when the filter succeeds and reports a replacement;
        /// otherwise the crafter name is shown as stored.
        /// </summary>
        private static string ByPassFilter(string text)
        {
            string outText;
            bool replacement;
            if (CensorShittyWords.Filter(text, out outText, out replacement) && replacement)
            {
                return outText;
            }
            return text;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[]
            {
                typeof(ItemDrop.ItemData),
                typeof(int),
                typeof(bool),
                typeof(float),
                typeof(int),
                typeof(bool)
            })]
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, bool crafting, int qualityLevel, ref string __result)
        {
            // Any item whose drop prefab name contains PalStone gets its entire tooltip replaced
            // rather than extended.
            if (item.m_dropPrefab && item.m_dropPrefab.name.Contains("PalStone"))
            {
                __result = Build_PalStone_Description(item, crafting, qualityLevel);
            }
        }

        /// <summary>
        /// Builds the text in order: description, crafter, stone-type effect, durability and repair
        /// level, then the stored creature's details from m_customData, ending with the player's
        /// equipment modifier lines; strings starting with $ are localization keys.
        /// </summary>
        private static string Build_PalStone_Description(ItemDrop.ItemData item, bool crafting, int quality)
        {
            Player player = Player.m_localPlayer;
            StringBuilder itemInfo = new StringBuilder();
            itemInfo.Append(item.m_shared.m_description);
            itemInfo.Append("\n");

            if (item.m_crafterID != 0L)
            {
                itemInfo.AppendFormat("\n$item_crafter: <color=orange>{0}\n</color>", ByPassFilter(item.m_crafterName));
            }

            string name = item.m_dropPrefab.name;
            // Checked in order Speed, Armour, Heal, so a name matching several takes the first;
            // values are scaled for display, e.g. speed 0.2 prints 20 and healing 0.05 prints 5%.
            if (name.Contains("Speed"))
            {
                itemInfo.AppendFormat("<color=yellow>{0}$pp_speedEffect_desc\n$pp_duration</color>{1}s\n", Plugin.speedIncrease.Value*100, Plugin.Speed_buffLength.Value);
            }
            else if (name.Contains("Armour"))
            {
                itemInfo.AppendFormat("<color=#04a6da>$pp_armourEffect_desc\n$pp_duration</color>{0}s\n", Plugin.Armor_buffLength.Value);
            }
            else if (name.Contains("Heal"))
            {
                itemInfo.AppendFormat("<color=green>$pp_healEffect_desc {0}%</color>\n", Plugin.percentHealPerMin.Value*100);
            }

            if (item.m_shared.m_useDurability)
            {
                // While crafting only the maximum is shown; otherwise e.g. 5 of 10 durability
                // prints 50% (5/10).
                if (crafting)
                {
                    float maxDurability = item.GetMaxDurability(quality);
                    itemInfo.AppendFormat("\n$item_durability: <color=orange>{0}</color>", (maxDurability));
                }
                else
                {
                    
                    float maxDurability = item.GetMaxDurability(quality);
                    float durability = item.m_durability;
                    itemInfo.AppendFormat("\n$item_durability: <color=orange>{0}%</color> <color=yellow>({1}/{2})</color>", (item.GetDurabilityPercentage() * 100).ToString("0"), (durability).ToString("0"), (maxDurability).ToString("0"));
                }
                // The repair level is listed only outside crafting, and only when ObjectDB has a
                // recipe for the item.
                if (item.m_shared.m_canBeReparied && !crafting)
                {
                    Recipe recipe = ObjectDB.instance.GetRecipe(item);
                    if (recipe != null)
                    {
                        int minStationLevel = recipe.m_minStationLevel;
                        itemInfo.AppendFormat("\n$item_repairlevel: <color=orange>{0}</color>", minStationLevel.ToString());
                    }
                }
            }
            
            itemInfo.Append("\n");
            var dict = item.m_customData;
            // A missing or empty PP_Prefab marks the stone as empty: only the empty line and the
            // equipment modifiers follow.
            if (!dict.TryGetValue("PP_Prefab", out string creatureName) || (creatureName ?? "") == "")
            {
                itemInfo.Append("<color=red>$pp_empty</color>\n");
                player.AppendEquipmentModifierTooltips(item, itemInfo);
                return itemInfo.ToString();
            }

            // PP_Prefab holds a prefab name; when that prefab exists with a Character component
            // its display name replaces it, otherwise the raw name is shown.
            var creaturePrefab = ZNetScene.instance.GetPrefab(creatureName);
            if (creaturePrefab && creaturePrefab.TryGetComponent(out Character chara))
            {
                creatureName = chara.m_name;
            }

            itemInfo.Append("$pp_stored_creature<color=green>" + creatureName + "</color>\n");

            if (dict.TryGetValue("PP_Name", out string palName))
            {
                if ((palName??"")!="")
                {
                    itemInfo.Append("$pp_name<color=orange>" + palName + "</color>\n");
                }
            }

            // GetValueSafe yields null for a missing key, which appends as nothing between the
            // tags.
            itemInfo.Append("$pp_lvl<color=orange>" + dict.GetValueSafe("PP_Lvl") + "</color>\n");
            
            if (Plugin.hasCLLC)
            {
                // PP_CLLC is comma separated, e.g. "A,B" gives infusion A and effect B; Split
                // always returns at least one element, and empty or None parts are skipped.
                string[] kv = (dict.GetValueSafe("PP_CLLC") ?? "").Split(',');
                if ((kv[0] ?? "") != "" && kv[0] != "None")
                {
                    itemInfo.Append("$pp_infusion<color=orange>" + kv[0] + "</color>\n");
                }
                if (kv.Length>1 && (kv[1] ?? "") != "" && kv[1] != "None")
                {
                    itemInfo.Append("$pp_effect<color=orange>" + kv[1] + "</color>\n");
                }
            }
            if (dict.TryGetValue("PP_Saddle", out string isSaddle))
            {
                // Only the exact string true shows the saddle line.
                if (isSaddle =="true")
                {
                    itemInfo.Append("- <color=orange>$pp_has_saddle</color>\n");
                }
            }

            player.AppendEquipmentModifierTooltips(item, itemInfo);
            return itemInfo.ToString();
        }

        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        public static class FixMaxRepairLevel
        {
            /// <summary>
            /// Replaces only the first ldc.i4.4 in CanRepair with ldc.i4.8, so the first constant 4
            /// the method loads becomes 8; later ones pass through unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var skipped = false;

                foreach (var instruction in instructions)
                {
                    if (!skipped && instruction.opcode == OpCodes.Ldc_I4_4)
                    {
                        skipped = true;
                        yield return new CodeInstruction(OpCodes.Ldc_I4_8);
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
            }
        }
    }
}
