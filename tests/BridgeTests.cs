/*
 * Checks how creature data kept by other mods passes through a catch and a release. Each test
 * spawns a tamed creature, turns on one compatibility flag or key list, and catches it into a
 * stone. It then asserts the text written into the stone's m_customData, releases the creature and
 * asserts what comes back. Typed mod keys carry a type suffix such as :int. Tests that change
 * shared static state (the type cache, the current culture, the console writer) put it back
 * themselves. The scale tests check that grow-in and mod size factors are each counted once.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CompatPatches;
using Example;
using UnityEngine;
using Xunit;

namespace PortablePals.Tests
{
    public class BridgeTests : PluginTest
    {
        [Fact]
        public void Api_RegistersKeysOnceAndStoresThemInTheStone()
        {
            // Registering the same key twice must leave exactly one entry in the shared key list.
            API.AddZDOToSavedValues("ApiKey");
            API.AddZDOToSavedValues("ApiKey");
            Assert.Single(SaveZDO_API.ModCompatZDOs, key => key == "ApiKey");

            Character boar = World.SpawnTamed(Boar, "", 1);
            boar.m_nview.GetZDO().Set("ApiKey", 4);
            var data = new Dictionary<string, string>();
            // The ZDO value 4 is written under ApiKey:int, the suffix naming its type;
            // AddOrUpdateCustomData then overwrites that same entry with 5.
            API.SaveDataToPalStone(boar, data);
            Assert.Equal("4", data["ApiKey:int"]);
            API.AddOrUpdateCustomData(data, "ApiKey:int", "5");
            Assert.Equal("5", data["ApiKey:int"]);
            Assert.True(API.CanCapture(boar, World.Player));
        }

        [Fact]
        public void ModZdos_AreTypedStoredAndWrittenBackOnRelease()
        {
            // With the flag cleared and the setting filled, the catch picks up these six keys.
            // Emptying the setting after the catch does not take them out of ModCompatZDOs, as the
            // later Contains check shows.
            SaveZDO_API.hasInitModCompatsZDO = false;
            Plugin.ModCompatZDOs.Value = "ModStr,ModFlt,ModInt,ModBool,ModLong,ModZero";
            Character boar = World.SpawnTamed(Boar, "", 1);
            ZDO zdo = boar.m_nview.GetZDO();
            zdo.Set("ModStr", "a");
            zdo.Set("ModFlt", 1.5f);
            zdo.Set("ModInt", 7);
            zdo.Set("ModBool", true);
            zdo.Set("ModLong", 9000000000L);
            zdo.Set("ModZero", 0L);

            // Each type gets its own suffix: 1.5f is stored as "1.5" under :flt and true as "t"
            // under :bool. The long 0 under ModZero is left out of the stone, although its key
            // stays registered.
            ItemDrop.ItemData stone = Catch(boar);
            Plugin.ModCompatZDOs.Value = "";
            Assert.Equal(new[] { "a", "1.5", "7", "t", "9000000000" }, new[] { "ModStr:str", "ModFlt:flt", "ModInt:int", "ModBool:bool", "ModLong:long" }.Select(k => stone.m_customData[k]));
            Assert.DoesNotContain("ModZero:long", stone.m_customData.Keys);
            Assert.Equal(SaveZDO_API.zdoType.Float, SaveZDO_API.CategorizedZDOs["ModFlt"]);
            Assert.Contains("ModZero", SaveZDO_API.ModCompatZDOs);

            // Release writes each value back into the new creature's ZDO with its original type
            // and removes the suffixed keys from the stone.
            zdo = Release(stone).m_nview.GetZDO();
            Assert.Equal(("a", 1.5f, 7, true, 9000000000L), (zdo.GetString("ModStr"), zdo.GetFloat("ModFlt"), zdo.GetInt("ModInt"), zdo.GetBool("ModBool"), zdo.GetLong("ModLong")));
            Assert.DoesNotContain("ModStr:str", stone.m_customData.Keys);
        }

        [Fact]
        public void ModZdos_ACachedTypeIsReadWithoutProbing()
        {
            // With Int seeded in the shared type cache, the string stored under Cached is not
            // picked up, so nothing is copied. Once an int is stored, 3 is copied as Cached:int.
            SaveZDO_API.CategorizedZDOs["Cached"] = SaveZDO_API.zdoType.Int;
            Character boar = World.SpawnTamed(Boar, "", 1);
            boar.m_nview.GetZDO().Set("Cached", "text");
            var data = new Dictionary<string, string>();
            SaveZDO_API.AddZDOsToCustomData(boar, data);
            Assert.DoesNotContain(data.Keys, k => k.StartsWith("Cached"));
            boar.m_nview.GetZDO().Set("Cached", 3);
            SaveZDO_API.AddZDOsToCustomData(boar, data);
            Assert.Equal("3", data["Cached:int"]);
            // The cache is static, so the seeded entry is removed to keep it out of other tests.
            SaveZDO_API.CategorizedZDOs.Remove("Cached");
        }

        [Fact]
        public void ReleaseData_DropsBadValuesAndKeepsUnknownSuffixesAsText()
        {
            var data = new GameObject("release").AddComponent<CatchPal.ReleaseData>();
            var custom = new Dictionary<string, string> { { "a:int", "x" }, { "b:weird", "v" }, { "c", "keep" } };
            // a:int holds x, which is not an int, so it is dropped. The unknown suffix weird falls
            // back to a string entry named b. Only the unsuffixed key c is left in the dictionary,
            // so handled keys are removed from it.
            SaveZDO_API.AddCustomDataToReleaseData(data, custom);
            Assert.Empty(data.SaveInts);
            Assert.Equal("v", data.SaveStr["b"]);
            Assert.Equal(new[] { "c" }, custom.Keys);
        }

        [Fact]
        public void Cllc_InfusionAndEffectGoThroughTheStone()
        {
            // With the flag set, infusion and extra effect are stored together as "Fire,Quick".
            // After the infusion part is replaced by an unknown name, release gives no infusion
            // but still restores Quick.
            Plugin.hasCLLC = true;
            Character boar = World.SpawnTamed(Boar, "", 1);
            CreatureLevelControl.API.SetInfusionCreature(boar, CreatureLevelControl.CreatureInfusion.Fire);
            CreatureLevelControl.API.SetExtraEffectCreature(boar, CreatureLevelControl.CreatureExtraEffect.Quick);
            ItemDrop.ItemData stone = Catch(boar);
            Assert.Equal("Fire,Quick", stone.m_customData["PP_CLLC"]);
            stone.m_customData["PP_CLLC"] = "Bogus,Quick";
            Character released = Release(stone);
            Assert.Equal(CreatureLevelControl.CreatureInfusion.None, CreatureLevelControl.API.GetInfusionCreature(released));
            Assert.Equal(CreatureLevelControl.CreatureExtraEffect.Quick, CreatureLevelControl.API.GetExtraEffectCreature(released));
        }

        [Fact]
        public void Cllc_SizeDuringTheGrowIn_IsCountedOnce()
        {
            // A level 3 boar is released with 0.7. PatchSize run during the grow-in records 1.2 in
            // CLLC_Scale, and a second run leaves the scale where the first one left it.
            ItemDrop.ItemData stone = Catch(World.SpawnTamed(Boar, "", 3));
            Character released = Release(stone, 0.7f);
            var data = new CreatureLevelControl.CreatureLevelControl.EnemyLevelData { gameObject = released.gameObject };
            CreatureLevelControl.CreatureLevelControl.PatchSize(data);
            TimedScaleAndFreeze tsf = released.GetComponent<TimedScaleAndFreeze>();
            Assert.Equal(1.2f, tsf.CLLC_Scale, 3);
            float scale = released.transform.localScale.x;
            CreatureLevelControl.CreatureLevelControl.PatchSize(data);
            Assert.Equal(scale, released.transform.localScale.x);
        }

        [Fact]
        public void CheckScales_UndoesDuplicatesAndKeepsTheFirstOfEach()
        {
            Character boar = World.SpawnTamed(Boar, "", 1);
            TimedScaleAndFreeze tsf = boar.gameObject.AddComponent<TimedScaleAndFreeze>();
            boar.transform.localScale = Vector3.one * 6f;
            // A scale equal to the reported factor, here 6 on a scale of 6, is undone back to 1.
            CatchPal.checkScales(boar.gameObject, true, tsf, 6f);
            Assert.Equal(1f, boar.transform.localScale.x);

            // With the true flag only the first factor, 1.2, is kept and 1.3 is ignored. The false
            // flag records 1.1 in DNA_Scale, so the exterior scale is 1.2 × 1.1 = 1.32.
            CatchPal.checkScales(boar.gameObject, true, tsf, 1.2f);
            CatchPal.checkScales(boar.gameObject, true, tsf, 1.3f);
            CatchPal.checkScales(boar.gameObject, false, tsf, 1.1f);
            Assert.Equal((1.2f, 1.1f), (tsf.CLLC_Scale, tsf.DNA_Scale));
            Assert.Equal(1.32f, tsf.exteriorScale.x, 3);

            // A scale of 1.1 reported again through the true flag is still divided out, leaving 1,
            // even though CLLC_Scale already holds 1.2.
            boar.transform.localScale = Vector3.one * 1.1f;
            CatchPal.checkScales(boar.gameObject, true, tsf, 1.1f);
            Assert.Equal(1f, boar.transform.localScale.x, 3);
        }

        [Fact]
        public void CreatureGenetics_DnaGoesThroughTheStone()
        {
            Plugin.hasCG = true;
            GameObject prefab = ZNetScene.instance.GetPrefab("GeneticBoar") ?? World.CreaturePrefab("GeneticBoar", typeof(CreatureGenetics.Genetics));
            Character boar = World.SpawnTamed(prefab, "", 1);
            // The three DNA bytes are kept as the text AQID under PP_CG and come back as the same
            // bytes, with delay_Size set on the released creature.
            boar.GetComponent<CreatureGenetics.Genetics>().DNA_Strand = new byte[] { 1, 2, 3 };
            ItemDrop.ItemData stone = Catch(boar);
            Assert.Equal("AQID", stone.m_customData["PP_CG"]);
            var genetics = Release(stone).GetComponent<CreatureGenetics.Genetics>();
            Assert.Equal(new byte[] { 1, 2, 3 }, genetics.DNA_Strand);
            Assert.True(genetics.delay_Size);
        }

        [Fact]
        public void AllTameable_DnaGoesThroughTheStoneAndItsSizeIsCounted()
        {
            Plugin.hasAT = true;
            GameObject prefab = ZNetScene.instance.GetPrefab("DnaBoar") ?? World.CreaturePrefab("DnaBoar", typeof(AllTameable.DNA.DNA));
            Character boar = World.SpawnTamed(prefab, "", 1);
            // The hash is stored as text and set back both on the released component and in its
            // ZDO under AT_DNA. After release with 0.1, the grow-in records 1.1 in DNA_Scale.
            boar.GetComponent<AllTameable.DNA.DNA>().DNA_hash = 12349;
            ItemDrop.ItemData stone = Catch(boar);
            Assert.Equal("12349", stone.m_customData["PP_AT"]);
            Character released = Release(stone, 0.1f);
            Assert.Equal(12349, released.GetComponent<AllTameable.DNA.DNA>().DNA_hash);
            Assert.Equal(12349, released.m_nview.GetZDO().GetLong("AT_DNA"));
            Assert.Equal(1.1f, released.GetComponent<TimedScaleAndFreeze>().DNA_Scale, 3);
        }

        /// <summary>
        /// Runs under en-US and under de-DE, whose decimal separator is a comma, so the stored
        /// "1.2" and the comma-joined colour must come out the same in both cultures.
        /// </summary>
        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void StarLevelSystem_SizeModifiersAndColourGoThroughTheStone(string culture)
        {
            Plugin.hasSLS = true;
            // The culture is the thread's current culture, so it is put back in finally even when
            // an assertion fails.
            CultureInfo before = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                Character boar = World.SpawnTamed(Boar, "", 3);
                // Sizing a level 3 boar stores 1.2 in PP_SLS_General. The colour passed as 0.9,
                // 0.1, 0.8 is stored in the order 0.1,0.8,0.9 followed by 1.
                StarLevelSystem.modules.Sizes.SizeModifications.SetSizeModification(boar.gameObject, boar.m_nview, new StarLevelSystem.common.DataObjects.CharacterCacheEntry { Level = 3 });
                boar.m_nview.GetZDO().Set("SLS_MODV2", "Fast,Big");
                StarLevelSystem.modules.APIReciever.UpdateCreatureColorization(boar, 0.9f, 0.1f, 0.8f, true);
                ItemDrop.ItemData stone = Catch(boar);
                Assert.Equal(("1.2", "Fast,Big", "0.1,0.8,0.9,1"), (stone.m_customData["PP_SLS_General"], stone.m_customData["PP_SLS_MODS"], stone.m_customData["PP_SLS_HSVE"]));

                // During the grow-in, SetSizeModification must leave the scale at the grow-in
                // value, and the colour is not yet applied. After 1.5 s of frames the modifiers,
                // the 1.2 size and the colour are all on the creature.
                Character released = Release(stone, 0.7f);
                Vector3 growIn = released.GetComponent<TimedScaleAndFreeze>().getPreviousScale();
                StarLevelSystem.modules.Sizes.SizeModifications.SetSizeModification(released.gameObject, released.m_nview, new StarLevelSystem.common.DataObjects.CharacterCacheEntry { Level = 3 });
                Assert.Equal(growIn, released.transform.localScale);
                Assert.NotEqual("0.1,0.8,0.9,1", SLS.GetSLSColor(released));
                Frames.Run(1.5f);
                Assert.Equal("Fast,Big", released.m_nview.GetZDO().GetString("SLS_MODV2"));
                Assert.Equal(1.2f, released.transform.localScale.x, 3);
                Assert.Equal("0.1,0.8,0.9,1", SLS.GetSLSColor(released));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }
        }

        [Fact]
        public void StarLevelSystem_ACreatureItNeverSizedComesBackAtItsOwnSize()
        {
            Plugin.hasSLS = true;
            // A boar that was never sized stores "0" and is released at the prefab's own scale.
            ItemDrop.ItemData stone = Catch(World.SpawnTamed(Boar, "", 1));
            Assert.Equal("0", stone.m_customData["PP_SLS_General"]);
            Character released = Release(stone);
            Assert.Equal(Boar.transform.localScale, released.transform.localScale);
        }

        [Fact]
        public void StarLevelSystem_ColourNeedsFourParts()
        {
            Character boar = World.SpawnTamed(Boar, "", 1);
            // A colour with three parts leaves it at 0,0,0,0. A part that does not parse, x, is
            // read as 0 while the other parts are kept.
            SLS.SetSLSColor(boar, "0.5,0.5,0.5");
            Assert.Equal("0,0,0,0", SLS.GetSLSColor(boar));
            SLS.SetSLSColor(boar, "0.5,x,0.7,0");
            Assert.Equal("0.5,0,0.7,0", SLS.GetSLSColor(boar));
        }

        [Fact]
        public void MonsterModifiers_GoThroughTheStone()
        {
            Plugin.hasMonMod = true;
            GameObject prefab = ZNetScene.instance.GetPrefab("ModifiedBoar") ?? World.CreaturePrefab("ModifiedBoar", typeof(MonsterModifiers.Custom_Components.MonsterModifier));
            Character boar = World.SpawnTamed(prefab, "", 1);
            // The comma-joined list in the modifiers ZDO key is stored as it is and comes back
            // split into the component's Modifiers.
            boar.m_nview.GetZDO().Set("modifiers", "Armored,Fast");
            ItemDrop.ItemData stone = Catch(boar);
            Assert.Equal("Armored,Fast", stone.m_customData["PP_MonMod"]);
            Character released = Release(stone);
            Assert.Equal(new[] { "Armored", "Fast" }, released.GetComponent<MonsterModifiers.Custom_Components.MonsterModifier>().Modifiers);
        }

        [Fact]
        public void BetterRiding_ABondedCreatureIsOnlyCaughtByItsRider()
        {
            Plugin.hasYBR = true;
            // The player's ID 42 differs from the creature's playerID 7, so the swing fails with
            // the bonded-creature message. Once the IDs match the catch works, and both playerID
            // and ownerName survive the release.
            World.Player.m_playerID = 42;
            Character boar = World.SpawnTamed(Boar, "", 1);
            boar.m_nview.GetZDO().Set("playerID", 7L);
            World.GiveStone("PalStone");
            Assert.False(World.Swing());
            Assert.Equal("Cannot capture another players bonded creature.", MessageHud.instance.m_centerMessage);

            boar.m_nview.GetZDO().Set("playerID", 42L);
            boar.m_nview.GetZDO().Set("ownerName", "Rider");
            ItemDrop.ItemData stone = Catch(boar);
            ZDO zdo = Release(stone).m_nview.GetZDO();
            Assert.Equal((42L, "Rider"), (zdo.GetLong("playerID"), zdo.GetString("ownerName")));
        }

        [Fact]
        public void OdinHorse_MaterialGoesThroughTheStone()
        {
            Character horse = World.SpawnTamed(Boar, "", 1);
            // HorseMaterial is one of the keys typed at start-up, as StartTests checks, so a plain
            // boar carries it through without any registration.
            horse.m_nview.GetZDO().Set("HorseMaterial", 3);
            Assert.Equal(3, Release(Catch(horse)).m_nview.GetZDO().GetInt("HorseMaterial"));
        }

        [Fact]
        public void VikingNpc_ACompanionDropsItsInventoryAndComesBackWithout()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Viking");
            // The Viking prefab is built only when the scene has none, with a Crystal as its
            // default item and hand transforms parented to it.
            if (prefab == null)
            {
                prefab = World.Prefab("Viking", typeof(ZNetView), typeof(VikingNPC.Companion), typeof(BaseAI), typeof(Tameable), typeof(Rigidbody), typeof(VisEquipment));
                prefab.GetComponent<Humanoid>().m_defaultItems = new[] { ObjectDB.instance.GetItemPrefab("Crystal") };
                var equipment = prefab.GetComponent<VisEquipment>();
                (equipment.m_rightHand = new GameObject("right").transform).SetParent(prefab.transform);
                (equipment.m_leftHand = new GameObject("left").transform).SetParent(prefab.transform);
            }
            var viking = (Humanoid)World.SpawnTamed(prefab, "Bjorn", 1);
            viking.GiveDefaultItems();
            // Catching drops the carried inventory as one new item on the ground. After release,
            // GiveDefaultItems adds nothing, even 1.5 s later, and VisEquipment is enabled.
            int dropped = Object.FindObjectsOfType<ItemDrop>().Length;
            ItemDrop.ItemData stone = Catch(viking);
            Assert.Equal(dropped + 1, Object.FindObjectsOfType<ItemDrop>().Length);

            var released = (Humanoid)Release(stone, 0.7f);
            released.GiveDefaultItems();
            Assert.Empty(released.GetInventory().GetAllItems());
            Frames.Run(1.5f);
            Assert.Empty(released.GetInventory().GetAllItems());
            Assert.True(released.GetComponent<VisEquipment>().enabled);
        }

        [Fact]
        public void PpSe_KeepsItsExpiryInTheZdoAndScalesListedSkills()
        {
            Character boar = World.SpawnTamed(Boar, "", 1);
            var effect = ScriptableObject.CreateInstance<PP_SE>();
            effect.ZDO_key = "PP_Test";
            // The effect lasts 3 s and repeats every 1 s. Adding it stores now + 1 under the ZDO
            // key, and 1.5 s later the stored time is still ahead, so it is renewed while the
            // effect runs.
            effect.m_ttl = 3f;
            effect.m_repeatInterval = 1f;
            effect.modifySkills = new[] { Skills.SkillType.Axes };
            var se = (PP_SE)boar.GetSEMan().AddStatusEffect(effect);
            Assert.Equal(Time.time + 1f, boar.m_nview.GetZDO().GetFloat("PP_Test"), 3);
            Frames.Run(1.5f);
            Assert.True(boar.m_nview.GetZDO().GetFloat("PP_Test") > Time.time);

            var hit = new HitData();
            // Slash 10 is left alone for a Swords attack and scaled by 0.6 to 6 for the listed
            // Axes. With Swords and All listed, a Bows attack stays at 6, while All alone scales
            // it to 3.6.
            hit.m_damage.m_slash = 10f;
            se.ModifyAttack(Skills.SkillType.Swords, ref hit);
            se.ModifyAttack(Skills.SkillType.Axes, ref hit);
            Assert.Equal(6f, hit.m_damage.m_slash, 3);
            se.modifySkills = new[] { Skills.SkillType.Swords, Skills.SkillType.All };
            se.ModifyAttack(Skills.SkillType.Bows, ref hit);
            Assert.Equal(6f, hit.m_damage.m_slash, 3);
            se.modifySkills = new[] { Skills.SkillType.All };
            se.ModifyAttack(Skills.SkillType.Bows, ref hit);
            Assert.Equal(3.6f, hit.m_damage.m_slash, 3);

            // At 3.5 s, past the 3 s life, the effect is gone and its ZDO time is reset to 0.
            Frames.Run(2f);
            Assert.Empty(boar.GetSEMan().m_statusEffects);
            Assert.Equal(0f, boar.m_nview.GetZDO().GetFloat("PP_Test"));
        }

        [Fact]
        public void DebugOutput_IsWrittenOnlyWithItsSetting()
        {
            // Console output is captured around both calls; only the call made while debugout is
            // true appears, with the [Warning:PortablePals] prefix, and the setting is set back to
            // false.
            var output = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(output);
            DBG.blogDebug("quiet");
            Plugin.debugout.Value = true;
            DBG.blogDebug("loud");
            Plugin.debugout.Value = false;
            System.Console.SetOut(console);
            Assert.Equal("[Warning:PortablePals] loud", output.ToString().Trim());
        }
    }
}
