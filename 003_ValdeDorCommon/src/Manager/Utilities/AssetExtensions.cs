using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Manager.Utilities
{
    public static class AssetExtensions
    {
        /// <summary>
        /// Creates a SparkDestroyCommand for this Spark and immediately executes it.
        /// </summary>
        /// <param name="spark">Spark to destroy.</param>
        public static void QueueDestroy(this Spark spark)
        {
            // Passing false means the spark is still live, so Do performs the removal.
            var command = new SparkDestroyCommand(spark, false);
            command.Do();
            UndoManager.RecordChange("Destroy", command);
        }
        
        /// <summary>
        /// Creates a ChapterDestroyCommand for this Chapter and immediately executes it.
        /// </summary>
        /// <param name="chapter">Chapter to destroy.</param>
        public static void QueueDestroy(this Chapter chapter)
        {
            var command = new ChapterDestroyCommand(chapter, false);
            command.Do();
            UndoManager.RecordChange($"Destroy chapter {chapter.Name}", command);
        }

        /// <summary>
        /// Creates SparkDestroyCommands for all the Sparks in this enumeration and immediately executes them.
        /// </summary>
        /// <param name="sparks">Sparks to destroy.</param>
        public static void QueueDestroy(this System.Collections.Generic.IReadOnlyList<Spark> sparks)
        {
            // Commands stay at their spark's index even though destruction runs from last to
            // first.
            ICommand[] commands = new ICommand[sparks.Count];

            // Destroying in reverse order means contained sparks later in the list go first.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                var command = new SparkDestroyCommand(sparks[i], false);
                command.Do();
                commands[i] = command;
            }
            
            // All destructions form one undo entry, so a single undo restores the whole list.
            UndoManager.RecordChange("Destroy", commands);
        }

        public static void QueueDestroy(this IBehavior behavior)
        {
            var command = new BehaviorDestroyCommand(behavior);
            // Unlike the other overloads, this one records the change before executing it.
            UndoManager.RecordChange("Destroy behavior", command);
            command.Do();
        }
    }
}
