using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Writers.Gameplay;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// The node graphs' UI state for the loaded book: one ChapterUI per chapter, element positions,
    /// the grid and the groups, saved in the book package as UIData.json. The selection and the
    /// elements on screen are kept here too but are not saved.
    /// </summary>
    public class UIData : Singleton<UIData>
    {
        const string KEY_UIDATA = "UIData.json";

        /// <summary>
        /// The shape of UIData.json. References are preserved, so a behavior listed in a chapter
        /// and in one of its sub-graphs comes back as one object ("$id"/"$ref").
        /// </summary>
        [Serializable]
        class Data
        {
            [JsonProperty("chapters")] public Dictionary<Guid, ChapterUI> Chapters = new();
            [JsonProperty("positions")] public UIPositions Positions = new(Guid.Empty);
            [JsonProperty("grid")] public UIGrid Grid = new();
            [JsonProperty("groups")] public Dictionary<Guid, UIGroup> Groups = new();
        }

        static readonly JsonSerializerSettings jsonSettings = new()
        {
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects
        };

        /// <summary>
        /// These objects live as long as the singleton; a book change refills them, so listeners on
        /// the grid and the selection stay subscribed.
        /// </summary>
        readonly Dictionary<Guid, ChapterUI> chapters = new();
        public UIPositions Positions { get; } = new(Guid.Empty);
        public UIGrid Grid { get; } = new();
        public Dictionary<Guid, UIGroup> Groups { get; } = new();

        public ClearableObservableCollection<Guid> SelectedElements { get; } = new();
        public Dictionary<Guid, IUIElement> LiveElements { get; } = new();

        /// <summary>
        /// Raised after the pre-Play state has been put back, when every ChapterUI is a new object.
        /// </summary>
        public event EventHandler PlayModeUIDataRestored;

        /// <summary>
        /// Data read with a book, waiting for that book to be loaded.
        /// </summary>
        Data loadedData;
        Book initializedBook;
        string playModeSnapshot;

        /// <summary>
        /// Touching the singleton at start-up registers UIData.json with the book reader and writer
        /// before any book is read.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void Initialize() => _ = Instance;

        UIData()
        {
            // A package's UIData.json is prepared with the book and applied when the book is
            // committed; the lenient loader hands it over as a miscellaneous file.
            Singleton<BookReader>.Instance.RegisterModule(new BookDataModule(key => key == KEY_UIDATA, PrepareData));
            Singleton<BookReader>.Instance.RegisterReadMisc(HandleReadMisc);
            Singleton<BookWriter>.Instance.RegisterWriteMisc(() => (KEY_UIDATA, ToJson()));

            Singleton<AssetCache>.Instance.OnLoadedBookChangeDone += (sender, book) => TryInitialize(sender, EventArgs.Empty);
            Singleton<StateData>.Instance.OnPlayModeChanged += HandlePlayModeChanged;
            Singleton<StateData>.Instance.PropertyChanged += HandlePlayModeRestored;

            BehaviorDestroyCommand.UICommandFactory = behavior => new BehaviorUIDestroyCommand(GetOrCreateBehaviorUI(behavior));
        }

        #region Book

        /// <summary>
        /// Runs on every book change: the data read with the new book is taken over, any other
        /// book starts empty. Calling it again for the same book changes nothing.
        /// </summary>
        public void TryInitialize(object sender, EventArgs e)
        {
            var book = Singleton<AssetCache>.Instance.LoadedBook;
            if (book == initializedBook)
            {
                return;
            }

            initializedBook = book;
            SelectedElements.Clear();
            Apply(loadedData ?? new Data());
            loadedData = null;
        }

        string ToJson()
        {
            return JsonConvert.SerializeObject(new Data { Chapters = chapters, Positions = Positions, Grid = Grid, Groups = Groups }, jsonSettings);
        }

        static Data FromJson(string json)
        {
            return JsonConvert.DeserializeObject<Data>(json, jsonSettings) ?? throw new System.IO.InvalidDataException("UIData is empty.");
        }

        void Apply(Data data)
        {
            chapters.Clear();
            foreach (var (guid, chapterUI) in data.Chapters)
            {
                chapters[guid] = chapterUI;
            }

            Positions.Values.Clear();
            foreach (var (guid, position) in data.Positions.Values)
            {
                Positions.Values[guid] = position;
            }

            Grid.Spacing = data.Grid.Spacing;
            Grid.Origin = data.Grid.Origin;
            Grid.CellSize = data.Grid.CellSize;
            Grid.IsSnapOn = data.Grid.IsSnapOn;

            Groups.Clear();
            foreach (var (guid, group) in data.Groups)
            {
                Groups[guid] = group;
            }
        }

        PreparedBookData PrepareData(IReadOnlyDictionary<string, string> members)
        {
            // A book without UIData.json starts with empty UI data.
            var prepared = members.TryGetValue(KEY_UIDATA, out string json) ? FromJson(json) : new Data();
            Data previous = null;
            return new PreparedBookData(() =>
            {
                previous = loadedData;
                loadedData = prepared;
                // The module owns UIData.json, so the readers registered for miscellaneous files
                // (the step bindings) get it from here.
                if (json != null)
                {
                    foreach (var callback in Singleton<BookReader>.Instance.OnReadMisc)
                    {
                        if (callback != HandleReadMisc)
                        {
                            callback?.Invoke(KEY_UIDATA, json);
                        }
                    }
                }
            },
            () => loadedData = previous);
        }

        void HandleReadMisc(string key, string value)
        {
            if (key == KEY_UIDATA)
            {
                loadedData = FromJson(value);
            }
        }

        #endregion

        #region Play Mode

        /// <summary>
        /// The UI data is copied when Play Mode starts. Whether it is put back depends on whether
        /// the book is restored on stop.
        /// </summary>
        void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            if (isPlayModeActive)
            {
                playModeSnapshot = ToJson();
            }
            else if (!Singleton<StateData>.Instance.PlayModeRestorationPending)
            {
                playModeSnapshot = null;
            }
        }

        void HandlePlayModeRestored(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(StateData.PlayModeRestorationPending)
                || Singleton<StateData>.Instance.PlayModeRestorationPending
                || playModeSnapshot == null)
            {
                return;
            }

            Apply(FromJson(playModeSnapshot));
            playModeSnapshot = null;
            SelectedElements.Clear();
            PlayModeUIDataRestored?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Chapters and Behaviors

        public ChapterUI GetOrCreateChapterUI(Chapter chapter)
        {
            if (chapter == null)
            {
                return null;
            }

            if (!chapters.TryGetValue(chapter.Guid, out var chapterUI))
            {
                chapterUI = new ChapterUI(chapter);
                chapters.Add(chapter.Guid, chapterUI);
            }

            return chapterUI;
        }

        public ChapterUI GetOrCreateSelectedChapterUI()
        {
            return GetOrCreateChapterUI(Singleton<AssetCache>.Instance.SelectedChapter);
        }

        /// <summary>
        /// Behaviors live in the selected chapter. A behavior found only inside a sub-graph is
        /// listed in its chapter again.
        /// </summary>
        public BehaviorUI GetOrCreateBehaviorUI(IBehavior behavior)
        {
            var chapterUI = behavior == null ? null : GetOrCreateSelectedChapterUI();
            if (chapterUI == null)
            {
                return null;
            }

            var behaviorUI = chapterUI.Behaviors.FirstOrDefault(b => b.Guid == behavior.GuidInstance)
                             ?? chapterUI.SubGraphs.SelectMany(s => s.Behaviors).FirstOrDefault(b => b.Guid == behavior.GuidInstance)
                             ?? new BehaviorUI(behavior);
            chapterUI.Connect(behaviorUI);
            return behaviorUI;
        }

        /// <summary>
        /// Drops the chapter's UI data as one undoable step; undo puts the same object back.
        /// </summary>
        public void QueueDestroyChapterUI(Chapter chapter)
        {
            if (chapter == null || !chapters.TryGetValue(chapter.Guid, out var chapterUI))
            {
                return;
            }

            var command = new Command(() => chapters.Remove(chapter.Guid), () => chapters[chapter.Guid] = chapterUI);
            command.Do();
            UndoManager.RecordChange("Delete Chapter UI", command);
        }

        /// <summary>
        /// A deleted element is no longer selected and loses its saved position; the commands that
        /// can bring it back keep the position themselves.
        /// </summary>
        public void NotifyDeletedAsset(Guid guid)
        {
            SelectedElements.Remove(guid);
            Positions.Values.Remove(guid);
        }

        /// <summary>
        /// Ids the table does not list (for example step ids, which the step plan keeps) stay as
        /// they are, so every reference to them in the copy still matches.
        /// </summary>
        public static Guid RemapCloneIdentity(Guid id, IReadOnlyDictionary<Guid, Guid> guidReplacements)
        {
            if (id == Guid.Empty || guidReplacements == null)
            {
                return id;
            }

            return guidReplacements.TryGetValue(id, out var replacement) ? replacement : id;
        }

        #endregion

        #region Selection

        /// <summary>
        /// The elements on screen that are selected: through SelectedElements, or as the selected
        /// chapter, spark or behavior they show.
        /// </summary>
        public IEnumerable<IUIElement> GetSelection()
        {
            return LiveElements.Values.Where(element =>
                SelectedElements.Contains(element.Guid)
                || (element is Node node && node.Target != null && UIManager.IsSelected(node.Target))).ToList();
        }

        public void ClearSelection()
        {
            SelectedElements.Clear();
            Singleton<AssetCache>.Instance.SelectedBehaviors.Clear();
        }

        /// <summary>
        /// Selects every element on screen whose rect overlaps the box (parent space). Without
        /// additive the box replaces the selection.
        /// </summary>
        public void BoxSelect(Rectangle box, bool additive)
        {
            if (!additive)
            {
                ClearSelection();
                Singleton<AssetCache>.Instance.ChaptersSelectedInUI.Clear();
            }

            foreach (var element in LiveElements.Values.ToList())
            {
                if (element?.RT == null || !element.RT.gameObject.activeInHierarchy
                    || !Rectangle.IsIntersecting(box, element.RT.GetParentSpaceRect()))
                {
                    continue;
                }

                if (element is Node node)
                {
                    UIManager.SelectAdditive(node.Target);
                }
                else
                {
                    SelectedElements.TryAdd(element.Guid);
                }
            }
        }

        #endregion

        #region Positions

        /// <summary>
        /// Saved positions are restored; the others are placed below each other from the spawn
        /// point.
        /// </summary>
        public void PositionLiveElements(Vector2 spawnPosition)
        {
            PositionElements(spawnPosition, LiveElements.Values.ToList());
        }

        public void PositionElements(Vector2 spawnPosition, IEnumerable<IUIElement> elements)
        {
            var next = spawnPosition;
            foreach (var element in elements)
            {
                if (element?.RT == null || Positions.TryLoadPosition(element))
                {
                    continue;
                }

                PositionNewElement(next, element);
                next.y -= element.RT.rect.height + Grid.Spacing;
            }
        }

        /// <summary>
        /// Centres the element on the position, snaps it and saves where it ends up.
        /// </summary>
        public void PositionNewElement(Vector2 position, IUIElement element)
        {
            element.RT.Move(position);
            Grid.TrySnapElement(element);
            Positions.SavePosition(element);
        }

        /// <summary>
        /// Gives each copy the position of its original, with the originals' top-left moved to the
        /// spawn point.
        /// </summary>
        public void GenerateDuplicatePositions(Vector2 spawnPosition, Dictionary<Guid, Guid> guidReplacements)
        {
            var originals = guidReplacements.Where(pair => Positions.Values.ContainsKey(pair.Key)).ToList();
            if (originals.Count == 0)
            {
                return;
            }

            var topLeft = new Vector2(originals.Min(pair => Positions.Values[pair.Key].x), originals.Max(pair => Positions.Values[pair.Key].y));
            foreach (var (original, copy) in originals)
            {
                Positions.Values[copy] = spawnPosition + (Positions.Values[original] - topLeft);
            }
        }

        #endregion

        #region Groups

        /// <summary>
        /// A group is shown while it is the registered group for its guid and one of its members is
        /// on screen.
        /// </summary>
        public bool IsLiveGroup(UIGroup group)
        {
            return group != null
                   && Groups.TryGetValue(group.guid, out var registered) && registered == group
                   && group.elementGuids.Any(LiveElements.ContainsKey);
        }

        /// <summary>
        /// An element belongs to one group at most, so the members leave their old groups.
        /// </summary>
        public void NewGroup(IEnumerable<Guid> elements)
        {
            var members = elements.Where(guid => guid != Guid.Empty).Distinct().ToList();
            if (members.Count == 0)
            {
                return;
            }

            RecordGroupChange("New Group", () =>
            {
                RemoveFromGroups(members);
                var group = UIGroup.NewGroup();
                group.elementGuids.AddRange(members);
                Groups.Add(group.guid, group);
            });
        }

        public void Ungroup(IEnumerable<Guid> elements)
        {
            var members = elements.ToList();
            RecordGroupChange("Ungroup", () => RemoveFromGroups(members));
        }

        public void RemoveEmptyGroups()
        {
            foreach (var group in Groups.Values.Where(group => group.IsEmpty()).ToList())
            {
                Groups.Remove(group.guid);
            }
        }

        void RemoveFromGroups(List<Guid> members)
        {
            foreach (var group in Groups.Values)
            {
                group.elementGuids.ExceptWith(members);
            }
        }

        /// <summary>
        /// Undo and redo swap in deep copies of all groups taken before and after the change.
        /// </summary>
        void RecordGroupChange(string actionName, Action change)
        {
            var before = Groups.Values.Select(group => group.DeepCopy()).ToList();
            change();
            var after = Groups.Values.Select(group => group.DeepCopy()).ToList();
            UndoManager.RecordChange(actionName, new Command(() => SetGroups(after), () => SetGroups(before)));
        }

        void SetGroups(List<UIGroup> groups)
        {
            Groups.Clear();
            foreach (var group in groups)
            {
                Groups[group.guid] = group.DeepCopy();
            }
        }

        #endregion
    }
}
