// The map editor, HUD editor and map explorer panels, as their prefabs hold them: the viewport
// (a raw image the panel's camera renders into), the camera rig and its view modes, the zoom,
// x-ray, snapping, drop and delete controls, the collider overlay, box select and the transform
// gizmo prefab.
using System.Collections.Generic;
using Cinemachine;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Modalities.Content.HudEditor;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.Modalities.Content.HUDEditor;
using ValdeDor.Builder.Modalities.Content.MapEditor;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Start.Scenes;
using PanelMetadata = ValdeDor.Common.Framework.Windowing.Generic.PanelMetadata;
using MapExplorerPanel = Modalities.Content.MapExplorer.MapExplorer;

namespace ValdeDor.Start.Prefabs.Panels
{
    public static class ContentPanels
    {
        public static GameObject MapEditor()
        {
            // The window's own RawImage is the viewport its camera renders into.
            GameObject root = PanelUi.Root(PanelPrefabs.MapEditor, "Map Editor");
            // A GameObject cannot hold two Graphic components, so the root's Image is destroyed
            // immediately, before the RawImage is added. A deferred Destroy would make that add
            // fail.
            Object.DestroyImmediate(root.GetComponent<Image>());
            var image = root.AddComponent<RawImage>();
            GameObject bar = Ui.Panel(root.transform, "Toolbar");
            bar.AddComponent<HorizontalLayoutGroup>();
            // The dropdown for choosing a camera mode is handed to the selector below.
            TMP_Dropdown modes = Ui.Dropdown(bar.transform, "Camera Mode");
            GameObject rig = Ui.Panel(root.transform, "Camera Rig");
            // Each fixed spot stands 50 units out along one axis and turns to face the origin.
            // TopDown sits at y 50 pitched 90 to look down, EastToWest sits at x 50 yawed -90 to
            // look along -x, and SouthToNorth at z -50 needs no turn.
            var spots = new List<MapEditorCameraIdentifier>
            {
                Spot(rig.transform, MapEditorCameraMode.TopDown, new Vector3(0, 50, 0), new Vector3(90, 0, 0)),
                Spot(rig.transform, MapEditorCameraMode.BottomUp, new Vector3(0, -50, 0), new Vector3(-90, 0, 0)),
                Spot(rig.transform, MapEditorCameraMode.NorthToSouth, new Vector3(0, 0, 50), new Vector3(0, 180, 0)),
                Spot(rig.transform, MapEditorCameraMode.SouthToNorth, new Vector3(0, 0, -50), Vector3.zero),
                Spot(rig.transform, MapEditorCameraMode.EastToWest, new Vector3(50, 0, 0), new Vector3(0, -90, 0)),
                Spot(rig.transform, MapEditorCameraMode.WestToEast, new Vector3(-50, 0, 0), new Vector3(0, 90, 0))
            };
            // The fly cam is a plain object without a RectTransform, placed under the rig with the
            // other spots. Its lens is not made orthographic like theirs.
            GameObject fly = new GameObject("Fly Cam");
            fly.transform.SetParent(rig.transform, false);
            var flyCam = fly.AddComponent<MapEditorFlyCam>();
            flyCam.Mode = MapEditorCameraMode.FlyCam;
            flyCam.Camera = fly.AddComponent<CinemachineVirtualCamera>();
            flyCam.Camera.enabled = false;
            // The selector's list holds the six fixed modes first and the fly cam last.
            spots.Add(flyCam);
            var selector = rig.AddComponent<MapEditorCameraSelector>();
            Ui.Set(selector, "cameraSpots", spots);
            Ui.Set(selector, "cameraSelectorDropdown", modes);

            // The focus icon is given both to the window and, through its tooltip trigger, to
            // focusIconTooltipTrigger.
            GameObject focus = Ui.Panel(root.transform, "Focus Icon");
            focus.AddComponent<Image>();
            Toggle xray = Ui.Toggle(bar.transform, "X-Ray", "X-Ray");
            GameObject snap = Ui.Panel(bar.transform, "Snapping");
            // The fields named here are set, and the window's remaining object fields become
            // generated children. The "Delete" action resolves to the same cached reference that
            // the delete button gets below.
            var window = PanelUi.Wire(root.AddComponent<MapEditorWindow>(),
                ("_cameraSelector", selector), ("flyCam", flyCam),
                ("zoomToPlayerButton", Ui.Button(bar.transform, "Zoom To Player", "To Player")),
                ("zoomToSelectedButton", Ui.Button(bar.transform, "Zoom To Selected", "To Selected")),
                ("_mapZoomSlider", PanelUi.Slider(bar.transform, "Zoom")),
                ("_mapXRayCheckbox", xray), ("_mapXRaySlider", PanelUi.Slider(bar.transform, "X-Ray Depth")),
                ("_colliderOverlay", ColliderOverlay(bar.transform, "MapEditorColliderPreview")),
                ("sparkSnapToggle", Ui.Toggle(snap.transform, "Snap", "Snap")),
                ("positionSnapMeters", Ui.Input(snap.transform, "Snap Meters")),
                ("rotationSnapDegrees", Ui.Input(snap.transform, "Snap Degrees")),
                ("_dropSparkButton", Ui.Button(bar.transform, "Drop To Ground", "Drop")),
                ("_inputActionDelete", PanelUi.Action("Delete")),
                ("focusIcon", focus), ("focusIconTooltipTrigger", focus.AddComponent<TooltipTrigger>()),
                ("CustomBlends", ScriptableObject.CreateInstance<CinemachineBlenderSettings>()));
            // Bound only once the window exists, since the listeners call its OnPanelFocus.
            Focus(root, window.OnPanelFocus);
            // The selection box's rect is a hidden Image child of the root.
            Ui.Set(root.AddComponent<MapEditorSelectionBox>(), "box", (RectTransform)Box(root.transform).transform);
            // The mover gets the window, the viewport RawImage and a freshly built gizmo group.
            // Its other object fields are generated.
            PanelUi.Wire(root.AddComponent<TransformHandleGroupMover>(),
                ("mapEditorWindow", window), ("viewportImage", image), ("transformHandleGroupPrefab", Gizmo()));
            Button delete = Ui.Button(bar.transform, "Delete", "Delete");
            PanelUi.Wire(delete.gameObject.AddComponent<SparkDelete>(), ("button", delete), ("inputActionReference", PanelUi.Action("Delete")));
            // Wire only fills Object fields, so this float padding is set on its own after wiring.
            Ui.Set(window, "_mapXRayNearClipPadding", 1f);
            return root;
        }

