using UnityEngine;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.UI
{
	/// <summary>
	/// Command that disconnects the main editor behavior and its subgraph editor behaviors.
	/// </summary>
	public class BehaviorUIDestroyCommand : ICommand
	{
		/// The behavior to target.
		private readonly BehaviorUI target;
		
		/// The subgraph to destroy the behavior in.
		private readonly SubGraph subGraph;

		/// The chapter that owns the main behavior.
		private readonly ChapterUI _chapter;
		/// Index of the behavior in the chapter's Behaviors collection prior to destroy.
		private readonly int _chapterIndex;
		/// Index of the behavior in the subgraph's Behaviors collection prior to destroy.
		private readonly int _subGraphIndex;

		/// <summary>
		/// Constructor that initializes the fields.
		/// </summary>
		/// <param name="target">The target of the command.</param>
		public BehaviorUIDestroyCommand(BehaviorUI target)
		{
			this.target = target;
			subGraph = target?.SubGraph;
			_chapter = target?.Chapter;
			// Positions are recorded before removal so Undo can put the element back in its old
			// order. The value is -1 when there is no parent.
			_chapterIndex = _chapter != null ? _chapter.Behaviors.IndexOf(target) : -1;
			_subGraphIndex = subGraph != null ? subGraph.Behaviors.IndexOf(target) : -1;
		}

		/// <summary>
		/// Disconnects a behavior from its subgraph.
		/// </summary>
		public void Do()
		{
			if (target == null)
			{
				// Allows for the command creator to call Do() anytime.
				return;
			}

			target.DisconnectFromParents();
		}

		/// <summary>
		/// Connects a behavior to its subgraph.
		/// </summary>
		public void Undo()
		{
			if (target == null)
			{
				// Allows for the command creator to call Undo() anytime.
				return;
			}
			
			// Ensure only one live UI element exists in the chapter's Behaviors for this Guid before restoring.
			if (_chapter != null)
			{
				for (int i = _chapter.Behaviors.Count - 1; i >= 0; i--)
				{
					var b = _chapter.Behaviors[i];
					if (b.Guid == target.Guid && !ReferenceEquals(b, target))
					{
						b.DisconnectFromParents();
					}
				}

				ObjectGraphUtility.Connect(_chapter, target);
				// The saved index is clamped to the current range. A -1 or an index past a list
				// that has since shrunk ends up at 0 or at the last slot.
				_chapter.Behaviors.Move(_chapter.Behaviors.IndexOf(target), Mathf.Clamp(_chapterIndex, 0, _chapter.Behaviors.Count - 1));
			}

			// Runs even when subGraph is null, so Connect has to accept a null parent.
			ObjectGraphUtility.Connect(subGraph, target);
			if (subGraph != null)
			{
				subGraph.Behaviors.Move(subGraph.Behaviors.IndexOf(target), Mathf.Clamp(_subGraphIndex, 0, subGraph.Behaviors.Count - 1));
			}
		}
	}
}
