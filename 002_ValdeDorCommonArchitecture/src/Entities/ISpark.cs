using System;
using System.Collections.ObjectModel;

namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// An object in a chapter that carries behaviors: the owner of every cause and effect, and the
    /// invoker passed along a behavior chain.
    /// </summary>
    public interface ISpark
    {
        Guid GuidInstance { get; }
        string Name { get; }

        ObservableCollection<ICause> CauseInstances { get; }
        ObservableCollection<IEffect> EffectInstances { get; }
    }
}
