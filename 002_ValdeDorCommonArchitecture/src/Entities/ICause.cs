using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// A behavior with output slots; each slot holds the effects it runs when it fires.
    /// </summary>
    public interface ICause : IBehavior
    {
        NestedReadOnlyObservableCollection<IEffect> Outputs { get; }
        IReadOnlyList<string> OutputTooltips { get; }

        void Register(IEffect effect, int outputIndex);
        bool Unregister(IEffect effect, int outputIndex);
        void UnregisterAll();
        void SwapOutputRegistration(Guid guidInstance, IEffect effect);
    }
}
