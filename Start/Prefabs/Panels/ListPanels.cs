// The entities, config and symbols panels, as their prefabs hold them: a filter combo box, sort and
// grouping controls, the reorderable list of rows, and the row and group prefabs.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Builder.Modalities.ConfigPanel;
using ValdeDor.Builder.Modalities.EntitiesPanel;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start.Prefabs.Panels
{
    /// <summary>
    /// Builds the entities, config and symbols panels in code. Config and symbols share one builder
    /// that differs only in the component type and names. Each call makes fresh row and group
    /// prefabs.
    /// </summary>
    public static class ListPanels
    {
        /// <summary>
        /// Controls are added to the root in creation order: filter, group-creation panel, list,
        /// pool, then the sort button and toggles made inside the wiring call.
        /// </summary>
        public static GameObject Entities()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.Entities, "Entities");
            GameObject filter = Filter(root.transform);
            // The group-creation controls are built inactive. Their Create button calls the
            // panel's OnSubmitGroup.
            GameObject createGroup = Ui.Panel(root.transform, "CreateGroupControls");
            TMP_InputField groupName = Ui.Input(createGroup.transform, "NewGroupName");
            Button submitGroup = Ui.Button(createGroup.transform, "Create", "Create");
            createGroup.SetActive(false);
            (ReorderableList list, RectTransform content) = List(root.transform, "Entity List");
            // An inactive holder, passed to the panel as poolHolder.
            GameObject pool = Ui.Panel(root.transform, "Pool");
            pool.SetActive(false);
            var panel = root.AddComponent<EntitiesPanel>();
            submitGroup.onClick.AddListener(panel.OnSubmitGroup);
            // The panel is wired only after OnSubmitGroup is hooked, since the listener needs the
            // component to exist first.
            PanelUi.Wire(panel,
                ("entitiesAndGroupsCombobox", filter.GetComponent<AutoCompleteComboBox>()),
                ("reorderableList", list), ("content", content), ("poolHolder", pool.transform),
                ("createGroupControls", createGroup), ("newGroupNameIF", groupName),
                ("_buttonSortAlpha", Ui.Button(root.transform, "Sort", "A-Z")),
                ("_toggleGroupedView", Ui.Toggle(root.transform, "Grouped View", "Grouped")),
                ("createGroupToggle", Ui.Toggle(root.transform, "Create Group", "Create Group")),
                ("instancePrefab", EntityRow()), ("_instanceGroupPrefab", Group()));
            return root;
        }

        /// <summary>
        /// Config and Symbols differ only in the component added and its names; both use TypeList.
        /// </summary>
        public static GameObject Config() => TypeList<ConfigPanel>(PanelPrefabs.Config, "Config");

        public static GameObject Symbols() => TypeList<SymbolsPanel>(PanelPrefabs.Symbols, "Symbols");

        /// <summary>
        /// Like Entities but without the group-creation controls or pool. The component gets the
        /// filter combo box, the list and its content, sort and grouping controls, and the row and
        /// group prefabs.
        /// </summary>
        static GameObject TypeList<T>(string realName, string displayName) where T : Component
        {
            GameObject root = PanelUi.Root(realName, displayName);
            GameObject filter = Filter(root.transform);
            (ReorderableList list, RectTransform content) = List(root.transform, displayName + " List");
            PanelUi.Wire(root.AddComponent<T>(),
                ("_itemsComboBox", filter.GetComponent<AutoCompleteComboBox>()),
                ("_reorderableList", list), ("_content", content),
                ("_buttonSortAlpha", Ui.Button(root.transform, "Sort", "A-Z")),
                ("_toggleGroupedView", Ui.Toggle(root.transform, "Grouped View", "Grouped")),
                ("_sparkDisplayPrefab", TypeRow()), ("_instanceGroupPrefab", Group()));
            return root;
        }

        /// <summary>The filter: a combo box over its input, which typing filters the list by.</summary>
        static GameObject Filter(Transform parent)
        {
            GameObject filter = Ui.Panel(parent, "Filter");
            // The combo box sits on the Filter panel, and its input is a child made in the same
            // call.
            Ui.Set(filter.AddComponent<AutoCompleteComboBox>(), "_mainInput", Ui.Input(filter.transform, "Filter Input"));
            return filter;
        }

        /// <summary>A scroll view whose content is a reorderable vertical list.</summary>
        static (ReorderableList, RectTransform) List(Transform parent, string name)
        {
            // The ReorderableList sits on the scroll object, the layout on its content, and the
            // whole scroll rect is the drag area. The content is returned so panels can add rows
            // to it.
            ScrollRect scroll = PanelUi.Scroll(parent, name);
            var layout = scroll.content.gameObject.AddComponent<VerticalLayoutGroup>();
            var list = scroll.gameObject.AddComponent<ReorderableList>();
            list.ContentLayout = layout;
            list.DraggableArea = (RectTransform)scroll.transform;
            return (list, scroll.content);
        }

        /// <summary>An entity's row: selection toggle, preview, name (and its rename field), groups tooltip, visibility eye.</summary>
        static EntitiesPanelInstance EntityRow()
        {
            // Row children are laid out horizontally in creation order: Outline, Select, Visible.
            GameObject row = PanelUi.Prefab("Entity", typeof(HorizontalLayoutGroup));
            var outline = Ui.Panel(row.transform, "Outline").AddComponent<Image>();
            // A click on the row (not a selectable control, so the Delete key still reaches the selection) selects its spark.
            var instance = row.AddComponent<EntitiesPanelInstance>();
            // A fresh UnityEvent carrying OnEntityClicked is what the row's Clickable fires.
            var clicked = new UnityEvent();
            clicked.AddListener(instance.OnEntityClicked);
            Ui.Set(row.AddComponent<Clickable>(), "clicked", clicked);
            // Both toggles have empty labels; the tooltip trigger sits on the row root.
            return PanelUi.Wire(instance,
                ("Outline", outline), ("SelectedToggle", Ui.Toggle(row.transform, "Select", "")),
                ("_visibilityToggle", Ui.Toggle(row.transform, "Visible", "")),
                ("GroupsTooltip", row.AddComponent<TooltipTrigger>()));
        }

        static SparkTypeListPanelInstance TypeRow()
        {
            // Row children are laid out in creation order: Outline, the Close button, Visible.
            GameObject row = PanelUi.Prefab("Item", typeof(HorizontalLayoutGroup));
            var outline = Ui.Panel(row.transform, "Outline").AddComponent<Image>();
            // A click on the row selects its spark; its close button removes the spark.
            var instance = row.AddComponent<SparkTypeListPanelInstance>();
            var clicked = new UnityEvent();
            clicked.AddListener(instance.OnClick);
            Ui.Set(row.AddComponent<Clickable>(), "clicked", clicked);
            // The close button calls OnCloseTriggered directly, as well as being wired as
            // closeButton.
            Button close = Ui.Button(row.transform, "Close", "x");
            close.onClick.AddListener(instance.OnCloseTriggered);
            return PanelUi.Wire(instance,
                ("Outline", outline), ("closeButton", close),
                ("_visibilityToggle", Ui.Toggle(row.transform, "Visible", "")));
        }

        /// <summary>A collapsible group: a header button with its title and arrows, and a reorderable body.</summary>
        static EntitiesPanelGroupInstance Group()
        {
            // Header and Content are stacked vertically in this order.
            GameObject group = PanelUi.Prefab("Group", typeof(VerticalLayoutGroup));
            Button header = Ui.Button(group.transform, "Header", "");
            GameObject body = Ui.Panel(group.transform, "Content");
            var layout = body.AddComponent<VerticalLayoutGroup>();
            // Here the ReorderableList sits on the body itself, the same object as its layout,
            // unlike List, which puts it on the scroll object.
            var list = body.AddComponent<ReorderableList>();
            list.ContentLayout = layout;
            // The title is the first TextMeshProUGUI under the header, inactive ones included. The
            // arrows are Image-only children added after the button's label.
            return PanelUi.Wire(group.AddComponent<EntitiesPanelGroupInstance>(),
                ("_buttonHeader", header), ("_labelTitle", header.GetComponentInChildren<TextMeshProUGUI>(true)),
                ("_imageArrowRight", Ui.Panel(header.transform, "Arrow Right").AddComponent<Image>()),
                ("_imageArrowDown", Ui.Panel(header.transform, "Arrow Down").AddComponent<Image>()),
                ("_rectContentRoot", (RectTransform)body.transform), ("_reorderableListContent", list));
        }
    }
}
