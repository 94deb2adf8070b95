// Stand-in for UnityEngine.EventSystems, written from the plug-in's calls: which UI object has the focus.
namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        private static EventSystem instance;

        public static EventSystem current
        {
            get
            {
                if (instance == null) instance = new GameObject("EventSystem").AddComponent<EventSystem>();
                return instance;
            }
            set => instance = value;
        }

        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
}
