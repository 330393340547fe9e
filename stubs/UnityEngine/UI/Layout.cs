// Stand-in for Unity: UnityEngine.UI canvas and layout components (CanvasScaler, GraphicRaycaster, layout groups) — settings kept, no layout pass.
namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class VerticalLayoutGroup : MonoBehaviour { }

    public class GridLayoutGroup : MonoBehaviour { }
}
