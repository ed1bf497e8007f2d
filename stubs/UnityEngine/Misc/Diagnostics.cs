// Stand-in for UnityEngine.Diagnostics (Unity is not available here): callers import the namespace
// only; it holds the crash-category enum of Unity's diagnostics utilities.
namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { AccessViolation, FatalError, Abort, PureVirtualFunction, MonoAbort }
}
