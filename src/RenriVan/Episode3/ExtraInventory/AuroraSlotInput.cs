/*
 * Forwards pointer events for one slot: hover asks Provider for text and shows it through
 * AuroraEquipmentPanel's tooltip, leaving hides it, and clicks are routed to the left or right
 * callback.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RenriVan.Episode3.ExtraInventory
{
    // small per-slot input proxy: left/right click + hover tooltip.
    public class AuroraSlotInput : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Func<string> Provider;          // returns tooltip text (null/empty = no hover)
        public Action OnLeft;
        public Action OnRight;

        /// <summary>
        /// Provider is asked again on every enter, so the tooltip always reflects the slot's
        /// current content.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { var t = Provider == null ? null : Provider(); if (!string.IsNullOrEmpty(t)) AuroraEquipmentPanel.ShowTip(t); }
        public void OnPointerExit(PointerEventData e) { AuroraEquipmentPanel.HideTip(); }
        public void OnPointerClick(PointerEventData e)
        {
            // A middle click, or any other button, does nothing.
            if (e.button == PointerEventData.InputButton.Right) OnRight?.Invoke();
            else if (e.button == PointerEventData.InputButton.Left) OnLeft?.Invoke();
        }
    }
}