        /// <summary>The panel takes the focus when pressed, and tells the panel when it gains and loses it.</summary>
        static void Focus(GameObject root, System.Action<bool> onFocus)
        {
            var focus = root.AddComponent<OnPanelFocus>();
            // The same callback receives true when the panel is selected and false when it is
            // deselected.
            focus.OnSelectPanel.AddListener(() => onFocus(true));
            focus.OnDeselectPanel.AddListener(() => onFocus(false));
        }

        static MapEditorCameraIdentifier Spot(Transform rig, MapEditorCameraMode mode, Vector3 position, Vector3 euler)
        {
            // The object is named after the mode, for example "TopDown".
            var go = new GameObject(mode.ToString());
            go.transform.SetParent(rig, false);
            // Position and rotation are local to the rig, so moving the rig moves every spot with
            // it.
            go.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(euler));
            var spot = go.AddComponent<MapEditorCameraIdentifier>();
            spot.Mode = mode;
            spot.Camera = go.AddComponent<CinemachineVirtualCamera>();
            // The fixed views look straight along an axis, orthographically.
            spot.Camera.m_Lens.Orthographic = true;
            // Off until the selector turns on the chosen mode's camera.
            spot.Camera.enabled = false;
            return spot;
        }

        static GameObject Box(Transform parent)
        {
            // The box starts inactive.
            GameObject box = Ui.Panel(parent, "Selection Box");
            box.AddComponent<Image>();
            box.SetActive(false);
            return box;
        }

        /// <summary>The collider overlay's toggle, its material, the box/sphere/capsule visuals and its overlay camera.</summary>
        static MapColliderOverlay ColliderOverlay(Transform bar, string previewLayer)
        {
            // The overlay lives on the toggle's own object, with its camera as a child of the
            // toggle.
            Toggle toggle = Ui.Toggle(bar, "Colliders", "Colliders");
            var overlay = toggle.gameObject.AddComponent<MapColliderOverlay>();
            GameObject camera = new GameObject("Collider Overlay Camera");
            camera.transform.SetParent(toggle.transform, false);
            // GetUniversalAdditionalCameraData returns the camera's URP settings. As an overlay
            // camera it draws over a base camera's image, keeps that image's depth because it does
            // not clear it, and skips post-processing.
            var data = camera.AddComponent<Camera>().GetUniversalAdditionalCameraData();
            data.renderType = CameraRenderType.Overlay;
            data.clearDepth = false;
            data.renderPostProcessing = false;
            // Each panel passes a preview layer name of its own, "MapEditorColliderPreview" or
            // "MapExplorerColliderPreview".
            return PanelUi.Wire(overlay, ("_toggle", toggle), ("_material", new Material(Shader.Find("Universal Render Pipeline/Unlit"))),
                ("_boxVisual", Visual(PrimitiveType.Cube)), ("_sphereVisual", Visual(PrimitiveType.Sphere)),
                ("_capsuleVisual", Visual(PrimitiveType.Capsule)), ("_previewLayerName", previewLayer), ("_previewCamera", camera.GetComponent<Camera>()));
        }

