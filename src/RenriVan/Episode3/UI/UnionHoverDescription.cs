using RenriVan.Episode3.Unions;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RenriVan.Episode3.UI;

/// <summary>On a union card: hovering it shows the union's tooltip (name, tagline, description) through the HUD; leaving hides it.</summary>
public class UnionHoverDescription : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Episode3HUD _hud;
    private UnionDef _def;

    public void Init(Episode3HUD hud, UnionDef def)
    {
        _hud = hud;
        _def = def;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_hud != null && _def != null) _hud.SetUnionTooltip(_def.Type);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // A null id hides the shared tooltip.
        _hud?.SetSkillTooltip(null);
    }
}
