/*
 * Keeps a list of docked tab panels and, once an instance exists, the Unity objects that show
 * them: a tab strip (TabHolder) over a panel area (PanelHolder). AddTab, RemoveTab and
 * RearrangeTabs keep TabsDocked and each panel's CurrentTabGroup in step, and they touch Unity
 * objects only when instances exist. A group left empty removes itself from its container and
 * destroys its instance. The Instance getter creates the instance on first read: it builds the
 * panels' instances, turns on a default tab, points the strip's attach zone here and lays a clear
 * split zone over the panel area.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Framework.Windowing.DropZoneModifiers;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.Interfaces;
using ValdeDor.Common.Framework.Windowing.InstanceData;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.UI;
using Bounds = ValdeDor.Common.Framework.Windowing.Generic.Bounds;
using Vector2 = ValdeDor.Common.Framework.Windowing.Generic.Vector2;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Framework.Windowing.Elements
{
    public class TabGroup : IContainable, IAcceptTabs, IHaveInstance<TabGroupInstance>
    {
        /// <summary>
        /// Last bounds set through ResizeObject; they are also handed to the factory when the
        /// instance is built.
        /// </summary>
        protected Bounds bounds;
        private Container containedIn;

        /// <summary>
        /// Set by CreateObjectInstance and cleared by DestroyInstance; most Unity work below is
        /// skipped while it is null.
        /// </summary>
        protected TabGroupInstance instance;
        public List<TabPanel> TabsDocked { get; set; } = new();

        public TabGroup()
        {
        }

        public TabGroup(string name) : this()
        {
            Name = name;
        }

        public Bounds Bounds
        {
            get => bounds;
            // Assigning Bounds goes through ResizeObject, so the instance is resized and the size
            // rules are applied again.
            set => ResizeObject(value);
        }

        public Container ContainedIn
        {
            get => containedIn;
            // Assigning a container goes through ChangeParentContainer, which also moves the Unity
            // object when both sides have instances.
            set => ChangeParentContainer(value);
        }

        public void ChangeParentContainer(Container container)
        {
            containedIn = container;

            // When either side has no live instance, only the field changes; CreateObjectInstance
            // later reads ContainedIn to pick the parent.
            if (!HasInstance() || container is not { } containerWithInstance || !containerWithInstance.HasInstance())
            {
                return;
            }

            instance.Self.transform.ReparentTransformAndResetPosition(containerWithInstance.Instance.Self.transform);
            // As first sibling the group is drawn before the container's later children.
            instance.Self.transform.SetAsFirstSibling();
        }

        public virtual void EnforceSizeRequirements()
        {
            if (instance == null || instance.Self == null)
            {
                return;
            }

            // The 30-unit strip height becomes an anchor fraction of this height, so a zero height
            // is skipped because it gives no usable fraction.
            var containerSize = instance.Self.GetComponent<RectTransform>().rect.height;

            if (containerSize == 0)
            {
                return;
            }

            var minSize = 0f;
            if (instance.TabHolder.activeSelf)
            {
                // Example: for a group 300 units tall, minSize = 30 / 300 = 0.1, so the strip sits
                // at the top 30 units high and the panel area spans anchors y 0 to 0.9.
                minSize = 30f / containerSize;

                instance.TabHolder.ResizeObjectToAnchors(new Vector2(0, 1), new Vector2(1, 1));
                ((RectTransform)instance.TabHolder.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 30);
            }

            // With the strip hidden, minSize stays 0 and the panel area fills the whole group.
            instance.PanelHolder.ResizeObjectToAnchors(new Vector2(0, 0), new Vector2(1, 1 - minSize));
        }

        /// <summary>
        /// Passes the resize on to every docked panel, in list order.
        /// </summary>
        public void OnResize()
        {
            foreach (var tabPanel in TabsDocked)
            {
                tabPanel.OnResize();
            }
        }

        public int GetTabCount() => TabsDocked.Count;

        public bool AddTab(TabPanel panel)
        {
            // Rejects a panel that is already listed or already points here, so dropping a tab
            // onto its own group returns false and changes nothing.
            if (TabsDocked.Contains(panel) || panel.CurrentTabGroup == this)
            {
                return false;
            }

            // Read before MoveToTabGroup overwrites CurrentTabGroup, because the old group must
            // still be told to drop the panel.
            var previousTabGroup = panel.CurrentTabGroup;

            panel.MoveToTabGroup(this);
            TabsDocked.Add(panel);

            if (previousTabGroup is IHaveInstance<TabGroupInstance> previousTabGroupInstancer &&
                previousTabGroupInstancer.HasInstance())
            {
                // The old strip's toggle group is revalidated after the panel's toggle has left
                // it, so a required on toggle is restored among the remaining tabs.
                previousTabGroupInstancer.Instance.TabHolder.GetComponent<ToggleGroup>().EnsureValidState();
            }

            // The panel now points here, so the old group's RemoveTab does not clear its
            // reference; if this was the old group's last tab, that group removes and destroys
            // itself.
            previousTabGroup?.RemoveTab(panel);
            UpdateIfAllowToggleOff();

            return true;
        }

        public void RemoveTab(TabPanel panel)
        {
            this.TabsDocked.Remove(panel);

            // Clears the back reference only if it still points here, because AddTab calls this
            // after the panel has already moved.
            if (panel.CurrentTabGroup == this)
            {
                panel.CurrentTabGroup = null;
            }


            // An empty group leaves its container and destroys its Unity objects. DestroyInstance
            // nulls the field, so the toggle update below is skipped.
            if (TabsDocked.Count == 0)
            {
                if (containedIn != null)
                {
                    containedIn.RemoveFromContainer(this);
                }

                if (HasInstance())
                {
                    DestroyInstance();
                }
            }

            if (instance != null)
            {
                UpdateIfAllowToggleOff();
            }
        }

        private void UpdateIfAllowToggleOff()
        {
            if (instance == null)
            {
                return;
            }

            // Switching every tab off is allowed only when all docked tabs are Fixed or Overlay;
            // an empty list also allows it, since All is true over no elements.
            instance.TabHolder.GetComponent<ToggleGroup>().allowSwitchOff = TabsDocked.All(x => x.LayoutType is PanelLayoutType.Fixed or PanelLayoutType.Overlay);
        }

        /// <summary>
        /// Swaps two panels in TabsDocked and gives each tab object the other's old sibling index,
        /// keeping strip order equal to list order. Example: panels at indices 0 and 2 trade places
        /// in both the list and the strip. Returns false unless both panels are docked here.
        /// </summary>
        public bool RearrangeTabs(TabPanel panel1, TabPanel panel2)
        {
            int panel1Index = TabsDocked.IndexOf(panel1);
            int panel2Index = TabsDocked.IndexOf(panel2);

            if (panel1Index == -1 || panel2Index == -1)
            {
                return false;
            }

            var temp = panel1;
            TabsDocked[panel1Index] = panel2;
            TabsDocked[panel2Index] = temp;

            if (panel1.HasInstance())
            {
                panel1.Instance.TabInstance.transform.SetSiblingIndex(panel2Index);
            }

            if (panel2.HasInstance())
            {
                panel2.Instance.TabInstance.transform.SetSiblingIndex(panel1Index);
            }

            return true;
        }

        #region Object Instance

        public TabGroupInstance Instance
        {
            // Reading Instance builds the Unity objects on first use; call HasInstance to check
            // without creating them.
            get => GetOrCreateObjectInstance();
            set => instance = value;
        }

        /// <summary>
        /// Also false when the Unity object has been destroyed but the field is still set.
        /// </summary>
        public bool HasInstance() => instance != null && instance.Self != null;

        public void DestroyInstance()
        {
            Instance?.Destroy();
            Instance = null;
        }

        #endregion

        #region Interface: IContainable

        public string Name { get; set; }
        /// <summary>
        /// A group is resizable when it is empty or when none of its tabs is Fixed.
        /// </summary>
        public bool IsResizable => !TabsDocked.Any() || TabsDocked.All(tp => tp.LayoutType != PanelLayoutType.Fixed);

        #endregion

        #region Instancer

        public TabGroupInstance GetOrCreateObjectInstance() => instance ?? CreateObjectInstance();

        /// <summary>
        /// The group is built under the container's object only when that container has a live
        /// instance; otherwise the parent passed on is null.
        /// </summary>
        public TabGroupInstance CreateObjectInstance()
        {
            Transform containedInTransform = null;

            if (ContainedIn is IHaveInstance<ContainerInstance> { } containerIhInstancer &&
                containerIhInstancer.HasInstance())
            {
                containedInTransform = containerIhInstancer.Instance.Self.transform;
            }

            return CreateObjectInstance(Name, containedInTransform);
        }

        public TabGroupInstance CreateObjectInstance(string name, Transform containedInTransform)
        {
            // The field is set before the panels are built, because each panel reads this group's
            // Instance for its holders; with the field still null that read would start another
            // creation.
            instance = CreateObjectInstanceInternal(name, containedInTransform);

            EnforceSizeRequirements();

            for (var i = 0; i < TabsDocked.Count; i++)
            {
                var tabPanel = TabsDocked[i];
                tabPanel.GetOrCreateObjectInstance();
            }

            // The first non-Fixed tab is switched on by default; this has no effect on a tab whose
            // toggle was never found.
            var activeTabByDefault = TabsDocked.FirstOrDefault(x => x.LayoutType is not PanelLayoutType.Fixed);
            activeTabByDefault?.SetToggleActive(true);
            UpdateIfAllowToggleOff();

            // A lone Fixed tab hides the strip, lets the panel area fill the group and skips both
            // drop zones, so tabs can't be dropped onto this group or split it.
            if (TabsDocked.Count == 1 && TabsDocked[0].LayoutType == PanelLayoutType.Fixed)
            {
                instance.TabHolder.SetActive(false);
                instance.PanelHolder.FillParentWithRect();
                return instance;
            }

            // If the factory put an attach zone on the strip, it is pointed at this group so that
            // tabs dropped on the strip join it.
            var attachZone = instance.TabHolder.GetComponent<DropZone_AttachToGroup>();
            if (attachZone != null)
            {
                attachZone.SetupTabGroup(this);
            }

            // An invisible split zone over the panel area accepts drops from all four sides and
            // splits this group.
            UnityObjectFactory.CreateDropZone(instance.PanelHolder.transform, zoneObj =>
            {
                zoneObj.GetComponent<Image>().color = Color.clear;
                zoneObj.AddComponent<DropZone_SplitContainable>().Setup(this, SplitDirection.Bottom, SplitDirection.Top, SplitDirection.Left, SplitDirection.Right);
            });

            return instance;
        }

        public virtual TabGroupInstance CreateObjectInstanceInternal(string name, Transform containedInTransform)
        {
            return UnityObjectFactory.CreateTabGroupInstance(name, bounds, containedInTransform);
        }

        #endregion

        #region IResizable

        public void ResizeObject(Bounds b)
        {
            // Bounds are kept even without an instance so that CreateObjectInstanceInternal uses
            // them later.
            bounds = b;

            if (HasInstance())
            {
                instance.Self.ResizeUnityObject(b);
            }

            EnforceSizeRequirements();
        }

        #endregion
    }
}
