/*
 * Holds one folder entry for the browser, with lock, link and delete flags.
 */
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Framework.Browsers
{
    public struct FolderInfo : ILockable, IDeletable
    {
        public string Name;
        public string Path;
        public bool IsLocked { get; set; }
        public bool IsSymbolicLink { get; set; }
        public bool IsTraversalUp;
        private bool _isDeletable;

        public bool IsDeletable
        {
            // A locked folder is never reported as deletable, whatever value was stored through
            // the setter.
            readonly get => !IsLocked && _isDeletable;
            set => _isDeletable = value;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