        static GameObject Visual(PrimitiveType type)
        {
            // CreatePrimitive gives a mesh, a renderer and a collider. The collider is removed at
            // once so the visual is only drawn. These visuals are not parented to the panel.
            GameObject visual = GameObject.CreatePrimitive(type);
            Object.DestroyImmediate(visual.GetComponent<Collider>());
            return visual;
        }

        /// <summary>
        /// The transform gizmo: per axis an arrow along it, a plane square between the other two axes and a
        /// flat ring across it with its angle wedge, and the uniform scale cube at the centre; each handle
        /// faces (forward) along its axis.
        /// </summary>
        static TransformHandleGroup Gizmo()
        {
            // The group is a loose object, created outside the panel's hierarchy.
            GameObject group = new GameObject("Transform Handle Group");
            (string axis, Vector3 dir, Vector3 euler, TransformHandles move, TransformHandles plane, TransformHandles turn)[] axes =
            {
                ("X", Vector3.right, new Vector3(0, 90, 0), TransformHandles.TranslationX, TransformHandles.TranslationPlaneYZ, TransformHandles.RotationX),
                ("Y", Vector3.up, new Vector3(-90, 0, 0), TransformHandles.TranslationY, TransformHandles.TranslationPlaneXZ, TransformHandles.RotationY),
                ("Z", Vector3.forward, Vector3.zero, TransformHandles.TranslationZ, TransformHandles.TranslationPlaneXY, TransformHandles.RotationZ)
            };
            // The euler angles turn each handle's forward (+z) onto its axis: yaw 90 takes +z to
            // +x, pitch -90 takes +z to +y, and Z needs no turn.
            foreach (var a in axes)
            {
                // The arrow is placed one unit out along its axis.
                GameObject arrow = Handle(group.transform, a.axis + " Arrow", PrimitiveType.Cylinder, a.dir, a.euler, new Vector3(0.1f, 0.1f, 0.8f));
                Ui.Set(Ui.Set(arrow.AddComponent<TranslationAxisHandle>(), "handles", a.move), "axis", arrow.transform);
                // Worked for X: (1,1,1) minus (1,0,0) gives (0,1,1). Times 0.3 that is
                // (0,0.3,0.3), and adding 0.05 along X gives (0.05,0.3,0.3). The square sits
                // between Y and Z, lifted slightly along X.
                GameObject plane = Handle(group.transform, a.axis + " Plane", PrimitiveType.Quad, (Vector3.one - a.dir) * 0.3f + a.dir * 0.05f, a.euler, Vector3.one * 0.3f);
                Ui.Set(Ui.Set(plane.AddComponent<TranslationPlaneHandle>(), "handles", a.plane), "axis", plane.transform);
                // The ring is centred on the origin and turned like its axis's other handles.
                GameObject ring = Handle(group.transform, a.axis + " Ring", PrimitiveType.Cylinder, Vector3.zero, a.euler, new Vector3(2f, 1f, 0.02f));
                var rotation = ring.AddComponent<RotationAxisHandle>();
                Ui.Set(Ui.Set(rotation, "handles", a.turn), "axis", ring.transform);
                // The angle wedge is a mesh child of the ring with an unlit material of its own,
                // and it is handed to the rotation handle as its feedback.
                GameObject wedge = new GameObject("Angle Feedback", typeof(MeshFilter), typeof(MeshRenderer));
                wedge.transform.SetParent(ring.transform, false);
                wedge.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                Ui.Set(rotation, "_angleFeedback", wedge.AddComponent<RotationAngleFeedback>());
            }

            // The cube sits at the centre and uses the group's transform as its origin.
            GameObject cube = Handle(group.transform, "Uniform Scale", PrimitiveType.Cube, Vector3.zero, Vector3.zero, Vector3.one * 0.3f);
            Ui.Set(Ui.Set(cube.AddComponent<UniformScaleHandle>(), "handles", TransformHandles.ScaleUniform), "origin", group.transform);
            // Every handle is shown from every side of the camera.
            foreach (ITransformHandle handle in group.GetComponentsInChildren<ITransformHandle>(true))
                Ui.Set(handle, "octants", (Octants)255);
            // The TransformHandleGroup is added last, once every handle is in place below it.
            return group.AddComponent<TransformHandleGroup>();
        }

