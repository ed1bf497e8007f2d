using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Packages;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    /// <summary>
    /// Holds the main parents for all Actors in the scene. Allows us to clean up parents if
    /// we need to delete the Actors.
    /// </summary>
    public class ActorHierarchy : Singleton<ActorHierarchy>
    {
        /// <summary>
        /// Created on first access, so the root exists only once something needs it.
        /// </summary>
        public Transform Actors
        {
            get
            {
                if (_actors == null)
                    _actors = new GameObject("Actors").transform;
                return _actors;
            }
        }
        public Transform Maps
        {
            get
            {
                // During chapter preparation, the preparation root is used instead.
                if (ChapterPreparation.Current != null)
                    return ChapterPreparation.Current.Root;

                if (_maps == null)
                {
                    _maps = new GameObject("Maps").transform;
                    // Placing Maps under Actors means removing the Actors root also removes the
                    // Maps it holds.
                    _maps.SetParent(Actors);
                }
                
                return _maps;
            }
        }
        public Transform Sparks
        {
            get
            {
                // Same rule as Maps: during chapter preparation, Sparks share the preparation
                // root.
                if (ChapterPreparation.Current != null)
                    return ChapterPreparation.Current.Root;

                if (_sparks == null)
                {
                    _sparks = new GameObject("Sparks").transform;
                    _sparks.SetParent(Actors);
                }
                
                return _sparks;
            }
        }

        private Transform _actors;
        private Transform _maps;
        private Transform _sparks;
    }
}
