/*
 * Clones each chapter selected in the UI into the loaded book when the duplicate button is
 * pressed. Each clone gets a name not already used by the book's chapters or by earlier clones.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class ChapterDuplicator : MonoBehaviour
    {
        [SerializeField]
        private Button _duplicateButton;
        
        private void Awake()
        {
            _duplicateButton.onClick.AddListener(Duplicate);
        }

        private void Duplicate()
        {
            var chapterCollection = Singleton<AssetCache>.Instance.LoadedBook.Chapters;
            // The selection is copied with ToArray before the loop starts adding chapters to the
            // book.
            var chapters = Singleton<AssetCache>.Instance.ChaptersSelectedInUI.ToArray();
            var names = chapterCollection.Select(chapter => chapter.Name).ToList();
            foreach (Chapter chapter in chapters)
            {
                Chapter newChapter = chapter.Clone();
                newChapter.Name = NameUtility.IncrementNameIfDuplicate(newChapter.Name, names);
                // Recording the new name means that a later clone gets a further incremented name
                // instead of this one.
                names.Add(newChapter.Name);
                chapterCollection.Add(newChapter);
            }
        }
    }
}
