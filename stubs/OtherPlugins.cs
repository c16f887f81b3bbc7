// Stand-ins for the other plug-ins that the plug-in bridges to: Creature Genetics, Star Level System,
// Monster Modifiers, Creature Level & Loot Control, AllTameable and VikingNPC. Each has only the
// members that the plug-in calls or patches, keeping its data on the creature and its ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace CreatureGenetics
{
    public class CreatureGenetics
    {
        // Bound by the plug-in when it loads.
        public static ConfigEntry<bool> EggOverlay;
    }

    /// <summary>
    /// A creature's DNA strand; a strand left in the ZDO under CG_DNA is taken up at the start.
    /// </summary>
    public class Genetics : MonoBehaviour
    {
        public byte[] DNA_Strand = new byte[0];
        public bool delay_Size;

        public void Start()
        {
            byte[] stored = GetComponent<ZNetView>().GetZDO().GetByteArray("CG_DNA");
            if (stored != null) DNA_Strand = stored;
        }
    }
}

namespace CreatureGenetics.SharedContent
{
    /// <summary>
    /// Creature Genetics' own slot badges, for eggs; this project has no eggs, so they draw nothing.
    /// </summary>
    public class InventoryBadges
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetBadgeOverlay(Transform element_trans, ItemDrop.ItemData item)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void disableBadgeOverlay(Transform element_trans)
        {
        }
    }
}

namespace StarLevelSystem.common
{
    public class DataObjects
    {
        public const string SLS_SIZE = "SLS_SIZE";

        public class CharacterCacheEntry
        {
            public int Level = 1;
        }
    }
}

namespace StarLevelSystem.modules
{
    public static class APIReciever
    {
        public static bool UpdateCreatureColorization(Character creature, float value, float hue, float saturation, bool emission)
        {
            SkinnedMeshRenderer renderer = creature.GetComponentInChildren<SkinnedMeshRenderer>();
            if (!renderer || renderer.material == null) return false;
            renderer.material.SetFloat("_Hue", hue);
            renderer.material.SetFloat("_Saturation", saturation);
            renderer.material.SetFloat("_Value", value);
            renderer.material.SetColor("_EmissionColor", emission ? Color.white : new Color(0, 0, 0, 0));
            return true;
        }
    }
}

namespace StarLevelSystem.modules.Sizes
{
    public static class SizeModifications
    {
        /// <summary>
        /// Each star adds a tenth to the size; the size is kept in the ZDO.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetSizeModification(GameObject obj, ZNetView zview, common.DataObjects.CharacterCacheEntry characterCache, bool update = false, float bonus = 0.0f)
        {
            Vector3 size = Vector3.one * (1f + 0.1f * (characterCache.Level - 1) + bonus);
            obj.transform.localScale = size;
            zview.m_zdo.Set(common.DataObjects.SLS_SIZE, size);
        }
    }
}

namespace MonsterModifiers.Custom_Components
{
    /// <summary>
    /// A creature's modifiers, read from the ZDO key "modifiers" at the start.
    /// </summary>
    public class MonsterModifier : MonoBehaviour
    {
        public Character character;
        public List<string> Modifiers = new List<string>();

        public void Start()
        {
            character = GetComponent<Character>();
            string stored = character.m_nview.GetZDO().GetString("modifiers", "");
            if (stored != "") Modifiers = stored.Split(',').ToList();
        }
    }
}

namespace CreatureLevelControl
{
    public enum CreatureInfusion { None, Lightning, Fire, Frost, Poison, Chaos, Spirit }

    public enum CreatureExtraEffect { None, Aggressive, Quick, Regenerating, Curious, Splitting, Armored, Summoner, Mending }

    public static class API
    {
        public static CreatureInfusion GetInfusionCreature(Character character) => (CreatureInfusion)character.m_nview.GetZDO().GetInt("CL&LC infusion");
        public static void SetInfusionCreature(Character character, CreatureInfusion infusion) => character.m_nview.GetZDO().Set("CL&LC infusion", (int)infusion);
        public static CreatureExtraEffect GetExtraEffectCreature(Character character) => (CreatureExtraEffect)character.m_nview.GetZDO().GetInt("CL&LC effect");
        public static void SetExtraEffectCreature(Character character, CreatureExtraEffect effect) => character.m_nview.GetZDO().Set("CL&LC effect", (int)effect);
    }

    public class CreatureLevelControl
    {
        public class EnemyLevelData
        {
            public GameObject gameObject;
        }

        /// <summary>
        /// Each level above the first adds a tenth to the creature's size.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PatchSize(EnemyLevelData originalData)
        {
            Character character = originalData.gameObject.GetComponent<Character>();
            originalData.gameObject.transform.localScale *= 1f + 0.1f * (character.GetLevel() - 1);
        }
    }
}

namespace AllTameable
{
    public static class DBG
    {
        public static void blogDebug(object o) => System.Diagnostics.Debug.WriteLine(o);
    }
}

namespace AllTameable.DNA
{
    /// <summary>
    /// A tamed creature's DNA: the hash gives its size and colour, the size also its health. The
    /// traits are set at the start.
    /// </summary>
    public class DNA : MonoBehaviour
    {
        public long DNA_hash;
        public float m_size = 1f;
        public float m_hue;

        public void Start()
        {
            ParseMSG();
            setTraits();
        }

        public void ParseMSG()
        {
            m_size = 0.9f + Math.Abs(DNA_hash % 5) * 0.05f;
            m_hue = Math.Abs(DNA_hash / 5 % 10) / 10f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setTraits()
        {
            transform.localScale *= m_size;
        }

        public void restoreColor()
        {
            SkinnedMeshRenderer renderer = GetComponentInChildren<SkinnedMeshRenderer>();
            if (renderer) renderer.material.SetFloat("_Hue", m_hue);
        }

        public void setAttributes()
        {
            Character character = GetComponent<Character>();
            character.m_health = character.m_health * m_size;
        }

        public void SetZDO()
        {
            GetComponent<ZNetView>().GetZDO().Set("AT_DNA", DNA_hash);
        }
    }
}

namespace VikingNPC
{
    // A companion: a humanoid that carries an inventory and is given default items.
    public class Companion : Humanoid
    {
    }
}
