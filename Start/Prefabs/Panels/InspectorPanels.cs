// The traits inspector, book notes, help, settings and Ember code editor panels, as their prefabs hold them.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Video;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.UI;
using ValdeDor.Common.Ember;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.ParamControls;
using ValdeDor.Start.Scenes;
using Text = ValdeDor.Common.Utilities.UI.UGUIWrappers.Text;

namespace ValdeDor.Start.Prefabs.Panels
{
    public static class InspectorPanels
    {
        /// <summary>
        /// The inspector: a search field, the selected spark's row (its name and a spark picker),
        /// and the content the trait controls go into, headed per section.
        /// </summary>
        public static GameObject TraitsInspector()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.TraitsInspector, "Inspector");
            GameObject selected = Ui.Panel(root.transform, "SelectedSparkControl");
            TMP_Text label = Ui.Label(selected.transform, "SelectedSparkLabel");
            GameObject picker = Ui.Panel(selected.transform, "SelectSpark");
            picker.AddComponent<AutoCompleteComboBox>();
            PanelUi.Wire(picker.AddComponent<SelectSparkAutoComplete>(), ("_comboBox", picker.GetComponent<AutoCompleteComboBox>()));
            ScrollRect scroll = PanelUi.Scroll(root.transform, "Traits");
            scroll.content.gameObject.AddComponent<VerticalLayoutGroup>();
            root.AddComponent<SparkInstanceNameInspectorLimit>();
            TraitsInspector inspector = PanelUi.Wire(root.AddComponent<TraitsInspector>(),
                ("selectedSparkControl", selected), ("selectedSparkLabel", label),
                ("contentContainer", scroll.content), ("sectionHeaderPrefab", SectionHeader()));
            // A spark dropped from the asset browser onto the inspector replaces the selected one.
            var drop = root.AddComponent<HandleBrowserDrop>();
            drop.OnBrowserDropped = new UnityEvent<Preview>();
            drop.OnBrowserDropped.AddListener(inspector.OnAssetDrop);
            return root;
        }

        static Text SectionHeader()
        {
            GameObject header = PanelUi.Prefab("Section Header", typeof(TextMeshProUGUI));
            return header.AddComponent<Text>();
        }

        /// <summary>The notes: a dropdown of the book's notes, the note's text, new/remove, and the add-note row (name, create, cancel).</summary>
        public static GameObject BookNotes()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.BookNotes, "Book Notes");
            GameObject add = Ui.Panel(root.transform, "PanelAddNote");
            PanelUi.Wire(root.AddComponent<BookNotesManager>(),
                ("_panelAddNote", add),
                ("_inputTextName", Ui.Input(add.transform, "InputTextName")),
                ("_buttonCreateNote", Ui.Button(add.transform, "ButtonCreateNote", "Create")),
                ("_buttonAddCancel", Ui.Button(add.transform, "ButtonAddCancel", "Cancel")),
                ("_buttonAdd", Ui.Button(root.transform, "ButtonAdd", "New Note")),
                ("_buttonRemove", Ui.Button(root.transform, "ButtonRemove", "Remove")));
            return root;
        }

        /// <summary>Help: one card template (title, image, video, text) cloned per entry of the help data.</summary>
        public static GameObject Help()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.Help, "Help");
            ScrollRect scroll = PanelUi.Scroll(root.transform, "Help Cards");
            scroll.content.gameObject.AddComponent<VerticalLayoutGroup>();
            GameObject card = Ui.Panel(scroll.content, "Help Card");
            card.AddComponent<VerticalLayoutGroup>();
            card.AddComponent<RawImage>();
            var video = card.AddComponent<VideoPlayer>();
            PanelUi.Wire(card.AddComponent<HelpPanelContainer>(), ("_video", video), ("_image", card.GetComponent<RawImage>()));
            PanelUi.Wire(root.AddComponent<HelpPanel>(),
                ("_container", card), ("_containerParent", scroll.content), ("_videoPlayerGroup", root.AddComponent<VideoPlayerGroup>()));
            return root;
        }

        /// <summary>
        /// Settings: the UI scale, the frame rate mode, the mouse sensitivity and advanced mode, each the
        /// project's control with its own slider, number input, dropdown or toggle. Fullscreen is F11 (the
        /// FullscreenManager the Landing scene holds).
        /// </summary>
        public static GameObject Settings()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.Settings, "Settings");
            root.AddComponent<VerticalLayoutGroup>();
            PanelUi.Child<AutoScaleFactorControl>(root.transform, "UI Scale");
            PanelUi.Child<FPSModeDropdown>(root.transform, "Frame Rate");
            PanelUi.Child<MouseSensitivity>(root.transform, "Mouse Sensitivity");
            PanelUi.Child<AdvancedModeToggle>(root.transform, "Advanced Mode");
            return root;
        }

        /// <summary>
        /// The Ember code editor: the script's source field, its ID, the load, save, run, restart and
        /// save-to-node buttons (calling the handlers' methods), and the interpreter's output.
        /// </summary>
        public static GameObject CodeEditor()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.CodeEditor, "Code Editor");
            root.AddComponent<VerticalLayoutGroup>();
            GameObject toolbar = BuilderUi.Row(root.transform, "Toolbar");
            Button load = Ui.Button(toolbar.transform, "Load", "Load");
            Button save = Ui.Button(toolbar.transform, "Save", "Save");
            Button run = Ui.Button(toolbar.transform, "Run", "Run");
            Button restart = Ui.Button(toolbar.transform, "Restart", "Restart");
            Button saveToNode = Ui.Button(toolbar.transform, "Save To Node", "Save to Node");
            TextMeshProUGUI scriptId = Ui.Label(root.transform, "Script ID");
            TMP_InputField source = Ui.Input(root.transform, "Source");
            TextMeshProUGUI output = Ui.Label(root.transform, "Output");
            PanelUi.Wire(root.AddComponent<CodeEditor>(), ("inputField", source));
            var handlers = PanelUi.Wire(root.AddComponent<CodeEditorEventsHandlers>(),
                ("CurrentScriptIDLabel", scriptId), ("saveToNodeButton", saveToNode),
                ("OnInterpreterOutput", new UnityEvent<string>()), ("OnNodeAttachedChanged", new UnityEvent<bool>()));
            handlers.OnInterpreterOutput.AddListener(output.SetText);
            load.onClick.AddListener(handlers.LoadFromFile);
            save.onClick.AddListener(handlers.SaveToFile);
            run.onClick.AddListener(handlers.Run);
            restart.onClick.AddListener(handlers.Restart);
            saveToNode.onClick.AddListener(handlers.SaveToEmberNode);
            return root;
        }
    }
}
