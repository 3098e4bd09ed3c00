// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems): skeleton declarations.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }
    public class MaskableGraphic : Graphic { protected virtual void OnPopulateMesh(VertexHelper vh) { } }
    public class Text : MaskableGraphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class Selectable : MonoBehaviour { }
    public class Button : Selectable { }
    public class Slider : Selectable { }
    public class Dropdown : Selectable { }
    public class InputField : Selectable { }
    public class ScrollRect : MonoBehaviour { }
    public class VertexHelper { }
}
namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IDragHandler { }
    public interface IScrollHandler { }
    public interface IPointerDownHandler { }
    public interface IBeginDragHandler { }
}