        /// <summary>A handle in its own container, which the movers show or hide for the camera's view.</summary>
        static GameObject Handle(Transform group, string name, PrimitiveType shape, Vector3 position, Vector3 euler, Vector3 scale)
        {
            // Each handle gets its own container carrying TransformHandleContainer. The primitive
            // is returned, not the container.
            var container = new GameObject(name + " Container", typeof(TransformHandleContainer));
            container.transform.SetParent(group, false);
            GameObject handle = GameObject.CreatePrimitive(shape);
            handle.name = name;
            handle.transform.SetParent(container.transform, false);
            // Position, rotation and scale are set on the handle, so its container stays at the
            // group's origin.
            handle.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(euler));
            handle.transform.localScale = scale;
            return handle;
        }

        public static GameObject HudEditor()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.HudEditor, "HUD Editor");
            GameObject bar = Ui.Panel(root.transform, "Toolbar");
            bar.AddComponent<HorizontalLayoutGroup>();
            // The scaler holds the background, with the grid image inside it, and the content,
            // which holds the editor render image.
            GameObject scaler = Ui.Panel(root.transform, "Scaler");
            GameObject background = Ui.Panel(scaler.transform, "Background");
            var backgroundImage = background.AddComponent<Image>();
            GameObject grid = Ui.Panel(background.transform, "Grid");
            var gridImage = grid.AddComponent<Image>();
            GameObject content = Ui.Panel(scaler.transform, "Content");
            var render = Ui.Panel(content.transform, "Editor Render").AddComponent<RawImage>();
            // The hidden-container warning is a toolbar panel with a label and a Show toggle. The
            // manager receives the panel as _isVisibleContainer.
            GameObject hidden = Ui.Panel(bar.transform, "Hidden Container Warning");
            Ui.Label(hidden.transform, "Label", "This container is hidden");
            Ui.Toggle(hidden.transform, "Show", "Visible");
            Toggle snap = Ui.Toggle(bar.transform, "Snap To Grid", "Snap");
            // The canvas and its manager refer to each other: both are added before either is wired.
            var canvas = root.AddComponent<HUDCanvas>();
            // The manager is wired first, so the canvas wiring below can hand it the finished
            // manager.
            var manager = PanelUi.Wire(root.AddComponent<UICanvasManager>(),
                ("uiContainerDropdown", Ui.Dropdown(bar.transform, "UI Container")), ("contentParent", content.transform),
                ("hudCanvas", canvas), ("backgroundImage", backgroundImage), ("gridImage", gridImage), ("_isVisibleContainer", hidden));
            // _focusPanel takes the PanelMetadata that Root added to this object.
            PanelUi.Wire(canvas,
                ("zoomSlider", PanelUi.Slider(bar.transform, "Zoom")), ("scalerTransform", (RectTransform)scaler.transform),
                ("contentTransform", (RectTransform)content.transform), ("backgroundTransform", (RectTransform)background.transform),
                ("uiCanvasManager", manager), ("_editorRenderImage", render), ("_snapToggle", snap),
                ("_snapClickRelay", snap.gameObject.AddComponent<Clickable>()), ("_focusPanel", root.GetComponent<PanelMetadata>()));
            // Snapping starts on; the toggle flips it.
            snap.isOn = true;
            // This is added after isOn is set, so turning snapping on does not call
            // ToggleSnapToGrid here. The UnityEditor call stores a persistent listener in the
            // event's serialized data and exists only in the editor.
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(snap.onValueChanged, canvas.ToggleSnapToGrid);
            // Reparented sparks go under the content transform.
            Ui.Set(root.AddComponent<SymbolSparkReparenter_HUDEditor>(), "parent", content.transform);
            GameObject box = Box(root.transform);
            // The selection box gets both the hidden box rect and the canvas.
            Ui.Set(Ui.Set(root.AddComponent<HUDEditorSelectionBox>(), "box", (RectTransform)box.transform), "hudCanvas", canvas);
            // The frame around the selection moves it when dragged, scales it from its corner and turns it from its top.
            PanelUi.Wire(box.AddComponent<MoveHandle2D>(), ("hudCanvas", canvas), ("nudgeSelectionActionReference", PanelUi.Action("NudgeSelection")));
            // The scale handle's worldToScreenPointHandler is the panel root object.
            Ui.Set(BuilderUi.Rect(box.transform, "Scale", 1, 1, 1, 1).AddComponent<UniformScaleHandle2D>(), "worldToScreenPointHandler", root);
            var rotate = BuilderUi.Rect(box.transform, "Rotate", 0.5f, 1, 0.5f, 1).AddComponent<RotatePivotHandleFlat>();
            Ui.Set(Ui.Set(rotate, "transformationPanelGameObject", root), "sparkType", 1);
            // Each child of the box, the Scale and Rotate handles made just above, gets an Image
            // and a fixed 16 by 16 size. MoveHandle2D sits on the box itself.
            foreach (Transform handle in box.transform)
            {
                handle.gameObject.AddComponent<Image>();
                ((RectTransform)handle).sizeDelta = new Vector2(16, 16);
            }
            return root;
        }

        public static GameObject MapExplorer()
        {
            GameObject root = PanelUi.Root(PanelPrefabs.MapExplorer, "Map Explorer");
            // The world view and the HUD are separate raw images, and the HUD keeps its aspect
            // through an AspectRatioFitter. Being the later sibling, the HUD is drawn over the
            // view.
            var view = Ui.Panel(root.transform, "Viewport").AddComponent<RawImage>();
            var hud = Ui.Panel(root.transform, "HUD").AddComponent<RawImage>();
            hud.gameObject.AddComponent<AspectRatioFitter>();
            GameObject bar = Ui.Panel(root.transform, "Toolbar");
            bar.AddComponent<HorizontalLayoutGroup>();
            GameObject focus = Ui.Panel(root.transform, "Focus Icon");
            focus.AddComponent<Image>();
            GameObject controls = Ui.Panel(root.transform, "On Screen Controls");
            GameObject jump = Ui.Panel(controls.transform, "Jump");
            GameObject riseFall = Ui.Panel(controls.transform, "Rise Fall");
            // The on-screen controls start inactive, along with their Jump and Rise Fall panels.
            controls.SetActive(false);
            Toggle gravity = Ui.Toggle(bar.transform, "Gravity", "Gravity");
            // Gravity starts on, and the gravity help label starts hidden.
            gravity.isOn = true;
            Button reload = Ui.Button(bar.transform, "Reload Chapter", "Reload");
            TMP_Text gravityHelp = Ui.Label(root.transform, "Gravity Help", "Gravity is off");
            gravityHelp.gameObject.SetActive(false);
            // Like the map editor, the explorer gets a gizmo group of its own and the shared
            // cached "Delete" reference.
            var explorer = PanelUi.Wire(root.AddComponent<MapExplorerPanel>(),
                ("viewportImage", view), ("hudImage", hud),
                ("gravityToggle", gravity),
                ("cameraToggle", Ui.Toggle(bar.transform, "First Person", "First Person")),
                ("_colliderOverlay", ColliderOverlay(bar.transform, "MapExplorerColliderPreview")),
                ("generalHelpText", Ui.Label(root.transform, "Help", "Click to focus; WASD to move")),
                ("gravityHelpText", gravityHelp),
                ("focusIcon", focus), ("focusIconTooltipTrigger", focus.AddComponent<TooltipTrigger>()),
                ("onScreenControls", controls), ("jumpButton", jump), ("riseFallButtons", riseFall),
                ("transformHandleGroupPrefab", Gizmo()), ("_inputActionDelete", PanelUi.Action("Delete")));
            Focus(root, explorer.OnPanelFocus);
            // These listeners are added after isOn was set, so setting it earlier called nothing.
            gravity.onValueChanged.AddListener(explorer.ToggleGravity);
            reload.onClick.AddListener(explorer.ReloadChapter);
            // The overlay hides its background panel outside play, so the panel sits below the component.
            GameObject sequence = Ui.Panel(root.transform, "Current Step");
            GameObject background = Ui.Panel(sequence.transform, "Background");
            // The background is passed as _panelUIBackground and holds the sequence text label.
            PanelUi.Wire(sequence.AddComponent<StepPlanSequenceUI>(), ("_panelUIBackground", background),
                ("_labelSequenceText", Ui.Label(background.transform, "Sequence Text")));
            return root;
        }
    }
}
