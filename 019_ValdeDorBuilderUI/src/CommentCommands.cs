/*
 * Undoable commands that attach a comment to its sub-graph and chapter or detach it, keeping its
 * canvas position across undo and redo. Destroying is creation run backwards.
 */
using System;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Manager.Utilities;
using UnityEngine;
using ValdeDor.Common.Utilities;


namespace ValdeDor.Builder.UI
{
    public class CommentCreateCommand : ICommand
    {
        private readonly Comment target;

        private readonly ChapterUI chapter;

        private readonly SubGraph subGraph;

        private Vector2? uiPosition;

        /// <summary>
        /// The parents are read once here, so Undo and Do act on the chapter and sub-graph the
        /// comment had when the command was built.
        /// </summary>
        public CommentCreateCommand(Comment target)
        {
            this.target = target;
            this.chapter = target.Chapter;
            this.subGraph = target.SubGraph;

        }

        /// <summary>
        /// A position is restored only after an Undo has saved one. The first Do leaves positions
        /// as they are.
        /// </summary>
        public void Do()
        {
            if (uiPosition.HasValue)
            {
                Singleton<UIData>.Instance.Positions.Values[target.Guid] = uiPosition.Value;
            }

            subGraph?.Connect(target);
            chapter?.Connect(target);
        }

        public void Undo()
        {
            // The position is saved before NotifyDeletedAsset so that a later Do can put the
            // comment back where it was.
            if (Singleton<UIData>.Instance.Positions.Values.TryGetValue(target.Guid, out Vector2 position))
            {
                uiPosition = position;
            }

            chapter.Disconnect(target);
            subGraph.Disconnect(target);

            Singleton<UIData>.Instance.NotifyDeletedAsset(target.Guid);

        }
    }

    public class CommentDestroyCommand : ICommand
    {
        private readonly CommentCreateCommand createCommand;

        public CommentDestroyCommand(Comment target)
        {
            createCommand = new CommentCreateCommand(target);
        }

        public void Do()
        {
            createCommand.Undo();
        }

        public void Undo()
        {
            createCommand.Do();
        }
    }
}
