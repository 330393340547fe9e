// Stand-in for Unity: UnityEngine.EventSystems (pointer event data and the handler interfaces).
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// PointerEventData here keeps only button and delta of Unity's pointer fields.
    /// </summary>
    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public InputButton button { get; set; }
        public Vector2 delta { get; set; }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
}
