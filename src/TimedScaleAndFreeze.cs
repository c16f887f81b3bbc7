/*
 * Grows an object from startScale to full size over a duration and can drift it toward endLoc.
 * When finished, it finalises the object and removes either itself or the whole networked object.
 * Start resolves the net view, turns the delays into absolute times, records ogScale and shrinks
 * the object. Each scale step first folds in any scale change made by other code since its last
 * write, then rewrites the scale. After endTime it sets the final scale, calls
 * CatchPal.ReleaseCreature_PostRelease, and removeSelf restores equipment, detaches a child,
 * clears the release flag and destroys.
 */
using System;
using System.Linq;
using UnityEngine;

namespace PortablePals
{
   public class TimedScaleAndFreeze : MonoBehaviour
   {
      public float roughness = 0.05f;//20fps
      public float startimeScale = 1f;
      public float startimeMove = 0.4f;

      private float lastTimeScale = 0f;
      private float lastTimeMove = 0f;
      public float duration = 1f;
      public int breakChild = 0;

      public float startScale = 0.01f;
      public float endScale = 1f;

      public float maxMovePercent = 0.1f;
      public Vector3 endLoc = Vector3.zero;
      public bool ZNetDestroy = true;

      private bool firstUpdate = true;

      public float CLLC_Scale = 1;
      public float DNA_Scale = 1;
      public bool setFinalScale = true;
      public bool clearInv = false;
      public bool pastStart = false;

      public float sls_Size = 1;

      public Vector3 exteriorScale = Vector3.one;
      /// <summary>
      /// Holds the rigidbody's original constraints saved by SetRB, restored when the child is
      /// broken off.
      /// </summary>
      RigidbodyConstraints constraints = 0;

      private float timeMulti;
      /// <summary>
      /// A zero value means Start takes the current localScale as the base size.
      /// </summary>
      public Vector3 ogScale;
      private float endTime;

      private Vector3 previousScale;

      public Rigidbody rb;

      public ZNetView m_nview;
      void Start()
      {
         if (m_nview == null)
         {
            m_nview = GetComponent<ZNetView>();
         }
         if (m_nview == null)
         {
            m_nview = GetComponentInParent<ZNetView>();
         }

         lastTimeScale = Time.time + startimeScale;
         startimeScale = lastTimeScale;
         lastTimeMove = Time.time + startimeMove;
         startimeMove = lastTimeMove;

         DBG.blogDebug("Start Time Scale =" + startimeScale.ToString());

         // Growth per second. With a start of 0.01, an end of 1 and a duration of 1, this is 0.99,
         // so after half a second the factor is 0.505.
         timeMulti = (endScale - startScale) / duration;
         if (ogScale == Vector3.zero)
         {
            ogScale = transform.localScale;
         }
         DBG.blogDebug("ogScale =" + ogScale.ToString());

         if (Plugin.hasSLS && sls_Size == 1 && gameObject.TryGetComponent(out CatchPal.ReleaseData data))
         {
            //undo sls scale added on creature, added back after CLLC scaling
            sls_Size = data.sls_Size / ogScale.x;
         }
         // If ReleaseData gives a size of 1.2 and ogScale.x is 1.5, then sls_Size becomes 0.8 and
         // the base scale drops to 1.2.
         ogScale *= sls_Size;
         DBG.blogDebug("post SLS =" + ogScale.ToString());

         //wait until start time
         transform.localScale = ogScale * startScale;

         // This is the baseline for spotting outside scale changes on the first step.
         previousScale = transform.localScale;

         endTime = startimeScale + duration;
      }


      void Update()
      {
         float t = Time.time;
         if (t > endTime)
         {
            if (setFinalScale)
            {
               //set final scale here, this combines exterior scale (DNA and CLLC) scale
               transform.localScale = Vector3.Scale(exteriorScale, ogScale);
               DBG.blogDebug("finalScale=" + transform.localScale.ToString());
               // endScale is overwritten with the actual final x scale.
               endScale = transform.localScale.x;

               CatchPal.ReleaseCreature_PostRelease(gameObject.GetComponent<Character>(), this);
            }

            removeSelf();
            
         }
         else
         {
            if (t - lastTimeScale > roughness)
            {
               // Compares the current scale with this component's last write. If other code scaled
               // the object by 1.1, exteriorScale keeps that 1.1 through every later rewrite.
               // Ratios from a near-zero previous scale can be huge; those with magnitude 5 or
               // more are ignored, while an unchanged ratio has magnitude about 1.73.
               Vector3 scaler = new Vector3(transform.localScale.x / previousScale.x, transform.localScale.y / previousScale.y, transform.localScale.z / previousScale.z);
               if (scaler.magnitude < 5)
               {
                  exteriorScale = Vector3.Scale(exteriorScale, scaler);
               }
               else
               {
                  DBG.blogDebug("scaler Scale too high =" + scaler.ToString() + ", scale=" + transform.localScale.ToString());
               }
               
               if(transform.localScale.x / previousScale.x != 1)
               {
                  DBG.blogDebug("exterior Scale =" + exteriorScale.ToString() + ", scale=" + transform.localScale.ToString());
               }
               //scale by exterior scale
               transform.localScale = Vector3.Scale(exteriorScale, ogScale) * (startScale + timeMulti * (t - startimeScale));

               previousScale = transform.localScale;
               lastTimeScale = t;

               // On the first scale step only, a disabled Character is switched back on.
               if (firstUpdate)
               {
                  Character character = gameObject.GetComponent<Character>();
                  if (character)
                  {
                     if (character.enabled == false)
                     {
                        character.enabled = true;
                     }
                  }
                  firstUpdate = false;
               }

               // Clears the inventory on each step while both flags are set. Once a clear finds
               // items, clearInv turns false, so removeSelf skips its own clear.
               if (clearInv && pastStart)
               {
                  if (gameObject.TryGetComponent(out Humanoid human))
                  {
                     Inventory inv = human.GetInventory();
                     if (inv.m_inventory.Count() > 0)
                     {
                        clearInv = false;
                     }
                     inv.RemoveAll();
                     inv.Changed(false, false);
                  }
               }

            }
            // ===========MOVING===========
            if (t - lastTimeMove > roughness && endLoc != Vector3.zero)
            {
               if (endLoc != Vector3.zero)
               {
                  transform.position = Vector3.MoveTowards(transform.position, endLoc, maxMovePercent * Vector3.Distance(transform.position, endLoc));
               }
               lastTimeMove = t;
            }
         }
      }

