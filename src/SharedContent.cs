/*
 * Marks inventory and hotbar slots with a small badge image when they hold a pal stone without a
 * stored PP_Prefab value. Each Harmony postfix first hides the badge on every slot, then enables
 * it on slots whose item qualifies, so badges left over from moved items disappear. The badge is a
 * child object named PP_CapturedBadge, created on first need and reused afterwards.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PortablePals;
using System;
using Jotunn.Managers;
using static PortablePals.Plugin;
using static PortablePals.DBG;

namespace PortablePals
{

    public class SharedContent
    {
        /// <summary>
        /// Badge placement: anchored to the slot's bottom-right corner, shifted 9 left and 34 up,
        /// 27 by 27 units.
        /// </summary>
        private static Vector2 anc_pos = new Vector2(-9, 34);
        private static Vector2 badge_size = new Vector2(27, 27);

        /// <summary>
        /// Looks up the badge without creating one, so hiding badges adds no objects to slots that
        /// never had one.
        /// </summary>
        public static Image GetExistingCapturedBadge(Transform element_trans)
        {
            Transform child_trans = element_trans.Find("PP_CapturedBadge");
            if (child_trans == null)
                return null;
            return child_trans.GetComponent<Image>();
        }

        /// <summary>
        /// Returns the slot's badge, creating it on first use. raycastTarget is off so clicks reach
        /// the slot beneath.
        /// </summary>
        public static Image GetCapturedBadge(Transform element_trans)
        {
            Transform child_trans = element_trans.Find("PP_CapturedBadge");
            if (child_trans != null)
                return child_trans.GetComponent<Image>();

            GameObject gameObject = new GameObject("PP_CapturedBadge");
            gameObject.transform.SetParent(element_trans, false);
            Image image = gameObject.AddComponent<Image>();
            image.sprite = PrefabManager.CapturedBadge;//->get or load gets shared reference, just want to make it clear
            image.raycastTarget = false;
            RectTransform rectTransform = image.rectTransform;
            rectTransform.anchorMin = new Vector2(1f, 0f);
            rectTransform.anchorMax = new Vector2(1f, 0f);
            rectTransform.pivot = new Vector2(1f, 0f);
            rectTransform.anchoredPosition = anc_pos;
            rectTransform.sizeDelta = badge_size;

            return image;
        }

        public class InventoryBadges
        {

            [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
            [HarmonyPostfix]
            private static void InventoryGrid_UpdateGui_Patch(InventoryGrid __instance)
            {
                List<ItemDrop.ItemData> allItems = __instance.m_inventory.GetAllItems();
                foreach (var element in __instance.m_elements)
                {
                    disableBadgeOverlay(element.transform);
                }

                int inventoryWidth = __instance.m_inventory.GetWidth();
                foreach (ItemDrop.ItemData item in allItems)
                {
                    // Slots are found from the item's grid position and the inventory width, and
                    // items without an element are skipped.
                    InventoryElement element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, inventoryWidth);
                    if (element == null)
                        continue;

                    SetBadgeOverlay(element.transform, item);
                }
            }

            [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
            [HarmonyPostfix]
            private static void HotkeyBar_UpdateIcons_Patch(HotkeyBar __instance, Player player)
            {
                if (!player)
                {
                    return;
                }

                if (player.IsDead())
                {
                    return;
                }

                foreach (var element in __instance.m_elements)
                {
                    disableBadgeOverlay(element.m_go.transform);
                }

                if (__instance.m_items == null)
                {
                    return;
                }

                for (int i = 0; i < __instance.m_items.Count; i++)
                {
                    ItemDrop.ItemData item = __instance.m_items[i];
                    // Hotbar items are matched to elements by their grid column, and columns past
                    // the last element are skipped.
                    int itemIndex = item.m_gridPos.x;
                    if (itemIndex > __instance.m_elements.Count - 1)
                    {
                        continue;
                    }
                    HotkeyBar.ElementData elementData = __instance.m_elements[itemIndex];
                    if (elementData == null)
                        continue;

                    SetBadgeOverlay(elementData.m_go.transform, item);
                }
            }
        }

        public static void disableBadgeOverlay(Transform element_trans)
        {
            Image badge = GetExistingCapturedBadge(element_trans);
            if (badge != null)
                badge.enabled = false;
        }

        public static void SetBadgeOverlay(Transform element_trans, ItemDrop.ItemData item)
        {
            if (IsEmptyPalStone(item))
            {
                Image image = GetCapturedBadge(element_trans);
                image.enabled = true;
            }
        }

        private static bool IsPalStone(string name)
        {
            // Ordinal comparison matches the $palstone token prefix exactly, independent of
            // culture.
            return name != null && name.StartsWith("$palstone", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// An item counts as empty when it is a pal stone and its custom data is missing, lacks
        /// PP_Prefab or holds an empty PP_Prefab. A null item or any other item is never empty.
        /// </summary>
        public static bool IsEmptyPalStone(ItemDrop.ItemData iData)
        {
            if (iData == null) return false;
            if (!IsPalStone(iData.m_shared.m_name)) return false;

            if (iData.m_customData == null)
                return true;

            string value;
            if (!iData.m_customData.TryGetValue("PP_Prefab", out value))
            {
                return true;
            }

            if (value == "")
            {
                return true;
            }

            return false;
        }
    }
}
