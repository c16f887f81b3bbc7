/*
 * Carries other creature mods' extra state through PortablePals capture and release. Capture-side
 * methods read that state from the creature's components or ZDO as text, either returned directly
 * or written into a custom-data dictionary. Release-side methods copy such data into a ReleaseData
 * component or straight back onto the creature. SaveZDO_API stores arbitrary ZDO keys under a
 * name:type key and later parses them back into typed ReleaseData maps. The Harmony patches save a
 * creature's scale around other mods' resize methods, then either restore a TimedScaleAndFreeze
 * scale or pass the resulting scale ratio to checkScales; others forward badge overlay calls to
 * PortablePals' own badge code.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CreatureGenetics;
using HarmonyLib;
using static PortablePals.CatchPal;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using PortablePals;
using static PortablePals.Plugin;
using CreatureGenetics.SharedContent;
using static PortablePals.DBG;
using static Terminal;
using Jotunn;
using UnityEngine.UI;
using UnityEngine;

namespace CompatPatches
{
    internal class CreatureGenetics_API
    {
        /// <summary>
        /// Returns the creature's CreatureGenetics strand as Base64 text, or an empty string when
        /// the creature has no Genetics component; setDNA decodes the same Base64 form.
        /// </summary>
        public static string GetDNA(Character character)
        {
            Genetics genetics = character.GetComponent<Genetics>();
            if (genetics == null) 
            {
                return "";
            }

            blogDebug("Setting CG DNA");
            String dna = System.Convert.ToBase64String(genetics.DNA_Strand);
            blogDebug("CG DNA=" + dna);
            return dna;
        }

        /// <summary>
        /// Ensures the new object carries a Genetics component, adding one only when absent, and
        /// sets its delay_Size flag either way.
        /// </summary>
        public static void addDNA(GameObject newGo)
        {
            Genetics gen;
            if (!newGo.TryGetComponent<Genetics>(out gen))
            {
                gen = newGo.AddComponent<Genetics>();
            }
            gen.delay_Size = true;
        }
        /// <summary>
        /// Needs a ReleaseData component already on the creature; without it nothing is stored. The
        /// Base64 text is decoded back to bytes and kept under the CG_DNA key of SaveBytes.
        /// </summary>
        public static void setDNA(Character chr, String DNA_String)
        {
            ReleaseData releaseData;
            if (!chr.TryGetComponent<ReleaseData>(out releaseData))
            {
                blogDebug("CG No Release Data");
                return;
            }
            releaseData.SaveBytes.Add("CG_DNA", System.Convert.FromBase64String(DNA_String));
            blogDebug("PP dna strand=" + string.Join(",", System.Convert.FromBase64String(DNA_String)));
        }

        /// <summary>
        /// Any exception while reading the CreatureGenetics EggOverlay setting is logged and
        /// treated as disabled, so callers get false instead of a throw.
        /// </summary>
        public static bool CheckIfOverlayPatchesEnabled()
        {
            try
            {
                return CreatureGenetics.CreatureGenetics.EggOverlay.Value;
            }
            catch
            {
                blogDebug("Error in checking CG Egg Overlay");
            }

            return false;
        }

        /// <summary>
        /// Postfixes on CreatureGenetics' badge methods. After that mod hides or sets its overlay
        /// on an inventory slot, the same slot transform goes to PortablePals' badge code, so both
        /// badges change together.
        /// </summary>
        internal class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(CreatureGenetics.SharedContent.InventoryBadges), "disableBadgeOverlay")]
            static void disableBadgeOverlay_Patch(Transform element_trans)
            {
                PortablePals.SharedContent.disableBadgeOverlay(element_trans);
            }

            [HarmonyPatch(typeof(CreatureGenetics.SharedContent.InventoryBadges), "SetBadgeOverlay")]
            [HarmonyPostfix]
            static void SetBadgeOverlay_Patch(Transform element_trans, ItemDrop.ItemData item)
            {
                PortablePals.SharedContent.SetBadgeOverlay(element_trans, item);
            }
        }
    }

    /// <summary>
    /// Copies ZDO values named in the ModCompatZDOs config into custom data and back into
    /// ReleaseData. Each name is typed once by probing a ZDO, and the type is remembered in
    /// CategorizedZDOs for all later creatures. ModCompatZDOs shrinks to the names not yet typed.
    /// </summary>
    internal class SaveZDO_API
    {
        /// <summary>
        /// Set after the first AddZDOsToCustomData call, so the config list is read into
        /// ModCompatZDOs only once.
        /// </summary>
        public static bool hasInitModCompatsZDO = false;
        public static List<string> ModCompatZDOs = new List<string>();
        public static Dictionary<string, zdoType> CategorizedZDOs = new Dictionary<string, zdoType>();
        public enum zdoType { String, Int, Float, Bool, Long }

        /// <summary>
        /// Probes the ZDO with typed getters in the order string, float, int, bool, long. The first
        /// getter that finds the key fixes its type in CategorizedZDOs and writes the value under
        /// the name plus a type suffix. Example: a float key Speed holding 2.5 gives custom data
        /// Speed:flt = 2.5 and returns true. False means no getter matched, or the key was taken as
        /// a long.
        /// </summary>
        public static bool CategorizeZDO(ZDO zdo, string zdoValue, Dictionary<string, string> custData)
        {
            //Categorization should prevent type miscast and ensure accurate serialization maintenance

            String zdoStr;
            if (zdo.GetString(zdoValue, out zdoStr))
            {
                CategorizedZDOs.Add(zdoValue, zdoType.String);
                Utils2.addOrUpdateCustomData(custData, zdoValue + ":str", zdoStr);
                return true;
            }
            float zdoFlt;
            if (zdo.GetFloat(zdoValue, out zdoFlt))
            {
                CategorizedZDOs.Add(zdoValue, zdoType.Float);
                Utils2.addOrUpdateCustomData(custData, zdoValue + ":flt", zdoFlt.ToString());
                return true;
            }
            int zdoInt;
            if (zdo.GetInt(zdoValue, out zdoInt))
            {
                CategorizedZDOs.Add(zdoValue, zdoType.Int);
                Utils2.addOrUpdateCustomData(custData, zdoValue + ":int", zdoInt.ToString());
                return true;
            }
            bool zdoBool;
            if (zdo.GetBool(zdoValue, out zdoBool))
            {
                CategorizedZDOs.Add(zdoValue, zdoType.Bool);
                // Booleans are stored as t or f, which AddCustomDataToReleaseData maps back by
                // comparing with t.
                Utils2.addOrUpdateCustomData(custData, zdoValue + ":bool", zdoBool ? "t" : "f");
                return true;
            }
            long zdoLong = zdo.GetLong(zdoValue, 0);
            if (zdoLong != 0) //there's no safe way to check for a default huge number
            {
                CategorizedZDOs.Add(zdoValue, zdoType.Long);
                Utils2.addOrUpdateCustomData(custData, zdoValue + ":long", zdoLong.ToString());
            }
            return false;

        }

        /// <summary>
        /// Writes every configured ZDO value of the creature into custData. Names still in
        /// ModCompatZDOs are probed with CategorizeZDO. Names already typed are read with their
        /// known getter. Keys absent on this creature are left out of custData.
        /// </summary>
        public static void AddZDOsToCustomData(Character character, Dictionary<string, string> custData)
        {
            ZDO zdo = character.m_nview.GetZDO();
            
            if(!hasInitModCompatsZDO && (PortablePals.Plugin.ModCompatZDOs.Value ?? "") != "") 
            {
                // The config is a comma-separated list of ZDO key names, and each piece is taken
                // exactly as written.
                ModCompatZDOs.AddRange(PortablePals.Plugin.ModCompatZDOs.Value.Split(',').ToList());
            }
            hasInitModCompatsZDO = true; //With separate init and decoration this should no longer initialize before configs
            // With nothing configured and nothing typed yet, there is no key to copy.
            if (SaveZDO_API.ModCompatZDOs.Count == 0 && SaveZDO_API.CategorizedZDOs.Count == 0) {
                blogDebug("No custom zdos, skipping");
                return;
            }

            List<string> cataloged = new List<string>();


            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = SaveZDO_API.ModCompatZDOs.Count - 1; i >= 0; i--)
            {
                string zdoValue = SaveZDO_API.ModCompatZDOs[i];

                zdoType zdoType;
                // A name typed for an earlier creature is dropped from the pending list here; the
                // loop below reads its value.
                if (CategorizedZDOs.TryGetValue(zdoValue, out zdoType))
                {
                    SaveZDO_API.ModCompatZDOs.RemoveAt(i);
                    continue;
                }

                // Names that match no getter stay in the list and are probed again for the next
                // creature.
                if (CategorizeZDO(zdo, zdoValue, custData))
                {
                    SaveZDO_API.ModCompatZDOs.RemoveAt(i);
                    cataloged.Add(zdoValue);
                }

            }

            // Reads each typed name with its recorded getter, using the same suffixes as
            // CategorizeZDO.
            foreach (KeyValuePair<string, zdoType> entry in CategorizedZDOs)
            {
                if (cataloged.Contains(entry.Key)) continue; //cataloged is only for instant get and remove, they would not be in the cached item later

                switch (entry.Value)
                {
                    case zdoType.String:
                        string zdoStr;
                        if (zdo.GetString(entry.Key, out zdoStr))
                        {
                            Utils2.addOrUpdateCustomData(custData, entry.Key + ":str", zdoStr);
                        }

                        break;
                    case zdoType.Int:
                        int zdoInt;
                        if (zdo.GetInt(entry.Key, out zdoInt))
                        {
                            Utils2.addOrUpdateCustomData(custData, entry.Key + ":int", zdoInt.ToString());
                        }

                        break;
                    case zdoType.Float:
                        float zdoFlt;
                        if (zdo.GetFloat(entry.Key, out zdoFlt))
                        {
                            Utils2.addOrUpdateCustomData(custData, entry.Key + ":flt", zdoFlt.ToString());
                        }
                        break;
                    case zdoType.Long:
                        // A zero long is treated as absent, as in CategorizeZDO.
                        long zdoLong = zdo.GetLong(entry.Key, 0);
                        if (zdoLong != 0)
                        {
                            Utils2.addOrUpdateCustomData(custData, entry.Key + ":long", zdoLong.ToString());
                        }
                        break;
                    case zdoType.Bool:
                        bool zdoBool;
                        if (zdo.GetBool(entry.Key, out zdoBool))
                        {
                            Utils2.addOrUpdateCustomData(custData, entry.Key + ":bool", zdoBool ? "t" : "f");
                        }
                        break;
                }
            }
        }

       


        /// <summary>
        /// Moves every custData entry whose key holds a colon into the matching typed map of
        /// releaseData, then removes it from custData; keys without a colon stay. The key is split
        /// at colons: the first part is the name and the second is the type. Example: Tamed:bool =
        /// t sets SaveBools[Tamed] to true, and Level:int = 3 sets SaveInts[Level] to 3.
        /// </summary>
        public static void AddCustomDataToReleaseData(ReleaseData releaseData, Dictionary<string, string> custData)
        {
            List<string> remFromCustData = new List<string>();
            foreach (KeyValuePair<string, string> entry in custData)
            {
                blogDebug("CustomData " + entry.Key + " with value " + entry.Value + " ");

                if (entry.Key.Contains(":"))
                {
                    blogDebug("Has :");
                    string[] splitStr = entry.Key.Split(':');
                    blogDebug("splitStr[0]:" + splitStr[0]);
                    blogDebug("splitStr[1]:" + splitStr[1]);
                    switch (splitStr[1])
                    {
                        case "str":
                            blogDebug("Case:" + splitStr[1]);
                            Utils2.addOrUpdateCustomData(releaseData.SaveStr, splitStr[0], entry.Value);
                            blogDebug("Set string " + splitStr[0] + " to value" + entry.Value + " ");
                            break;
                        case "int":
                            blogDebug("Case:" + splitStr[1]);
                            int valueInt;
                            // A value that does not parse is only logged, but its key is still
                            // removed from custData below.
                            if(int.TryParse(entry.Value, out valueInt)){
                                Utils2.addOrUpdateCustomData(releaseData.SaveInts, splitStr[0], valueInt);
                                blogDebug("Set int " + splitStr[0] + " to value" + entry.Value + " ");
                            }
                            else
                            {
                                blogWarning("failed to parse int: " + entry.Value);
                            }
                            break;
                        case "flt":
                            blogDebug("Case:" + splitStr[1]);
                            float valueFlt;
                            if (float.TryParse(entry.Value, out valueFlt))
                            {
                                Utils2.addOrUpdateCustomData(releaseData.SaveFloats, splitStr[0], valueFlt);
                                blogDebug("Set float " + splitStr[0] + " to value" + entry.Value + " ");
                            }
                            else
                            {
                                blogWarning("failed to parse float: " + entry.Value);
                            }
                            break;
                        case "long":
                            blogDebug("Case:" + splitStr[1]);
                            long valueLong;
                            if (long.TryParse(entry.Value, out valueLong))
                            {
                                Utils2.addOrUpdateCustomData(releaseData.SaveLongs, splitStr[0], valueLong);
                                blogDebug("Set long " + splitStr[0] + " to value" + entry.Value + " ");
                            }
                            else
                            {
                                blogWarning("failed to parse long: " + entry.Value);
                            }
                            break;
                        case "bool":
                            blogDebug("Case:" + splitStr[1]);
                            // Any value other than t reads as false.
                            bool valueBool = entry.Value == "t";
                            Utils2.addOrUpdateCustomData(releaseData.SaveBools, splitStr[0], valueBool);
                            blogDebug("Set bool " + splitStr[0]  + " to value" + valueBool + " ");
                            break;
                        // An unknown suffix keeps the value as a string under the name before the
                        // colon.
                        default:
                            blogDebug("Default Case:" + splitStr[1]);
                            Utils2.addOrUpdateCustomData(releaseData.SaveStr, splitStr[0], entry.Value);
                            blogDebug("Set string " + splitStr[0] + " to value" + entry.Value +" ");
                            break;
                    }

                    remFromCustData.Add(entry.Key);
                }
            }
            // Removal waits until after the loop because changing a Dictionary while enumerating
            // it throws.
            foreach (string entry in remFromCustData)
            {
                custData.Remove(entry);
            }
        }
    }

    /// <summary>
    /// Carries StarLevelSystem size, modifiers and colour through capture. SaveSLSValues reads them
    /// into custData, SetSLSData moves them into ReleaseData, and the colour text is re-applied
    /// through SLS' colourization API.
    /// </summary>
    internal class SLS
    {
        public static void SetSLSSize(PortablePals.TimedScaleAndFreeze tsf, Character character)
        {
        }

        /// <summary>
        /// An absent PP_SLS_HSVE gives an empty string, which SetSLSColor rejects as having too few
        /// parts.
        /// </summary>
        public static void SetSLSColorFromZDO(Character character)
        {
            ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
            var hsv_args = zdo.GetString("PP_SLS_HSVE", "");
            SetSLSColor(character, hsv_args);
        }

        /// <summary>
        /// Needs both a ReleaseData component and a PP_SLS_General entry; otherwise nothing is
        /// stored.
        /// </summary>
        public static void SetSLSData(Dictionary<string, string> custData, Character character)
        {
            ReleaseData releaseData;
            if (!character.TryGetComponent<ReleaseData>(out releaseData))
            {
                blogDebug("No Release Data");
                return;
            }

            string str_SLS_gen;
            if (!custData.TryGetValue("PP_SLS_General", out str_SLS_gen))
            {
                blogDebug("Did not get SLS Data");
                return;
            }
            string[] str_SLS_gen_splits = str_SLS_gen.Split(',');
            if (str_SLS_gen_splits.Length < 1)
            {
                blogDebug("Failed to get full SLS Data");
                return;
            }

            float size;
            // Only a positive size is applied, so the 0 that SaveSLSValues writes for a creature
            // without an SLS size is skipped.
            if (float.TryParse(str_SLS_gen_splits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out size) && size > 0)
            {
                 
                PortablePals.TimedScaleAndFreeze tsf;
                if (character.TryGetComponent<PortablePals.TimedScaleAndFreeze>(out tsf))
                {
                    tsf.sls_Size = size;
                    blogDebug("character.transform.localScale=" + character.transform.localScale.ToString());
                }
                // SaveFloats receives a tenth of the size, while sls_Size keeps the full value;
                // for a size of 1.5 these are 0.15 and 1.5.
                releaseData.SaveFloats.Add("SLS_SIZE", size*.1f);
                releaseData.sls_Size = size;
            }
            // SLS_MODV2 is the same key SaveSLSValues read from the ZDO.
            if (custData.TryGetValue("PP_SLS_MODS", out string mods))
            {
                releaseData.SaveStr.Add("SLS_MODV2", mods);
                blogDebug("Set SLS_MODS="+mods);
            }
            if (custData.TryGetValue("PP_SLS_HSVE", out string hsve_args))
            {
                blogDebug("Set PP_SLS_HSVE:"+ hsve_args);
                releaseData.SaveStr.Add("PP_SLS_HSVE", hsve_args);
            }
                
        }

        /// <summary>
        /// Reads the SLS size, modifier text and material colour from the live creature into
        /// custData under PP_SLS_General, PP_SLS_MODS and PP_SLS_HSVE, the keys SetSLSData looks
        /// for.
        /// </summary>
        public static void SaveSLSValues(Dictionary<string, string> custData, Character character)
        {           
            ZDO zdo = character.m_nview.GetZDO();
            string str_SLS_gen = "";
            // Only the x component of the SLS size vector is kept, and a creature without one
            // records "0", which SetSLSData reads as no size.
            str_SLS_gen += zdo.GetVec3(StarLevelSystem.common.DataObjects.SLS_SIZE, Vector3.zero).x.ToString(CultureInfo.InvariantCulture);

            Utils2.addOrUpdateCustomData(custData, "PP_SLS_General", str_SLS_gen);

            // An absent SLS_MODV2 yields an empty string, which is stored as is.
            string sls_mods = zdo.GetString("SLS_MODV2", "");
            if( sls_mods != null)
            {
                blogDebug("SLS_MODS not null");
                Utils2.addOrUpdateCustomData(custData, "PP_SLS_MODS", sls_mods);
            } else
            {
                blogDebug("SLS_MODS null");
                custData.Remove("PP_SLS_MODS");
            }

            var hsve_args = GetSLSColor(character);
            Utils2.addOrUpdateCustomData(custData, "PP_SLS_HSVE", hsve_args);
        }

        /// <summary>
        /// Builds hue,saturation,value,emission text from the first shared material of the first
        /// SkinnedMeshRenderer under the creature, with invariant-culture numbers. Emission is the
        /// alpha of _EmissionColor, counted only when some colour channel is above zero. Example:
        /// hue 0.2, saturation 1, value 0.5 and a black emission give 0.2,1,0.5,0. No renderer or
        /// no material gives an empty string.
        /// </summary>
        public static string GetSLSColor(Character character)
        {
            var skinned = character.GetComponentInChildren<SkinnedMeshRenderer>();
            if (!skinned)
            {
                return "";
            }
            var materials = skinned.sharedMaterials;
            if (materials.Length == 0)
            {
                return "";
            }

            var color_data = materials[0].GetFloat("_Hue").ToString(CultureInfo.InvariantCulture) + ",";
            color_data += materials[0].GetFloat("_Saturation").ToString(CultureInfo.InvariantCulture) + ",";
            color_data += materials[0].GetFloat("_Value").ToString(CultureInfo.InvariantCulture) + ",";
            var color = materials[0].GetColor("_EmissionColor");
            color_data += (color.maxColorComponent > 0 ? color.a : 0).ToString(CultureInfo.InvariantCulture);

            blogDebug("hsve:"+color_data);
            return color_data;
        }

        /// <summary>
        /// Parses the four-part text from GetSLSColor, and a part that fails to parse stays 0. The
        /// API takes value, hue and saturation in that order, and emission is passed only as on
        /// when it is above zero.
        /// </summary>
        public static void SetSLSColor(Character character, string color_data)
        {
            string[] color_parts = color_data.Split(',');

            if (color_parts.Length < 4)
            {
                blogDebug("Failed to get color SLS Data");
                return;
            }

            float hue;
            float.TryParse(color_parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out hue);
            float saturation;
            float.TryParse(color_parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out saturation);
            float val;
            float.TryParse(color_parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out val);
            float emission;
            float.TryParse(color_parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out emission);

            StarLevelSystem.modules.APIReciever.UpdateCreatureColorization(character, val, hue, saturation, (emission > 0));
        }

        /// <summary>
        /// Logs the scale before SLS resizes and returns true, so the original method still runs.
        /// </summary>
        [HarmonyPatch(typeof(StarLevelSystem.modules.Sizes.SizeModifications), nameof(StarLevelSystem.modules.Sizes.SizeModifications.SetSizeModification))]
        [HarmonyPrefix]
        private static bool Prefix_ApplySizeNew(GameObject obj, ZNetView zview, StarLevelSystem.common.DataObjects.CharacterCacheEntry characterCache, bool update = false, float bonus = 0.0f)
        {
            Vector3 zdo_size = zview.m_zdo.GetVec3(StarLevelSystem.common.DataObjects.SLS_SIZE, Vector3.zero);
            blogDebug("SLS PreSize=" + obj.transform.localScale.x.ToString() + ", zdo=" + zdo_size.x.ToString());

            return true;
        }

        /// <summary>
        /// After SLS applies its size, a creature with TimedScaleAndFreeze is set back to the scale
        /// that component holds, so SLS' result is replaced for those creatures.
        /// </summary>
        [HarmonyPatch(typeof(StarLevelSystem.modules.Sizes.SizeModifications), "SetSizeModification")]
        [HarmonyPostfix]
        private static void Postfix_ApplySizeNew(GameObject obj, ZNetView zview, StarLevelSystem.common.DataObjects.CharacterCacheEntry characterCache, bool update = false, float bonus = 0.0f)
        {
            Vector3 zdo_size = zview.m_zdo.GetVec3(StarLevelSystem.common.DataObjects.SLS_SIZE, Vector3.zero);
            blogDebug("SLS PostSize=" + obj.transform.localScale.x.ToString() + ", zdo=" + zdo_size.x.ToString());

            PortablePals.TimedScaleAndFreeze tsf;
            if (!obj.TryGetComponent<PortablePals.TimedScaleAndFreeze>(out tsf))
            {
                return;
            }
            obj.transform.localScale = tsf.getPreviousScale();
            blogDebug("SLS post set size back to=" + obj.transform.localScale.ToString());
        }
    }

    /// <summary>
    /// Moves MonsterModifiers' modifier text between the creature and capture data through the
    /// component or the modifiers ZDO key.
    /// </summary>
    internal class MonsterMod
    {
        /// <summary>
        /// Writes the modifier text to the modifiers ZDO key only when the creature has a
        /// MonsterModifier component; without it nothing is written.
        /// </summary>
        public static void SetModifiers(Character character, string MonMod) //method in monster mods is not activating fast enough to work
        {
            if (character.TryGetComponent<MonsterModifiers.Custom_Components.MonsterModifier>(out var monMod))
            {
                if (monMod.character)
                    blogDebug("MonMod has started");
                character.m_nview.GetZDO().Set("modifiers", MonMod);
                blogDebug("MonMod has been set");
                blogDebug("MonMod is:" + character.m_nview.GetZDO().GetString("modifiers", string.Empty));
            }
        }
        
        /// <summary>
        /// Prefers the live component's list, joined with commas. Otherwise it falls back to the
        /// modifiers ZDO key, with null turned into an empty string.
        /// </summary>
        public static string getModifiers(Character character)
        {
            string modifiers;
            if (character.TryGetComponent<MonsterModifiers.Custom_Components.MonsterModifier>(out var monMod))
            {
                modifiers = String.Join(",", monMod.Modifiers);
                blogDebug("got modifiers from component: "+ modifiers);
                return modifiers;
            }

            modifiers = character.m_nview.GetZDO().GetString("modifiers", string.Empty) ?? "";
            blogDebug("got modifiers from zdo: " + modifiers);
            return modifiers;
        }
    }

    internal class BetterRiding
    {
        /// <summary>
        /// Refuses capture only when Plugin.hasYBR is set and the creature's playerID ZDO key holds
        /// a nonzero ID other than the capturing player's; zero counts as unbonded. A missing or
        /// invalid network view also refuses.
        /// </summary>
        public static bool CanCapture(Character character, Player player)
        {
            if (Plugin.hasYBR)
            {
                blogDebug("has YBR");
                ZNetView netView = character.m_nview;
                if (netView == null || !netView.IsValid())
                {
                    return false;
                }

                ZDO zdo = netView.GetZDO();
                long boundPlayerID = zdo.GetLong("playerID", 0L);
                blogDebug("bonded player=" + boundPlayerID);
                blogDebug("playerID=" + player.GetPlayerID());
                if (boundPlayerID != 0 && boundPlayerID != player.GetPlayerID())
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Cannot capture another players bonded creature.", 0, null);
                    return false;
                }
            }
            return true;
        }
    }

    internal class VikingNPC
    {
        /// <summary>
        /// Postfix on Humanoid.GiveDefaultItems. A creature flagged clearInv has its inventory
        /// emptied the first time it holds anything, and Changed is called so the change is picked
        /// up. If the inventory is empty, the flag stays set for a later call.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        [HarmonyPostfix]
        static void GiveDefaultItems(Humanoid __instance)
        {
            PortablePals.TimedScaleAndFreeze tsf;
            if (__instance.TryGetComponent<PortablePals.TimedScaleAndFreeze>(out tsf) && tsf.clearInv)
            {
                Inventory inventory = __instance.GetInventory();
                if (inventory.m_inventory.Count() > 0)
                {
                    tsf.clearInv = false;//only clear once, if the user adds inventory back thats fine
                    inventory.RemoveAll();
                    inventory.Changed();
                }
            }
                
        }
    }

    /// <summary>
    /// Wraps CLLC's size patch. The prefix saves the current scale, or skips the original for
    /// creatures already scaled by CLLC. The postfix passes the scale change to checkScales.
    /// </summary>
    [HarmonyPatch(typeof(CreatureLevelControl.CreatureLevelControl), nameof(CreatureLevelControl.CreatureLevelControl.PatchSize))]
    internal class CLLC_Patches
    {
        static bool Prefix(CreatureLevelControl.CreatureLevelControl __instance, CreatureLevelControl.CreatureLevelControl.EnemyLevelData originalData, out Vector3 __state)
        {
            GameObject go = originalData.gameObject;
            __state = go.transform.localScale;
            PortablePals.TimedScaleAndFreeze tsf;
            if(go != null && go.TryGetComponent<PortablePals.TimedScaleAndFreeze>(out tsf))
            {
                if (tsf.CLLC_Scale != 1.0f)
                {//this means we've already scaled this object from a spawner, probably pointless and another component will re-run this one over and over, but that's alright the other component likely isn't a loop
                    blogDebug("Already Scaled by CLLC");
                    // Vector3.zero in __state tells the postfix that the original did not run.
                    __state = Vector3.zero;
                    return false;
                }
            }
            return true;
        }

        static void Postfix(CreatureLevelControl.CreatureLevelControl __instance, CreatureLevelControl.CreatureLevelControl.EnemyLevelData originalData, Vector3 __state)
        {
            if(__state == Vector3.zero)//no scale applied
            {
                return;
            }
            GameObject go = originalData.gameObject;
            PortablePals.TimedScaleAndFreeze tsf;
            if (go != null && go.TryGetComponent<PortablePals.TimedScaleAndFreeze>(out tsf))
            {
                // The ratio uses only the x axis: a scale going from 1 to 1.25 gives change =
                // 1.25, passed with true.
                float change = go.transform.localScale.x / __state.x;
                blogDebug("In CLLC Patch with scale=" + change);
                checkScales(go, true, tsf, change);
            }
        }
    }

    /// <summary>
    /// Reads and restores AllTameable's DNA hash, and forwards the scale change from its trait
    /// setting to checkScales.
    /// </summary>
    internal class AllTame_API
    {
        /// <summary>
        /// Returns the DNA hash as decimal text, or an empty string when the creature has no DNA
        /// component.
        /// </summary>
        public static string GetDNA(Character character)
        {
            AllTameable.DNA.DNA dna = character.GetComponent<AllTameable.DNA.DNA>();
            if (dna == null)
            {
                return "";
            }

            return dna.DNA_hash.ToString();
        }

        [HarmonyPatch(typeof(AllTameable.DNA.DNA), nameof(AllTameable.DNA.DNA.setTraits))]
        public class AT_DNA_Patches
        {
            /// <summary>
            /// Saves the scale before setTraits so the postfix can measure what setTraits changed.
            /// </summary>
            static void Prefix(AllTameable.DNA.DNA __instance, out Vector3 __state)
            {
                __state = __instance.gameObject.transform.localScale;
            }

            static void Postfix(AllTameable.DNA.DNA __instance, Vector3 __state)
            {
                GameObject go = __instance.gameObject;
                PortablePals.TimedScaleAndFreeze tsf;
                if (go != null && go.TryGetComponent<PortablePals.TimedScaleAndFreeze>(out tsf))
                {
                    // Same x-axis ratio as the CLLC patch, but checkScales gets false.
                    float change = go.transform.localScale.x / __state.x;
                    AllTameable.DBG.blogDebug("In setTraits Patch with scale=" + change);
                    checkScales(go, false, tsf, change);
                }
            }
        }

        /// <summary>
        /// Loads the hash from the AT_DNA ZDO key, 0 when absent, then ParseMSG runs on the loaded
        /// hash.
        /// </summary>
        public static void setDNAHash(GameObject go, ZNetView znv)
        {
            AllTameable.DNA.DNA dna = go.GetComponent<AllTameable.DNA.DNA>();
            if (dna)
            {
                dna.DNA_hash = znv.GetZDO().GetLong("AT_DNA", 0);
                dna.ParseMSG();
            }
        }

        /// <summary>
        /// Only dna_hash1 is applied; dna_hash2 appears only in the log line. The hash is set
        /// before ParseMSG, and SetZDO comes after colour and attributes are restored.
        /// </summary>
        public static void setDNA(GameObject go, long dna_hash1, long dna_hash2)
        {
            AllTameable.DNA.DNA dna;
            if (go.TryGetComponent<AllTameable.DNA.DNA>(out dna))
            {
                dna.DNA_hash = dna_hash1;
                dna.ParseMSG();
                dna.restoreColor();
                dna.setAttributes();
                dna.SetZDO();
                AllTameable.DBG.blogDebug("PP hash=" + dna_hash1+":"+dna_hash2);
            }
            else
            {
                AllTameable.DBG.blogDebug("No DNA");
            }
        }
    }

    /// <summary>
    /// Converts CLLC infusion and extra-effect values to and from their enum names.
    /// </summary>
    internal class CLLC
    {
        public static void SetInfusionCreature(Character character, string infusion)
        {
            CreatureLevelControl.CreatureInfusion infusion_Enum;
            // Enum.TryParse accepts the enum member name, so the text from CLLC_getInfusion parses
            // back; anything else is logged and ignored.
            if(!Enum.TryParse(infusion, out infusion_Enum))
            {
                blogDebug("Failed to parse infusion from string " + infusion);
                return;
            }
            CreatureLevelControl.API.SetInfusionCreature(character, infusion_Enum);
        }

        public static void SetExtraEffectCreature(Character character, string effect)
        {
            CreatureLevelControl.CreatureExtraEffect extraEffect;
            // Same round trip as infusions, using the text from CLLC_getEffect.
            if (!Enum.TryParse(effect, out extraEffect))
            {
                blogDebug("Failed to parse extra effect from string " + effect);
                return;
            }
            CreatureLevelControl.API.SetExtraEffectCreature(character, extraEffect);
        }


        /// <summary>
        /// Returns the enum name, which SetInfusionCreature parses back.
        /// </summary>
        public static string CLLC_getInfusion(Character character)
        {
            return CreatureLevelControl.API.GetInfusionCreature(character).ToString();
        }


        public static string CLLC_getEffect(Character character)
        {
            return CreatureLevelControl.API.GetExtraEffectCreature(character).ToString();
        }
    }
}
