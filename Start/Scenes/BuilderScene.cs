// Scene 3, the Builder: what the scene file holds. Common (startup), the EventManager with the
// player's PlayerInput and the Builder's input actions, the player rig (controls, movement, the three
// camera anchors, the raycast laser) and its CameraBlackout, and the Builder canvas: the ribbon (left
// menu, the Play control, right menu with undo/redo and publish), the BuilderLayoutManager that docks
// the panels of the default "Builder" layout (Resources/Layouts/Builder.json; the behaviour graph's
// panel holds the RetargetingManager) and the ModalDialogManager with the dialog styles. StateManager, AssetCache and StateData are
// plain singletons the code creates on first use; the scene holds nothing for them. The book the
// Builder opens on is the default one, opened through the book session (OpenBook).
using System.Collections.Generic;
using Modalities.Ribbon;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Modals;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Player;
using ValdeDor.Common.UI;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.Start.Prefabs;

namespace ValdeDor.Start.Scenes
{
    public static class BuilderScene
    {
        public const string PlayerActions = "Player Actions";
        public const string PauseMenu = "Pause Menu";
        public const string BuilderActions = "Builder";

        public static void Build()
        {
            // Nothing in the repo sets the system state; the Builder scene is the authoring state.
            Singleton<StateData>.Instance.CurrentState = Constants.SystemState.Authoring;
            new GameObject("Common").AddComponent<ValdeDor.Common.Manager.Main.Common>();

            InputActionAsset actions = InputActions();
            PlayerInput playerInput = PlayerRig(actions);
            BuilderUi.Wire(new GameObject("EventManager").AddComponent<EventManager>(), ("assignedPlayerInput", playerInput));
            Blackout();

            Transform canvas = Ui.Canvas("Builder");
            // The UI scale the settings panel sets, kept in PlayerPrefs and applied to the canvas at start.
            // The scale is taken against the canvas's reference resolution, full HD (the scale's own fallback).
            canvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
            canvas.gameObject.AddComponent<ValdeDor.Common.Utilities.UI.AutoScaleFactor>();
            Ribbon(canvas, actions);
            // The symbol reparenter the layout's HUD editor asks for when it opens; it stands before the
            // layout. Symbols live in their UI containers (UI groups on), so it moves none of them.
            GameObject symbols = Ui.Panel(canvas, "Symbols");
            var reparenter = symbols.AddComponent<ValdeDor.Common.Utilities.UI.SymbolSparkReparenter>();
            Ui.Set(Ui.Set(reparenter, "defaultParent", symbols.transform), "useUIGroups", true);
            BuilderUi.Rect(canvas, "Layout", 0, 0, 1, 0.95f).AddComponent<BuilderLayoutManager>();
            GameObject dialogs = Ui.Panel(canvas, "Modal Dialogs");
            var manager = dialogs.AddComponent<ModalDialogManager>();
            var styles = Resources.Load<ModalDialogStyles>(CorePrefabs.DialogStylesPath);
            BuilderUi.Wire(manager, ("dialogStyles", styles), ("defaultDialog", styles.ModalDialogStylesList[0]));
            OpenBook();
        }

        /// <summary>
        /// The scene that chose a book before the Builder is not in the build: the Builder opens the
        /// default book through the book session, as the ribbon's New opens it.
        /// </summary>
        static async void OpenBook()
        {
            BookPackageLoadResult result = await BookSessionController.NewBook();
            if (result.Outcome != BookLoadOutcome.Complete)
                LogUtility.LogError(result.Failure.DeveloperDiagnostic);
        }

