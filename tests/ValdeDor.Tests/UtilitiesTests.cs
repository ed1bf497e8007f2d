/*
 * Unit tests that drive the data-binding, param, frame-loop and UI save helpers through small
 * scenarios and check the visible results. Each test builds its own objects, wires a bond, param
 * or callback, changes the source, and asserts on the mirrored list, the other object, a counter
 * or the loaded copy. The Holder class is the shared change source for the binding tests. The
 * frame test sets the Player's pacing off and steps frames through Player, and the UI test
 * destroys its GameObjects in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Data;
using Xunit;

namespace ValdeDor.Tests
{
    public class UtilitiesTests
    {
        /// <summary>A notifier like AssetCache or Chapter: a selection, a list and a name.</summary>
        public class Holder : INotifyPropertyChanged
        {
            /// <summary>
            /// Each setter stores its value and then raises PropertyChanged, even when the new
            /// value equals the old one.
            /// </summary>
            Holder _selected;
            string _name;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Get-only, so an initializer such as Items = { "a", "b" } adds to this existing
            /// collection rather than replacing it.
            /// </summary>
            public ObservableCollection<string> Items { get; } = new ObservableCollection<string>();

            public Holder Selected
            {
                get => _selected;
                set { _selected = value; Raise(); }
            }

            public string Name
            {
                get => _name;
                set { _name = value; Raise(); }
            }

            /// <summary>
            /// CallerMemberName fills in the calling setter's name, so Selected raises "Selected"
            /// and Name raises "Name".
            /// </summary>
            void Raise([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [Fact]
        public void PropertyBondChainMirrorsTheSelectedHoldersList()
        {
            // As EntitiesPanel mirrors AssetCache.SelectedChapter.Sparks into its own list.
            var mirror = new List<string>();
            // Outer bond follows root.Selected, the inner bond follows that holder's Items, and
            // the CollectionBond copies those items into mirror.
            var bond = new PropertyBond<Holder, Holder>(nameof(Holder.Selected), new IBond[]
            {
                new PropertyBond<Holder, ObservableCollection<string>>(nameof(Holder.Items), new IBond[] { new CollectionBond<string>(mirror) })
            });
            var root = new Holder();
            var first = new Holder { Items = { "a", "b" } };
            var second = new Holder { Items = { "x" } };
            root.Selected = first;

            bond.Bind(root);
            first.Items.Add("c");
            first.Items.RemoveAt(0);
            // Trace: the list starts as a,b; adding c gives a,b,c; removing index 0 leaves b,c.
            Assert.Equal(new[] { "b", "c" }, mirror);

            // Changing the selection must swap the mirror from first's items to second's items.
            root.Selected = second;
            Assert.Equal(new[] { "x" }, mirror);

            bond.Dispose();
            // Disposing the chain is expected to empty the mirror, not leave the last items in it.
            Assert.Empty(mirror);
        }

        [Fact]
        public void PropertyCollectionBondFollowsListAndElementRenames()
        {
            // As SelectChapterDropdown lists the loaded book's chapter names.
            var names = new List<string>();
            var chapters = new ObservableCollection<Holder> { new Holder { Name = "One" }, new Holder { Name = "Two" } };
            // The bond keeps names equal to each element's Name, in list order.
            var bond = new PropertyCollectionBond1Way<Holder, string>(names, nameof(Holder.Name));

            bond.Bind(chapters);
            chapters[1].Name = "Deux";
            chapters.Insert(0, new Holder { Name = "Zero" });
            chapters.RemoveAt(1);

            // Trace: One,Two; the rename gives One,Deux; the insert gives Zero,One,Deux; removing
            // index 1 drops One, leaving Zero,Deux.
            Assert.Equal(new[] { "Zero", "Deux" }, names);
        }

        [Fact]
        public void PropertyBond2WayKeepsBothSidesEqualUntilDisposed()
        {
            // As ChapterNode keeps a chapter's name and its text input in step.
            var chapter = new Holder { Name = "Intro" };
            var input = new Holder { Name = "" };
            var bond = new PropertyBond2Way<Holder, string, Holder>(nameof(Holder.Name), nameof(Holder.Name));

            // The tuple's first item is the chapter, and the assertion below expects its value to
            // be copied onto the input at bind time.
            bond.Bind((chapter, input));
            Assert.Equal("Intro", input.Name);
            input.Name = "Opening";
            Assert.Equal("Opening", chapter.Name);

            // After disposal a change on the chapter side must no longer reach the input.
            bond.Dispose();
            chapter.Name = "Later";
            Assert.Equal("Opening", input.Name);
        }

        [Fact]
        public void ParamSyncPollsPushesAndTakesTheTargetsLabel()
        {
            // As TraitsInspector shows a trait through trait.CreateParamSync().
            var volume = new Param<float>("Volume", 0.5f);
            IBindableParam sync = volume.CreateParamSync();
            int mutations = 0;
            // Counts every Mutated raise so the final assertion can pin the exact number.
            sync.Mutated += (_, _) => mutations++;

            Assert.Equal("Volume", sync.Label);
            Assert.Equal(0.5f, sync.GetValue<float>());

            // Changing the param directly is not seen by the sync until it is polled.
            volume.Value = 0.3f;
            ((IPoll)sync).Poll();
            Assert.Equal(0.3f, sync.GetValue<float>());

            Assert.True(sync.SetValue(0.8f));
            Assert.Equal(0.8f, volume.Value);
            // One mutation comes from the poll picking up 0.3 and one from SetValue pushing 0.8.
            Assert.Equal(2, mutations);
        }

        [Fact]
        public void DynamicEnumParamKeepsItsOptionAcrossSaveAndReorder()
        {
            // As behaviours save params to JSON and UtilTraitParam rebinds a selection to new options.
            Guid red = Guid.NewGuid(), blue = Guid.NewGuid();
            var param = new Param<DynamicEnum>("Color", new DynamicEnum());
            // The param's enum takes its labels and per-option Guids from this source; index 1
            // selects Blue.
            param.Value.RefreshReference(new DynamicEnum(new List<string> { "Red", "Blue" }) { OptionGuids = new List<Guid> { red, blue } });
            param.Value.CurrentIndex = 1;

            var loaded = new Param<DynamicEnum>("Color");
            // Round-trips through JSON so the selection comes from saved data, not the original
            // object.
            loaded.FromJson(param.ToJson());
            var reordered = new DynamicEnum(new List<string> { "Blue", "Green", "Red" }) { OptionGuids = new List<Guid> { blue, Guid.NewGuid(), red } };

            // Blue was at index 1 before and sits at index 0 in the new order, so the selection
            // must move to 0 and keep its label.
            Assert.True(loaded.Value.RefreshReference(reordered));
            Assert.Equal(0, ((IValueWrapperRO)loaded).GetValue<DynamicEnum>().CurrentIndex);
            Assert.Equal("Blue", loaded.Value.Label);
        }

        [Fact]
        public void LifecycleRunsUpdatesCoroutinesAndDelayedCallsEachFrame()
        {
            // As sparks, effects and layouts hook frames through Lifecycle.
            Player.Paced = false;
            int updates = 0, lateUpdates = 0, steps = 0;
            bool invoked = false;
            Action update = () => updates++;
            Action lateUpdate = () => lateUpdates++;

            IEnumerator Steps()
            {
                while (true)
                {
                    steps++;
                    yield return null;
                }
            }

            Lifecycle.OnUpdate(update);
            Lifecycle.OnLateUpdate(lateUpdate);
            // The asserts expect three frames to stay short of the 0.5 second delay and 63 frames
            // to reach it.
            Lifecycle.Invoke(0.5f, () => invoked = true);
            var routine = Lifecycle.StartCoroutine(Steps());
            Player.Frames(3);
            Assert.Equal(3, updates);
            Assert.Equal(3, lateUpdates);
            // Allows more than three steps, so the test does not fix whether the coroutine steps
            // once when started.
            Assert.True(steps >= 3);
            Assert.False(invoked);

            Lifecycle.OnUpdateRemove(update);
            Lifecycle.OnLateUpdateRemove(lateUpdate);
            Lifecycle.StopCoroutine(routine);
            // Recorded after stopping, so any later step would show up as a difference.
            int stepsWhenStopped = steps;
            Player.Frames(60);
            Assert.Equal(3, updates);
            Assert.Equal(3, lateUpdates);
            Assert.Equal(stepsWhenStopped, steps);
            Assert.True(invoked);
        }

        /// <summary>
        /// A UI element saved as Kindling, as a Symbol's actor is, comes back with its dropdown's
        /// selection and its layout group's padding.
        /// </summary>
        [Fact]
        public void AKindlingKeepsADropdownsSelectionAndALayoutGroupsPadding()
        {
            // Each object is given a RectTransform so it is laid out as a UI element.
            var panel = new GameObject("Panel", typeof(RectTransform));
            var dropdown = panel.AddComponent<TMP_Dropdown>();
            dropdown.options = new List<TMP_Dropdown.OptionData> { new("A"), new("B"), new("C") };
            dropdown.value = 2;
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(panel.transform, false);
            row.AddComponent<HorizontalLayoutGroup>().padding = new RectOffset(1, 2, 3, 4);
            var parent = new GameObject("Parent", typeof(RectTransform));
            try
            {
                // The panel is saved to JSON and loaded as a new child of parent, so the copy is
                // separate from the original.
                Transform copy = KindlingUtils.LoadJson(new Kindling(panel).ToJson(), parent.transform);

                Assert.Equal(2, copy.GetComponent<TMP_Dropdown>().value);
                // Find("Row") checks that the child was recreated under its saved name.
                RectOffset padding = copy.Find("Row").GetComponent<HorizontalLayoutGroup>().padding;
                Assert.Equal((1, 2, 3, 4), (padding.left, padding.right, padding.top, padding.bottom));
            }
            finally
            {
                // Destroys the objects at once so they don't remain in the scene for later tests.
                UnityEngine.Object.DestroyImmediate(panel);
                UnityEngine.Object.DestroyImmediate(parent);
            }
        }
    }
}
