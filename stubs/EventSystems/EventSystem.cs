// Stand-in for UnityEngine.EventSystems.EventSystem, BaseInputModule and BaseRaycaster (Unity is not
// available here): the current event system, the selection, and raycasts through the enabled raycasters.
// Pointer input comes from the device (UnityEngine.Host.Device), which plays the input module's part.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        [SerializeField] GameObject m_FirstSelected;
        [SerializeField] bool m_sendNavigationEvents = true;
        [SerializeField] int m_DragThreshold = 10;

        GameObject m_CurrentSelected;
        bool m_SelectionGuard;

        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set
            {
                int index = s_Systems.IndexOf(value);
                if (index < 0)
                    return;
                s_Systems.RemoveAt(index);
                s_Systems.Insert(0, value);
            }
        }

        public bool sendNavigationEvents
        {
            get => m_sendNavigationEvents;
            set => m_sendNavigationEvents = value;
        }

        public int pixelDragThreshold
        {
            get => m_DragThreshold;
            set => m_DragThreshold = value;
        }

        /// <summary>
        /// In this stub it is simply the first BaseInputModule on this GameObject, whereas Unity
        /// tracks the active module, chosen among the enabled ones.
        /// </summary>
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        public GameObject firstSelectedGameObject
        {
            get => m_FirstSelected;
            set => m_FirstSelected = value;
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public bool alreadySelecting => m_SelectionGuard;

        /// <summary>
        /// Always true in this stub, whereas in Unity it follows whether the application has focus.
        /// </summary>
        public bool isFocused => true;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                    return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        /// <summary>Every hit of the enabled raycasters, nearest first by their sorting.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in BaseRaycaster.s_Raycasters.ToArray())
            {
                if (raycaster != null && raycaster.IsActive())
                    raycaster.Raycast(eventData, raycastResults);
            }

            List<RaycastResult> sorted = raycastResults
                .OrderByDescending(r => r.module != null ? r.module.sortOrderPriority : 0)
                .ThenByDescending(r => r.module != null ? r.module.renderOrderPriority : 0)
                .ThenByDescending(r => r.sortingLayer)
                .ThenByDescending(r => r.sortingOrder)
                .ThenByDescending(r => r.depth)
                .ThenBy(r => r.distance)
                .ThenBy(r => r.index).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(sorted);
        }

        /// <summary>Whether the pointer (where the device last put it) is over an object the raycasters hit.</summary>
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>
        /// The pointerId is ignored here, and a fresh raycast at PointerPosition decides the
        /// answer, whereas Unity's EventSystem asks its current input module, which answers from
        /// the pointer data it already holds.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var data = new PointerEventData(this) { position = PointerPosition };
            var hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            return hits.Count > 0;
        }

        /// <summary>Where the device's pointer last was, in screen pixels.</summary>
        internal static Vector2 PointerPosition;

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        protected override void Start()
        {
            base.Start();
            if (m_FirstSelected != null && m_CurrentSelected == null)
                SetSelectedGameObject(m_FirstSelected);
        }

        public override string ToString() => "<b>Selected:</b>" + m_CurrentSelected;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        /// <summary>
        /// The body is empty here, so a module that does not override it does nothing, whereas in
        /// Unity Process is abstract and every module must implement it.
        /// </summary>
        public virtual void Process()
        {
        }

        /// <summary>
        /// This forwards to the event system's raycast check, whereas Unity's base class returns
        /// false here and leaves the answer to modules that override it.
        /// </summary>
        public virtual bool IsPointerOverGameObject(int pointerId) => eventSystem != null && eventSystem.IsPointerOverGameObject(pointerId);
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        public abstract Camera eventCamera { get; }

        public virtual int sortOrderPriority => int.MinValue;

        public virtual int renderOrderPriority => int.MinValue;

        public BaseRaycaster rootRaycaster
        {
            get
            {
                BaseRaycaster root = this;
                foreach (BaseRaycaster r in GetComponentsInParent<BaseRaycaster>())
                    root = r;
                return root;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Raycasters.Add(this);
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }

        public override string ToString() => "Name: " + gameObject + "\neventCamera: " + eventCamera + "\nsortOrderPriority: " + sortOrderPriority + "\nrenderOrderPriority: " + renderOrderPriority;
    }
}
