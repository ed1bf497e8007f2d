// The chapter graph and behaviour graph panels, as their prefabs hold them: a toolbar, the graph
// view (mask, scale, position and the layers nodes, noodles, comments, groups and reroutes go into),
// the graph's helpers (box select, select all, zoom to fit, snapping), and the node, socket, noodle,
// position notifier, sub-graph, step, comment, group and reroute prefabs.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Builder.Bridges;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.Layout;
using TextInput = ValdeDor.Common.Utilities.UI.UGUIWrappers.TextInput;
using TextDropdown = ValdeDor.Common.Utilities.UI.UGUIWrappers.TextDropdown;
using Toggle = UnityEngine.UI.Toggle;
using ValdeDor.Start.Scenes;
using Text = ValdeDor.Common.Utilities.UI.UGUIWrappers.Text;

namespace ValdeDor.Start.Prefabs.Panels
{
    /// <summary>
    /// Builds each graph panel's object tree in code. ChapterGraph and BehaviorGraph are the entry
    /// points; every other method builds a shared part or a prefab they hand on. Each call makes
    /// new objects, so every panel gets its own node, socket, noodle and notifier prefabs.
    /// </summary>
    public static class GraphPanels
    {
        /// <summary>The graph view's objects: the mask (the view), its scale and position parents, and the layers.</summary>
        sealed class View
        {
            /// <summary>
            /// The GraphView is added to the mask object itself, so the view component and the
            /// clipping rect share one GameObject.
            /// </summary>
            public GraphView Graph;
            /// <summary>
            /// The three are nested Mask &gt; Scale &gt; Position, so scaling Scale zooms
            /// everything under Position, and the mask clips both.
            /// </summary>
            public RectTransform Mask, Scale, Position;
            /// <summary>
            /// All five layers are children of Position, so they pan and zoom together. Unity UI
            /// draws later siblings on top, and they are made in the order groups, comments,
            /// noodles, nodes, notifiers, so nodes draw over noodles and groups lie behind
            /// everything.
            /// </summary>
            public Transform Groups, Comments, Noodles, Nodes, Notifiers;
        }

        /// <summary>
        /// Builds the mask, scale and position chain and its layers under the parent, adds
        /// GraphView and BoxSelect to the mask, and returns the View so callers can hand its layers
        /// to the asset creator and the managers.
        /// </summary>
        static View GraphArea(Transform parent)
        {
            var view = new View();
            GameObject mask = Ui.Panel(parent, "Graph View");
            // The Image gives the mask a graphic of its own, so pointer raycasts over empty graph
            // space land on the mask object. The RectMask2D clips every child to the mask's rect.
            mask.AddComponent<Image>();
            mask.AddComponent<RectMask2D>();
            view.Mask = (RectTransform)mask.transform;
            view.Scale = (RectTransform)Ui.Panel(mask.transform, "Scale").transform;
            view.Position = (RectTransform)Ui.Panel(view.Scale, "Position").transform;
            view.Groups = Ui.Panel(view.Position, "Groups").transform;
            view.Comments = Ui.Panel(view.Position, "Comments").transform;
            view.Noodles = Ui.Panel(view.Position, "Noodles").transform;
            view.Nodes = Ui.Panel(view.Position, "Nodes").transform;
            view.Notifiers = Ui.Panel(view.Position, "Position Notifiers").transform;
            // Ui.Set hands back the component it was given, which is how view.Graph receives the
            // GraphView.
            view.Graph = Ui.Set(mask.AddComponent<GraphView>(), "mask", view.Mask);
            Ui.Set(view.Graph, "scaleParent", view.Scale);
            Ui.Set(view.Graph, "positionParent", view.Position);
            // The box visual is a child of the mask, outside Position, so the content's scale and
            // pan do not move it. It is built inactive.
            GameObject box = Ui.Panel(mask.transform, "Box Select");
            box.AddComponent<Image>();
            box.SetActive(false);
            // BoxSelect's content is the Nodes layer alone, while select all in Helpers takes the
            // whole Position object.
            PanelUi.Wire(mask.AddComponent<BoxSelect>(), ("content", view.Nodes), ("boxSelectVisual", (RectTransform)box.transform));
            return view;
        }

