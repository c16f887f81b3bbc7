/*
 * Moves tamed creatures into and out of a held stone item. attemptCatch is the entry point. An
 * empty stone starts a catch in CatchCreature, which asks the current owner via RPC_RequestCatch
 * to hand over the creature's ZDO. CatchUpdate_Repeat then polls until it owns the ZDO, saves the
 * creature into the item's custom data with SaveCreatureToItem and plays RPC_CatchEffect on every
 * peer. A filled stone goes through ReleaseCreature, which builds the creature under an inactive
 * holder so its ZDO is seeded before Awake, restores the saved state and throws it. PP_ keys in
 * custom data and the ZDO carry state between these steps.
 */
using BepInEx;
using System;
using System.Linq;
using Jotunn;
using UnityEngine;
using Jotunn.Utils;
using System.Security.Policy;
using static Character;
using System.Collections.Generic;
using HarmonyLib;
using System.Collections;

namespace PortablePals
{
    class CatchPal
    {
        
        public static GameObject Staging;

        /// <summary>
        /// Upper bound, in world units, on the distance from the player's eye to the hovered
        /// creature for a catch to start. It is compared with a strict less-than, so a distance of
        /// exactly 15 fails.
        /// </summary>
        public const int maxCatchDist = 15;
        /// <summary>
        /// ZDO bool set on a freshly released creature. RegisterRPCs plays the release effect when
        /// it finds the flag during Awake and then clears it, so the effect plays once per instance
        /// that sees it set.
        /// </summary>
        public static string releaseZDOKey = "PP_Release";

        /// <summary>
        /// Parameters for the grow-in effect on release. The creature starts at 0.1 of its stored
        /// scale, and ReleaseCreatureEffect copies these three values into TimedScaleAndFreeze.
        /// </summary>
        public static float tsf_startScale = 0.1f;
        public static float tsf_startTime = 0.6f;
        public static float tsf_duration = 1.1f;


        /// <summary>
        /// Base force for throwing a released creature, in the player's local frame.
        /// ReleaseCreature bends the y and z parts and scales the whole by the creature's mass
        /// capped at 110.
        /// </summary>
        public static Vector3 throwforce = new Vector3(-50, 450, 200);
        public static ForceMode forceMode = ForceMode.Force;
        /// <summary>
        /// Spawn offset of a released creature, rotated by the player's rotation: 0.4 to the right,
        /// 0.9 up and 0.04 back from the player's position.
        /// </summary>
        public static Vector3 throwLoc = new Vector3(0.4f, 0.9f, -0.04f);

        /// <summary>
        /// Stable hash of the PP_Catcher key, for ZDO reads by hash.
        /// </summary>
        public static int catcherHash = ("PP_Catcher").GetStableHashCode();



        /// <summary>
        /// Carries saved values onto a creature that was instantiated inside an inactive parent, so
        /// the values are on the object before its components wake. SaveToZDO copies them into the
        /// creature's ZDO. It is called from the ZNetView Awake postfix, the Character Awake prefix
        /// and Start, and the SavedData flag lets only the first call act.
        /// </summary>
        public class ReleaseData : MonoBehaviour
        {
            public float sls_Size = 1;
            public int lvl = 1;
            public float color = 0;
            /// <summary>
            /// Seconds after Start before this component removes itself. Only the component is
            /// destroyed, not the creature.
            /// </summary>
            public float duration = 3;
            /// <summary>
            /// Set at the start of SaveToZDO, before the ZNetView lookup, so a first call that
            /// finds no ZNetView still uses up the single write.
            /// </summary>
            bool SavedData = false;

            /// <summary>
            /// Typed ZDO values keyed by ZDO key name, filled by
            /// CompatPatches.SaveZDO_API.AddCustomDataToReleaseData before the creature wakes. Each
            /// dictionary goes through the matching ZDO.Set overload.
            /// </summary>
            public Dictionary<string, string> SaveStr = new Dictionary<string, string>();
            public Dictionary<string, byte[]> SaveBytes = new Dictionary<string, byte[]>();
            public Dictionary<string, float> SaveFloats = new Dictionary<string, float>();
            public Dictionary<string, int> SaveInts = new Dictionary<string, int>();
            public Dictionary<string, bool> SaveBools = new Dictionary<string, bool>();
            public Dictionary<string, long> SaveLongs = new Dictionary<string, long>();

            void Awake()
            {
            }

            private void Start()
            {
                // Start runs after the Awake hooks, so if one of them already wrote the data, this
                // call returns at the flag check. The removal is scheduled either way.
                Invoke(nameof(DestroySelf), duration);
                SaveToZDO();
            }

            public void SaveToZDO()
            {
                if (SavedData) return;
                SavedData = true;
                ZNetView nview = GetComponent<ZNetView>();
                if (nview == null) return;


                // The level is written first. Entries in the dictionaries below are written
                // afterwards, so any of them that target the same key win.
                ZDO zdo = nview.GetZDO();
                zdo.Set(ZDOVars.s_level, lvl);
                DBG.blogDebug("Release Set lvl:" + lvl);

                foreach (KeyValuePair<string, string> entry in SaveStr) {
                    zdo.Set(entry.Key, entry.Value);
                    DBG.blogDebug("Release Set Str: " + entry.Key + ":" + entry.Value);
                }

                foreach (KeyValuePair<string, byte[]> entry in SaveBytes) {
                    zdo.Set(entry.Key, entry.Value);
                    DBG.blogDebug("Release Set Byte: " + entry.Key + ":" + entry.Value);
                }

                foreach (KeyValuePair<string, float> entry in SaveFloats) {
                    zdo.Set(entry.Key, entry.Value);
                    DBG.blogDebug("Release Set Float: " + entry.Key + ":" + entry.Value);
                }
                

                foreach (KeyValuePair<string, int> entry in SaveInts) {
                    zdo.Set(entry.Key, entry.Value);
                    DBG.blogDebug("Release Set Int: " + entry.Key + ":" + entry.Value);
                }

                foreach (KeyValuePair<string, long> entry in SaveLongs) {
                    zdo.Set(entry.Key, entry.Value);
                    DBG.blogDebug("Release Set Long: " + entry.Key + ":" + entry.Value);
                }

                foreach (KeyValuePair<string, bool> entry in SaveBools) {
                    zdo.Set(entry.Key, entry.Value);
                    DBG.blogDebug("Release Set Bool: " + entry.Key + ":" + entry.Value);
                }       

                // Always set alongside the saved values, whether or not any dictionary had
                // entries.
                zdo.Set("SLS_MULT", true);
                
             

            }
            void DestroySelf()
            {
                Destroy(this);
            }
        }

