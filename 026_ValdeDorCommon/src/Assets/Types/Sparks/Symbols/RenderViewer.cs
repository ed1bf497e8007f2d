/*
 * Swaps the spark's actor for a UI object that shows a render texture created for it, then runs
 * the base symbol setup on that new actor. The texture is released when the spark is destroyed.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    /// <summary>
    /// Render texture viewer
    /// </summary>
    public class RenderViewer : Symbol
    {
        protected RenderTexture RenderTexture { get; private set; }

        protected override void Initialize()
        {
            // The new actor is built first because it reads the old actor's name and parent. The
            // old actor is then destroyed and the spark is attached to the replacement, so
            // base.Initialize works on it.
            var transformedActor = ConstructNewActor();
            UnityEngine.Object.Destroy(Actor);
            Actor = transformedActor;
            AssetRef<Spark, SparkRef>.Attach(this, Actor);

            base.Initialize();
        }

        /// <summary>
        /// The render texture was created for this viewer, so it is destroyed with it.
        /// </summary>
        public override void Destroy()
        {
            UnityEngine.Object.Destroy(RenderTexture);
            base.Destroy();
        }

        // required to override Symbol.Initialize();
        private GameObject ConstructNewActor()
        {
            var actor = new GameObject($"{Actor.name} Display");
            actor.transform.SetParent(Actor.transform.parent);

            var image = actor.AddComponent<RawImage>();
            // The texture is 1920x1080 with depth 0 and is shown through the RawImage. For
            // example, an actor named Screen becomes "Screen Display" under the same parent.
            RenderTexture = new RenderTexture(1920, 1080, 0);
            image.texture = RenderTexture;
            return actor;
        }
    }
}
