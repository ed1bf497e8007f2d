// The "Sparkify" dialog style the asset browser's Create button opens (ModalDialogManager style
// "Sparkify"), built in code as its prefab holds it: the built-in template grid (advanced mode), the
// fixed template buttons (simple mode), and the creation form with the spark's name and type, the
// actor viewer (a model or an image, with its collider), the Ember script and audio file sections,
// the icon library (a blank default preview), the Create button and the content store setting
// (advanced mode); and the built-in
// template list (TemplateDataSO) the grid reads from Resources.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.SparkCreationUtility;
using ValdeDor.SparkCreationUtility.Controls;
using ValdeDor.SparkCreationUtility.Sections;
using ValdeDor.SparkCreationUtility.Settings;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start.Prefabs
{
    public static class SparkifyPrefab
    {
        /// <summary>The built-in templates, one per spark base type; each has its folder under StreamingAssets/Assets/Templates.</summary>
        static readonly string[] Templates = { "Entity", "Config", "Symbol", "Audio" };

        public static void Register()
        {
            Player.AddResource("Spark Built-in Templates", () =>
            {
                var data = ScriptableObject.CreateInstance<TemplateDataSO>();
                data.name = "Spark Built-in Templates";
                var items = new List<object>();
                foreach (string template in Templates)
                    items.Add(new { TemplateName = template, Description = "A new " + template + " Spark.", SparkBaseType = template });
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(new { Templates = items });
                return Ui.Set(data, "_jsonTemplateData", new TextAsset(json));
            });
        }

        public static SparkifyDialog Build()
        {
            var dialog = CorePrefabs.Dialog<SparkifyDialog>("Sparkify", 0.15f, 0.1f, 0.85f, 0.9f);
            Transform window = dialog.BodyLabel.transform.parent;

            GameObject templates = BuilderUi.Rect(window, "Templates");
            GameObject grid = BuilderUi.Rect(templates.transform, "Grid");
            grid.AddComponent<GridLayoutGroup>();
            var baseTypes = templates.AddComponent<BaseTypeSelection>();
            Ui.Set(baseTypes, "_buttonTypePrefab", TemplateTile());
            Ui.Set(baseTypes, "_parentButtons", grid.transform);
            Ui.Set(baseTypes, "_buttonBackGameObject", Ui.Button(PanelUi.Prefab("Back Prefab").transform, "Back", "Back"));

            GameObject simple = BuilderUi.Row(window, "Simple Types");
            var simpleTypes = simple.AddComponent<SimpleTypeSelection>();
            var buttons = new List<object>();
            foreach (string template in Templates)
                buttons.Add(Ui.Section(typeof(SimpleTypeSelection), "ButtonTypeData",
                    ("ButtonReference", Ui.Button(simple.transform, template, template)), ("TemplateName", template)));
            Ui.Set(simpleTypes, "_buttonTypes", Array(typeof(SimpleTypeSelection), "ButtonTypeData", buttons));

            GameObject creation = BuilderUi.Rect(window, "Creation");
            creation.AddComponent<VerticalLayoutGroup>();
            TMP_InputField name = Ui.Input(creation.transform, "Name");
            TMP_Dropdown type = Ui.Dropdown(creation.transform, "Type");
            type.captionText.gameObject.AddComponent<TooltipTrigger>();
            Button changeType = Ui.Button(creation.transform, "Change Type", "Change Type");
            ModelViewerControl viewer = Viewer(creation.transform);
            Button create = Ui.Button(window, "Create", "Create");
            // Advanced mode's setting: whether Create stores the spark's assets in the content store.
            GameObject settings = BuilderUi.Rect(window, "Settings");
            GameObject casRow = BuilderUi.Row(settings.transform, "CAS");
            PanelUi.Wire(settings.AddComponent<SparkCreationSettingsController>(), ("_casSettingsRow", casRow),
                ("_toggle", Ui.Toggle(casRow.transform, "CAS Backed", "Create CAS-backed Sparks")));

            // The info section sits beside the creation form, awake from the dialog's opening, so it hears the template chosen.
            ImageLoaderControl preview = Info(window, dialog, name);
            GameObject info = preview.transform.parent.gameObject;
            Ui.Set(viewer, "_imageLoader", preview);
            PanelUi.Wire(BuilderUi.Rect(creation.transform, "Actor").AddComponent<ActorViewerSection>(), ("_window", dialog), ("tabToggle", null),
                ("modelViewerControl", viewer), ("batchModeContainerGO", null), ("batchDropdownColliderType", null),
                ("batchModeFileControl", null), ("colliderVisualMaterial", null));
            // The info and Ember sections serve every template, the audio section the Audio template alone.
            var sections = new List<GameObject> { info };
            foreach (EmberDataRow.EmberScriptTypeEnum kind in System.Enum.GetValues(typeof(EmberDataRow.EmberScriptTypeEnum)))
                sections.Add(Ember(creation.transform, dialog, kind));
            GameObject audio = Audio(creation.transform, dialog);
            var rules = new List<object>();
            foreach (string template in Templates)
            {
                var allowed = new List<object>();
                foreach (GameObject section in template == "Audio" ? sections.Append(audio) : sections)
                    allowed.Add(Ui.Section(typeof(SparkifyDialog), "SparkDataSection", ("Section", section)));
                rules.Add(Ui.Section(typeof(SparkifyDialog), "BaseSparkTypeAllowedSections", ("SparkBaseType", template),
                    ("SectionsAllowed", Array(typeof(SparkifyDialog), "SparkDataSection", allowed))));
            }

            var icons = ScriptableObject.CreateInstance<SparkIconLibrary>();
            icons.DefaultIcon = BuilderUi.Blank("Spark");
            icons.Icons = new List<Texture2D>();

            UserTemplates(window);

            BuilderUi.Wire(dialog, ("_templateContainer", templates), ("_simpleModeContainer", simple), ("_creationContainer", creation),
                ("_baseTypeSelection", baseTypes), ("_simpleTypeSelection", simpleTypes), ("_buttonCreate", create),
                ("_inputName", name), ("_inputType", type), ("_buttonType", changeType), ("_viewerActor", viewer),
                ("_iconLibrary", icons), ("_buttonName", null), ("_inputVisual", null), ("_inputPreview", null),
                ("_previewImageLoader", preview), ("_sectionSupplemental", null), ("_sectionsAll", sections.Append(audio).ToArray()),
                ("_sectionsBaseSparkTypeAllowed", Array(typeof(SparkifyDialog), "BaseSparkTypeAllowedSections", rules)));
            return dialog;
        }

        /// <summary>A template tile of the grid: its button, name, description and the mark of a template with subtypes.</summary>
        static BuiltInTemplateButton TemplateTile()
        {
            GameObject tile = PanelUi.Prefab("Template Tile", typeof(Image), typeof(Button));
            var button = tile.AddComponent<BuiltInTemplateButton>();
            Ui.Set(button, "_labelButton", Ui.Label(tile.transform, "Name"));
            Ui.Set(button, "_labelDescription", Ui.Label(tile.transform, "Description"));
            Ui.Set(button, "_imageIncludesSubtypes", BuilderUi.Image(tile.transform, "Has Subtypes"));
            return button;
        }

        /// <summary>
        /// The actor viewer: the browse button, the output image, the 3D handler's camera and holder, the 2D handler;
        /// its image loader, where the model's snapshot or the image shows, is the info section's preview.
        /// </summary>
        static ModelViewerControl Viewer(Transform parent)
        {
            GameObject go = BuilderUi.Rect(parent, "Actor Viewer");
            var display = BuilderUi.Rect(go.transform, "Display").AddComponent<RawImage>();
            var camera = new GameObject("Actor Camera").AddComponent<Camera>();
            camera.transform.SetParent(go.transform, false);
            var holder = new GameObject("Actor Holder").transform;
            holder.SetParent(go.transform, false);
            var viewer = go.AddComponent<ModelViewerControl>();
            Ui.Set(viewer, "threeDimensionalModelHandler", BuilderUi.New(typeof(ThreeDimensionalModelHandler), ("actorCamera", camera), ("actorHolder", holder)));
            Ui.Set(viewer, "twoDimensionalModelHandler", new TwoDimensionalModelHandler());
            return PanelUi.Wire(viewer, ("displayOutput", display), ("browseButton", Ui.Button(go.transform, "Browse", "Browse...")),
                ("browseButtonSecondary", null), ("_imageLoader", null), ("optionalTextField", null), ("rotateIcon", null));
        }

        /// <summary>The info section: the name, the type picker over every spark type, the preview image.</summary>
        static ImageLoaderControl Info(Transform parent, SparkifyDialog dialog, TMP_InputField name)
        {
            GameObject go = BuilderUi.Rect(parent, "Info");
            var combo = BuilderUi.Rect(go.transform, "Spark Type").AddComponent<AutoCompleteComboBox>();
            TMP_InputField input = Ui.Input(combo.transform, "Input");
            ScrollRect scroll = Ui.Scroll(combo.transform, "Scroll Panel", "");
            Object.DestroyImmediate(scroll.content.GetChild(0).gameObject);
            Button item = Ui.Button(scroll.content, "Item", "");
            BuilderUi.Wire(combo, ("_mainInput", input), ("_scrollPanel", (RectTransform)scroll.transform),
                ("_itemsPanel", scroll.content), ("_itemTemplate", item.gameObject), ("_toggleButton", Ui.Button(combo.transform, "Toggle", "v")));
            var section = go.AddComponent<SparkInfoSection>();
            var preview = PanelUi.Wire(BuilderUi.Rect(go.transform, "Preview").AddComponent<ImageLoaderControl>(), ("browseButtonSecondary", null));
            PanelUi.Wire(section, ("_window", dialog), ("tabToggle", null), ("sparkNameControlGameObject", name.gameObject),
                ("sparkNameField", name), ("autoCompleteComboBox", combo), ("autoCompleteComboBoxOutline", input.GetComponent<Image>()),
                ("previewImageControl", preview));
            return preview;
        }

        /// <summary>An Ember section of one script kind: its rows (a script's name, its select toggle, its browse button), add and remove.</summary>
        static GameObject Ember(Transform parent, SparkifyDialog dialog, EmberDataRow.EmberScriptTypeEnum kind)
        {
            var row = PanelUi.Prefab("Ember Row").AddComponent<EmberDataRow>();
            row.EmberScriptType = kind;
            PanelUi.Wire(row, ("browseButton", Browse(row.transform, false, "ember")));
            GameObject go = BuilderUi.Rect(parent, "Ember " + kind + "s");
            PanelUi.Wire(go.AddComponent<EmberDataSection>(), ("_window", dialog), ("tabToggle", null), ("overrideRowPrefab", row));
            return go;
        }

        /// <summary>The audio section: its title and the list of sound files, added several at a time.</summary>
        static GameObject Audio(Transform parent, SparkifyDialog dialog)
        {
            GameObject go = BuilderUi.Rect(parent, "Audio");
            var files = PanelUi.Wire(BuilderUi.Rect(go.transform, "Files").AddComponent<BatchFileContainerControl>(),
                ("addButton", Browse(go.transform, true, "wav", "ogg", "mp3")), ("addFolderButton", null),
                ("overrideRowPrefab", PanelUi.Wire(PanelUi.Prefab("File Row").AddComponent<ToggleableSelectText>())));
            PanelUi.Wire(go.AddComponent<AudioFileSection>(), ("_window", dialog), ("tabToggle", null), ("fileContainerControl", files));
            return go;
        }

        /// <summary>A Browse button that opens the file dialog for the extensions given.</summary>
        static FileBrowserButton Browse(Transform parent, bool multiSelect, params string[] filters)
        {
            Button button = Ui.Button(parent, "Browse", "Browse...");
            return BuilderUi.Wire(button.gameObject.AddComponent<FileBrowserButton>(), ("browseButton", button),
                ("browseButtonSecondary", null), ("fileBrowserFilters", filters), ("multiSelect", multiSelect));
        }

        /// <summary>
        /// The user templates dialog (save, overwrite, open, delete), hidden and kept when it closes, and
        /// the Templates button that shows it.
        /// </summary>
        static void UserTemplates(Transform window)
        {
            var dialog = PanelUi.Child<TemplateSelectionDialog>(window, "Template Selection", ("DestroyOnClose", false),
                ("TitleLabel", null), ("BodyLabel", null), ("ButtonsSection", null), ("RaycastBlocker", null));
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(dialog.CloseButton.onClick, dialog.CloseDialog);
            dialog.gameObject.SetActive(false);
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(Ui.Button(window, "Templates", "Templates").onClick,
                () => dialog.gameObject.SetActive(true));
        }

        /// <summary>An array of the nested serialized class, as the prefab's list holds it.</summary>
        static System.Array Array(System.Type owner, string typeName, List<object> items)
        {
            System.Type type = owner.GetNestedType(typeName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            System.Array array = System.Array.CreateInstance(type, items.Count);
            for (int i = 0; i < items.Count; i++)
                array.SetValue(items[i], i);
            return array;
        }
    }
}
