using UnityEngine;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    /// <summary>
    /// Settings read by SparkFileLoader on every load; nothing in the player sets them.
    /// </summary>
    public static class SparkFileLoaderConfig
    {
        /// <summary>
        /// Given a spark package path, returns true with the actor to use in place of the
        /// packaged one (an editor hook for working on a spark's actor).
        /// </summary>
        public delegate bool DoActorOverride(string sparkPath, out GameObject actor);

        public static DoActorOverride DoActorOverrideDel;
    }
}
