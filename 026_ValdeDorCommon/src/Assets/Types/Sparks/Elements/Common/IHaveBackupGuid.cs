using System;
using System.Collections.Generic;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common
{
    /// <summary>
    /// A trait that was saved under another GUID before (e.g. under a former label); restoring
    /// matches saved traits by it when the current GUID finds nothing.
    /// </summary>
    public interface IHaveBackupGuid
    {
        Guid? BackupGuid { get; }
    }

    /// <summary>
    /// As IHaveBackupGuid, for a trait with several earlier GUIDs.
    /// </summary>
    public interface IHaveBackupGuids
    {
        IEnumerable<Guid> BackupGuids { get; }
    }
}
