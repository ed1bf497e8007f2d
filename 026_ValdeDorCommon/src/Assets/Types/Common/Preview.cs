/*
 * Holds a preview texture, the metadata it describes, its file path and whether its source guid
 * was verified; only IsLocked can change after construction.
 */
using UnityEngine;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Common
{
    public class Preview : ILockable
    {
        public Texture2D Image { get; }
        public Metadata Metadata { get; }
        public bool HasVerifiedSourceGuid { get; }
        public string FilePath { get; }
        public bool IsLocked { get; set; }

        public Preview(Texture2D image, Metadata metadata, string filePath, bool hasVerifiedSourceGuid = false)
        {
            this.Image = image;
            this.Metadata = metadata;
            this.FilePath = filePath;
            this.HasVerifiedSourceGuid = hasVerifiedSourceGuid;
        }
    }
}
