using UnityEngine;
using UnityEngine.EventSystems;

namespace RenriVan.Episode3.UI;

/// <summary>On a skill node: entering it shows that node's tooltip and highlights its route; leaving it clears both.</summary>
public class SkillHoverWatcher : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Episode3HUD Hud;
    public string SkillId;

    public void OnPointerEnter(PointerEventData eventData)
    {
        SkillTreeHoverController.HoveredNodeId = SkillId;
        Hud?.SetSkillTooltip(SkillId);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Another node may already have taken the hover; only our own is cleared.
        if (SkillTreeHoverController.HoveredNodeId == SkillId) SkillTreeHoverController.HoveredNodeId = null;
        Hud?.SetSkillTooltip(null);
    }
}
