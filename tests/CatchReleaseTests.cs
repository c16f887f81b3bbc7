/*
 * Checks the stone's own catch and release cycle through the player's swing. A catch stores the
 * tamed creature's prefab, name, level, health and saddle in the stone and removes the creature
 * over about two seconds. A release puts back a tamed copy that grows in to full size. Failure
 * paths, the cooldown message, the heal and buff stones, and the swing animations and timing gate
 * are covered too. Frames.Run advances game time, which every timing assertion relies on.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace PortablePals.Tests
{
    public class CatchReleaseTests : PluginTest
    {
        [Fact]
        public void Catch_StoresTheTamedCreatureAndRemovesIt()
        {
            Character boar = World.SpawnTamed(Boar, "Snout", 3);
            boar.SetHealth(60f);
            ItemDrop.ItemData stone = World.GiveStone("PalStone");
            Assert.True(World.Swing());
            // Half a second into the catch the creature is tinted and shrinking. By 2.5 s it is
            // destroyed, so Unity's bool check gives false, and the stone holds its data and slows
            // its carrier by 0.05.
            Frames.Run(0.5f);
            Assert.NotNull(boar.GetComponentInParent<TimedColor>());
            Assert.True(boar.transform.localScale.x < 1f);
            Frames.Run(2f);

            Assert.False(boar);
            Assert.Equal("Boar", stone.m_customData["PP_Prefab"]);
            Assert.Equal("Snout", stone.m_customData["PP_Name"]);
            Assert.Equal("3", stone.m_customData["PP_Lvl"]);
            Assert.Equal("60", stone.m_customData["PP_Health"]);
            Assert.Equal("false", stone.m_customData["PP_Saddle"]);
            Assert.Equal(-0.05f, stone.m_shared.m_movementModifier, 3);
        }

        [Fact]
        public void Catch_DropsTheSaddleBagAndKeepsTheSaddle()
        {
            Character horse = World.SpawnTamed(Boar, "Saddled", 1);
            var saddle = new GameObject("saddle");
            saddle.transform.SetParent(horse.transform);
            // A container under the saddle holds one Crystal. Catching drops it as one new item,
            // while PP_Saddle keeps the saddle, which the release turns back on.
            Container bag = new GameObject("bag").AddComponent<Container>();
            bag.transform.SetParent(saddle.transform);
            bag.m_inventory.AddItem(ObjectDB.instance.GetItemPrefab("Crystal").GetComponent<ItemDrop>().m_itemData.Clone());
            Tameable tameable = horse.GetComponent<Tameable>();
            tameable.m_saddle = saddle.AddComponent<Sadle>();
            tameable.SetSaddle(true);
            int dropped = Object.FindObjectsOfType<ItemDrop>().Length;

            ItemDrop.ItemData stone = Catch(horse);
            Assert.Equal("true", stone.m_customData["PP_Saddle"]);
            Assert.Equal(dropped + 1, Object.FindObjectsOfType<ItemDrop>().Length);
            Assert.True(Release(stone).m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash));
        }

        [Theory]
        [InlineData("wild")]
        [InlineData("far")]
        [InlineData("nothing aimed at")]
        public void Catch_FailsOnAWildFarOrMissingCreature(string reason)
        {
            // The creature stands 5 m away, or 15 m in the far case. Every case fails, yet the
            // attack still starts and stamps the stone's last attack time. 2.5 s later the
            // creature is alive and the stone is still empty.
            Character boar = World.SpawnTamed(Boar, "", 1, reason == "far" ? 15f : 5f);
            if (reason == "wild") boar.m_tamed = false;
            if (reason == "nothing aimed at") World.Player.m_aimedAt = null;
            ItemDrop.ItemData stone = World.GiveStone("PalStone");

            Assert.False(World.Swing());
            Assert.True(World.Player.m_attack);
            Assert.Equal(Time.time, stone.m_lastAttackTime);
            Frames.Run(2.5f);
            Assert.True(boar);
            Assert.False(stone.m_customData.ContainsKey("PP_Prefab"));
        }

        [Fact]
        public void Catch_InCooldownOrInProgress_FailsAndOnlyTheCooldownTellsWhy()
        {
            World.SpawnTamed(Boar, "", 1);
            ItemDrop.ItemData stone = World.GiveStone("PalStone");
            // With the last catch stamped just now, attemptCatch gives 0 and shows no message.
            // Stamped 4.5 s ago, the 20 s cooldown has 15.5 s left, shown as 16s.
            stone.m_customData["PP_LastCatch"] = Time.time.ToString();
            Assert.Equal(0, CatchPal.attemptCatch(World.Player, stone));
            Assert.Equal("", MessageHud.instance.m_centerMessage);

            stone.m_customData["PP_LastCatch"] = (Time.time - 4.5f).ToString();
            Assert.Equal(0, CatchPal.attemptCatch(World.Player, stone));
            Assert.Equal("Item in cooldown, try again in 16s", MessageHud.instance.m_centerMessage);
        }

        [Fact]
        public void Release_PutsTheCreatureBackTamedWithWhatWasStored()
        {
            Character boar = World.SpawnTamed(Boar, "Snout", 3);
            boar.SetHealth(60f);
            ItemDrop.ItemData stone = Catch(boar);
            float durability = stone.m_durability;

            // Released with 0.7, the creature starts below half size. After 1.5 s it is tamed,
            // enabled, at level 3, named Snout, at health 60 and full size, near the player and
            // moving. The stone's PP_Prefab is emptied and the stone loses one durability point.
            Character released = Release(stone, 0.7f);
            Assert.True(released.transform.localScale.x < 0.5f);
            Frames.Run(1.5f);
            Assert.True(released.IsTamed());
            Assert.True(released.enabled);
            Assert.Equal(3, released.GetLevel());
            Assert.Equal("Snout", released.GetComponent<Tameable>().GetText());
            Assert.Equal(60f, released.GetHealth());
            Assert.Equal(1f, released.transform.localScale.x, 3);
            Assert.True(Vector3.Distance(World.Player.transform.position, released.transform.position) < 2f);
            Assert.True(released.GetComponent<Rigidbody>().velocity.magnitude > 0f);
            Assert.Equal("", stone.m_customData["PP_Prefab"]);
            Assert.Equal(durability - 1, stone.m_durability);
            Assert.Empty(released.GetSEMan().m_statusEffects);
        }

        [Theory]
        [InlineData("PalStoneSpeed", "SE_PPSpeed")]
        [InlineData("PalStoneArmour", "SE_PPArmour")]
        public void Release_FromABuffStone_AddsItsStatusEffect(string stone, string effect)
        {
            // Each buff stone adds exactly one status effect of its own kind on release.
            Character released = Release(Catch(World.SpawnTamed(Boar, "", 1), stone));
            Assert.Equal(effect, released.GetSEMan().m_statusEffects.Single().name);
        }

        [Fact]
        public void Release_FromTheHealStone_HealsByTheMinutesInside()
        {
            Character boar = World.SpawnTamed(Boar, "", 1);
            boar.SetHealth(50f);
            ItemDrop.ItemData stone = Catch(boar, "PalStoneHeal");
            // PP_HealStart is moved 120 s into the past, so a boar stored at 50 health comes back
            // at 60. With 600 s, a boar at 95 comes back at 100, no higher, and carries SE_PPHeal.
            stone.m_customData["PP_HealStart"] = ((int)ZNet.instance.m_netTime - 120).ToString();
            Assert.Equal(60f, Release(stone).GetHealth(), 0);

            boar = World.SpawnTamed(Boar, "", 1);
            boar.SetHealth(95f);
            stone = Catch(boar, "PalStoneHeal");
            stone.m_customData["PP_HealStart"] = ((int)ZNet.instance.m_netTime - 600).ToString();
            Character healed = Release(stone);
            Assert.Equal(100f, healed.GetHealth(), 0);
            Assert.Equal("SE_PPHeal", healed.GetSEMan().m_statusEffects.Single().name);
        }

        [Fact]
        public void Release_WithABadStoredLevel_DestroysTheNewCreature()
        {
            ItemDrop.ItemData stone = Catch(World.SpawnTamed(Boar, "", 1));
            // A level that does not parse makes Release give a destroyed creature, which Unity's
            // bool check reads as false.
            stone.m_customData["PP_Lvl"] = "two";
            Assert.False(Release(stone));
        }

        [Fact]
        public void Swing_PlaysTheCatchAndReleaseAnimationsAndGatesRepeats()
        {
            World.SpawnTamed(Boar, "", 1);
            ItemDrop.ItemData stone = World.GiveStone("PalStone");
            // A catch plays emote_point as a one-level chain at speed 3. A release swing 1 s after
            // the last attack is refused, while one 1.2 s after it plays knife_stab as a
            // three-level chain at speed 0.5.
            Assert.True(World.Swing());
            Assert.Equal("emote_point", World.Player.m_currentAttack.m_attackAnimation);
            Assert.Equal(1, World.Player.m_currentAttack.m_attackChainLevels);
            Assert.Equal(3f, World.Player.m_animator.speed);
            Frames.Run(2.5f);

            // Clearing the current attack lets the refused swing show up as no new attack.
            World.Player.m_currentAttack = null;
            stone.m_lastAttackTime = Time.time - 1f;
            Assert.False(World.Swing());
            Assert.Null(World.Player.m_currentAttack);

            stone.m_lastAttackTime = Time.time - 1.2f;
            Assert.True(World.Swing());
            Assert.Equal("knife_stab", World.Player.m_currentAttack.m_attackAnimation);
            Assert.Equal(3, World.Player.m_currentAttack.m_attackChainLevels);
            Assert.Equal(0.5f, World.Player.m_animator.speed);
        }

        [Fact]
        public void Swing_WithAnotherWeapon_GoesThroughUntouched()
        {
            ItemDrop.ItemData crystal = ObjectDB.instance.GetItemPrefab("Crystal").GetComponent<ItemDrop>().m_itemData.Clone();
            // Any other item swings as usual, and its last attack time stays 0.
            World.Player.EquipItem(crystal);
            Assert.True(World.Swing());
            Assert.Equal("swing", World.Player.m_animator.m_state);
            Assert.Equal(0f, crystal.m_lastAttackTime);
        }
    }
}
