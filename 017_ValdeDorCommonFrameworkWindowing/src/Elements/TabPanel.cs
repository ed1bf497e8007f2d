/*
 * Couples a tab object in a group's strip with a content object in that group's panel area, and
 * handles dragging the tab elsewhere. Building the instance places both under the current group's
 * holders and wires the tab's rearrange zone, pointer callbacks and toggle. A drag lifts the tab
 * out of layout and out of raycasts. On release, the hit object decides the outcome, in this
 * order: swap with a tab, join a strip, reorganize or split a containable, and otherwise put the
 * tab back. LayoutType decides whether the toggle joins the strip's toggle group.
 */
using System;
using ValdeDor.Common.Framework.Windowing.DropZoneModifiers;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Bounds = ValdeDor.Common.Framework.Windowing.Generic.Bounds;
using Vector2 = UnityEngine.Vector2;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Elements
{
    /// <summary>
    /// Newtonsoft writes repeated references to the same panel as references rather than copies.
    /// </summary>
    [JsonObject(IsReference = true)]
    public class TabPanel : IHaveInstance<TabPanelInstance>
    {
        /// <summary>
        /// Back reference to the holding group; the group's AddTab and RemoveTab keep it in step
        /// with that group's list.
        /// </summary>
        public IAcceptTabs CurrentTabGroup;

        public PanelLayoutType LayoutType;
        public Bounds Bounds;
        /// <summary>
        /// Toggle on the tab object; it stays null until an instance with a tab is built, and
        /// SetToggleActive ignores calls until then.
        /// </summary>
        private Toggle tabToggle;

        private IHaveInstance<TabGroupInstance> currentTabGroupInstancer =>
            CurrentTabGroup as IHaveInstance<TabGroupInstance>;

        public void SetToggleActive(bool isOn)
        {
            if (tabToggle != null)
            {
                tabToggle.isOn = isOn;
            }
        }

        #region Instancer

        private TabPanelInstance instance;

        public TabPanelInstance Instance
        {
            get => GetOrCreateObjectInstance();
            set => instance = value;
        }

        /// <summary>
        /// Unlike TabGroup, this does not check whether the Unity objects still exist.
        /// </summary>
        public bool HasInstance() => instance != null;

        public void DestroyInstance()
        {
            Instance?.Destroy();
            Instance = null;
        }

        public string Name { get; set; }

        public TabPanelInstance GetOrCreateObjectInstance() => instance ?? CreateObjectInstance();

        /// <summary>
        /// With no group instance, the tab and content are created with null parents.
        /// </summary>
        public TabPanelInstance CreateObjectInstance() => CreateObjectInstance(Name, currentTabGroupInstancer?.Instance.TabHolder.transform);

        public TabPanelInstance CreateObjectInstance(string name, Transform tabHolder)
        {
            instance = CreateTabPanelInstanceInternal(name, tabHolder, currentTabGroupInstancer?.Instance.PanelHolder.transform);
            
            // Without a tab object, nothing below is wired and tabToggle stays null.
            if (instance.TabInstance == null)
            {
                return instance;
            }

            var rearrangeZone = instance.TabInstance.GetComponent<DropZone_RearrangeTabs>();
            if (rearrangeZone != null)
            {
                rearrangeZone.SetupTab(this);
            }

            var draggableZone = instance.TabInstance.GetComponent<ConsumesMouseEvents>();
            if (draggableZone != null)
            {
                // The tab's pointer handler receives MoveGameObject, OnDragStart and OnDragEnd as
                // callbacks; its first slot is given null.
                draggableZone.Setup(null, MoveGameObject, OnDragStart, OnDragEnd);
            }

            tabToggle = instance.TabInstance.GetComponent<Toggle>();
            return instance;
        }

        protected virtual TabPanelInstance CreateTabPanelInstanceInternal(string name, Transform tabHolder, Transform panelHolder)
        {
            return UnityObjectFactory.CreateTabPanelInstanceWithTab(name, tabHolder, currentTabGroupInstancer?.Instance.PanelHolder.transform, LayoutType, Bounds);
        }

        #endregion

        #region Lifecycle

        public TabPanel()
        {
            // A zero-size Bounds, compared as Unity vectors, is replaced by the unit area from
            // (0,0) to (1,1).
            if ((Vector2)Bounds.min == (Vector2)Bounds.max)
            {
                Bounds = new Bounds(Generic.Vector2.zero, (Generic.Vector2)Vector2.one);
            }
        }

        public TabPanel(string name, PanelLayoutType layoutType, Bounds? bounds = null)
        {
            Name = name;
            LayoutType = layoutType;
            // With no bounds given, the panel gets the same unit area.
            Bounds = bounds ?? new Bounds(Vector2.zero, new Vector2(1, 1));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Points the panel at tabGroup and, if the panel has an instance, moves the tab into the
        /// group's strip and the content into the panel area. Fixed tabs leave every toggle group
        /// so they switch on their own; other layouts join the strip's group.
        /// </summary>
        public void MoveToTabGroup(TabGroup tabGroup)
        {
            CurrentTabGroup = tabGroup;

            if (!HasInstance())
            {
                return;
            }

            // With no group instance, both objects are unparented and the toggle is left as it is.
            if (currentTabGroupInstancer == null)
            {
                Instance.TabInstance.transform.SetParent(null);
                Instance.PanelInstance.transform.SetParent(null);
                return;
            }

            Instance.TabInstance.transform.ReparentTransformAndResetPosition(currentTabGroupInstancer.Instance.TabHolder.transform);

            switch (LayoutType)
            {
                case PanelLayoutType.Fixed:
                    tabToggle.group = null;
                    break;
                case PanelLayoutType.Overlay:
                case PanelLayoutType.Contained:
                case PanelLayoutType.Expanded:
                    tabToggle.group = currentTabGroupInstancer.Instance.TabHolder.GetComponent<ToggleGroup>();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // Turns back on the toggle that OnDragStart turned off.
            tabToggle.enabled = true;

            if (tabToggle.group != null)
            {
                tabToggle.group.EnsureValidState();
            }

            Instance.PanelInstance.transform.SetParent(currentTabGroupInstancer.Instance.PanelHolder.transform);
            Instance.PanelInstance.transform.SetAsFirstSibling();
            // Content is shown only if this tab's toggle is still on after the group has been
            // revalidated.
            Instance.PanelInstance.SetActive(tabToggle.isOn);

            Instance.PanelInstance.FillParentWithRect();
        }

        private void HideFromRaycaster(bool hide)
        {
            if (!HasInstance())
            {
                return;
            }

            // The dragged tab stops catching raycasts, so the pointer's raycast reports whatever
            // lies under it.
            Instance.TabInstance.GetComponent<Graphic>().raycastTarget = !hide;
            WindowingUtilities.EnableDisableAllDroppableZones(hide);
        }

        #endregion

        #region Events

        private void MoveGameObject(PointerEventData ped)
        {
            if (!ped.pointerCurrentRaycast.isValid)
            {
                return;
            }

            // A zero world position from the raycast falls back to the pointer's screen position.
            var targetPosition = ped.pointerCurrentRaycast.worldPosition == default ? (Vector3)ped.position : ped.pointerCurrentRaycast.worldPosition;

            Instance.TabInstance.GetComponent<RectTransform>().position = targetPosition;
        }

        private LayoutElement tabLayoutElement;

        /// <summary>
        /// Hides the content, takes the toggle out of its group's selection and lifts the tab out
        /// of layout so it can follow the pointer.
        /// </summary>
        private void OnDragStart(PointerEventData b)
        {
            if (Instance.TabInstance != null)
            {
                Instance.PanelInstance.SetActive(false);
                tabToggle.enabled = false;
                if (tabToggle.group != null)
                {
                    tabToggle.group.EnsureValidState();
                }

                if (tabLayoutElement == null)
                {
                    tabLayoutElement = Instance.TabInstance.GetComponent<LayoutElement>();
                }

                // The LayoutElement is found once and cached; OnDragEnd clears this flag again.
                tabLayoutElement.ignoreLayout = true;
            }

            HideFromRaycaster(true);
            Instance.TabInstance.ShowUIObjectOnTop(true);
        }

        private void OnDragEnd(PointerEventData ped)
        {
            if (tabLayoutElement != null)
            {
                tabLayoutElement.ignoreLayout = false;
            }

            HideFromRaycaster(false);
            Instance.TabInstance.ShowUIObjectOnTop(false);

            // A release that hit nothing puts the tab back.
            if (!ped.pointerCurrentRaycast.isValid)
            {
                ReturnTabToLastPosition();
                return;
            }

            tabToggle.enabled = true;
            Instance.PanelInstance.SetActive(true);

            // Targets are tried in a fixed order, and a failure falls through to the next. A tab
            // of another group fails the swap, because RearrangeTabs needs both panels in one
            // list. That group's strip is then found among the tab's parents.
            var rearrangeZone = ped.pointerCurrentRaycast.gameObject.GetComponent<DropZone_RearrangeTabs>();
            if (rearrangeZone != null && rearrangeZone.SwapWithTab(this))
            {
                return;
            }

            var groupZone = ped.pointerCurrentRaycast.gameObject.GetComponentInParent<DropZone_AttachToGroup>();
            if (groupZone != null && groupZone.AddTab(this))
            {
                return;
            }

            var splittableObj = ped.pointerCurrentRaycast.gameObject.GetComponent<DropZone_SplitContainable>();
            if (splittableObj != null)
            {
                SplitContainable(splittableObj, ped);
            }
            else
            {
                ReturnTabToLastPosition();
            }
        }

        internal void SplitContainable(DropZone_SplitContainable splittableObj, PointerEventData ped)
        {
            // Splitting the group that holds only this tab would leave nothing behind, so the tab
            // goes back instead.
            if (Equals(splittableObj.containableToSplit, CurrentTabGroup) && CurrentTabGroup.GetTabCount() == 1)
            {
                ReturnTabToLastPosition();
                return;
            }

            var splitDirection = CalculateSplitDirection(ped, splittableObj);

            // When the target shares a container with this panel's single-tab group, the
            // container's children are reordered instead of adding a group.
            if (CheckForContainerReorganization(splittableObj.containableToSplit, splitDirection))
            {
                return;
            }

            // The new group gets this panel only if Split succeeds. AddTab then takes the panel
            // from its old group, which may destroy that group.
            TabGroup newTabGroup = new TabGroup("Tab Group");

            if (splittableObj.Split(newTabGroup, splitDirection))
            {
                newTabGroup.AddTab(this);
                newTabGroup.EnforceSizeRequirements();
            }
        }

        /// <summary>
        /// Returns true when the drop is handled here, including when the new direction is refused
        /// and the old one is restored; false lets the caller split normally. Applies only when the
        /// target and this panel's group share a container and this panel is its group's only tab.
        /// </summary>
        internal bool CheckForContainerReorganization(IContainable containableToSplit, SplitDirection direction)
        {
            if (!Equals(containableToSplit.ContainedIn, (CurrentTabGroup as IContainable)?.ContainedIn) ||
                CurrentTabGroup.GetTabCount() != 1)
            {
                return false;
            }
            var containerTemp = containableToSplit.ContainedIn;

            // Value throws if the container has no split direction yet.
            var oldSplitDirection = containerTemp.CurrentSplitDirection!.Value;
            containerTemp.CurrentSplitDirection = direction;

            // The current ratio is checked against the new direction; if invalid, the old
            // direction is restored and the drop is consumed with no change.
            if (!containerTemp.IsValidSplitRatio(containerTemp.SplitRatio, direction))
            {
                containerTemp.CurrentSplitDirection = oldSplitDirection;
                return true;
            }

            // Right or Top puts the target first and this group second; Left or Bottom does the
            // reverse. If the order and direction would not change, it returns early.
            if (direction is SplitDirection.Right or SplitDirection.Top)
            {
                if (Equals(containerTemp.Child1, containableToSplit) &&
                    direction == oldSplitDirection)
                {
                    return true;
                }

                containerTemp.Child1 = containableToSplit;
                containerTemp.Child2 = CurrentTabGroup as IContainable;
            }
            else
            {
                if (Equals(containerTemp.Child2, containableToSplit) &&
                    direction == oldSplitDirection)
                {
                    return true;
                }

                containerTemp.Child1 = CurrentTabGroup as IContainable;
                containerTemp.Child2 = containableToSplit;
            }

            containerTemp.CurrentSplitDirection = direction;
            containerTemp.EnforceSizeRequirements();

            return true;
        }

        private SplitDirection CalculateSplitDirection(PointerEventData ped, DropZone_SplitContainable splitContainable)
        {
            // Stays Left when validDirections is empty.
            var smallestDirection = SplitDirection.Left;
            var obj = ped.pointerCurrentRaycast.gameObject;
            Vector2 hitObjPosition = obj != null
                ? obj.transform.position
                : Vector3.zero;
            Vector2 diff = ped.position - hitObjPosition;

            float largestDotProduct = -Mathf.Infinity;

            foreach (var direction in splitContainable.validDirections)
            {
                // The dot product measures how far the pointer's offset reaches in each direction;
                // the largest wins, and the strict comparison keeps the first of equal values.
                float dotProduct = Vector3.Dot(diff, direction.AsVector2Direction());

                if (dotProduct > largestDotProduct)
                {
                    smallestDirection = direction;
                    largestDotProduct = dotProduct;
                }
            }

            return smallestDirection;
        }

        /// <summary>
        /// Runs after a missed or refused drop: it re-enables the toggle, zeroes the tab's
        /// lower-left offset and shows the content only if the toggle is on.
        /// </summary>
        private void ReturnTabToLastPosition()
        {
            tabToggle.enabled = true;
            Instance.TabInstance.GetComponent<RectTransform>().offsetMin = Vector2.zero;
            Instance.PanelInstance.SetActive(tabToggle.isOn);
        }

        /// <summary>
        /// Does nothing without an instance; DontRequireReceiver avoids an error when nothing on
        /// the content object handles OnResize.
        /// </summary>
        public void OnResize()
        {
            if (!HasInstance())
            {
                return;
            }

            // Message all components in the panel holder that window has been resized
            Instance.PanelInstance.SendMessage("OnResize",
                SendMessageOptions.DontRequireReceiver);
        }

        #endregion
    }
}