        /// <summary>
        /// Runs after every Character.Awake. Both RPCs are registered on each character's view
        /// because a catch can target any creature and the RPCs are invoked on the creature's view.
        /// Then, if the ZDO carries the release flag, the grow-in effect plays and the flag is
        /// cleared so later wakes skip it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
        static void RegisterRPCs(Character __instance)
        {
            ZNetView nview = __instance.m_nview;
            nview.Register<ZDOID>("RPC_RequestCatch", RPC_RequestCatch);
            nview.Register<ZDOID, ZDOID>("RPC_CatchEffect", RPC_CatchEffect);

            // A character can wake without a ZDO; the RPC registration above has still happened.
            if (nview.GetZDO() == null)
                return;

            if (nview.GetZDO().GetBool(releaseZDOKey))
            {
                DBG.blogDebug("Has Release ZDO");
                ReleaseCreatureEffect(__instance);
                nview.GetZDO().Set(releaseZDOKey, false);

            }
        }


        /// <summary>
        /// Prefix with priority 600, so ReleaseData reaches the ZDO before prefixes at the default
        /// priority and before the original Character.Awake runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Awake)), HarmonyPrefix, HarmonyPriority(600)]
        static void CheckData(Character __instance)
        {
            if (!__instance.TryGetComponent<ReleaseData>(out var ps))
                return;

            DBG.blogDebug("Pre Character awake");
            ps.SaveToZDO();
        }

        /// <summary>
        /// Covers the case where the ZNetView wakes after the Character prefix. Whichever hook runs
        /// first does the write, because of the SavedData flag.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Awake"), HarmonyPostfix]
        static void CheckDataPost(ZNetView __instance)
        {
            if (!__instance.TryGetComponent<ReleaseData>(out var ps))
                return;

            DBG.blogDebug("Post ZNV awake");
            ps.SaveToZDO();
        }

        /// <summary>
        /// Returns 0 when nothing happened, 1 when a stored creature was released and 2 when a
        /// catch was started. A stone whose PP_Prefab is set is treated as full and released.
        /// Otherwise the cooldown is checked and the creature under the cursor is tried.
        /// </summary>
        public static int attemptCatch(Player plr, ItemDrop.ItemData item)
        {
            if (plr.InAttack())
            {
                DBG.blogDebug("In Attack");
                return 0;
            }

            // A missing or empty PP_Prefab means the stone is empty, and a release writes an empty
            // string back.
            if (item.m_customData.TryGetValue("PP_Prefab", out string lastName)
                && (lastName ?? "") != "")
            {
                if (ReleaseCreature(plr, item) == null)
                {
                    return 0;
                }

                // Each release costs one durability point. The value is first clamped to the
                // maximum, so 120 against a maximum of 100 becomes 99.
                if (item.m_shared.m_useDurability)
                {
                    float durabilityLoss = item.GetMaxDurability();

                    // not likely, but just in case it has gone negative
                    if (item.m_durability > durabilityLoss)
                    {
                        item.m_durability = durabilityLoss;
                    }
                    item.m_durability -= 1;
                }
                return 1;

            }

            // Resets the stone's walking penalty to its resting value. CatchCreature lowers it to
            // -0.9 once a catch is underway, and regainControl_Repeat brings it back.
            item.m_shared.m_movementModifier = -0.05f;

            // PP_LastCatch holds Time.time as text. A difference under 0.3 s counts as the same
            // catch still running and is refused silently. A difference under the configured
            // cooldown shows the remaining seconds: with cooldown 10 and difference 3.4, the
            // message says (int)(10 - 3.4 + 1) = 7s. A missing or unparsable value skips both
            // checks.
            if (float.TryParse(item.m_customData.GetValueSafe("PP_LastCatch"), out float lastCatch))
            {
                // Abs keeps the difference positive if the stored time is later than the current
                // Time.time.
                float timeDifference = Math.Abs(lastCatch - Time.time);


                if (timeDifference < 0.3f)
                {
                    DBG.blogDebug("Catch already in Progress");
                    return 0;
                }
                else if (timeDifference < Plugin.cooldown.Value)
                {
                    DBG.blogDebug("In Cooldown:" + lastCatch);
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Item in cooldown, try again in " + (int)(Plugin.cooldown.Value - (timeDifference) + 1) + "s");
                    return 0;
                }
            }

            Character hovCreature = null;
            GameObject hoverObj = null;
            // Only a Character under the cursor counts. A hovered non-character object leaves
            // hovCreature null and ends in the no-creature path.
            plr.FindHoverObject(out hoverObj, out hovCreature);
            if (hovCreature != null)
            {
                // Measured from the eye to the creature's origin.
                if (Vector3.Distance(plr.m_eye.position, hovCreature.transform.position) < maxCatchDist)
                {
                    DBG.blogDebug("hovering=" + hovCreature.m_name);

                    if (CatchCreature(plr, item, hovCreature))
                    {
                        return 2;
                    }
                    DBG.blogDebug("Failed to attempt catch=" + hovCreature.name);
                    return 0;                    
                }
                else
                {
                    DBG.blogDebug("to far away from=" + hovCreature.name);
                    return 0;
                }
            }

            DBG.blogDebug("no creature to catch");

            return 0;
        }

