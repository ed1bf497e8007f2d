// Stand-in for UnityEngine.XR and SubsystemManager (Unity is not available here): no headset is
// attached, so no XR display subsystem exists.
using System.Collections.Generic;

namespace UnityEngine
{
    public interface ISubsystem
    {
        bool running { get; }
    }

    public static class SubsystemManager
    {
        /// <summary>The running subsystems of the kind; there are none here.</summary>
        public static void GetSubsystems<T>(List<T> subsystems) where T : ISubsystem => subsystems.Clear();
    }
}

namespace UnityEngine.SubsystemsImplementation
{
    public abstract class SubsystemWithProvider : ISubsystem
    {
        public bool running { get; protected set; }
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystem : SubsystemsImplementation.SubsystemWithProvider
    {
    }
}
