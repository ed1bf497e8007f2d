/*
 * Copies asset names from the state manager's asset store and the labels from the matching UI
 * binder lists into serialized fields, so the two sides can be compared side by side in the Unity
 * inspector. Single values are overwritten on each refresh, while each list is cleared and then
 * refilled.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class AssetListsDebugger : MonoBehaviour
    {
        #region Debug

        /// <summary>
        /// Fields come in source/binder pairs: "source" holds names read from
        /// StateManager.Instance.Assets, and "binder" holds labels read from the UILists bindables.
        /// </summary>
        [SerializeField] private string sourceLoadedBook;
        [SerializeField] private string binderLoadedBook;
        [SerializeField] private string sourceLoadedMap;
        [SerializeField] private string binderLoadedMap;
        [SerializeField] private List<string> sourceLoadedChapters = new();
        [SerializeField] private List<string> binderLoadedChapters = new();
        [SerializeField] private string sourceSelectedChapter;
        [SerializeField] private string binderSelectedChapter;
        [SerializeField] private List<string> sourceLoadedSparks = new();
        [SerializeField] private List<string> binderLoadedSparks = new();
        [SerializeField] private List<string> sourceSelectedSparks = new();
        [SerializeField] private List<string> binderSelectedSparks = new();
        [SerializeField] private List<string> StateManagerEventsLog = new();

        #endregion

        private void Start()
        {
        }

        private void Update()
        {
        }

        /// <summary>
        /// Takes a fresh snapshot of both sides. It throws if the state manager has no loaded book,
        /// map or selected chapter.
        /// </summary>
        private void Refresh()
        {
            sourceLoadedBook = StateManager.Instance.Assets.LoadedBook.Name;
            // Reads only the first binder entry, so UILists.LoadedBooks must hold at least one
            // book.
            binderLoadedBook = UILists.LoadedBooks[0].Label;
            sourceLoadedMap = StateManager.Instance.Assets.Map.Name;
            binderLoadedMap = UILists.LoadedMaps[0].Label;
            sourceSelectedChapter = StateManager.Instance.Assets.SelectedChapter.Name;

            // Clearing before AddRange keeps repeated refreshes from stacking duplicates into the
            // lists.
            sourceLoadedChapters.Clear();
            binderLoadedChapters.Clear();

            sourceLoadedSparks.Clear();
            binderLoadedSparks.Clear();

            sourceSelectedSparks.Clear();
            binderSelectedSparks.Clear();

            sourceLoadedChapters.AddRange(StateManager.Instance.Assets.LoadedChapters.Select(c => c.Name));
            // Sparks are compared by NameInstance rather than Name, so that separate instances of
            // one spark show as separate entries.
            sourceLoadedSparks.AddRange(StateManager.Instance.Assets.LoadedSparks.Select(s => s.NameInstance));
            binderLoadedSparks.AddRange(UILists.LoadedSparks.Select(s => s.Label));
            sourceSelectedSparks.AddRange(StateManager.Instance.Assets.SelectedSparks.Select(s => s.NameInstance));
            binderSelectedSparks.AddRange(UILists.SelectedSparks.Select(s => s.Label));
        }
    }
}
