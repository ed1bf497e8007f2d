using ValdeDor.Common.Utilities;

namespace ValdeDor.Common
{
    /// <summary>
    /// XR settings that follow the loaded book.
    /// </summary>
    public static class XrConfig
    {
        /// <summary>
        /// Called when a new book is being prepared. XR state is read fresh from the running
        /// display subsystems (StateData.IsInXR) and no book carries XR settings of its own in this
        /// build, so nothing is queued on activation.
        /// </summary>
        public static void PrepareBookChange(DeferredActivation activation)
        {
        }
    }
}
