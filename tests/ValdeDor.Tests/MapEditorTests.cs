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
using static ValdeDor.Tests.BuilderRun;
using Object = UnityEngine.Object;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The map editor from the start: the Builder (scene 3) with a new book, its sparks metre crates
    /// made as the Spark Creation Utility makes them, driven through the device. The top-down view is
    /// orthographic and square (its render texture), stretched over the panel; the gizmo is 0.15 of
    /// the view's orthographic size across its rings. Also the entities panel's saved state.
    /// </summary>
    public class MapEditorTests
    {
        const string MapEditor = "Map Editor(Clone)";
        const string Toolbar = MapEditor + "/Toolbar/";

        static Entity Crate(string name, Vector3 position)
        {
            var crate = AddSpark<Entity>(name, ("ColliderType", "Box"));
            crate.Actor.transform.position = position;
            return crate;
        }

        static void Select(params Spark[] sparks)
        {
            Cache.SelectedSparks.Clear();
            foreach (Spark spark in sparks)
                Assert.True(SelectionUtility.TryAddSelectedSpark(spark));
            Player.Frames(2);
        }

        static void AssertAt(Vector3 expected, Spark spark) =>
            Assert.Equal(0f, Vector3.Distance(expected, spark.Actor.transform.position), 3);

        /// <summary>Screen pixels across the panel per metre, and up it per metre, in the top-down view.</summary>
        static Vector2 PixelsPerMetre()
        {
            var panel = (RectTransform)GameObject.Find(MapEditor).transform;
            float size = GameObject.Find("Map Editor Camera").GetComponent<Camera>().orthographicSize;
            return Vector2.Scale(panel.rect.size, panel.lossyScale) / (2f * size);
        }

        [Fact]
        public void TheGizmoMovesAndTurnsTheSelectionOnTheSnapGridWithUndo()
        {
            LoadBuilderWithNewBook();
            // The view is zoomed onto the anchor; the crates are placed so that the view's centre lies on
            // the mover's X arrow (0.15 m along +x) and on the turner's ring between the axes.
            var anchor = Crate("Anchor", Vector3.zero);
            var mover = Crate("Mover", new Vector3(-0.15f, 0f, 0f));
            var turner = Crate("Turner", new Vector3(-0.105f, 0f, -0.105f));
            Select(anchor);
            Do("click " + Toolbar + "Zoom To Selected");
            Do("click " + Toolbar + "Snapping/Snap");
            Do("type " + Toolbar + "Snapping/Snap Meters 1");
            Do("type " + Toolbar + "Snapping/Snap Degrees 15");
            Vector2 pixels = PixelsPerMetre();

            // 0.8 m along the arrow would put the crate at x 0.65; snapping puts it on x 1.
            Select(mover);
            Do($"drag {MapEditor} {(int)(0.8f * pixels.x)} 0");
            AssertAt(new Vector3(1f, 0f, 0f), mover);

            // Dragging across the ring turns the crate about the vertical, by whole 15 degree steps.
            Select(turner);
            Do($"drag {MapEditor} {(int)(0.13f * pixels.x)} 0");
            Assert.Equal(330f, turner.Actor.transform.eulerAngles.y, 2);

            // Each drag is one undo step.
            Do("click " + Ribbon + "RibbonMenuRight/Undo");
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, turner.Actor.transform.rotation), 2);
            AssertAt(new Vector3(1f, 0f, 0f), mover);
            Do("click " + Ribbon + "RibbonMenuRight/Undo");
            AssertAt(new Vector3(-0.15f, 0f, 0f), mover);

            // The fly camera shows the scale cube: zoomed onto the anchor from 5 m south, the view's
            // centre lies on the scaler's cube (the gizmo is 0.83 across at that distance); dragging
            // right grows the crate evenly, and Undo shrinks it back.
            var scaler = Crate("Scaler", new Vector3(-0.08f, -0.08f, 0f));
            Do("select " + Toolbar + "Camera Mode 6");
            Select(anchor);
            Do("click " + Toolbar + "Zoom To Selected");
            Select(scaler);
            Do($"drag {MapEditor} 400 0");
            Vector3 scale = scaler.Actor.transform.localScale;
            Assert.True(scale.x > 1.05f, scale.ToString());
            Assert.Equal(scale.x, scale.z, 3);
            Do("click " + Ribbon + "RibbonMenuRight/Undo");
            Assert.Equal(Vector3.one, scaler.Actor.transform.localScale);
        }

        [Fact]
        public void DraggingOverEmptyGroundSelectsTheCratesInsideTheBox()
        {
            LoadBuilderWithNewBook();
            var left = Crate("Left", new Vector3(-1f, 0f, -1f));
            var right = Crate("Right", new Vector3(1f, 0f, 1f));
            // Zoomed onto both, the view's centre is empty ground; a click there clears the selection.
            Select(left, right);
            Do("click " + Toolbar + "Zoom To Selected");
            Do("click " + MapEditor);
            Assert.Empty(Cache.SelectedSparks);

            // A box from the centre 2 m right and 2 m up (north) holds the right crate only.
            Vector2 pixels = PixelsPerMetre();
            Do($"drag {MapEditor} {(int)(2f * pixels.x)} {(int)(2f * pixels.y)}");
            Assert.Equal(new Spark[] { right }, Cache.SelectedSparks);
        }

        static Camera MapCamera => GameObject.Find("Map Editor Camera").GetComponent<Camera>();

        [Fact]
        public void TheViewModesZoomAndFlyCameraMoveTheMapCamera()
        {
            LoadBuilderWithNewBook();
            Assert.True(MapCamera.orthographic);
            float size = MapCamera.orthographicSize;
            Do("scroll " + MapEditor + " 5");
            Assert.Equal(size - 0.5f, MapCamera.orthographicSize, 3);

            // South To North looks north from 50 m south of the rig.
            Vector3 rig = GameObject.Find("Camera Rig").transform.position;
            Do("select " + Toolbar + "Camera Mode 3");
            Assert.Equal(new Vector3(rig.x, rig.y, rig.z - 50f), MapCamera.transform.position);
            Assert.Equal(Quaternion.identity, MapCamera.transform.rotation);

            // The fly camera, once the panel has the focus, flies forward on W.
            Do("select " + Toolbar + "Camera Mode 6");
            Assert.False(MapCamera.orthographic);
            Do("click " + MapEditor);
            Vector3 before = MapCamera.transform.position;
            Do("key W");
            Assert.True(MapCamera.transform.position.z > before.z);
        }

        [Fact]
        public void DraggingWithTheRightButtonPansTheMapCameraAgainstTheDrag()
        {
            LoadBuilderWithNewBook();
            Transform rig = Object.FindObjectOfType<MapEditorCameraSelector>().transform;
            Vector3 start = rig.position;

            // Top-down, a drag right and up moves the camera west and south, so the map follows the pointer.
            Do($"drag {MapEditor} 100 50 right");
            Assert.True(rig.position.x < start.x && rig.position.z < start.z, rig.position.ToString());
            Assert.Equal(start.y, rig.position.y);

            // A left drag over empty ground draws the selection box and leaves the camera where it is.
            Vector3 panned = rig.position;
            Do($"drag {MapEditor} 100 50");
            Assert.Equal(panned, rig.position);
        }

        [Fact]
        public void TheXRaySliceAndColliderOverlayShowTheMapEditorsInsides()
        {
            LoadBuilderWithNewBook();
            Crate("Crate", Vector3.zero);
            // The map's model (its art is missing): a 10 m high block.
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.transform.SetParent(Cache.Map.Actor.transform, false);
            block.transform.localScale = new Vector3(20f, 10f, 20f);

            // Each collider gets its preview.
            Do("click " + Toolbar + "Colliders");
            var previews = GameObject.Find("MapEditorColliderPreview").transform;
            Assert.Contains(previews.Cast<Transform>(), preview => preview.name.Contains("Crate"));

            // X-ray: the slider lowers the top-down camera's near plane into the map.
            float near = MapCamera.nearClipPlane;
            Do("click " + Toolbar + "X-Ray");
            Do("drag " + Toolbar + "X-Ray Depth 200 0");
            Assert.True(MapCamera.nearClipPlane > near);
        }

        [Fact]
        public void DropToGroundLandsTheSelectionOnWhatLiesBelowWithUndo()
        {
            LoadBuilderWithNewBook();
            Crate("Floor", Vector3.zero);
            var crate = Crate("Crate", new Vector3(0f, 3f, 0f));
            Select(crate);
            Do("click " + Toolbar + "Drop To Ground");
            AssertAt(new Vector3(0f, 0.5f, 0f), crate);
            Do("click " + Ribbon + "RibbonMenuRight/Undo");
            AssertAt(new Vector3(0f, 3f, 0f), crate);
        }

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
        private static T AddSparkActor<T>(string name, Vector3 position) where T : Spark
        {
            var actor = new GameObject(name);
            actor.transform.position = position;
            var metadata = new SparkMetadata { Guid = Guid.NewGuid(), Name = name, Type = typeof(T).FullName };
            metadata.KeyVals["ColliderType"] = "Box";
            var spark = (T)Spark.Construct(actor, null, metadata, null, null);
            Cache.LoadedSparks.Add(spark);
            return spark;
        }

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

        public class Lamp : Entity
        {
        }

        [Fact]
        public async Task TheEntitiesPanelSavesItsSortedOrderAndCollapsedGroupInTheBook()
        {
            var book = await OpenBook("Panel Book");
            var chapterGuid = Cache.SelectedChapter.Guid;
            var crateB = AddSparkActor<Entity>("Crate B", Vector3.zero);
            var lamp = AddSparkActor<Lamp>("Lamp", Vector3.forward);
            var crateA = AddSparkActor<Entity>("Crate A", Vector3.right);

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
