using RenriVan.Episode3.ExtraInventory;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RenriVan.Episode3.UI;

/// <summary>
/// Lets the player drag a floating window by grabbing any non-interactive part of
/// it. Interactive children (buttons, sliders, dropdowns) win their own pointer
/// events, so only empty panel space and labels drag.
/// </summary>
public class AuroraDragWindow : MonoBehaviour, IBeginDragHandler, IDragHandler {
    public RectTransform Target;
    private float _scale = 1f;

    private void Awake() {
        Canvas c = GetComponentInParent<Canvas>();
        // Screen-pixel deltas are divided by the canvas scale; a near-zero scale keeps 1 to avoid
        // dividing by zero.
        if (c != null && c.scaleFactor > 0.01f) _scale = c.scaleFactor;
    }

    public void OnBeginDrag(PointerEventData e) { /* position resolved in OnDrag */ }
    public void OnDrag(PointerEventData e) {
        if (Target == null) return;
        // Builds on the stored position while one exists, so successive drags add up instead of
        // restarting from the panel's current anchor.
        Vector2 basePos = ContainerPanelDrag.Desired ?? Target.anchoredPosition;
        ContainerPanelDrag.Desired = basePos + e.delta / _scale;
    }
}

/// <summary>
/// Adds an invisible drag surface to the active container panel so chests can be
/// grabbed and moved like any other window.
///
/// We insert a drag-surface image as the panel's FIRST child, i.e. beneath the
/// chest grid/title/buttons. Those still receive pointer events first; only
/// uncovered panel area (the edges around them) catches the grab.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
public static class ChestDraggable {
    private static System.Reflection.FieldInfo _fContainer, _fGrid;
    private static void Postfix(InventoryGui __instance) {
        try {
            if (__instance == null) return;
            if (_fContainer == null) _fContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
            if (_fGrid == null) _fGrid = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
            if (_fContainer?.GetValue(__instance) == null) return;
            var grid = _fGrid?.GetValue(__instance) as InventoryGrid;
            RectTransform panel = grid != null ? grid.transform.parent as RectTransform : null;
            // UpdateInventory runs repeatedly; the named child marks a panel that already has its
            // surface.
            if (panel == null || panel.Find("AuroraDragSurface") != null) return;

            var go = new GameObject("AuroraDragSurface", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            // As the first sibling it draws and raycasts beneath every other child, so buttons and
            // slots still get their clicks.
            go.transform.SetAsFirstSibling(); // behind chest grid, title and buttons
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Extends 30 units past each side and 60 past top and bottom, giving a grab margin
            // outside the panel.
            rt.offsetMin = new Vector2(-30f, -60f); rt.offsetMax = new Vector2(30f, 60f);
            var img = go.GetComponent<Image>();
            // Near-zero alpha keeps it practically unseen while it still takes pointer raycasts.
            img.color = new Color(1f, 1f, 1f, 0.003f); // effectively invisible, but a raycast target
            img.raycastTarget = true;
            go.AddComponent<AuroraDragWindow>().Target = panel;
        } catch { /* best-effort */ }
    }
}
