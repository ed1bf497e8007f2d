// Stand-in for small parts of Unity UI Extensions (namespace UnityEngine.UI.Extensions): the
// GetOrAddComponent extension, UIExtensionsInputManager and TabEventData.
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public static class ExtentionMethods
    {
        /// <summary>The component of type <typeparamref name="T"/> on the object, added when there is none.</summary>
        public static T GetOrAddComponent<T>(this GameObject child) where T : Component
        {
            T result = child.GetComponent<T>();
            if (result == null)
                result = child.AddComponent<T>();
            return result;
        }
    }

    /// <summary>Where UI Extensions reads the pointer from.</summary>
    public static class UIExtensionsInputManager
    {
        public static Vector3 MousePosition => Input.mousePosition;
    }

    /// <summary>Selection event data that tells whether focus moved backwards (Shift+Tab).</summary>
    public class TabEventData : BaseEventData
    {
        public bool NavigateBackwards { get; set; }

        public TabEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }
}
