/*
 * Base spark for configuration objects: on Initialize it disables every candidate Collider and
 * Renderer under the actor, so the object neither collides nor draws; DeInitialize does not turn
 * them back on.
 */
using UnityEngine;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Config : Spark
    {
        protected override void Initialize()
        {
            foreach (var collider in Actor.GetCandidateComponentsInChildren<Collider>()) 
            {
                collider.enabled = false;
            }

            foreach (var r in Actor.GetCandidateComponentsInChildren<Renderer>())
            {
                r.enabled = false;
            }
        }

        /// <summary>
        /// Empty, so colliders and renderers turned off in Initialize remain off after teardown.
        /// </summary>
        protected override void DeInitialize()
        {
        }
    }
}
