/*
 * In play mode, raises output 0 once, about 0.1 seconds after the cause is created. The current
 * execution token is captured at construction and passed to the delayed call. The call therefore
 * runs under the session that created the cause.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

using UnityEngine;
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
    [Guid("bef4800e-5217-4410-9980-d6ab2ae0f4ee")]
    [DisplayName("Cloned")]
    [Advanced]
    public class CauseStarted : Common.Cause
    {
        private readonly Spark _spark;

        public CauseStarted(Architecture.Entities.ISpark spark) : base(spark, "Cloned")
        {
            // Invoke "Started"
            if (StateData.Instance.PlayModeActive)
            {
                var executionToken = BehaviorExecutionSession.CaptureToken();
                // The call is scheduled only if play mode is active at construction. A cause
                // created outside play mode never fires.
                Lifecycle.Invoke(0.1f, () => InvokeOutput(spark, executionToken, 0));
            }
        }
    }
}