        /// <summary>
        /// Makes a plain NodeGraphAssetCreator with new, not as a component. It carries the given
        /// node prefab, freshly built socket, noodle and notifier prefabs, and the three layers
        /// that spawned noodles, notifiers and nodes go under.
        /// </summary>
        static NodeGraphAssetCreator Creator(View view, Node nodePrefab)
        {
            var creator = new NodeGraphAssetCreator();
            Ui.Set(creator, "nodePrefab", nodePrefab);
            Ui.Set(creator, "socketPrefab", Socket());
            Ui.Set(creator, "noodlePrefab", Noodle());
            Ui.Set(creator, "positionNotifierPrefab", Notifier());
            Ui.Set(creator, "noodleParent", view.Noodles);
            Ui.Set(creator, "positionNotifierParent", view.Notifiers);
            Ui.Set(creator, "nodeParent", view.Nodes);
            return creator;
        }

        /// <summary>Helpers both graphs carry on their root: zoom to fit, select all.</summary>
        static void Helpers(GameObject root, Transform toolbar, View view)
        {
            // Zoom to fit gets the mask as its static view, the Nodes layer as content, and the
            // Scale and Position parents under the names scale and position.
            PanelUi.Wire(root.AddComponent<ZooomToFit>(),
                ("staticView", view.Mask), ("scale", view.Scale), ("position", view.Position), ("content", view.Nodes));
            // Select all takes every element of the graph: nodes, comments and sub-graphs.
            PanelUi.Wire(root.AddComponent<SelectAllHandler>(), ("content", view.Position));
            // The toolbar's HorizontalLayoutGroup orders controls by creation. Both panels call
            // Helpers last, so Snap always ends the toolbar.
            Toggle snap = Ui.Toggle(toolbar, "Snap To Grid", "Snap");
            snap.gameObject.AddComponent<SnappingToggle>();
        }

        /// <summary>
        /// Adds a horizontal layout row under the root; later controls line up left to right in the
        /// order they are created.
        /// </summary>
        static GameObject Toolbar(GameObject root) 
        {
            GameObject bar = Ui.Panel(root.transform, "Toolbar");
            bar.AddComponent<HorizontalLayoutGroup>();
            return bar;
        }

