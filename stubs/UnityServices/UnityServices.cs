// Stand-in for Unity Gaming Services Core (Unity.Services.Core): no service is reached; initialising
// only moves the state along, so that Analytics can write its events to the log.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        /// <summary>The player id the game links to its events.</summary>
        public static string ExternalUserId { get; set; }

        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            UnityEngine.Debug.Log("[Unity Services] Initialized (local stand-in: events go to the log).");
            return Task.CompletedTask;
        }
    }
}
