using System;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// A node of a spark's behavior graph: a cause, an effect or a modifier.
    /// </summary>
    public interface IBehavior
    {
        Guid GuidInstance { get; }
        string Name { get; }
        ISpark Spark { get; }
        bool Enabled { get; set; }

        BehaviorValidationSeverity ValidationSeverity { get; }
        string ErrorReason { get; }

        Param[] GetParams();
        void SetValidationStatus(BehaviorValidationSeverity severity, string message = "");

        void Destroy();
    }
}