        /// <summary>
        /// Starts a catch and returns true once the ownership request and polling are under way;
        /// the creature itself is saved later in CatchUpdate_Repeat. Refuses invalid views, untamed
        /// creatures and anything API.CanCapture rejects. Also refuses while another catch recorded
        /// on the creature is younger than 5 seconds of network time.
        /// </summary>
        private static bool CatchCreature(Player plr, ItemDrop.ItemData item, Character hovCreature)
        {
            if (!hovCreature.m_nview.IsValid())
                return false;

            if (!hovCreature.IsTamed())
            {
                // No Effect on wild creatures
                return false;
            }

            if (!API.CanCapture(hovCreature, plr))
                return false;
            // Heavily slows the holder while the catch runs. regainControl_Repeat lifts this back
            // to -0.05 in steps of 0.2.
            item.m_shared.m_movementModifier = -0.9f;


            ZDO creatureZDO = hovCreature.m_nview.GetZDO();
            long catcher = creatureZDO.GetLong(CatchPal.catcherHash);
            DBG.blogDebug("Catcher uid=" + catcher);




            // A nonzero UserID means some player has already recorded a catch on this creature.
            // With PP_CatcherTime 100 and net time 103, 3 < 5, so the catch is refused. At 106 the
            // old claim is overridden.
            if ((creatureZDO.GetZDOID("PP_Catcher").UserID) != 0)
            {
                DBG.blogDebug("Already has Catcher ZDOID");
                if ((ZNet.instance.m_netTime - creatureZDO.GetFloat("PP_CatcherTime")) < 5)
                {
                    return false;
                }
                DBG.blogDebug("Time has passed, attempting Catch");
            }

            if (catcher != 0)
            {
                DBG.blogDebug("Already has Catcher");
            }





            // Stamped before the network steps, so a second use within 0.3 s is refused in
            // attemptCatch as already in progress.
            item.m_customData.addOrUpdateCustomData<string>("PP_LastCatch", Time.time + "");
            DBG.blogDebug("Set lastCatch to: " + Time.time);


            // Records the catching player's ZDOID and the net time. CatchUpdate_Repeat compares
            // this ZDOID's UserID with the creature's ZDO owner to decide that ownership has
            // arrived.
            creatureZDO.Set("PP_Catcher", plr.m_nview.GetZDO().m_uid);
            creatureZDO.Set("PP_CatcherTime", (float)ZNet.instance.m_netTime);
            DBG.blogDebug("Set ZDOID");



            ZDOID PP_Catcher_ZDOID = creatureZDO.GetZDOID("PP_Catcher");
            ZDOID creatureZdoid = creatureZDO.m_uid;
            DBG.blogDebug("found ZDOID");

            GameObject go = ZNetScene.instance.FindInstance(PP_Catcher_ZDOID);
            DBG.blogDebug("go name=" + go.name);


            // Sent to everybody. Only the peer that currently owns the creature's ZDO hands
            // ownership to the sender in RPC_RequestCatch; the others only log.
            hovCreature.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_RequestCatch", creatureZdoid);

            // Polling runs on the creature, 0.1 s per step, until this client owns the ZDO.
            hovCreature.StartCoroutine(CatchUpdate(hovCreature));






            return true;
        }

        /// <summary>
        /// Returns the local player's right-hand item when its drop prefab name contains PalStone
        /// and the creature is still valid and tamed. Otherwise it returns null, which makes
        /// CatchUpdate_Repeat skip the save.
        /// </summary>
        private static ItemDrop.ItemData GetPalStone(Player plr, Character hovCreature)
        {
            if (!hovCreature.m_nview.IsValid())
                return null;

            if (!hovCreature.IsTamed())
            {
                // No Effect on wild creatures
                return null;
            }

            ItemDrop.ItemData rightItem = plr.m_rightItem;
            if (rightItem == null)
                return null;

            if (!rightItem.m_dropPrefab.name.Contains("PalStone"))
            {
                return null;
            }
            return rightItem;
        }
        /// <summary>
        /// Writes everything needed to rebuild the creature into the item's custom data, as strings
        /// under PP_ keys, and always returns true. Times are stored so ReleaseCreature can restore
        /// them against its own network time: PP_LastFed and PP_growTime as elapsed seconds,
        /// PP_HealStart as the absolute capture time. Items carried by companions and by a saddle's
        /// container are dropped at the creature's position.
        /// </summary>
        public static bool SaveCreatureToItem(Character hovCreature, ItemDrop.ItemData item)
        {
            // Save Infosss to item

            Dictionary<string, string> cd = item.m_customData;

            cd.addOrUpdateCustomData<string>("PP_Prefab", hovCreature.m_nview.GetPrefabName());

            cd.addOrUpdateCustomData<string>("PP_Name", hovCreature.m_nview.GetZDO().GetString(ZDOVars.s_tamedName));

            cd.addOrUpdateCustomData<string>("PP_Lvl", hovCreature.m_level.ToString());
            cd.addOrUpdateCustomData<string>("PP_Health", hovCreature.GetHealth().ToString());

            // The ZDO stores the last feeding as ticks. Dividing by TicksPerSecond gives seconds,
            // and subtracting that from net time gives the age of the feeding: fed at 900 s and
            // captured at 1000 s stores 100. A creature never fed has 0 ticks, so its stored age
            // equals the whole net time.
            float timeFeedDiff = (hovCreature.m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding) / (float)TimeSpan.TicksPerSecond);
            int lastFed = (int)(ZNet.instance.m_netTime - timeFeedDiff);
            cd.addOrUpdateCustomData<string>("PP_LastFed", lastFed + "");


            // check Growup and adjust by seconds

