using System.Linq;
using BepInEx;
using Example;
using PortablePals;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortablePals.Tests
{
    /// <summary>
    /// Patches are process-wide, so the plug-in is loaded once, with every other plug-in's id
    /// beside it; each test then turns on only the bridges it needs, as their ids would.
    /// </summary>
    public abstract class PluginTest
    {
        public static readonly string[] OtherPlugins = { Plugin.CLLCGUID, Plugin.AllTameableGUID, Plugin.MonModGUID, Plugin.SLSGUID, Plugin.BetterRidingGUID, "RustyMods.VikingNPC", "Raelaziel.OdinHorse" };
        protected static GameObject Boar;

        static PluginTest()
        {
            World.Load(OtherPlugins);
            Boar = World.CreaturePrefab("Boar");
            ZNet.instance.m_netTime = 10000;
            Frames.Run(2f);
        }

        protected PluginTest()
        {
            Plugin.hasCLLC = Plugin.hasAT = Plugin.hasCG = Plugin.hasMonMod = Plugin.hasSLS = Plugin.hasYBR = false;
            World.Player.m_currentAttack = null;
            World.Player.GetInventory().RemoveAll();
            World.Player.m_aimedAt = null;
            MessageHud.instance.m_centerMessage = "";
            Frames.Run(0.1f);
        }

        /// <summary>
        /// Swings a new stone at a new tamed creature and waits until the catch is over.
        /// </summary>
        protected static ItemDrop.ItemData Catch(Character creature, string stone = "PalStone")
        {
            ItemDrop.ItemData item = World.GiveStone(stone);
            World.Player.m_aimedAt = creature.gameObject;
            Assert.True(World.Swing());
            Frames.Run(2.5f);
            World.Player.m_currentAttack = null;
            return item;
        }

        /// <summary>
        /// Swings the full stone and waits until the grow-in is over; returns the new creature.
        /// </summary>
        protected static Character Release(ItemDrop.ItemData stone, float after = 2.5f)
        {
            var before = Object.FindObjectsOfType<Character>().ToList();
            World.Player.EquipItem(stone);
            Assert.True(World.Swing());
            Character released = Object.FindObjectsOfType<Character>().Except(before).SingleOrDefault();
            Frames.Run(after);
            World.Player.m_currentAttack = null;
            return released;
        }
    }
}
