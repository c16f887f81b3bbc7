/*
 * A status effect that stores its expiry time on the character's networked ZDO under the key
 * ZDO_key, and can scale outgoing damage for chosen skills. Setup writes Time.time plus the length
 * to that key. While a repeat interval is set, UpdateStatusEffect keeps pushing the stored time
 * forward, and Stop writes zero back. Setup must run before the other overrides, because it
 * captures the net view they write through.
 */
using System.Linq;
using UnityEngine;
using Jotunn;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;

namespace PortablePals
{
   public class PP_SE : StatusEffect
   {
      public string ZDO_key = "";
      public float m_lvl = 1;
      public float m_length = 600f;
      /// <summary>
      /// Multiplier passed to the damage Modify call, so a 100 damage hit becomes 60.
      /// </summary>
      public float m_damageMod = 0.6f;//40% decrease
      public Skills.SkillType[] modifySkills = new Skills.SkillType[0];

      ZNetView m_nview;
      public override void Setup(Character character)
      {
         m_character = character;
         if (!string.IsNullOrEmpty(m_startMessage))
         {
            m_character.Message(m_startMessageType, m_startMessage, 0, null, false);
         }
         m_nview = m_character.m_nview;
         if (m_nview.IsValid())
         {
            if (m_repeatInterval > 0f)
            {
               // With a repeat interval of 5 at Time.time 100, the ZDO holds 105, and each renewal
               // pushes it forward by another interval.
               m_length = m_repeatInterval; //for repeated increases, reset to repeat interval
            }
            DBG.blogDebug("Setting " + ZDO_key + " to time " + (Time.time + m_length).ToString());
            // The write is skipped when the view is invalid, but TriggerStartEffects still runs.
            m_nview.GetZDO().Set(ZDO_key, Time.time + m_length);
         }

         this.TriggerStartEffects();
      }

      public override void UpdateStatusEffect(float dt)
      {
         this.m_time += dt;
         if (m_repeatInterval > 0)//reducing hit is indefinite
         {
            this.m_msgTimer += dt;
            // With an interval of 5 and dt 0.02, the renewal fires once the timer passes 5, then
            // the timer restarts from zero.
            if (this.m_msgTimer > this.m_repeatInterval)
            {
               DBG.blogDebug("resetting timer for " + ZDO_key + " to time " + (Time.time + m_repeatInterval).ToString());
               this.m_msgTimer = 0f;
               this.m_nview.GetZDO().Set(ZDO_key, Time.time + m_repeatInterval);
            }
         }
      }

      public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
      {
         if (modifySkills.Length == 0)
         {
            return;//nothing happens
         }

         // Only the first entry is checked for All; All elsewhere in the array matches only
         // through Contains.
         if (modifySkills.Contains(skill) || modifySkills[0] == Skills.SkillType.All)
         {
            hitData.m_damage.Modify(m_damageMod);
         }
      }

      /// <summary>
      /// Zero marks the key as expired for readers, so a later Setup can start a fresh timer.
      /// </summary>
      public override void Stop()
      {
         base.Stop();
         //for renewing timer
         m_nview.GetZDO().Set(ZDO_key, 0f);

      }
   }

}
