// The core prefabs of the Builder, built in code as the prefab files would hold them: the windowing
// prefabs the layout builds from (tab group, tab, modal window), the modal dialog styles the scene's
// ModalDialogManager is given, and blank placeholders for the art the code loads that the repository
// lacks (icons, the player's prefab and animator, materials, cursors).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using ValdeDor.Builder.Modals;
using ValdeDor.Builder.Modals.Retargeting;
using ValdeDor.Common.Framework.Windowing.DropZoneModifiers;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;
using ValdeDor.Common.UI.ModalDialogs;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start.Prefabs
{
    public static class CorePrefabs
    {
        /// <summary>Where the dialog styles asset is kept; the Builder scene gives it to its ModalDialogManager.</summary>
        public const string DialogStylesPath = "Builder/Modal Dialog Styles";

        /// <summary>The log submission dialog the ribbon is given.</summary>
        public const string SubmitLogsDialogPath = "Builder/Submit Logs Dialog";

        /// <summary>
        /// Registers every factory below with Player.AddResource under the path the code loads it
        /// by. Each argument is a method or a lambda, so the object is made by the factory rather
        /// than here.
        /// </summary>
        public static void Register()
        {
            Player.AddResource("Framework/Windowing/Tab Group Instance", TabGroupInstance);
            Player.AddResource("Framework/Windowing/Tab", Tab);
            Player.AddResource("Framework/Windowing/Modal Window", ModalWindow);
            Player.AddResource(DialogStylesPath, DialogStyles);
            Player.AddResource(SubmitLogsDialogPath, SubmitLogsDialog);
            // SparkifyPrefab registers its own part here, and its Build also supplies one of the
            // dialog styles below.
            SparkifyPrefab.Register();
            Player.AddResource("BoundaryCursorConfig", () =>
            {
                // The boundary cursor config is a ScriptableObject instance whose two cursors are
                // blank placeholders.
                var config = ScriptableObject.CreateInstance<BoundaryCursorConfigSO>();
                config.name = "BoundaryCursorConfig";
                config.cursorHorizontal = BuilderUi.Blank("Cursor Horizontal");
                config.cursorVertical = BuilderUi.Blank("Cursor Vertical");
                return config;
            });

            // Placeholders: blank art under the paths the code loads.
            foreach (string icon in new[] { "Icons/Placeholder", "Entity", "Config", "Symbol" })
                Player.AddResource(icon, () => BuilderUi.Blank(icon));
            // The animator and both avatars are empty objects that carry only a name.
            Player.AddResource("Player/Player Animator", () => new RuntimeAnimatorController { name = "Player Animator" });
            Player.AddResource("Player/Avatars/MasculineAvatar", () => new Avatar { name = "MasculineAvatar" });
            Player.AddResource("Player/Avatars/FeminineAvatar", () => new Avatar { name = "FeminineAvatar" });
            Player.AddResource("Player/Player", PlayerPrefab);
            // Every material path gets a URP Lit material, whatever its name says. The name is the
            // text after the last slash, so "SparkMaterials/Unlit_Opaque" yields "Unlit_Opaque".
            // Each lambda captures its own loop variable, since C# foreach gives a fresh one per
            // iteration.
            foreach (string material in new[]
                     {
                         "SparkMaterials/Lit_Metallic_Opaque", "SparkMaterials/Lit_Metallic_Transparent", "SparkMaterials/Lit_Specular_Opaque",
                         "SparkMaterials/Lit_Specular_Transparent", "SparkMaterials/SimpleLit_Opaque", "SparkMaterials/SimpleLit_Cutout",
                         "SparkMaterials/SimpleLit_Transparent", "SparkMaterials/Unlit_Opaque", "SparkMaterials/Unlit_Transparent",
                         "Materials/TerrainShaderGraph"
                     })
                Player.AddResource(material, () => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = material.Substring(material.LastIndexOf('/') + 1) });
        }

        #region windowing

        /// <summary>
        /// Builds the tab group a layout instantiates. A Tab Holder row is the toggle group the
        /// tabs join and carries the AttachToGroup drop zone, and a Panel Holder takes the tabs'
        /// content.
        /// </summary>
        static GameObject TabGroupInstance()
        {
            var root = new GameObject("Tab Group Instance", typeof(RectTransform));
            GameObject tabHolder = BuilderUi.Row(root.transform, "Tab Holder");
            tabHolder.AddComponent<Image>();
            tabHolder.AddComponent<ToggleGroup>();
            tabHolder.AddComponent<DropZone_AttachToGroup>();
            // The tabs run in a strip along the top; the panels fill the rest below it.
            var strip = (RectTransform)tabHolder.transform;
            strip.anchorMin = new Vector2(0, 1);
            strip.pivot = new Vector2(0.5f, 1);
            // The strip is 30 units tall, and its width comes from its anchors.
            strip.sizeDelta = new Vector2(0, 30);
            ((RectTransform)BuilderUi.Rect(root.transform, "Panel Holder").transform).offsetMax = new Vector2(0, -30);
            return root;
        }

        /// <summary>
        /// Builds one tab: a toggle whose Image is its clickable graphic, with a drop zone for
        /// rearranging tabs and a label.
        /// </summary>
        static GameObject Tab()
        {
            var root = new GameObject("Tab", typeof(RectTransform));
            root.AddComponent<Image>();
            Toggle toggle = root.AddComponent<Toggle>();
            toggle.targetGraphic = root.GetComponent<Image>();
            // On, as a toggle is made: joining the group then leaves only the group's chosen tab on,
            // and the others' panels hidden.
            toggle.isOn = true;
            root.AddComponent<ConsumesMouseEvents>();
            root.AddComponent<DropZone_RearrangeTabs>();
            // A dragged tab leaves the strip's layout through it.
            root.AddComponent<LayoutElement>();
            Ui.Label(root.transform, "Tab Label");
            return root;
        }

        /// <summary>
        /// Builds a plain message window: a half-transparent black blocker behind a window placed
        /// by bounds of 0.35 to 0.65, holding a title, a message and a confirm button labelled OK
        /// by a child label.
        /// </summary>
        static GameObject ModalWindow()
        {
            var root = new GameObject("Modal Window", typeof(RectTransform));
            BuilderUi.Image(root.transform, "Blocker", new Color(0, 0, 0, 0.5f));
            GameObject window = BuilderUi.Rect(root.transform, "MessageWindow", 0.35f, 0.35f, 0.65f, 0.65f);
            window.AddComponent<Image>();
            Ui.Label(window.transform, "Title");
            Ui.Label(window.transform, "Message");
            Button confirm = Ui.Button(window.transform, "Confirm Button", "");
            Ui.Label(confirm.transform, "Confirm Text", "OK");
            return root;
        }

        #endregion

        #region dialog styles

        /// <summary>
        /// Gathers every dialog style into one asset. Each entry is built whole by its own factory
        /// and carries its style name, with Default first.
        /// </summary>
        static ModalDialogStyles DialogStyles()
        {
            var styles = ScriptableObject.CreateInstance<ModalDialogStyles>();
            styles.name = "Modal Dialog Styles";
            styles.ModalDialogStylesList = new List<ModalDialog>
            {
                Dialog<ModalDialog>("Default"),
                Loading(),
                Toast(),
                ProgressReport(),
                Retargeting(),
                AssetConfig(),
                SparkifyPrefab.Build(),
            };
            return styles;
        }

        /// <summary>
        /// A dialog of the style: a raycast blocker, and a window with its title, body, row of
        /// buttons and close button; the buttons are made from a dialog button prefab.
        /// </summary>
        internal static T Dialog<T>(string style, float minX = 0.3f, float minY = 0.3f, float maxX = 0.7f, float maxY = 0.7f) where T : ModalDialog
        {
            GameObject root = new GameObject(style + " Dialog", typeof(RectTransform));
            // The root is stretched to fill its parent, so the dialog covers the whole area it is
            // placed in.
            Stretch(root);
            GameObject blocker = BuilderUi.Image(root.transform, "Blocker", new Color(0, 0, 0, 0.5f)).gameObject;
            GameObject window = BuilderUi.Rect(root.transform, "Window", minX, minY, maxX, maxY);
            window.AddComponent<Image>();
            // The vertical layout stacks the window's children in the order they are made below:
            // title, body, buttons row, close button.
            window.AddComponent<VerticalLayoutGroup>();
            TextMeshProUGUI title = Ui.Label(window.transform, "Title");
            TextMeshProUGUI body = Ui.Label(window.transform, "Body");
            GameObject buttons = BuilderUi.Row(window.transform, "Buttons");
            Button close = Ui.Button(window.transform, "Close", "X");

            // The component is added after its children exist, so the wiring below has every
            // object to hand.
            T dialog = root.AddComponent<T>();
            dialog.DialogStyleName = style;
            // Each string names a member of the dialog to set. The compiler does not check these
            // strings, so renaming a member means changing its string here too. Every dialog gets
            // its own fresh button prefab.
            BuilderUi.Wire(dialog,
                ("TitleLabel", title), ("BodyLabel", body), ("ButtonsSection", buttons.transform), ("CloseButton", close),
                ("DialogButtonPrefab", DialogButton()), ("RaycastBlocker", blocker));
            return dialog;
        }

        /// <summary>
        /// Builds a dialog button template: an Image that is the button's target graphic, and a
        /// child label named Text.
        /// </summary>
        static GameObject DialogButton()
        {
            var go = new GameObject("Dialog Button", typeof(RectTransform));
            Image image = go.AddComponent<Image>();
            Ui.Label(go.transform, "Text");
            go.AddComponent<Button>().targetGraphic = image;
            return go;
        }

        static ModalDialog Loading()
        {
            ModalDialog dialog = Dialog<ModalDialog>("Loading", 0.4f, 0.45f, 0.6f, 0.55f);
            // DestroyImmediate removes the body and the buttons at once, before the style is
            // returned; the wiring then sets their fields to null so the dialog holds no destroyed
            // objects.
            Object.DestroyImmediate(dialog.BodyLabel.gameObject);
            Object.DestroyImmediate(dialog.ButtonsSection.gameObject);
            BuilderUi.Wire(dialog, ("BodyLabel", null), ("ButtonsSection", null));
            return dialog;
        }

        /// <summary>A passing notice at the top of the screen that lets the pointer through.</summary>
        static ModalDialog Toast()
        {
            ModalDialog dialog = Dialog<ModalDialog>("Toast", 0.35f, 0.85f, 0.65f, 0.95f);
            // The blocker object is destroyed first and its reference cleared after, so the dialog
            // keeps no pointer to a destroyed object.
            Object.DestroyImmediate(dialog.RaycastBlocker);
            dialog.RaycastBlocker = null;
            dialog.BlockRaycasts = false;
            return dialog;
        }

        static ModalDialog ProgressReport()
        {
            var dialog = Dialog<ProgressReportDialog>("ProgressReport");
            // The bar goes into the window, which is the body's parent, and is then moved to just
            // after the body. With title at 0, body 1, buttons 2 and close 3, the bar is added at
            // 4, moves to 2, and the others shift down.
            GameObject bar = BuilderUi.Rect(dialog.BodyLabel.transform.parent, "Progress Bar");
            Image fill = BuilderUi.Image(bar.transform, "Fill");
            fill.type = Image.Type.Filled;
            // A Filled image at 0 starts empty.
            fill.fillAmount = 0;
            bar.transform.SetSiblingIndex(dialog.BodyLabel.transform.GetSiblingIndex() + 1);
            return BuilderUi.Wire(dialog, ("progressFillBar", fill));
        }

        /// <summary>A line per spark or placeholder: its name and a spark picker for its replacement.</summary>
        static ModalDialog Retargeting()
        {
            var dialog = Dialog<RetargetingDialog>("RetargetingDialog", 0.25f, 0.2f, 0.75f, 0.8f);
            Transform window = dialog.BodyLabel.transform.parent;
            ScrollRect scroll = Ui.Scroll(window, "Lines", "");
            // Ui.Scroll's content comes with a first child, which is destroyed so the list starts
            // empty and shows only lines added later.
            Object.DestroyImmediate(scroll.content.GetChild(0).gameObject);
            scroll.transform.SetSiblingIndex(dialog.BodyLabel.transform.GetSiblingIndex() + 1);
            Button submit = Ui.Button(window, "Submit", "Submit");
            // The submit button calls the dialog's Submit directly rather than going through the
            // row of dialog buttons.
            submit.onClick.AddListener(dialog.Submit);

            // The line template is not parented into the dialog; the dialog receives it through
            // retargetingLineItemPrefab.
            var line = new GameObject("Retargeting Line", typeof(RectTransform));
            line.AddComponent<HorizontalLayoutGroup>();
            var item = line.AddComponent<RetargetingLineItem>();
            item.InitialItemLabel = Ui.Label(line.transform, "Initial Item");
            item.SparkAutoCompleteBox = SparkPicker(line.transform);

            return BuilderUi.Wire(dialog, ("content", scroll.content), ("retargetingLineItemPrefab", item), ("submitButton", submit));
        }

        /// <summary>A spark picker: an auto-complete box over the loaded chapter's sparks.</summary>
        static SparkAutoComplete SparkPicker(Transform parent)
        {
            GameObject go = BuilderUi.Rect(parent, "Spark Picker");
            var combo = go.AddComponent<UnityEngine.UI.Extensions.AutoCompleteComboBox>();
            TMP_InputField input = Ui.Input(go.transform, "Input");
            ScrollRect scroll = Ui.Scroll(go.transform, "Scroll Panel", "");
            Object.DestroyImmediate(scroll.content.GetChild(0).gameObject);
            Button item = Ui.Button(scroll.content, "Item", "");
            // The item button is the combo's template, kept inactive so it is not shown as an
            // entry itself.
            item.gameObject.SetActive(false);
            Button toggle = Ui.Button(go.transform, "Toggle", "v");
            // These strings are the combo box's own member names; the picker then wraps the combo
            // through _comboBox.
            BuilderUi.Wire(combo, ("_mainInput", input), ("_scrollPanel", (RectTransform)scroll.transform),
                ("_itemsPanel", scroll.content), ("_itemTemplate", item.gameObject), ("_toggleButton", toggle));
            var picker = go.AddComponent<SparkAutoComplete>();
            return BuilderUi.Wire(picker, ("_comboBox", combo));
        }

        /// <summary>The asset configuration dialog: the content packs to download, and the reset of the built-in assets.</summary>
        static ModalDialog AssetConfig()
        {
            ModalDialog dialog = Dialog<ModalDialog>("AssetConfig", 0.25f, 0.2f, 0.75f, 0.8f);
            dialog.TitleLabel.text = "Asset Configuration";
            Transform window = dialog.BodyLabel.transform.parent;

            // The connection section holds the connecting message and the error label; the
            // AssetPackDialog receives both, plus the section itself as _connectParent.
            GameObject connect = BuilderUi.Rect(window, "Connection");
            TextMeshProUGUI message = Ui.Label(connect.transform, "Connecting", "Connecting...");
            GameObject error = Ui.Label(connect.transform, "Connection Error", "Could not reach the content server.").gameObject;
            GameObject container = BuilderUi.Rect(window, "Packs");
            ScrollRect list = Ui.Scroll(container.transform, "Pack List", "");
            Object.DestroyImmediate(list.content.GetChild(0).gameObject);
            // A pack item: its download progress bar and the toggle that picks it, with the pack's name.
            GameObject pack = BuilderUi.Rect(list.content, "Pack");
            BuilderUi.Image(BuilderUi.Image(pack.transform, "Fill Bar").transform, "Fill").type = Image.Type.Filled;
            Ui.Toggle(pack.transform, "Toggle", "");
            GameObject launch = BuilderUi.Row(window, "Launch");
            Button download = Ui.Button(launch.transform, "Download", "Download");
            Button reset = Ui.Button(launch.transform, "Reset", "Reset Built-In Assets");
            // The error label is added as the window's last child, after the launch row.
            TextMeshProUGUI errorLabel = Ui.Label(window, "Error Message");

            // The pack logic sits on the window rather than on the dialog root, and is wired back
            // to the dialog through _modalDialog.
            var packs = window.gameObject.AddComponent<ValdeDor.Builder.Modals.AssetPackDialog.AssetPackDialog>();
            BuilderUi.Wire(packs,
                ("_connectError", error), ("_connectMessage", (RectTransform)message.transform), ("_connectParent", connect),
                ("_assetParent", list.content), ("_assetPrefab", pack), ("_launchButton", download),
                ("_launchParent", launch.transform), ("_assetContainer", container), ("_errorMessageLabel", errorLabel),
                ("_modalDialog", dialog), ("_resetButton", reset));
            return dialog;
        }

        #endregion

        /// <summary>
        /// The log submission dialog the ribbon instantiates under the dialog manager: a picker of
        /// the current or previous session's log, then a receipt with the log's ID.
        /// </summary>
        static SubmitLogsDialog SubmitLogsDialog()
        {
            // Built by hand rather than through Dialog<T>, so it has no raycast blocker and no
            // body label, and BlockRaycasts is off.
            var root = new GameObject("Submit Logs Dialog", typeof(RectTransform));
            GameObject window = BuilderUi.Rect(root.transform, "Window", 0.3f, 0.3f, 0.7f, 0.7f);
            window.AddComponent<Image>();
            TextMeshProUGUI title = Ui.Label(window.transform, "Title", "Submit Logs");
            GameObject picker = BuilderUi.Rect(window.transform, "Picker");
            var sessions = Ui.Dropdown<LogSessionDropdown>(picker.transform, "Session");
            // Option 0 is the current session and option 1 the previous one.
            sessions.options = new List<TMP_Dropdown.OptionData> { new("Current session"), new("Previous session") };
            GameObject receipt = BuilderUi.Rect(window.transform, "Receipt");
            // The receipt starts hidden, so only the picker shows at first.
            receipt.SetActive(false);
            TextMeshProUGUI identifier = Ui.Label(receipt.transform, "Log ID");
            Button copyId = Ui.Button(receipt.transform, "Copy", "Copy");
            GameObject buttons = BuilderUi.Row(window.transform, "Buttons");
            Button close = Ui.Button(window.transform, "Close", "X");

            // Both components sit on the same root, and SubmitLogsDialog reaches the ModalDialog
            // through _dialog.
            var dialog = root.AddComponent<ModalDialog>();
            dialog.DialogStyleName = "SubmitLogs";
            BuilderUi.Wire(dialog, ("TitleLabel", title), ("ButtonsSection", buttons.transform), ("CloseButton", close),
                ("DialogButtonPrefab", DialogButton()));
            dialog.BlockRaycasts = false;
            var submit = root.AddComponent<SubmitLogsDialog>();
            BuilderUi.Wire(submit, ("_dialog", dialog), ("_sessions", sessions), ("_picker", picker), ("_receipt", receipt),
                ("_identifier", identifier), ("_copy", copyId));
            return submit;
        }

        /// <summary>The player's prefab: the animated actor holding an "Avatar" the loaded model goes under.</summary>
        static GameObject PlayerPrefab()
        {
            var player = new GameObject("Player");
            player.AddComponent<Animator>();
            player.AddComponent<CharacterController>();
            // Passing false keeps the Avatar's local transform as it was made, at the root's
            // origin.
            new GameObject("Avatar").transform.SetParent(player.transform, false);
            return player;
        }

        /// <summary>
        /// Anchors at the corners with a zero size delta make the rect fill its parent exactly.
        /// </summary>
        static void Stretch(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
    }
}
