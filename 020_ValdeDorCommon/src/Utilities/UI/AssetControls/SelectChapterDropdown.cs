using System;
using System.Collections.ObjectModel;
using System.Linq;

using UnityEngine;

using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    /// <summary>
    /// Control for managing the selection of an Chapter from a
    /// dropdown menu. Can also respond to AssetManager changes by
    /// changing its own displayed value to match.
    /// </summary>
    [RequireComponent(typeof(TextDropdown))]
    public class SelectChapterDropdown : UnityEngine.EventSystems.UIBehaviour
    {
        /// <summary>
        /// The dropdown attached to this GameObject.
        /// </summary>
        private TextDropdown dropdown;

        /// <summary>
        /// A bond keeping the list of Chapters in sync with the dropdown list.
        /// </summary>
        private IBond chapterDropdownListBond;

        /// <summary>
        /// A bond keeping the selected value of the dropdown in sync with the selected value.
        /// </summary>
        private IDisposable chapterSelectBond;

        /// <inheritdoc />
        protected override void Awake()
        {
            base.Awake();

            this.dropdown = this.GetComponent<TextDropdown>();
            // Chain: loaded book, then its Chapters collection, then each chapter's Name into the
            // dropdown texts.
            var chapterNameBond = new PropertyCollectionBond1Way<Chapter, string>(this.dropdown.TextValues, nameof(Chapter.Name));
            var loadedBookChaptersBond = new PropertyBond<Book, ObservableCollection<Chapter>>(nameof(Book.Chapters), chapterNameBond);
            this.chapterDropdownListBond = new PropertyBond<AssetCache, Book>(AssetCache.Instance, nameof(AssetCache.LoadedBook), loadedBookChaptersBond);
            // Two-way: the selected chapter maps to its index in LoadedChapters and back again;
            // this assumes dropdown order matches LoadedChapters.
            this.chapterSelectBond = new PropertyBond2Way<AssetCache, Chapter, TextDropdown, int>(AssetCache.Instance, nameof(AssetCache.SelectedChapter), this.dropdown, nameof(this.dropdown.Value), c => AssetCache.Instance.LoadedChapters.IndexOf(c), i => AssetCache.Instance.LoadedChapters[i]);
        }

        /// <inheritdoc />
        protected override void OnDestroy()
        {
            // The bonds are created in Awake and released only here, so they live for the whole
            // object, also while it is disabled.
            this.chapterSelectBond.Dispose();
            this.chapterDropdownListBond.Dispose();
            base.OnDestroy();
        }
    }
}
