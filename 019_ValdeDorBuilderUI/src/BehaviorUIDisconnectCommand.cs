namespace ValdeDor.Builder.UI
{
	/// <summary>
	/// Command that disconnects a behavior from a subgraph.
	/// </summary>
	public class BehaviorUIDisconnectCommand : BehaviorUIConnectCommand
	{
		/// <inheritdoc/>
		public BehaviorUIDisconnectCommand(BehaviorUI target, SubGraph subGraph) : base(target, subGraph) { }

		/// <inheritdoc/>
		public override void Do() { Disconnect(); }

		/// <inheritdoc/>
		public override void Undo() { RestoreDisconnect(); }
	}
}