        /// <summary>
        /// Builds the toolbar first, then the graph area, so the toolbar is the earlier sibling.
        /// The ChapterGraph component then gets the search field, the view and a creator holding
        /// the chapter node prefab.
        /// </summary>
        public static GameObject ChapterGraph()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.ChapterGraph, "Chapters");
            GameObject bar = Toolbar(root);
            TMP_InputField search = Ui.Input(bar.transform, "Search");
            Ui.Button(bar.transform, "Create Chapter", "New Chapter").gameObject.AddComponent<CreateChapterButton>();
            Ui.Button(bar.transform, "Delete Chapter", "Delete").gameObject.AddComponent<DeleteSelectedChapterButton>();
            // The Duplicate button is made inside this call. This gives the toolbar the order
            // Search, New Chapter, Delete, Duplicate, Import, Export and Snap.
            Ui.Set(root.AddComponent<ChapterDuplicator>(), "_duplicateButton", Ui.Button(bar.transform, "Duplicate", "Duplicate"));
            PanelUi.Wire(root.AddComponent<ChapterExporter>(),
                ("_buttonImport", Ui.Button(bar.transform, "Import Chapter", "Import")),
                ("_buttonExport", Ui.Button(bar.transform, "Export Chapter", "Export")));
            View view = GraphArea(root.transform);
            var graph = root.AddComponent<ChapterGraph>();
            Ui.Set(graph, "searchField", search);
            Ui.Set(graph, "graphView", view.Graph);
            Ui.Set(graph, "assetCreator", Creator(view, ChapterNode()));
            // Needs the view from GraphArea, and runs last so Snap follows every other button.
            Helpers(root, bar.transform, view);
            return root;
        }

        /// <summary>
        /// Builds the behaviours panel. The toolbar is filled in creation order across the whole
        /// method. The sub-graph, comment, group and reroute managers are created before the
        /// BehaviorGraph component receives them, and the retargeting controls and Helpers come
        /// last.
        /// </summary>
        public static GameObject BehaviorGraph()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.BehaviorGraph, "Behaviors");
            GameObject bar = Toolbar(root);
            TMP_InputField search = Ui.Input(bar.transform, "Search");
            Ui.Label(bar.transform, "Chapter Name").gameObject.AddComponent<SelectedChapterName>();
            // Each call adds a type dropdown followed by its create button, so the three kinds
            // appear as Cause, Effect and Modifier pairs.
            CreateButton<CreateCauseInstanceButton, SelectCauseDropdown>(bar.transform, "Cause");
            CreateButton<CreateEffectInstanceButton, SelectEffectDropdown>(bar.transform, "Effect");
            CreateButton<CreateModifierInstanceButton, SelectModifierDropdown>(bar.transform, "Modifier");
            // The toggle exists before the graph does. Its listener can only be hooked up once
            // BehaviorGraph is added.
            Toggle freeze = Ui.Toggle(bar.transform, "Freeze", "Freeze");
            View view = GraphArea(root.transform);
            var graph = root.AddComponent<BehaviorGraph>();
            // Each toggle change passes the new bool straight to ToggleFreeze.
            freeze.onValueChanged.AddListener(graph.ToggleFreeze);
            // The creator is built here but handed to the graph only after the managers exist,
            // together with the graph's other references.
            NodeGraphAssetCreator creator = Creator(view, BehaviorNode());

            GameObject subGraphs = Ui.Panel(root.transform, "Sub Graphs");
            // The list of sub-graphs is a column at the panel's left, beside the graph.
            ((RectTransform)subGraphs.transform).anchorMax = new Vector2(0.2f, 1f);
            ScrollRect list = PanelUi.Scroll(subGraphs.transform, "Sub Graph List");
            list.content.gameObject.AddComponent<VerticalLayoutGroup>();
            // The Close button lives inside its own toolbar panel. The manager gets both the
            // button and that panel as closeButtonRoot.
            GameObject close = Ui.Panel(bar.transform, "Close Sub Graph");
            // The manager shares the same search field and GraphView that the BehaviorGraph later
            // receives. Its create and flatten buttons and its label join the toolbar in this
            // order.
            var subGraphManager = PanelUi.Wire(subGraphs.AddComponent<SubGraphManager>(),
                ("elementPrefab", SubGraphElement()), ("content", list.content), ("searchField", search), ("graphView", view.Graph),
                ("createButton", Ui.Button(bar.transform, "Create Sub Graph", "Sub-Graph")),
                ("flattenButton", Ui.Button(bar.transform, "Flatten Sub Graph", "Flatten")),
                ("closeButton", Ui.Button(close.transform, "Close", "Close")), ("closeButtonRoot", close),
                ("activeSubGraphLabel", Ui.Label(bar.transform, "Sub Graph Name")));
            // Each StepNode call builds a separate prefab that differs only in name. This gives
            // the sync a distinct outcome, all-inputs and legacy completion prefab.
            PanelUi.Wire(subGraphs.AddComponent<StepSubGraphSync>(),
                ("_stepNodePrefab", StepSubGraphElement()),
                ("_outcomeNodePrefab", StepNode("Outcome Node")), ("_allInputsNodePrefab", StepNode("All Inputs Node")),
                ("_legacyCompletionNodePrefab", StepNode("Legacy Completion Node")),
                ("_buttonAddAllInputs", Ui.Button(bar.transform, "Add All Inputs", "All Inputs")));

            // Comments are spawned under the view's Comments layer. The manager gets the sub-graph
            // manager, so it must be created after that manager.
            var comments = PanelUi.Wire(root.AddComponent<CommentManager>(),
                ("commentPrefab", CommentElement()), ("subGraphManager", subGraphManager), ("parent", view.Comments),
                ("createButton", Ui.Button(bar.transform, "Create Comment", "Comment")), ("graphView", view.Graph));
            // Groups go into the Groups layer, the bottom-most layer under Position.
            PanelUi.Wire(root.AddComponent<UIGroupManager>(),
                ("prefab", GroupElement()), ("nodeGroupsParent", view.Groups),
                ("groupButton", Ui.Button(bar.transform, "Group", "Group")),
                ("ungroupButton", Ui.Button(bar.transform, "Ungroup", "Ungroup")));
            // The reroute manager gets only its prefab; no parent layer is passed to it here.
            var reroutes = PanelUi.Wire(root.AddComponent<BehaviorRerouteManager>(), ("_reroutePrefab", RerouteNode()));
            // These assignments wait until the creator, the sub-graph manager, the comments and
            // the reroutes all exist.
            Ui.Set(graph, "assetCreator", creator);
            Ui.Set(graph, "subGraphManager", subGraphManager);
            Ui.Set(graph, "searchField", search);
            Ui.Set(graph, "graphView", view.Graph);
            Ui.Set(graph, "commentManager", comments);
            Ui.Set(graph, "_rerouteManager", reroutes);
            // Cut, copy and paste is wired after the graph and the sub-graph manager are both in
            // place, since it takes both.
            PanelUi.Wire(root.AddComponent<BehaviorCutCopyPaste>(),
                ("_behaviorGraph", graph), ("_graphView", view.Graph), ("_subGraphManager", subGraphManager));
            // The retarget and export buttons and the behaviour menu (retarget, export, import: item 1
            // follows the export button), with the manager they call.
            var retargeting = root.AddComponent<ValdeDor.Builder.Modals.Retargeting.RetargetingManager>();
            Button retarget = Ui.Button(bar.transform, "Retarget", "Retarget");
            Button export = Ui.Button(bar.transform, "Export Sub Graph", "Export");
            // The toolbar buttons and the menu entries call the same two methods, so both routes
            // do the same thing.
            retarget.onClick.AddListener(retargeting.RetargetSelected);
            export.onClick.AddListener(retargeting.ExportSelectedSubgraph);
            var menu = Ui.Dropdown<ValdeDor.Common.UI.DropdownMenu>(bar.transform, "Behavior Menu");
            Ui.Set(menu.gameObject.AddComponent<ValdeDor.Common.UI.DropdownMenuItems>(), "_menuItems", MenuItems(
                ("Retarget", retargeting.RetargetSelected), ("Export Sub-Graph", retargeting.ExportSelectedSubgraph),
                ("Import Sub-Graph", retargeting.ImportSubgraph)));
            // Besides being their target, the retargeting manager is also given the buttons, the
            // menu, the sub-graph manager and the graph.
            Ui.Set(retargeting, "retargetButton", retarget);
            Ui.Set(retargeting, "subgraphExportButton", export);
            Ui.Set(retargeting, "behaviorDropdownMenu", menu);
            Ui.Set(retargeting, "subGraphManager", subGraphManager);
            Ui.Set(retargeting, "behaviorGraph", graph);
            // Runs last so Snap closes the toolbar.
            Helpers(root, bar.transform, view);
            return root;
        }

        /// <summary>A dropdown menu's items, each calling its action.</summary>
        static object MenuItems(params (string text, UnityEngine.Events.UnityAction call)[] entries)
        {
            // DropdownMenuItem is reached only by name, in the assembly holding DropdownMenuItems.
            // If the name is not found, GetType yields null and MakeGenericType throws.
            System.Type itemType = typeof(ValdeDor.Common.UI.DropdownMenuItems).Assembly.GetType("ValdeDor.Common.UI.DropdownMenuItem");
            // Builds a List<DropdownMenuItem> and works on it through the non-generic IList, so
            // Add accepts object. The list is returned as object for Ui.Set.
            var items = (System.Collections.IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            foreach ((string text, UnityEngine.Events.UnityAction call) in entries)
            {
                // Each entry gets its own UnityEvent with a single listener, so each item calls
                // only its own action.
                var action = new UnityEngine.Events.UnityEvent();
                action.AddListener(call);
                // Activator needs a public constructor taking a string, a UnityEvent and two
                // bools; if none matches, it throws. Items keep the order of the entries.
                items.Add(System.Activator.CreateInstance(itemType, text, action, false, false));
            }

            return items;
        }

        /// <summary>A create button with the dropdown of definitions it creates from.</summary>
        static void CreateButton<TButton, TDropdown>(Transform bar, string kind) where TButton : Component where TDropdown : Component
        {
            // For the kind "Cause", this makes a dropdown named "Cause Type" and, below, a button
            // named "Create Cause" labelled "+ Cause".
            TMP_Dropdown dropdown = Ui.Dropdown(bar, kind + " Type");
            Ui.Set(dropdown.gameObject.AddComponent<TextDropdown>(), "dropdown", dropdown);
            // TextDropdown and TDropdown sit on the same GameObject as the TMP_Dropdown they read.
            var select = dropdown.gameObject.AddComponent<TDropdown>();
            Button button = Ui.Button(bar, "Create " + kind, "+ " + kind);
            // The button gets the TDropdown component as its dropdown, not the raw TMP_Dropdown.
            Ui.Set(button.gameObject.AddComponent<TButton>(), "dropdown", select);
        }

        /// <summary>A node's frame: canvas group, layout over its inputs, contents and outputs.</summary>
        static GameObject NodeFrame(string name, out NodeLayout layout)
        {
            // Every node starts 200 x 100 with both anchors at the parent's centre.
            GameObject node = PanelUi.Prefab(name, typeof(Image), typeof(CanvasGroup));
            ((RectTransform)node.transform).sizeDelta = new Vector2(200, 100);
            ((RectTransform)node.transform).anchorMin = ((RectTransform)node.transform).anchorMax = new Vector2(0.5f, 0.5f);
            // The three child panels are made as Inputs, Contents and Outputs. ChapterNode later
            // finds Contents by this exact name.
            layout = node.AddComponent<NodeLayout>();
            Ui.Set(layout, "node", (RectTransform)node.transform);
            Ui.Set(layout, "inputsParent", (RectTransform)Ui.Panel(node.transform, "Inputs").transform);
            Ui.Set(layout, "contentsParent", (RectTransform)Ui.Panel(node.transform, "Contents").transform);
            Ui.Set(layout, "outputsParent", (RectTransform)Ui.Panel(node.transform, "Outputs").transform);
            return node;
        }

        /// <summary>
        /// Transform.Find searches only direct children, so the label made by Ui.Label must be a
        /// direct child named name. Otherwise the Find yields null and adding the Text fails.
        /// </summary>
        static Text TextOf(Transform parent, string name)
        {
            Ui.Label(parent, name);
            return parent.Find(name).gameObject.AddComponent<Text>();
        }

        /// <summary>
        /// Adds a TooltipTrigger only when GetComponent yields null, and returns whichever one it
        /// ends with.
        /// </summary>
        static TooltipTrigger Tooltip(GameObject go) => go.GetComponent<TooltipTrigger>() ?? go.AddComponent<TooltipTrigger>();

        static ChapterNode ChapterNode()
        {
            GameObject node = NodeFrame("Chapter Node", out NodeLayout layout);
            // Socket bands above and below the name, so the sockets lie clear of the node's buttons.
            layout.socketWidth = 20;
            // socketWidth matches the Socket prefab's 20 x 20 size, and each socket's cell is 30,
            // 10 wider than the socket.
            layout.socketCellWidth = 30;
            // The effect marks the open chapter, the selected effect the chapters selected in the graph.
            GameObject effect = Ui.Panel(node.transform, "Open");
            // Both effect objects are built inactive. One ChapterNodeSelectionEffect holds both of
            // them, fetched again by GetComponent for the second field.
            GameObject selected = Ui.Panel(node.transform, "Selection");
            effect.SetActive(false);
            selected.SetActive(false);
            Ui.Set(node.AddComponent<ChapterNodeSelectionEffect>(), "effectObject", effect);
            Ui.Set(node.GetComponent<ChapterNodeSelectionEffect>(), "selectedEffectObject", selected);
            // The Error panel stays active while the icon inside it starts inactive. The effect
            // object, its one graphic and its tooltip all point at the icon, not at the panel.
            GameObject error = Ui.Panel(node.transform, "Error");
            GameObject errorIcon = Ui.Panel(error.transform, "Error Icon");
            errorIcon.SetActive(false);
            var errorEffect = error.AddComponent<ChapterNodeErrorEffect>();
            Ui.Set(errorEffect, "_effectObject", errorIcon);
            Ui.Set(errorEffect, "_effectGraphics", new List<Graphic> { errorIcon.AddComponent<Image>() });
            Ui.Set(errorEffect, "_effectTooltip", Tooltip(errorIcon));
            // The lookup depends on NodeFrame naming the panel "Contents".
            Transform contents = node.transform.Find("Contents");
            var nameInput = Ui.Input(contents, "Name Input");
            // The TextInput gets the Contents panel as parentToExpand. Both the name input and the
            // Name label live in Contents.
            var textInput = PanelUi.Wire(nameInput.gameObject.AddComponent<TextInput>(), ("inputField", nameInput), ("parentToExpand", (RectTransform)contents));
            node.AddComponent<ClickToDeselectAssetType>();
            // The Delete ("x") and Open buttons are children of the node root, not of Contents.
            return PanelUi.Wire(node.AddComponent<ChapterNode>(),
                ("nodeLayout", layout), ("text", TextOf(contents, "Name")), ("textInput", textInput),
                ("deleteButton", Ui.Button(node.transform, "Delete", "x")), ("openButton", Ui.Button(node.transform, "Open Chapter", "Open")),
                ("deleteActionRef", PanelUi.Action("Delete")), ("errorEffect", errorEffect));
        }

        static BehaviorNode BehaviorNode()
        {
            GameObject node = NodeFrame("Behavior Node", out NodeLayout layout);
            // Socket bands above and below the contents; the labels take no pointer and the delete
            // button sits in the top corner, so the sockets lie clear of them.
            layout.socketWidth = 20;
            layout.socketCellWidth = 30;
            // The minimum width equals the frame's 200, and the height is left at 0.
            layout.nodeMinSize = new Vector2(200, 0);
            GameObject effect = Ui.Panel(node.transform, "Selection");
            var selection = Ui.Set(node.AddComponent<BehaviorNodeSelectionEffect>(), "effectObject", effect);
            // Unlike the chapter node, the Error panel here is its own effect object and tooltip
            // holder.
            GameObject error = Ui.Panel(node.transform, "Error");
            var errorEffect = PanelUi.Wire(error.AddComponent<BehaviorNodeErrorEffect>(),
                ("effectObject", error), ("effectTooltip", Tooltip(error)));
            // Both labels are direct children of the node root, not of Contents.
            Text spark = TextOf(node.transform, "Spark"), behavior = TextOf(node.transform, "Behavior");
            // The chained assignment turns raycastTarget off on both labels, so pointer events
            // pass through them.
            spark.GetComponent<TMP_Text>().raycastTarget = behavior.GetComponent<TMP_Text>().raycastTarget = false;
            Button delete = Ui.Button(node.transform, "Delete", "x");
            var deleteRect = (RectTransform)delete.transform;
            // Both anchors sit at the node's top-right corner, with a 20 x 20 size.
            deleteRect.anchorMin = deleteRect.anchorMax = Vector2.one;
            deleteRect.sizeDelta = new Vector2(20, 20);
            return PanelUi.Wire(node.AddComponent<BehaviorNode>(),
                ("nodeLayout", layout), ("sparkLabel", spark), ("behaviorLabel", behavior),
                ("selectionEffect", selection), ("errorEffect", errorEffect),
                ("deleteButton", delete), ("deleteActionRef", PanelUi.Action("Delete")));
        }

        /// <summary>
        /// A bare node frame with a Color swatch image. Only the name passed in tells the step
        /// prefabs apart.
        /// </summary>
        static StepPlanGraphNodeUI StepNode(string name)
        {
            GameObject node = NodeFrame(name, out NodeLayout layout);
            return PanelUi.Wire(node.AddComponent<StepPlanGraphNodeUI>(),
                ("nodeLayout", layout), ("_colorSwatch", Ui.Panel(node.transform, "Color").AddComponent<Image>()));
        }

        static Socket Socket()
        {
            // Only the anchors and size below change, so the socket keeps the Image,
            // PositionNotifier and TooltipTrigger it is created with.
            GameObject socket = PanelUi.Prefab("Socket", typeof(Image), typeof(PositionNotifier), typeof(TooltipTrigger));
            // A 20 x 20 square at its place in the node's socket band, not stretched over the band.
            ((RectTransform)socket.transform).anchorMin = ((RectTransform)socket.transform).anchorMax = new Vector2(0.5f, 0.5f);
            ((RectTransform)socket.transform).sizeDelta = new Vector2(20, 20);
            // The hover effect targets the socket's own transform.
            Ui.Set(socket.AddComponent<HoverEffect>(), "targetTransform", socket.transform);
            return socket.AddComponent<Socket>();
        }

        /// <summary>
        /// The only public prefab builder here: an empty object carrying just a Noodle.
        /// </summary>
        public static Noodle Noodle()
        {
            GameObject noodle = PanelUi.Prefab("Noodle");
            return noodle.AddComponent<Noodle>();
        }

        static PositionNotifier Notifier() => PanelUi.Prefab("Position Notifier").AddComponent<PositionNotifier>();

        static SubGraphElement SubGraphElement()
        {
            // A sub-graph list entry. Its Error panel is both the effect object and the tooltip
            // holder, and a Selection child image serves as its selection effect.
            GameObject element = PanelUi.Prefab("Sub Graph", typeof(Image), typeof(CanvasGroup));
            GameObject error = Ui.Panel(element.transform, "Error");
            var errorEffect = error.AddComponent<SubGraphErrorEffect>();
            Ui.Set(errorEffect, "_effectObject", error);
            Ui.Set(errorEffect, "_effectTooltip", Tooltip(error));
            return PanelUi.Wire(element.AddComponent<SubGraphElement>(),
                ("shiftKey", PanelUi.Action("Shift")), ("deleteKey", PanelUi.Action("Delete")),
                ("selectionEffect", Ui.Panel(element.transform, "Selection").AddComponent<Image>()), ("errorEffect", errorEffect));
        }

        /// <summary>
        /// Built like SubGraphElement, plus an Outputs panel. The socket layout and the element
        /// share that panel as their outputs parent.
        /// </summary>
        static StepSubGraphElement StepSubGraphElement()
        {
            GameObject element = PanelUi.Prefab("Step Sub Graph", typeof(Image), typeof(CanvasGroup));
            GameObject outputs = Ui.Panel(element.transform, "Outputs");
            var socketLayout = Ui.Set(element.AddComponent<StepSubGraphSocketLayout>(), "_outputsParent", (RectTransform)outputs.transform);
            GameObject error = Ui.Panel(element.transform, "Error");
            var errorEffect = error.AddComponent<SubGraphErrorEffect>();
            Ui.Set(errorEffect, "_effectObject", error);
            Ui.Set(errorEffect, "_effectTooltip", Tooltip(error));
            return PanelUi.Wire(element.AddComponent<StepSubGraphElement>(),
                ("_socketLayout", socketLayout), ("_outputsParent", outputs.transform),
                ("shiftKey", PanelUi.Action("Shift")), ("deleteKey", PanelUi.Action("Delete")),
                ("selectionEffect", Ui.Panel(element.transform, "Selection").AddComponent<Image>()), ("errorEffect", errorEffect));
        }

        static CommentElement CommentElement()
        {
            // A comment prefab: an Image plus a CommentElement that gets the Shift and Delete
            // actions.
            GameObject comment = PanelUi.Prefab("Comment", typeof(Image));
            return PanelUi.Wire(comment.AddComponent<CommentElement>(),
                ("shiftKey", PanelUi.Action("Shift")), ("deleteKey", PanelUi.Action("Delete")));
        }

        static UIGroupElement GroupElement()
        {
            // The group's background Image sits on the root, and a child Tab image sits above it.
            GameObject group = PanelUi.Prefab("Group");
            return PanelUi.Wire(group.AddComponent<UIGroupElement>(),
                ("background", group.AddComponent<Image>()), ("tab", Ui.Panel(group.transform, "Tab").AddComponent<Image>()));
        }

        static GameObject RerouteNode()
        {
            GameObject reroute = PanelUi.Prefab("Reroute", typeof(Image));
            // A point the size the manager places it at (35 x 45), its input socket at the top and its
            // output at the bottom: the routed noodles end on them.
            var rect = (RectTransform)reroute.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(35, 45);
            // Inputs are anchored at y 1, the top edge, and Outputs at y 0, the bottom edge. Each
            // band holds a centred Socket child with its own PositionNotifier.
            foreach ((string band, float y) in new[] { ("Inputs", 1f), ("Outputs", 0f) })
            {
                var socket = (RectTransform)Ui.Panel(Ui.Panel(reroute.transform, band).transform, "Socket").transform;
                socket.anchorMin = socket.anchorMax = new Vector2(0.5f, y);
                socket.gameObject.AddComponent<PositionNotifier>();
            }

            // Wired with no pairs. Unlike the other builders, this returns the GameObject rather
            // than the component.
            PanelUi.Wire(reroute.AddComponent<RerouteNode>());
            return reroute;
        }
    }
}
