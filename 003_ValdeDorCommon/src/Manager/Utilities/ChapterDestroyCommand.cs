/*
 * Removes a chapter from the loaded chapters on Do and adds it back on Undo; the isDone flag turns
 * a repeated call in the same direction into a no-op, and passing true marks the removal as
 * already done. Dispose destroys the chapter only while it is still removed, so disposing an
 * undone command leaves the chapter alone.
 */
using System;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Manager.Utilities
{
    public class ChapterDestroyCommand : ICommand, IDisposable
    {
        private Chapter chapter;
        private bool isDone;

        public ChapterDestroyCommand(Chapter chapter, bool isDone)
        {
            this.chapter = chapter;
            this.isDone = isDone;
        }

        public void Do()
        {
            if (isDone)
            {
                return;
            }

            isDone = true;
            Singleton<StateManager>.Instance.Assets.LoadedChapters.Remove(chapter);
        }

        public void Undo()
        {
            if (!isDone)
            {
                return;
            }

            isDone = false;
            Singleton<StateManager>.Instance.Assets.LoadedChapters.Add(chapter);
        }

        public void Dispose()
        {
            if (isDone)
            {
                chapter?.Destroy();
            }
        }
    }
}