        /// <summary>
        /// The action asset the PlayerInput holds: the player's map, the pause map the player
        /// switches to while frozen, and the Builder's hotkeys in a map of their own that the
        /// player's map switches leave enabled.
        /// </summary>
        static InputActionAsset InputActions()
        {
            InputActionAsset asset = BuilderUi.Actions("Builder Controls",
                (PlayerActions, new[]
                {
                    ("Move", InputActionType.Value, (string)null),
                    ("Look", InputActionType.Value, "<Mouse>/delta"),
                    ("Scroll", InputActionType.Value, "<Mouse>/scroll"),
                    ("Walk", InputActionType.Button, "<Keyboard>/leftShift"),
                    ("Jump", InputActionType.Button, "<Keyboard>/space"),
                    ("Duck", InputActionType.Button, "<Keyboard>/c"),
                    ("Interact", InputActionType.Button, "<Keyboard>/e"),
                    ("Attack", InputActionType.Button, "<Mouse>/leftButton"),
                    ("Grab", InputActionType.Button, "<Keyboard>/f"),
                    ("Raycast Laser", InputActionType.Button, "<Keyboard>/l"),
                }),
                (PauseMenu, new[]
                {
                    ("Pause", InputActionType.Button, "<Keyboard>/escape"),
                }),
                (BuilderActions, new[]
                {
                    ("Delete", InputActionType.Button, "<Keyboard>/delete"),
                }));
            asset.FindAction(PlayerActions + "/Move").AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            InputActionMap builder = asset.FindActionMap(BuilderActions);
            foreach ((string action, string key) in new[]
                     {
                         ("Save", "s"), ("New", "n"), ("Copy", "c"), ("Cut", "x"), ("Paste", "v"), ("Undo", "z"), ("Redo", "y"),
                     })
            {
                builder.AddAction(action, InputActionType.Button).AddCompositeBinding("OneModifier")
                    .With("Modifier", "<Keyboard>/leftCtrl").With("Binding", "<Keyboard>/" + key);
            }

            return asset;
        }

        static InputActionReference Action(InputActionAsset actions, string map, string action) =>
            BuilderUi.Ref(actions, map + "/" + action);

