using System;
using ValdeDor.Common.Assets.Types.Sparks;

namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// A spark that reports changes of its transform (position, rotation, scale, size).
    /// </summary>
    public interface ITransformUpdate
    {
        Action<Spark> OnTransformUpdated { get; set; }
    }
}
