/*
 * Helpers for the builder UI: finding chapters and behaviors by Guid within a book, and undoable
 * deletion and creation of sub graphs. Both lookups scan in order and return null for Guid.Empty
 * or when nothing matches. Deletion runs a command that detaches the sub graph and saves its UI
 * position. Creation is recorded as that same command run in reverse.
 */
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using System;
using UnityEngine;

namespace ValdeDor.Builder.UI
{
    public static class BuilderUIUtility
    {
        #region Asset Retrieving

        public static Chapter FindChapter(Book book, Guid guid)
        {
            if (guid == Guid.Empty)
			{
                return null;
			}

            // A linear scan that returns the first chapter with this Guid.
            foreach (var chapter in book.Chapters)
			{
                if (chapter.Guid == guid)
				{
                    return chapter;
				}
			}

            return null;
        }

        public static IBehavior FindBehavior(Chapter chapter, Guid guid)
        {
            if (guid == Guid.Empty)
            {
                return null;
            }

            if (chapter == null)
			{
                return null;
			}

            // In each spark, causes are checked before effects, and the first match in that order
            // is returned.
            foreach (var spark in chapter.Sparks)
            {
                foreach (var cause in spark.CauseInstances)
                {
                    if (cause.GuidInstance == guid)
                        return cause;
                }
                foreach (var effect in spark.EffectInstances)
                {
                    if (effect.GuidInstance == guid)
                        return effect;
                }
            }

            return null;
        }

        #endregion

        #region Destroy/Create

        /// <summary>
        /// Removes the sub graph at once through Do, then records the command so undo can restore
        /// it.
        /// </summary>
        public static void QueueDestroy(this SubGraph target)
        {
            var command = new DeleteSubGraphCommand(target);
            command.Do();
            UndoManager.RecordChange("Delete Sub Graph", command);
        }

        public static void RecordCreation(this SubGraph target)
        {
            // Do is not called because the sub graph already exists; undo will delete it.
            var command = new CreateSubGraphCommand(target);
            UndoManager.RecordChange("Create Sub Graph", command);
        }

        private class DeleteSubGraphCommand : ICommand
        {
            readonly SubGraph target;
            readonly ChapterUI chapter;
            Vector2? uiPosition;

            public DeleteSubGraphCommand(SubGraph target)
            {
                this.target = target;
                // Captured here because Do sets target.Chapter to null, and Undo needs the chapter
                // to attach the sub graph again.
                this.chapter = target.Chapter;

                if (Singleton<UIData>.Instance.Positions.Values.TryGetValue(target.Guid, out Vector2 uiPosition))
                {
                    this.uiPosition = uiPosition;
                }
            }

            public void Do()
            {
                // The position is read again, so redo after the node was moved keeps the newer
                // position.
                if (Singleton<UIData>.Instance.Positions.Values.TryGetValue(target.Guid, out Vector2 uiPosition))
                {
                    this.uiPosition = uiPosition;
                }

                target.Chapter.SubGraphs.Remove(target);
                target.Chapter = null;
            }

            public void Undo()
            {
                if (chapter == null) return;
                if (target == null) return;
                target.Chapter = chapter;
                // The check prevents a duplicate entry if the sub graph is already in the list.
                if (!chapter.SubGraphs.Contains(target))
                {
                    chapter.SubGraphs.Add(target);
                }
                if (uiPosition.HasValue)
                {
                    Singleton<UIData>.Instance.Positions.Values[target.Guid] = uiPosition.Value;
                }
            }
        }

        private class CreateSubGraphCommand : ICommand
        {
            readonly DeleteSubGraphCommand command;

            public CreateSubGraphCommand(SubGraph target)
            {
                // Built while the target is still attached, so the inner command captures its
                // chapter and position.
                this.command = new DeleteSubGraphCommand(target);
            }

            public void Do()
            {
                command.Undo();
            }

            public void Undo()
            {
                command.Do();
            }
        }

		#endregion
	}
}
