using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cinemachine;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Host;
using UnityEngine.UI;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.Modalities.Content.MapEditor;
using ValdeDor.Builder.Modalities.EntitiesPanel;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Writers.Gameplay;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using Xunit;
using Object = UnityEngine.Object;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The map editor's selection, transform gizmo and entities panel, driven through their
    /// components on a freshly opened book.
    /// </summary>
    public class MapEditorTests
    {
        private static AssetCache Cache => Singleton<AssetCache>.Instance;

        private static async Task<Book> OpenBook(string name)
        {
            var book = new Book { Name = name };
            Assert.Equal(BookLoadOutcome.Complete, (await Cache.CommitBookAsync(book)).Outcome);
            return book;
        }

        /// <summary>
        /// A spark as the loader makes it: its actor with a box collider, constructed from metadata
        /// and added to the open chapter.
        /// </summary>
        private static T AddSpark<T>(string name, Vector3 position) where T : Spark
        {
            var actor = new GameObject(name);
            actor.transform.position = position;
            var metadata = new SparkMetadata { Guid = Guid.NewGuid(), Name = name, Type = typeof(T).FullName };
            metadata.KeyVals["ColliderType"] = "Box";
            var spark = (T)Spark.Construct(actor, null, metadata, null, null);
            Cache.LoadedSparks.Add(spark);
            return spark;
        }

        private static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        /// <summary>
        /// Fills every empty serialized object field of the component with a child holding that
        /// component (wired the same way), as the scene and its prefabs would.
        /// </summary>
        private static void Wire(Component component)
        {
            foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var isObjectField = typeof(Component).IsAssignableFrom(field.FieldType) || field.FieldType == typeof(GameObject);
                if (!isObjectField || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                    || field.GetValue(component) as Object != null)
                    continue;

                var child = new GameObject(field.Name, typeof(RectTransform));
                child.transform.SetParent(component.transform, false);
                object value = field.FieldType == typeof(GameObject) ? child
                    : typeof(Transform).IsAssignableFrom(field.FieldType) ? child.transform
                    : child.AddComponent(field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType);
                field.SetValue(component, value);
                if (value is MonoBehaviour own && own.GetType().Namespace?.StartsWith("ValdeDor") == true)
                    Wire(own);
            }
        }

        [Fact]
        public async Task DeletingTheSelectionRemovesOnlySelectedSparksAndUndoBringsThemBack()
        {
            await OpenBook("Delete Book");
            var kept = AddSpark<Entity>("Kept Crate", Vector3.zero);
            var deleted = AddSpark<Entity>("Deleted Crate", Vector3.right);
            Assert.True(SelectionUtility.TryAddSelectedSpark(deleted));

            SelectionUtility.DeleteSelectedSparks();

            Assert.Equal(new Spark[] { kept }, Cache.LoadedSparks);
            Assert.Empty(Cache.SelectedSparks);
            Assert.False(deleted.Actor.activeSelf);

            UndoManager.Undo();

            Assert.Contains(deleted, Cache.LoadedSparks);
            Assert.True(deleted.Actor.activeSelf);
        }

        [Fact]
        public async Task DraggingTheGizmoAxisMovesTheSelectedSparkOntoTheSnapGridInOneUndoStep()
        {
            await OpenBook("Gizmo Book");
            var crate = AddSpark<Entity>("Crate", new Vector3(0.3f, 0f, 0.2f));
            SelectionUtility.TryAddSelectedSpark(crate);

            // A top-down orthographic map camera: 10 m across, so screen x / 10 is world x and
            // screen y / 10 is world z over the 100-pixel viewport centred on the origin.
            var camera = new GameObject("Map Camera").AddComponent<Camera>();
            camera.transform.SetPositionAndRotation(new Vector3(0f, 20f, 0f), Quaternion.Euler(90f, 0f, 0f));
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            camera.aspect = 1f;
            var viewport = new GameObject("Viewport", typeof(RectTransform)).AddComponent<RawImage>();
            viewport.rectTransform.sizeDelta = new Vector2(100f, 100f);

            var selectorObject = new GameObject("Camera Selector");
            selectorObject.SetActive(false);
            var topDown = new GameObject("Top Down").AddComponent<MapEditorCameraIdentifier>();
            topDown.Mode = MapEditorCameraMode.TopDown;
            topDown.Camera = topDown.gameObject.AddComponent<CinemachineVirtualCamera>();
            var selector = selectorObject.AddComponent<MapEditorCameraSelector>();
            SetField(selector, "cameraSpots", new List<MapEditorCameraIdentifier> { topDown });
            SetField(selector, "cameraSelectorDropdown", new GameObject("Camera Mode").AddComponent<TMP_Dropdown>());
            selectorObject.SetActive(true);

            // The window (internal to the Builder) stays inactive: only the fields the gizmo reads
            // are set, snapping on with a 1 m grid.
            var windowObject = new GameObject("Map Editor");
            windowObject.SetActive(false);
            var window = windowObject.AddComponent(typeof(TransformHandleGroupMover).Assembly
                .GetType("ValdeDor.Builder.Modalities.Content.MapEditor.MapEditorWindow"));
            var snapToggle = new GameObject("Snap").AddComponent<Toggle>();
            snapToggle.isOn = true;
            var snapMeters = new GameObject("Snap Meters").AddComponent<TMP_InputField>();
            snapMeters.text = "1";
            SetField(window, "_camera", camera);
            SetField(window, "_cameraSelector", selector);
            SetField(window, "sparkSnapToggle", snapToggle);
            SetField(window, "positionSnapMeters", snapMeters);
            SetField(window, "rotationSnapDegrees", new GameObject("Snap Degrees").AddComponent<TMP_InputField>());

            // The gizmo at the crate, with its X arrow a metre along +x.
            var group = new GameObject("Gizmo").AddComponent<TransformHandleGroup>();
            group.transform.position = crate.Actor.transform.position;
            var arrow = new GameObject("X Arrow");
            arrow.transform.SetParent(group.transform, false);
            arrow.transform.SetLocalPositionAndRotation(Vector3.right, Quaternion.Euler(0f, 90f, 0f));
            arrow.AddComponent<BoxCollider>();
            var xHandle = arrow.AddComponent<TranslationAxisHandle>();
            SetField(xHandle, "handles", TransformHandles.TranslationX);
            SetField(xHandle, "axis", arrow.transform);

            var moverObject = new GameObject("Gizmo Mover");
            moverObject.SetActive(false);
            var mover = moverObject.AddComponent<TransformHandleGroupMover>();
            SetField(mover, "mapEditorWindow", window);
            SetField(mover, "viewportImage", viewport);
            moverObject.SetActive(true);

            // Press on the arrow at world x 1.3 and drag 0.75 m along it: the crate would end at
            // x 1.05, and snapping puts it on x 1 while z keeps its 0.2.
            var pointer = new PointerEventData(null)
            {
                button = PointerEventData.InputButton.Left,
                pressPosition = new Vector2(13f, 2f),
                position = new Vector2(13f, 2f),
            };
            mover.OnBeginDrag(pointer);
            pointer.position = new Vector2(20.5f, 2f);
            mover.OnDrag(pointer);
            mover.OnEndDrag(pointer);

            var moved = crate.Actor.transform.position;
            Assert.Equal(1f, moved.x, 3);
            Assert.Equal(0.2f, moved.z, 3);

            UndoManager.Undo();
            Assert.Equal(0.3f, crate.Actor.transform.position.x, 3);

            foreach (var created in new Component[] { camera, viewport, selector, topDown, window, snapToggle, snapMeters, group, mover })
                Object.DestroyImmediate(created.gameObject);
        }

        public class Lamp : Entity
        {
        }

        [Fact]
        public async Task TheEntitiesPanelSavesItsSortedOrderAndCollapsedGroupInTheBook()
        {
            var book = await OpenBook("Panel Book");
            var chapterGuid = Cache.SelectedChapter.Guid;
            var crateB = AddSpark<Entity>("Crate B", Vector3.zero);
            var lamp = AddSpark<Lamp>("Lamp", Vector3.forward);
            var crateA = AddSpark<Entity>("Crate A", Vector3.right);

            var panelObject = new GameObject("EntitiesPanel", typeof(RectTransform));
            panelObject.SetActive(false);
            var panel = panelObject.AddComponent<EntitiesPanel>();
            Wire(panel);
            panelObject.SetActive(true);
            Player.Paced = false;
            Player.Frame();

            // A book with no saved order opens sorted A to Z, so the sort button's first click sorts
            // Z to A. Turn on the grouped view, sort, then collapse the Lamp group by its header.
            Assert.Equal("", Device.Execute("click EntitiesPanel/_toggleGroupedView"));
            Assert.Equal("", Device.Execute("click EntitiesPanel/_buttonSortAlpha"));
            var lampGroup = panel.GetComponentsInChildren<EntitiesPanelGroupInstance>()
                .Single(groupDisplay => groupDisplay.GroupLabel == nameof(Lamp));
            var header = (Button)typeof(EntitiesPanelGroupInstance)
                .GetField("_buttonHeader", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(lampGroup);
            header.onClick.Invoke();

            // Saved as the session controller saves a book it owns.
            typeof(Book).GetProperty(nameof(Book.HasSerializationAuthority)).SetValue(book, true);
            var path = Path.Combine(Application.temporaryCachePath, "PanelBook" + ValdeDor.Common.Utilities.Constants.FileExtensions.Book);
            Assert.True((await BookWriter.Instance.SaveWithResultAsync(book, path)).IsSuccess);

            Assert.True(PackageAdmissionService.TryReadMemberText(path, "UIEntitiesOrder.json", out var orderJson, out var error), error);
            var order = JsonConvert.DeserializeObject<Dictionary<Guid, List<Guid>>>(orderJson);
            Assert.Equal(new[] { lamp.GuidInstance, crateB.GuidInstance, crateA.GuidInstance }, order[chapterGuid]);
            Assert.True(PackageAdmissionService.TryReadMemberText(path, "UIEntitiesGroupState.json", out var groupJson, out error), error);
            var groups = JsonConvert.DeserializeObject<Dictionary<string, bool>>(groupJson);
            Assert.False(groups[nameof(Lamp)]);

            Object.DestroyImmediate(panelObject);
        }
    }
}
