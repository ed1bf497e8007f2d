/*
 * Wraps a pair of delegates as an undoable command; Do and Undo invoke them directly with no
 * done-state check, and a null delegate is skipped.
 */
using System;

namespace ValdeDor.Common.Manager.Utilities
{
    public class Command : ICommand
    {
        private readonly Action doAction;
        private readonly Action undoAction;

        public Command(Action doAction, Action undoAction)
        {
            this.doAction = doAction;
            this.undoAction = undoAction;
        }

        public void Do() => doAction?.Invoke();
        public void Undo() => undoAction?.Invoke();
    }
}
