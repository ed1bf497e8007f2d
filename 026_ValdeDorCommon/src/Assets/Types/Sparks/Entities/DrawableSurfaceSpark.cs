namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    /// <summary>
    /// Spark which is able to have splines drawn on it
    /// </summary>
    public class DrawableSurfaceSpark: Entity
    {
        /// <summary>
        /// Parent for the stroke objects; pens convert hit points into this transform's local
        /// space.
        /// </summary>
        internal UnityEngine.Transform SplineHolder;

        protected override void Initialize() {
            base.Initialize();

            // Check if we need need to create this object
            if (SplineHolder == null)
            {
                SplineHolder = new UnityEngine.GameObject("Spline Holder").transform;
                SplineHolder.transform.SetParent(Actor.transform, false);
            }
            // Pens raycast only against the Drawable layer, so the whole actor hierarchy is moved
            // onto it.
            ActorUtils.SetLayerRecursively(Actor, UnityEngine.LayerMask.NameToLayer("Drawable"));
        }
    }
}
