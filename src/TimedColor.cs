/*
 * Tints the colours of every renderer material under the object in equal multiplicative steps over
 * a set duration, so the final colour approaches endColorMulti times the starting colour. Start
 * turns the delay into an absolute time, computes the per-step multiplier as a root of the end
 * multiplier and collects the materials. Update applies one step whenever more than roughness
 * seconds have passed, until endTime, and OnDestroy destroys the collected materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PortablePals
{
   public class TimedColor : MonoBehaviour
   {
      public float roughness = 0.01f;
      public float startime = 0;

      private float lastTime = 0;
      public float duration = 0.7f;
      public int breakChild = 0;

      public Color endColorMulti = new Color(25, 25, 25);

      private Color colMulti;
      private float endTime;

      public Rigidbody rb;
      List<Material> materials = new List<Material>();
      int actualCyles = 0;

      bool hasEnded = false;

      void Start()
      {
         // startime arrives as a delay and is turned into an absolute time, which also sets when
         // the first step may run.
         lastTime = Time.time + startime;
         startime = lastTime;
         DBG.blogDebug("Start Color time =" + startime.ToString());

         // With a duration of 0.7 and roughness 0.01, the floor value is used: 0.7 / 0.016949153
         // gives 41 cycles, and 25 to the power 1/41 is about 1.082 per channel. Update steps at
         // roughness, so the real count is tracked in actualCyles.
         int cycles = (int)(duration / Math.Max(roughness, 0.016949153f)); // 59.mm ~ 1/60
         DBG.blogDebug("Expected num cycles=" + cycles.ToString());

         colMulti = new Color(Mathf.Pow(endColorMulti.r, 1.0f / cycles), Mathf.Pow(endColorMulti.g, 1.0f / cycles), Mathf.Pow(endColorMulti.b, 1.0f / cycles));
         endTime = startime + duration;

         var renderers = gameObject.GetComponentsInChildren<Renderer>();
         foreach (var item in renderers)
         {
            DBG.blogDebug("material added: " + item.material.name);
            // Renderer.material gives each renderer its own instance, so the tint does not spread
            // to shared materials.
            materials.Add(item.material);
         }
      }

      void OnDestroy()
      {
         // The copies are not freed with their renderers.
         foreach (var item in materials)
         {
            Destroy(item);
         }
      }


      void Update()
      {
         // Once ended, the component stays attached but does no further work.
         if (hasEnded) return;
         float t = Time.time;

         if (t > endTime)
         {
            DBG.blogDebug("ActualCycles =" + actualCyles.ToString());
            hasEnded = true;
         }
         else if (t - lastTime > roughness)
         {
            actualCyles++;

            foreach (var item in materials)
            {
               var col = item.color;
               item.color = new Color(col.r * colMulti.r, col.g * colMulti.g, col.b * colMulti.b);
            }

            lastTime = t;
         }
      }
   }
}
