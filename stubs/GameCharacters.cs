// Stand-in for the game's creatures and players (Character, Humanoid, Player, Tameable, BaseAI and
// the parts they carry), their status effects and the swing of a weapon (Attack).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public SEMan m_seman;
    public string m_name = "";
    public float m_health = 10f;
    public int m_level = 1;
    public bool m_tamed;

    /// <summary>
    /// Level and tamed state come from the ZDO when it holds them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        if (m_nview.GetZDO() == null) return;
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
    }

    public void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public bool IsTamed() => m_tamed;
    public bool IsPlayer() => this is Player;
    public bool IsDead() => GetHealth() <= 0f;
    public int GetLevel() => m_level;
    public SEMan GetSEMan() => m_seman;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showSkill = false)
    {
        if (this == Player.m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop.ItemData m_rightItem;
    public int m_seed;
    public bool m_attack;
    public Attack m_currentAttack;
    private float m_attackEnd;

    public ItemDrop.ItemData RightItem => m_rightItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Any item is put straight into the right hand and triggerEquipEffects is ignored, while the
    /// game checks that the item can be equipped and unequips what the slot held.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return item != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            m_inventory.AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone());
        }
    }

    /// <summary>
    /// A swing of the right-hand item; it lasts a second.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = m_rightItem;
        if (weapon == null || InAttack()) return false;
        var attack = new Attack();
        if (!attack.Start(this, m_zanim, weapon, Time.time - weapon.m_lastAttackTime)) return false;
        m_currentAttack = attack;
        m_attackEnd = Time.time + 1f;
        return true;
    }

    public bool InAttack() => m_currentAttack != null && Time.time < m_attackEnd;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public long m_playerID;
    public GameObject m_aimedAt;
    public CraftingStation m_currentStation;

    public long GetPlayerID() => m_playerID;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>
    /// What the player aims at: the object and the creature it belongs to.
    /// </summary>
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = m_aimedAt ? m_aimedAt : null;
        hoverCreature = hover ? hover.GetComponentInParent<Character>() : null;
    }

    public void AppendEquipmentModifierTooltips(ItemDrop.ItemData item, StringBuilder text)
    {
        if (item.m_shared.m_movementModifier != 0f)
        {
            text.AppendFormat("\n$item_movement_modifier: <color=orange>{0}%</color>", (item.m_shared.m_movementModifier * 100f).ToString("+0;-0"));
        }
    }
}

public class Attack
{
    public string m_attackAnimation = "swing";
    public int m_attackChainLevels;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon, float timeSinceLastAttack)
    {
        // Only the animation trigger is set, while the game's Attack.Start also checks and spends
        // stamina and sets the attack up from the weapon.
        zanim.SetTrigger(m_attackAnimation);
        return true;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    public void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetSpeed(float speed) => m_animator.speed = speed;
    /// <summary>
    /// The trigger is set only on the local Animator, while the game also sends it on to the other
    /// peers.
    /// </summary>
    public void SetTrigger(string name) => m_animator.SetTrigger(name);
}

public class BaseAI : MonoBehaviour
{
    public Tameable m_tamable;

    public void Awake()
    {
        m_tamable = GetComponent<Tameable>();
    }
}

public class Tameable : MonoBehaviour
{
    public Sadle m_saddle;

    private ZDO GetZDO() => GetComponent<ZNetView>().GetZDO();

    public void SetText(string text) => GetZDO().Set(ZDOVars.s_tamedName, text);
    public string GetText() => GetZDO().GetString(ZDOVars.s_tamedName);
    public bool HaveSaddle() => m_saddle && GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    public void SetSaddle(bool enabled)
    {
        GetZDO().Set(ZDOVars.s_haveSaddleHash, enabled);
        if (m_saddle) m_saddle.gameObject.SetActive(enabled);
    }
}

public class Sadle : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory();
}

public class Growup : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
}

public class TimedDestruction : MonoBehaviour
{
    public void Trigger(float timeout) => Invoke(nameof(DestroyNow), timeout);

    public void DestroyNow()
    {
        if (TryGetComponent(out ZNetView view) && view.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>
/// A character's status effects: each added one is a copy, set up on the character, updated every
/// frame and stopped when its time is up.
/// </summary>
public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>
    /// Each call adds a new copy even when an effect of the same name is active, and resetTime,
    /// itemLevel and skillLevel are ignored, while the game refreshes an effect it already has
    /// instead.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToList())
        {
            statusEffect.UpdateStatusEffect(dt);
            if (statusEffect.IsDone())
            {
                statusEffect.Stop();
                m_statusEffects.Remove(statusEffect);
            }
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect statusEffect in m_statusEffects) statusEffect.ModifyAttack(skill, ref hitData);
    }
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public float m_time;
    public float m_repeatInterval;
    public float m_msgTimer;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;
    private GameObject[] m_startEffectInstances = new GameObject[0];

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }

    public void TriggerStartEffects()
    {
        Transform t = m_character.transform;
        m_startEffectInstances = m_startEffects.Create(t.position, t.rotation, t, t.localScale.x);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        foreach (GameObject effect in m_startEffectInstances) Destroy(effect);
    }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_scale;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale = 1f)
    {
        return m_effectPrefabs.Where(e => e.m_prefab).Select(e =>
        {
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot, e.m_attach ? baseParent : null);
            if (e.m_scale) go.transform.localScale *= scale;
            return go;
        }).ToArray();
    }
}

public class HitData
{
    public DamageTypes m_damage;

    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4 }

    public enum DamageModifier { Normal, VeryResistant }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }
    }
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Axes = 7, Bows = 8, All = 999 }
}