      public Vector3 getPreviousScale()
      {
         return previousScale;
      }
      public void SetEndPos(Vector3 location)
      {
         endLoc = location;
         DBG.blogDebug("End loc =" + endLoc.ToString());
      }

      /// <summary>
      /// Freezes the rigidbody, keeps its old constraints for removeSelf and returns this for
      /// chaining.
      /// </summary>
      public TimedScaleAndFreeze SetRB(Rigidbody freeze_rb)
      {
         rb = freeze_rb;
         constraints = rb.constraints;
         rb.constraints = RigidbodyConstraints.FreezeAll;
         return this;
      }

      /// <summary>
      /// Each cleanup step sits in its own try block, so one failure does not stop the later steps
      /// or the final destroy.
      /// </summary>
      public void removeSelf()
      {
         Humanoid humanoid = gameObject.GetComponent<Humanoid>();
         if (this.clearInv && humanoid != null)
         {
            Inventory inv = humanoid.GetInventory();
            DBG.blogDebug("inv pre size=" + inv.m_inventory.Count().ToString());
            DBG.blogDebug("Clearing Inventory");
            inv.RemoveAll();
            DBG.blogDebug("inv post size=" + inv.m_inventory.Count().ToString());
            inv.Changed(false, false);
         }
         //re-enable visequip
         try
         {
            VisEquipment veq = gameObject.GetComponentInChildren<VisEquipment>();
            if (veq != null && veq.enabled == false)
            {
               veq.enabled = true;
               veq.m_rightHand.gameObject.SetActive(true);
               veq.m_leftHand.gameObject.SetActive(true);
               if (humanoid != null)
               {
                  humanoid.EquipItem(humanoid.RightItem, true);
                  DBG.blogDebug("Equipped right Item:" + humanoid.RightItem);
               }

            }
         }
         catch
         {
            DBG.blogWarning("Failed VisEquip");
         }
         try
         {
            // An index out of range, including a negative one, skips detaching. Constraints are
            // restored only when a child was actually detached.
            if (breakChild >= 0 && breakChild < transform.childCount)
            {
               DBG.blogDebug("Breaking Child " + gameObject.name);
               Transform child = transform.GetChild(breakChild);
               if (child)
               {
                  child.parent = null;
                  if (rb != null)
                  {
                     rb.constraints = constraints;
                  }
               }
            }
         }
         catch
         {
            DBG.blogWarning("Failed Break Child");
         }
         try
         {
            ZNetView znv = gameObject.GetComponent<ZNetView>();
            // The release flag is written only when it is set and the view is valid.
            if (znv != null && znv.IsValid() && znv.GetZDO().GetBool(CatchPal.releaseZDOKey))
            {
               DBG.blogDebug("Removing Release ZDO");
               znv.GetZDO().Set(CatchPal.releaseZDOKey, false);
            }
         }
         catch
         {
            DBG.blogWarning("Failed reset releaseZDO");
         }

         DestroyNow();
      }



      /// <summary>
      /// With ZNetDestroy off, only this component is removed. Otherwise an unowned view is
      /// claimed, and only the owner destroys the networked object. Without a net view, nothing is
      /// destroyed.
      /// </summary>
      public void DestroyNow()
      {
         if (this.ZNetDestroy == false)
         {
            DBG.blogDebug("Destroying tsf component in " + this.gameObject.name);
            Destroy(this);
         }
         else
         {
            if (m_nview)
            {
               if (m_nview.IsValid())
               {
                  if (!m_nview.HasOwner())
                  {
                     m_nview.ClaimOwnership();
                  }
                  if (m_nview.IsOwner())
                  {
                     DBG.blogDebug("Destroying Znet in " + this.gameObject.name);
                     ZNetScene.instance.Destroy(gameObject);
                  }
               }
            }
            else
            {
               DBG.blogDebug("Not Owner, waiting for owner to destroy " + this.gameObject.name);
            }
         }
      }
   }
}
