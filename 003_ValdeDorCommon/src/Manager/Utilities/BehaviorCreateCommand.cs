/*
 * Inverts BehaviorDestroyCommand: Do runs the base Undo and Undo runs the base Do, so creation is
 * undone as a destruction.
 */
using ValdeDor.Common.Architecture.Entities;

namespace ValdeDor.Common.Manager.Utilities
{
    public class BehaviorCreateCommand : BehaviorDestroyCommand
    {
        public override void Do() => base.Undo();
        public override void Undo() => base.Do();

        public BehaviorCreateCommand(IBehavior target) : base(target) { }
    }
}
