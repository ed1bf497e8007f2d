/*
 * Drives the Builder's window layout through the device's text commands and checks where tabs and
 * panels end up by the name of the group above them. Each test loads the Builder with a new book.
 * DragTo clicks a tab to show it, measures its centre and issues a drag by the offset to a target
 * point, waiting two frames after each command so the layout settles. StripEnd and the Panel
 * Holder's corners supply the targets: the end of a group's tab strip moves a tab into that group,
 * and a point near a group's edge splits the group. The save and open test names a temporary file
 * with the file command before each click, and clears the remembered layout path when it ends.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Host;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The Builder's window layout (scene 3) through the device: tabs dragged to another group, onto
    /// a group's edge to split it, the boundary between groups dragged, and the ribbon's layout
    /// buttons that reset the layout, save it to a file and open it from one.
    /// </summary>
    public class LayoutJobsTests
    {
        /// <summary>
        /// Object paths as GameObject.Find takes them, each ending in a slash so that a child's
        /// name can be appended directly.
        /// </summary>
        const string Window = "Builder/Layout/Window/";
        const string Graphs = Window + "Main/Lower/Graphs/";
        const string Inspector = Window + "Inspector/";
        const string Right = "Builder/Ribbon/RibbonMenuRight/";

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order,
        /// so the mean of corners 0 and 2 is the centre; corners (100, 200) and (300, 400) give
        /// (200, 300).
        /// </summary>
        static Vector2 Centre(string path)
        {
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(path).transform).GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2;
        }

        /// <summary>Drags the object at the path to the given screen point.</summary>
        static void DragTo(string path, Vector2 target)
        {
            // Only the shown tab of a group can be dragged.
            Assert.Equal("", Device.Execute("click " + path));
            Player.Frames(2);
            Vector2 from = Centre(path);
            // The drag command takes an offset rather than a target, so a tab centred at (200,
            // 300) dragged to (795, 310) sends "drag path 595 10". Invariant formatting keeps a
            // decimal comma from splitting the numbers.
            Assert.Equal("", Device.Execute(FormattableString.Invariant($"drag {path} {target.x - from.x} {target.y - from.y}")));
            Player.Frames(2);
        }

        /// <summary>A point on a group's tab strip, right of its tabs.</summary>
        static Vector2 StripEnd(string group)
        {
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(group + "Tab Holder").transform).GetWorldCorners(corners);
            // Five units inside the strip's right edge and at its vertical middle, so the drop
            // lands on the strip past the last tab rather than on a tab.
            return new Vector2(corners[2].x - 5, (corners[0].y + corners[2].y) / 2);
        }

        /// <summary>
        /// Disposing removes the LastLayoutPath preference that opening a layout records.
        /// </summary>
        sealed class ForgetLayout : IDisposable
        {
            public void Dispose() => PlayerPrefs.DeleteKey("LastLayoutPath");
        }

        /// <summary>
        /// Tabs sit under a Tab Holder and panels under a Panel Holder, so the grandparent is the
        /// group holding either one.
        /// </summary>
        static string ParentOf(string name) => GameObject.Find(name).transform.parent.parent.name;

        [Fact]
        public void ATabDraggedOntoAnotherGroupsTabsMovesThereWithItsPanel()
        {
            LoadBuilderWithNewBook();

            DragTo(Graphs + "Tab Holder/Book Notes Tab", StripEnd(Inspector));

            // Both the tab and its panel clone must move for the move to count.
            Assert.Equal("Inspector", ParentOf("Book Notes Tab"));
            Assert.Equal("Inspector", ParentOf("Book Notes(Clone)"));
        }

        [Fact]
        public void ATabDroppedOnAGroupsEdgeSplitsItIntoANewGroup()
        {
            LoadBuilderWithNewBook();
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(Window + "Main/Content/Panel Holder").transform).GetWorldCorners(corners);

            // A point 40 units inside the right edge of the Content group's panel holder, at its
            // vertical middle, is near enough to the edge to split the group rather than join it.
            DragTo(Graphs + "Tab Holder/Help Tab", new Vector2(corners[2].x - 40, (corners[0].y + corners[2].y) / 2));

            // Help now has a new Tab Group of its own, while Map Editor stays in Content.
            Assert.Equal("Tab Group", ParentOf("Help Tab"));
            Assert.Equal("Tab Group", ParentOf("Help(Clone)"));
            Assert.Equal("Content", ParentOf("Map Editor Tab"));
            // The two groups left by the split share one parent one level above the groups.
            Assert.Same(GameObject.Find("Map Editor Tab").transform.parent.parent.parent, GameObject.Find("Help Tab").transform.parent.parent.parent);
        }

        [Fact]
        public void DraggingTheBoundaryBetweenGroupsResizesThem()
        {
            LoadBuilderWithNewBook();
            float width = ((RectTransform)GameObject.Find(Window + "Inspector").transform).rect.width;

            // Dragging the boundary 300 units left widens the inspector by 300, checked to one
            // decimal place; a width of 400 becomes 700.
            Assert.Equal("", Device.Execute("drag " + Window + "Boundary -300 0"));
            Player.Frames(2);

            Assert.Equal(width + 300, ((RectTransform)GameObject.Find(Window + "Inspector").transform).rect.width, 1);
        }

        [Fact]
        public void ResetLayoutPutsTheMovedTabsBack()
        {
            LoadBuilderWithNewBook();
            DragTo(Graphs + "Tab Holder/Book Notes Tab", StripEnd(Inspector));
            Assert.Equal("Inspector", ParentOf("Book Notes Tab"));

            Assert.Equal("", Device.Execute("click " + Right + "Reset Layout"));
            Player.Frames(5);

            // After the reset the tab is back in its default Graphs group.
            Assert.Equal("Graphs", ParentOf("Book Notes Tab"));
        }

        [Fact]
        public void SaveLayoutWritesItToAFileAndOpenLayoutBringsItBack()
        {
            LoadBuilderWithNewBook();
            // The layout opened last is the one the next run starts with, so it is forgotten after.
            using var forget = new ForgetLayout();
            DragTo(Graphs + "Tab Holder/Book Notes Tab", StripEnd(Inspector));
            // A GUID in the file name keeps separate runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "layout-" + Guid.NewGuid().ToString("N") + ".json");

            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Right + "Save Layout"));
            Player.Frames(2);
            // The saved file must name the moved panel.
            Assert.Contains("Book Notes", File.ReadAllText(path));

            Assert.Equal("", Device.Execute("click " + Right + "Reset Layout"));
            Player.Frames(5);
            Assert.Equal("Graphs", ParentOf("Book Notes Tab"));
            // The path is named again before Open, which reads the file back.
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Right + "Open Layout"));
            Player.Frames(5);

            Assert.Equal("Inspector", ParentOf("Book Notes Tab"));
            // Opening records the path under LastLayoutPath, and ForgetLayout removes it when the
            // test ends.
            Assert.Equal(path, PlayerPrefs.GetString("LastLayoutPath"));
        }
    }
}