            Growup growUp = hovCreature.gameObject.GetComponent<Growup>();
            if (growUp)
            {
                // The same conversion for the spawn time, so PP_growTime is the creature's age in
                // seconds at capture. Only creatures with a Growup component store it.
                float timeGrowDiff = (hovCreature.m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) / (float)TimeSpan.TicksPerSecond);
                int growTime = (int)(ZNet.instance.m_netTime - timeGrowDiff);
                DBG.blogDebug("growTime " + growTime);
                cd.addOrUpdateCustomData<string>("PP_growTime", growTime + "");
            }


            // save healStart time in seconds
            cd.addOrUpdateCustomData<string>("PP_HealStart", ((int)ZNet.instance.m_netTime)+ "");

            // Humanoids keep their seed, which a release writes back into the ZDO. Humanoids whose
            // type name contains Companion also have their inventory dropped on the ground.
            if (hovCreature is Humanoid hum) {
                cd.addOrUpdateCustomData<string>("PP_Seed", hum.m_seed + "");

                if (hovCreature.GetType().Name.Contains("Companion")) {
                    dropInventory(hum.GetInventory(), hovCreature.transform.position);
                }
            }


            DBG.blogDebug("Health=" + hovCreature.GetHealth());

            // Each optional integration stores its key only when its flag on Plugin is set. CLLC
            // data is the infusion and the effect joined by a comma, which ReleaseCreature splits
            // again.
            if (Plugin.hasCLLC)
            {
                cd.addOrUpdateCustomData<string>("PP_CLLC", CompatPatches.CLLC.CLLC_getInfusion(hovCreature) + "," + CompatPatches.CLLC.CLLC_getEffect(hovCreature));
            }
            if (Plugin.hasCG)
            {
                cd.addOrUpdateCustomData<string>("PP_CG", CompatPatches.CreatureGenetics_API.GetDNA(hovCreature));
            }
            if (Plugin.hasAT)
            {
                cd.addOrUpdateCustomData<string>("PP_AT", CompatPatches.AllTame_API.GetDNA(hovCreature));
            }
            if (Plugin.hasMonMod)
            {
                cd.addOrUpdateCustomData<string>("PP_MonMod", CompatPatches.MonsterMod.getModifiers(hovCreature));
            }
            
            if (Plugin.hasSLS)
            {
                CompatPatches.SLS.SaveSLSValues(cd, hovCreature);
            }
            

            API.SaveDataToPalStone(hovCreature, cd);
            Tameable tameable = hovCreature.m_baseAI.m_tamable;
            // PP_Saddle is always written, true or false, so an earlier true cannot survive a
            // later capture without a saddle. The saddle container's contents are dropped where
            // the creature stands.
            if (tameable != null && tameable.HaveSaddle())
            {
                DBG.blogDebug("Has Saddle");
                cd.addOrUpdateCustomData<string>("PP_Saddle", "true");
                
                Sadle saddle = tameable.m_saddle;
                if (saddle != null)
                {
                    Container inv = saddle.GetComponentInChildren<Container>();
                    if (inv != null)
                    {
                        dropInventory(inv.m_inventory, hovCreature.transform.position);
                    }
                }
            }
            else
            {
                cd.addOrUpdateCustomData<string>("PP_Saddle", "false");
            }

