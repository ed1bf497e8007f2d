/*
 * Spawns comment elements for the selected chapter's comments that belong to the open sub graph.
 * It rebuilds them from scratch whenever that set may have changed: on enable, on a sub-graph
 * switch, on a change to the chapter's comment collection, on a selected-chapter change, and after
 * play-mode UI data is restored. Each rebuild tears down the existing elements before creating
 * fresh ones, then restores saved positions or places new elements near the graph view's spawn
 * point. The create button adds a new comment to the selected chapter and records the creation for
 * undo.
 */
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class CommentManager : MonoBehaviour
    {
        [SerializeField] private CommentElement commentPrefab;
        [SerializeField] private SubGraphManager subGraphManager;
        [SerializeField] private Transform parent;
        [SerializeField] private Button createButton;
        [SerializeField] private GraphView graphView;

        /// <summary>
        /// Holds the elements currently spawned; Clear empties it at the start of every rebuild.
        /// </summary>
        private readonly List<CommentElement> elements = new();
        /// <summary>
        /// The chapter whose comment collection is observed, kept so the handler can later be
        /// detached from that same collection.
        /// </summary>
        private ChapterUI chapter;

        private void OnEnable()
        {
            if (createButton)
            {
                createButton.onClick.AddListener(CreateComment);
            }

            Rebuild();

            SubscribeChapter();
            Singleton<AssetCache>.Instance.PropertyChanged += SubscribeChapter;
            Singleton<UIData>.Instance.PlayModeUIDataRestored += SubscribeChapter;
            
            subGraphManager.SubGraphChanged += Rebuild;
        }

        private void OnDisable()
        {
            if (createButton)
            {
                createButton.onClick.RemoveListener(CreateComment);
            }

            UnsubscribeChapter();
            Singleton<AssetCache>.Instance.PropertyChanged -= SubscribeChapter;
            Singleton<UIData>.Instance.PlayModeUIDataRestored -= SubscribeChapter;
            
            subGraphManager.SubGraphChanged -= Rebuild;
        }

        private void CreateComment()
        {
            Comment comment = new();
            SubGraph subGraph = subGraphManager.OpenSubGraph;
            if (subGraph == null)
            {
                // We don't want to create comment in the Active SubGraph, it will spawn in the Chapter
            }
            else
            {
                // With a sub graph open, the comment is linked to it, so Rebuild's sub-graph
                // filter shows it there.
                ObjectGraphUtility.Connect(subGraph, comment);
            }

            // Every new comment is connected to the selected chapter, whose Comments list Rebuild
            // reads. The command is only recorded, without calling Do, because the connections are
            // already made here.
            ObjectGraphUtility.Connect(Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI(), comment);

            CommentCreateCommand command = new(comment);
            UndoManager.RecordChange("Create Comment", command);
        }

        private void SubscribeChapter(object sender, PropertyChangedEventArgs e)
        {
            // AssetCache raises this event for any property, but only a change of the selected
            // chapter needs a resubscribe and rebuild.
            if (e.PropertyName != nameof(AssetCache.SelectedChapter))
            {
                return;
            }

            SubscribeChapter();
            Rebuild();
        }

        private void SubscribeChapter(object sender, System.EventArgs e)
        {
            SubscribeChapter();
            Rebuild();
        }

        private void SubscribeChapter()
        {
            // Detaching from the previous chapter first keeps a handler from staying on an old
            // chapter or being added twice to the same one.
            UnsubscribeChapter();
            chapter = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
            if (chapter != null)
            {
                chapter.Comments.CollectionChanged += Rebuild;
            }
        }

        private void UnsubscribeChapter()
        {
            if (chapter != null)
            {
                chapter.Comments.CollectionChanged -= Rebuild;
            }
        }

        private void Rebuild(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        public void Rebuild()
        {
            Clear();
            ChapterUI chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
            if (chapterUI == null)
            {
                return;
            }

            // Comments from other sub graphs are skipped. A comment without a sub graph shows only
            // when no sub graph is open, because then both sides are null.
            elements.AddRange(chapterUI.Comments.Where(c => c.SubGraph == subGraphManager.OpenSubGraph).Select(InitializeElement));
            // Runs after every new element has been registered in LiveElements.
            Singleton<UIData>.Instance.PositionLiveElements(graphView.GetSpawnPosition());
        }

        private void Clear()
        {
            // Removes the elements from the list and runs DeInitializeElement on each one.
            BindingFunctions.RemoveThenDeInitializeElements(elements, BindingFunctions.ResetArgs, DeInitializeElement);
        }

        private CommentElement InitializeElement(Comment comment)
        {
            CommentElement element = Instantiate(commentPrefab, parent, false);
            element.Bind(comment);
            // Registered under the comment's Guid; DeInitializeElement later removes that same
            // key.
            Singleton<UIData>.Instance.LiveElements.Add(comment.Guid, element);
            // A saved position takes priority, and only elements without one are placed near the
            // spawn point.
            if (!Singleton<UIData>.Instance.Positions.TryLoadPosition(element))
            {
                Singleton<UIData>.Instance.PositionNewElement(graphView.GetSpawnPosition(), element);
            }

            return element;
        }

        private void DeInitializeElement(CommentElement element)
        {
            Singleton<UIData>.Instance.LiveElements.Remove(element.Guid);
            element.Unbind();
            Destroy(element.gameObject);
        }
    }
}