        /// <summary>
        /// The player rig: the controls object (PlayerInput, movement, camera scheme, laser), the
        /// player camera and the first-person, third-person and top-down anchors it moves between.
        /// </summary>
        static PlayerInput PlayerRig(InputActionAsset actions)
        {
            var rig = new GameObject("Player Rig");
            var camera = new GameObject("Player Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.transform.SetParent(rig.transform, false);
            var first = new GameObject("First Person Anchor").AddComponent<ValdeDor.Common.PlayerCameraFirst>();
            first.transform.SetParent(rig.transform, false);
            var top = new GameObject("Top Down Anchor").AddComponent<ValdeDor.Common.PlayerCameraTopDown>();
            top.transform.SetParent(rig.transform, false);
            var thirdObject = new GameObject("Third Person Anchor");
            thirdObject.transform.SetParent(rig.transform, false);
            BuilderUi.Wire(thirdObject.AddComponent<PlayerCameraThird>(),
                ("lookActionReference", Action(actions, PlayerActions, "Look")),
                ("scrollActionReference", Action(actions, PlayerActions, "Scroll")),
                ("regularCamera", camera));

            var controls = new GameObject("Player Controls");
            controls.transform.SetParent(rig.transform, false);
            controls.SetActive(false);
            var input = controls.AddComponent<PlayerInput>();
            input.actions = actions;
            input.defaultActionMap = PlayerActions;
            // The hotkeys' map stays enabled whichever map the player uses.
            actions.FindActionMap(BuilderActions).Enable();
            BuilderUi.Wire(controls.AddComponent<PlayerMovement>(),
                ("actionMove", Action(actions, PlayerActions, "Move")),
                ("actionLook", Action(actions, PlayerActions, "Look")),
                ("actionWalk", Action(actions, PlayerActions, "Walk")),
                ("actionJump", Action(actions, PlayerActions, "Jump")),
                ("actionDuck", Action(actions, PlayerActions, "Duck")),
                ("actionInteract", Action(actions, PlayerActions, "Interact")),
                ("actionAttack", Action(actions, PlayerActions, "Attack")),
                ("actionGrab", Action(actions, PlayerActions, "Grab")),
                ("actionRaycastLaser", Action(actions, PlayerActions, "Raycast Laser")),
                ("cameraTransform", camera.transform));
            controls.AddComponent<LineRenderer>();
            controls.AddComponent<PlayerRaycastLaser>();

            var onScreen = new GameObject("On Screen Controls").AddComponent<Canvas>();
            onScreen.transform.SetParent(rig.transform, false);
            onScreen.gameObject.SetActive(false);
            BuilderUi.Wire(controls.AddComponent<PlayerControls>(),
                ("playerCamera", camera), ("playerInput", input), ("onScreenControls", onScreen),
                ("firstPersonCameraAnchor", first.gameObject), ("thirdPersonCameraAnchor", thirdObject),
                ("topDownCameraAnchor", top.gameObject));
            controls.SetActive(true);
            return input;
        }

        /// <summary>The full-screen fader over the player's view, clear until a chapter or book change.</summary>
        static void Blackout()
        {
            Transform canvas = Ui.Canvas("Camera Blackout");
            canvas.GetComponent<Canvas>().sortingOrder = 10;
            var group = canvas.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0;
            GameObject background = Ui.Panel(canvas, "Background");
            var image = background.AddComponent<RawImage>();
            image.color = Color.black;
            image.raycastTarget = false;
            TextMeshProUGUI text = Ui.Label(canvas, "Loading", "Loading...");
            BuilderUi.Wire(canvas.gameObject.AddComponent<CameraBlackout>(),
                ("_canvasGroup", group), ("_background", image), ("_foreground", text));
        }

        /// <summary>
        /// The ribbon across the top: the book, clipboard, asset and support buttons on the left,
        /// the Play control in the middle, undo, redo and publish on the right.
        /// </summary>
        static void Ribbon(Transform canvas, InputActionAsset actions)
        {
            GameObject ribbon = BuilderUi.Rect(canvas, "Ribbon", 0, 0.95f, 1, 1);
            ribbon.AddComponent<Image>();

            GameObject left = BuilderUi.Row(ribbon.transform, "RibbonMenuLeft", 0, 0, 0.55f, 1);
            Button home = BuilderUi.Button(left.transform, "Home", "Home");
            Button bookNew = BuilderUi.Button(left.transform, "New", "New", "New Book");
            Button bookOpen = BuilderUi.Button(left.transform, "Open", "Open", "Open Book");
            Button bookSave = BuilderUi.Button(left.transform, "Save", "Save", "Save Book");
            Button bookSaveAs = BuilderUi.Button(left.transform, "Save As", "Save As", "Save Book As");
            Button cut = BuilderUi.Button(left.transform, "Cut", "Cut");
            Button copy = BuilderUi.Button(left.transform, "Copy", "Copy");
            Button paste = BuilderUi.Button(left.transform, "Paste", "Paste");
            Button assetConfig = BuilderUi.Button(left.transform, "Asset Config", "Assets", "Asset Configuration");
            Button support = BuilderUi.Button(left.transform, "Support", "Support");
            var supportMenu = Ui.Dropdown<DropdownMenu>(left.transform, "Support Menu");
            var menuLeft = left.AddComponent<RibbonMenuLeft>();
            var supportItems = supportMenu.gameObject.AddComponent<DropdownMenuItems>();
            BuilderUi.Wire(supportItems, ("_menuItems", SupportItems(menuLeft)));
            BuilderUi.Wire(menuLeft,
                ("_buttonHome", home), ("_buttonBookNew", bookNew), ("_buttonBookOpen", bookOpen), ("_buttonBookSave", bookSave),
                ("_buttonBookSaveAs", bookSaveAs), ("_buttonActionCut", cut), ("_buttonActionCopy", copy), ("_buttonActionPaste", paste),
                ("_buttonAssetConfig", assetConfig), ("_buttonSupport", support), ("_supportMenu", supportMenu),
                ("_supportMenuItems", supportItems), ("_submitLogsDialog", Resources.Load<SubmitLogsDialog>(CorePrefabs.SubmitLogsDialogPath)),
                ("_inputActionSave", Action(actions, BuilderActions, "Save")), ("_inputActionNew", Action(actions, BuilderActions, "New")),
                ("_inputActionDelete", Action(actions, BuilderActions, "Delete")), ("_inputActionCopy", Action(actions, BuilderActions, "Copy")),
                ("_inputActionCut", Action(actions, BuilderActions, "Cut")), ("_inputActionPaste", Action(actions, BuilderActions, "Paste")));

            GameObject play = BuilderUi.Row(ribbon.transform, "Play Mode", 0.55f, 0, 0.7f, 1);
            Toggle playToggle = Ui.Toggle(play.transform, "Play", "Play");
            Button restart = BuilderUi.Button(play.transform, "Restart", "Restart", "Restart Play Mode");
            GameObject cancelling = Ui.Label(play.transform, "Cancelling", "Cancelling Play Mode...").gameObject;
            BuilderUi.Wire(play.AddComponent<PlayModeControls>(),
                ("_playToggle", playToggle), ("_restartButton", restart), ("_cancellingIndicator", cancelling));

            GameObject right = BuilderUi.Row(ribbon.transform, "RibbonMenuRight", 0.7f, 0, 1, 1);
            Button undo = BuilderUi.Button(right.transform, "Undo", "Undo");
            Button redo = BuilderUi.Button(right.transform, "Redo", "Redo");
            Button publish = BuilderUi.Button(right.transform, "Publish", "Publish", "Publish Book");
            // The publish options open under the Publish button over a backdrop that closes them.
            GameObject options = BuilderUi.Rect(right.transform, "Publish Options");
            Button backdrop = Ui.Button(options.transform, "Backdrop", "");
            GameObject panel = BuilderUi.Rect(options.transform, "Publish Panel");
            panel.AddComponent<Image>();
            panel.AddComponent<VerticalLayoutGroup>();
            TMP_Text domain = Ui.Label(panel.transform, "Domain");
            TMP_Text assetType = Ui.Label(panel.transform, "Asset Type");
            TMP_InputField version = Ui.Input(panel.transform, "Version");
            TMP_Text validation = Ui.Label(panel.transform, "Validation");
            TMP_Text info = Ui.Label(panel.transform, "Info");
            Button publishBook = Ui.Button(panel.transform, "Publish Book", "Publish");
            BuilderUi.Wire(right.AddComponent<RibbonMenuRight>(),
                ("_publishVersionField", version), ("_publishValidationLabel", validation),
                ("_buttonOnUndo", undo), ("_buttonOnRedo", redo), ("_buttonOnPublish", publish),
                ("_publishOptionsSection", options), ("_publishBackdropButton", backdrop), ("_buttonOnPublishBook", publishBook),
                ("_publishDomainLabel", domain), ("_publishAssetTypeLabel", assetType), ("_publishInfoLabel", info),
                ("_inputActionUndo", Action(actions, BuilderActions, "Undo")), ("_inputActionRedo", Action(actions, BuilderActions, "Redo")));
            BuilderUi.Wire(right.AddComponent<UndoRedoButtons>(), ("undoButton", undo), ("redoButton", redo));

            // The layout buttons raise the layout events by name, as the scene's buttons bind them.
            var layoutEvents = right.AddComponent<ValdeDor.Common.Scripts.Manager.Event.LayoutEventCaller>();
            foreach ((string name, string text, string eventName) in new[]
                     {
                         ("Reset Layout", "Reset", "ResetLayout"), ("Save Layout", "Save Layout", "SaveLayout"), ("Open Layout", "Open Layout", "OpenLayoutDialog"),
                     })
                BuilderUi.Button(right.transform, name, text).onClick.AddListener(() => layoutEvents.FireEvent(eventName));
        }

        /// <summary>The support menu's items: report a bug, submit logs (item 1, which the ribbon disables while submitting).</summary>
        static object SupportItems(RibbonMenuLeft menu)
        {
            System.Type itemType = typeof(DropdownMenuItems).Assembly.GetType("ValdeDor.Common.UI.DropdownMenuItem");
            var items = (System.Collections.IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            var bugReport = new UnityEvent();
            bugReport.AddListener(menu.OnButtonBugReport);
            var submitLogs = new UnityEvent();
            submitLogs.AddListener(menu.OnButtonSubmitLogs);
            items.Add(System.Activator.CreateInstance(itemType, "Report a Bug", bugReport, false, false));
            items.Add(System.Activator.CreateInstance(itemType, "Submit Logs", submitLogs, false, false));
            return items;
        }
    }
}