            return true;
        }

        /// <summary>
        /// Drops every item in inv at pos, each with its whole stack and a random roll about the z
        /// axis.
        /// </summary>
        public static void dropInventory(Inventory inv, Vector3 pos)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            DBG.blogDebug("Dropping Inventory");
            foreach (ItemDrop.ItemData wep in items)
            {
                ItemDrop.DropItem(wep, wep.m_stack, pos, Quaternion.Euler(0, 0, UnityEngine.Random.Range(0, 360)));
            }
        }

        /// <summary>
        /// Plays the grow-in effect on a released creature. It adds a TimedScaleAndFreeze, shrinks
        /// the creature to 0.1 of its stored scale, hides hand visuals and disables the Character
        /// component. Called from ReleaseCreature on the releasing client and from the Awake patch
        /// on instances that see the release flag.
        /// </summary>
        private static void ReleaseCreatureEffect(Character character)
        {
            DBG.blogDebug("Releasing Creature Effect");
            GameObject cGo = character.gameObject;
            TimedScaleAndFreeze tsf = cGo.AddComponent<TimedScaleAndFreeze>();
            tsf.ZNetDestroy = false;
            tsf.startScale = tsf_startScale;
            tsf.startimeScale = tsf_startTime;
            tsf.duration = tsf_duration;
            tsf.roughness = 0.02f;
            tsf.breakChild = -1;


            ZNetView nview = character.m_nview;
            if (nview && nview.IsValid())
            {
                // The scale saved as PP_Scale at release is the target size. Without a valid view,
                // the current local scale is used instead.
                tsf.ogScale = nview.GetZDO().GetVec3("PP_Scale", Vector3.one);
            }
            else
            {
                DBG.blogWarning("Failed to grab zdo scale for " + character.name);
                tsf.ogScale = cGo.transform.localScale;
            }


            // Starts from 0.1 of the target; a target of 1.2 starts at 0.12.
            character.transform.localScale = tsf.ogScale * tsf_startScale;




            if (!cGo)
            {
                DBG.blogWarning("Failed to release " + character.name);
                return;
            }
            VisEquipment visEq = cGo.GetComponent<VisEquipment>();


            if (Plugin.hasCG)
            {
                CompatPatches.CreatureGenetics_API.addDNA(cGo);
            }

            // For creatures with visible equipment, the hand slots are hidden and VisEquipment is
            // disabled, and humanoids receive their default items.
            if (visEq != null)
            {
                DBG.blogDebug("has visequ");
                visEq.m_rightHand.gameObject.SetActive(false);
                visEq.m_leftHand.gameObject.SetActive(false);
                visEq.enabled = false;
                Humanoid humanoid = character as Humanoid;
                if (humanoid != null)
                {
                    humanoid.GiveDefaultItems();
                }
            }
            else
            {
                DBG.blogDebug("no visequ");
            }

            cGo.SetActive(true);
            character.enabled = false;
        }

        /// <summary>
        /// Decides whether a scale factor applied to go is new or a repeat. A factor of 1, a factor
        /// above 5, or one equal within 0.001 to an already recorded DNA or CLLC factor is undone
        /// by dividing localScale by it. Otherwise it is recorded once per source, where 1 means
        /// not yet recorded, and multiplied into exteriorScale. Example: a CLLC factor of 1.2 with
        /// CLLC_Scale 1 records 1.2, and a second 1.2 then matches and divides localScale by 1.2.
        /// </summary>
        public static void checkScales(GameObject go, bool isCLLC, TimedScaleAndFreeze tsf, float scale)
        {
            if (scale == 1 ||
                scale > 5 ||
                Math.Abs(tsf.DNA_Scale - scale) < 0.001 ||
                Math.Abs(tsf.CLLC_Scale - scale) < 0.001

                )
            {
                DBG.blogDebug("Seems like duplicate Scale=" + scale);
                // Dividing by 1 leaves the scale unchanged, so the scale == 1 case only logs.
                go.transform.localScale /= scale;
            }
            else
            {
                if (isCLLC)
                {
                    if (tsf.CLLC_Scale != 1)
                    {
                        DBG.blogDebug("Postfix Already Scaled by CLLC ");
                    }
                    else
                    {
                        tsf.CLLC_Scale = scale;
                        DBG.blogDebug("CLLC Scale Modified by " + scale + ": lvl=" + go.GetComponent<Character>().GetLevel() + ": tamed=" + go.GetComponent<Character>().m_tamed);
                        tsf.exteriorScale *= scale;
                    }
                }
                else
                {
                    if (tsf.DNA_Scale != 1)
                    {
                        DBG.blogDebug("Postfix Already Scaled by DNA ");
                    }
                    else
                    {
                        DBG.blogDebug("DNA Scale Modified by " + scale);
                        tsf.DNA_Scale = scale;
                        tsf.exteriorScale *= scale;
                    }
                }
            }
        }

        /// <summary>
        /// Runs while the creature is still inactive, before its Awake. API hooks get the custom
        /// data first, then SLS and CG data are applied, CG only when the stone has a PP_CG key.
        /// </summary>
        public static void ReleaseCreature_PreAwake(Character creature, ItemDrop.ItemData palstone)
        {
            API.ReleaseCreature_PreAwake(creature, palstone.m_customData);

            if (Plugin.hasSLS)
            {
                CompatPatches.SLS.SetSLSData(palstone.m_customData, creature);
            }
            if (Plugin.hasCG && palstone.m_customData.TryGetValue("PP_CG", out string dna)) {
                CompatPatches.CreatureGenetics_API.setDNA(creature, dna);
            }
        }
        /// <summary>
        /// AT data is applied only when PP_AT parses as a long.
        /// </summary>
        public static void ReleaseCreature_PostAwake(Character creature, ItemDrop.ItemData palstone)
        {
            API.ReleaseCreature_PostAwake(creature, palstone.m_customData);

            if (Plugin.hasAT && palstone.m_customData.TryGetValue("PP_AT", out string dna) && long.TryParse(dna, out long hash))
            {
                CompatPatches.AllTame_API.setDNA(creature.gameObject, hash, 0);
            }
        }
        public static void ReleaseCreature_PostRelease(Character creature, TimedScaleAndFreeze tsf)
        {
            if (Plugin.hasSLS)
            {
                CompatPatches.SLS.SetSLSColorFromZDO(creature);
            }
        }

        /// <summary>
        /// Rebuilds the stored creature in front of the player and returns its Character. Returns
        /// null when the prefab is unknown or the view cannot be owned. Values that must be in the
        /// ZDO before Awake go into ReleaseData while the creature sits under an inactive holder.
        /// After it wakes and this client owns it, tamed state, name, saddle, health, feeding and
        /// growth are restored, then the grow-in effect starts and the body is thrown.
        /// </summary>
        private static Character ReleaseCreature(Player plr, ItemDrop.ItemData item)
        {


            DBG.blogDebug("Releasing Creature local");
            Dictionary<string, string> cd = item.m_customData;
            cd.TryGetValue("PP_Prefab", out string prefabName);

            // attemptCatch calls this only with a non-empty PP_Prefab, so prefabName is set here.
            GameObject creaturePrefab = ZNetScene.instance.GetPrefab(prefabName.GetStableHashCode());

            if (!creaturePrefab)
            {
                return null;
            }

            Vector3 releaseLoc = plr.transform.position + plr.transform.rotation * throwLoc;
            Vector3 startScale = creaturePrefab.transform.localScale;
            
            DBG.blogDebug("StartScale=" + startScale);


            // Instantiating under an inactive parent keeps the new creature's Awake from running
            // until it is detached. Fields set in between are therefore seen by the Awake hooks.
            GameObject tempObject = new GameObject("tempObject");
            tempObject.SetActive(false);
            // Random yaw between 0 and 360 degrees.
            GameObject newCreature = UnityEngine.Object.Instantiate(creaturePrefab, releaseLoc, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0), tempObject.transform);


            int scaleCount = 0;
           


            //Once Character Awake gets called, all data is loaded
            ReleaseData data = newCreature.AddComponent<ReleaseData>();
            
            Character character = newCreature.GetComponent<Character>();
            // Set before Awake so the creature wakes as tamed.
            character.m_tamed = true;



            // A missing or unparsable PP_Lvl marks the release as failed. The creature is still
            // built and is destroyed further down.
            bool hasError = false;
            if (Int32.TryParse(cd.GetValueSafe("PP_Lvl"), out int level)) {
                data.lvl = level;
            } else {
                hasError = true;
            }


            CompatPatches.SaveZDO_API.AddCustomDataToReleaseData(data, cd);
            ReleaseCreature_PreAwake(character, item);

            // Detaching from the inactive holder lets the creature become active and wake, which
            // is when ReleaseData writes into the ZDO. The holder is not needed after that.
            newCreature.transform.SetParent(null);
            UnityEngine.Object.Destroy(tempObject);



            ZNetView nview = newCreature.GetComponent<ZNetView>();

            // The rest writes to the ZDO, so this client must own it. Ownership is claimed once
            // and checked again.
            if (nview == null || !nview.IsValid())
            {
                return null;
            }
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            if (!nview.IsOwner())
            {
                return null;
            }


            ZDO zdo = nview.GetZDO();
            DBG.blogDebug("lvl=" + zdo.GetInt(ZDOVars.s_level));



            // The original cooldown stamp is kept and written back at the end. The stamp set below
            // only lasts while this method runs, so a release does not start a catch cooldown.
            cd.TryGetValue("PP_LastCatch", out string ogLastCatch);
            // Marks the held stone empty; attemptCatch treats an empty PP_Prefab as a stone ready
            // to catch.
            plr.RightItem.m_customData.addOrUpdateCustomData<string>("PP_Prefab", "");
            item.m_customData.addOrUpdateCustomData<string>("PP_LastCatch", Time.time + "");
            DBG.blogDebug("Scale=" + newCreature.transform.localScale);
            // Resets to the prefab's scale, captured before instantiation.
            newCreature.transform.localScale = startScale;
            DBG.blogDebug("Created Creature");
            // Flags the ZDO so other instances of this creature play the grow-in effect when they
            // wake. This client plays it directly below.
            character.m_nview.GetZDO().Set(releaseZDOKey, true);

            // Saddle state goes into the ZDO and, when the creature's AI has a Tameable, through
            // SetSaddle.
            if (cd.TryGetValue("PP_Saddle", out string hasSaddle) && hasSaddle == "true")
            {
                DBG.blogDebug("Attempting Saddle");
                character.m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                if (character.m_baseAI != null && character.m_baseAI.m_tamable != null)
                {
                    DBG.blogDebug("Attempting Set Saddle");
                    character.m_baseAI.m_tamable.SetSaddle(true);
                }
            }

            DBG.blogDebug("Scale(" + scaleCount++ + ")=" + newCreature.transform.localScale.x);

            if (character is Humanoid humanoid)
            {
                if (cd.TryGetValue("PP_Seed", out string seedStr) && Int32.TryParse(seedStr, out int seed)) {
                    humanoid.m_seed = seed;
                    character.m_nview.GetZDO().Set(ZDOVars.s_seed, seed, true);
                    DBG.blogDebug("Set Seed");                
                }
            }

            // The tamed flag is written to the ZDO and also sent as RPC_SetTamed on the view.
            character.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
            character.m_nview.InvokeRPC("RPC_SetTamed", true);

            // Names are applied through Tameable.SetText. Without a Tameable, any component whose
            // type name contains Tameable and that has a public SetText is tried by reflection,
            // stopping at the first one that succeeds.
            if (cd.TryGetValue("PP_Name", out string Name) && Name != "")
            {
                if (newCreature.TryGetComponent<Tameable>(out Tameable t))
                {
                    t.SetText(Name);
                }
                else
                {
                    List<Component> list = (newCreature.GetComponents(typeof(Component)).ToList());
                    foreach(Component c in list)
                    {
                        if (c.GetType().Name.Contains("Tameable"))
                        {
                            DBG.blogDebug("found alt Tameable with: " + c.GetType());
                            System.Reflection.MethodInfo setText = c.GetType().GetMethod("SetText");
                            if (setText != null)
                            {
                                try
                                {
                                    setText.Invoke(c, new object[] { Name });
                                    break;
                                }
                                catch
                                {
                                    DBG.blogDebug("Failed SetText in " + c.GetType());
                                }
                            }
                            else
                            {
                                DBG.blogDebug("no method SetText found in " + c.GetType());
                            }
                        }
                    }
                }
            }
            else
            {
                DBG.blogDebug("No Specific Name");
            }
            
            if (Plugin.hasCLLC)
            {
                if (cd.TryGetValue("PP_CLLC", out string cllc))
                {
                    // The format from SaveCreatureToItem is infusion,effect. Without a comma, only
                    // the infusion is applied.
                    string[] split = cllc.Split(',');
                    CompatPatches.CLLC.SetInfusionCreature(character, split[0]);
                    if (split.Length > 1)
                    {
                        CompatPatches.CLLC.SetExtraEffectCreature(character, split[1]);
                    }
                }
            }

            if (Plugin.hasMonMod)
            {
                if (cd.TryGetValue("PP_MonMod", out string monmods))
                {
                    CompatPatches.MonsterMod.SetModifiers(character, monmods);
                }
            }

            DBG.blogDebug("Scale(" + scaleCount++ + ")=" + newCreature.transform.localScale.x);


            // Status Effects
            string pieceName = item.m_dropPrefab.name;
            bool healBuff = false;
            if (pieceName.Contains("Speed"))
            {
                DBG.blogDebug("Speed PalStone");
                character.GetSEMan().AddStatusEffect(Plugin.prefabManager.SE_SpeedBuff);
            }
            else if (pieceName.Contains("Armour"))
            {
                DBG.blogDebug("Armour PalStone");
                character.GetSEMan().AddStatusEffect(Plugin.prefabManager.SE_ArmorBuff);
            }
            else if (pieceName.Contains("Heal"))
            {
                DBG.blogDebug("Heal PalStone");
                healBuff = true;
                character.GetSEMan().AddStatusEffect(Plugin.prefabManager.SE_HealBuff);
            }

            // A failed level parse, or a creature that is not tamed after the steps above, is
            // destroyed. Unity destroys it at the end of the frame, so the steps below still run
            // on it.
            if (hasError || !character.IsTamed())
            {
                DBG.blogDebug("Error Occured, Destryoing Creature");
                UnityEngine.Object.Destroy(newCreature);
            }

            newCreature.SetActive(true);
            DBG.blogDebug("localScale pre DNA Set=" + newCreature.transform.localScale);

            // Stored as PP_Scale for ReleaseCreatureEffect on every instance that plays the
            // grow-in effect.
            character.m_nview.GetZDO().Set("PP_Scale", newCreature.transform.localScale);



            // Only a positive stored health is applied; unparsable text parses to 0 and is
            // skipped.
            if (cd.TryGetValue("PP_Health", out string healthstr))
            {
                DBG.blogDebug("Attempting Health");
                float.TryParse(healthstr, out float palStoneHealth);
                if(palStoneHealth > 0) 
                {
                    character.SetHealth(palStoneHealth);
                    DBG.blogDebug("Health Read=" + character.GetHealth());
                }
            }


            // PP_HealStart is the net time at capture, so seconds is how long the creature was
            // stored. healPercent is capped at the missing fraction of health. Example: 0.05 per
            // minute for 600 s gives 0.5. At 80% health the cap is 0.2, so the creature heals 0.2
            // of max health, to full.
            if (cd.TryGetValue("PP_HealStart", out string healStartTimeStr))
            {
                float.TryParse(healStartTimeStr, out float healStartTime);

                if (healBuff && healStartTime > 0)
                {
                    DBG.blogDebug("healStartTimeStr=" + healStartTime);
                    DBG.blogDebug("ZNet.instance.m_netTime=" + (int)ZNet.instance.m_netTime);
                    float seconds = (float)(ZNet.instance.m_netTime - healStartTime);
                    DBG.blogDebug("seconds=" + seconds);
                    if (seconds > 0)
                    {
                        float healPercent = Plugin.percentHealPerMin.Value * seconds / 60;
                        DBG.blogDebug("healPercent=" + healPercent);
                        float maxHealPercent = 1 - character.GetHealthPercentage();
                        DBG.blogDebug("maxHealPercent=" + maxHealPercent);
                        character.SetHealth(character.GetHealth() + character.GetMaxHealth() * Math.Min(healPercent, maxHealPercent));
                        DBG.blogDebug("Health healed=" + character.GetHealth());
                    }
                }
            }
            // Turns the stored age back into a timestamp: the last feeding becomes the current
            // time minus the age, clamped at 0 ticks. PP_LastFed 100 at current time 5000 s sets
            // the last feeding to 4900 s in ticks. A stored 0 leaves the prefab's value.
            if (cd.TryGetValue("PP_LastFed", out string feedStr))
            {
                DBG.blogDebug("Attempting LastFed");
                float.TryParse(feedStr, out float lastFedFloat);
                if (lastFedFloat != 0)
                {
                    long ticks = Math.Max(ZNet.instance.GetTime().Ticks - Convert.ToInt64(lastFedFloat * TimeSpan.TicksPerSecond), 0);
                    DBG.blogDebug("lastFed =" + lastFedFloat + ", ticks=" + ticks);
                    character.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ticks);
                }
            }
            // The same conversion turns PP_growTime into the spawn time, only when the creature
            // has a Growup component.
            if (character.gameObject.TryGetComponent<Growup>(out Growup growUp)
                && cd.TryGetValue("PP_growTime", out string growTimeStr))
            {
                DBG.blogDebug("Attempting GrowTime");
                float.TryParse(growTimeStr, out float growTimeFloat);
                if (growTimeFloat != 0)
                {
                    long ticks = Math.Max(ZNet.instance.GetTime().Ticks - Convert.ToInt64(growTimeFloat * TimeSpan.TicksPerSecond), 0);
                    DBG.blogDebug("grow =" + growTimeFloat + ", ticks=" + ticks);
                    character.m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ticks);
                }
            }


            // This scale, the one saved as PP_Scale, replaces the ogScale that
            // ReleaseCreatureEffect read from the ZDO.
            startScale = newCreature.transform.localScale;

            ReleaseCreatureEffect(character);
            ReleaseCreature_PostAwake(character, item);
            newCreature.GetComponent<TimedScaleAndFreeze>().ogScale = startScale;

            // CLear Inventories if companion
            if (character.GetType().Name.Contains("Companion"))
            {
                newCreature.GetComponent<TimedScaleAndFreeze>().clearInv = true;
            }

            // weightAdjust is the mass capped at 110, minus 10, so the multiplier weightAdjust +
            // 10 is the capped mass. Heavier creatures get less lift and more forward push. Mass
            // 60 gives 50, so the force is (-50, 404.5, 300) times 60 in the player's frame. Mass
            // 110 or more gives (-50, 359.1, 400) times 110.
            float weightAdjust = Math.Min(newCreature.GetComponent<Rigidbody>().mass, 110) - 10;

            newCreature.GetComponent<Rigidbody>().AddForce(plr.transform.rotation * new Vector3(throwforce.x,
                                                                                                    throwforce.y - 100 * weightAdjust / 110,
                                                                                                    throwforce.z + 220 * weightAdjust / 110)
                                                            * (weightAdjust + 10), forceMode);


            item.m_customData.addOrUpdateCustomData<string>("PP_LastCatch", ogLastCatch);



            return character;
        }




        /// <summary>
        /// Runs on every peer that receives the request; uid is the sender. Only the peer owning
        /// the creature's ZDO hands ownership to uid. The catcher sees the change through polling
        /// in CatchUpdate_Repeat.
        /// </summary>
        private static void RPC_RequestCatch(long uid, ZDOID creature)
        {
            GameObject go = ZNetScene.instance.FindInstance(creature);
            ZLog.Log("Player " + uid.ToString() + " wants to catch " + go.name + " im: " + ZDOMan.GetSessionID().ToString());
            ZNetView nview = go.GetComponent<Character>().m_nview;
            if (nview.IsOwner())
            {
                nview.GetZDO().SetOwner(uid);
                ZLog.Log("  Setting Owner to " + uid.ToString());
                return;
            }

            if (nview.GetZDO().GetOwner() == uid)
            {
                ZLog.Log("  but they are already the owner PP");
                return;
            }

            ZLog.Log("  but neither I nor the requesting player are the owners PP");
        }

        /// <summary>
        /// Waits 0.1 s and runs one polling step. CatchUpdate_Repeat starts a new instance of this
        /// while ownership has not arrived.
        /// </summary>
        private static IEnumerator CatchUpdate(Character creature)
        {
            yield return new WaitForSeconds(0.1f);
            CatchUpdate_Repeat(creature);
            yield break;
        }
        /// <summary>
        /// Waits time seconds, then eases the movement penalty with repetition enabled.
        /// </summary>
        private static IEnumerator regainControl(Player plr, float time)
        {
            yield return new WaitForSeconds(time);
            regainControl_Repeat(plr, true);
            yield break;
        }

        /// <summary>
        /// Raises the held stone's movement modifier by 0.2 per call until it reaches -0.05,
        /// crossfading the animator back to movement each time. With repeat set, it schedules
        /// itself every 0.1 s until done. From -0.9 the steps are -0.7, -0.5, -0.3, -0.1; then -0.1
        /// + 0.2 passes -0.05, so the value is set to -0.05.
        /// </summary>
        private static void regainControl_Repeat(Player plr, bool repeat = false)
        {
            ItemDrop.ItemData rightItem = plr.RightItem;
            if (rightItem == null || !rightItem.m_dropPrefab.name.Contains("PalStone"))
            {
                DBG.blogDebug("Invalid Item to regain control from");
                return;
            }
            DBG.blogDebug("Forcing Movement");

            
            plr.m_animator.CrossFade("Base Layer.Movement", 0.25f);
            if (rightItem.m_shared.m_movementModifier + 0.2f >= -0.05f)
            {                
                DBG.blogDebug("Regained control");
                rightItem.m_shared.m_movementModifier = -0.05f;
            }
            else
            {
                DBG.blogDebug("decreasing movement penalty");
                rightItem.m_shared.m_movementModifier += 0.2f;
                if (!repeat) { return; }
                plr.StartCoroutine(regainControl(plr, 0.1f));
            }
        }

        /// <summary>
        /// One polling step on the catching client. When the ZDO owner equals the UserID of the
        /// recorded catcher, the creature is saved into the held stone, the catch effect is sent to
        /// everybody and control returns after 1.1 s. Otherwise the penalty is eased by one step
        /// and polling continues. If the view is no longer valid, polling stops.
        /// </summary>
        private static void CatchUpdate_Repeat(Character creature)
        {
            ZNetView nview = creature.m_nview;
            if (nview.IsValid())
            {
                ZDOID PP_Catcher_ZDOID = nview.GetZDO().GetZDOID("PP_Catcher");
                long uidOfNewOwner = PP_Catcher_ZDOID.UserID;
                long owner = nview.GetZDO().GetOwner();
                DBG.blogDebug("found UID=" + uidOfNewOwner);
                DBG.blogDebug("owner=" + owner);

                // Fetched before the owner check. It is null unless the local player still holds a
                // stone, and a null skips the save with a warning.
                ItemDrop.ItemData palstone = GetPalStone(Player.m_localPlayer, creature);

                
                if (uidOfNewOwner == owner)
                {
                    
                    ZLog.Log("I can finally Catch");
                    
                    if (palstone != null &&  SaveCreatureToItem(creature, palstone))
                    {
                        creature.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_CatchEffect", nview.GetZDO().m_uid, PP_Catcher_ZDOID);
                    }
                    else
                    {
                        DBG.blogWarning("Failed to save creature data to Item");
                    }
                    Player.m_localPlayer.StartCoroutine(regainControl(Player.m_localPlayer, 1.1f));
                }
                else
                {
                    regainControl_Repeat(Player.m_localPlayer);

                    ZLog.Log("Im still not the owner");
                    creature.StartCoroutine(CatchUpdate(creature));
                }
            }
        }

        /// <summary>
        /// Runs on every peer. The caught creature is put under a new inactive holder with a
        /// TimedDestruction triggered for 2 s, while TimedScaleAndFreeze moves it toward a point in
        /// front of the catcher and shrinks it from 1 to 0.01.
        /// </summary>
        private static void RPC_CatchEffect(long uid, ZDOID creature, ZDOID catcher)
        {
            GameObject catchGo = ZNetScene.instance.FindInstance(creature);
            Character character = catchGo.GetComponent<Character>();
            GameObject catcherGo = ZNetScene.instance.FindInstance(catcher);
            
            if (!character.m_nview.IsValid())
            {
                return;
            }

            // Reparenting under the inactive holder hides the creature until the holder is
            // activated at the end, so every component is configured before any of them runs.
            GameObject holderGo = new GameObject("holder");
            holderGo.SetActive(false);
            holderGo.transform.position = character.transform.position;
            character.transform.parent = holderGo.transform;


            holderGo.AddComponent<TimedColor>();

            TimedDestruction timedDestruction = holderGo.AddComponent<TimedDestruction>();
            timedDestruction.Trigger(2f);



            TimedScaleAndFreeze tsf = character.gameObject.AddComponent<TimedScaleAndFreeze>().SetRB(character.GetComponent<Rigidbody>());

            // Needed values
            Vector3 endPos = catcherGo.transform.position + catcherGo.transform.rotation * new Vector3(0.288f, 1.8141f, 0.91f);
            // The end point is offset from the catcher in its local frame: 0.288 to the right,
            // 1.814 up and 0.91 forward.
            tsf.SetEndPos(endPos);
            tsf.startScale = 1f;
            tsf.endScale = 0.01f;
            tsf.startimeMove = 0.3f;
            tsf.startimeScale = 0f;
            tsf.roughness = 0.0f;
            tsf.breakChild = -1;
            tsf.setFinalScale = false;

            
            

            holderGo.SetActive(true);
            
        }

    }
}
