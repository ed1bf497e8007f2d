using System;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.UI
{
	/// <summary>
	/// Command that connects or disconnects a behavior.
	/// </summary>
	public class BehaviorUIConnectCommand : ICommand
	{
		/// The behavior to target.
		private readonly BehaviorUI target;

		/// The subgraph to get the target.
		private readonly SubGraph subGraph;

		/// Previous subgraph the element was in before this connection event.
		private readonly SubGraph _previousSubGraph;

		/// <summary>
		/// An extra command run with the connect, chosen by CompanionCommandFactory. It may be null
		/// when there is no factory or the factory returns null.
		/// </summary>
		private ICommand _companionCommand;
		private bool _companionInitialized;

		/// <summary>
		/// Factory for creating companion commands when connecting a UI element to another subgraph.
		/// </summary>
		public static Func<BehaviorUI, SubGraph, ICommand> CompanionCommandFactory { get; set; }

		/// <summary>
		/// Constructor that initializes the fields.
		/// </summary>
		/// <param name="target">The target of the command.</param>
		/// <param name="subGraph">The subgraph to get the target.</param>
		public BehaviorUIConnectCommand(BehaviorUI target, SubGraph subGraph)
		{
			this.target = target;
			this.subGraph = subGraph;
			// The previous subgraph is captured at construction, not when Do runs, so Undo puts
			// the element back where it was when the command was made.
			_previousSubGraph = target.SubGraph;
		}

		/// <summary>
		/// Connects the UI element to a subgraph.
		/// </summary>
		public virtual void Do()
		{
			InitializeCompanion(subGraph);
			// The companion runs before the connect, and Undo reverses it after the disconnect, so
			// the steps unwind in reverse order.
			_companionCommand?.Do();
			ObjectGraphUtility.Connect(subGraph, target);
		}

		/// <summary>
		/// Disconnects the UI element from a subgraph.
		/// </summary>
		public virtual void Undo()
		{
			ObjectGraphUtility.Disconnect(subGraph, target);
			if (_previousSubGraph != null)
			{
				ObjectGraphUtility.Connect(_previousSubGraph, target);
			}
			_companionCommand?.Undo();
		}
		
		protected void Disconnect()
		{
			// The companion is built with a null destination to mean the element is leaving all
			// subgraphs.
			InitializeCompanion(null);
			_companionCommand?.Do();
			ObjectGraphUtility.Disconnect(subGraph, target);
		}
		
		protected void RestoreDisconnect()
		{
			ObjectGraphUtility.Connect(subGraph, target);
			_companionCommand?.Undo();
		}

		/// <summary>
		/// The companion is built on the first Do only. Redo then reuses the same instance, so its
		/// undo state stays consistent.
		/// </summary>
		private void InitializeCompanion(SubGraph destination)
		{
			if (_companionInitialized)
			{
				// The companion is only created once.
				return;
			}

			_companionCommand = CompanionCommandFactory?.Invoke(target, destination);
			_companionInitialized = true;
		}
	}
}
